using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace PhantomTunnel;
/// <summary>
/// Pre-connect refresh of the signed bootstrap manifest. TXT records are looked up over
/// DNS-over-HTTPS, and HTTPS mirrors are the fallback. The signature is verified and only a newer
/// generation is persisted.
/// It never throws: every failure leaves the cached manifest in place.
/// </summary>
internal static class Bootstrap
{
    /// <summary>
    /// Accept rejects any artifact whose kid is not exactly this value, so it changes together with
    /// PublicKeyHex.
    /// </summary>
    public const string KeyID = "boot-2026-01";

    /// <summary>Verification key for the manifest signature.</summary>
    public const string PublicKeyHex = "a7006f6e0ed23dbacc694150b4c99b63afa01aff06eecd356406219a0e193f53";

    // DoH endpoints, tried in order; the IP-literal ones first.
    private static readonly (string Label, string Url)[] Resolvers =
    {
        ("Cloudflare IP", "https://1.1.1.1/dns-query"),
        ("Google IP", "https://8.8.8.8/resolve"),
        ("Cloudflare", "https://cloudflare-dns.com/dns-query"),
        ("Google", "https://dns.google/resolve"),
    };

    // Baked-in TXT names that carry the manifest.
    private static readonly string[] DefaultNames = { "_phantom-boot.talretro.example", "_phantom-boot.renveno.example" };

    // HTTPS mirrors of the signed manifest, used when no DoH lookup succeeds. A copy from here is
    // verified exactly like a DNS answer.
    private static readonly string[] HttpsUrls =
    {
        "https://raw.githubusercontent.com/rennoRel/phantom-bootstrap/master/manifest.txt",
        "https://cdn.jsdelivr.net/gh/rennoRel/phantom-bootstrap@master/manifest.txt",
    };

    /// <summary>The names to try, in order: the baked-in defaults first, then any further names
    /// from the cached manifest's `d` list.</summary>
    internal static List<string> Names(string cachedManifest)
    {
        // ToList copies, so appending cached names never touches DefaultNames; defaults always
        // keep first place.
        var names = DefaultNames.ToList();
        if (!string.IsNullOrEmpty(cachedManifest))
        {
            try
            {
                // A non-string entry in d makes GetValue throw; names added before it are kept and
                // the rest are skipped.
                if (JsonNode.Parse(cachedManifest)?["d"] is JsonArray d)
                    foreach (var v in d)
                    {
                        var s = (v?.GetValue<string>() ?? "").Trim();
                        if (s.Length > 0 && !names.Contains(s)) names.Add(s);
                    }
            }
            catch { }
        }
        return names;
    }

    /// <summary>Fetch, verify, and persist the current manifest — through the first resolver that both
    /// answers and verifies, over DoH, else through an HTTPS mirror. Returns when done; never throws.</summary>
    public static async Task RefreshAsync()
    {
        // One client serves every attempt. With 2 names, 4 resolvers and 2 mirrors, the worst case
        // is 10 requests of up to 8 s each, about 80 s.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var cfg = ConfigStore.Load();
        // This is a snapshot taken once, so every candidate is compared against the generation
        // stored before this refresh.
        var cached = cfg.BootGeneration;
        string? failure = null;
        // Each name is tried through every resolver before moving on to the next name.
        foreach (var name in Names(cfg.BootManifest))
            foreach (var (label, url) in Resolvers)
                try
                {
                    // Accept also returns true for a verified but not newer manifest, so that
                    // stops the search too.
                    if (Accept(await FetchTxtAsync(client, url, name), $"{name} via {label}", cached, cfg)) return;
                    failure = $"{label}: rejected";   // reachable but untrusted — try the next, don't abort
                }
                catch (Exception ex) { failure = $"{label}: {ex.Message}"; }
        // No DoH answer was accepted — try the HTTPS mirrors.
        foreach (var url in HttpsUrls)
            try
            {
                if (AcceptArtifact(await client.GetStringAsync(url), url, cached, cfg)) return;
                failure = $"{url}: rejected";
            }
            catch (Exception ex) { failure = $"{url}: {ex.Message}"; }
        // Only the most recent failure is kept for the log.
        Log("no manifest (" + (failure ?? "no attempts") + ")");
    }

