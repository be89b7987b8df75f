/*
 * Tests TunnelConfig's address helpers, its bookkeeping of joined networks and extra-network
 * flags, and that ConfigStore saves and loads a config and falls back to defaults when the file
 * cannot be parsed.
 */
using System.IO;

namespace PhantomTunnel.Tests;

public class ConfigTests
{
    [Fact]
    public void Auth_url_and_join_host_come_from_the_server()
    {
        var c = new TunnelConfig { Server = "wss://vpn.example:8446/x" };
        // The join host drops the scheme, port and path. The auth URL uses https on the same host
        // with port 8445 unless AuthProxyPort is set; that setting is trimmed.
        Assert.Equal("vpn.example", c.JoinHost());
        Assert.Equal("https://vpn.example:8445", c.EffectiveAuthURL());
        c.AuthProxyPort = " 9445 ";
        Assert.Equal("https://vpn.example:9445", c.EffectiveAuthURL());
        // A bracketed IPv6 host keeps its brackets; a blank server gives an empty auth URL.
        c.Server = "[::1]:8446";
        Assert.Equal("[::1]", c.JoinHost());
        c.Server = " ";
        Assert.Equal("", c.EffectiveAuthURL());
        // A bare "/" falls back to "/vpn", and a path without a leading slash gets one.
        c.WsPath = "/";
        Assert.Equal("/vpn", c.EffectiveWsPath());
        c.WsPath = "tunnel";
        Assert.Equal("/tunnel", c.EffectiveWsPath());
    }

    [Fact]
    public void Joined_networks_become_primary_or_extra_and_flags_follow()
    {
        var c = new TunnelConfig { Networks = new() { new() { Id = "srv", Name = "Server net" } } };
        // An empty id is ignored. A "devices" network is remembered as an extra and does not
        // become the primary.
        c.RememberJoinedNetwork("", "none", "");
        c.RememberJoinedNetwork("home", "Home", "devices");
        Assert.Equal("", c.NetworkId);
        Assert.Equal("home", c.ExtraNetworksFlag());
        // An "internet" network becomes the primary NetworkId. Overlays keep the config's own
        // network first, then join order; the devices-only one is left out of the internet-capable
        // list.
        c.RememberJoinedNetwork("eu", "EU", "internet");
        Assert.Equal("eu", c.NetworkId);
        Assert.Equal("internet", c.PrimaryKind());
        Assert.Equal(new[] { "srv", "home", "eu" }, c.JoinedOverlays().Select(n => n.Id));
        Assert.Equal(new[] { "srv", "eu" }, c.InternetCapableOverlays().Select(n => n.Id));
        c.SetExtraEnabled("srv", true);
        // An unknown id is ignored, so the flag lists only home and srv.
        c.SetExtraEnabled("ghost", true);
        Assert.Equal("home,srv", c.ExtraNetworksFlag());
        // Making srv primary takes it off the extras; srv has no kind, so PrimaryKind is empty and
        // the empty kind means internet and devices.
        c.SelectPrimary("srv");
        Assert.Equal("home", c.ExtraNetworksFlag());
        Assert.True(c.IsOverlayActive("srv"));
        Assert.False(c.IsOverlayActive("eu"));
        Assert.Equal("", c.PrimaryKind());
        Assert.Equal("your devices only", TunnelConfig.KindDescription("devices"));
        Assert.Equal("internet and your devices", TunnelConfig.KindDescription(""));
    }

    [Fact]
    public void Config_round_trips_and_an_unreadable_file_gives_defaults()
    {
        var saved = ConfigStore.Load();
        var path = Path.Combine(ConfigStore.DataDir, "config.json");
        try
        {
            // Token, a joined network and a bypass profile must all survive a save and load.
            var c = new TunnelConfig { Token = "t", BypassProfiles = new() { ["a"] = new() { "x.com" } } };
            c.RememberJoinedNetwork("eu", "EU", "");
            ConfigStore.Save(c);
            var back = ConfigStore.Load();
            Assert.Equal(("t", "eu"), (back.Token, back.NetworkId));
            Assert.Equal(new[] { "x.com" }, back.BypassProfiles["a"]);
            // An unparsable file gives a fresh default config instead of an exception.
            File.WriteAllText(path, "{broken");
            Assert.Equal("api2.tunnel-host.example:8446", ConfigStore.Load().Server);
        }
        finally { ConfigStore.Save(saved); }
    }
}
