using System.Net.Http;
using System.Text.Json;
namespace PhantomTunnel;

/// <summary>
/// Checks hosts against the bypass list by asking the running core's /reach endpoint whether each
/// host is reachable directly, through the tunnel, both, or neither.
/// </summary>
public static class BypassCheck
{
    public enum Verdict
    {
        Direct,     // the bypass is right: a direct path is reachable
        Vpn,        // direct path down, but the tunnel reaches it
        Both,       // both paths reach it
        Neither,    // reachable by no path
        Unknown,    // the probe produced no definitive answer
    }

    public sealed record Result(string Host, Verdict Verdict, string Why);

    public sealed class Failed : Exception
    {
        public Failed(string message) : base(message)
        {
        }
    }

    public const string KillSwitchOn = "kill switch is on";

    /// <summary>Parse /reach's body into per-host verdicts and reasons. Pure, so it is testable
    /// without a running core.</summary>
    public static List<Result> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new Failed("bad answer");
        // An empty error string is ignored and results are still parsed.
        if (root.TryGetProperty("error", out var e)
            && e.GetString() is { Length: > 0 } msg)
            throw new Failed(msg);
        // A missing results array is no error, just an empty list.
        if (!root.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            return new List<Result>();
        // ToList runs before doc is disposed. The elements are invalid once it is.
        return results.EnumerateArray().Select(r =>
        {
            string host = Str(r, "host");
            // A missing or unrecognised verdict becomes Neither, not Unknown.
            Verdict verdict = Str(r, "verdict") switch
            {
                "direct" => Verdict.Direct,
                "vpn" => Verdict.Vpn,
                "both" => Verdict.Both,
                "unknown" => Verdict.Unknown,
                _ => Verdict.Neither,
            };
            return new Result(host, verdict,
                r.TryGetProperty("tunnel", out var t) ? Why(t) : "");
        }).ToList();
    }

    private static string Why(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object)
            return "";
        // The precedence is blocked, then err, then a status of 400 or more. Anything else gives
        // an empty reason.
        if (Str(o, "blocked") is { Length: > 0 } b)
            return b;
        if (Str(o, "err") is { Length: > 0 } e)
            return e;
        if (o.TryGetProperty("status", out var s) && s.TryGetInt32(out int code) && code >= 400)
            return $"HTTP {code}";
        return "";
    }

    private static string Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>Whether a host is covered by any bypass entry — an exact name, its www. form, or a
    /// subdomain.</summary>
    public static bool Covered(string host, IEnumerable<string> bypass)
        => bypass.Any(e =>
        {
            if (e == host || e == "www." + host)
                return true;
            string dotted = e.StartsWith("www.", StringComparison.Ordinal) ? e[4..] : e;
            return dotted.Contains('.') && host.EndsWith("." + dotted, StringComparison.Ordinal);
        });

    /// <summary>Ask the core to check a batch of hosts.</summary>
    public static async Task<List<Result>> RunAsync(int statsPort, IEnumerable<string> hosts)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        // Hosts are comma-joined and escaped as one value, so the core splits them on commas.
        string url = $"http://127.0.0.1:{statsPort}/reach?hosts={Uri.EscapeDataString(string.Join(",", hosts))}";
        using var resp = await http.GetAsync(url).ConfigureAwait(false);
        // The status is not checked. An error body reaches Parse, where its error field becomes
        // Failed.
        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        return Parse(body);
    }
}
