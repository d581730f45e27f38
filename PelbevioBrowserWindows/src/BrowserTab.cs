/*
 * Builds the WPF parts of one browser tab: a TabItem whose header pairs a trimmed title with a
 * themed close button, and whose content is an empty Grid host. The WebView2 itself is not created
 * here and is assigned later through View. The TabItem's Tag points back to this object, so code
 * holding only the item can reach the tab. The tab also carries a lifecycle record and a pending
 * search query and URI, which are cleared together.
 */
using Pelbevio.Browser.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Pelbevio.Browser.Windows;

internal sealed class BrowserTab
{
    public BrowserTab(long createdAtTicks)
    {
        // Each tab gets a new random Guid identity plus the creation ticks supplied by the caller.
        Lifecycle = new TabLifecycle(Guid.NewGuid(), createdAtTicks);

        Host = new Grid();
        TitleText = new TextBlock
        {
            Text = "New tab",
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CloseButton = new Button
        {
            Content = "×",
            ToolTip = "Close tab",
            Width = 24,
            Height = 24,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            FontSize = 16
        };
        // Gives screen readers the words "Close tab" instead of the bare × glyph.
        AutomationProperties.SetName(CloseButton, "Close tab");
        // Resource references rather than fixed brushes, so the button's colours change when these
        // theme resources are replaced at run time.
        CloseButton.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        CloseButton.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        CloseButton.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(TitleText);
        header.Children.Add(CloseButton);

        // Tag = this lets handlers that receive only the TabItem recover the owning BrowserTab.
        Item = new TabItem
        {
            Header = header,
            Content = Host,
            Tag = this
        };
    }

    public TabLifecycle Lifecycle { get; }

    public TabItem Item { get; }

    public Grid Host { get; }

    public TextBlock TitleText { get; }

    public Button CloseButton { get; }

    public WebView2? View { get; set; }

    public string? PendingPelbevioSearchQuery { get; set; }

    public Uri? PendingPelbevioSearchUri { get; set; }

    /// <summary>
    /// Query and URI are reset as a pair so neither is left behind without the other.
    /// </summary>
    public void ClearPendingSearch()
    {
        PendingPelbevioSearchQuery = null;
        PendingPelbevioSearchUri = null;
    }

    public void SetDisplayTitle(string title, bool sleeping = false)
    {
        // A sleeping tab gets a "◌ " prefix, so "News" shows as "◌ News". Long titles are cut with
        // an ellipsis by the 180-pixel MaxWidth.
        TitleText.Text = sleeping ? "◌ " + title : title;
    }
}
