/*
 * Sends the admin requests for invites and authorized device keys. Each public method builds a
 * path under /admin and hands it to RequestAsync. RequestAsync joins the path to the trimmed base
 * URL, sends the secret as a Bearer header, turns network errors and failure statuses into
 * AdminException with a readable message, and returns the parsed JSON body or null. The public
 * methods then copy known JSON fields into Invite or AuthorizedKey, filling absent fields with
 * defaults, or discard the result for deletes.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PhantomTunnel;

/// <summary>Talks to the auth service's admin API with a Bearer token: invites and authorized device keys.
/// One short-lived client per call.</summary>
public static class AdminApiService
{
    /// <summary>
    /// Carries a short message, such as "Wrong admin secret", that callers can show as it stands.
    /// </summary>
    public sealed class AdminException : Exception
    {
        public AdminException(string message) : base(message) { }
    }

    public sealed class Invite
    {
        public string Token { get; set; } = "";
        public string Name { get; set; } = "";
        public double GrantHours { get; set; }
        public string Sku { get; set; } = "";
        public string ExpiresAt { get; set; } = "";

        /// <summary>The network id the server returned for a new invite; empty when it returned none.</summary>
        public string NetworkId { get; set; } = "";
    }

    public sealed class AuthorizedKey
    {
        public string PubKey { get; set; } = "";
        public string Name { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }

    static async Task<JsonNode?> RequestAsync(
        string adminUrl, string path, HttpMethod method, string secret,
        JsonObject? body = null)
    {
        var baseUrl = adminUrl.Trim().TrimEnd('/');
        if (baseUrl.Length == 0 || !Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var uri))
            throw new AdminException("Invalid admin API URL");

        using var client = AuthService.HttpClientFor(true);
        using var req = new HttpRequestMessage(method, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await client.SendAsync(req); }
        catch (Exception ex) { throw new AdminException("Network error: " + ex.Message); }

        // The body is read before the status checks so that an unmapped failure can quote it: a
        // 500 with body "boom" gives "HTTP 500: boom".
        var text = await resp.Content.ReadAsStringAsync();
        // 401, 404 and 412 get fixed messages, and 404 reads as "Already gone", which is what a
        // delete of a missing token or key reports.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new AdminException("Wrong admin secret");
        if (resp.StatusCode == HttpStatusCode.NotFound) throw new AdminException("Already gone");
        if (resp.StatusCode == HttpStatusCode.PreconditionFailed) throw new AdminException("Server wasn't started with -authorized-keys — device-key auth is disabled");
        if (!resp.IsSuccessStatusCode) throw new AdminException($"HTTP {(int)resp.StatusCode}: {text}");
        // An empty body, as a delete may return, and a body that is not valid JSON both yield
        // null. CreateInviteAsync treats that as an unexpected response, and the list methods
        // treat it as an empty list.
        if (string.IsNullOrEmpty(text)) return null;
        try { return JsonNode.Parse(text); } catch { return null; }
    }

    public static async Task<Invite> CreateInviteAsync(string adminUrl, string secret, string name, double grantHours)
    {
        var body = new JsonObject { ["name"] = name, ["grantHours"] = grantHours };
        if (await RequestAsync(adminUrl, "/admin/invites", HttpMethod.Post, secret, body) is not JsonObject o)
            throw new AdminException("unexpected response");
        // Missing or null fields become defaults, but a field present with another JSON type makes
        // GetValue throw rather than fall back.
        return new Invite
        {
            Token = o["token"]?.GetValue<string>() ?? "",
            Name = o["name"]?.GetValue<string>() ?? "",
            GrantHours = o["grantHours"]?.GetValue<double>() ?? 0,
            Sku = o["sku"]?.GetValue<string>() ?? "",
            ExpiresAt = o["expiresAt"]?.GetValue<string>() ?? "",
            NetworkId = o["networkId"]?.GetValue<string>() ?? "",
        };
    }

    public static async Task<List<Invite>> ListInvitesAsync(string adminUrl, string secret)
    {
        var node = await RequestAsync(adminUrl, "/admin/invites", HttpMethod.Get, secret);
        var list = new List<Invite>();
        if (node is not JsonArray arr) return list;
        foreach (var item in arr)
        {
            if (item is not JsonObject o) continue;
            // Listed invites read no networkId, so their NetworkId stays empty.
            list.Add(new Invite
            {
                Token = o["token"]?.GetValue<string>() ?? "",
                Name = o["name"]?.GetValue<string>() ?? "",
                GrantHours = o["grantHours"]?.GetValue<double>() ?? 0,
                Sku = o["sku"]?.GetValue<string>() ?? "",
                ExpiresAt = o["expiresAt"]?.GetValue<string>() ?? "",
            });
        }
        return list;
    }

    /// <summary>
    /// The token is escaped so that characters such as '/' or '?' stay inside one path segment. The
    /// parsed response is dropped, and only errors reach the caller.
    /// </summary>
    public static Task CancelInviteAsync(string adminUrl, string secret, string token) =>
        RequestAsync(adminUrl, "/admin/invites/" + Uri.EscapeDataString(token), HttpMethod.Delete, secret);

    public static async Task<List<AuthorizedKey>> ListAuthorizedKeysAsync(string adminUrl, string secret)
    {
        var node = await RequestAsync(adminUrl, "/admin/authorized-keys", HttpMethod.Get, secret);
        var list = new List<AuthorizedKey>();
        if (node is not JsonArray arr) return list;
        foreach (var item in arr)
        {
            if (item is not JsonObject o) continue;
            // Unlike invites, an entry with no expiresAt here reads as "never".
            list.Add(new AuthorizedKey
            {
                PubKey = o["pubKey"]?.GetValue<string>() ?? "",
                Name = o["name"]?.GetValue<string>() ?? "",
                ExpiresAt = o["expiresAt"]?.GetValue<string>() ?? "never",
            });
        }
        return list;
    }

    public static Task RevokeKeyAsync(string adminUrl, string secret, string pubKey) =>
        RequestAsync(adminUrl, "/admin/authorized-keys/" + Uri.EscapeDataString(pubKey), HttpMethod.Delete, secret);
}
