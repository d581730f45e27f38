/*
 * Checks BookmarkLibrary's rules through its public calls. Titles are trimmed or fall back to the
 * host, a saved URL updates its single entry, remote http addresses and unknown folders are
 * refused, and folder names are unique without regard to case. Quick Links order is clamped and
 * renumbered. An import plan merges folders by name, counts new, duplicate and refused bookmarks,
 * and leaves the library untouched.
 */
using Pelbevio.Browser.Core;
using Xunit;

namespace Pelbevio.Browser.Tests;

public sealed class BookmarkLibraryTests
{
    private static readonly Uri News = new("https://news.example/");
    private static readonly Uri Docs = new("https://docs.example/");
    private static readonly Uri Mail = new("https://mail.example/");

    [Fact]
    public void ABookmarkIsSavedEditedAndRemoved()
    {
        var library = new BookmarkLibrary();
        var folder = library.CreateFolder("  Reading ");

        // A blank title falls back to the host, and saving the same URL again updates the one
        // entry instead of adding another.
        var saved = library.AddOrUpdate(News, "  ", folderId: null, isFavorite: false);
        var edited = library.AddOrUpdate(News, " Daily news ", folder.Id, isFavorite: true);

        Assert.Equal("news.example", saved.Title);
        // The edited entry keeps its Id, with a trimmed title and the first favorite order, 0.
        Assert.Equal(saved with { Title = "Daily news", FolderId = folder.Id, IsFavorite = true, FavoriteOrder = 0 }, edited);
        Assert.Equal([edited], library.Bookmarks);
        // The http form of a saved https address is refused, as is a folder id that does not
        // exist.
        Assert.Throws<ArgumentException>(() => library.AddOrUpdate(new Uri("http://news.example/"), "x", null, false));
        Assert.Throws<ArgumentException>(() => library.AddOrUpdate(Docs, "x", Guid.NewGuid(), false));
        Assert.True(library.RemoveBookmark(edited.Id));
        Assert.Empty(library.Bookmarks);
    }

    [Fact]
    public void FolderNamesStayUniqueAndADeletedFolderLeavesItsBookmarksUnfiled()
    {
        var library = new BookmarkLibrary();
        var reading = library.CreateFolder("Reading");
        var work = library.CreateFolder("Work");
        var bookmark = library.AddOrUpdate(Docs, "Docs", work.Id, isFavorite: false);

        // Folder names are trimmed and compared without regard to case, but a folder may be
        // renamed to a different case of its own name.
        Assert.Throws<InvalidOperationException>(() => library.CreateFolder(" reading "));
        Assert.Throws<InvalidOperationException>(() => library.RenameFolder(work.Id, "READING"));
        Assert.Equal("WORK", library.RenameFolder(work.Id, "WORK").Name);

        Assert.True(library.DeleteFolder(reading.Id));
        // Deleting the first folder renumbers the rest, so Work moves from Order 1 to 0.
        Assert.Equal([work with { Name = "WORK", Order = 0 }], library.Folders);
        Assert.True(library.DeleteFolder(work.Id));
        Assert.Equal([bookmark with { FolderId = null }], library.Bookmarks);
    }

    [Fact]
    public void QuickLinksToggleAndReorder()
    {
        var library = new BookmarkLibrary();
        var news = library.ToggleQuickLink(News, "News");
        var docs = library.ToggleQuickLink(Docs, "Docs");
        var mail = library.ToggleQuickLink(Mail, "Mail");

        // An index of -1 clamps to the front and 10 clamps to the end.
        library.ReorderFavorite(mail.Id, -1);
        Assert.Equal([mail.Id, news.Id, docs.Id], library.Favorites.Select(bookmark => bookmark.Id));
        library.ReorderFavorite(mail.Id, 10);
        Assert.Equal([news.Id, docs.Id, mail.Id], library.Favorites.Select(bookmark => bookmark.Id));

        var unfavorited = library.ToggleQuickLink(Docs, "ignored");
        Assert.Equal(docs with { IsFavorite = false, FavoriteOrder = null }, unfavorited);
        // Removing Docs leaves orders 0 and 1 with no gap, and reordering a bookmark that is no
        // longer a favorite throws.
        Assert.Equal([0, 1], library.Favorites.Select(bookmark => bookmark.FavoriteOrder!.Value));
        Assert.Throws<ArgumentException>(() => library.ReorderFavorite(docs.Id, 0));
    }

    [Fact]
    public void AnImportPlanAddsNewBookmarksIntoMatchingOrNewFoldersAndLeavesTheLibraryAlone()
    {
        var library = new BookmarkLibrary();
        var reading = library.CreateFolder("Reading");
        var current = library.AddOrUpdate(News, "News", reading.Id, isFavorite: true);
        var before = library.Snapshot();
        // The imported folder differs from the existing Reading only by spaces and case, so it
        // maps to that folder.
        var importedReading = new BookmarkFolder(Guid.NewGuid(), " READING ", 0);
        var importedWork = new BookmarkFolder(Guid.NewGuid(), "Work", 1);
        var imported = new BookmarkLibraryState(
            [importedReading, importedWork],
            [
                new BookmarkEntry(Guid.NewGuid(), "Docs", Docs, importedReading.Id, true, 0),
                new BookmarkEntry(Guid.NewGuid(), "Mail", Mail, importedWork.Id, false, null),
                new BookmarkEntry(Guid.NewGuid(), "Again", News, null, false, null),
                new BookmarkEntry(Guid.NewGuid(), "Plain", new Uri("http://plain.example/"), null, false, null),
            ]);

        var plan = library.PlanImport(imported);

        // Docs and Mail are added, Work is the one new folder, News is a duplicate and the http
        // address is refused.
        Assert.Equal((2, 1, 1, 1, true), (plan.AddedBookmarkCount, plan.AddedFolderCount,
            plan.DuplicateBookmarkCount, plan.RejectedBookmarkCount, plan.HasChanges));
        Assert.Contains(plan.Notices, notice => notice.Contains("http://plain.example/"));
        var work = Assert.Single(plan.MergedState.Folders, folder => folder.Name == "Work");
        Assert.Equal(1, work.Order);
        var docs = Assert.Single(plan.MergedState.Bookmarks, bookmark => bookmark.Url == Docs);
        // The imported favorite joins after the existing favorite at order 0, so its order becomes
        // 1.
        Assert.Equal((reading.Id, true, 1), (docs.FolderId!.Value, docs.IsFavorite, docs.FavoriteOrder!.Value));
        Assert.Equal(work.Id, Assert.Single(plan.MergedState.Bookmarks, bookmark => bookmark.Url == Mail).FolderId);
        Assert.Contains(current, plan.MergedState.Bookmarks);
        Assert.Equal(before.Bookmarks, library.Bookmarks);
        Assert.Equal(before.Folders, library.Folders);

        // Importing the same data again into the merged result adds nothing: three duplicates and
        // the same refused address.
        var nothingNew = new BookmarkLibrary(plan.MergedState).PlanImport(imported);
        Assert.False(nothingNew.HasChanges);
        Assert.Equal((3, 1), (nothingNew.DuplicateBookmarkCount, nothingNew.RejectedBookmarkCount));
    }
}
