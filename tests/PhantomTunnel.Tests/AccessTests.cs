/*
 * Tests the account-facing and admin-facing access APIs against the shared test server: joining by
 * invite, server discovery, device keys, invites, wallet spending, self-revocation, payments and
 * networks. Each test makes a fresh user through the fixture, signs in, and uses the token with
 * the auth URL built from the fixture's config, so tests do not share account state. Wallet money
 * is added through the server's stub wallet endpoint in minor units. The expected error messages
 * are the exact texts the services surface from server answers.
 */
using System.Text.Json.Nodes;

namespace PhantomTunnel.Tests;

/// <summary>
/// Being in the "server" collection makes xUnit share one ServerFixture with the other classes in
/// that collection and run them one after another rather than in parallel.
/// </summary>
[Collection("server")]
public class AccessTests(ServerFixture server)
{
    /// <summary>
    /// Makes a new user, which is an editor when asked, and signs it in. Returns the email for
    /// later top-ups, the access token, and the auth base URL that the AccessApiService calls
    /// expect.
    /// </summary>
    async Task<(string Email, string Token, string BaseUrl)> Account(bool editor = false)
    {
        var email = await server.NewUser(editor: editor);
        var token = (await server.SignIn(email)).AccessToken;
        return (email, token, server.Config(token).EffectiveAuthURL());
    }

    /// <summary>
    /// Credits the user's wallet by posting to the fixture's stub wallet route; amounts are in
    /// minor units, so the wallet tests use 100 for a day and 500 for a week.
    /// </summary>
    Task TopUp(string email, long minor) => server.Stub("/stub/wallet", new JsonObject { ["email"] = email, ["amountMinor"] = minor });

