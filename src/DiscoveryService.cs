using System.Net.Http;
using System.Text.Json.Nodes;

namespace PhantomTunnel;

/// <summary>Asks a discovery service which servers there are.</summary>
public static class DiscoveryService
{
    /// <summary>
    /// GET url, answered as {"servers":[{"address","transport"}]}: the first server whose
    /// transport matches, or is unset. Null on any failure.
    /// </summary>
    public static async Task<string?> FetchFirstServerAsync(string url, string transport)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            if (JsonNode.Parse(await http.GetStringAsync(url))?["servers"] is not JsonArray servers) return null;
            foreach (var s in servers)
            {
                var address = s?["address"]?.GetValue<string>() ?? "";
                var t = s?["transport"]?.GetValue<string>() ?? "";
                if (address.Length > 0 && (t.Length == 0 || t == transport)) return address;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("discovery: " + ex.Message); }
        return null;
    }
}
