/*
 * Collects what the user wants done with the bookmark for one URL: its title, an existing or new
 * folder, a favorite flag, or removal. The constructor looks the URL up in the library to choose
 * between save and edit mode and to fill the fields. Save_Click and Remove_Click only validate and
 * record choices in the public properties before closing with a true dialog result. The library
 * changes only when the caller later calls ApplyResult, so a cancelled dialog creates no folder
 * and changes no bookmark.
 */
using System;
using System.Linq;
using System.Windows;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

/// <summary>Lets the user name a bookmark and choose the folder it is filed in.</summary>
public sealed partial class BookmarkEditorWindow : Window
{
    public string BookmarkTitle { get; private set; } = string.Empty;
    public Guid? FolderId { get; private set; }
    public string? NewFolderName { get; private set; }
    public bool IsFavorite { get; private set; }
    public bool RemoveRequested { get; private set; }

    private readonly BookmarkLibrary _library;
    private readonly BookmarkEntry? _existing;
    private readonly Uri _url;

    public BookmarkEditorWindow(Window owner, BookmarkLibrary library, Uri url, string suggestedTitle)
    {
        Owner = owner;
        _library = library;
        _url = url;
        // A match here switches the window to edit mode, pre-fills the title, favorite flag and
        // folder, and is the only case where Remove is shown.
        _existing = library.FindByUrl(url);
        InitializeComponent();
        WindowTheme.CopyFrom(owner, this);

        HeadingText.Text = _existing is null ? "Save bookmark" : "Edit bookmark";
        Title = HeadingText.Text;
        TitleBox.Text = _existing?.Title ?? suggestedTitle;
        FavoriteChoice.IsChecked = _existing?.IsFavorite ?? false;
        RemoveButton.Visibility = _existing is null ? Visibility.Collapsed : Visibility.Visible;

        // A null Id stands for no folder and sits at index 0, which later serves as the fallback
        // selection.
        FolderChoice.Items.Add(new FolderChoiceItem(null, "Unfiled"));
        foreach (var folder in library.Folders.OrderBy(folder => folder.Order))
            FolderChoice.Items.Add(new FolderChoiceItem(folder.Id, folder.Name));
        var selectedFolder = _existing?.FolderId;
        // A new bookmark has a null FolderId, so it matches Unfiled; an id that no listed folder
        // has also falls back to item 0.
        FolderChoice.SelectedItem = FolderChoice.Items.Cast<FolderChoiceItem>()
            .FirstOrDefault(item => item.Id == selectedFolder) ?? FolderChoice.Items[0];
        Loaded += (_, _) => { TitleBox.Focus(); TitleBox.SelectAll(); };
    }

    private sealed record FolderChoiceItem(Guid? Id, string Name)
    {
        /// <summary>
        /// The folder list displays items through ToString, so this yields the visible folder name.
        /// </summary>
        public override string ToString() => Name;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var typedTitle = TitleBox.Text.Trim();
        if (typedTitle.Length == 0)
        {
            MessageBox.Show(this, "Enter a name for this bookmark.", "Bookmark name",
                MessageBoxButton.OK, MessageBoxImage.Information);
            TitleBox.Focus();
            return;
        }

        var newFolder = NewFolderBox.Text.Trim();
        // The comparison ignores case, so typing "news" is refused when a folder "News" exists.
        if (newFolder.Length > 0 && _library.Folders.Any(folder =>
                string.Equals(folder.Name, newFolder, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A folder with that name already exists. Select it from the folder list.",
                "Folder exists", MessageBoxButton.OK, MessageBoxImage.Information);
            NewFolderBox.Focus();
            return;
        }

        BookmarkTitle = typedTitle;
        NewFolderName = newFolder.Length == 0 ? null : newFolder;
        // A typed new folder name wins over the list selection: FolderId stays null and
        // ApplyResult creates the folder instead.
        FolderId = newFolder.Length == 0 && FolderChoice.SelectedItem is FolderChoiceItem selected
            ? selected.Id
            : null;
        IsFavorite = FavoriteChoice.IsChecked == true;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Applies a confirmed result to the library: the bookmark as saved, or null when it was
    /// removed.
    /// </summary>
    public BookmarkEntry? ApplyResult()
    {
        if (RemoveRequested)
        {
            // RemoveRequested is set only by Remove_Click after its null check on _existing, so
            // _existing is present here.
            _library.RemoveBookmark(_existing!.Id);
            return null;
        }

        var folderId = FolderId;
        // The new folder's id replaces FolderId before the bookmark is added or updated.
        if (NewFolderName is { } newName) folderId = _library.CreateFolder(newName).Id;
        return _library.AddOrUpdate(_url, BookmarkTitle, folderId, IsFavorite);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_existing is null) return;
        // Any answer other than Yes leaves the dialog open with nothing recorded.
        if (MessageBox.Show(this, $"Remove ‘{_existing.Title}’ from bookmarks?", "Remove bookmark",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        RemoveRequested = true;
        DialogResult = true;
    }
}
