// Stand-in for the server's auth proxy, not the real server: a plain ASP.NET Core app with
// in-memory state that answers the routes the client calls (sign-in, config, console ticket,
// chat, join, discovery, access, admin, the tunnel check the pt-client stand-in asks on connect,
// and /bootstrap, where it relays Reality requests). It listens where --urls says, over HTTP and over HTTPS with a localhost
// certificate it makes at start and writes to CertFile. Billing answers unpaid: a wallet starts at
// 0 and a checkout stays pending; only the /stub/ routes, called with the admin secret, change that.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using AuthServer;
using static AuthServer.Http;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration;
var certificate = MakeCertificate(settings["CertFile"] ?? "auth-server.cer");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();

var state = new State(settings.GetValue<bool>("RequireApproval"), settings["Country"] ?? "RU");
var adminSecret = settings["AdminSecret"] ?? "";
var tunnelPort = settings.GetValue("TunnelPort", 8446);
var clientVersion = settings["ClientVersion"] ?? "";
var googleEmail = settings["GoogleEmail"] ?? "google.user@example.com";

// Every body is read once, so the device signature can cover its exact bytes.
app.Use(async (ctx, next) =>
{
    using var buffer = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(buffer);
    ctx.Items["raw"] = buffer.ToArray();
    await next();
});

JsonObject Body(HttpContext ctx)
{
    try { return JsonNode.Parse((byte[])ctx.Items["raw"]!) as JsonObject ?? new JsonObject(); }
    catch (Exception) { return new JsonObject(); }
}

string Bearer(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
}

string? DevicePub(HttpContext ctx) => State.VerifyDeviceHeader(ctx.Request.Headers["Phantom-Device"],
    ctx.Request.Method, ctx.Features.Get<IHttpRequestFeature>()!.RawTarget, (byte[])ctx.Items["raw"]!);

// The account behind a request: its bearer token (an unknown one is refused), else its bound,
// unrevoked device.
User? Caller(HttpContext ctx)
{
    if (Bearer(ctx).Length > 0) return state.Tokens.TryGetValue(Bearer(ctx), out var id) ? state.UserById(id) : null;
    if (DevicePub(ctx) is { } pub && state.Devices.TryGetValue(pub, out var d) && !d.Revoked)
    {
        d.LastSeen = DateTimeOffset.UtcNow;
        return state.UserById(d.UserId);
    }
    return null;
}

bool IsAdmin(HttpContext ctx) => adminSecret.Length > 0 && Bearer(ctx) == adminSecret;

JsonArray Servers(HttpContext ctx) => new($"{ctx.Request.Host.Host}:{tunnelPort}");

JsonObject Share(User u)
{
    var skus = new JsonArray();
    foreach (var (id, days, price) in State.Skus)
        skus.Add(new JsonObject { ["id"] = id, ["days"] = days, ["price_minor"] = price });
    return new JsonObject
    {
        ["can_share"] = true, ["currency"] = "EUR", ["balance_minor"] = u.WalletMinor, ["wallet_ready"] = true,
        ["skus"] = skus, ["valid_until"] = u.ValidUntil.ToString("o"),
    };
}

JsonArray NetworkOptions(User u) =>
    new(state.Networks.Where(n => n.OwnerId == u.Id)
        .Select(n => (JsonNode)new JsonObject { ["id"] = n.Id, ["name"] = n.Name, ["kind"] = n.Kind }).ToArray());

// The config answer: snake_case over HTTP, camelCase on the Reality path.
JsonObject Config(HttpContext ctx, User u, bool reality)
{
    string K(string snake, string camel) => reality ? camel : snake;
    return new JsonObject
    {
        ["servers"] = Servers(ctx), ["key"] = u.Key, ["transport"] = reality ? "reality" : "ws", ["obfs"] = "none",
        ["tls"] = true, [K("ws_path", "wsPath")] = "/vpn",
        [K("discovery_url", "discoveryURL")] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/v1/servers",
        [K("report_url", "reportURL")] = "", [K("is_admin", "isAdmin")] = false,
        ["networks"] = NetworkOptions(u), [K("fleet_console_url", "fleetConsoleURL")] = "",
        ["share"] = Share(u), [K("client_version", "clientVersion")] = clientVersion,
    };
}

