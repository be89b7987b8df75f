using System;
using System.Collections.Generic;

namespace PhantomTunnel;

/// <summary>Splits a join URL into its parts (pure, testable).</summary>
internal static class JoinLink
{
    public readonly record struct Parsed(string Server, string Token, string Network, string Coord);

    /// <summary>
    /// Pulls the parts out of a join URL, or out of its bare query string, so it can be placed
    /// and joined unchanged.
    /// Returns false when the text holds no token (e.g. a manually typed server address).
    /// </summary>
    public static bool TryParse(string? text, out Parsed parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        // Text without a token, such as a typed server address, is rejected before any URI is
        // built, so it is never treated as an invite.
        if (!text.Contains("token=", StringComparison.OrdinalIgnoreCase)) return false;
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "phantomtunnel://join?" + text.TrimStart('?');
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        var query = Query(uri);
        // A token key with an empty value counts as no token.
        if (!query.TryGetValue("token", out var token) || string.IsNullOrEmpty(token)) return false;
        query.TryGetValue("server", out var server);
        query.TryGetValue("network", out var network);
        query.TryGetValue("coord", out var coord);
        parsed = new Parsed(server ?? "", token, network ?? "", coord ?? "");
        return true;
    }

    private static Dictionary<string, string> Query(Uri uri)
    {
        // Keys match regardless of case, and a repeated key keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so only a literal "%2B" yields '+'. A pair
            // without '=' maps its key to "".
            var key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// The address used to reach the server's auth proxy: whatever was entered, scheme and
    /// trailing slashes stripped, with the tunnel port swapped for the auth proxy port. A bare
    /// host gets the auth proxy port appended.
    /// </summary>
    public static string Address(string? entered, string? tunnelPort, string? authProxyPort)
    {
        var address = (entered ?? "").Trim();
        var scheme = address.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) address = address[(scheme + 3)..];
        address = address.TrimEnd('/');
        if (address.Length == 0) return "";
        // Empty ports fall back to 8445 for the auth proxy and 8446 for the tunnel.
        var authPort = string.IsNullOrEmpty(authProxyPort) ? "8445" : authProxyPort;
        var tun = string.IsNullOrEmpty(tunnelPort) ? "8446" : tunnelPort;
        // Splits at the last colon. With the default ports, "h:8446" and "h:" become "h:8445", "h"
        // becomes "h:8445", and "h:9000" is kept as entered.
        var colon = address.LastIndexOf(':');
        if (colon < 0) return address + ":" + authPort;
        var host = address[..colon];
        var port = address[(colon + 1)..];
        if (port.Length == 0 || port == tun) return host + ":" + authPort;
        return address;
    }

    /// <summary>The port out of a stored server address like "host:port", or "" when there is none.</summary>
    public static string PortOf(string? server)
    {
        var address = (server ?? "").Trim();
        var scheme = address.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) address = address[(scheme + 3)..];
        var colon = address.LastIndexOf(':');
        // Any path after the port stays in the returned text.
        return colon < 0 ? "" : address[(colon + 1)..];
    }
}
