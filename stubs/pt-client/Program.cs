// Stand-in for the tunnel core pt-client, not the real core: it makes no TUN device and encrypts
// nothing. Tunnel mode (the arguments TunnelManager.BuildArgs passes) first asks the auth-server
// stand-in at -auth-url whether its credential may connect, then writes the HH:mm:ss-stamped
// log lines the app follows to -log-file, relays SOCKS5 CONNECT requests (on -socks in socks mode,
// on a port of its own in tun mode) counting the bytes per host, and serves /status, /bandwidth,
// /usage and /reach on -stats-addr until it is stopped. Bootstrap mode (-bootstrap, the arguments
// RealityBootstrap.Args makes) relays the JSON request on standard input to /bootstrap of the
// auth-server stand-in at -server, without checking its certificate, and prints the answer.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

var switches = new HashSet<string> { "-bootstrap", "-kill-switch", "-block-trackers", "-tls", "-key-first", "-tls-skip-verify", "-allow-managed-routes" };
var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
{
    if (switches.Contains(args[i])) options[args[i]] = "on";
    else if (args[i].StartsWith('-') && i + 1 < args.Length) options[args[i]] = args[++i];
    else
    {
        Console.Error.WriteLine("pt-client: unexpected argument " + args[i]);
        return 2;
    }
}
string Opt(string name) => options.GetValueOrDefault(name, "");

if (options.ContainsKey("-bootstrap"))
{
    var request = await Console.In.ReadToEndAsync();
    try
    {
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { Timeout = TimeSpan.FromSeconds(20) };
        var response = await http.PostAsync($"https://{Opt("-server")}/bootstrap", new StringContent(request, Encoding.UTF8, "application/json"));
        var body = await response.Content.ReadAsStringAsync();
        if (JsonNode.Parse(body) is not JsonObject answer) throw new InvalidDataException($"HTTP {(int)response.StatusCode}: no JSON answer");
        Console.WriteLine(answer.ToJsonString());
        return 0;
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("bootstrap failed: " + ex.Message);
        return 1;
    }
}