    [Fact]
    public async Task Joining_by_invite_gives_the_connection_and_uses_the_invite_up()
    {
        // Admin invite named "guest", valid for 48 hours.
        var invite = await AdminApiService.CreateInviteAsync(server.Http, server.AdminSecret, "guest", 48);
        var key = DeviceKey.LoadOrCreate("");
        // An empty hex string makes DeviceKey.LoadOrCreate generate a fresh key, so this join
        // registers a new public key.
        var joined = await JoinService.JoinAsync(server.Http, invite.Token, key.PublicKeyHex, DeviceId.LoadOrCreate());
        Assert.Equal(("guest", "ws", "/vpn"), (joined.Name, joined.Transport, joined.WsPath));
        Assert.Equal(new[] { "127.0.0.1:8446" }, joined.Servers);
        Assert.NotEmpty(joined.Key);
        // An invite is single-use: the second join with the same token must fail, even with the
        // same key and device id.
        var again = await Assert.ThrowsAsync<JoinService.JoinException>(() =>
            JoinService.JoinAsync(server.Http, invite.Token, key.PublicKeyHex, DeviceId.LoadOrCreate()));
        Assert.Equal("Invite is invalid, expired, or already used", again.Message);
        // A success status with a body that is not JSON is a failed join too.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The fake server answers one request with status 200 and an HTML body, so the join
        // reaches a success status but cannot parse the answer.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync("<html>busy</html>"u8.ToArray());
            ctx.Response.Close();
        });
        var bad = await Assert.ThrowsAsync<JoinService.JoinException>(() =>
            JoinService.JoinAsync($"http://127.0.0.1:{port}", invite.Token, key.PublicKeyHex, "d"));
        Assert.Equal("Join failed (HTTP 200)", bad.Message);
    }

    [Fact]
    public async Task Discovery_finds_the_first_server_for_the_transport()
    {
        // Asks the servers endpoint for the first address serving the "reality" transport. A path
        // that does not exist must give null rather than throw.
        Assert.Equal("127.0.0.1:8446", await DiscoveryService.FetchFirstServerAsync(server.Http + "/v1/servers", "reality"));
        Assert.Null(await DiscoveryService.FetchFirstServerAsync(server.Http + "/nothing-here", "ws"));
    }

    [Fact]
    public async Task Manage_access_lists_revokes_keys_and_cancels_invites()
    {
        // A fresh account starts with an empty wallet, so it needs the top-up below before it can
        // create invites.
        var (email, token, baseUrl) = await Account();
        await TopUp(email, 1000);
        var shared = await AccessApiService.CreateInviteAsync(baseUrl, token, "phone", "day");
        var pending = await AccessApiService.CreateInviteAsync(baseUrl, token, "tablet", "week");
        var guest = DeviceKey.LoadOrCreate("");
        // Using the "phone" invite makes the guest's key one of this account's devices, and the
        // invite is spent.
        await JoinService.JoinAsync(server.Http, shared.Token, guest.PublicKeyHex, "guest-device");
        var keys = await AccessApiService.ListDevicesAsync(baseUrl, token);
        Assert.Equal(guest.PublicKeyHex, Assert.Single(keys).PubKey);
        await AccessApiService.RevokeDeviceAsync(baseUrl, token, guest.PublicKeyHex);
        Assert.Empty(await AccessApiService.ListDevicesAsync(baseUrl, token));
        // Only the unused "tablet" invite is still listed; the spent one is gone.
        Assert.Equal(pending.Token, Assert.Single(await AccessApiService.ListInvitesAsync(baseUrl, token)).Token);
        await AccessApiService.CancelInviteAsync(baseUrl, token, pending.Token);
        Assert.Empty(await AccessApiService.ListInvitesAsync(baseUrl, token));
        // Cancelling an invite twice reaches the same "Already gone" error as the admin API,
        // surfaced as AdminException.
        var gone = await Assert.ThrowsAsync<AdminApiService.AdminException>(() => AccessApiService.CancelInviteAsync(baseUrl, token, pending.Token));
        Assert.Equal("Already gone", gone.Message);
        // The cancelled week came back to the wallet: 1000 - 100 - 500 + 500.
        var c = server.Config(token);
        // Reads the account config, which carries the sharing wallet balance, straight from the
        // server with no Reality parameters.
        var config = await AuthService.FetchConfigAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null, token);
        Assert.Equal(900, config.Share.BalanceMinor);
    }

    [Fact]
    public async Task This_devices_identities_show_and_its_self_revocation_is_delivered()
    {
        var email = await server.NewUser();
        // A keyFirst sign-in ties this machine's identity key to the account, so the later device
        // list holds exactly that identity.
        await server.SignIn(email, keyFirst: true);
        var token = (await server.SignIn(email)).AccessToken;
        var config = server.Config(token);
        var mine = Assert.Single(await AccessApiService.ListMyDevicesAsync(config.EffectiveAuthURL(), token));
        // The listed address must match the address LogState derives from the local identity key's
        // private hex.
        Assert.Equal(LogState.DeviceAddressFromIdentityKey(DeviceSigning.IdentityKey().ExportPrivateHex()), mine.Address);
        Assert.False(mine.Revoked);

        // Adding twice leaves one pending entry, so repeated requests do not queue duplicate
        // revocations.
        SelfRevokeQueue.Add();
        SelfRevokeQueue.Add();
        Assert.Single(SelfRevokeQueue.Pending());
        // Delivery runs in the background; the loop below polls every 100 ms for up to about 10
        // seconds until the queue empties.
        SelfRevokeQueue.Deliver(config);
        for (var i = 0; i < 100 && SelfRevokeQueue.Pending().Count > 0; i++) await Task.Delay(100);
        Assert.Empty(SelfRevokeQueue.Pending());
        Assert.True(Assert.Single(await AccessApiService.ListMyDevicesAsync(config.EffectiveAuthURL(), token)).Revoked);
    }

    [Fact]
    public async Task Invites_are_refused_unpaid_and_made_after_a_top_up()
    {
        var (email, token, baseUrl) = await Account();
        // With no wallet money the default source refuses; the message is checked by prefix only.
        var unpaid = await Assert.ThrowsAsync<AdminApiService.AdminException>(() => AccessApiService.CreateInviteAsync(baseUrl, token, "a", "week"));
        Assert.StartsWith("Not enough wallet balance", unpaid.Message);
        // Paying from "entitlement" draws on the account's own VPN time, which a new account does
        // not have.
        var noTime = await Assert.ThrowsAsync<AdminApiService.AdminException>(() =>
            AccessApiService.CreateInviteAsync(baseUrl, token, "a", "day", "entitlement"));
        Assert.Equal("Not enough remaining VPN time for this pack.", noTime.Message);
        await TopUp(email, 500);
        var invite = await AccessApiService.CreateInviteAsync(baseUrl, token, "a", "week");
        // A week pack grants 168 hours (7 × 24).
        Assert.Equal(("week", 168.0), (invite.Sku, invite.GrantHours));
        // The 500 top-up was all spent on the week invite, so even a day invite is refused now.
        await Assert.ThrowsAsync<AdminApiService.AdminException>(() => AccessApiService.CreateInviteAsync(baseUrl, token, "b", "day"));
    }

    [Fact]
    public async Task Own_access_is_extended_from_the_wallet()
    {
        var (email, token, baseUrl) = await Account();
        // Extending with an empty wallet must fail before the top-up.
        await Assert.ThrowsAsync<AdminApiService.AdminException>(() => AccessApiService.ExtendSelfAsync(baseUrl, token, "day"));
        await TopUp(email, 1500);
        var bought = await AccessApiService.ExtendSelfAsync(baseUrl, token, "month");
        Assert.Equal(("month", 30, 1500L, "EUR"), (bought.Sku, bought.Days, bought.PriceMinor, bought.Currency));
        // ValidUntil is parsed from text and must fall within about 2.4 hours on either side of 30
        // days from now.
        Assert.InRange(DateTimeOffset.Parse(bought.ValidUntil), DateTimeOffset.UtcNow.AddDays(29.9), DateTimeOffset.UtcNow.AddDays(30.1));
        // Once the account has bought time, an invite can be paid from that time instead of the
        // wallet.
        var share = await AccessApiService.CreateInviteAsync(baseUrl, token, "from time", "week", "entitlement");
        Assert.Equal("week", share.Sku);
    }

    [Fact]
    public async Task Payment_methods_come_for_the_region_and_a_checkout_stays_pending()
    {
        var (_, token, baseUrl) = await Account();
        var catalog = await AccessApiService.ListPayMethodsAsync(baseUrl, token);
        // The catalog lists card first and bank second; the bank entry's code is "BANK_" followed
        // by the country AccessApiService.PayCountry reports.
        Assert.Equal(new[] { "card", "bank" }, catalog.Methods.Select(m => m.Kind));
        Assert.Equal("BANK_" + AccessApiService.PayCountry(), catalog.Methods[1].BankCode);
        var started = await AccessApiService.CreateCheckoutAsync(baseUrl, token, "week");
        var polled = await AccessApiService.GetCheckoutAsync(baseUrl, token, started.MerchantRef);
        // A freshly started checkout that nobody paid must poll as pending, neither paid nor
        // applied.
        Assert.Equal(("pending", false, false), (polled.Status, polled.Paid, polled.Applied));
        // A wallet top-up checkout with a zero amount is refused.
        await Assert.ThrowsAsync<AdminApiService.AdminException>(() =>
            AccessApiService.CreateCheckoutAsync(baseUrl, token, "wallet", "", 0, "card", ""));

        // The key identifies one checkout choice; PayPending only matches when the same key is
        // stored.
        var key = AccessApiService.CheckoutKey(true, "week", 0, "card", "");
        AccessApiService.PayPending.Set(started.MerchantRef, started.CheckoutUrl, key);
        Assert.True(AccessApiService.PayPending.Matches(key));
        // The pending checkout is persisted to pay-pending.json in the data directory, so the
        // merchant reference is in that file.
        Assert.Contains(started.MerchantRef, File.ReadAllText(Path.Combine(ConfigStore.DataDir, "pay-pending.json")));
        AccessApiService.PayPending.Clear();
        Assert.False(AccessApiService.PayPending.Matches(key));
    }

    [Fact]
    public async Task Networks_made_on_the_account_read_through_MyNetworks()
    {
        var (_, token, baseUrl) = await Account();
        await AccessApiService.NetworksAsync(baseUrl, token, "create", new JsonObject { ["name"] = "family", ["kind"] = "internet" });
        // ParseList turns the raw "list" answer into network records; the account holds exactly
        // the one just made.
        var made = Assert.Single(MyNetworks.ParseList(await AccessApiService.NetworksAsync(baseUrl, token, "list")));
        Assert.Equal(("family", "internet"), (made.Name, made.Kind));
        await AccessApiService.NetworksAsync(baseUrl, token, "rename", new JsonObject { ["id"] = made.Id, ["name"] = "home" });
        Assert.Equal("home", MyNetworks.ParseList(await AccessApiService.NetworksAsync(baseUrl, token, "list"))[0].Name);
        await AccessApiService.NetworksAsync(baseUrl, token, "delete", new JsonObject { ["id"] = made.Id });
        // Deleting an already deleted network fails, and MyNetworks.Describe turns that error into
        // the text shown to the user.
        var gone = await Assert.ThrowsAsync<AdminApiService.AdminException>(() =>
            AccessApiService.NetworksAsync(baseUrl, token, "delete", new JsonObject { ["id"] = made.Id }));
        Assert.Equal("That network is no longer there.", MyNetworks.Describe(gone));
    }

    [Fact]
    public async Task Admin_api_makes_lists_and_removes_invites_and_keys()
    {
        // A wrong admin secret is refused with its own message before anything else is checked.
        var wrong = await Assert.ThrowsAsync<AdminApiService.AdminException>(() => AdminApiService.ListInvitesAsync(server.Http, "nope"));
        Assert.Equal("Wrong admin secret", wrong.Message);
        // Admin invite valid for 24 hours.
        var invite = await AdminApiService.CreateInviteAsync(server.Http, server.AdminSecret, "laptop", 24);
        Assert.Contains(await AdminApiService.ListInvitesAsync(server.Http, server.AdminSecret), i => i.Token == invite.Token);
        var key = DeviceKey.LoadOrCreate("");
        // Joining with the admin invite adds the key to the server's authorized keys, which the
        // next lines list and then revoke.
        await JoinService.JoinAsync(server.Http, invite.Token, key.PublicKeyHex, "d");
        Assert.Contains(await AdminApiService.ListAuthorizedKeysAsync(server.Http, server.AdminSecret), k => k.PubKey == key.PublicKeyHex);
        await AdminApiService.RevokeKeyAsync(server.Http, server.AdminSecret, key.PublicKeyHex);
        Assert.DoesNotContain(await AdminApiService.ListAuthorizedKeysAsync(server.Http, server.AdminSecret), k => k.PubKey == key.PublicKeyHex);
        // Invite of one hour, cancelled right away; the second cancel must answer "Already gone".
        var other = await AdminApiService.CreateInviteAsync(server.Http, server.AdminSecret, "spare", 1);
        await AdminApiService.CancelInviteAsync(server.Http, server.AdminSecret, other.Token);
        Assert.Equal("Already gone", (await Assert.ThrowsAsync<AdminApiService.AdminException>(() =>
            AdminApiService.CancelInviteAsync(server.Http, server.AdminSecret, other.Token))).Message);
    }
}
