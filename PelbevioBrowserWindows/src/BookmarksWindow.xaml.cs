/*
 * Lets the user browse, edit and move the shared bookmark library, with a folder list that filters
 * the bookmark list. RefreshFolders rebuilds the folder list and the move-destination list, picks
 * a folder, then calls RefreshBookmarks, which filters, sorts and reselects bookmarks. Each action
 * changes the library first and then calls SaveChanges. A failed save is only reported, so the
 * in-memory change stays. The owner reads NavigateUri after the dialog closes to learn which
 * bookmark to open.
 */
using System.IO;
using System.Windows;
using Pelbevio.Browser.Core;
using Microsoft.Win32;

namespace Pelbevio.Browser.Windows;

/// <summary>
/// Modal bookmark manager. It edits the in-memory library and persists after
/// each user action. Folder deletion moves contained bookmarks to Unfiled
/// rather than deleting them.
/// </summary>
public sealed partial class BookmarksWindow : Window
{
    private readonly BookmarkLibrary _library;
    private readonly BookmarkStore _store;

    /// <summary>
    /// InitializeComponent must run before RefreshFolders, because RefreshFolders fills the named
    /// list controls it creates.
    /// </summary>
    internal BookmarksWindow(Window owner, BookmarkLibrary library, BookmarkStore store)
    {
        Owner = owner;
        _library = library;
        _store = store;
        InitializeComponent();
        WindowTheme.CopyFrom(owner, this);
        RefreshFolders();
    }

    /// <summary>The address of the bookmark chosen to open; null if none.</summary>
    public Uri? NavigateUri { get; private set; }

    /// <summary>
    /// An Id of null with IsAll true is the "All bookmarks" entry, and null with IsAll false is
    /// "Unfiled". ToString supplies the text the lists display.
    /// </summary>
    private sealed record FolderView(Guid? Id, string Name, bool IsAll)
    {
        public override string ToString() => Name;
    }

    private FolderView? SelectedFolder => FoldersList.SelectedItem as FolderView;

    private BookmarkEntry? SelectedBookmark => BookmarksList.SelectedItem as BookmarkEntry;

    /// <summary>
    /// With selectAll true, the All entry is chosen. Otherwise the first non-All entry whose Id
    /// equals selectFolderId is chosen, so a null id picks Unfiled. An id that is no longer present
    /// also falls back to Unfiled at index 1.
    /// </summary>
    private void RefreshFolders(Guid? selectFolderId = null, bool selectAll = true)
    {
        FoldersList.Items.Clear();
        FoldersList.Items.Add(new FolderView(null, "All bookmarks", true));
        FoldersList.Items.Add(new FolderView(null, "Unfiled", false));
        foreach (var folder in _library.Folders.OrderBy(folder => folder.Order))
            FoldersList.Items.Add(new FolderView(folder.Id, folder.Name, false));

        MoveFolderChoice.Items.Clear();
        MoveFolderChoice.Items.Add(new FolderView(null, "Unfiled", false));
        foreach (var folder in _library.Folders.OrderBy(folder => folder.Order))
            MoveFolderChoice.Items.Add(new FolderView(folder.Id, folder.Name, false));
        // Defaults the move destination to Unfiled until UpdateBookmarkActions matches it to a
        // selected bookmark.
        MoveFolderChoice.SelectedIndex = 0;

        FoldersList.SelectedItem = selectAll
            ? FoldersList.Items[0]
            : FoldersList.Items.Cast<FolderView>().FirstOrDefault(folder => !folder.IsAll && folder.Id == selectFolderId)
                ?? FoldersList.Items[1];
        // Called directly rather than left to the selection handler, which returns early before
        // the window is initialized.
        RefreshBookmarks();
    }

    private void RefreshBookmarks(Guid? selectBookmarkId = null)
    {
        // With no folder selected, the list falls back to showing every bookmark.
        var filter = SelectedFolder ?? new FolderView(null, "All bookmarks", true);
        BookmarkListHeading.Text = filter.Name;
        // Unfiled has a null Id, so it matches exactly the bookmarks whose FolderId is null.
        // Titles sort case-insensitively, so "apple" comes before "Banana".
        var bookmarks = _library.Bookmarks
            .Where(bookmark => filter.IsAll || bookmark.FolderId == filter.Id)
            .OrderBy(bookmark => bookmark.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        BookmarksList.Items.Clear();
        foreach (var bookmark in bookmarks) BookmarksList.Items.Add(bookmark);
        // The list holds fresh items, so selection is restored by Id. An Id that is no longer
        // shown leaves nothing selected.
        if (selectBookmarkId is { } id)
            BookmarksList.SelectedItem = bookmarks.FirstOrDefault(bookmark => bookmark.Id == id);
        UpdateBookmarkActions();
    }

    /// <summary>
    /// Returns false after showing the error. The library is not rolled back, so memory and disk
    /// differ until a later save succeeds.
    /// </summary>
    private bool SaveChanges(string message)
    {
        try
        {
            _store.Save(_library);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, message + "\n\n" + exception.Message, "Could not save bookmarks",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void FoldersList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        // Only real folders put their name in the box for renaming; All and Unfiled clear it.
        FolderNameBox.Text = SelectedFolder is { IsAll: false, Id: not null, Name: var name } ? name : string.Empty;
        RefreshBookmarks();
    }

    private void BookmarksList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateBookmarkActions();

    private void UpdateBookmarkActions()
    {
        FavoriteButton.Content = SelectedBookmark?.IsFavorite == true ? "Remove from Quick Links" : "Add to Quick Links";
        // Matches the move destination to the bookmark's folder, or to Unfiled when no folder
        // entry has that Id.
        if (SelectedBookmark is { } bookmark)
            MoveFolderChoice.SelectedItem = MoveFolderChoice.Items.Cast<FolderView>()
                .FirstOrDefault(folder => folder.Id == bookmark.FolderId) ?? MoveFolderChoice.Items[0];
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Invalid names surface as ArgumentException or InvalidOperationException and are
            // shown without saving. After a successful create, the new folder is selected even if
            // the save failed.
            var folder = _library.CreateFolder(FolderNameBox.Text);
            SaveChanges("The folder was created in memory, but could not be saved.");
            RefreshFolders(folder.Id, selectAll: false);
            FolderNameBox.Clear();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ShowFolderError(exception.Message);
        }
    }

    private void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        // All and Unfiled have no Id to rename, so the click is ignored for them.
        if (SelectedFolder is not { IsAll: false, Id: { } id }) return;
        try
        {
            _library.RenameFolder(id, FolderNameBox.Text);
            SaveChanges("The folder was renamed in memory, but could not be saved.");
            RefreshFolders(id, selectAll: false);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ShowFolderError(exception.Message);
        }
    }

