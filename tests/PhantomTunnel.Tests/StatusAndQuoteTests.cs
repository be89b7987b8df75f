/*
 * Pure checks that need no server. They cover the session health line, share quote parsing and
 * labels, update version tracking, checkout keys and pay countries, my-networks parsing, and
 * bypass reach verdicts and domain coverage. UpdateChecker keeps static state, so its values carry
 * over to other tests in the same process.
 */
using System.Text.Json.Nodes;

namespace PhantomTunnel.Tests;

public class StatusAndQuoteTests
{
    /// <summary>
    /// An identity translator keeps the expected strings in English.
    /// </summary>
    static string T(string s) => s;

    [Fact]
    public void Health_line_joins_uptime_ping_and_reconnects_while_connected()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var status = new SessionStatus
        {
            State = "connected",
            ConnectedAt = "2026-01-01T10:55:00Z",
            Reconnects = 3,
            Probes = new() { new() { Ok = false, RttMs = 5 }, new() { Ok = true, RttMs = 41.6 }, new() { Ok = true, RttMs = 1 } },
        };
        // 10:55 to 12:00 gives "Up 1h 5m". 41.6 ms rounds to "Ping 42 ms", and the failed 5 ms
        // probe is not used.
        Assert.Equal("Up 1h 5m  ·  Ping 42 ms  ·  3 reconnects", SessionHealthLine.Text(status, now, T));
        // Any state other than connected yields null, even when there are reconnects.
        Assert.Null(SessionHealthLine.Text(new SessionStatus { State = "connecting", Reconnects = 1 }, now, T));
        // 13:00+01:00 is 12:00 UTC, which is an hour after the given now of 11:00 UTC. A start in
        // the future gives null.
        Assert.Null(SessionHealthLine.Uptime("2026-01-01T13:00:00+01:00", now.AddHours(-1), T));
        // A timestamp with no offset 59 seconds before now reads as "59s".
        Assert.Equal("59s", SessionHealthLine.Uptime("2026-01-01T11:59:01", now, T));
    }

    [Fact]
    public void Quote_parses_the_share_block_and_picks_its_label()
    {
        // The test expects these results: a blank currency becomes EUR, 250.9 truncates to 250,
        // the id " Week " becomes "week", 7.9 days truncates to 7, and the SKU with an empty id is
        // dropped.
        var q = AccessApiService.Quote.Parse(JsonNode.Parse(
            "{\"share\":{\"can_share\":true,\"currency\":\" \",\"balance_minor\":250.9," +
            "\"skus\":[{\"id\":\" Week \",\"days\":7.9,\"price_minor\":500},{\"id\":\"\"}]}}"));
        Assert.Equal("EUR", q.Currency);
        Assert.Equal(250, q.BalanceMinor);
        var week = Assert.Single(q.Catalog);
        Assert.Equal(("week", 7, "7 days"), (week.Id, week.Days, week.Title));
        // An unknown id falls back to the only catalog entry.
        Assert.Same(week, q.Find("nope"));
        Assert.False(q.IsFree);
        Assert.Equal("Sign in with an account to share access.", q.Label(false, "week"));
        Assert.Contains("Balance:", q.Label(true, "week", "entitlement"));
        // A missing share block means sharing is free.
        Assert.True(AccessApiService.Quote.Parse(null).IsFree);
        Assert.Equal("Sharing is free on this server.", AccessApiService.Quote.Parse(null).Label(true, "day"));
    }

    [Fact]
    public void A_newer_client_version_is_remembered_and_an_older_one_does_not_replace_it()
    {
        Assert.Equal(ChatClientFacts.Version(), UpdateChecker.OwnBuild().ToString());
        // Both key spellings are read and a leading "v" is accepted. After 99.1.0, neither the
        // older 2.0.0 nor the number 7 replaces it.
        UpdateChecker.RememberFrom(JsonNode.Parse("{\"client_version\":\"v99.1.0\"}") as JsonObject);
        UpdateChecker.RememberFrom(JsonNode.Parse("{\"clientVersion\":\"2.0.0\"}") as JsonObject);
        UpdateChecker.RememberFrom(JsonNode.Parse("{\"clientVersion\":7}") as JsonObject);
        Assert.Equal(new Version(99, 1, 0), UpdateChecker.Newest);
        Assert.True(UpdateChecker.UpdateAvailable);
    }

    [Fact]
    public void Checkout_keys_and_pay_countries_are_normalised()
    {
        // The key has the form mode|sku|amount|method|bank. In time mode the amount becomes 0, the
        // method is trimmed and lowercased, and the bank is trimmed. In wallet mode the amount is
        // kept and the sku and bank are blank.
        Assert.Equal("time|week|0|bank|B1", AccessApiService.CheckoutKey(true, "week", 999, " Bank ", " B1 "));
        Assert.Equal("wallet||1000|card|", AccessApiService.CheckoutKey(false, "week", 1000, "card", "B1"));
        // Input is trimmed and uppercased. A country outside the accepted set, such as DE, becomes
        // EE.
        Assert.Equal("LV", AccessApiService.NormalizePayCountry(" lv "));
        Assert.Equal("EE", AccessApiService.NormalizePayCountry("DE"));
    }

    [Fact]
    public void My_networks_parse_loosely_and_errors_read_short()
    {
        // The non-object entry 1 is skipped and the network takes its id as its name. A pubKey is
        // cut to its first 10 characters, and a null online counts as offline.
        var list = MyNetworks.ParseList(JsonNode.Parse(
            "{\"networks\":[1,{\"id\":\"n1\",\"kind\":\"devices\",\"devices\":[{\"pubKey\":\"0123456789abcdef\",\"online\":true},{\"username\":\"mum\",\"online\":null}]}]}"));
        var n = Assert.Single(list);
        Assert.Equal("n1", n.Name);
        Assert.Equal(new[] { "0123456789", "mum" }, n.Members.Select(m => m.Name));
        Assert.Equal(1, n.OnlineCount);
        // A networks value that is an object rather than an array gives an empty list.
        Assert.Empty(MyNetworks.ParseList(JsonNode.Parse("{\"networks\":{}}")));
        // The "HTTP nnn: " prefix is stripped and the rest trimmed. With nothing left, the whole
        // message is kept, and a 403 asks the user to sign in again.
        Assert.Equal("busy", MyNetworks.Describe(new Exception("HTTP 500: busy ")));
        Assert.Equal("HTTP 500: ", MyNetworks.Describe(new Exception("HTTP 500: ")));
        Assert.StartsWith("Sign in again", MyNetworks.Describe(new Exception("HTTP 403: no")));
        // The test expects a match when the last argument appears in the list, even though the
        // first does not.
        Assert.True(MyNetworks.ThisDevice("a", new[] { "b" }, "b"));
    }

    [Fact]
    public void Reach_answers_parse_to_verdicts_and_coverage_follows_subdomains()
    {
        var results = BypassCheck.Parse(
            "{\"error\":\"\",\"results\":[{\"host\":\"a.ru\",\"verdict\":\"direct\",\"tunnel\":{\"blocked\":\"captcha\",\"err\":\"x\"}}," +
            "{\"host\":\"b.ru\",\"verdict\":\"odd\",\"tunnel\":{\"status\":403}},{\"host\":\"c.ru\",\"verdict\":\"vpn\",\"tunnel\":{\"status\":200}}]}");
        // Unknown verdict strings map to Neither. Why takes tunnel.blocked before err, otherwise
        // "HTTP " plus a non-200 status, and is empty for 200.
        Assert.Equal(new[] { BypassCheck.Verdict.Direct, BypassCheck.Verdict.Neither, BypassCheck.Verdict.Vpn }, results.Select(r => r.Verdict));
        Assert.Equal(new[] { "captcha", "HTTP 403", "" }, results.Select(r => r.Why));
        // An error of "kill switch is on" becomes Failed with the KillSwitchOn message. A JSON
        // array at the root also throws Failed.
        Assert.Equal(BypassCheck.KillSwitchOn,
            Assert.Throws<BypassCheck.Failed>(() => BypassCheck.Parse("{\"error\":\"kill switch is on\"}")).Message);
        Assert.Throws<BypassCheck.Failed>(() => BypassCheck.Parse("[]"));
        // Per the test, a leading www on a listed host also covers the bare domain and its sibling
        // subdomains. The single-label name localhost and a name that only ends in the same
        // letters are not covered.
        Assert.True(BypassCheck.Covered("m.ozon.ru", new[] { "www.ozon.ru" }));
        Assert.True(BypassCheck.Covered("ozon.ru", new[] { "www.ozon.ru" }));
        Assert.False(BypassCheck.Covered("x.localhost", new[] { "localhost" }));
        Assert.False(BypassCheck.Covered("notozon.ru", new[] { "ozon.ru" }));
    }
}
