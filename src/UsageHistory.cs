using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhantomTunnel;

/// <summary>
/// Per-site byte totals: the core's /usage answer, the session baseline a clear sets, and one
/// kept file per finished session in DataDir/usage, merged for the history view.
/// </summary>
public static class UsageHistory
{
    public sealed class Site
    {
        [JsonPropertyName("host")] public string Host { get; set; } = "";
        [JsonPropertyName("total")] public long Total { get; set; }
        [JsonPropertyName("lastSeen")] public DateTimeOffset LastSeen { get; set; }
    }

    /// <summary>The body of the core's /usage: {"sites":[{"host","total","lastSeen"}]}.</summary>
    public sealed class Usage
    {
        [JsonPropertyName("sites")] public List<Site>? Sites { get; set; }
    }

    static readonly object Gate = new();
    static Dictionary<string, long> _baseline = new();

    static string Folder => Path.Combine(ConfigStore.DataDir, "usage");

    public static Usage Parse(string json) => JsonSerializer.Deserialize<Usage>(json) ?? new Usage();

    /// <summary>The current totals become zero for this session's view.</summary>
    public static void SetLiveBaseline(List<Site> sites)
    {
        lock (Gate) _baseline = sites.GroupBy(s => s.Host).ToDictionary(g => g.Key, g => g.Sum(s => s.Total));
    }

    public static void ClearLiveBaseline()
    {
        lock (Gate) _baseline = new();
    }

    /// <summary>Each site less its baseline; sites with nothing left are dropped.</summary>
    public static List<Site> AfterBaseline(List<Site> sites)
    {
        lock (Gate)
            return sites
                .Select(s => new Site { Host = s.Host, Total = s.Total - _baseline.GetValueOrDefault(s.Host), LastSeen = s.LastSeen })
                .Where(s => s.Total > 0)
                .ToList();
    }

    /// <summary>Reads /usage once, just before the core stops, and keeps this session's sites
    /// as a file. A missing port or a failed read keeps nothing.</summary>
    public static void CaptureFromStatsPort(int? port)
    {
        if (port is null) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/usage"));
            response.EnsureSuccessStatusCode();
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var sites = AfterBaseline(Parse(reader.ReadToEnd()).Sites ?? new());
            if (sites.Count == 0) return;
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json"),
                    JsonSerializer.Serialize(new Usage { Sites = sites }));
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("usage: " + ex.Message); }
    }

    /// <summary>Every kept session merged per host: totals added, the latest LastSeen kept.</summary>
    public static List<Site> MergedSites()
    {
        var merged = new Dictionary<string, Site>();
        lock (Gate)
        {
            if (!Directory.Exists(Folder)) return new();
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
            {
                List<Site> sites;
                try { sites = Parse(File.ReadAllText(file)).Sites ?? new(); }
                catch (Exception) { continue; }
                foreach (var s in sites)
                {
                    if (!merged.TryGetValue(s.Host, out var m))
                        merged[s.Host] = m = new Site { Host = s.Host };
                    m.Total += s.Total;
                    if (s.LastSeen > m.LastSeen) m.LastSeen = s.LastSeen;
                }
            }
        }
        return merged.Values.ToList();
    }

    /// <summary>Deletes every kept session.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Folder)) return;
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
                try { File.Delete(file); } catch (IOException) { }
        }
    }
}
