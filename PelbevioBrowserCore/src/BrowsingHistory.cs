/*
 * Keeps the visited pages in one list, held newest first and capped at MaximumEntries. Loading and
 * AddVisit both accept only URIs that OmniboxParser.IsAllowedBrowsingUri permits. Loading drops
 * any entry that fails these checks without an error, while AddVisit throws.
 */
namespace Pelbevio.Browser.Core;

/// <summary>
/// A local browser history visit.
/// </summary>
public sealed record HistoryEntry(
    Uri Uri,
    string Title,
    DateTimeOffset VisitedAtUtc);

/// <summary>
/// Keeps a bounded, newest-first browsing history that can always be
/// cleared by the person using the browser.
/// </summary>
public sealed class BrowsingHistory
{
    public const int MaximumEntries = 2000;

    private readonly List<HistoryEntry> _entries;

    public BrowsingHistory(IEnumerable<HistoryEntry>? entries = null)
    {
        // Entries with a null or disallowed URI or a blank title are dropped, the rest are sorted
        // newest first, and only the first 2000 are kept, so a 2500-entry input loses its 500
        // oldest visits.
        _entries = (entries ?? [])
            .Where(IsValid)
            .OrderByDescending(entry => entry.VisitedAtUtc)
            .Take(MaximumEntries)
            .ToList();
    }

    /// <summary>History visits ordered from newest to oldest.</summary>
    public IReadOnlyList<HistoryEntry> Entries => _entries;

    public void AddVisit(Uri uri, string title, DateTimeOffset visitedAtUtc)
    {
        if (!OmniboxParser.IsAllowedBrowsingUri(uri))
        {
            throw new ArgumentException("Only permitted browsing URLs can be added to history.", nameof(uri));
        }
        // A blank title falls back to the URI's host name, and any title longer than 200
        // characters is cut to its first 200.
        var visibleTitle = string.IsNullOrWhiteSpace(title) ? uri.Host : title.Trim();
        if (visibleTitle.Length > 200)
        {
            visibleTitle = visibleTitle[..200];
        }
        // The new visit always goes to the front, whatever its timestamp, and the time is stored
        // in UTC.
        _entries.Insert(0, new HistoryEntry(uri, visibleTitle, visitedAtUtc.ToUniversalTime()));
        if (_entries.Count > MaximumEntries)
        {
            // Only the oldest tail is trimmed, and that is at most one entry here because the list
            // starts capped and grows by one per visit.
            _entries.RemoveRange(MaximumEntries, _entries.Count - MaximumEntries);
        }
    }

    /// <summary>
    /// Record equality applies, so this removes the first entry whose URI, title and time all
    /// match.
    /// </summary>
    public bool Remove(HistoryEntry entry) => _entries.Remove(entry);

    public void Clear() => _entries.Clear();

    private static bool IsValid(HistoryEntry entry) =>
        entry.Uri is not null &&
        OmniboxParser.IsAllowedBrowsingUri(entry.Uri) &&
        !string.IsNullOrWhiteSpace(entry.Title);
}
