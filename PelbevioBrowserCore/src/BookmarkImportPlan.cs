/*
 * Holds a planned bookmark import's merged state, its outcome counts and notices; HasChanges says
 * whether any bookmark or folder was added.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Pelbevio.Browser.Core;

public sealed record BookmarkImportPlan(
    BookmarkLibraryState MergedState,
    int AddedBookmarkCount,
    int AddedFolderCount,
    int DuplicateBookmarkCount,
    int RejectedBookmarkCount,
    IReadOnlyList<string> Notices)
{
    public bool HasChanges => AddedBookmarkCount > 0 || AddedFolderCount > 0;
}
