using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PhantomTunnel;

/// <summary>Client for the server's invite join endpoint (/join on the auth proxy).</summary>
internal static class JoinService
{
    public sealed class JoinException : Exception
    {
        public JoinException(string message) : base(message) { }
    }

    /// <summary>What a successful join returns: everything needed to connect.</summary>
    public sealed class Result
    {
        /// <summary>Tunnel endpoint candidates, in the order the server listed them.</summary>
        public List<string> Servers { get; init; } = new();
        /// <summary>
        /// Required: JoinAsync fails when the reply has no key. Every other field has a default.
        /// </summary>
        public string Key { get; init; } = "";
        /// <summary>
        /// These defaults match the fallbacks JoinAsync uses when the reply omits a field.
        /// </summary>
        public string Transport { get; init; } = "ws";
        public string WsPath { get; init; } = "/vpn";
        public bool Tls { get; init; } = true;
        public string Name { get; init; } = "";
        public string ExpiresAt { get; init; } = "";
        public string NetworkId { get; init; } = "";
        public string CoordUrl { get; init; } = "";
        public string Kind { get; init; } = "";
    }

    /// <summary>
    /// Posts the invite token plus this device's public key and answers with the connection info.
    /// </summary>
    /// <exception cref="JoinException">Unreachable server, invalid/expired invite, or bad reply.</exception>
    public static async Task<Result> JoinAsync(string server, string token, string pubKeyHex, string deviceId)
    {
        var url = server.Trim();
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        url = url.TrimEnd('/');
        if (!Uri.TryCreate(url + "/join", UriKind.Absolute, out var uri))
            throw new JoinException("Invalid server address");

        using var http = AuthService.HttpClientFor(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(new JsonObject {
            ["token"] = token,
            ["pubKey"] = pubKeyHex,
            ["deviceId"] = deviceId,
            ["name"] = Environment.MachineName
        }.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // Transport failures are rethrown as JoinException, so callers only need to handle one
        // exception type.
        try { response = await http.SendAsync(request); }
        catch (Exception ex) { throw new JoinException(ex.Message); }

        var body = await response.Content.ReadAsStringAsync();
        // 403 is checked before the generic status check so an invite that is refused gets its own
        // message.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new JoinException("Invite is invalid, expired, or already used");
        if (!response.IsSuccessStatusCode)
            throw new JoinException($"Join failed (HTTP {(int)response.StatusCode})");

        try
        {
            // A reply that is valid JSON but not an object, for example an array or the null
            // literal, is reported as a failed join, and so is one that is not JSON or holds a
            // field of the wrong type.
            if (JsonNode.Parse(body) is not JsonObject obj)
                throw new JoinException($"Join failed (HTTP {(int)response.StatusCode})");
            var key = obj["key"]?.GetValue<string>() ?? "";
            if (key.Length == 0) throw new JoinException("Server did not return an encryption key");

            var candidates = new List<string>();
            // A missing array gives an empty list. Null or empty entries are dropped, and the
            // server's order is kept.
            if (obj["servers"] is JsonArray arr)
                foreach (var entry in arr)
                {
                    var candidate = entry?.GetValue<string>();
                    if (!string.IsNullOrEmpty(candidate)) candidates.Add(candidate);
                }

            return new Result {
                Servers = candidates,
                Key = key,
                Transport = obj["transport"]?.GetValue<string>() ?? "ws",
                WsPath = obj["wsPath"]?.GetValue<string>() ?? "/vpn",
                Tls = obj["tls"]?.GetValue<bool>() ?? true,
                Name = obj["name"]?.GetValue<string>() ?? "",
                ExpiresAt = obj["expiresAt"]?.GetValue<string>() ?? "",
                NetworkId = obj["networkId"]?.GetValue<string>() ?? "",
                CoordUrl = obj["coordURL"]?.GetValue<string>() ?? obj["coordUrl"]?.GetValue<string>() ?? "",
                Kind = obj["kind"]?.GetValue<string>() ?? ""
            };
        }
        catch (Exception ex) when (ex is not JoinException)
        {
            throw new JoinException($"Join failed (HTTP {(int)response.StatusCode})");
        }
    }
}