if (Opt("-log-file").Length == 0)
{
    Console.Error.WriteLine("pt-client: -log-file is required");
    return 2;
}
var log = new StreamWriter(new FileStream(Opt("-log-file"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
void Log(string line)
{
    lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
}

// The identity the core presents: the -identity-key file (made when missing), else the -device-key file.
Ed25519PrivateKeyParameters? IdentityKey()
{
    var path = Opt("-identity-key").Length > 0 ? Opt("-identity-key") : Opt("-device-key");
    if (path.Length == 0) return null;
    var hex = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    if (hex.Length == 128) return new Ed25519PrivateKeyParameters(Convert.FromHexString(hex[..64]));
    if (Opt("-identity-key").Length == 0) return null;
    var key = new Ed25519PrivateKeyParameters(new SecureRandom());
    File.WriteAllText(path, Convert.ToHexString(key.GetEncoded()).ToLowerInvariant() + PublicHex(key));
    return key;
}
static string PublicHex(Ed25519PrivateKeyParameters key) => Convert.ToHexString(key.GeneratePublicKey().GetEncoded()).ToLowerInvariant();
var identity = IdentityKey();
if (identity != null)
    Log($"auth: device identity {Convert.ToHexString(SHA256.HashData(identity.GeneratePublicKey().GetEncoded()))[..10]} (active install)");

// On connect the credential goes to the server's tunnel check at -auth-url: the token (-token-in
// file, else -token), else the key, by signing the request (a -device-key is a guest key). A
// refusal is logged in the server's words and ends the run.
var token = Opt("-token-in").Length > 0 ? File.ReadAllText(Opt("-token-in")).Trim() : Opt("-token");
try
{
    var body = Encoding.UTF8.GetBytes(new JsonObject
        { ["token"] = token, ["guestKey"] = token.Length == 0 && Opt("-device-key").Length > 0 }.ToJsonString());
    using var request = new HttpRequestMessage(HttpMethod.Post, Opt("-auth-url").TrimEnd('/') + "/v1/tunnel/check")
        { Content = new ByteArrayContent(body) };
    if (token.Length == 0 && identity != null)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signer = new Ed25519Signer();
        signer.Init(true, identity);
        var text = Encoding.UTF8.GetBytes($"POST\n{request.RequestUri!.PathAndQuery}\n{ts}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}");
        signer.BlockUpdate(text, 0, text.Length);
        request.Headers.Add("Phantom-Device", $"{PublicHex(identity)}.{ts}.{Convert.ToBase64String(signer.GenerateSignature())}");
    }
    using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { Timeout = TimeSpan.FromSeconds(20) };
    using var answer = await http.SendAsync(request);
    if (!answer.IsSuccessStatusCode)
    {
        Log("auth: " + (JsonNode.Parse(await answer.Content.ReadAsStringAsync())?["error"]?.GetValue<string>() ?? $"HTTP {(int)answer.StatusCode}"));
        return 1;
    }
}
catch (Exception ex)
{
    Log("auth: tunnel check failed: " + ex.Message);
    return 1;
}

var server = Opt("-server");
var serverHost = server.Contains(':') ? server[..server.LastIndexOf(':')] : server;
var connectedAt = DateTimeOffset.UtcNow;
var totals = new long[2];
var sites = new ConcurrentDictionary<string, (long Total, DateTimeOffset LastSeen)>();

var socksMode = Opt("-mode") == "socks";
var relay = new TcpListener(IPEndPoint.Parse(socksMode && Opt("-socks").Length > 0 ? Opt("-socks") : "127.0.0.1:0"));
relay.Start();
var stats = new TcpListener(IPEndPoint.Parse(Opt("-stats-addr").Length > 0 ? Opt("-stats-addr") : "127.0.0.1:0"));
stats.Start();
_ = Accept(relay, Relay);
_ = Accept(stats, Stats);

if (socksMode) Log($"SOCKS5 listening on {relay.LocalEndpoint}");
else Log($"tun: connected — 10.8.0.2/24 gw={serverHost}");
var extras = Opt("-extra-networks").Split(',', StringSplitOptions.RemoveEmptyEntries);
for (var n = 0; n < extras.Length; n++)
    Log($"extra {extras[n]}: connected — 10.77.{n + 1}.2/24 via {serverHost}");
Log($"stats: listening on {stats.LocalEndpoint}");
await Task.Delay(Timeout.Infinite);
return 0;

static async Task Accept(TcpListener listener, Func<TcpClient, Task> serve)
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
                try { await serve(client); }
                catch (Exception ex) when (ex is IOException or SocketException or EndOfStreamException) { }
        });
    }
}

// One SOCKS5 CONNECT, without authentication, relayed and counted for its host.
async Task Relay(TcpClient client)
{
    var s = client.GetStream();
    var head = new byte[2];
    await s.ReadExactlyAsync(head);
    if (head[0] != 5) return;
    await s.ReadExactlyAsync(new byte[head[1]]);
    await s.WriteAsync(new byte[] { 5, 0 });
    var request = new byte[4];
    await s.ReadExactlyAsync(request);
    var address = new byte[request[3] switch { 1 => 4, 4 => 16, _ => 0 }];
    if (request[3] == 3)
    {
        var length = new byte[1];
        await s.ReadExactlyAsync(length);
        address = new byte[length[0]];
    }
    await s.ReadExactlyAsync(address);
    var portBytes = new byte[2];
    await s.ReadExactlyAsync(portBytes);
    var host = request[3] == 3 ? Encoding.ASCII.GetString(address) : new IPAddress(address).ToString();
    using var target = new TcpClient();
    try
    {
        if (request[1] != 1) throw new SocketException((int)SocketError.OperationNotSupported);
        await target.ConnectAsync(host, portBytes[0] << 8 | portBytes[1]);
    }
    catch (SocketException)
    {
        await s.WriteAsync(new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 });
        return;
    }
    await s.WriteAsync(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
    var t = target.GetStream();
    await Task.WhenAny(Pump(s, t, host, 1), Pump(t, s, host, 0));
}

