/*
 * Keeps bookmark folders and entries in memory as immutable records, replacing a record in its
 * list whenever it changes. The constructor cleans a stored state: it drops invalid items, merges
 * folders by trimmed name ignoring case, keeps the first bookmark for each absolute address,
 * unfiles bookmarks whose folder is gone, and renumbers folder and favourite orders from zero. The
 * mutators check addresses and folder ids before writing, and several of them renumber favourites
 * afterwards. Snapshot copies the lists out, ReplaceWith rebuilds them through the same cleaning,
 * and PlanImport merges into copies and leaves the library unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbevio.Browser.Core;

public sealed record BookmarkFolder(Guid Id, string Name, int Order);

public sealed record BookmarkEntry(
    Guid Id,
    string Title,
    Uri Url,
    Guid? FolderId,
    bool IsFavorite,
    int? FavoriteOrder);

public sealed record BookmarkLibraryState(
    IReadOnlyList<BookmarkFolder> Folders,
    IReadOnlyList<BookmarkEntry> Bookmarks);

public sealed class BookmarkLibrary
{
    private readonly List<BookmarkFolder> _folders;
    private readonly List<BookmarkEntry> _bookmarks;

    /// <summary>
    /// A null state gives an empty library.
    /// </summary>
    public BookmarkLibrary(BookmarkLibraryState? state = null)
    {
        // Folders with an empty id or a blank name are dropped. Among folders whose trimmed names
        // match, ignoring case, the one with the lowest Order is kept and takes the trimmed name
        // of the first one met. For example, input "Work" (order 3) then " work " (order 1) keeps
        // the order-1 folder under the name "Work". Bookmarks that pointed at the dropped folder's
        // id become unfiled further down.
        _folders = (state?.Folders ?? [])
            .Where(static folder => folder.Id != Guid.Empty && !string.IsNullOrWhiteSpace(folder.Name))
            .GroupBy(static folder => folder.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.OrderBy(folder => folder.Order).First() with { Name = group.Key })
            .OrderBy(static folder => folder.Order)
            .ThenBy(static folder => folder.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Orders such as 3, 7 and 10 become 0, 1 and 2, so CreateFolder can use the folder count
        // as the next order.
        NormalizeFolderOrder();
        // Built after the merge, so only the ids of surviving folders count.
        var validFolderIds = _folders.Select(folder => folder.Id).ToHashSet();
        // Invalid entries are filtered out before grouping, so AbsoluteUri is never read from a
        // null Url. The first entry for each address in input order wins, with addresses compared
        // ordinally. Favourite orders on entries that are not favourites are cleared.
        _bookmarks = (state?.Bookmarks ?? [])
            .Where(IsValidBookmark)
            .GroupBy(static bookmark => bookmark.Url.AbsoluteUri, StringComparer.Ordinal)
            .Select(static group => group.First())
            .Select(bookmark => bookmark with
            {
                Title = NormalizeTitle(bookmark.Title, bookmark.Url),
                FolderId = bookmark.FolderId is { } folderId && validFolderIds.Contains(folderId)
                    ? folderId
                    : null,
                FavoriteOrder = bookmark.IsFavorite ? bookmark.FavoriteOrder : null,
            })
            .ToList();

        // Stored orders such as A=5, B=null and C=2 become C=0, A=1 and B=2, because missing
        // orders sort last.
        NormalizeFavoriteOrder();
    }

    /// <summary>
    /// Returns the live list, so callers see later changes through it.
    /// </summary>
    public IReadOnlyList<BookmarkFolder> Folders => _folders;

    public IReadOnlyList<BookmarkEntry> Bookmarks => _bookmarks;

    /// <summary>
    /// Sorted by favourite order, then by title, into a new array on every read.
    /// </summary>
    public IReadOnlyList<BookmarkEntry> Favorites =>
        _bookmarks
            .Where(static bookmark => bookmark.IsFavorite)
            .OrderBy(static bookmark => bookmark.FavoriteOrder)
            .ThenBy(static bookmark => bookmark.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Copies both lists, so later edits to the library do not appear in the snapshot.
    /// </summary>
    public BookmarkLibraryState Snapshot() =>
        new(_folders.ToArray(), _bookmarks.ToArray());

    public void ReplaceWith(BookmarkLibraryState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The state goes through the constructor's cleaning. The current lists are cleared only
        // after the new library has been built.
        var library = new BookmarkLibrary(state);
        _folders.Clear();
        _folders.AddRange(library.Folders);
        _bookmarks.Clear();
        _bookmarks.AddRange(library.Bookmarks);
    }

    public BookmarkEntry? FindByUrl(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Uses the same ordinal AbsoluteUri key as the constructor's de-duplication and
        // AddOrUpdate.
        return _bookmarks.FirstOrDefault(bookmark =>
            string.Equals(bookmark.Url.AbsoluteUri, url.AbsoluteUri, StringComparison.Ordinal));
    }

    /// <summary>
    /// An unknown address is added as an unfiled favourite. For a known address only the favourite
    /// flag flips, and the given title is ignored.
    /// </summary>
    public BookmarkEntry ToggleQuickLink(Uri url, string? title)
    {
        ValidateUrl(url);
        var existing = FindByUrl(url);
        return existing is null
            ? AddOrUpdate(url, title, folderId: null, isFavorite: true)
            : SetFavorite(existing.Id, !existing.IsFavorite);
    }

    /// <summary>
    /// Holds to one entry per address. An update keeps the entry's Id and overwrites its title and
    /// folder, so passing a null folderId unfiles it.
    /// </summary>
    public BookmarkEntry AddOrUpdate(Uri url, string? title, Guid? folderId, bool isFavorite)
    {
        ValidateUrl(url);
        ValidateFolder(folderId);
        var normalizedTitle = NormalizeTitle(title, url);
        var existingIndex = _bookmarks.FindIndex(bookmark =>
            string.Equals(bookmark.Url.AbsoluteUri, url.AbsoluteUri, StringComparison.Ordinal));

        if (existingIndex >= 0)
        {
            var existing = _bookmarks[existingIndex];
            var updated = existing with
            {
                Title = normalizedTitle,
                FolderId = folderId,
                IsFavorite = isFavorite,
                FavoriteOrder = isFavorite
                    ? existing.FavoriteOrder ?? NextFavoriteOrder()
                    : null,
            };
            _bookmarks[existingIndex] = updated;
            // The renumbering can change the entry's order, so the entry is read again instead of
            // returning `updated`.
            NormalizeFavoriteOrder();
            return _bookmarks.First(bookmark => bookmark.Id == updated.Id);
        }

        // A new favourite takes the highest current order plus one, for example 3 after 0, 1 and
        // 2, so no renumbering is needed.
        var entry = new BookmarkEntry(
            Guid.NewGuid(),
            normalizedTitle,
            url,
            folderId,
            isFavorite,
            isFavorite ? NextFavoriteOrder() : null);
        _bookmarks.Add(entry);
        return entry;
    }

    /// <summary>
    /// Returns false when no entry has that id. Other entries' favourite orders are left as they
    /// are.
    /// </summary>
    public bool RemoveBookmark(Guid bookmarkId) =>
        _bookmarks.RemoveAll(bookmark => bookmark.Id == bookmarkId) > 0;

    public BookmarkFolder CreateFolder(string name)
    {
        var normalizedName = NormalizeFolderName(name);
        // Names clash ignoring case, so "work" is refused when "Work" exists.
        if (_folders.Any(folder => string.Equals(folder.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A bookmark folder with that name already exists.");
        }

        // With orders 0, 1 and 2 already in use, the new folder gets 3.
        var folder = new BookmarkFolder(Guid.NewGuid(), normalizedName, _folders.Count);
        _folders.Add(folder);
        return folder;
    }

    public BookmarkFolder RenameFolder(Guid folderId, string name)
    {
        var normalizedName = NormalizeFolderName(name);
        // The folder itself is excluded, so a change of case alone, such as "work" to "Work", is
        // allowed.
        if (_folders.Any(folder => folder.Id != folderId &&
            string.Equals(folder.Name, normalizedName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A bookmark folder with that name already exists.");
        }

        // The name check runs first, so an unknown id with a clashing name throws
        // InvalidOperationException rather than ArgumentException.
        var index = _folders.FindIndex(folder => folder.Id == folderId);
        if (index < 0)
        {
            throw new ArgumentException("The bookmark folder does not exist.", nameof(folderId));
        }

        _folders[index] = _folders[index] with { Name = normalizedName };
        return _folders[index];
    }

    public bool DeleteFolder(Guid folderId)
    {
        // An unknown id returns false and leaves the bookmarks untouched.
        if (_folders.RemoveAll(folder => folder.Id == folderId) <= 0)
        {
            return false;
        }

        // The folder's bookmarks become unfiled; they are not deleted.
        for (var index = 0; index < _bookmarks.Count; index++)
        {
            if (_bookmarks[index].FolderId == folderId)
            {
                _bookmarks[index] = _bookmarks[index] with { FolderId = null };
            }
        }

        // Closes the gap in the orders: deleting the middle of 0, 1 and 2 leaves 0 and 1.
        NormalizeFolderOrder();
        return true;
    }

    public BookmarkEntry MoveBookmark(Guid bookmarkId, Guid? folderId)
    {
        // A null folderId moves the bookmark out of any folder. The folder is checked before the
        // bookmark is looked up.
        ValidateFolder(folderId);
        var index = RequireBookmarkIndex(bookmarkId);
        _bookmarks[index] = _bookmarks[index] with { FolderId = folderId };
        return _bookmarks[index];
    }

    public BookmarkEntry SetFavorite(Guid bookmarkId, bool isFavorite)
    {
        var index = RequireBookmarkIndex(bookmarkId);
        var existing = _bookmarks[index];
        // Turning the flag on keeps any existing order, or else appends after the others. Turning
        // it off clears the order.
        _bookmarks[index] = existing with
        {
            IsFavorite = isFavorite,
            FavoriteOrder = isFavorite ? existing.FavoriteOrder ?? NextFavoriteOrder() : null,
        };
        // Closes the gap left by an entry that is no longer a favourite.
        NormalizeFavoriteOrder();
        return _bookmarks.First(item => item.Id == bookmarkId);
    }

    public void ReorderFavorite(Guid bookmarkId, int targetIndex)
    {
        var favorites = Favorites.ToList();
        var currentIndex = favorites.FindIndex(bookmark => bookmark.Id == bookmarkId);
        if (currentIndex < 0)
        {
            throw new ArgumentException("The bookmark is not a favorite.", nameof(bookmarkId));
        }

        // With 3 favourites, a target of 10 becomes 2 and a target of -1 becomes 0.
        var boundedTargetIndex = Math.Clamp(targetIndex, 0, favorites.Count - 1);
        var bookmark = favorites[currentIndex];
        favorites.RemoveAt(currentIndex);
        favorites.Insert(boundedTargetIndex, bookmark);

        // Writes orders 0..n-1 in the new sequence. Moving C to index 0 in A, B, C gives C=0, A=1
        // and B=2.
        for (var index = 0; index < favorites.Count; index++)
        {
            var entryIndex = RequireBookmarkIndex(favorites[index].Id);
            _bookmarks[entryIndex] = _bookmarks[entryIndex] with { FavoriteOrder = index };
        }
    }

    /// <summary>
    /// Plans merging imported bookmarks into this library, which stays unchanged. A bookmark this
    /// library would not keep is rejected, and one whose address is already held, here or earlier in
    /// the import, is a duplicate. The rest go into the folder of the same name (trimmed, ignoring
    /// case), or a new one placed after the others; favourites go after the current ones.
    /// </summary>
    public BookmarkImportPlan PlanImport(BookmarkLibraryState imported)
    {
        ArgumentNullException.ThrowIfNull(imported);
        // The merge works on copies, which become the plan's state.
        var folders = _folders.ToList();
        var bookmarks = _bookmarks.ToList();
        // Holds existing addresses and collects imported ones, so one set catches both kinds of
        // duplicate.
        var addresses = _bookmarks.Select(static bookmark => bookmark.Url.AbsoluteUri).ToHashSet(StringComparer.Ordinal);
        // If imported folders share an id, the first folder's trimmed name is used. A null name
        // stays null.
        var importedFolderNames = (imported.Folders ?? [])
            .GroupBy(static folder => folder.Id)
            .ToDictionary(static group => group.Key, static group => group.First().Name?.Trim());
        var notices = new List<string>();
        // Imported favourites are numbered after the current highest order.
        var nextFavoriteOrder = NextFavoriteOrder();
        int addedBookmarks = 0, addedFolders = 0, duplicates = 0, rejected = 0;

        foreach (var bookmark in imported.Bookmarks ?? [])
        {
            if (!IsValidBookmark(bookmark))
            {
                // Only rejections add a notice. Duplicates are only counted.
                rejected++;
                notices.Add($"Not imported: {bookmark.Url} is not a permitted address.");
                continue;
            }

            if (!addresses.Add(bookmark.Url.AbsoluteUri))
            {
                duplicates++;
                continue;
            }

            Guid? folderId = null;
            // An imported bookmark is filed only when its folder id maps to a name that is not
            // empty after trimming. Otherwise it is unfiled.
            if (bookmark.FolderId is { } importedFolderId &&
                importedFolderNames.GetValueOrDefault(importedFolderId) is { Length: > 0 } folderName)
            {
                // The search also covers folders created earlier in this loop, so several
                // bookmarks with the same new folder name share one folder.
                var folder = folders.FirstOrDefault(folder =>
                    string.Equals(folder.Name, folderName, StringComparison.OrdinalIgnoreCase));
                if (folder is null)
                {
                    // Placed after every folder so far, existing or newly planned.
                    folder = new BookmarkFolder(Guid.NewGuid(), folderName, folders.Count);
                    folders.Add(folder);
                    addedFolders++;
                }

                folderId = folder.Id;
            }

            // Each imported bookmark gets a new id, so imported ids are never reused.
            bookmarks.Add(new BookmarkEntry(
                Guid.NewGuid(),
                NormalizeTitle(bookmark.Title, bookmark.Url),
                bookmark.Url,
                folderId,
                bookmark.IsFavorite,
                bookmark.IsFavorite ? nextFavoriteOrder++ : null));
            addedBookmarks++;
        }

        return new BookmarkImportPlan(
            new BookmarkLibraryState(folders, bookmarks),
            addedBookmarks,
            addedFolders,
            duplicates,
            rejected,
            notices);
    }

    /// <summary>
    /// A null Url fails through `?.` combined with `== true` and never reaches OmniboxParser.
    /// </summary>
    private static bool IsValidBookmark(BookmarkEntry bookmark) =>
        bookmark.Id != Guid.Empty &&
        bookmark.Url?.IsAbsoluteUri == true &&
        OmniboxParser.IsAllowedBrowsingUri(bookmark.Url);

    private static string NormalizeTitle(string? title, Uri url)
    {
        var normalized = title?.Trim();
        // A null or blank title falls back to the URL's host.
        return string.IsNullOrWhiteSpace(normalized) ? url.Host : normalized;
    }

    private static string NormalizeFolderName(string? name)
    {
        var normalized = name?.Trim();
        // A null or blank name throws; otherwise the trimmed name is returned.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("Folder names cannot be empty.", nameof(name));
        }

        return normalized;
    }

    private static void ValidateUrl(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Relative addresses are refused before OmniboxParser is asked.
        if (!url.IsAbsoluteUri || !OmniboxParser.IsAllowedBrowsingUri(url))
        {
            throw new ArgumentException("Only permitted HTTP or HTTPS pages can be bookmarked.", nameof(url));
        }
    }

    private void ValidateFolder(Guid? folderId)
    {
        // A null folderId always passes.
        if (folderId is { } id && _folders.All(folder => folder.Id != id))
        {
            throw new ArgumentException("The bookmark folder does not exist.", nameof(folderId));
        }
    }

    private int RequireBookmarkIndex(Guid bookmarkId)
    {
        var index = _bookmarks.FindIndex(bookmark => bookmark.Id == bookmarkId);
        if (index < 0)
        {
            throw new ArgumentException("The bookmark does not exist.", nameof(bookmarkId));
        }

        return index;
    }

    private int NextFavoriteOrder()
    {
        // Favourites without an order count as -1, and an empty set gives 0. Orders 0 and 4 give
        // 5.
        return _bookmarks
            .Where(static bookmark => bookmark.IsFavorite)
            .Select(static bookmark => bookmark.FavoriteOrder ?? -1)
            .DefaultIfEmpty(-1)
            .Max() + 1;
    }

    private void NormalizeFolderOrder()
    {
        for (var index = 0; index < _folders.Count; index++)
        {
            _folders[index] = _folders[index] with { Order = index };
        }
    }

    private void NormalizeFavoriteOrder()
    {
        // Favourites with no order sort last. Ties are broken by title, ignoring case.
        var favoriteIds = _bookmarks
            .Where(static bookmark => bookmark.IsFavorite)
            .OrderBy(static bookmark => bookmark.FavoriteOrder ?? int.MaxValue)
            .ThenBy(static bookmark => bookmark.Title, StringComparer.OrdinalIgnoreCase)
            .Select(static bookmark => bookmark.Id)
            .ToArray();
        for (var entryIndex = 0; entryIndex < favoriteIds.Length; entryIndex++)
        {
            // Favourites are looked up by id, and the records are replaced in place, so positions
            // in the list do not change.
            var index = RequireBookmarkIndex(favoriteIds[entryIndex]);
            _bookmarks[index] = _bookmarks[index] with { FavoriteOrder = entryIndex };
        }
    }
}
