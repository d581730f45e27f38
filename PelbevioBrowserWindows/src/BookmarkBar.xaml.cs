/*
 * Shows favorite bookmarks as clickable tiles and turns user input into events; it never changes
 * the list itself. The tiles sit in a horizontal strip or a vertical sidebar, depending on
 * placement. SetState stores the favorites, favicon cache, placement and lock flag, then
 * RebuildView clears the panel and recreates every tile with fresh handlers. Clicks and
 * Enter/Space raise NavigateRequested. The remove button and menu item raise RemoveRequested,
 * while context-menu moves and drag-and-drop raise MoveRequested with a target index. The drag
 * fields are shared by all tiles' handlers: mouse-down records a source, movement past the system
 * drag distance starts a drag, and mouse-up without a drag counts as a click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

public sealed partial class BookmarkBar : UserControl
{
    /// <summary>
    /// Starts empty so Count can be read before SetState runs; SetState also maps null to empty.
    /// </summary>
    private IReadOnlyList<BookmarkEntry> _favorites = Array.Empty<BookmarkEntry>();

    /// <summary>
    /// When null, TryLoad is never called and every tile shows the letter fallback.
    /// </summary>
    private FaviconCache? _faviconCache;

    private QuickLinksPlacement _placement;

    public event EventHandler<BookmarkNavigateEventArgs>? NavigateRequested;

    public event EventHandler<BookmarkMoveEventArgs>? MoveRequested;

    /// <summary>
    /// Reuses the navigate argument type just to carry the bookmark being removed.
    /// </summary>
    public event EventHandler<BookmarkNavigateEventArgs>? RemoveRequested;

    public BookmarkBar()
    {
        InitializeComponent();
        AutomationProperties.SetName(this, "Quick Links");

        // The panel itself accepts drops, so a drop in a gap or past the last tile still reorders.
        LinksPanel.AllowDrop = true;
        LinksPanel.DragOver += LinksPanel_DragOver;
        LinksPanel.Drop += LinksPanel_Drop;
    }

    /// <summary>
    /// Mouse-down position relative to this control, compared against later mouse moves to detect a
    /// drag.
    /// </summary>
    private Point _dragStartPoint;

    /// <summary>
    /// Set on mouse-down; each tile's move and up handlers act only when this equals their own
    /// bookmark, so a press on one tile cannot drag or navigate another.
    /// </summary>
    private BookmarkEntry? _dragSourceBookmark;

    private Border? _dragSourceItem;

    /// <summary>
    /// True while DoDragDrop runs; it blocks further drags from starting and stops the mouse-up
    /// handler treating the drag's end as a click.
    /// </summary>
    private bool _isDragging;

    /// <summary>
    /// Starts locked, so until SetState says otherwise tiles cannot be dragged, dropped on or
    /// removed.
    /// </summary>
    private bool _isLocked = true;

    /// <summary>
    /// Replaces all state at once; every call rebuilds all tiles, so captured indices and context
    /// menus always match the current list order.
    /// </summary>
    internal void SetState(
        IReadOnlyList<BookmarkEntry> favorites,
        FaviconCache? faviconCache,
        QuickLinksPlacement placement,
        bool isLocked)
    {
        _favorites = favorites ?? Array.Empty<BookmarkEntry>();
        _faviconCache = faviconCache;
        _placement = placement;
        _isLocked = isLocked;

        RebuildView();
    }

    private void RebuildView()
    {
        // FindResource throws when a key is missing, so both styles must be defined in reachable
        // resources.
        var itemStyle = (Style)FindResource("QuickLinkItemStyle");
        var removeStyle = (Style)FindResource("RemoveButtonStyle");

        // Left placement gives a sidebar with a right border and vertical scrolling; any other
        // value gives a strip with a bottom border and horizontal scrolling. The narrow sidebar
        // shows only a star with the hint as tooltip.
        if (_placement == QuickLinksPlacement.Left)
        {
            RootBorder.BorderThickness = new Thickness(0, 0, 1, 0);
            LinksScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            LinksScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            LinksPanel.Orientation = Orientation.Vertical;
            LinksPanel.Margin = new Thickness(6);
            EmptyStateText.Text = "☆";
            EmptyStateText.FontSize = 20;
            EmptyStateText.ToolTip = "Favorite a bookmark to add a Quick Link.";
            EmptyStateText.TextAlignment = TextAlignment.Center;
            EmptyStateText.HorizontalAlignment = HorizontalAlignment.Center;
            EmptyStateText.VerticalAlignment = VerticalAlignment.Top;
            EmptyStateText.Margin = new Thickness(12, 16, 12, 16);
        }
        else
        {
            RootBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            LinksScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            LinksScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            LinksPanel.Orientation = Orientation.Horizontal;
            LinksPanel.Margin = new Thickness(4, 3, 4, 3);
            EmptyStateText.Text = "Favorite a bookmark to add a Quick Link.";
            EmptyStateText.FontSize = 12;
            EmptyStateText.ToolTip = null;
            EmptyStateText.TextAlignment = TextAlignment.Left;
            EmptyStateText.HorizontalAlignment = HorizontalAlignment.Left;
            EmptyStateText.VerticalAlignment = VerticalAlignment.Center;
            EmptyStateText.Margin = new Thickness(12, 6, 12, 6);
        }

        // Cleared before the empty check so old tiles disappear when the list becomes empty.
        LinksPanel.Children.Clear();

        if (_favorites.Count == 0)
        {
            EmptyStateText.Visibility = Visibility.Visible;
            LinksScrollViewer.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyStateText.Visibility = Visibility.Collapsed;
        LinksScrollViewer.Visibility = Visibility.Visible;

        for (var i = 0; i < _favorites.Count; i++)
        {
            var bookmark = _favorites[i];
            // A per-iteration copy is required: closures capturing the shared loop variable i
            // would all see its final value.
            var index = i;
            var itemBorder = new Border
            {
                Style = itemStyle,
                Focusable = true,
                Cursor = Cursors.Hand,
                Tag = index,
                AllowDrop = !_isLocked,
                ToolTip = $"{bookmark.Title}\n{bookmark.Url}"
            };
            AutomationProperties.SetName(itemBorder, $"{bookmark.Title} - Quick Link");

            if (_placement == QuickLinksPlacement.Left)
            {
                itemBorder.HorizontalAlignment = HorizontalAlignment.Center;
                itemBorder.Width = 40;
                itemBorder.Height = 40;
                itemBorder.Margin = new Thickness(0, 0, 0, 6);
                itemBorder.Padding = new Thickness(4);
            }
            else
            {
                itemBorder.HorizontalAlignment = HorizontalAlignment.Left;
                itemBorder.Width = 36;
                itemBorder.Height = 32;
                itemBorder.Margin = new Thickness(0, 0, 4, 0);
                itemBorder.Padding = new Thickness(4);
            }

            var content = new Grid();
            // A null result collapses the image and shows the fallback letter instead; exactly one
            // of the two is visible.
            var iconSource = _faviconCache?.TryLoad(bookmark.Url);

            // Sidebar tiles are 40×40 with 4 padding, leaving 32 px for a 26 px icon; strip tiles
            // are 36×32, leaving 28×24 for a 22 px icon.
            var size = _placement == QuickLinksPlacement.Left ? 26 : 22;
            var favicon = new Image
            {
                Source = iconSource,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true,
                Visibility = iconSource is null ? Visibility.Collapsed : Visibility.Visible
            };
            AutomationProperties.SetName(favicon, bookmark.Title);
            content.Children.Add(favicon);

            var fallback = new TextBlock
            {
                Text = GetFallbackText(bookmark),
                FontSize = _placement == QuickLinksPlacement.Left ? 16 : 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = iconSource is null ? Visibility.Visible : Visibility.Collapsed
            };
            fallback.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            AutomationProperties.SetName(fallback, $"{bookmark.Title} icon fallback");
            content.Children.Add(fallback);

            // Overlaid in the tile's top-right corner by the grid; the negative margin pushes it 3
            // px past the corner, and ZIndex 1 keeps it above the icon.
            var removeButton = new Button
            {
                Style = removeStyle,
                Content = "×",
                Width = 14,
                Height = 14,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, -3, -3, 0),
                ToolTip = "Remove from Quick Links",
                Visibility = _isLocked ? Visibility.Collapsed : Visibility.Visible
            };
            AutomationProperties.SetName(removeButton, $"Remove {bookmark.Title} from Quick Links");
            Panel.SetZIndex(removeButton, 1);
            content.Children.Add(removeButton);

            itemBorder.Child = content;

            itemBorder.ContextMenu = CreateContextMenu(bookmark, index);

            removeButton.Click += (_, e) =>
            {
                // Marks the click handled so it stops bubbling past the button.
                e.Handled = true;
                RemoveRequested?.Invoke(this, new BookmarkNavigateEventArgs(bookmark));
            };

            // Presses inside the remove button are ignored, so they neither arm a drag nor trigger
            // navigation on mouse-up.
            itemBorder.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject source)
                {
                    var button = FindVisualParent<Button>(source);
                    if (button == removeButton)
                        return;
                }

                _dragStartPoint = e.GetPosition(this);
                _dragSourceItem = itemBorder;
                _dragSourceBookmark = bookmark;
            };

            itemBorder.PreviewMouseMove += (_, e) =>
            {
                // Only the tile that recorded mouse-down can start a drag, only while unlocked
                // with the left button held, and never during a drag already in progress.
                if (_isLocked || _isDragging || _dragSourceBookmark != bookmark || e.LeftButton != MouseButtonState.Pressed)
                    return;

                var currentPoint = e.GetPosition(this);
                var diff = _dragStartPoint - currentPoint;

                // Either axis exceeding the system minimum starts the drag; smaller jitter leaves
                // the press as a click.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _isDragging = true;
                    try
                    {
                        // The bookmark's Guid travels under a custom format name; both drop
                        // handlers look for that same key and ignore other data.
                        var data = new DataObject("PelbevioBookmarkId", bookmark.Id);
                        // DoDragDrop blocks until the drop finishes; the finally block resets drag
                        // state even if a drop handler throws.
                        DragDrop.DoDragDrop(itemBorder, data, DragDropEffects.Move);
                    }
                    finally
                    {
                        _isDragging = false;
                        _dragSourceBookmark = null;
                        _dragSourceItem = null;
                    }
                }
            };

            // After a drag, _dragSourceBookmark is already null, so only a press and release
            // without a drag navigates.
            itemBorder.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (_dragSourceBookmark == bookmark && !_isDragging)
                {
                    _dragSourceBookmark = null;
                    _dragSourceItem = null;
                    itemBorder.Focus();
                    NavigateRequested?.Invoke(this, new BookmarkNavigateEventArgs(bookmark));
                    e.Handled = true;
                }
            };

            // Keyboard activation for the focusable tiles, independent of the drag state.
            itemBorder.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space)
                {
                    NavigateRequested?.Invoke(this, new BookmarkNavigateEventArgs(bookmark));
                    e.Handled = true;
                }
            };


            itemBorder.DragOver += ItemBorder_DragOver;
            // Dropping on a tile targets that tile's index. Marking it handled stops the bubbling
            // Drop from also reaching LinksPanel_Drop.
            itemBorder.Drop += (_, e) =>
            {
                if (_isLocked)
                    return;

                if (!e.Data.GetDataPresent("PelbevioBookmarkId"))
                    return;

                if (e.Data.GetData("PelbevioBookmarkId") is Guid sourceId)
                {
                    MoveRequested?.Invoke(this, new BookmarkMoveEventArgs(sourceId, index));
                    e.Handled = true;
                }
            };

            LinksPanel.Children.Add(itemBorder);
        }
    }


    /// <summary>
    /// Walks up the visual tree. It returns the element itself if it is already a T, or null once
    /// the root is passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
            element = VisualTreeHelper.GetParent(element);
        return element as T;
    }

    private static string GetFallbackText(BookmarkEntry bookmark)
    {
        var firstLetter = bookmark.Url.IdnHost.FirstOrDefault(char.IsLetterOrDigit);
        return firstLetter == default ? "○" : char.ToUpperInvariant(firstLetter).ToString();
    }

    /// <summary>
    /// Built per tile during rebuild, so enabled states reflect that tile's index and the lock at
    /// that moment. "Move earlier" is disabled at index 0 and "Move later" at the last index. Tile
    /// 2 of 5 moves to 1 or 3.
    /// </summary>
    private ContextMenu CreateContextMenu(BookmarkEntry bookmark, int index)
    {
        var contextMenu = new ContextMenu();
        contextMenu.SetResourceReference(Control.BackgroundProperty, "PanelBackgroundBrush");
        contextMenu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        contextMenu.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");

        var moveEarlierMenuItem = new MenuItem
        {
            Header = "Move earlier",
            IsEnabled = !_isLocked && index > 0,
            ToolTip = "Move earlier"
        };
        AutomationProperties.SetName(moveEarlierMenuItem, "Move earlier");
        moveEarlierMenuItem.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        moveEarlierMenuItem.Click += (_, _) =>
            MoveRequested?.Invoke(this, new BookmarkMoveEventArgs(bookmark.Id, index - 1));

        var moveLaterMenuItem = new MenuItem
        {
            Header = "Move later",
            IsEnabled = !_isLocked && index < _favorites.Count - 1,
            ToolTip = "Move later"
        };
        AutomationProperties.SetName(moveLaterMenuItem, "Move later");
        moveLaterMenuItem.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        moveLaterMenuItem.Click += (_, _) =>
            MoveRequested?.Invoke(this, new BookmarkMoveEventArgs(bookmark.Id, index + 1));

        contextMenu.Items.Add(moveEarlierMenuItem);
        contextMenu.Items.Add(moveLaterMenuItem);

        // When locked, the separator and remove item are not added at all, leaving only the two
        // disabled move items.
        if (!_isLocked)
        {
            contextMenu.Items.Add(new Separator());
            var removeMenuItem = new MenuItem
            {
                Header = "Remove from Quick Links",
                IsEnabled = !_isLocked,
                Visibility = _isLocked ? Visibility.Collapsed : Visibility.Visible,
                ToolTip = "Remove from Quick Links"
            };
            AutomationProperties.SetName(removeMenuItem, "Remove from Quick Links");
            removeMenuItem.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            removeMenuItem.Click += (_, _) =>
                RemoveRequested?.Invoke(this, new BookmarkNavigateEventArgs(bookmark));
            contextMenu.Items.Add(removeMenuItem);
        }

        return contextMenu;
    }

    /// <summary>
    /// Only Move is offered, and only for the custom bookmark format; otherwise None shows the
    /// no-drop cursor.
    /// </summary>
    private void ItemBorder_DragOver(object sender, DragEventArgs e)
    {
        if (!_isLocked && e.Data.GetDataPresent("PelbevioBookmarkId"))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Same rule for the panel, covering gaps between tiles and empty space after them.
    /// </summary>
    private void LinksPanel_DragOver(object sender, DragEventArgs e)
    {
        if (!_isLocked && e.Data.GetDataPresent("PelbevioBookmarkId"))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Handles drops that no tile handled, such as on margins or past the last tile, and picks the
    /// target from the pointer position.
    /// </summary>
    private void LinksPanel_Drop(object sender, DragEventArgs e)
    {
        if (_isLocked)
            return;

        if (!e.Data.GetDataPresent("PelbevioBookmarkId"))
            return;

        if (e.Data.GetData("PelbevioBookmarkId") is not Guid sourceId)
            return;

        var point = e.GetPosition(LinksPanel);
        // Used when the pointer lies beyond every tile, so dropping after the end moves to the
        // last slot.
        var targetIndex = _favorites.Count - 1;
        // The first tile whose far edge (bottom in the sidebar, right in the strip) lies past the
        // pointer wins. With 36-wide strip tiles and 4 px gaps, tile 1 spans 40–76, so X=38
        // selects index 1.
        for (var i = 0; i < LinksPanel.Children.Count; i++)
        {
            if (LinksPanel.Children[i] is not FrameworkElement child)
                continue;

            // The tile's bounds in panel coordinates, excluding its margin.
            var bounds = child.TransformToAncestor(LinksPanel).TransformBounds(new Rect(0, 0, child.ActualWidth, child.ActualHeight));
            
            if (_placement == QuickLinksPlacement.Left)
            {
                if (point.Y < bounds.Bottom)
                {
                    targetIndex = i;
                    break;
                }
            }
            else
            {
                if (point.X < bounds.Right)
                {
                    targetIndex = i;
                    break;
                }
            }
        }
        
        // Keeps the index within 0..Count-1. Math.Max prevents an empty list giving Clamp a
        // maximum of -1, which would throw.
        targetIndex = Math.Clamp(targetIndex, 0, Math.Max(0, _favorites.Count - 1));
        MoveRequested?.Invoke(this, new BookmarkMoveEventArgs(sourceId, targetIndex));
        e.Handled = true;
    }
}

/// <summary>
/// Carries the bookmark for both navigate and remove requests.
/// </summary>
public sealed class BookmarkNavigateEventArgs : EventArgs
{
    public BookmarkNavigateEventArgs(BookmarkEntry bookmark)
    {
        Bookmark = bookmark;
    }

    public BookmarkEntry Bookmark { get; }
}

/// <summary>
/// The target index is a position in the favorites list; it can equal the bookmark's current
/// position, such as when a tile is dropped on itself.
/// </summary>
public sealed class BookmarkMoveEventArgs : EventArgs
{
    public BookmarkMoveEventArgs(Guid bookmarkId, int targetIndex)
    {
        BookmarkId = bookmarkId;
        TargetIndex = targetIndex;
    }

    public Guid BookmarkId { get; }

    public int TargetIndex { get; }
}
