/*
 * Cleans restored tab state so it stays within the tab limit, keeps only addresses that
 * OmniboxParser allows and has an in-range active index.
 */
namespace Pelbevio.Browser.Core;

using System.Linq;

public sealed record SessionTabState(Uri? Uri, string Title);

public sealed record BrowserSessionState(IReadOnlyList<SessionTabState> Tabs, int ActiveIndex)
{
    public const int MaximumTabs = 50;

    public static BrowserSessionState Empty { get; } = new(Array.Empty<SessionTabState>(), 0);

    public BrowserSessionState Normalize()
    {
        // A null list becomes empty and only the first 50 tabs are kept; a tab whose Uri is
        // rejected keeps its title but gets a null Uri.
        var normalizedTabs = (Tabs ?? Array.Empty<SessionTabState>())
            .Take(MaximumTabs)
            .Select(tab => new SessionTabState(
                tab.Uri is not null && OmniboxParser.IsAllowedBrowsingUri(tab.Uri) ? tab.Uri : null,
                NormalizeTitle(tab.Title)))
            .ToArray();

        // With 3 tabs, an ActiveIndex of 9 becomes 2 and -1 becomes 0.
        var clampedActiveIndex = normalizedTabs.Length == 0
            ? 0
            : Math.Clamp(ActiveIndex, 0, normalizedTabs.Length - 1);

        return new BrowserSessionState(normalizedTabs, clampedActiveIndex);
    }

    private static string NormalizeTitle(string title)
    {
        // Null or blank titles become "New tab"; others are trimmed, then cut to 200 characters.
        var normalized = string.IsNullOrWhiteSpace(title) ? "New tab" : title.Trim();
        return normalized.Length <= 200 ? normalized : normalized[..200];
    }
}
