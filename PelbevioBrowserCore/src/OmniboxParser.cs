/*
 * Sorts address-field text into three kinds: empty, a URL, or a search. Explicit http or https
 * URLs are kept as typed. Other text is tried as a bare host, and anything that fails becomes a
 * search. IsAllowedBrowsingUri is the navigation rule that history and startup pages also call.
 */
using System.Net;

namespace Pelbevio.Browser.Core;

public enum OmniboxInputKind
{
    Empty,
    Url,
    Search
}

public sealed record OmniboxInput(
    OmniboxInputKind Kind,
    string Value,
    Uri? Uri = null);

/// <summary>
/// Decides what the single Pelbevio address field should do with text the
/// person typed. It never stores or transmits the raw query.
/// </summary>
public static class OmniboxParser
{
    public static OmniboxInput Parse(string? raw)
    {
        var value = raw?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            return new OmniboxInput(OmniboxInputKind.Empty, value);
        }

        // An explicit http URL is returned here for any host; only the implicit path below checks
        // IsAllowedBrowsingUri.
        if (Uri.TryCreate(value, UriKind.Absolute, out var explicitUri) &&
            (explicitUri.Scheme == Uri.UriSchemeHttps ||
             explicitUri.Scheme == Uri.UriSchemeHttp))
        {
            return new OmniboxInput(OmniboxInputKind.Url, value, explicitUri);
        }

        if (TryCreateImplicitUrl(value, out var implicitUri))
        {
            return new OmniboxInput(OmniboxInputKind.Url, value, implicitUri);
        }

        return new OmniboxInput(OmniboxInputKind.Search, value);
    }

    /// <summary>
    /// Navigation is allowed by default only for encrypted web pages or
    /// loopback development pages.
    /// </summary>
    public static bool IsAllowedBrowsingUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps ||
        (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    private static bool TryCreateImplicitUrl(string value, out Uri? uri)
    {
        uri = null;
        // Text with whitespace or an at sign, or text starting with a slash, question mark or
        // hash, is treated as a search, so "cat health" or "/docs" never becomes a URL.
        if (value.Any(char.IsWhiteSpace) ||
            value.Contains('@', StringComparison.Ordinal) ||
            value.StartsWith('/') ||
            value.StartsWith('?') ||
            value.StartsWith('#'))
        {
            return false;
        }

        if (!Uri.TryCreate("https://" + value, UriKind.Absolute, out var candidate) ||
            !string.IsNullOrEmpty(candidate.UserInfo))
        {
            return false;
        }

        var hostType = Uri.CheckHostName(candidate.IdnHost);
        if (hostType == UriHostNameType.Unknown)
        {
            return false;
        }

        // A DNS host that is not loopback needs a dot, so "localhost" passes but "intranet"
        // becomes a search. All-digit dotted names that IPAddress cannot parse are rejected too.
        if (hostType == UriHostNameType.Dns && !candidate.IsLoopback)
        {
            if (!candidate.IdnHost.Contains('.', StringComparison.Ordinal))
            {
                return false;
            }

            if (candidate.IdnHost.All(character =>
                    char.IsDigit(character) || character == '.') &&
                !IPAddress.TryParse(candidate.IdnHost, out _))
            {
                return false;
            }
        }

        // Loopback input is rebuilt with http, so "localhost:5000" opens as a plain http
        // development page rather than https.
        if (candidate.IsLoopback &&
            Uri.TryCreate("http://" + value, UriKind.Absolute, out var loopbackCandidate))
        {
            candidate = loopbackCandidate;
        }

        if (!IsAllowedBrowsingUri(candidate))
        {
            return false;
        }

        uri = candidate;
        return true;
    }
}
