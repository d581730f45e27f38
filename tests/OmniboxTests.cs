/*
 * Checks OmniboxParser. Blank text is Empty, full addresses stay as typed, a bare host gets https
 * while localhost with a port gets http, and plain words are searches. Only https pages and
 * loopback http are allowed.
 */
using Pelbevio.Browser.Core;
using Xunit;

namespace Pelbevio.Browser.Tests;

public sealed class OmniboxTests
{
    [Theory]
    [InlineData("   ", OmniboxInputKind.Empty, null)]
    [InlineData("https://example.com/a?b=c", OmniboxInputKind.Url, "https://example.com/a?b=c")]
    [InlineData("example.com/news", OmniboxInputKind.Url, "https://example.com/news")]
    [InlineData("localhost:8080/app", OmniboxInputKind.Url, "http://localhost:8080/app")]
    [InlineData("kittens", OmniboxInputKind.Search, null)]
    [InlineData("cat food", OmniboxInputKind.Search, null)]
    public void TypedTextIsAnAddressASearchOrNothing(string typed, OmniboxInputKind kind, string? address)
    {
        var input = OmniboxParser.Parse(typed);

        Assert.Equal(kind, input.Kind);
        Assert.Equal(address, input.Uri?.AbsoluteUri);
    }

    [Theory]
    [InlineData("https://example.com/", true)]
    [InlineData("http://127.0.0.1:5000/", true)]
    [InlineData("http://example.com/", false)]
    [InlineData("file:///etc/passwd", false)]
    public void OnlyHttpsAndLoopbackPagesArePermitted(string address, bool permitted)
    {
        // Remote plain http and file addresses are refused even though they parse.
        Assert.Equal(permitted, OmniboxParser.IsAllowedBrowsingUri(new Uri(address)));
    }
}
