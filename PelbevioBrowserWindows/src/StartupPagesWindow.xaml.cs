using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

public partial class StartupPagesWindow : Window
{
    private readonly StartupPageList _pages;
    private readonly StartupPagesStore _store;
    private readonly IReadOnlyList<Uri> _openTabs;

    internal StartupPagesWindow(
        Window owner,
        StartupPageList pages,
        StartupPagesStore store,
        IReadOnlyList<Uri> openTabs)
    {
        InitializeComponent();
        Owner = owner;
        _pages = pages;
        _store = store;
        _openTabs = openTabs;
        Refresh();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var input = OmniboxParser.Parse(AddressBox.Text);
        if (input.Kind != OmniboxInputKind.Url || input.Uri is null || !OmniboxParser.IsAllowedBrowsingUri(input.Uri))
        {
            ValidationText.Text = "Enter an HTTPS address.";
            return;
        }

        try
        {
            if (!_pages.Add(input.Uri))
            {
                ValidationText.Text = "That page is already in the list.";
                return;
            }

            AddressBox.Clear();
            ValidationText.Text = string.Empty;
            // Select the last entry, where the new page is expected.
            Refresh(_pages.Pages.Count - 1);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ValidationText.Text = exception.Message;
        }
    }

    private void UseOpenTabs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _pages.Replace(_openTabs);
            // The message depends on how many pages remain after Replace.
            ValidationText.Text = _pages.Pages.Count == 0
                ? "No open HTTPS tabs were available."
                : "Current open tabs copied. Select Save to keep them.";
            Refresh();
        }
        catch (InvalidOperationException exception)
        {
            ValidationText.Text = exception.Message;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (PagesList.SelectedIndex < 0)
        {
            return;
        }

        // Compute this before removal: Count - 2 is the last index once one entry is gone. With 3
        // entries, removing index 2 gives Min(2, 1) = 1; with one entry it gives -1, so nothing is
        // selected.
        var nextIndex = Math.Min(PagesList.SelectedIndex, _pages.Pages.Count - 2);
        _pages.RemoveAt(PagesList.SelectedIndex);
        Refresh(nextIndex);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int delta)
    {
        var source = PagesList.SelectedIndex;
        var target = source + delta;
        // Ignore the move when nothing is selected or it would go past either end.
        if (source < 0 || target < 0 || target >= _pages.Pages.Count)
        {
            return;
        }

        // Swap in a copy and hand the whole reordered list back through Replace.
        var pages = _pages.Pages.ToList();
        (pages[source], pages[target]) = (pages[target], pages[source]);
        _pages.Replace(pages);
        Refresh(target);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _store.Save(_pages);
            // Setting this closes the dialog, so it stays open when saving fails.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ValidationText.Text = "Could not save startup pages: " + exception.Message;
        }
    }

    private void Refresh(int selectedIndex = -1)
    {
        // A fresh array is assigned on every change, so the list always mirrors _pages; this also
        // drops the previous selection.
        PagesList.ItemsSource = _pages.Pages.Select(static page => page.AbsoluteUri).ToArray();
        // Indexes of -1 or past the end leave the list unselected.
        if (selectedIndex >= 0 && selectedIndex < PagesList.Items.Count)
        {
            PagesList.SelectedIndex = selectedIndex;
        }
    }
}
