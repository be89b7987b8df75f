using System.Text.Json.Nodes;

namespace PhantomTunnel;

/// <summary>
/// The member's own relay networks, parsed here, off the UI, so it is testable.
/// </summary>
public static class MyNetworks
{
    /// <summary>
    /// Parse the list-my-networks answer. Tolerant of missing/empty fields, so
    /// the UI still renders a relay that returns no networks.
    /// </summary>
    public static List<Network> ParseList(JsonNode? answer)
    {
        var networks = new List<Network>();
        // A missing, null or non-array "networks" gives an empty list instead of an error.
        // Non-object entries are skipped.
        if (answer?["networks"] is not JsonArray arr) return networks;
        foreach (var node in arr)
        {
            if (node is not JsonObject obj) continue;
            var id = Str(obj, "id");
            var name = Str(obj, "name");
            var members = new List<Member>();
            if (obj["devices"] is JsonArray dev)
                foreach (var d in dev)
                {
                    if (d is not JsonObject o) continue;
                    var username = Str(o, "username");
                    var pubKey = Str(o, "pubKey");
                    // An unnamed member shows the first 10 characters of its key, or the whole key
                    // if it is shorter. With neither, the name is empty. A missing or null
                    // "online" counts as offline.
                    members.Add(new Member(
                        username.Length > 0 ? username : pubKey.Substring(0, Math.Min(10, pubKey.Length)),
                        Str(o, "assignedIp"),
                        o["online"]?.GetValue<bool>() ?? false));
                }
            // An unnamed network falls back to its id.
            networks.Add(new Network(
                id, name.Length > 0 ? name : id, Str(obj, "kind"), Str(obj, "subnet"), members));
        }
        return networks;
    }

    /// <summary>
    /// Missing, null or non-string values all read as "", so callers only need to test Length.
    /// </summary>
    private static string Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// True when the id equals the network id or any of the extra ids.
    /// </summary>
    public static bool ThisDevice(string networkId, IEnumerable<string> extraIds, string id) =>
        networkId == id || extraIds.Contains(id);

    /// <summary>
    /// A short, support-friendly reading of a relay call's error. For other
    /// HTTP errors the text after the status line is shown when present.
    /// </summary>
    public static string Describe(Exception e)
    {
        var s = e.Message;
        // Exact, case-sensitive message matches come first. HTTP 403 is tested before the generic
        // HTTP branch so it gets the sign-in text.
        if (s == "Already gone") return "That network is no longer there.";
        if (s == "Billing is not configured on this server yet")
            return "Networks are not available right now. Try again in a minute.";
        if (s.StartsWith("HTTP 403", StringComparison.Ordinal))
            return "Sign in again: the server did not accept this device's sign-in.";
        // For example, "HTTP 500: busy" becomes "busy". With no ": " or nothing after it, the
        // whole message is returned.
        if (s.StartsWith("HTTP ", StringComparison.Ordinal))
        {
            var colon = s.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0)
            {
                var body = s[(colon + 2)..].Trim();
                if (body.Length > 0) return body;
            }
        }
        return s;
    }

    public sealed record Member(string Name, string Address, bool Online);

    public sealed record Network(
        string Id, string Name, string Kind, string Subnet, List<Member> Members)
    {
        public int OnlineCount => Members.Count(m => m.Online);
    }
}