// Email and password, with the second factor for an account that has one.
(int Status, JsonObject? Answer, User? User) PasswordLogin(JsonObject b)
{
    var u = state.FindUser(S(b, "email"));
    if (u == null || u.Password != S(b, "password")) return (401, new JsonObject { ["error"] = "invalid email or password" }, null);
    if (u.Pending) return (200, new JsonObject { ["requiresApproval"] = true, ["message"] = "Account pending admin approval" }, null);
    if (u.Totp.Length > 0)
    {
        var session = S(b, "sessionId");
        if (S(b, "totpCode").Length == 0 || !state.TwoFactorSessions.TryGetValue(session, out var uid) || uid != u.Id)
        {
            var sid = State.NewId(12);
            state.TwoFactorSessions[sid] = u.Id;
            return (200, new JsonObject { ["requires2FA"] = true, ["sessionId"] = sid }, null);
        }
        if (S(b, "totpCode") != u.Totp) return (401, new JsonObject { ["error"] = "invalid two-factor code" }, null);
        state.TwoFactorSessions.Remove(session);
    }
    return (200, null, u);
}

(int Status, JsonObject? Answer, User? User) Register(JsonObject b)
{
    var email = S(b, "email");
    if (email.Length == 0 || S(b, "password").Length == 0) return (400, new JsonObject { ["error"] = "email and password are required" }, null);
    if (state.FindUser(email) != null) return (409, new JsonObject { ["error"] = "An account with this email already exists" }, null);
    var u = state.AddUser(email, S(b, "password"));
    u.Pending = state.RequireApproval;
    if (u.Pending)
        return (200, new JsonObject { ["requiresApproval"] = true, ["message"] = "Account created — an administrator will approve it." }, null);
    return (200, null, u);
}

User? GoogleUser(string idToken)
{
    if (!state.IdTokens.TryGetValue(idToken, out var email)) return null;
    return state.FindUser(email) ?? state.AddUser(email, State.NewId(16));
}

// Signed-in outcome: a token, or (key-first) this device's key bound to the account.
IResult SignedIn(User u, string? boundPub) =>
    boundPub == null
        ? Ok(new JsonObject { ["accessToken"] = state.IssueToken(u) })
        : Ok(new JsonObject { ["keyFirst"] = true, ["userId"] = u.Id });

IResult Outcome((int Status, JsonObject? Answer, User? User) r, string? boundPub)
{
    if (r.User == null) return Results.Json(r.Answer, statusCode: r.Status);
    if (boundPub != null) state.Bind(boundPub, r.User);
    return SignedIn(r.User, boundPub);
}

// The device key of a v2 body, when its enrolment signature holds.
string? V2Pub(JsonObject b) =>
    State.EnrolmentValid(S(b, "devicePub"), L(b, "ts"), S(b, "deviceSig")) ? S(b, "devicePub") : null;

app.MapPost("/auth/login", (HttpContext ctx) => { lock (state.Gate) return Outcome(PasswordLogin(Body(ctx)), null); });
app.MapPost("/auth/register", (HttpContext ctx) => { lock (state.Gate) return Outcome(Register(Body(ctx)), null); });
app.MapPost("/auth/google", (HttpContext ctx) =>
{
    lock (state.Gate)
        return GoogleUser(S(Body(ctx), "credential")) is { } u ? SignedIn(u, null) : Error(401, "Google credential rejected");
});
foreach (var (path, kind) in new[] { ("/auth/v2/login", "login"), ("/auth/v2/register", "register"), ("/auth/v2/google", "google") })
    app.MapPost(path, (HttpContext ctx) =>
    {
        var b = Body(ctx);
        lock (state.Gate)
        {
            if (V2Pub(b) is not { } pub) return Error(400, "device signature rejected");
            if (kind == "google")
                return GoogleUser(S(b, "idToken")) is { } g ? Outcome((200, null, g), pub) : Error(401, "Google credential rejected");
            return Outcome(kind == "login" ? PasswordLogin(b) : Register(b), pub);
        }
    });

