/*
 * Signs the user in with a password or with Google, then fetches the server's client configuration
 * and copies it into the shared TunnelConfig, saving it before raising SignedIn and closing. The
 * constructor fills the boxes from that config and starts two background tasks: a saved-password
 * autofill and server discovery. A password sign-in may be refused once with a request for a
 * second factor. In that case the TOTP row is shown, and the next click sends the code with the
 * pending session id. _isLoading and SetLoading keep a second attempt from starting while one is
 * running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PhantomTunnel;

public partial class LoginWindow : Window
{
    /// <summary>
    /// The same config object the caller holds; sign-in changes it in place and then saves it.
    /// </summary>
    private readonly TunnelConfig _config;
    /// <summary>
    /// Set once the server asks for a second factor and never cleared, so every later attempt from
    /// this window sends the TOTP box and the pending session id.
    /// </summary>
    private bool _show2Fa;
    private bool _isLoading;

    public event EventHandler? SignedIn;
    public event EventHandler? JoinRequested;

    public LoginWindow(TunnelConfig config)
    {
        InitializeComponent();
        _config = config;
        ServerBox.Text = config.Server;
        EmailBox.Text = config.LastEmail;
        // Fire-and-forget; the result is applied only if the email box still holds this address
        // when the lookup ends.
        if (!string.IsNullOrEmpty(config.LastEmail))
            _ = TryAutofillPasswordAsync(config.LastEmail);
        _ = TryDiscoverServerAsync();
    }

    private async Task TryDiscoverServerAsync()
    {
        // Only switch from the built-in bootstrap default — never override a server the
        // user typed themselves.
        if (ServerBox.Text.Trim() != "api2.tunnel-host.example:8446") return;
        // A discovery URL in the config (stored from the server's config answer at sign-in, or set
        // by hand, e.g. to a local test server) replaces the built-in one. The built-in one is
        // asked over HTTPS, so no one on the network path can put another server in the box.
        var discoveryUrl = string.IsNullOrWhiteSpace(_config.DiscoveryUrl)
            ? "https://203.0.113.10:7070/v1/servers" : _config.DiscoveryUrl;
        // A null result leaves the box as it is.
        var discovered = await DiscoveryService.FetchFirstServerAsync(discoveryUrl, _config.Transport);
        // Checked again because the user may have typed a server while discovery was awaited.
        if (discovered != null && ServerBox.Text.Trim() == "api2.tunnel-host.example:8446")
            ServerBox.Text = discovered;
    }

    private async Task TryAutofillPasswordAsync(string email)
    {
        var cached = await CredentialStore.TryLoadAsync(email);
        // Rechecked after the await so a password cached for one address never lands under another
        // address typed meanwhile.
        if (cached != null && EmailBox.Text.Trim() == email)
            PasswordBox.Password = cached;
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so this flag is what stops a second click from starting a
        // parallel sign-in.
        if (_isLoading) return;

        var server = ServerBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        var totp = TotpBox.Text.Trim();

        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Server, email, and password are required");
            return;
        }

        SetLoading(true);
        // Only the Save on the success path below writes this to disk here.
        _config.LastEmail = email;

        try
        {
            var authProxyPort = _config.EffectiveAuthProxyPort();
            var tlsSkip = _config.TlsSkipVerify;
            var tls = _config.TlsEnabled;
            // Uses the transport stored from the previous sign-in; Reality parameters are sent
            // only when that transport is "reality".
            var reality = _config.Transport == "reality"
                ? new AuthService.RealityParams
                {
                    PublicKey = _config.RealityPublicKey,
                    ShortID = _config.RealityShortID,
                    ServerName = _config.RealityServerName,
                    Fingerprint = _config.RealityFingerprint,
                }
                : null;
            // On the first attempt the TOTP and session id are null; after a second-factor request
            // both are sent.
            var result = await AuthService.LoginAsync(server, tls, authProxyPort, tlsSkip, reality, email, password,
                _show2Fa ? totp : null, _show2Fa ? _pendingSessionId : null, _config.KeyFirst);

            var config = await AuthService.FetchConfigAsync(server, tls, authProxyPort, tlsSkip, reality, result.AccessToken);

            // A key-first session stores an empty token, and KeySession records which mode the
            // session is in.
            _config.Token = result.KeyFirst ? "" : result.AccessToken;
            _config.KeySession = result.KeyFirst;
            if (result.KeyFirst)
            {
                // Stay key-first so later connects don't fall back to a stored token.
                _config.KeyFirst = true;
            }
            // The server's own list wins over the typed address; with an empty list the typed
            // address is kept.
            _config.Server = config.Servers.Count > 0 ? config.Servers[0] : server;
            _config.KeyHex = config.Key;
            _config.WsPath = config.WsPath;
            _config.Transport = config.Transport;
            _config.Obfs = config.Obfs;
            // TLS stays on if it was already on, even when the server does not ask for it.
            _config.TlsEnabled = config.Tls || tls;
            _config.DiscoveryUrl = config.DiscoveryUrl;
            _config.ReportUrl = config.ReportUrl;
            _config.IsAdmin = config.IsAdmin;
            _config.Networks = config.Networks;
            _config.FleetConsoleUrl = config.FleetConsoleUrl;
            // A saved network choice that the server no longer offers falls back to
            // the default — otherwise the client sends an id the server rejects.
            if (!string.IsNullOrEmpty(_config.NetworkId) &&
                config.Networks.All(n => n.Id != _config.NetworkId))
                _config.NetworkId = "";
            ConfigStore.Save(_config);
            // Stored after the config so TryAutofillPasswordAsync can fill the password on the
            // next open.
            CredentialStore.Save(email, password);

            SetLoading(false);
            SignedIn?.Invoke(this, EventArgs.Empty);
            Close();
        }
        catch (AuthService.Requires2FAException ex)
        {
            // Keeps the session id for the retry; the window stays open waiting for the code.
            _pendingSessionId = ex.SessionId;
            _show2Fa = true;
            TotpRow.Visibility = Visibility.Visible;
            SetLoading(false);
        }
        catch (AuthService.AuthException ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
        catch (Exception ex)
        {
            // Any other failure is shown as text and the form is unlocked again.
            ShowError(ex.Message);
            SetLoading(false);
        }
    }

    private async void OnGoogleSignIn(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;

        // Loading starts before the server check, so the empty-server branch below has to unlock
        // the form itself.
        SetLoading(true);

        try
        {
            var server = ServerBox.Text.Trim();
            if (string.IsNullOrEmpty(server))
            {
                ShowError("Server address is required");
                SetLoading(false);
                return;
            }

            var authProxyPort = _config.EffectiveAuthProxyPort();
            var tlsSkip = _config.TlsSkipVerify;
            var tls = _config.TlsEnabled;
            // The code exchange is passed in as a callback that sends the auth URL, verifier and
            // redirect to the typed server through AuthService.
            var code = await GoogleAuthService.SignInAsync(async (authUrl, verifier, redirect) =>
                await AuthService.GoogleExchangeAsync(
                    authUrl, verifier, redirect, server, tls, authProxyPort, tlsSkip));

            var reality = _config.Transport == "reality"
                ? new AuthService.RealityParams
                {
                    PublicKey = _config.RealityPublicKey,
                    ShortID = _config.RealityShortID,
                    ServerName = _config.RealityServerName,
                    Fingerprint = _config.RealityFingerprint,
                }
                : null;
            // Key-first mode is taken from the stored config, as on the password path.
            var result = await AuthService.GoogleAsync(code, server, tls, authProxyPort, tlsSkip, reality, _config.KeyFirst);
            var config = await AuthService.FetchConfigAsync(server, tls, authProxyPort, tlsSkip, reality, result.AccessToken);

            _config.Token = result.KeyFirst ? "" : result.AccessToken;
            _config.KeySession = result.KeyFirst;
            if (result.KeyFirst)
            {
                // Stay key-first so later connects don't fall back to a stored token.
                _config.KeyFirst = true;
            }
            _config.Server = config.Servers.Count > 0 ? config.Servers[0] : server;
            _config.KeyHex = config.Key;
            _config.WsPath = config.WsPath;
            _config.Transport = config.Transport;
            _config.Obfs = config.Obfs;
            _config.TlsEnabled = config.Tls || tls;
            _config.DiscoveryUrl = config.DiscoveryUrl;
            _config.ReportUrl = config.ReportUrl;
            _config.IsAdmin = config.IsAdmin;
            _config.Networks = config.Networks;
            _config.FleetConsoleUrl = config.FleetConsoleUrl;
            // A saved network choice that the server no longer offers falls back to
            // the default — otherwise the client sends an id the server rejects.
            if (!string.IsNullOrEmpty(_config.NetworkId) &&
                config.Networks.All(n => n.Id != _config.NetworkId))
                _config.NetworkId = "";
            // No credential is stored on this path, since no password was entered.
            ConfigStore.Save(_config);

            SetLoading(false);
            SignedIn?.Invoke(this, EventArgs.Empty);
            Close();
        }
        catch (GoogleAuthService.GoogleAuthException ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
        catch (AuthService.AuthException ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
    }

    private void OnInvite(object sender, RoutedEventArgs e)
    {
        // Raised before Close so the handler runs while this window still exists.
        JoinRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Empty until a second-factor request supplies the id.
    /// </summary>
    private string _pendingSessionId = "";

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// LoadingBar uses Hidden rather than Collapsed, so the layout keeps its space and does not
    /// shift; starting a load also hides any earlier error.
    /// </summary>
    private void SetLoading(bool loading)
    {
        _isLoading = loading;
        LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Hidden;
        SignInButton.IsEnabled = !loading;
        GoogleSignInButton.IsEnabled = !loading;
        ServerBox.IsEnabled = !loading;
        EmailBox.IsEnabled = !loading;
        PasswordBox.IsEnabled = !loading;
        TotpBox.IsEnabled = !loading;
        InviteButton.IsEnabled = !loading;
        if (loading) ErrorText.Visibility = Visibility.Collapsed;
    }
}
