/*
 * Checks BookmarkStore's JSON file handling. An exported library loads back with equal folders and
 * bookmarks, while a newer schema version, non-JSON text and the JSON null all load as null. An
 * export to a path that cannot be created returns false with a readable error message.
 */
using Pelbevio.Browser.Core;
using Pelbevio.Browser.Windows;
using Xunit;

namespace Pelbevio.Browser.Tests;

public sealed class BookmarkStoreTests
{
    [Fact]
    public void ExportedFileImportsAsTheSameLibrary()
    {
        var library = new BookmarkLibrary();
        var news = library.CreateFolder("News");
        library.AddOrUpdate(new Uri("https://news.example/"), "News site", news.Id, isFavorite: true);
        library.AddOrUpdate(new Uri("https://docs.example/a"), "Docs", folderId: null, isFavorite: false);
        library.ToggleQuickLink(new Uri("https://mail.example/"), "Mail");
        // UseNew gives each test its own data folder, so files from other tests cannot interfere.
        var path = Path.Combine(UserDataFolder.UseNew(), "export.json");

        // The error text is passed as the assertion message, so a failure shows why.
        Assert.True(new BookmarkStore().TryExport(path, library, out var error), error);
        var imported = BookmarkStore.TryLoadFromJson(File.ReadAllText(path));

        Assert.NotNull(imported);
        var expected = library.Snapshot();
        Assert.Equal(expected.Folders, imported.Folders);
        Assert.Equal(expected.Bookmarks, imported.Bookmarks);
    }

    [Theory]
    [InlineData("""{"SchemaVersion":2,"Folders":[],"Bookmarks":[]}""")]
    [InlineData("not json")]
    [InlineData("null")]
    public void OnlyACurrentBookmarksDocumentImports(string json)
    {
        Assert.Null(BookmarkStore.TryLoadFromJson(json));
    }

    [Fact]
    public void ExportToAPathThatCannotBeWrittenFailsWithAMessage()
    {
        // A plain file sits where the export expects a folder, so creating the export path fails.
        var blocker = Path.Combine(UserDataFolder.UseNew(), "file");
        Directory.CreateDirectory(Path.GetDirectoryName(blocker)!);
        File.WriteAllText(blocker, "a file, not a folder");

        var exported = new BookmarkStore().TryExport(Path.Combine(blocker, "export.json"), new BookmarkLibrary(), out var error);

        Assert.False(exported);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
