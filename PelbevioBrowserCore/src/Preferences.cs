/*
 * Converts browser preferences between enum values and lowercase wire strings, and defines the
 * defaults and bounds applied to them. Each codec pairs a ToWireValue extension with a
 * case-insensitive ParseOrDefault whose fallback matches the writer's fallback, so an undefined
 * enum value that is written out parses back as that same default. Zoom is limited to a fixed set
 * of percentages, and Brave searches are turned into a search URI.
 */
namespace Pelbevio.Browser.Core;

public static class SearchEnginePreferenceCodec
{
    /// <summary>
    /// Any value other than Brave, including undefined enum values, is written as "pelbevio".
    /// </summary>
    public static string ToWireValue(this SearchEnginePreference preference) => preference switch
    {
        SearchEnginePreference.Brave => "brave",
        _ => "pelbevio",
    };

    /// <summary>
    /// Matching ignores case; null or unrecognised text falls back to Pelbevio, so "BRAVE" parses to
    /// Brave.
    /// </summary>
    public static SearchEnginePreference ParseOrDefault(string? value) => value?.ToLowerInvariant() switch
    {
        "brave" => SearchEnginePreference.Brave,
        _ => SearchEnginePreference.Pelbevio,
    };
}

public static class SearchNavigationPolicy
{
    /// <summary>
    /// Rejects null, empty or whitespace-only queries with ArgumentException before anything is
    /// built.
    /// </summary>
    public static Uri BuildBraveSearchUri(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException("A search query is required.", nameof(query));
        }

        // The trimmed query is percent-escaped with Uri.EscapeDataString so characters such as &
        // or spaces cannot break the query string: "cats & dogs" becomes q=cats%20%26%20dogs,
        // followed by the fixed source=web parameter.
        var builder = new UriBuilder("https", "search.brave.com")
        {
            Path = "/search",
            Query = "q=" + Uri.EscapeDataString(query.Trim()) + "&source=web",
        };

        return builder.Uri;
    }

    public static Uri DefaultPelbevioOrigin { get; } = new("https://api.homepage.example");
}

public static class StartupModeCodec
{
    /// <summary>
    /// NewTab and any undefined enum value are both written as "new-tab".
    /// </summary>
    public static string ToWireValue(this StartupMode mode) => mode switch
    {
        StartupMode.RestorePreviousSession => "restore",
        StartupMode.SpecificPages => "specific",
        _ => "new-tab",
    };

    public static StartupMode ParseOrDefault(string? value) => value?.ToLowerInvariant() switch
    {
        "restore" => StartupMode.RestorePreviousSession,
        "specific" => StartupMode.SpecificPages,
        _ => StartupMode.NewTab,
    };
}

public static class QuickLinksPlacementCodec
{
    /// <summary>
    /// Only Top writes "top" and every other value writes "left"; parsing mirrors this, so only
    /// "top" in any letter case yields Top.
    /// </summary>
    public static string ToWireValue(this QuickLinksPlacement placement) =>
        placement == QuickLinksPlacement.Top ? "top" : "left";

    public static QuickLinksPlacement ParseOrDefault(string? value) =>
        value?.ToLowerInvariant() == "top" ? QuickLinksPlacement.Top : QuickLinksPlacement.Left;
}

public static class ThemePreferenceCodec
{
    public static string ToWireValue(this ThemePreference preference) => preference switch
    {
        ThemePreference.Light => "light",
        ThemePreference.Dark => "dark",
        _ => "system",
    };

    public static ThemePreference ParseOrDefault(string? value) => value?.ToLowerInvariant() switch
    {
        "light" => ThemePreference.Light,
        "dark" => ThemePreference.Dark,
        _ => ThemePreference.System,
    };
}

public static class PageZoomPolicy
{
    public const int DefaultPercent = 100;

    /// <summary>
    /// Only 100, 125 and 150 pass through; null or any other value, such as 110 or 0, becomes 100.
    /// </summary>
    public static int Normalize(int? value) => value switch
    {
        100 or 125 or 150 => value.Value,
        _ => DefaultPercent,
    };
}

public sealed record BrowserPreferences(
    CausePreference Cause,
    ThemePreference Theme,
    int PageZoomPercent,
    bool ReducedMotion,
    bool HighContrast,
    bool QuickLinksVisible,
    QuickLinksPlacement QuickLinksPlacement,
    bool QuickLinksLocked,
    bool HistoryEnabled,
    StartupMode StartupMode,
    SearchEnginePreference SearchEngine)
{
    public static BrowserPreferences Default { get; } = new(
        CausePreference.Cat,
        ThemePreference.System,
        PageZoomPolicy.DefaultPercent,
        ReducedMotion: false,
        HighContrast: false,
        QuickLinksVisible: true,
        QuickLinksPlacement.Left,
        QuickLinksLocked: true,
        HistoryEnabled: false,
        StartupMode.NewTab,
        SearchEnginePreference.Pelbevio);

    /// <summary>
    /// Only the zoom percentage is re-validated; the with expression copies every other field
    /// unchanged.
    /// </summary>
    public BrowserPreferences Normalize() => this with
    {
        PageZoomPercent = PageZoomPolicy.Normalize(PageZoomPercent),
    };
}
