/*
 * Checks how LogState turns tunnel log lines into several things: the connection state, whether
 * traffic is protected, refusal reasons, extra overlay updates and the device address. It also
 * checks the wording of relative ages.
 */
namespace PhantomTunnel.Tests;

public class LogStateTests
{
    [Fact]
    public void States_protection_and_refusals_come_from_the_lines()
    {
        Assert.Equal(TunnelState.Connected, LogState.StateForLogLine("12:00:00 SOCKS5 listening on 127.0.0.1:1080"));
        // Only the em dash form counts as connected, so the same text with a plain hyphen maps to
        // null.
        Assert.Equal(TunnelState.Connected, LogState.StateForLogLine("tun: connected — 10.8.0.2/24 gw=h"));
        Assert.Equal(TunnelState.Connecting, LogState.StateForLogLine("tun: tunnel lost"));
        Assert.Null(LogState.StateForLogLine("tun: connected - 10.8.0.2/24"));
        // A connected line that also says it is restoring direct internet reports protection as
        // off.
        Assert.False(LogState.ProtectionFromLogLine("tun: connected — x; restoring direct internet"));
        Assert.True(LogState.ProtectionFromLogLine("tun: seamless migration → b"));
        Assert.Equal(LogState.Refusal.EntitlementExpired,
            LogState.RefusalForLogLine("VPN ENTITLEMENT EXPIRED; device revoked"));
        Assert.Equal(LogState.SamplerAction.Leave, LogState.SamplerActionFor(TunnelState.Connecting));
        Assert.True(LogState.IsServerFull("refused: Server Full"));
    }

    [Fact]
    public void Overlay_lines_are_anchored_and_need_a_slash()
    {
        // A leading timestamp is allowed. The overlay name and the value after the dash come back
        // as a pair, and "gave up" returns the name with null.
        Assert.Equal(("eu", "eu/3"), LogState.ExtraOverlayForLogLine("12:00:01 extra eu: connected — eu/3 via x"));
        Assert.Equal(("eu", (string?)null), LogState.ExtraOverlayForLogLine("extra eu: gave up, not keeping it up"));
        // A value without a slash is not an overlay update, and neither is a line whose prefix is
        // not "extra".
        Assert.Null(LogState.ExtraOverlayForLogLine("extra eu: connected — nocidr"));
        Assert.Null(LogState.ExtraOverlayForLogLine("host.supra eu: connected — eu/3"));
    }

    [Fact]
    public void Device_address_matches_the_key_and_the_log_line()
    {
        var key = DeviceKey.LoadOrCreate("");
        // The address is derived from the exported private key as ten lowercase hex characters.
        // The uppercase form in an identity log line must map back to that same address.
        var address = LogState.DeviceAddressFromIdentityKey(key.ExportPrivateHex());
        Assert.Matches("^[0-9a-f]{10}$", address);
        Assert.Equal(address, LogState.DeviceAddressForLogLine($"auth: device identity {address!.ToUpperInvariant()} (active install)"));
        // A nine-character value after "device identity" does not count as an address.
        Assert.Null(LogState.DeviceAddressForLogLine("auth: device identity DEADBEEF0 x"));
        // A key that is not hex yields no address.
        Assert.Null(LogState.DeviceAddressFromIdentityKey(new string('z', 128)));
    }

    [Fact]
    public void Relative_age_truncates_and_is_singular_at_one()
    {
        var now = DateTimeOffset.UtcNow;
        // A time in the future reads as "just now". 119 seconds truncates to 1 minute, and 1439
        // minutes truncates to 23 hours.
        Assert.Equal("just now", LogState.RelativeAge(now.AddMinutes(5), now));
        Assert.Equal("1 minute ago", LogState.RelativeAge(now.AddSeconds(-119), now));
        Assert.Equal("23 hours ago", LogState.RelativeAge(now.AddMinutes(-(24 * 60 - 1)), now));
        Assert.Equal("1 day ago", LogState.RelativeAge(now.AddDays(-1), now));
    }
}
