/*
 * Persists a bookmark library as a versioned JSON document, stored by default under the user's
 * local application data folder. Load reads the file through TryLoadFromJson, which maps the
 * private document records into core folders and entries. Save and TryExport both go through
 * Write, which snapshots the library and maps it back. Missing or unreadable files load as an
 * empty library, and writes replace the target by moving a temporary file over it.
 */
using System.Text.Json;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

internal sealed class BookmarkStore
{
    private const int CurrentSchemaVersion = 1;
    private readonly string _path;

    /// <summary>
    /// A null, empty or whitespace-only path falls back to the default location; any other value is
    /// used as given.
    /// </summary>
    public BookmarkStore(string? path = null)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            _path = path;
            return;
        }

        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _path = Path.Combine(root, "Pelbevio Browser", "bookmarks.json");
    }

    public BookmarkLibrary Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new BookmarkLibrary();

            return new BookmarkLibrary(TryLoadFromJson(File.ReadAllText(_path)));
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException)
        {
            // I/O and access failures produce an empty library; other exception types still
            // propagate.
            return new BookmarkLibrary();
        }
    }

    /// <summary>Null for anything but a bookmarks document of the current schema version.</summary>
    public static BookmarkLibraryState? TryLoadFromJson(string json)
    {
        try
        {
            var document = JsonSerializer.Deserialize<BookmarkDocument>(json);
            // A JSON null, or a document without SchemaVersion (deserialized as 0), fails this
            // check and returns null.
            if (document?.SchemaVersion != CurrentSchemaVersion)
                return null;

            var folders = (document.Folders ?? [])
                .Select(folder => new BookmarkFolder(folder.Id, folder.Name ?? string.Empty, folder.Order))
                .ToArray();
            // Entries whose URL is null or not an absolute URI are dropped when ToBookmark returns
            // null, so one bad entry does not reject the whole document.
            var bookmarks = (document.Bookmarks ?? [])
                .Select(ToBookmark)
                .Where(bookmark => bookmark is not null)
                .Cast<BookmarkEntry>()
                .ToArray();
            return new BookmarkLibraryState(folders, bookmarks);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(BookmarkLibrary library) => Write(_path, library);

    /// <summary>
    /// Writes the same document as Save to the chosen path; false with the message on an I/O or
    /// access error.
    /// </summary>
    public bool TryExport(string path, BookmarkLibrary library, out string error)
    {
        try
        {
            Write(path, library);
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return false;
        }
    }

    private static void Write(string path, BookmarkLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);

        // GetDirectoryName returns null for a root path, which leaves no directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Bookmarks directory is unavailable."));
        var temporaryPath = $"{path}.tmp";
        var snapshot = library.Snapshot();
        var document = new BookmarkDocument(
            CurrentSchemaVersion,
            snapshot.Folders.Select(folder => new FolderDocument(folder.Id, folder.Name, folder.Order)).ToArray(),
            snapshot.Bookmarks.Select(bookmark => new EntryDocument(
                bookmark.Id,
                bookmark.Title,
                bookmark.Url.AbsoluteUri,
                bookmark.FolderId,
                bookmark.IsFavorite,
                bookmark.FavoriteOrder)).ToArray());
        // The document is first written to a sibling file such as bookmarks.json.tmp and then
        // moved over the target, so a failure during the write leaves the previous file untouched.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static BookmarkEntry? ToBookmark(EntryDocument entry)
    {
        return Uri.TryCreate(entry.Url, UriKind.Absolute, out var url)
            ? new BookmarkEntry(
                entry.Id,
                entry.Title ?? string.Empty,
                url,
                entry.FolderId,
                entry.IsFavorite,
                entry.FavoriteOrder)
            : null;
    }

    /// <summary>
    /// Property names serve as case-sensitive JSON keys under the default serializer options, so
    /// renaming a member changes the file format and stops existing files from matching.
    /// </summary>
    private sealed record BookmarkDocument(
        int SchemaVersion,
        IReadOnlyList<FolderDocument> Folders,
        IReadOnlyList<EntryDocument> Bookmarks);

    private sealed record FolderDocument(
        Guid Id,
        string Name,
        int Order);

    private sealed record EntryDocument(
        Guid Id,
        string Title,
        string Url,
        Guid? FolderId,
        bool IsFavorite,
        int? FavoriteOrder);
}
