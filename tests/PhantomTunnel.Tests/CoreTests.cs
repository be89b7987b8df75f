/*
 * Tests the pt client core on the shared test server: sign-in and config fetch over Reality, and a
 * real core process started in socks mode. StartCore launches the binary with OS-chosen ports and
 * learns them, and what happened, by polling the log file the core writes. The running-core test
 * then pays for a day, sends traffic through the SOCKS port, runs the bypass check against the
 * stats port, and reads usage from it, always killing the process at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;

namespace PhantomTunnel.Tests;

[Collection("server")]
public class CoreTests(ServerFixture server)
{
    /// <summary>
    /// Reality parameters given to the auth calls so that sign-in and config go through the core;
    /// the test server is expected to accept them.
    /// </summary>
    AuthService.RealityParams Reality => new() { PublicKey = "pk", ShortID = "ab", ServerName = "www.example.com", Fingerprint = "chrome" };

    [Fact]
    public async Task Reality_sign_in_and_config_go_through_pt_client()
    {
        var email = await server.NewUser();
        var c = server.Config();
        var host = "127.0.0.1:" + server.HttpsPort;
        var wrong = await Assert.ThrowsAsync<AuthService.AuthException>(() =>
            AuthService.LoginAsync(host, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, Reality, email, "wrong"));
        Assert.Equal("Invalid email or password", wrong.Message);
        var result = await AuthService.LoginAsync(host, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, Reality, email, ServerFixture.Password);
        var config = await AuthService.FetchConfigAsync(host, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, Reality, result.AccessToken);
        Assert.Equal("reality", config.Transport);
        Assert.NotEmpty(config.Key);

        // After a keyFirst login the server binds the key to this identity, so a config fetch with
        // an empty token returns the same key.
        var keyFirst = await AuthService.LoginAsync(host, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, Reality,
            email, ServerFixture.Password, keyFirst: true);
        Assert.True(keyFirst.KeyFirst);
        var bound = await AuthService.FetchConfigAsync(host, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, Reality, "");
        Assert.Equal(config.Key, bound.Key);
    }

    /// <summary>Starts the core in socks mode for a signed-in account, as BuildArgs would, and reads
    /// its log until it says where stats listen or it ends.</summary>
    async Task<(Process Core, List<string> Lines)> StartCore(string token)
    {
        var log = Path.GetTempFileName();
        var c = server.Config(token);
        var psi = new ProcessStartInfo(PtClientLocator.FindBinary()!);
        // Ports 0 make the OS pick free SOCKS and stats ports, which the core reports in its log.
        foreach (var arg in new[] { "-mode", "socks", "-server", "127.0.0.1:" + server.HttpsPort, "-key", "00", "-socks", "127.0.0.1:0",
                     "-token", token, "-identity-key", Path.Combine(ConfigStore.DataDir, "identity.key"), "-auth-url", c.EffectiveAuthURL(),
                     "-stats-addr", "127.0.0.1:0", "-log-file", log })
            psi.ArgumentList.Add(arg);
        var core = Process.Start(psi)!;
        var lines = new List<string>();
        // Polls every 100 ms, up to about 10 seconds, stopping once the stats line appears or the
        // process has exited.
        for (var (i, ended) = (0, false); i < 100 && !ended && !lines.Any(l => l.Contains("stats: listening on ")); i++)
        {
            await Task.Delay(100);
            ended = core.HasExited;
            // FileShare.ReadWrite lets the file be read while the core still holds it open for
            // writing.
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        return (core, lines);
    }

    [Fact]
    public async Task A_core_for_an_account_without_paid_time_is_refused()
    {
        var token = (await server.SignIn(await server.NewUser())).AccessToken;
        var (core, lines) = await StartCore(token);
        using (core)
        {
            Assert.True(core.HasExited);
            Assert.NotEqual(0, core.ExitCode);
        }
        // The first log line that maps to a refusal must say the entitlement expired.
        Assert.Equal(LogState.Refusal.EntitlementExpired, lines.Select(LogState.RefusalForLogLine).First(r => r != null));
    }

    [Fact]
    public async Task A_running_core_reports_reach_and_the_usage_it_carried()
    {
        var email = await server.NewUser();
        var token = (await server.SignIn(email)).AccessToken;
        // A 100 top-up pays for exactly the one day bought next, so the core has paid time.
        await server.Stub("/stub/wallet", new JsonObject { ["email"] = email, ["amountMinor"] = 100 });
        await AccessApiService.ExtendSelfAsync(server.Config(token).EffectiveAuthURL(), token, "day");
        var (started, lines) = await StartCore(token);
        using var core = started;
        try
        {
            Assert.Equal(TunnelState.Connected, lines.Select(LogState.StateForLogLine).First(s => s != null));
            // The address the core logs must match the one derived from the saved identity key.
            Assert.Equal(TunnelManagerLocalAddress(), lines.Select(LogState.DeviceAddressForLogLine).First(a => a != null));
            var socks = lines.First(l => l.Contains("SOCKS5 listening on "));
            var statsLine = lines.First(l => l.Contains("stats: listening on "));
            // The port is whatever follows the last colon of the stats line; the SOCKS address is
            // the last space-separated word of its line.
            var statsPort = int.Parse(statsLine[(statsLine.LastIndexOf(':') + 1)..]);

            using (var viaCore = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("socks5://" + socks[(socks.LastIndexOf(' ') + 1)..]) }))
                Assert.Contains("servers", await viaCore.GetStringAsync(server.Http + "/v1/servers"));

            // The server's own authority is reachable both ways; port 1 on loopback is reachable
            // neither way and must come with a reason.
            var results = await BypassCheck.RunAsync(statsPort, new[] { new Uri(server.Http).Authority, "127.0.0.1:1" });
            Assert.Equal(new[] { BypassCheck.Verdict.Both, BypassCheck.Verdict.Neither }, results.Select(r => r.Verdict));
            Assert.NotEmpty(results[1].Why);

            // Clearing history and the live baseline first makes the capture count all traffic of
            // this core, which must be one site with a positive total.
            UsageHistory.Clear();
            UsageHistory.ClearLiveBaseline();
            UsageHistory.CaptureFromStatsPort(statsPort);
            Assert.True(Assert.Single(UsageHistory.MergedSites()).Total > 0);
        }
        finally
        {
            core.Kill();
            UsageHistory.Clear();
        }
    }

    static string? TunnelManagerLocalAddress() =>
        LogState.DeviceAddressFromIdentityKey(File.ReadAllText(Path.Combine(ConfigStore.DataDir, "identity.key")));
}
