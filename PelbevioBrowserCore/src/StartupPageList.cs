/*
 * Holds up to 20 permitted startup pages in insertion order, with no duplicates. The constructor
 * and Replace both go through Add, so every page passes the same checks, and duplicates passed in
 * are skipped quietly.
 */
namespace Pelbevio.Browser.Core;

/// <summary>
/// Edits an ordered, duplicate-free set of permitted startup pages.
/// </summary>
public sealed class StartupPageList
{
    public const int MaximumPages = 20;

    private readonly List<Uri> _pages;

    public StartupPageList(IEnumerable<Uri>? pages = null)
    {
        _pages = [];
        foreach (var page in pages ?? [])
        {
            Add(page);
        }
    }

    public IReadOnlyList<Uri> Pages => _pages;

    /// <returns>False when the exact page is already present.</returns>
    public bool Add(Uri page)
    {
        if (!OmniboxParser.IsAllowedBrowsingUri(page))
        {
            throw new ArgumentException("Only permitted HTTPS or loopback development pages can open at startup.", nameof(page));
        }
        // Pages are compared by absolute URI without regard to case, so two pages differing only
        // in letter case count as one. The duplicate test runs before the size limit, so re-adding
        // a present page to a full list returns false instead of throwing.
        if (_pages.Any(existing => Uri.Compare(
                existing,
                page,
                UriComponents.AbsoluteUri,
                UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) == 0))
        {
            return false;
        }
        if (_pages.Count >= MaximumPages)
        {
            throw new InvalidOperationException($"At most {MaximumPages} startup pages can be saved.");
        }

        _pages.Add(page);
        return true;
    }

    public bool RemoveAt(int index)
    {
        if (index < 0 || index >= _pages.Count)
        {
            return false;
        }

        _pages.RemoveAt(index);
        return true;
    }

    public void Replace(IEnumerable<Uri> pages)
    {
        // Building a separate list first checks every new page, so a disallowed page or a 21st
        // page throws before the current pages are cleared.
        var replacement = new StartupPageList(pages);
        _pages.Clear();
        _pages.AddRange(replacement.Pages);
    }
}
