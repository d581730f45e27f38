/*
 * Persists the open tabs and the active index as versioned JSON through AtomicJsonFile. Load and
 * Save both pass the state through Normalize, so both directions follow the same rules.
 */
using Pelbevio.Browser.Core;
using System;
using System.Linq;

namespace Pelbevio.Browser.Windows;

internal sealed class SessionStore
{
    private readonly string _path = BrowserStatePaths.Get("session.json");

    public BrowserSessionState Load()
    {
        var document = AtomicJsonFile.Load<SessionDocument>(_path);
        // With no document or no tab list, the empty session is returned.
        if (document?.Tabs is null)
            return BrowserSessionState.Empty;

        return new BrowserSessionState(
            document.Tabs.Select(tab =>
            {
                // An unparsable or disallowed URL becomes a null URI rather than removing the tab.
                // This keeps the tab count and positions in step with the stored ActiveIndex.
                Uri? uri = null;
                if (Uri.TryCreate(tab.Url, UriKind.Absolute, out var parsed) &&
                    OmniboxParser.IsAllowedBrowsingUri(parsed))
                    uri = parsed;

                return new SessionTabState(uri, tab.Title ?? "New tab");
            }).ToArray(),
            document.ActiveIndex).Normalize();
    }

    public void Save(BrowserSessionState state)
    {
        var snapshot = state.Normalize();
        AtomicJsonFile.Save(_path, new SessionDocument(
            1,
            snapshot.ActiveIndex,
            snapshot.Tabs.Select(tab => new SessionTabDocument(tab.Uri?.AbsoluteUri, tab.Title)).ToArray()));
    }

    public void Clear() => AtomicJsonFile.Delete(_path);

    private sealed record SessionDocument(int Version, int ActiveIndex, SessionTabDocument[] Tabs);
    private sealed record SessionTabDocument(string? Url, string? Title);
}