// Google's consent page, stood in for: the browser stand-in opens it, and it redirects to the
// app's loopback listener with a code bound to the PKCE challenge.
app.MapGet("/stub/google/authorize", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    var redirect = q["redirect_uri"].ToString();
    if (q["code_challenge_method"] != "S256" || !redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
        return Error(400, "invalid_request");
    // Unlike Google's authorization endpoint, which signs the user in and asks for consent, this
    // issues a code at once for any client_id, without checking response_type or scope.
    var code = State.NewId(12);
    lock (state.Gate) state.GoogleCodes[code] = (q["code_challenge"].ToString(), redirect, q["client_id"].ToString());
    return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
});
app.MapPost("/auth/google/exchange", (HttpContext ctx) =>
{
    var b = Body(ctx);
    lock (state.Gate)
    {
        if (!state.GoogleCodes.Remove(S(b, "code"), out var grant)) return Error(400, "invalid_grant");
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(S(b, "codeVerifier"))))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (challenge != grant.Challenge || S(b, "redirectUri") != grant.RedirectUri || S(b, "clientId") != grant.ClientId)
            return Error(400, "invalid_grant");
        // Google's token endpoint answers with a signed JWT as id_token; here the token is a
        // random id that only this server's IdTokens table knows, and it always maps to the
        // configured GoogleEmail.
        var idToken = State.NewId(24);
        state.IdTokens[idToken] = googleEmail;
        return Ok(new JsonObject { ["idToken"] = idToken });
    }
});

app.MapGet("/config", (HttpContext ctx) =>
{
    lock (state.Gate) return Caller(ctx) is { } u ? Ok(Config(ctx, u, false)) : Error(401, "invalid or expired token");
});

app.MapPost("/v1/console/device-ticket", (HttpContext ctx) =>
{
    lock (state.Gate)
        return DevicePub(ctx) is { } pub && state.Devices.TryGetValue(pub, out var d) && !d.Revoked
            ? Ok(new JsonObject { ["ticket"] = State.NewId(16) })
            : Error(401, "device not enrolled");
});

app.MapPost("/chat/v1/chat", (HttpContext ctx) =>
{
    var b = Body(ctx);
    lock (state.Gate)
        if (Bearer(ctx).Length > 0 && Caller(ctx) == null) return Error(401, "invalid or expired token");
    if (S(b, "service") != "phantom" || b["messages"] is not JsonArray messages) return Error(400, "bad request");
    var last = messages.OfType<JsonObject>().LastOrDefault(m => S(m, "role") == "user");
    if (last == null) return Error(400, "no question");
    var client = b["client"] as JsonObject ?? new JsonObject();
    var reply = $"You asked: “{S(last, "content")}”. This {S(client, "platform")} client {S(client, "version")} is {S(client, "state")}.";
    if (S(client, "state") != "connected") reply += " Connect from the tray menu, then try again.";
    return Ok(new JsonObject { ["reply"] = reply });
});

