namespace Pelbevio.Browser.Core;

/// <summary>
/// Builds search addresses for the search gateway and decides when the
/// private cause header may be attached to a request.
/// </summary>
public sealed class SearchGatewayPolicy
{
    private readonly Uri _origin;

    public SearchGatewayPolicy(Uri origin)
    {
        if (!IsHttpsOrigin(origin))
        {
            throw new ArgumentException(
                "The search gateway must be an HTTPS origin without a path, query, or fragment.",
                nameof(origin));
        }

        _origin = origin;
    }

    public Uri Origin => _origin;

    public Uri BuildSearchUri(string query)
    {
        // Empty or whitespace-only queries throw instead of producing an empty search.
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException("A search query is required.", nameof(query));
        }

        // Scheme, host and port come from the origin. The trimmed query is percent-encoded, so
        // "cat food" becomes q=cat%20food.
        return new UriBuilder(_origin)
        {
            Path = "/v1/search",
            Query = "q=" + Uri.EscapeDataString(query.Trim())
        }.Uri;
    }

    /// <summary>
    /// The private cause header may only accompany the browser's own
    /// top-level request to this same-origin Pelbevio search route.
    /// </summary>
    public bool MayAttachCauseHeader(Uri requestUri, bool isTopLevelSearchRequest) =>
        isTopLevelSearchRequest &&
        requestUri.Scheme == Uri.UriSchemeHttps &&
        requestUri.Host.Equals(_origin.Host, StringComparison.OrdinalIgnoreCase) &&
        requestUri.Port == _origin.Port &&
        requestUri.AbsolutePath.Equals("/v1/search", StringComparison.Ordinal);

    /// <summary>
    /// A bare origin has AbsolutePath "/". Any path, query, fragment or user info is rejected, so
    /// the gateway is identified only by scheme, host and port.
    /// </summary>
    private static bool IsHttpsOrigin(Uri origin) =>
        origin.IsAbsoluteUri &&
        origin.Scheme == Uri.UriSchemeHttps &&
        origin.AbsolutePath == "/" &&
        string.IsNullOrEmpty(origin.Query) &&
        string.IsNullOrEmpty(origin.Fragment) &&
        string.IsNullOrEmpty(origin.UserInfo);
}
