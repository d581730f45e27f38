/*
 * Checks the stores for the session, history and startup pages against fresh data folders, plus
 * BrowsingHistory and StartupPageList in memory. Loading trims titles, turns refused addresses
 * into blank tabs, keeps the active index within range and drops history entries with no visit
 * time. History is capped, shortens long titles and refuses remote http. Startup pages refuse
 * duplicates and anything past the limit.
 */
using Pelbevio.Browser.Core;
using Pelbevio.Browser.Windows;
using Xunit;

namespace Pelbevio.Browser.Tests;

public sealed class SessionHistoryAndStartupPagesTests
{
    private static readonly DateTimeOffset Morning = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ASessionIsSavedLoadedBackAndCleared()
    {
        UserDataFolder.UseNew();
        var store = new SessionStore();

        store.Save(new BrowserSessionState([new(new Uri("https://a.example/"), " A "), new(null, "  ")], 1));
        var loaded = store.Load();

        // A blank tab's blank title loads as New tab, and the other title comes back trimmed.
        Assert.Equal([new SessionTabState(new Uri("https://a.example/"), "A"), new SessionTabState(null, "New tab")], loaded.Tabs);
        Assert.Equal(1, loaded.ActiveIndex);
        store.Clear();
        Assert.Empty(store.Load().Tabs);
    }

    [Fact]
    public void ASavedDisallowedAddressLoadsAsABlankTabInItsPlace()
    {
        var folder = UserDataFolder.UseNew();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "session.json"), """
            {"Version":1,"ActiveIndex":7,"Tabs":[
              {"Url":"http://remote.example/","Title":"Remote"},{"Url":"https://b.example/","Title":"B"}]}
            """);

        var loaded = new SessionStore().Load();

        // The refused http address becomes a blank tab that keeps its title, and the active index
        // 7 comes back as 1, the last tab.
        Assert.Equal([new SessionTabState(null, "Remote"), new SessionTabState(new Uri("https://b.example/"), "B")], loaded.Tabs);
        Assert.Equal(1, loaded.ActiveIndex);
    }

    [Fact]
    public void HistoryIsSavedAndLoadedNewestFirstWithoutUntimedEntries()
    {
        var folder = UserDataFolder.UseNew();
        var history = new BrowsingHistory();
        history.AddVisit(new Uri("https://old.example/"), "Old", Morning);
        history.AddVisit(new Uri("https://gone.example/"), "Gone", Morning.AddMinutes(5));
        history.AddVisit(new Uri("https://new.example/"), "  ", Morning.AddHours(1));
        // Entries are newest first, so index 1 is the middle visit.
        Assert.True(history.Remove(history.Entries[1]));
        var store = new HistoryStore();

        store.Save(history);
        Assert.Equal(
            [new HistoryEntry(new Uri("https://new.example/"), "new.example", Morning.AddHours(1)),
             new HistoryEntry(new Uri("https://old.example/"), "Old", Morning)],
            store.Load().Entries);

        File.WriteAllText(Path.Combine(folder, "history.json"), """
            {"Version":1,"Entries":[{"Url":"https://untimed.example/","Title":"U"},
              {"Url":"https://timed.example/","VisitedAtUtc":"2026-12-01T09:00:00+00:00"}]}
            """);
        // The entry without a visit time is dropped, and the missing title falls back to the host.
        Assert.Equal([new HistoryEntry(new Uri("https://timed.example/"), "timed.example", Morning)], store.Load().Entries);
    }

    [Fact]
    public void HistoryKeepsItsNewestVisitsUpToTheCapWithShortTitles()
    {
        var history = new BrowsingHistory(Enumerable.Range(0, BrowsingHistory.MaximumEntries + 1)
            .Select(minute => new HistoryEntry(new Uri($"https://site.example/{minute}"), "Page", Morning.AddMinutes(minute))));
        Assert.Equal(BrowsingHistory.MaximumEntries, history.Entries.Count);
        // Starting one past the cap drops the oldest entry, minute 0, so minute 1 is last.
        Assert.Equal(Morning.AddMinutes(1), history.Entries[^1].VisitedAtUtc);

        history.AddVisit(new Uri("https://long.example/"), " " + new string('x', 250), Morning);

        Assert.Equal(BrowsingHistory.MaximumEntries, history.Entries.Count);
        // The new visit goes first even though its time is the oldest. Its title is trimmed and
        // cut to 200 characters, and minute 1 is dropped from the end.
        Assert.Equal(new string('x', 200), history.Entries[0].Title);
        Assert.Equal(Morning.AddMinutes(2), history.Entries[^1].VisitedAtUtc);
        Assert.Throws<ArgumentException>(() => history.AddVisit(new Uri("http://remote.example/"), "Remote", Morning));
        history.Clear();
        Assert.Empty(history.Entries);
    }

    [Fact]
    public void StartupPagesRefuseADisallowedPageARepeatAndATwentyFirstPage()
    {
        var pages = new StartupPageList();

        Assert.Throws<ArgumentException>(() => pages.Add(new Uri("http://remote.example/")));
        for (var index = 0; index < StartupPageList.MaximumPages; index++)
            Assert.True(pages.Add(new Uri($"https://page{index}.example/")));
        // The host comparison ignores case, so this repeat is refused with false.
        Assert.False(pages.Add(new Uri("https://PAGE0.example/")));
        // One page past MaximumPages throws instead of returning false.
        Assert.Throws<InvalidOperationException>(() => pages.Add(new Uri("https://page20.example/")));
        Assert.Equal(StartupPageList.MaximumPages, pages.Pages.Count);
    }

    [Fact]
    public void StartupPagesAreSavedAndLoadedBackInOrder()
    {
        UserDataFolder.UseNew();
        Uri[] order = [new("https://b.example/"), new("https://a.example/"), new("http://localhost:3000/")];
        var store = new StartupPagesStore();

        store.Save(new StartupPageList(order));

        // Order is kept, and a loopback http page is allowed.
        Assert.Equal(order, store.Load().Pages);
    }
}