app.MapPost("/join", (HttpContext ctx) =>
{
    var b = Body(ctx);
    lock (state.Gate)
    {
        var pub = S(b, "pubKey");
        if (!state.Invites.Remove(S(b, "token"), out var invite) || pub.Length != 64)
            return Error(403, "invite is invalid, expired, or already used");
        var expires = invite.GrantHours > 0 ? DateTimeOffset.UtcNow.AddHours(invite.GrantHours).ToString("o") : "never";
        state.AuthorizedKeys[pub] = new AuthorizedKey
            { Pub = pub, Name = S(b, "name").Length > 0 ? S(b, "name") : invite.Name, ExpiresAt = expires, OwnerId = invite.OwnerId };
        var owner = state.UserById(invite.OwnerId);
        var network = state.Networks.FirstOrDefault(n => n.Id == invite.NetworkId);
        return Ok(new JsonObject
        {
            ["key"] = owner?.Key ?? state.ServerKey, ["servers"] = Servers(ctx), ["transport"] = "ws", ["wsPath"] = "/vpn",
            ["tls"] = true, ["name"] = invite.Name, ["expiresAt"] = expires, ["networkId"] = invite.NetworkId,
            ["coordURL"] = "", ["kind"] = network?.Kind ?? "",
        });
    }
});

// A front page, so a reach check has a page to open here.
app.MapGet("/", () => Results.Text("Phantom Tunnel auth proxy stand-in"));

app.MapGet("/v1/servers", (HttpContext ctx) => Ok(new JsonObject
{
    ["servers"] = new JsonArray(
        new JsonObject { ["address"] = $"{ctx.Request.Host.Host}:{tunnelPort}", ["transport"] = "ws" },
        new JsonObject { ["address"] = $"{ctx.Request.Host.Host}:{tunnelPort}", ["transport"] = "reality" }),
}));

AccessRoutes.Map(app, state, Body, Caller);
AdminRoutes.Map(app, state, Body, IsAdmin);

// The server's tunnel check, which the pt-client stand-in asks on connect: the token's account,
// else the signing key as a guest key or as a bound device. Refusals are in the core's own words.
app.MapPost("/v1/tunnel/check", (HttpContext ctx) =>
{
    var b = Body(ctx);
    lock (state.Gate)
    {
        var pub = DevicePub(ctx);
        if (B(b, "guestKey"))
            return pub != null && state.AuthorizedKeys.TryGetValue(pub, out var k)
                && (k.ExpiresAt == "never" || DateTimeOffset.Parse(k.ExpiresAt) > DateTimeOffset.UtcNow)
                ? Ok(new JsonObject()) : Error(403, "access revoked");
        User? u = null;
        if (S(b, "token").Length > 0)
            u = state.Tokens.TryGetValue(S(b, "token"), out var id) ? state.UserById(id) : null;
        else if (pub != null && state.Devices.TryGetValue(pub, out var d))
        {
            if (d.Revoked) return Error(403, "device revoked");
            u = state.UserById(d.UserId);
        }
        if (u == null) return Error(401, "invalid or expired token");
        return u.ValidUntil > DateTimeOffset.UtcNow ? Ok(new JsonObject()) : Error(403, "vpn entitlement expired");
    }
});

// The Reality path: what pt-client relays, in the names AuthService reads there.
app.MapPost("/bootstrap", (HttpContext ctx) =>
{
    var b = Body(ctx);
    lock (state.Gate)
    {
        string? pub = null;
        if (B(b, "v2") && (pub = State.PublicOf(S(b, "deviceKey"))) == null) return Error(400, "bad device key");
        if (S(b, "googleCredential").Length > 0)
            return GoogleUser(S(b, "googleCredential")) is { } g ? Outcome((200, null, g), pub) : Error(401, "Google credential rejected");
        if (B(b, "register")) return Outcome(Register(b), pub);
        if (S(b, "email").Length > 0) return Outcome(PasswordLogin(b), pub);
        if (state.Tokens.TryGetValue(S(b, "token"), out var id) && state.UserById(id) is { } t) return Ok(Config(ctx, t, true));
        if (pub != null && state.Devices.TryGetValue(pub, out var d) && !d.Revoked && state.UserById(d.UserId) is { } k)
            return Ok(Config(ctx, k, true));
        return Error(401, "invalid or expired token");
    }
});

app.Run();

static X509Certificate2 MakeCertificate(string file)
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(System.Net.IPAddress.Loopback);
    names.AddIpAddress(System.Net.IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    File.WriteAllBytes(file, made.Export(X509ContentType.Cert));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
}