async Task Pump(Stream from, Stream to, string host, int direction)
{
    var buffer = new byte[16384];
    try
    {
        int n;
        while ((n = await from.ReadAsync(buffer)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, n));
            Interlocked.Add(ref totals[direction], n);
            sites.AddOrUpdate(host, (n, DateTimeOffset.UtcNow), (_, v) => (v.Total + n, DateTimeOffset.UtcNow));
        }
    }
    catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
}

// The stats endpoints: one HTTP/1.1 GET per connection.
async Task Stats(TcpClient client)
{
    var stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.ASCII);
    var target = (await reader.ReadLineAsync() ?? "").Split(' ').ElementAtOrDefault(1) ?? "/";
    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
    var path = target.Split('?')[0];
    var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
    JsonObject? body = path switch
    {
        "/status" => await Status(),
        "/bandwidth" => new JsonObject { ["bytesIn"] = Interlocked.Read(ref totals[0]), ["bytesOut"] = Interlocked.Read(ref totals[1]) },
        "/usage" => new JsonObject
        {
            ["sites"] = new JsonArray(sites.Select(kv => (JsonNode)new JsonObject
                { ["host"] = kv.Key, ["total"] = kv.Value.Total, ["lastSeen"] = kv.Value.LastSeen.ToString("o") }).ToArray()),
        },
        "/reach" => await Reach(query),
        _ => null,
    };
    var bytes = Encoding.UTF8.GetBytes((body ?? new JsonObject { ["error"] = "not found" }).ToJsonString());
    var head = $"HTTP/1.1 {(body == null ? "404 Not Found" : "200 OK")}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
    await stream.WriteAsync(bytes);
}

// The session, with one probe: how long a TCP connection to the server takes.
async Task<JsonObject> Status()
{
    var clock = Stopwatch.StartNew();
    bool ok;
    try
    {
        using var probe = new TcpClient();
        await probe.ConnectAsync(serverHost, int.Parse(server[(server.LastIndexOf(':') + 1)..])).WaitAsync(TimeSpan.FromSeconds(2));
        ok = true;
    }
    catch (Exception) { ok = false; }
    return new JsonObject
    {
        ["state"] = "connected", ["server"] = server, ["connectedAt"] = connectedAt.ToString("o"), ["reconnects"] = 0,
        ["probes"] = new JsonArray(new JsonObject
        {
            ["server"] = server, ["rtt_ms"] = ok ? clock.Elapsed.TotalMilliseconds : 0, ["jitter_ms"] = 0,
            ["loss_pct"] = ok ? 0 : 100, ["ok"] = ok,
        }),
    };
}

// Each host's front page, fetched directly and through the relay.
async Task<JsonObject> Reach(string query)
{
    if (options.ContainsKey("-kill-switch")) return new JsonObject { ["error"] = "kill switch is on" };
    var hosts = Uri.UnescapeDataString(query.Split('&').FirstOrDefault(p => p.StartsWith("hosts="))?[6..] ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var results = new JsonArray();
    foreach (var host in hosts)
    {
        var direct = await Fetch(host, null);
        var tunnel = await Fetch(host, new WebProxy($"socks5://{relay.LocalEndpoint}"));
        bool d = direct["status"]?.GetValue<int>() is < 400, t = tunnel["status"]?.GetValue<int>() is < 400;
        results.Add(new JsonObject
        {
            ["host"] = host, ["verdict"] = d && t ? "both" : d ? "direct" : t ? "vpn" : "neither",
            ["direct"] = direct, ["tunnel"] = tunnel,
        });
    }
    return new JsonObject { ["results"] = results };
}

static async Task<JsonObject> Fetch(string host, IWebProxy? proxy)
{
    try
    {
        using var http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null }) { Timeout = TimeSpan.FromSeconds(10) };
        using var response = await http.GetAsync($"http://{host}/");
        return new JsonObject { ["status"] = (int)response.StatusCode };
    }
    catch (Exception ex) { return new JsonObject { ["err"] = ex.Message }; }
}
