/*
 * Loads and saves browsing history as a versioned JSON document in the browser state folder
 * through AtomicJsonFile, and deletes that file on Clear. Loading keeps only entries whose URL is
 * absolute, passes the omnibox allow check and has a visit time. Saving writes every entry's
 * absolute URI, title and time under version 1.
 */
using Pelbevio.Browser.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbevio.Browser.Windows;

internal sealed class HistoryStore
{
    private readonly string _path = BrowserStatePaths.Get("history.json");

    public BrowsingHistory Load()
    {
        var document = AtomicJsonFile.Load<HistoryDocument>(_path);
        var entries = new List<HistoryEntry>();
        // A null document or a null Entries array yields an empty history instead of failing.
        foreach (var entry in document?.Entries ?? Array.Empty<HistoryEntryDocument>())
        {
            if (Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) &&
                OmniboxParser.IsAllowedBrowsingUri(uri) &&
                entry.VisitedAtUtc is { } visitedAtUtc)
            {
                entries.Add(new HistoryEntry(uri, entry.Title ?? uri.Host, visitedAtUtc));
            }
        }

        return new BrowsingHistory(entries);
    }

    public void Save(BrowsingHistory history) => AtomicJsonFile.Save(_path, new HistoryDocument(
        1,
        history.Entries.Select(entry => new HistoryEntryDocument(entry.Uri.AbsoluteUri, entry.Title, entry.VisitedAtUtc)).ToArray()));

    public void Clear() => AtomicJsonFile.Delete(_path);

    private sealed record HistoryDocument(int Version, HistoryEntryDocument[] Entries);
    private sealed record HistoryEntryDocument(string Url, string? Title, DateTimeOffset? VisitedAtUtc);
}