    /// <summary>Verify a signed artifact and, if it is newer than the cached one, persist it.</summary>
    private static bool Accept(string txt, string source, long cached, TunnelConfig cfg)
    {
        try
        {
            // A body that is not a JSON object gives a null kid and is rejected as an unexpected
            // kid.
            var outer = JsonNode.Parse(txt) as JsonObject;
            var kid = outer?["kid"]?.GetValue<string>();
            if (kid != KeyID)
            {
                Log($"{source}: unexpected kid {kid}");
                return false;
            }
            var payload = Base64Url(outer?["payload"]?.GetValue<string>());
            var sig = Base64Url(outer?["sig"]?.GetValue<string>());
            // The payload bytes are verified before they are parsed, so unverified content never
            // reaches the JSON parser.
            if (payload == null || sig == null ||
                !DeviceKey.VerifySignature(PublicKeyHex, payload, sig))
            {
                Log($"{source}: signature rejected");
                return false;
            }
            var body = JsonNode.Parse(payload) as JsonObject;
            // A missing g or exp reads as 0 and fails the check below. exp is in Unix seconds.
            long g = body?["g"]?.GetValue<long>() ?? 0, exp = body?["exp"]?.GetValue<long>() ?? 0;
            if (g <= 0 || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                Log($"{source}: invalid/expired manifest");
                return false;
            }
            // An equal or older generation is never stored, so an older signed list cannot replace
            // a newer one.
            if (g <= cached)
            {
                Log($"generation {cached} already current ({source})");
                return true;   // verified, just not newer — nothing to store, and not a failure
            }
            // The decoded inner payload is stored, not the envelope, so Names, UpdateBases and
            // CachedServers read d, u and s directly.
            cfg.BootManifest = Encoding.UTF8.GetString(payload);
            cfg.BootGeneration = g;
            cfg.BootFetchedAt = DateTimeOffset.UtcNow;
            cfg.BootSource = source;
            ConfigStore.Save(cfg);
            int n = (body?["s"] as JsonArray)?.Count ?? 0;
            Log($"fetched generation {g}, {n} server(s), via {source}");
            return true;
        }
        catch (Exception ex)
        {
            Log($"{source}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Strip the optional `bootstrap/1` header line from an HTTPS-fetched artifact, then
    /// verify it like a DNS answer.</summary>
    private static bool AcceptArtifact(string raw, string source, long cached, TunnelConfig cfg)
    {
        // Matched ordinally, and only when the line ends in a bare \n.
        const string head = "bootstrap/1\n";
        if (raw.StartsWith(head, StringComparison.Ordinal))
            raw = raw[head.Length..];
        return Accept(raw, source, cached, cfg);
    }

    /// <summary>The https:// update bases from the cached manifest's `u` list, trimmed, de-duplicated,
    /// in signed order. Malformed entries are skipped; the list is empty when `u` is absent.</summary>
    public static List<string> UpdateBases()
    {
        var cfg = ConfigStore.Load();
        if (string.IsNullOrEmpty(cfg.BootManifest))
            return new();
        try
        {
            if (JsonNode.Parse(cfg.BootManifest) is not JsonObject m ||
                m["u"] is not JsonArray u)
                return new();
            var names = new List<string>();
            foreach (var v in u)
            {
                var s = (v?.GetValue<string>() ?? "").Trim().TrimEnd('/');
                if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !names.Contains(s))
                    names.Add(s);
            }
            return names;
        }
        catch
        {
            return new();
        }
    }

    /// <summary>Server addresses from the cached manifest's `s` list whose transport matches, or is unset.</summary>
    public static List<string> CachedServers(string transport)
    {
        var cfg = ConfigStore.Load();
        if (string.IsNullOrEmpty(cfg.BootManifest))
            return new();
        try
        {
            if (JsonNode.Parse(cfg.BootManifest) is not JsonObject m ||
                m["s"] is not JsonArray s)
                return new();
            var outList = new List<string>();
            foreach (var n in s)
            {
                if (n is not JsonObject o)
                    continue;
                var addr = o["a"]?.GetValue<string>() ?? "";
                if (addr.Length == 0)
                    continue;
                var t = o["t"]?.GetValue<string>() ?? "";
                // Transport is compared ordinally. A non-string a or t throws, and the whole list
                // comes back empty.
                if (t.Length == 0 || t == transport)
                    outList.Add(addr);
            }
            return outList;
        }
        catch
        {
            return new();
        }
    }

    private static async Task<string> FetchTxtAsync(HttpClient client, string endpoint, string name)
    {
        var url = endpoint + "?name=" + Uri.EscapeDataString(name) + "&type=TXT";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
        using var resp = await client.SendAsync(req);
        // Non-2xx throws, so RefreshAsync records it and tries the next resolver.
        if (!resp.IsSuccessStatusCode) throw new Exception($"HTTP {(int)resp.StatusCode}");
        using var stream = await resp.Content.ReadAsStreamAsync();
        using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
        if (!doc.RootElement.TryGetProperty("Answer", out var answers) ||
            answers.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new Exception("no Answer array");
        // Only the first TXT answer is used. Other record types, such as CNAME, are skipped.
        foreach (var ans in answers.EnumerateArray())
        {
            // type 16 = TXT; the data is quoted and may be split into several strings.
            if (ans.TryGetProperty("type", out var ty) && ty.GetInt32() == 16 &&
                ans.TryGetProperty("data", out var data) &&
                data.ValueKind == System.Text.Json.JsonValueKind.String)
                return UnquoteTxt(data.GetString() ?? "");
        }
        throw new Exception("no TXT answer");
    }

    /// <summary>Tiny state machine over the concatenated-and-escaped chunks: keep everything inside
    /// quotes (unescaping \" and \\), drop the bare separators between chunks.</summary>
    internal static string UnquoteTxt(string raw)
    {
        var sb = new StringBuilder();
        bool inStr = false, esc = false;
        foreach (var ch in raw)
        {
            // esc is set only inside quotes. For example, "ab\"c" "de" becomes ab"cde.
            if (esc) { sb.Append(ch); esc = false; continue; }
            if (inStr && ch == '\\') { esc = true; continue; }
            if (ch == '"') { inStr = !inStr; continue; }
            if (inStr) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>base64url (unpadded) → bytes, null on malformed input.</summary>
    private static byte[]? Base64Url(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. For example, length 22 gets 2 '='. Length % 4 == 1 cannot
        // decode, so it throws and returns null.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(b64); } catch { return null; }
    }

    private static void Log(string message)
        => Console.Error.WriteLine("bootstrap: " + message);
}
