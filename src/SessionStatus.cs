/*
 * Holds the JSON snapshot of a running tunnel and turns it into the status strip's short health
 * text. SessionHealthLine.Text gives text only while the state is exactly "connected", joining an
 * uptime, a ping and a reconnect count, each left out when it has no value. Every template passes
 * through the supplied t function before being formatted with the invariant culture.
 */
namespace PhantomTunnel;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Live snapshot of an active tunnel.</summary>
public sealed class SessionStatus
{
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    /// <summary>
    /// Kept as text; ParseTimestamp reads it, and a null or unreadable value only drops the uptime
    /// part.
    /// </summary>
    [JsonPropertyName("connectedAt")] public string? ConnectedAt { get; set; }
    [JsonPropertyName("reconnects")] public long Reconnects { get; set; }
    /// <summary>
    /// May be null; Rtt then gives no ping.
    /// </summary>
    [JsonPropertyName("probes")] public List<Probe>? Probes { get; set; }

    public sealed class Probe
    {
        [JsonPropertyName("server")] public string Server { get; set; } = "";
        [JsonPropertyName("rtt_ms")] public double RttMs { get; set; }
        [JsonPropertyName("jitter_ms")] public double JitterMs { get; set; }
        [JsonPropertyName("loss_pct")] public double LossPct { get; set; }
        [JsonPropertyName("ok")] public bool Ok { get; set; }
    }
}

/// <summary>Formats the status strip's connection-health line.</summary>
public static class SessionHealthLine
{
    public static string? Text(SessionStatus? s, DateTime nowUtc, Func<string, string> t)
    {
        if (s == null || s.State != "connected") return null;
        var parts = new List<string>();
        var up = Uptime(s.ConnectedAt, nowUtc, t);
        if (up != null)
            parts.Add(string.Format(CultureInfo.InvariantCulture, t("Up {0}"), up));
        var ping = Rtt(s.Probes, t);
        if (ping != null)
            parts.Add(string.Format(CultureInfo.InvariantCulture, t("Ping {0}"), ping));
        if (s.Reconnects > 0)
            parts.Add(string.Format(CultureInfo.InvariantCulture, t("{0} reconnects"), s.Reconnects));
        // For example "Up 5m  ·  Ping 42 ms  ·  2 reconnects". It returns null when every part is
        // missing.
        return parts.Count == 0 ? null : string.Join("  ·  ", parts);
    }

    public static string? Uptime(string? iso, DateTime nowUtc, Func<string, string> t)
    {
        var since = ParseTimestamp(iso);
        if (since == null) return null;
        // The cast drops fractions of a second. For 3725 seconds: 62 minutes, so "1h 2m".
        var total = (int)(nowUtc - since.Value).TotalSeconds;
        // A start time later than nowUtc gives no uptime.
        if (total < 0) return null;
        if (total < 60) return string.Format(CultureInfo.InvariantCulture, t("{0}s"), total);
        var minutes = total / 60;
        if (minutes < 60) return string.Format(CultureInfo.InvariantCulture, t("{0}m"), minutes);
        return string.Format(CultureInfo.InvariantCulture, t("{0}h {1}m"), minutes / 60, minutes % 60);
    }

    public static string? Rtt(List<SessionStatus.Probe>? probes, Func<string, string> t)
    {
        // Takes the first probe in list order that is Ok with a positive RTT, not the fastest.
        // Math.Round rounds halves to even, so 12.5 gives 12.
        var reached = probes?.FirstOrDefault(p => p.Ok && p.RttMs > 0);
        if (reached == null) return null;
        return string.Format(CultureInfo.InvariantCulture, t("{0} ms"), (int)Math.Round(reached.RttMs));
    }

    public static DateTime? ParseTimestamp(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A timestamp without an offset is taken as UTC, and the result is converted to UTC so it
        // can be subtracted from nowUtc.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }
}
