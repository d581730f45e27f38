/*
 * Checks the plain rules behind the main window without a window: promotion matching, tab sleep
 * and wake, the memory summary, and saving and loading settings. Each settings test uses its own
 * data folder from UseNew.
 */
using Pelbevio.Browser.Core;
using Pelbevio.Browser.Windows;
using Xunit;

namespace Pelbevio.Browser.Tests;

/// <summary>The rules behind the main window's promotion, sleeping tabs, memory use and settings.</summary>
public sealed class BrowserWindowRulesTests
{
    [Fact]
    public void TheFirstMatchingPromotionRuleWins()
    {
        var engine = new ContextualPromotionEngine();

        // The expected id must be the first rule that this text matches.
        var promotion = engine.Match("Cat health and POLLEN");

        Assert.Equal("allergy-translator", promotion?.Id);
        Assert.Equal("Pelbevio recommendation", promotion?.Label);
        Assert.Equal(new Uri("https://tools.pelbevio.example/allergy"), promotion?.Url);
        Assert.Null(engine.Match("weather tomorrow"));
    }

    [Fact]
    public void AnInactiveTabSleepsAfterItsIdleTimeAndWakesWhenActivated()
    {
        var tab = new TabLifecycle(Guid.NewGuid(), createdAtTicks: 0);
        tab.UpdatePage(new Uri("https://example.com/"), "  ");
        // An active tab never sleeps, whatever the time, and Hibernate on it throws.
        Assert.False(tab.ShouldHibernate(10_000_000, 1000));
        Assert.Throws<InvalidOperationException>(() => tab.Hibernate());

        tab.Deactivate(1_000);
        // With 1000 ticks per second, 899,999 ticks of idleness is too few and 900,000 is enough,
        // which is 900 seconds.
        Assert.False(tab.ShouldHibernate(1_000 + 899_999, 1000));
        Assert.True(tab.ShouldHibernate(1_000 + 900_000, 1000));

        var state = tab.Hibernate();
        // The saved title falls back to the host because the page title was blank.
        Assert.Equal(new TabRestorationState(tab.Id, new Uri("https://example.com/"), "example.com"), state);
        // A tab that is already asleep is never picked for sleep again.
        Assert.False(tab.ShouldHibernate(10_000_000, 1000));
        tab.Activate(10_000_000);
        Assert.False(tab.IsHibernated);
    }

    [Fact]
    public void MemoryUseCountsEachProcessOnceAndDropsBadIds()
    {
        var summary = BrowserMemoryUsage.Summarize(
            [new(4, 100), new(4, 300), new(0, 50), new(-7, 70), new(9, -5)],
            loadedTabCount: 3,
            sleepingTabCount: -1);

        // Ids 0 and -7 are dropped, id 4 counts once with 300 bytes, and id 9 counts as a process
        // but adds nothing. That gives 300 bytes in 2 processes, and the negative sleeping count
        // becomes 0.
        Assert.Equal(new BrowserMemorySummary(300, 2, 3, 0), summary);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        UserDataFolder.UseNew();
        var store = new LocalSettingsStore();
        var preferences = new BrowserPreferences(
            CausePreference.Human, ThemePreference.Dark, 125, ReducedMotion: true, HighContrast: true,
            QuickLinksVisible: false, QuickLinksPlacement.Top, QuickLinksLocked: false, HistoryEnabled: true,
            StartupMode.SpecificPages, SearchEnginePreference.Brave);

        store.Save(preferences);
        Assert.Equal(preferences, store.Load());

        store.Save(preferences with { PageZoomPercent = 110 });
        // 110 is not one of the allowed zoom percents, so it loads as the default.
        Assert.Equal(PageZoomPolicy.DefaultPercent, store.Load().PageZoomPercent);
    }

    [Fact]
    public void AMalformedSettingsFileGivesTheDefaults()
    {
        var folder = UserDataFolder.UseNew();
        Directory.CreateDirectory(folder);
        // The file is cut off in the middle of its JSON, so it cannot be parsed.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ \"Theme\": ");

        Assert.Equal(BrowserPreferences.Default, new LocalSettingsStore().Load());
    }
}
