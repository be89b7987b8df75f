/*
 * Signs a device in to the auth proxy, fetches its VPN configuration and talks to support chat.
 * Each call picks one of three paths: with Reality parameters every request goes through
 * pt-client's Reality bootstrap; otherwise a keyFirst flag selects the signature-authenticated
 * /auth/v2 endpoints; otherwise the plain /auth endpoints are used. HTTP calls build addresses
 * with BuildUrl, get a fresh client from HttpClientFor and read bodies through ParseJsonSafe.
 * Failures surface as AuthException, with UnauthorizedException for rejected credentials and
 * Requires2FAException carrying the session id that LoginAsync expects back alongside a TOTP code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PhantomTunnel;

/// <summary>
/// Client-side authentication against the auth proxy: email/password, Google and key-first sign-in,
/// VPN config fetch, console tickets and support chat.
/// </summary>
public static class AuthService
{
    /// <summary>
    /// Thrown by RealityBootstrapAsync when PtClientLocator finds no binary, before any bootstrap
    /// request is attempted.
    /// </summary>
    private const string PtClientMissing = "pt-client.exe not found — place it next to PhantomTunnel.exe";
    /// <summary>
    /// Common error type for this class; network exceptions from the HTTP calls are wrapped into it
    /// with a "Network error: " prefix, so callers can catch one type.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    /// <summary>Authentication rejected — the user must sign in again.</summary>
    public sealed class UnauthorizedException : AuthException
    {
        /// <summary>
        /// The default message contains "authentication rejected", so IsFatalAuthFailure also
        /// classifies it as fatal.
        /// </summary>
        public UnauthorizedException(string message = "Authentication rejected — sign in again")
            : base(message) { }
    }

    /// <summary>Two-factor authentication required after password.</summary>
    public sealed class Requires2FAException : Exception
    {
        /// <summary>
        /// Session id to send back to LoginAsync with the TOTP code; empty when the server omitted
        /// it. This type derives from Exception, not AuthException, so a catch of AuthException
        /// does not catch it.
        /// </summary>
        public string SessionId { get; }
        public Requires2FAException(string sessionId) : base("Two-factor authentication required")
        {
            SessionId = sessionId;
        }
    }

    /// <summary>
    /// Case-insensitive substring test on error text: "Token Expired at gateway" lowercases to
    /// contain "token expired" and returns true. Used both for bootstrap errors and by
    /// IsUnauthorized.
    /// </summary>
    public static bool IsFatalAuthFailure(string message)
    {
        var lower = message.ToLowerInvariant();
        return lower.Contains("auth_err")
            || lower.Contains("authentication rejected")
            || lower.Contains("invalid or expired token")
            || lower.Contains("token expired");
    }

    /// <summary>
    /// True for an UnauthorizedException, or for any exception whose message IsFatalAuthFailure
    /// matches, whatever its type.
    /// </summary>
    public static bool IsUnauthorized(Exception e) =>
        e is UnauthorizedException || (e is AuthException && IsFatalAuthFailure(e.Message))
        || IsFatalAuthFailure(e.Message);

    /// <summary>Parses the networks array; entries without an id are skipped.</summary>
    private static List<NetworkOption> ParseNetworks(JsonNode? raw)
    {
        var list = new List<NetworkOption>();
        // A missing or non-array value yields an empty list, never null, so VpnConfig.Networks is
        // always set.
        if (raw is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            // GetValue<string> throws if id is present but is not a JSON string; only a missing,
            // null or empty id is skipped quietly.
            var id = node?["id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id)) continue;
            list.Add(new NetworkOption
            {
                Id = id,
                Name = node?["name"]?.GetValue<string>() ?? "",
                Kind = node?["kind"]?.GetValue<string>() ?? "",
            });
        }
        return list;
    }

    /// <summary>Reality parameters pt-client uses to reach the server.</summary>
    public sealed class RealityParams
    {
        /// <summary>
        /// Passed field by field to RealityBootstrap.Args together with the server address.
        /// </summary>
        public required string PublicKey { get; init; }
        public required string ShortID { get; init; }
        public required string ServerName { get; init; }
        public required string Fingerprint { get; init; }
    }

    public sealed class VpnConfig
    {
        /// <summary>
        /// The defaults below are the fallbacks used by the HTTP config path; the Reality path
        /// substitutes "reality" for a missing transport.
        /// </summary>
        public bool IsAdmin { get; set; }
        /// <summary>Server addresses to connect to (multiple behind a privacy net)</summary>
        public List<string> Servers { get; set; } = new();
        /// <summary>
        /// FetchConfigAsync throws when this is empty, so any config it returns carries a non-empty
        /// key.
        /// </summary>
        public string Key { get; set; } = "";
        public string Transport { get; set; } = "ws";
        public string Obfs { get; set; } = "none";
        /// <summary>
        /// Both fetch paths normalise this so an empty or "/" value becomes "/vpn".
        /// </summary>
        public string WsPath { get; set; } = "/vpn";
        public bool Tls { get; set; } = true;
        public string DiscoveryUrl { get; set; } = "";
        public string ReportUrl { get; set; } = "";
        /// <summary>Privacy networks assigned to the user</summary>
        public List<NetworkOption> Networks { get; set; } = new();
        /// <summary>Fleet console base URL; empty when not provisioned.</summary>
        public string FleetConsoleUrl { get; set; } = "";
        /// <summary>The share quote carried inline in the config response.</summary>
        public AccessApiService.Quote Share { get; set; } = new();
    }

    /// <summary>Outcome of login or Google Sign-In.</summary>
    public sealed class LoginResult
    {
        /// <summary>
        /// Empty string on key-first results, where the server bound the device key instead of
        /// issuing a token.
        /// </summary>
        public required string AccessToken { get; init; }

        /// <summary>Set when the server bound this device's key instead of issuing an access token.</summary>
        public bool KeyFirst { get; init; }
        /// <summary>
        /// Zero when the server omitted userId and on token-based logins.
        /// </summary>
        public long UserId { get; init; }
    }

    /// <summary>Platform name sent with key-first requests.</summary>
    private static string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>
    /// Adds the key-first flag, this device's identity key and build info to a Reality login/register/google request.
    /// </summary>
    private static void AddV2Reality(JsonObject req)
    {
        // The Reality request carries the identity key exported as private hex plus the v2 flag,
        // rather than the signature fields V2Body builds for HTTP.
        req["v2"] = true;
        req["deviceKey"] = DeviceSigning.IdentityKey().ExportPrivateHex();
        req["deviceName"] = Environment.MachineName;
        req["platform"] = Platform;
        req["appVersion"] = UpdateChecker.OwnBuild().ToString();
    }
    /// <summary>Signature-authenticated fields shared by /auth/v2/enroll, login, and register.</summary>
    private static JsonObject V2Body()
    {
        // The same identity key supplies the public key and the signature; the signed text is the
        // literal prefix, the hex public key and the Unix-seconds timestamp, each on its own line.
        var key = DeviceSigning.IdentityKey();
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var pub = key.PublicKeyHex;
        // Only the prefix, public key and timestamp are signed; fields callers add afterwards
        // (email, password, idToken, TOTP) are not covered by deviceSig.
        var sig = key.Sign(Encoding.UTF8.GetBytes($"phantom-enroll\n{pub}\n{ts}"));
        return new JsonObject
        {
            ["devicePub"] = pub,
            ["ts"] = ts,
            ["deviceSig"] = Convert.ToBase64String(sig),
            ["deviceName"] = Environment.MachineName,
            ["platform"] = Platform,
            ["appVersion"] = UpdateChecker.OwnBuild().ToString(),
        };
    }

    /// <summary>POST a v2 body; error statuses and a 2FA challenge surface as exceptions.</summary>
    private static async Task<JsonObject> V2RequestAsync(Uri url, JsonObject body, bool tlsSkipVerify)
    {
        // A new client per call, disposed when the method returns.
        using var client = HttpClientFor(tlsSkipVerify);
        HttpResponseMessage resp;
        try { resp = await client.PostAsJsonAsync(url, body); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }
        // Parsed before the status checks so the server's "error" text is available for the
        // failure message.
        var json = await ParseJsonSafe(resp);
        // Any 401 is reported as bad credentials, including on the v2 Google endpoint that also
        // goes through here.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new AuthException("Invalid email or password");
        if (!resp.IsSuccessStatusCode)
        {
            // Uses the server's "error" field when present; otherwise the status code, e.g.
            // "Server error (HTTP 503)".
            var message = json?["error"]?.GetValue<string>();
            throw new AuthException(message ?? $"Server error (HTTP {(int)resp.StatusCode})");
        }
        // The 2FA challenge is only honoured on a success status.
        if (json?["requires2FA"]?.GetValue<bool>() == true)
            throw new Requires2FAException(json["sessionId"]?.GetValue<string>() ?? "");
        // An empty success body becomes an empty object, so the callers' indexers yield null
        // instead of throwing.
        return json ?? new JsonObject();
    }

    /// <summary>Sign in on a key-first (v2) endpoint; the server binds this device's key.</summary>
    private static async Task<LoginResult> V2LoginAsync(Uri url, JsonObject body, bool tlsSkipVerify)
    {
        var json = await V2RequestAsync(url, body, tlsSkipVerify);
        // Approval is checked before binding, so a pending account reports approval rather than
        // "did not bind".
        if (json["requiresApproval"]?.GetValue<bool>() == true)
            throw new AuthException("Account pending admin approval");
        // Binding is accepted when either keyFirst is true or a userId is present.
        if (json["keyFirst"]?.GetValue<bool>() != true && json["userId"] == null)
            throw new AuthException("Server did not bind this device");
        // UserId falls back to 0 when keyFirst was true but no userId came back.
        return new LoginResult { AccessToken = "", KeyFirst = true, UserId = json["userId"]?.GetValue<long>() ?? 0 };
    }

    /// <summary>
    /// Unlike V2LoginAsync, a pending approval returns a result instead of throwing.
    /// </summary>
    private static async Task<RegisterResult> V2RegisterAsync(Uri url, JsonObject body, bool tlsSkipVerify)
    {
        var json = await V2RequestAsync(url, body, tlsSkipVerify);
        if (json["requiresApproval"]?.GetValue<bool>() == true)
            // No account exists until an admin approves — the caller reports the server message, not "signed in".
            return new RegisterResult { AccessToken = null, Message = json["message"]?.GetValue<string>() };
        if (json["keyFirst"]?.GetValue<bool>() != true && json["userId"] == null)
            throw new AuthException("Server did not bind this device");
        // The UserId returned by the server is not carried into RegisterResult.
        return new RegisterResult { AccessToken = "", KeyFirst = true };
    }

    /// <summary>Requests a console ticket from the server; the request must be signed with this device's key.</summary>
    public static async Task<string> ConsoleTicketAsync(string server, bool tls, string authProxyPort, bool tlsSkipVerify)
    {
        // The ticket endpoint requires a device signature: a missing signature throws here, while
        // FetchConfigAsync and chat just send the request unsigned.
        var url = BuildUrl(server, tls, authProxyPort, "/v1/console/device-ticket");
        // The body bytes are kept so that exactly the bytes signed by HeaderFor are sent.
        var body = Encoding.UTF8.GetBytes("{}");
        using var client = HttpClientFor(tlsSkipVerify);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        // HeaderFor receives the method, full URL and body bytes; null means no signature could be
        // produced.
        var device = DeviceSigning.HeaderFor("POST", url, body);
        if (device == null) throw new AuthException("Could not sign with this device's key");
        // TryAddWithoutValidation stores the header value without HttpClient parsing or rejecting
        // it.
        req.Headers.TryAddWithoutValidation("Phantom-Device", device);
        HttpResponseMessage resp;
        try { resp = await client.SendAsync(req); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }
        var json = await ParseJsonSafe(resp);
        // Falls back to a bare status such as "HTTP 500" when the body has no error field.
        if (!resp.IsSuccessStatusCode) throw new AuthException(json?["error"]?.GetValue<string>()
            ?? $"HTTP {(int)resp.StatusCode}");
        var ticket = json?["ticket"]?.GetValue<string>();
        // A success status without a non-empty ticket is still a failure.
        if (string.IsNullOrEmpty(ticket)) throw new AuthException("Server did not return a ticket");
        return ticket;
    }

    /// <summary>Sends a request through pt-client's Reality bootstrap and maps its errors.</summary>
    private static async Task<JsonObject> RealityBootstrapAsync(string server, RealityParams reality, JsonObject request)
    {
        // The binary is located before anything else, so a missing pt-client fails fast with
        // PtClientMissing.
        var clientPath = PtClientLocator.FindBinary() ?? throw new AuthException(PtClientMissing);
        var args = RealityBootstrap.Args(server, reality.PublicKey, reality.ShortID, reality.ServerName, reality.Fingerprint);
        // The bootstrap run is given a 30-second limit.
        var outcome = await RealityBootstrap.RunAsync(clientPath, args, request, TimeSpan.FromSeconds(30));
        // Error text is mapped in order: the credential phrase becomes a fixed "Invalid email or
        // password", fatal-token markers become UnauthorizedException so callers force a new
        // sign-in, and anything else becomes AuthException with the text unchanged.
        if (outcome.Error is { } error)
        {
            if (error.Contains("invalid email or password", StringComparison.OrdinalIgnoreCase))
                throw new AuthException("Invalid email or password");
            if (IsFatalAuthFailure(error))
                throw new UnauthorizedException(error);
            throw new AuthException(error);
        }
        // A null Error is taken to mean Result is set.
        return outcome.Result!;
    }

    /// <summary>Best-effort parse of a JSON body — proxy/empty/HTML responses return null instead of throwing.</summary>
    private static async Task<JsonObject?> ParseJsonSafe(HttpResponseMessage resp)
    {
        try
        {
            var text = await resp.Content.ReadAsStringAsync();
            // An empty or whitespace body gives null; malformed JSON raises JsonException, caught
            // below, which also gives null.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)?.AsObject();
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Two paths that read different key spellings: Reality replies use camelCase keys
    /// (discoveryURL, wsPath, isAdmin), while HTTP /config replies use snake_case (discovery_url,
    /// ws_path, is_admin). Both validate the key and normalise WsPath the same way.
    /// </summary>
    public static async Task<VpnConfig> FetchConfigAsync(
        string server, bool tls, string authProxyPort, bool tlsSkipVerify,
        RealityParams? reality, string? token)
    {
        if (reality != null)
        {
            // Without a token the device key authenticates the request; otherwise the token is sent.
            var request = string.IsNullOrEmpty(token)
                ? new JsonObject
                    { ["v2"] = true, ["deviceKey"] = DeviceSigning.IdentityKey().ExportPrivateHex(),
                      ["deviceName"] = Environment.MachineName, ["platform"] = Platform,
                      ["appVersion"] = UpdateChecker.OwnBuild().ToString() }
                : new JsonObject { ["token"] = token };
            // Errors from pt-client arrive here already mapped, including UnauthorizedException
            // for expired tokens.
            var obj = await RealityBootstrapAsync(server, reality, request);
            // Called before the key check, so build information is remembered even when the config
            // is then rejected.
            UpdateChecker.RememberFrom(obj);
            var cfg = new VpnConfig
            {
                Servers = obj["servers"]?.AsArray().Select(n => n.GetValue<string>()).ToList() ?? new(),
                Key = obj["key"]?.GetValue<string>() ?? "",
                Transport = obj["transport"]?.GetValue<string>() ?? "reality",
                Obfs = obj["obfs"]?.GetValue<string>() ?? "none",
                Tls = obj["tls"]?.GetValue<bool>() ?? true,
                DiscoveryUrl = obj["discoveryURL"]?.GetValue<string>() ?? "",
                ReportUrl = obj["reportURL"]?.GetValue<string>() ?? "",
                IsAdmin = obj["isAdmin"]?.GetValue<bool>() ?? false,
                Networks = ParseNetworks(obj["networks"]),
                FleetConsoleUrl = obj["fleetConsoleURL"]?.GetValue<string>() ?? "",
                Share = AccessApiService.Quote.Parse(obj),
            };
            var wsPath = obj["wsPath"]?.GetValue<string>() ?? "/vpn";
            // "" and "/" both become "/vpn"; "/tunnel" is kept as given.
            cfg.WsPath = string.IsNullOrEmpty(wsPath) || wsPath == "/" ? "/vpn" : wsPath;
            if (string.IsNullOrEmpty(cfg.Key))
                throw new AuthException("Server did not return encryption key — check pt-server /config");
            return cfg;
        }

        // The HTTP path takes the token as a Bearer header instead of a JSON field.
        var url = BuildUrl(server, tls, authProxyPort, "/config");
        using var client = HttpClientFor(tlsSkipVerify);
        // Without a token, a 401 is retried every 2 seconds for a limited number of attempts.
        for (int attempt = 0; ; attempt++)
        {
            // A new HttpRequestMessage on every attempt, because a request message cannot be sent
            // twice.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Sign the request with this device's key when one is available.
            var signed = DeviceSigning.HeaderFor("GET", url, null);
            // The device signature is recomputed on each attempt.
            if (signed != null) req.Headers.TryAddWithoutValidation("Phantom-Device", signed);
            HttpResponseMessage resp;
            try { resp = await client.SendAsync(req); }
            catch (Exception e) { throw new AuthException("Network error: " + e.Message); }
            // Only token-less 401s retry: attempts 0 to 13 wait 2 seconds and loop, so there are
            // at most 15 requests and about 28 seconds of waiting, and the 15th 401 falls through
            // to UnauthorizedException. With a token a 401 throws at once.
            if (string.IsNullOrEmpty(token) && resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt < 14)
            { await Task.Delay(TimeSpan.FromSeconds(2)); continue; }
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedException();
                throw new AuthException($"VPN config request failed (HTTP {(int)resp.StatusCode})");
            }
            // obj may be null here; every lookup then falls back to its default, and the empty key
            // check below throws.
            var obj = await ParseJsonSafe(resp);
            UpdateChecker.RememberFrom(obj);

            var cfg = new VpnConfig
            {
                Servers = obj?["servers"]?.AsArray().Select(n => n.GetValue<string>()).ToList()
                          ?? new List<string>(),
                Key = obj?["key"]?.GetValue<string>() ?? "",
                Transport = obj?["transport"]?.GetValue<string>() ?? "ws",
                Obfs = obj?["obfs"]?.GetValue<string>() ?? "none",
                Tls = obj?["tls"]?.GetValue<bool>() ?? true,
                DiscoveryUrl = obj?["discovery_url"]?.GetValue<string>() ?? "",
                ReportUrl = obj?["report_url"]?.GetValue<string>() ?? "",
                IsAdmin = obj?["is_admin"]?.GetValue<bool>() ?? false,
                Networks = ParseNetworks(obj?["networks"]),
                FleetConsoleUrl = obj?["fleet_console_url"]?.GetValue<string>() ?? "",
                Share = AccessApiService.Quote.Parse(obj),
            };
            var wsPath = obj?["ws_path"]?.GetValue<string>() ?? "/vpn";
            cfg.WsPath = string.IsNullOrEmpty(wsPath) || wsPath == "/" ? "/vpn" : wsPath;
            if (string.IsNullOrEmpty(cfg.Key))
                throw new AuthException("Server did not return encryption key — check pt-server /config");
            return cfg;
        }
    }

    /// <summary>
    /// Log in. Throws <see cref="Requires2FAException"/> if 2FA is enabled —
    /// call again with <c>sessionId</c> and a <c>totp</c> code.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(
        string server, bool tls, string authProxyPort, bool tlsSkipVerify, RealityParams? reality,
        string email, string password, string? totpCode = null, string? sessionId = null,
        bool keyFirst = false)
    {
        if (reality != null)
        {
            // The Reality login sends credentials as plain JSON fields; the bootstrap carries them
            // to the server.
            var request = new JsonObject { ["email"] = email, ["password"] = password };
            if (!string.IsNullOrEmpty(totpCode)) request["totpCode"] = totpCode;
            if (!string.IsNullOrEmpty(sessionId)) request["sessionId"] = sessionId;
            // With keyFirst the device identity is attached so the server can bind it instead of
            // returning a token.
            if (keyFirst) AddV2Reality(request);
            var obj = await RealityBootstrapAsync(server, reality, request);
            // The 2FA challenge is checked before keyFirst, so a second call with totpCode and
            // sessionId is needed before a binding is reported.
            if (obj["requires2FA"]?.GetValue<bool>() ?? false)
                throw new Requires2FAException(obj["sessionId"]?.GetValue<string>() ?? "");
            if (obj["keyFirst"]?.GetValue<bool>() ?? false)
                return new LoginResult { AccessToken = "", KeyFirst = true, UserId = obj["userId"]?.GetValue<long>() ?? 0 };
            var token = obj["accessToken"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token)) throw new AuthException("Server did not return an access token");
            return new LoginResult { AccessToken = token };
        }

        if (keyFirst)
        {
            // The v2 path builds the signed body first and adds credentials afterwards.
            var v2url = BuildUrl(server, tls, authProxyPort, "/auth/v2/login");
            var v2body = V2Body();
            v2body["email"] = email;
            v2body["password"] = password;
            if (!string.IsNullOrEmpty(totpCode)) v2body["totpCode"] = totpCode;
            if (!string.IsNullOrEmpty(sessionId)) v2body["sessionId"] = sessionId;
            return await V2LoginAsync(v2url, v2body, tlsSkipVerify);
        }

        var url = BuildUrl(server, tls, authProxyPort, "/auth/login");
        // The classic login body carries an apiKey field alongside the credentials.
        var body = new JsonObject { ["email"] = email, ["password"] = password, ["apiKey"] = "YOUR_API_KEY" };
        if (!string.IsNullOrEmpty(totpCode)) body["totpCode"] = totpCode;
        if (!string.IsNullOrEmpty(sessionId)) body["sessionId"] = sessionId;

        using var client = HttpClientFor(tlsSkipVerify);
        HttpResponseMessage resp;
        try { resp = await client.PostAsJsonAsync(url, body); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }

        var json = await ParseJsonSafe(resp);

        // A 401 is checked before other failures; unlike the other endpoints, this path ignores
        // the server's error text on failure.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new AuthException("Invalid email or password");
        if (!resp.IsSuccessStatusCode)
            throw new AuthException($"Server error (HTTP {(int)resp.StatusCode})");
        // Approval is checked before 2FA, so a pending account never gets a 2FA challenge here.
        if (json?["requiresApproval"]?.GetValue<bool>() == true)
            throw new AuthException("Account pending admin approval");
        if (json?["requires2FA"]?.GetValue<bool>() == true)
            throw new Requires2FAException(json["sessionId"]?.GetValue<string>() ?? "");

        var accessToken = json?["accessToken"]?.GetValue<string>();
        if (string.IsNullOrEmpty(accessToken))
            throw new AuthException("Server did not return an access token");
        return new LoginResult { AccessToken = accessToken };
    }

    /// <summary>
    /// Exchanges a Google authorization code and its PKCE verifier for an ID token through the server.
    /// </summary>
    public static async Task<string> GoogleExchangeAsync(
        string code, string verifier, string redirectUri,
        string server, bool tls, string authProxyPort, bool tlsSkipVerify)
    {
        // Sent through the auth proxy, which performs the exchange; the PKCE verifier travels with
        // the code.
        var url = BuildUrl(server, tls, authProxyPort, "/auth/google/exchange");
        var body = new JsonObject
        {
            ["clientId"] = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com",
            ["code"] = code,
            ["codeVerifier"] = verifier,
            ["redirectUri"] = redirectUri,
        };

        using var client = HttpClientFor(tlsSkipVerify);
        HttpResponseMessage resp;
        // Failures here throw GoogleAuthService.GoogleAuthException, not AuthException.
        try { resp = await client.PostAsJsonAsync(url, body); }
        catch (Exception e) { throw new GoogleAuthService.GoogleAuthException("Token exchange failed: " + e.Message); }

        // The raw body is kept trimmed so it can be quoted verbatim in the failure message.
        var respBody = (await resp.Content.ReadAsStringAsync()).Trim();
        // 501 is the status this code reads as Google sign-in not being configured on the server.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotImplemented)
            throw new GoogleAuthService.GoogleAuthException("Google sign-in is not set up on this server yet — use email and password");
        if (!resp.IsSuccessStatusCode)
            throw new GoogleAuthService.GoogleAuthException("Token exchange failed: " + respBody);

        string? idToken = null;
        // Parse errors are swallowed, so malformed JSON and a missing idToken lead to the same
        // error.
        try { idToken = JsonNode.Parse(respBody)?["idToken"]?.GetValue<string>(); } catch { }
        if (string.IsNullOrEmpty(idToken))
            throw new GoogleAuthService.GoogleAuthException("Google did not return an ID token");
        return idToken;
    }

    /// <summary>Log in or sign up using a Google ID token (server verifies it).</summary>
    public static async Task<LoginResult> GoogleAsync(
        string idToken,
        string server,
        bool tls,
        string authProxyPort,
        bool tlsSkipVerify,
        RealityParams? reality,
        bool keyFirst = false)
    {
        if (reality != null)
        {
            // Email and password are sent empty; the ID token travels as googleCredential.
            var request = new JsonObject
            {
                ["email"] = "",
                ["password"] = "",
                ["googleCredential"] = idToken,
            };
            if (keyFirst) AddV2Reality(request);
            var obj = await RealityBootstrapAsync(server, reality, request);
            // This path has no 2FA or approval checks, unlike LoginAsync and RegisterAsync.
            if (obj["keyFirst"]?.GetValue<bool>() ?? false)
                return new LoginResult { AccessToken = "", KeyFirst = true, UserId = obj["userId"]?.GetValue<long>() ?? 0 };
            var token = obj["accessToken"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token)) throw new AuthException("Server did not return an access token");
            return new LoginResult { AccessToken = token };
        }

        if (keyFirst)
        {
            var v2url = BuildUrl(server, tls, authProxyPort, "/auth/v2/google");
            var v2body = V2Body();
            // The v2 body names the field idToken, the Reality request googleCredential and the
            // classic body credential.
            v2body["idToken"] = idToken;
            return await V2LoginAsync(v2url, v2body, tlsSkipVerify);
        }

        var url = BuildUrl(server, tls, authProxyPort, "/auth/google");
        var body = new JsonObject
        {
            ["credential"] = idToken,
            ["apiKey"] = "YOUR_API_KEY",
        };

        using var client = HttpClientFor(tlsSkipVerify);
        HttpResponseMessage resp;
        try { resp = await client.PostAsJsonAsync(url, body); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }

        var json = await ParseJsonSafe(resp);
        // No special 401 mapping here; the server's error text or the status code is reported.
        if (!resp.IsSuccessStatusCode)
            throw new AuthException(json?["error"]?.GetValue<string>() ?? $"Server error (HTTP {(int)resp.StatusCode})");

        var accessToken = json?["accessToken"]?.GetValue<string>();
        if (string.IsNullOrEmpty(accessToken))
            throw new AuthException("Server did not return an access token");

        return new LoginResult { AccessToken = accessToken };
    }

    /// <summary>
    /// On all three paths a pending approval comes back as a RegisterResult with a null token and
    /// the server's message, not as an exception.
    /// </summary>
    public static async Task<RegisterResult> RegisterAsync(
        string server, bool tls, string authProxyPort, bool tlsSkipVerify, RealityParams? reality,
        string email, string password, string? firstName = null, string? lastName = null,
        bool keyFirst = false)
    {
        if (reality != null)
        {
            var request = new JsonObject
            {
                ["email"] = email,
                ["password"] = password,
                ["register"] = true,
            };
            if (!string.IsNullOrEmpty(firstName)) request["firstName"] = firstName;
            if (!string.IsNullOrEmpty(lastName)) request["lastName"] = lastName;
            if (keyFirst) AddV2Reality(request);
            var obj = await RealityBootstrapAsync(server, reality, request);
            // Approval is checked before keyFirst, so a pending account is reported even when a
            // binding was requested.
            if (obj["requiresApproval"]?.GetValue<bool>() ?? false)
                return new RegisterResult { AccessToken = null, Message = obj["message"]?.GetValue<string>() };
            if (obj["keyFirst"]?.GetValue<bool>() ?? false)
                return new RegisterResult { AccessToken = "", KeyFirst = true };
            var token = obj["accessToken"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token)) throw new AuthException("Server did not return an access token");
            return new RegisterResult { AccessToken = token };
        }

        if (keyFirst)
        {
            var v2url = BuildUrl(server, tls, authProxyPort, "/auth/v2/register");
            // Names and credentials are added after signing, so they are not part of deviceSig.
            var v2body = V2Body();
            v2body["email"] = email;
            v2body["password"] = password;
            if (!string.IsNullOrEmpty(firstName)) v2body["firstName"] = firstName;
            if (!string.IsNullOrEmpty(lastName)) v2body["lastName"] = lastName;
            return await V2RegisterAsync(v2url, v2body, tlsSkipVerify);
        }

        var url = BuildUrl(server, tls, authProxyPort, "/auth/register");
        var body = new JsonObject
        {
            ["email"] = email,
            ["password"] = password,
            ["apiKey"] = "YOUR_API_KEY",
        };
        if (!string.IsNullOrEmpty(firstName)) body["firstName"] = firstName;
        if (!string.IsNullOrEmpty(lastName)) body["lastName"] = lastName;

        using var client = HttpClientFor(tlsSkipVerify);
        HttpResponseMessage resp;
        try { resp = await client.PostAsJsonAsync(url, body); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }

        var json = await ParseJsonSafe(resp);
        if (!resp.IsSuccessStatusCode)
            throw new AuthException(json?["error"]?.GetValue<string>()
                ?? $"Server error (HTTP {(int)resp.StatusCode})");

        // Approval is only examined on a success status; failures have already thrown above.
        if (json?["requiresApproval"]?.GetValue<bool>() == true)
            return new RegisterResult { AccessToken = null, Message = json["message"]?.GetValue<string>() };

        var accessToken = json?["accessToken"]?.GetValue<string>();
        if (string.IsNullOrEmpty(accessToken))
            throw new AuthException("Server did not return an access token");
        return new RegisterResult { AccessToken = accessToken };
    }

    /// <summary>Server TLS cert fingerprint (SHA-256 of certificate DER, lowercase hex).</summary>
    private const string AuthCertFingerprint =
        "4e8ebedad134b6a6b1fee290161207b3ecd5613190a097c8edb33f5ba2591dd5";

    /// <summary>
    /// Accepts a valid certificate chain or the pinned auth server certificate;
    /// anything else is accepted only when TLS verification is skipped.
    /// </summary>
    internal static HttpClient HttpClientFor(bool tlsSkipVerify)
    {
        // Each call builds its own handler, so the pin and the skip flag apply per client.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // Accept order: a clean chain always passes, a missing certificate passes only
                // when skipping, otherwise the certificate's SHA-256 must match the pinned value
                // or skipping must be on.
                if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                if (cert == null) return tlsSkipVerify;
                // Convert.ToHexString returns uppercase, so the hash is lowercased to compare with
                // the lowercase pinned constant.
                var hash = Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)).ToLowerInvariant();
                return hash == AuthCertFingerprint || tlsSkipVerify;
            },
        };
        // 20-second default; SendChatMessageAsync raises it for slow replies.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Three states: a non-empty token; an empty token with KeyFirst set; or a null token with
    /// Message for a pending approval.
    /// </summary>
    public sealed class RegisterResult
    {
        public string? AccessToken { get; init; }

        /// <summary>Carried when AccessToken is null (e.g. pending admin approval).</summary>
        public string? Message { get; init; }

        /// <summary>Set when the server bound this device's key instead of issuing an access token.</summary>
        public bool KeyFirst { get; init; }
    }

    /// <summary>One message of a support chat conversation.</summary>
    public sealed class ChatMessage
    {
        /// <summary>
        /// Serialized as "role" and "content" in the chat request.
        /// </summary>
        public required string Role { get; init; }
        public required string Content { get; init; }
    }

    /// <summary>Sends a conversation to the public Support Chat service.</summary>
    public static async Task<string> SendChatMessageAsync(
        string server, string authProxyPort, bool tlsSkipVerify,
        string? token, IReadOnlyList<ChatMessage> messages, JsonObject clientFacts)
    {
        // Falls back to port 8445 when none is configured; since a port is always passed, BuildUrl
        // always produces https here.
        var port = string.IsNullOrEmpty(authProxyPort) ? "8445" : authProxyPort;
        var url = BuildUrl(server, true, port, "/chat/v1/chat");

        var arr = new JsonArray();
        foreach (var m in messages)
            arr.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        var body = new JsonObject
        {
            ["service"] = "phantom", ["messages"] = arr, ["client"] = clientFacts,
        };

        using var client = HttpClientFor(tlsSkipVerify);
        // Raised to 100 seconds before the first send, which HttpClient requires for changing
        // Timeout.
        client.Timeout = TimeSpan.FromSeconds(100);
        // Serialized once to bytes so the signed payload and the sent body are identical.
        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        { Content = new ByteArrayContent(payload) };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Signing is optional here; without a signature the request is sent with only the Bearer
        // token, if any.
        var device = DeviceSigning.HeaderFor("POST", url, payload);
        if (device != null) req.Headers.TryAddWithoutValidation("Phantom-Device", device);

        HttpResponseMessage resp;
        try { resp = await client.SendAsync(req); }
        catch (Exception e) { throw new AuthException("Network error: " + e.Message); }

        // Parsed before the status checks, though only the reply field is ever read.
        var json = await ParseJsonSafe(resp);
        // Map the statuses a user can act on before falling to the generic line.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new AuthException("Please sign in again to use support chat.");
        // Each status a user can act on gets its own message; anything else falls to the generic
        // line with the code.
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new AuthException("Too many messages — please wait a bit before sending another.");
        if (resp.StatusCode == System.Net.HttpStatusCode.BadGateway
            || resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
            throw new AuthException("Support chat is temporarily unavailable — try again shortly.");
        if (!resp.IsSuccessStatusCode)
            throw new AuthException($"Couldn't reach support chat (HTTP {(int)resp.StatusCode}).");

        // A success without a reply is shown with the same message as an unavailable service.
        var reply = json?["reply"]?.GetValue<string>();
        if (string.IsNullOrEmpty(reply))
            throw new AuthException("Support chat is temporarily unavailable — try again shortly.");
        return reply;
    }

    private static Uri BuildUrl(string server, bool tls, string authProxyPort, string path)
    {
        var scheme = tls ? "https" : "http";
        // An auth proxy port replaces the server's port and always uses https.
        var hostPort = server;
        if (!string.IsNullOrEmpty(authProxyPort))
        {
            var host = server;
            var schemePos = host.IndexOf("://", StringComparison.Ordinal);
            // Any scheme the server string carried is dropped, so the forced https applies.
            if (schemePos >= 0) host = host[(schemePos + 3)..];
            // Only the last colon is treated as the port separator.
            var colon = host.LastIndexOf(':');
            if (colon >= 0) host = host[..colon];
            hostPort = $"{host}:{authProxyPort}";
            scheme = "https";
        }

        // Without a proxy port, a scheme already in the server string wins over the tls flag.
        var baseUri = hostPort.Contains("://") ? hostPort : $"{scheme}://{hostPort}";
        // A trailing slash is trimmed so the path's leading slash is not doubled.
        return new Uri($"{baseUri.TrimEnd('/')}{path}");
    }
}
