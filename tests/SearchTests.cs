/*
 * Checks how searches are addressed. The gateway trims the query and percent-encodes it into its
 * search path, Brave addresses get an extra source parameter, and a blank query throws. The cause
 * header may go only with a top-level request to the gateway's exact https scheme, host, default
 * port and search path. A gateway origin must be https with no path.
 */
using Pelbevio.Browser.Core;
using Xunit;

namespace Pelbevio.Browser.Tests;

public sealed class SearchTests
{
    private readonly SearchGatewayPolicy _gateway = new(SearchNavigationPolicy.DefaultPelbevioOrigin);

    [Fact]
    public void SearchesGoToTheGatewayOrToBrave()
    {
        // The query is trimmed before encoding, so the outer spaces vanish and the inner space
        // becomes %20.
        Assert.Equal("https://api.homepage.example/v1/search?q=cat%20food",
            _gateway.BuildSearchUri("  cat food ").AbsoluteUri);
        Assert.Equal("https://search.brave.com/search?q=cat%20food&source=web",
            SearchNavigationPolicy.BuildBraveSearchUri("cat food").AbsoluteUri);
    }

    [Fact]
    public void ABlankQueryIsRefused()
    {
        Assert.Throws<ArgumentException>(() => _gateway.BuildSearchUri("   "));
        Assert.Throws<ArgumentException>(() => SearchNavigationPolicy.BuildBraveSearchUri(""));
    }

    [Theory]
    [InlineData("https://api.homepage.example/v1/search?q=cat", true, true)]
    [InlineData("https://api.homepage.example/v1/search?q=cat", false, false)]
    [InlineData("https://api.homepage.example/v1/other?q=cat", true, false)]
    [InlineData("https://other.example/v1/search?q=cat", true, false)]
    [InlineData("https://api.homepage.example:8443/v1/search?q=cat", true, false)]
    [InlineData("http://api.homepage.example/v1/search?q=cat", true, false)]
    public void TheCauseHeaderGoesOnlyWithTheTopLevelGatewaySearch(string address, bool topLevel, bool allowed)
    {
        // A different path, host, port or scheme refuses the header, and so does any request that
        // is not top level.
        Assert.Equal(allowed, _gateway.MayAttachCauseHeader(new Uri(address), topLevel));
    }

    [Fact]
    public void TheGatewayMustBeABareHttpsOrigin()
    {
        Assert.Throws<ArgumentException>(() => new SearchGatewayPolicy(new Uri("http://api.homepage.example")));
        Assert.Throws<ArgumentException>(() => new SearchGatewayPolicy(new Uri("https://api.homepage.example/v1")));
    }
}
