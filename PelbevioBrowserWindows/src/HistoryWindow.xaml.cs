/*
 * Shows the shared browsing history as a list in a dialog owned by another window. Opening an
 * entry stores its URI in NavigateUri and sets DialogResult to true. Removing one entry or
 * clearing all entries changes the shared BrowsingHistory, saves it through the store, and then
 * rebuilds the list. If the save fails, the user sees a message while the in-memory change stays.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

/// <summary>Provides explicit local navigation, removal, and clearing over browsing history.</summary>
public partial class HistoryWindow : Window
{
    private readonly BrowsingHistory _history;
    private readonly HistoryStore _store;

    internal HistoryWindow(Window owner, BrowsingHistory history, HistoryStore store)
    {
        InitializeComponent();
        Owner = owner;
        _history = history;
        _store = store;
        Refresh();
    }

    public Uri? NavigateUri { get; private set; }

    private void Refresh()
    {
        // Builds a fresh array of rows on every call, so the list shows the current entries after
        // each change. Visit times are shown in local time using the current culture's short date
        // and time format.
        HistoryList.ItemsSource = _history.Entries.Select(entry => new HistoryRow(
            entry,
            entry.Title,
            entry.Uri.AbsoluteUri,
            entry.VisitedAtUtc.ToLocalTime().ToString("g"))).ToArray();
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void HistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        if (HistoryList.SelectedItem is not HistoryRow row) return;
        NavigateUri = row.Entry.Uri;
        DialogResult = true;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not HistoryRow row) return;
        _history.Remove(row.Entry);
        Save();
        Refresh();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // With no entries there is nothing to clear, so the confirmation prompt is not shown.
        if (_history.Entries.Count == 0) return;
        MessageBoxResult result = MessageBox.Show(
            this,
            "Clear all locally saved browsing history?",
            "Clear browsing history",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        _history.Clear();
        Save();
        Refresh();
    }

    private void Save()
    {
        try { _store.Save(_history); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not save history changes: " + exception.Message, "History");
        }
    }

    /// <summary>
    /// Each row keeps a reference to the original entry, so Remove_Click passes the exact object
    /// held in the history.
    /// </summary>
    private sealed record HistoryRow(HistoryEntry Entry, string Title, string Url, string Visited);
}
