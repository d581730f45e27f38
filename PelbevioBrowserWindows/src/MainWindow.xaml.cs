/*
 * Builds the browser window and connects its parts. The constructor loads settings, bookmarks and
 * history, builds the settings menu and opens the first tabs according to the startup mode. A
 * one-minute timer then puts idle tabs to sleep. Typed text is parsed into an address or a search
 * and reaches a tab through Navigate, which creates that tab's WebView2 on first use and sends its
 * events back here to filter addresses, attach the cause header and record history. Changes to
 * settings, bookmarks or the session are saved through SaveOrShow and then reapplied to the menus,
 * zoom and Quick Links bar.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Pelbevio.Browser.Core;

namespace Pelbevio.Browser.Windows;

/// <summary>
/// The browser window: creates the stores and rules, and joins them to the tabs, the omnibox and
/// the menus.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly LocalSettingsStore _settingsStore = new();
    /// <summary>
    /// Builds gateway search addresses and decides whether an address may carry the cause header;
    /// the tests show it accepts only a bare https origin.
    /// </summary>
    private readonly SearchGatewayPolicy _searchGateway = new(SearchNavigationPolicy.DefaultPelbevioOrigin);
    private readonly ContextualPromotionEngine _promotions = new();
    private readonly BookmarkStore _bookmarkStore = new();
    private readonly FaviconCache _favicons = new();
    /// <summary>
    /// Readonly but filled in the constructor from _bookmarkStore, so every dialog and Quick Links
    /// handler works on this one instance.
    /// </summary>
    private readonly BookmarkLibrary _library;
    private readonly HistoryStore _historyStore = new();
    /// <summary>
    /// One in-memory history shared with HistoryWindow; every completed visit is added here before
    /// the file is written.
    /// </summary>
    private readonly BrowsingHistory _history;
    private readonly SessionStore _sessionStore = new();
    private readonly StartupPagesStore _startupPagesStore = new();
    /// <summary>
    /// One closure per settings menu item, each setting that item's tick from the current
    /// _preferences; ApplyPreferences runs them all after any change.
    /// </summary>
    private readonly List<Action> _settingChecks = [];
    /// <summary>
    /// Replaced as a whole on every settings change; menu clicks and closures read this field when
    /// they run, never a captured copy.
    /// </summary>
    private BrowserPreferences _preferences;
    /// <summary>
    /// Last promotion matched from the omnibox text; Promotion_Click navigates to it, and it is
    /// null when nothing matched.
    /// </summary>
    private InternalPromotion? _promotion;

    /// <summary>
    /// InitializeComponent must run before BuildSettingsMenu and ApplyPreferences, because both use
    /// SettingsMenu, QuickLinks and Tabs from the XAML. ApplyPreferences runs before any tab
    /// exists, so it only sets the theme, the menu ticks and the Quick Links bar.
    /// </summary>
    public MainWindow()
    {
        _preferences = _settingsStore.Load();
        _library = _bookmarkStore.Load();
        _history = _historyStore.Load();
        InitializeComponent();
        BuildSettingsMenu();
        ApplyPreferences();

        // The startup mode decides the first tabs; where it gives none, one new tab opens.
        var startTabs = _preferences.StartupMode switch
        {
            StartupMode.RestorePreviousSession => _sessionStore.Load(),
            StartupMode.SpecificPages => new BrowserSessionState(
                _startupPagesStore.Load().Pages.Select(page => new SessionTabState(page, string.Empty)).ToArray(), 0),
            _ => BrowserSessionState.Empty,
        };
        // AddTab selects each tab as it is added, so the last saved tab is selected until the
        // saved active index is applied below. Startup pages have empty titles, which the tab's
        // lifecycle replaces with a title of its own.
        foreach (var saved in startTabs.Tabs) AddTab(saved.Uri, saved.Title);
        // The session tests show a loaded active index comes back inside the tab range, for
        // example 7 with two tabs loads as 1. SpecificPages always starts on the first page.
        if (Tabs.Items.Count == 0) AddTab();
        else Tabs.SelectedIndex = startTabs.ActiveIndex;

        // Idle tabs are checked once a minute; ShouldHibernate decides with its default idle time.
        var sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // The second argument is the tick rate (1000 ticks per second for TickCount64
        // milliseconds). The rules test shows a tab deactivated at tick 1000 is not ready at
        // 900,999 but is at 901,000, so a tab sleeps after 900 seconds of idle time, checked to
        // the nearest minute.
        sleepTimer.Tick += (_, _) =>
        {
            foreach (var tab in OpenTabs.Where(tab => tab.Lifecycle.ShouldHibernate(Environment.TickCount64, TimeSpan.MillisecondsPerSecond)))
                Hibernate(tab);
        };
        sleepTimer.Start();
    }

    /// <summary>
    /// Each TabItem's Tag must hold its BrowserTab; the casts here and in ActiveTab fail for any
    /// item added without one.
    /// </summary>
    private IEnumerable<BrowserTab> OpenTabs => Tabs.Items.Cast<TabItem>().Select(item => (BrowserTab)item.Tag);

    /// <summary>
    /// Needs a selected tab; CloseTab keeps at least one tab open, and Tabs_SelectionChanged
    /// returns early while the selection is empty.
    /// </summary>
    private BrowserTab ActiveTab => (BrowserTab)((TabItem)Tabs.SelectedItem).Tag;

    /// <summary>A tab without an address opens blank, showing the title it is given.</summary>
    private void AddTab(Uri? uri = null, string? title = null)
    {
        // The creation tick starts the tab's idle clock in the same units that the sleep timer
        // passes in.
        var tab = new BrowserTab(Environment.TickCount64);
        tab.CloseButton.Click += (_, _) => CloseTab(tab);
        // A tab restored with a blank title gets a title from its lifecycle; the rules test shows
        // a blank title becomes the host, such as example.com.
        tab.Lifecycle.UpdatePage(uri, title);
        tab.SetDisplayTitle(tab.Lifecycle.Title);
        Tabs.Items.Add(tab.Item);
        // The new tab is selected before it navigates, so Tabs_SelectionChanged activates it and
        // ShowAddress fills the omnibox.
        Tabs.SelectedItem = tab.Item;
        if (uri is not null) Navigate(tab, uri);
    }

    /// <summary>
    /// Removing the item first fires SelectionChanged, which deactivates this tab and activates its
    /// neighbour.
    /// </summary>
    private void CloseTab(BrowserTab tab)
    {
        Tabs.Items.Remove(tab.Item);
        tab.View?.Dispose();
        // Closing the last tab opens a blank one, so the window never has zero tabs.
        if (Tabs.Items.Count == 0) AddTab();
    }

    /// <summary>A tab without a page gets its WebView2 on its first navigation.</summary>
    private void Navigate(BrowserTab tab, Uri uri)
    {
        if (tab.View is null)
        {
            // Zoom is stored as a percent; 125 gives a ZoomFactor of 1.25. Later changes reach
            // existing views through ApplyPreferences.
            var view = new WebView2 { ZoomFactor = _preferences.PageZoomPercent / 100.0 };
            // The handlers capture tab, so every event is handled for the tab that owns this view.
            view.NavigationStarting += (_, e) => View_NavigationStarting(tab, e);
            view.NavigationCompleted += (_, e) => View_NavigationCompleted(tab, e);
            view.CoreWebView2InitializationCompleted += (_, e) =>
            {
                // When the browser engine fails to start, the error is shown and the document and
                // favicon handlers are never attached to this view.
                if (!e.IsSuccess)
                {
                    MessageBox.Show(this, e.InitializationException.Message, "Could not open the page",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A title can change after navigation completes, so it is refreshed here as well.
                view.CoreWebView2.DocumentTitleChanged += (_, _) => UpdatePage(tab);
                view.CoreWebView2.FaviconChanged += (_, _) => StoreFavicon(view.CoreWebView2);
            };
            tab.Host.Children.Add(view);
            // tab.View is set only once the control is in the visual tree; Hibernate and CloseTab
            // dispose it and set it back to null.
            tab.View = view;
        }

        // Setting Source to the address it already holds would not navigate again.
        if (tab.View.CoreWebView2 is { } core) core.Navigate(uri.AbsoluteUri);
        else tab.View.Source = uri;
    }

    /// <summary>
    /// Runs for every navigation, including redirects and links the page starts itself, not only
    /// those started here.
    /// </summary>
    private void View_NavigationStarting(BrowserTab tab, CoreWebView2NavigationStartingEventArgs e)
    {
        // An address that does not parse, or that OmniboxParser refuses (the tests allow https and
        // loopback http but refuse remote http and file addresses), is cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !OmniboxParser.IsAllowedBrowsingUri(uri))
        {
            e.Cancel = true;
        }
        else if (uri == tab.PendingPelbevioSearchUri &&
                 _searchGateway.MayAttachCauseHeader(uri, isTopLevelSearchRequest: true))
        {
            // Only the browser's own search request carries the header; redirects and later
            // navigations find the pending search cleared.
            e.RequestHeaders.SetHeader(CausePreferenceCodec.HeaderName, _preferences.Cause.ToWireValue());
        }

        // Cleared on every navigation start, even a cancelled one, so only the first request after
        // a gateway search can match the pending address.
        tab.ClearPendingSearch();
    }

    private void View_NavigationCompleted(BrowserTab tab, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The title and committed address are refreshed even when the navigation failed, so the
        // tab shows where it actually is.
        UpdatePage(tab);
        // Background tabs keep loading without overwriting what the user is typing in the omnibox.
        if (tab.Item.IsSelected) ShowAddress(tab);
        // A visit is recorded only when the navigation succeeded, history is turned on, and the
        // committed address exists and is allowed. BrowsingHistory.AddVisit throws on refused
        // addresses, so this check comes first.
        if (!e.IsSuccess || !_preferences.HistoryEnabled || tab.Lifecycle.LastCommittedUri is not { } uri ||
            !OmniboxParser.IsAllowedBrowsingUri(uri)) return;

        _history.AddVisit(uri, tab.Lifecycle.Title, DateTimeOffset.UtcNow);
        try
        {
            // The whole history is rewritten after each visit.
            _historyStore.Save(_history);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The visit stays in memory; a history file that can't be written does not stop browsing.
        }
    }

    private void UpdatePage(BrowserTab tab)
    {
        // Tabs that never loaded a page, or whose view was put to sleep, have no view and keep
        // their lifecycle state as it is.
        if (tab.View is not { } view) return;
        tab.Lifecycle.UpdatePage(view.Source, view.CoreWebView2?.DocumentTitle);
        tab.SetDisplayTitle(tab.Lifecycle.Title);
    }

    /// <summary>
    /// async void because it is an event callback. The favicon is taken from the view's current
    /// address when the event fires.
    /// </summary>
    private async void StoreFavicon(CoreWebView2 core)
    {
        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var pageUri)) return;
        using var icon = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
        // Quick Links are redrawn only when the cache's StoreAsync returns true.
        if (await _favicons.StoreAsync(pageUri, icon)) RefreshQuickLinks();
    }

    /// <summary>
    /// A blank tab clears the omnibox instead of leaving the previous tab's address in it.
    /// </summary>
    private void ShowAddress(BrowserTab tab) =>
        Omnibox.Text = tab.Lifecycle.LastCommittedUri?.AbsoluteUri ?? string.Empty;

    private void Hibernate(BrowserTab tab)
    {
        // The lifecycle throws InvalidOperationException for an active tab, so only tabs that
        // ShouldHibernate picked come here.
        var state = tab.Lifecycle.Hibernate();
        // Disposing the view frees its page; the tab item stays in the strip, and waking reloads
        // from the last committed address.
        if (tab.View is { } view)
        {
            tab.Host.Children.Remove(view);
            view.Dispose();
            tab.View = null;
        }

        tab.SetDisplayTitle(state.Title, sleeping: true);
    }

    /// <summary>
    /// Deactivate starts the idle clock of the tab that lost focus; without it, ShouldHibernate
    /// would never be true for that tab.
    /// </summary>
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var now = Environment.TickCount64;
        foreach (var item in e.RemovedItems.OfType<TabItem>())
            ((BrowserTab)item.Tag).Lifecycle.Deactivate(now);
        // The selection is empty while the last tab is being removed in CloseTab.
        if (Tabs.SelectedItem is null) return;

        var tab = ActiveTab;
        // Read before Activate, because Activate clears the sleeping state.
        var wasSleeping = tab.Lifecycle.IsHibernated;
        tab.Lifecycle.Activate(now);
        if (wasSleeping)
        {
            tab.SetDisplayTitle(tab.Lifecycle.Title);
            // A sleeping tab has no view, so Navigate builds a fresh one and reloads the page. A
            // tab that never committed an address stays blank.
            if (tab.Lifecycle.LastCommittedUri is { } uri) Navigate(tab, uri);
        }

        ShowAddress(tab);
    }

    /// <summary>
    /// Only Enter acts; Empty input and any other kind do nothing.
    /// </summary>
    private void Omnibox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var input = OmniboxParser.Parse(Omnibox.Text);
        if (input.Kind == OmniboxInputKind.Url && input.Uri is { } address)
        {
            Navigate(ActiveTab, address);
        }
        else if (input.Kind == OmniboxInputKind.Search &&
                 _preferences.SearchEngine == SearchEnginePreference.Brave)
        {
            // Brave searches set no pending search, so NavigationStarting never attaches the cause
            // header to them.
            Navigate(ActiveTab, SearchNavigationPolicy.BuildBraveSearchUri(input.Value));
        }
        else if (input.Kind == OmniboxInputKind.Search)
        {
            var tab = ActiveTab;
            // The pending address must be set before Navigate, because NavigationStarting compares
            // the starting address with it.
            tab.PendingPelbevioSearchQuery = input.Value;
            tab.PendingPelbevioSearchUri = _searchGateway.BuildSearchUri(input.Value);
            Navigate(tab, tab.PendingPelbevioSearchUri);
        }
    }

    private void Omnibox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every keystroke; Match returns the first matching rule or null, and the button
        // is hidden when nothing matched.
        _promotion = _promotions.Match(Omnibox.Text);
        PromotionButton.Content = _promotion is null ? null : $"{_promotion.Label}: {_promotion.Title}";
        PromotionButton.Visibility = _promotion is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Promotion_Click(object sender, RoutedEventArgs e)
    {
        if (_promotion is { } promotion) Navigate(ActiveTab, promotion.Url);
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => AddTab();

    /// <summary>
    /// Back, Forward and Reload do nothing on a blank or sleeping tab, because it has no
    /// CoreWebView2.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => ActiveTab.View?.CoreWebView2?.GoBack();

    private void Forward_Click(object sender, RoutedEventArgs e) => ActiveTab.View?.CoreWebView2?.GoForward();

    private void Reload_Click(object sender, RoutedEventArgs e) => ActiveTab.View?.CoreWebView2?.Reload();

    private void Bookmark_Click(object sender, RoutedEventArgs e)
    {
        // Needs a committed address; on a blank tab the command does nothing.
        if (ActiveTab.Lifecycle.LastCommittedUri is not { } uri) return;
        var editor = new BookmarkEditorWindow(this, _library, uri, ActiveTab.Lifecycle.Title);
        if (editor.ShowDialog() != true) return;
        // The library changes only when the editor dialog returns true; Cancel leaves bookmarks as
        // they were.
        editor.ApplyResult();
        SaveBookmarks();
    }

    private void QuickLink_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab.Lifecycle.LastCommittedUri is not { } uri) return;
        // Toggling either adds the page as a favorite at the end of the Quick Links or takes it
        // out and renumbers the rest.
        _library.ToggleQuickLink(uri, ActiveTab.Lifecycle.Title);
        SaveBookmarks();
    }

    private void Bookmarks_Click(object sender, RoutedEventArgs e)
    {
        // The bookmarks dialog gets the store, so it can save its own edits.
        var window = new BookmarksWindow(this, _library, _bookmarkStore);
        window.ShowDialog();
        // Called after the dialog closes, because it may have changed the library.
        RefreshQuickLinks();
        // The navigation comes after the dialog closes, because ShowDialog blocks until then.
        if (window.NavigateUri is { } uri) Navigate(ActiveTab, uri);
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        var window = new HistoryWindow(this, _history, _historyStore);
        // History opens an address only when the dialog returned true and chose one.
        if (window.ShowDialog() == true && window.NavigateUri is { } uri) Navigate(ActiveTab, uri);
    }

    private void StartupPages_Click(object sender, RoutedEventArgs e)
    {
        // Only allowed committed addresses of open tabs are offered, so blank tabs and refused
        // pages are skipped.
        var openTabs = OpenTabs
            .Select(tab => tab.Lifecycle.LastCommittedUri)
            .OfType<Uri>()
            .Where(OmniboxParser.IsAllowedBrowsingUri)
            .ToArray();
        new StartupPagesWindow(this, _startupPagesStore.Load(), _startupPagesStore, openTabs).ShowDialog();
    }

    /// <summary>With RestorePreviousSession the open tabs are saved; otherwise no old session stays.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // For any mode other than RestorePreviousSession, an older saved session is cleared so it
        // cannot come back later.
        if (_preferences.StartupMode != StartupMode.RestorePreviousSession)
        {
            SaveOrShow(_sessionStore.Clear, "Could not clear the saved session");
            return;
        }

        // Blank tabs are saved with a null address; the session test shows they load back as blank
        // tabs titled New tab.
        var tabs = OpenTabs
            .Select(tab => new SessionTabState(tab.Lifecycle.LastCommittedUri, tab.Lifecycle.Title))
            .ToArray();
        SaveOrShow(() => _sessionStore.Save(new BrowserSessionState(tabs, Tabs.SelectedIndex)), "Could not save the session");
    }

    /// <summary>
    /// Quick Links open in the current tab, not a new one.
    /// </summary>
    private void QuickLinks_NavigateRequested(object? sender, BookmarkNavigateEventArgs e) =>
        Navigate(ActiveTab, e.Bookmark.Url);

    private void QuickLinks_MoveRequested(object? sender, BookmarkMoveEventArgs e)
    {
        // The tests show ReorderFavorite clamps the target index, so -1 moves to the front and a
        // large index moves to the end.
        _library.ReorderFavorite(e.BookmarkId, e.TargetIndex);
        SaveBookmarks();
    }

    private void QuickLinks_RemoveRequested(object? sender, BookmarkNavigateEventArgs e)
    {
        // Removing from Quick Links only clears the favorite flag; the bookmark itself stays.
        _library.SetFavorite(e.Bookmark.Id, false);
        SaveBookmarks();
    }

    private void SaveBookmarks()
    {
        SaveOrShow(() => _bookmarkStore.Save(_library), "Could not save bookmarks");
        // Quick Links are redrawn even when saving failed, because the change in memory still
        // stands.
        RefreshQuickLinks();
    }

    private void RefreshQuickLinks()
    {
        QuickLinks.Visibility = _preferences.QuickLinksVisible ? Visibility.Visible : Visibility.Collapsed;
        // Placement decides both the docking side and the layout given to SetState.
        DockPanel.SetDock(QuickLinks, _preferences.QuickLinksPlacement == QuickLinksPlacement.Top ? Dock.Top : Dock.Left);
        QuickLinks.SetState(_library.Favorites, _favicons, _preferences.QuickLinksPlacement, _preferences.QuickLinksLocked);
    }

    private void MemoryUse_Click(object sender, RoutedEventArgs e)
    {
        // Tabs share one WebView2 environment, so the same process ids repeat; Summarize counts
        // each once.
        var processIds = OpenTabs
            .SelectMany(tab => tab.View?.CoreWebView2?.Environment.GetProcessInfos() ?? [])
            .Select(info => info.ProcessId)
            .Prepend(Environment.ProcessId);
        // Private memory is sampled from this browser's process and every process that the tabs'
        // WebView2 environments report.
        var samples = new List<ProcessMemorySample>();
        foreach (var processId in processIds)
        {
            try
            {
                // A process id can stop existing between listing and sampling; that process is
                // skipped.
                using var process = Process.GetProcessById(processId);
                samples.Add(new ProcessMemorySample(processId, process.PrivateMemorySize64));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // The process ended after the list was taken.
            }
        }

        // The summary tests show process ids of zero or below are dropped, a repeated id counts
        // once, a negative size adds nothing, and a negative tab count becomes 0.
        var summary = BrowserMemoryUsage.Summarize(
            samples,
            OpenTabs.Count(tab => tab.View is not null),
            OpenTabs.Count(tab => tab.Lifecycle.IsHibernated));
        // Bytes are shown in MB to one decimal; 157,286,400 bytes divided by 1024 × 1024 shows as
        // 150.0 MB.
        MessageBox.Show(this,
            $"{summary.TotalPrivateBytes / (1024.0 * 1024.0):N1} MB in {summary.ProcessCount} processes\n" +
            $"{summary.LoadedTabCount} tabs loaded, {summary.SleepingTabCount} sleeping",
            "Memory use", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Each group's items read and write one BrowserPreferences field through the record's with
    /// copy, so a click changes that field and keeps the rest.
    /// </summary>
    private void BuildSettingsMenu()
    {
        AddChoices("Cause", p => p.Cause, (p, value) => p with { Cause = value },
            ("Cat", CausePreference.Cat), ("Human", CausePreference.Human));
        AddChoices("Theme", p => p.Theme, (p, value) => p with { Theme = value },
            ("System", ThemePreference.System), ("Light", ThemePreference.Light), ("Dark", ThemePreference.Dark));
        AddToggle("High contrast", p => p.HighContrast, (p, value) => p with { HighContrast = value });
        // The tests show other zoom percents, such as 110, load back as
        // PageZoomPolicy.DefaultPercent, so only these values persist.
        AddChoices("Page zoom", p => p.PageZoomPercent, (p, value) => p with { PageZoomPercent = value },
            ("100%", 100), ("125%", 125), ("150%", 150));
        AddToggle("Reduced motion", p => p.ReducedMotion, (p, value) => p with { ReducedMotion = value });
        AddToggle("Show Quick Links", p => p.QuickLinksVisible, (p, value) => p with { QuickLinksVisible = value });
        AddChoices("Quick Links placement", p => p.QuickLinksPlacement, (p, value) => p with { QuickLinksPlacement = value },
            ("Left", QuickLinksPlacement.Left), ("Top", QuickLinksPlacement.Top));
        AddToggle("Lock Quick Links", p => p.QuickLinksLocked, (p, value) => p with { QuickLinksLocked = value });
        AddToggle("Keep history", p => p.HistoryEnabled, (p, value) => p with { HistoryEnabled = value });
        // AddChoices returns the group, so the Startup pages command can be added under the
        // startup choices after a separator.
        var startup = AddChoices("On startup", p => p.StartupMode, (p, value) => p with { StartupMode = value },
            ("Open a new tab", StartupMode.NewTab),
            ("Restore the previous session", StartupMode.RestorePreviousSession),
            ("Open specific pages", StartupMode.SpecificPages));
        var startupPages = new MenuItem { Header = "Startup pages…" };
        startupPages.Click += StartupPages_Click;
        startup.Items.Add(new Separator());
        startup.Items.Add(startupPages);
        AddChoices("Search engine", p => p.SearchEngine, (p, value) => p with { SearchEngine = value },
            ("Pelbevio", SearchEnginePreference.Pelbevio), ("Brave", SearchEnginePreference.Brave));
    }

    /// <summary>
    /// Choices act like radio items: each is ticked when the current value equals its own, and
    /// every check is rerun after any change.
    /// </summary>
    private MenuItem AddChoices<T>(
        string header,
        Func<BrowserPreferences, T> read,
        Func<BrowserPreferences, T, BrowserPreferences> write,
        params (string Header, T Value)[] choices)
    {
        var group = new MenuItem { Header = header };
        foreach (var (choiceHeader, value) in choices)
        {
            // value is a fresh loop variable on each pass, so each closure keeps its own choice.
            group.Items.Add(SettingItem(
                choiceHeader,
                p => EqualityComparer<T>.Default.Equals(read(p), value),
                p => write(p, value)));
        }

        SettingsMenu.Items.Add(group);
        return group;
    }

    /// <summary>
    /// The toggle reads the current value when clicked and writes its negation, so it stays correct
    /// after changes made elsewhere.
    /// </summary>
    private void AddToggle(
        string header,
        Func<BrowserPreferences, bool> read,
        Func<BrowserPreferences, bool, BrowserPreferences> write) =>
        SettingsMenu.Items.Add(SettingItem(header, read, p => write(p, !read(p))));

    private MenuItem SettingItem(
        string header,
        Func<BrowserPreferences, bool> isChecked,
        Func<BrowserPreferences, BrowserPreferences> change)
    {
        var item = new MenuItem { Header = header };
        // change receives _preferences as it is at click time, so earlier changes to other
        // settings are kept.
        item.Click += (_, _) => ChangePreferences(change(_preferences));
        // Only registered here; the ticks are first set when the constructor calls
        // ApplyPreferences.
        _settingChecks.Add(() => item.IsChecked = isChecked(_preferences));
        return item;
    }

    private void ChangePreferences(BrowserPreferences preferences)
    {
        // Memory is updated before saving, so a failed save still leaves the new settings in
        // effect for this run.
        _preferences = preferences;
        SaveOrShow(() => _settingsStore.Save(preferences), "Could not save settings");
        ApplyPreferences();
    }

    /// <summary>An I/O or access error is shown; what changed in memory still holds.</summary>
    private void SaveOrShow(Action save, string caption)
    {
        try
        {
            save();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown; any other exception propagates to the caller.
            MessageBox.Show(this, exception.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyPreferences()
    {
        WindowTheme.Apply(this, _preferences.Theme, _preferences.HighContrast);
        // Tabs without a view get the zoom when Navigate creates one, so sleeping and blank tabs
        // need nothing here.
        foreach (var tab in OpenTabs.Where(tab => tab.View is not null))
            tab.View!.ZoomFactor = _preferences.PageZoomPercent / 100.0;
        foreach (var check in _settingChecks) check();
        RefreshQuickLinks();
    }
}
