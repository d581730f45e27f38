/*
 * Reads and writes the startup page list as a versioned JSON array of URL strings through
 * AtomicJsonFile. Save writes each page's absolute URI under version 1.
 */
using Pelbevio.Browser.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbevio.Browser.Windows;

internal sealed class StartupPagesStore
{
    private readonly string _path = BrowserStatePaths.Get("startup-pages.json");

    public StartupPageList Load()
    {
        var document = AtomicJsonFile.Load<StartupPagesDocument>(_path);
        var pages = new List<Uri>();
        // With no document, the list is empty. Otherwise only absolute URLs that pass the omnibox
        // allow check are kept, in their stored order, and the rest are silently dropped.
        foreach (var value in document?.Urls ?? Array.Empty<string>())
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && OmniboxParser.IsAllowedBrowsingUri(uri))
                pages.Add(uri);
        }

        return new StartupPageList(pages);
    }

    public void Save(StartupPageList pages) => AtomicJsonFile.Save(_path, new StartupPagesDocument(
        1,
        pages.Pages.Select(page => page.AbsoluteUri).ToArray()));

    private sealed record StartupPagesDocument(int Version, string[] Urls);
}
