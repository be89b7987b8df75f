/*
 * Launches the auth server project as a child dotnet process bound to loopback on ports the OS
 * picks, and waits until it prints both its HTTP and HTTPS URLs. Tests then use it through
 * helpers: a config, admin-authorised stub calls, new accounts and sign-in. xUnit builds one
 * instance for the "server" collection, so every test in that collection shares the process and
 * its accounts. Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;

namespace PhantomTunnel.Tests;

/// <summary>Starts the auth-server stand-in on 127.0.0.1 at free ports, once for every test in
/// the "server" collection, and makes accounts on it.</summary>
public sealed class ServerFixture : IDisposable
{
    readonly Process _process;
    public string Http { get; }
    public string HttpsPort { get; }
    /// <summary>
    /// A fresh random secret for each run. It is passed to the server on the command line and sent
    /// back as the Bearer token by Stub.
    /// </summary>
    public string AdminSecret { get; } = Guid.NewGuid().ToString("N");
    public const string Password = "correct horse";

    /// <summary>
    /// Looks up a path stored in the test assembly as AssemblyMetadata under the given key. First
    /// throws if no attribute has that key.
    /// </summary>
    public static string Path(string name) =>
        typeof(ServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value!;

    public ServerFixture()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Port 0 lets the OS pick free ports. The certificate path is a new temp file.
        foreach (var arg in new[] { Path("AuthServer"), "--urls", "http://127.0.0.1:0;https://127.0.0.1:0",
                     "--AdminSecret", AdminSecret, "--CertFile", System.IO.Path.GetTempFileName() })
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        var urls = new List<string>();
        // Reads stdout until two "Now listening on: " lines have been seen or the stream ends.
        // Each URL is the text after the first ": ".
        var started = Task.Run(() =>
        {
            while (urls.Count < 2 && _process.StandardOutput.ReadLine() is { } line)
                if (line.Contains("Now listening on: ")) urls.Add(line[(line.IndexOf(": ") + 2)..].Trim());
        });
        // Gives up after 60 seconds, or when the output ended before two URLs appeared.
        if (!started.Wait(TimeSpan.FromSeconds(60)) || urls.Count < 2)
            throw new InvalidOperationException("the auth-server stand-in did not start");
        // Keeps draining both redirected streams so the child never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
        Http = urls.First(u => u.StartsWith("http:"));
        // Only the HTTPS port is kept. Config pairs it with the fixed server address as
        // AuthProxyPort.
        HttpsPort = new Uri(urls.First(u => u.StartsWith("https:"))).Port.ToString();
    }

    /// <summary>A config pointed at the stand-in the way the app's settings would point it.</summary>
    public TunnelConfig Config(string token = "") =>
        new() { Server = "127.0.0.1:8446", AuthProxyPort = HttpsPort, TlsSkipVerify = true, Token = token };

    /// <summary>Calls a stand-in-only route with the admin secret.</summary>
    public async Task<JsonObject> Stub(string path, JsonObject body)
    {
        // Uses a new client for each call. A non-success status throws before the body is read.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", AdminSecret);
        var response = await http.PostAsJsonAsync(Http + path, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    public async Task<string> NewUser(string totp = "", bool editor = false)
    {
        // A random address gives each test its own account on the shared server.
        var email = $"u{Guid.NewGuid():N}@example.com";
        await Stub("/stub/users", new JsonObject { ["email"] = email, ["password"] = Password, ["totp"] = totp, ["canEditBase"] = editor });
        return email;
    }

    /// <summary>Signs in as the sign-in window does; keyFirst binds this device's key instead.</summary>
    public Task<AuthService.LoginResult> SignIn(string email, bool keyFirst = false)
    {
        // Uses the shared Password and the config's effective auth proxy port, with no two-factor
        // code.
        var c = Config();
        return AuthService.LoginAsync(c.Server, c.TlsEnabled, c.EffectiveAuthProxyPort(), c.TlsSkipVerify, null,
            email, Password, keyFirst: keyFirst);
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited. That
        // exception is swallowed so the handle is still disposed.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// Binds the fixture to the collection name that test classes join with [Collection("server")].
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