    private void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFolder is not { IsAll: false, Id: { } id } folder) return;
        if (MessageBox.Show(this, $"Delete the folder ‘{folder.Name}’? Its bookmarks will move to Unfiled.",
            "Delete folder", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        _library.DeleteFolder(id);
        SaveChanges("The folder was deleted in memory, but could not be saved.");
        // Passing a null folder id selects Unfiled, where the deleted folder's bookmarks now
        // appear.
        RefreshFolders(selectAll: false);
    }

    private void OpenBookmark_Click(object sender, RoutedEventArgs e) => OpenSelectedBookmark();

    private void BookmarksList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => OpenSelectedBookmark();

    private void OpenSelectedBookmark()
    {
        if (SelectedBookmark is not { } bookmark) return;
        // Set before Close so the owner can read it once ShowDialog returns.
        NavigateUri = bookmark.Url;
        Close();
    }

    private void EditBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBookmark is not { } bookmark) return;
        var editor = new BookmarkEditorWindow(this, _library, bookmark.Url, bookmark.Title);
        if (editor.ShowDialog() != true) return;
        // A null result means the editor removed the bookmark, so only the list is refreshed.
        if (editor.ApplyResult() is not { } saved)
        {
            SaveChanges("The bookmark was removed in memory, but could not be saved.");
            RefreshBookmarks();
            return;
        }

        SaveChanges("The bookmark was edited in memory, but could not be saved.");
        // Stays on All if that was the view; otherwise switches to the bookmark's folder, or to
        // Unfiled when its FolderId is null.
        RefreshFolders(saved.FolderId, selectAll: SelectedFolder?.IsAll ?? true);
        // RefreshFolders already refreshed the list, but this second call reselects the edited
        // bookmark by its Id.
        RefreshBookmarks(saved.Id);
    }

    private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBookmark is not { } bookmark) return;
        // Flipping the flag changes the button label once the bookmark is reselected.
        _library.SetFavorite(bookmark.Id, !bookmark.IsFavorite);
        SaveChanges("The Quick Link change could not be saved.");
        RefreshBookmarks(bookmark.Id);
    }

    private void DeleteBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBookmark is not { } bookmark) return;
        if (MessageBox.Show(this, $"Delete ‘{bookmark.Title}’?", "Delete bookmark",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _library.RemoveBookmark(bookmark.Id);
        SaveChanges("The bookmark was removed in memory, but could not be saved.");
        RefreshBookmarks();
    }

    private void MoveBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBookmark is not { } bookmark ||
            MoveFolderChoice.SelectedItem is not FolderView destination) return;
        // A destination with a null Id moves the bookmark to Unfiled.
        _library.MoveBookmark(bookmark.Id, destination.Id);
        SaveChanges("The bookmark move could not be saved.");
        // No Id is passed for reselection, so in a folder view the moved bookmark simply leaves
        // the list.
        RefreshBookmarks();
    }

    private void ImportBookmarks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Pelbevio bookmarks|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        string json;
        try { json = File.ReadAllText(dialog.FileName); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, exception.Message, "Could not import bookmarks", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The file is parsed before the preview, so an unusable file never offers to merge into
        // the library.
        if (BookmarkStore.TryLoadFromJson(json) is not { } imported)
        {
            MessageBox.Show(this, "The selected file is not an Pelbevio bookmark export.", "Could not import bookmarks",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The plan is computed without touching the library. Cancelling the preview leaves it
        // unchanged, and ReplaceWith applies the merged state only after confirmation.
        var plan = _library.PlanImport(imported);
        if (new BookmarkImportPreviewWindow(this, plan, Path.GetFileName(dialog.FileName)).ShowDialog() != true) return;
        _library.ReplaceWith(plan.MergedState);
        SaveChanges("The imported bookmarks were merged in memory, but could not be saved.");
        // Returns to the All view, since the merge may have added or changed folders.
        RefreshFolders();
    }

    private void ExportBookmarks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Pelbevio bookmarks|*.json", FileName = "pelbevio-bookmarks.json" };
        if (dialog.ShowDialog(this) != true) return;
        // Export failures come back as an error text rather than an exception and are shown as
        // they are.
        if (!_store.TryExport(dialog.FileName, _library, out var error))
            MessageBox.Show(this, error, "Could not export bookmarks", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void ShowFolderError(string message)
    {
        MessageBox.Show(this, message, "Bookmark folder", MessageBoxButton.OK, MessageBoxImage.Information);
        // Focus goes back to the name box so the user can correct the name.
        FolderNameBox.Focus();
    }
}
