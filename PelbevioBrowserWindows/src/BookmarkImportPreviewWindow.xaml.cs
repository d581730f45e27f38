/*
 * Displays a read-only summary of a BookmarkImportPlan so the user can confirm or cancel the
 * import. Counts and notices are copied from the plan once in the constructor, and the window
 * merges nothing itself. Closing through Import sets a true dialog result; the caller performs the
 * merge.
 */
using System.Windows;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

/// <summary>Shows a preview of a bookmark import before it is merged.</summary>
public sealed partial class BookmarkImportPreviewWindow : Window
{
    internal BookmarkImportPreviewWindow(Window owner, BookmarkImportPlan plan, string sourceName)
    {
        Owner = owner;
        InitializeComponent();
        WindowTheme.CopyFrom(owner, this);

        SourceText.Text = sourceName;
        // N0 formats with group separators and no decimals in the current culture, so 1234 shows
        // as "1,234" under en-US.
        BookmarksCountText.Text = plan.AddedBookmarkCount.ToString("N0");
        FoldersCountText.Text = plan.AddedFolderCount.ToString("N0");
        DuplicatesCountText.Text = plan.DuplicateBookmarkCount.ToString("N0");
        RejectedCountText.Text = plan.RejectedBookmarkCount.ToString("N0");

        foreach (var notice in plan.Notices)
            NoticesList.Items.Add(notice);

        // With no notices, both the heading and the empty list are hidden.
        if (plan.Notices.Count == 0)
        {
            NoticesHeading.Visibility = Visibility.Collapsed;
            NoticesList.Visibility = Visibility.Collapsed;
        }

        // When the plan adds nothing, Import stays disabled, leaving only cancel as a way out.
        ImportButton.IsEnabled = plan.HasChanges;
        ImportButton.ToolTip = plan.HasChanges
            ? "Merge these bookmarks into Pelbevio"
            : "There are no new bookmarks or folders to import";
    }

    private void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
