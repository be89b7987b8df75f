/*
 * Checks that JoinLink.TryParse reads the server, token, network and coord fields from a full join
 * link or from a bare query, and refuses text that carries no token value. It also checks that
 * Address and PortOf rewrite a server string to the port the auth proxy listens on.
 */
namespace PhantomTunnel.Tests;

public class JoinLinkTests
{
    [Fact]
    public void A_link_or_its_bare_query_parses_and_text_without_a_token_does_not()
    {
        // The %3A in server decodes to a colon, and the expected token is t rather than the value
        // given under the uppercase TOKEN key.
        Assert.True(JoinLink.TryParse("phantomtunnel://join?server=h%3A1&TOKEN=a+b&network=n&coord=c&token=t", out var p));
        Assert.Equal(new JoinLink.Parsed("h:1", "t", "n", "c"), p);
        Assert.True(JoinLink.TryParse("?token=x", out var bare));
        Assert.Equal("x", bare.Token);
        Assert.False(JoinLink.TryParse("vpn.example:8446", out _));
        Assert.False(JoinLink.TryParse("token=", out _));
    }

    [Fact]
    public void Address_swaps_the_tunnel_port_for_the_auth_proxy_port()
    {
        // With both ports empty or null, the scheme and path are dropped and 8446 becomes 8445,
        // and a bare host also gets 8445. A port that matches neither given value, such as 9000,
        // is kept as it is.
        Assert.Equal("h:8445", JoinLink.Address("https://h:8446/", "", ""));
        Assert.Equal("h:8445", JoinLink.Address("h", "", null));
        Assert.Equal("h:9000", JoinLink.Address("h:9000", "8446", "8445"));
        Assert.Equal("h:7000", JoinLink.Address("h:9443", "9443", "7000"));
        Assert.Equal("", JoinLink.Address(" ", "", ""));
        Assert.Equal("8446/x", JoinLink.PortOf("wss://h:8446/x"));
        Assert.Equal("", JoinLink.PortOf("h"));
    }
}
