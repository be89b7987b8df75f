/*
 * Drives AuthService against the shared local auth server. It covers password sign-in followed by
 * a config fetch, a refused password, a two-factor challenge, key-first device binding,
 * registration with and without approval, Google sign-in through a browser helper on PATH, and
 * support chat. Each test creates its own account. Server settings and environment variables are
 * process-wide, so tests that change them put them back in finally blocks.
 */
using System.Text.Json.Nodes;

namespace PhantomTunnel.Tests;

[Collection("server")]
public class SignInTests(ServerFixture server)
{
    [Fact]
    public async Task Password_sign_in_fetches_the_config_with_the_token()
    {
        var email = await server.NewUser();
        var result = await server.SignIn(email);
        Assert.False(result.KeyFirst);
        var c = server.Config();
        // The access token from sign-in authorises the fetch. The test expects the one server, a
        // 64-character key, sharing enabled and a week price of 500 minor units.
        var config = await AuthService.FetchConfigAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, result.AccessToken);
        Assert.Equal(new[] { "127.0.0.1:8446" }, config.Servers);
        Assert.Equal(64, config.Key.Length);
        Assert.True(config.Share.CanShare);
        Assert.Equal(500, config.Share.Find("week").PriceMinor);
        // A token the server does not know raises UnauthorizedException, and IsUnauthorized
        // recognises that exception.
        var refused = await Assert.ThrowsAsync<AuthService.UnauthorizedException>(() =>
            AuthService.FetchConfigAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, "stale"));
        Assert.True(AuthService.IsUnauthorized(refused));
    }

    [Fact]
    public async Task A_wrong_password_is_refused()
    {
        var email = await server.NewUser();
        var c = server.Config();
        var e = await Assert.ThrowsAsync<AuthService.AuthException>(() =>
            AuthService.LoginAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, email, "wrong"));
        Assert.Equal("Invalid email or password", e.Message);
    }

    [Fact]
    public async Task Two_factor_asks_for_the_code_then_signs_in()
    {
        var email = await server.NewUser(totp: "424242");
        var c = server.Config();
        // Without a code, sign-in throws Requires2FAException carrying a session id. The second
        // call sends the code together with that id.
        var challenge = await Assert.ThrowsAsync<AuthService.Requires2FAException>(() => server.SignIn(email));
        var result = await AuthService.LoginAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null,
            email, ServerFixture.Password, "424242", challenge.SessionId);
        Assert.NotEmpty(result.AccessToken);
    }

    [Fact]
    public async Task Key_first_binds_this_device_and_its_signature_fetches_the_config_and_a_ticket()
    {
        var email = await server.NewUser();
        // Key-first sign-in returns an empty access token. The calls after it pass an empty token
        // or none at all and still succeed, so they rely on this device's key binding.
        var result = await server.SignIn(email, keyFirst: true);
        Assert.True(result.KeyFirst);
        Assert.Equal("", result.AccessToken);
        var c = server.Config();
        var config = await AuthService.FetchConfigAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, "");
        Assert.NotEmpty(config.Key);
        var ticket = await AuthService.ConsoleTicketAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify);
        Assert.NotEmpty(ticket);
    }

    [Fact]
    public async Task Create_account_is_pending_under_approval_and_gets_a_token_without()
    {
        var c = server.Config();
        Task<AuthService.RegisterResult> Register() => AuthService.RegisterAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(),
            c.TlsSkipVerify, null, $"n{Guid.NewGuid():N}@example.com", "pw", "Ann", "Lee");
        // Approval is a server-wide setting, so it is switched off again in finally. Otherwise
        // later registrations in the collection would stay pending.
        await server.Stub("/stub/settings", new JsonObject { ["requireApproval"] = true });
        try
        {
            var pending = await Register();
            Assert.Null(pending.AccessToken);
            Assert.Contains("approve", pending.Message);
        }
        finally { await server.Stub("/stub/settings", new JsonObject { ["requireApproval"] = false }); }
        // With approval off, registering returns a token straight away.
        var made = await Register();
        Assert.NotEmpty(made.AccessToken!);
        var email = $"n{Guid.NewGuid():N}@example.com";
        await AuthService.RegisterAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, email, "pw");
        // Registering the same email a second time is refused with "already exists".
        var taken = await Assert.ThrowsAsync<AuthService.AuthException>(() =>
            AuthService.RegisterAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, email, "pw"));
        Assert.Contains("already exists", taken.Message);
    }

    [Fact]
    public async Task Google_sign_in_runs_through_the_browser_and_the_exchange()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the Browser helper's folder first on PATH so GoogleAuthService launches it, and
        // points the authorize URL at the server's stub route. The ":" separator assumes a
        // Unix-style PATH.
        Environment.SetEnvironmentVariable("PATH", ServerFixture.Path("Browser") + ":" + path);
        Environment.SetEnvironmentVariable("PHANTOM_GOOGLE_AUTHORIZE", server.Http + "/stub/google/authorize");
        try
        {
            var c = server.Config();
            // GoogleAuthService hands the code, verifier and redirect URI to the exchange
            // delegate, and then returns the id token used below.
            var idToken = await GoogleAuthService.SignInAsync((code, verifier, redirect) =>
                AuthService.GoogleExchangeAsync(code, verifier, redirect, c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify));
            var result = await AuthService.GoogleAsync(idToken, c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null);
            Assert.NotEmpty(result.AccessToken);
            // A made-up id token is refused.
            await Assert.ThrowsAsync<AuthService.AuthException>(() =>
                AuthService.GoogleAsync("forged", c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Support_chat_answers_the_conversation_with_the_client_facts()
    {
        var c = server.Config();
        // No access token is sent. The reply is expected to echo the message and the "failed"
        // state taken from the client facts.
        var reply = await AuthService.SendChatMessageAsync(c.Server, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null,
            new[] { new AuthService.ChatMessage { Role = "user", Content = "It will not connect" } },
            ChatClientFacts.Payload(TunnelState.Failed));
        Assert.Contains("It will not connect", reply);
        Assert.Contains("failed", reply);
        // A token the server does not know turns into the sign-in-again message.
        var e = await Assert.ThrowsAsync<AuthService.AuthException>(() => AuthService.SendChatMessageAsync(c.Server,
            c.EffectiveAuthProxyPort(), c.TlsSkipVerify, "stale", new[] { new AuthService.ChatMessage { Role = "user", Content = "hi" } },
            ChatClientFacts.Payload(TunnelState.Connected)));
        Assert.Equal("Please sign in again to use support chat.", e.Message);
    }
}
