using System;
using System.Text.RegularExpressions;

namespace PhantomTunnel;

/// <summary>
/// Reads the tunnel state and related facts off the manager's log stream: what the app
/// believes about the connection is stated by the tunnel binary, not guessed at.
/// </summary>
public static class LogState
{
    /// <summary>
    /// The tunnel-state transition a log line states — null when the line carries no
    /// state. The SOCKS5 "listening on" line and tun's connect or seamless-migration lines
    /// mean connected; "tun: tunnel lost" means the tunnel is connecting again.
    /// </summary>
    public static TunnelState? StateForLogLine(string line)
    {
        // Both pieces must appear somewhere in the line, in either order.
        if (line.Contains("SOCKS5", StringComparison.Ordinal) &&
            line.Contains("listening on ", StringComparison.Ordinal))
            return TunnelState.Connected;
        // The em dash and arrow must match exactly, because the comparison is ordinal.
        if (line.Contains("tun: connected — ", StringComparison.Ordinal) ||
            line.Contains("tun: seamless migration → ", StringComparison.Ordinal))
            return TunnelState.Connected;
        if (line.Contains("tun: tunnel lost", StringComparison.Ordinal))
            return TunnelState.Connecting;
        return null;
    }

    /// <summary>
    /// The system-protection state a log line states about the routes the app installed:
    /// "restoring direct internet" clears it, tun's connect or seamless-migration line sets
    /// it. Null when the line says neither.
    /// </summary>
    public static bool? ProtectionFromLogLine(string line)
    {
        // This is checked first, so a line that says both reports false.
        if (line.Contains("restoring direct internet", StringComparison.Ordinal))
            return false;
        if (line.Contains("tun: connected — ", StringComparison.Ordinal) ||
            line.Contains("tun: seamless migration → ", StringComparison.Ordinal))
            return true;
        return null;
    }

    /// <summary>
    /// What to do with the connection-quality sampler for a tunnel state: sample while
    /// Connected, leave it running while Connecting, stop it otherwise.
    /// </summary>
    public enum SamplerAction { Start, Leave, Stop }

    /// <summary>
    /// Leave keeps sampling running through a reconnect, so it is not restarted when the state
    /// returns to Connected.
    /// </summary>
    public static SamplerAction SamplerActionFor(TunnelState state) => state switch
    {
        TunnelState.Connected => SamplerAction.Start,
        TunnelState.Connecting => SamplerAction.Leave,
        _ => SamplerAction.Stop,
    };

    /// <summary>
    /// The <c>extra</c> log lines of the connection overlay, normalized to
    /// (child, state) where state is the word after "connected — " up to its first space
    /// (only when it contains a slash), or null for the child's loss ("tunnel lost" or
    /// "not keeping it up"). Any other line is not a connection outcome.
    /// </summary>
    public static (string Child, string? State)? ExtraOverlayForLogLine(string line)
    {
        var match = ExtraOverlayLine.Match(line);
        if (!match.Success) return null;
        var child = match.Groups[1].Value;
        // The text after "extra <child>: ".
        var rest = line[(match.Index + match.Length)..];
        if (rest.StartsWith("connected — ", StringComparison.Ordinal))
        {
            // For example, "connected — eu/3 via x" gives "eu/3". A word with no slash gives null,
            // just like a line that is not an overlay.
            var word = rest["connected — ".Length..].Split(' ', 2)[0];
            return word.Contains('/') ? (child, word) : null;
        }
        // "tunnel lost" must open the rest of the line, but "not keeping it up" may appear
        // anywhere in it.
        if (rest.StartsWith("tunnel lost", StringComparison.Ordinal) ||
            rest.Contains("not keeping it up", StringComparison.Ordinal))
            return (child, null);
        return null;
    }

    // anchored at the line start or directly behind the log's own HH:mm:ss stamp, so a
    // host name merely ending in these letters cannot impersonate an overlay
    private static readonly Regex ExtraOverlayLine =
        new(@"(?:^|\d\d:\d\d:\d\d )extra ([0-9A-Za-z_-]+): ",
            RegexOptions.CultureInvariant);

    /// <summary>"auth: device identity DEADBEEF01 (active install)" → the lowercased address.</summary>
    public static string? DeviceAddressForLogLine(string line)
    {
        const string marker = "auth: device identity ";
        var markerIndex = line.IndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0) return null;
        // Only the first token after the marker counts, and it must be exactly ten hex characters.
        // For example, "DEADBEEF01 (active install)" gives "deadbeef01".
        var hex = line[(markerIndex + marker.Length)..].Trim().Split(' ', 2)[0];
        if (hex.Length != 10)
            return null;
        foreach (var c in hex)
        {
            var isHex = c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
            if (!isHex)
                return null;
        }
        return hex.ToLowerInvariant();
    }

    /// <summary>
    /// The refusal a log line reports, matched case-insensitively; null when the line
    /// reports none.
    /// </summary>
    public static Refusal? RefusalForLogLine(string line)
    {
        // Checked in this order, so a line that names several refusals reports the first one that
        // matches.
        if (line.Contains("vpn entitlement expired", StringComparison.OrdinalIgnoreCase))
            return Refusal.EntitlementExpired;
        if (line.Contains("device revoked", StringComparison.OrdinalIgnoreCase))
            return Refusal.DeviceRevoked;
        if (line.Contains("access revoked", StringComparison.OrdinalIgnoreCase))
            return Refusal.AccessRevoked;
        return null;
    }

    public enum Refusal { DeviceRevoked, AccessRevoked, EntitlementExpired }

    /// <summary>
    /// The device address of a client key: SHA-256 of the last 32 key bytes, first ten
    /// hex characters, lowercased — the same value the binary prints as
    /// "device identity X". Returns null unless the key is 128 hex characters.
    /// </summary>
    public static string? DeviceAddressFromIdentityKey(string keyHex)
    {
        var trimmed = keyHex.Trim();
        // 128 hex characters make 64 bytes, and only bytes 32 to 63 are hashed. Other characters
        // make FromHexString throw, which returns null.
        if (trimmed.Length != 128)
            return null;
        byte[] key;
        try { key = Convert.FromHexString(trimmed); }
        catch (FormatException) { return null; }
        var sha256 = System.Security.Cryptography.SHA256.HashData(key.AsSpan(32, 32));
        // ToHexString prints uppercase. Ten characters cover the first five hash bytes.
        return Convert.ToHexString(sha256)[..10].ToLowerInvariant();
    }

    /// <summary>
    /// A relative age: "just now", "N minutes ago", "N hours ago" or "N days ago".
    /// Singular by phrasing: "1 day ago" never prints as "1 days ago".
    /// </summary>
    public static string RelativeAge(DateTimeOffset then, DateTimeOffset now)
    {
        // A time in the future gives a negative age, which reads "just now". Units are truncated:
        // 119 seconds gives "1 minute ago" and 23 h 59 min gives "23 hours ago".
        var age = now - then;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return Plural((int)age.TotalMinutes, "minute") + " ago";
        if (age < TimeSpan.FromDays(1)) return Plural((int)age.TotalHours, "hour") + " ago";
        return Plural((int)age.TotalDays, "day") + " ago";
    }

    private static string Plural(int n, string unit) =>
        n == 1 ? "1 " + unit : $"{n} {unit}s";

    /// <summary>
    /// Whether a log line reports the server as full.
    /// </summary>
    public static bool IsServerFull(string line) =>
        line.Contains("server full", StringComparison.OrdinalIgnoreCase);
}
