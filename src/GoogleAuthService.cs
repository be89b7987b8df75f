/*
 * Signs a user in with Google through the system browser, using the authorization-code flow with
 * PKCE. SignInAsync makes a random verifier, its S256 challenge and a random state. It opens a
 * loopback TCP listener on a free port and starts the browser at the consent URL, which names that
 * port as the redirect. It then takes the first connection, reads only its request line, answers
 * with a short HTML page and parses the query with ParseQuery. The code, verifier and redirect URI
 * go to the caller's exchange delegate, whose result is returned, and the listener is stopped on
 * every path.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PhantomTunnel;

/// <summary>
/// Google sign-in in the system browser: PKCE (S256) and a state value, with the redirect caught
/// by a one-shot listener on 127.0.0.1.
/// </summary>
public static class GoogleAuthService
{
    /// <summary>
    /// Every failure SignInAsync reports has this type, so a caller catches one type; any other
    /// exception from exchange is wrapped into it.
    /// </summary>
    public sealed class GoogleAuthException : Exception
    {
        public GoogleAuthException(string message) : base(message) { }
    }

    /// <summary>The client id AuthService.GoogleExchangeAsync sends.</summary>
    const string ClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
    const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    /// <summary>
    /// One budget for the whole wait: accepting the connection, reading the request line and
    /// writing the reply all share a token built from it.
    /// </summary>
    static readonly TimeSpan RedirectWait = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Opens the browser at Google's consent page, waits for the redirect and hands
    /// (code, verifier, redirectUri) to exchange, returning its ID token.
    /// </summary>
    public static async Task<string> SignInAsync(Func<string, string, string, Task<string>> exchange)
    {
        // 32 random bytes give 44 base64 characters with one '=' pad, so the verifier is 43
        // characters after Base64Url.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's ASCII bytes; the verifier
        // itself leaves only through exchange.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 bytes give 24 base64 characters, two of them padding, so state is 22 characters; the
        // redirect must echo it exactly.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the system pick a free port; it can only be read from LocalEndpoint after
        // Start, so the redirect URI is built after that.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var redirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var url = AuthorizationEndpoint
                + "?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString("openid email profile")
                + "&code_challenge=" + challenge
                + "&code_challenge_method=S256"
                + "&state=" + state;
            // UseShellExecute hands the URL to the default browser; without it the URL would be
            // taken as a program file name.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { throw new GoogleAuthException("Could not open the browser: " + ex.Message); }

            using var cts = new CancellationTokenSource(RedirectWait);
            string query;
            try
            {
                // Only one connection is accepted, so whatever connects first supplies the query;
                // a request without the matching state then fails the check below.
                using var client = await listener.AcceptTcpClientAsync(cts.Token);
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // "GET /?code=…&state=… HTTP/1.1"
                var requestLine = await reader.ReadLineAsync(cts.Token) ?? "";
                // The request target is the second space-separated token, e.g. "GET
                // /?code=ab&state=xy HTTP/1.1" gives "/?code=ab&state=xy" and the query
                // "code=ab&state=xy". An empty line gives an empty query, which then fails the
                // state check.
                var target = requestLine.Split(' ').ElementAtOrDefault(1) ?? "";
                query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
                // Content-Length counts the UTF-8 bytes of the page rather than its characters,
                // since the translated text may not be ASCII.
                var page = Encoding.UTF8.GetBytes(
                    "<html><body>" + Loc.T("You can close this window and return to Phantom Tunnel.") + "</body></html>");
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, cts.Token);
                await stream.WriteAsync(page, cts.Token);
            }
            catch (OperationCanceledException) { throw new GoogleAuthException("Google sign-in timed out"); }
            catch (IOException ex) { throw new GoogleAuthException("Google sign-in failed: " + ex.Message); }

            var fields = ParseQuery(query);
            // The error field is checked before state, so a refusal from Google is reported in
            // Google's own words.
            if (fields.TryGetValue("error", out var error)) throw new GoogleAuthException("Google sign-in failed: " + error);
            if (!fields.TryGetValue("state", out var returned) || returned != state)
                throw new GoogleAuthException("Google sign-in failed: the answer did not match the request");
            if (!fields.TryGetValue("code", out var code) || code.Length == 0)
                throw new GoogleAuthException("Google did not return an authorization code");
            // The same redirect URI as in the consent URL is passed on, because under OAuth the
            // code exchange must repeat it; a GoogleAuthException thrown by exchange passes
            // through unwrapped.
            try { return await exchange(code, verifier, redirectUri); }
            catch (GoogleAuthException) { throw; }
            catch (Exception ex) { throw new GoogleAuthException("Token exchange failed: " + ex.Message); }
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Splits on '&amp;' and keeps only pairs with a non-empty name before '=', so "a=1%2B2&amp;b"
    /// gives {a: "1+2"} and drops b. '+' becomes a space in values before unescaping, so an escaped
    /// "%2B" still comes out as '+'. For a duplicate name, the later value wins.
    /// </summary>
    static Dictionary<string, string> ParseQuery(string query)
    {
        var fields = new Dictionary<string, string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0) fields[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return fields;
    }

    /// <summary>
    /// Standard base64 with its padding stripped and '+' and '/' mapped to '-' and '_', so the
    /// challenge and state go into the URL without escaping.
    /// </summary>
    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
