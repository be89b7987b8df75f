/*
 * Runs account creation from this window's form and, when the server grants access at once, also
 * fetches the account profile and signs the user in. OnCreate checks the input, then calls
 * AuthService.RegisterAsync using the transport settings already held in the shared TunnelConfig.
 * With no token it saves only the email and closes. With a token it fetches the profile, copies it
 * into the config, saves it, raises SignedIn and closes. SetLoading locks the form while a request
 * is running.
 */
using System.Net.Http;
using System.Text.Json;

namespace PhantomTunnel;

/// <summary>Email/password account creation and app profile fetch.</summary>
public partial class RegisterWindow : System.Windows.Window
{
    private readonly TunnelConfig _config;
    /// <summary>
    /// Set only by SetLoading; while it is true OnCreate returns at once, so a second click during
    /// a request does nothing.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Raised only after a token was issued, the profile fetched and the config saved; pending
    /// accounts, errors and Cancel close the window without it.
    /// </summary>
    public event EventHandler? SignedIn;

    /// <summary>
    /// Server and email come from the saved config, so a returning user sees their last values.
    /// </summary>
    public RegisterWindow(TunnelConfig config)
    {
        InitializeComponent();
        _config = config;
        ServerBox.Text = config.Server;
        EmailBox.Text = config.LastEmail;
    }

    private async void OnCreate(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isLoading) return;
        var server = ServerBox.Text.Trim();
        var first = FirstNameBox.Text.Trim();
        var last = LastNameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        // Names are optional. Passwords are not trimmed, so spaces around them count toward both
        // the check and the match.
        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Server, email, and password are required");
            return;
        }
        if (password != confirm)
        {
            ShowError("Passwords don't match");
            return;
        }

        SetLoading(true);
        try
        {
            // Only the server address comes from the form; the proxy port, TLS and transport
            // settings all come from the stored config.
            var proxyPort = _config.EffectiveAuthProxyPort();
            var skipVerify = _config.TlsSkipVerify;
            var tls = _config.TlsEnabled;
            // Reality parameters are built only when the stored transport is exactly "reality";
            // any other transport passes null.
            AuthService.RealityParams? reality = _config.Transport == "reality"
                ? new AuthService.RealityParams
                {
                    PublicKey = _config.RealityPublicKey,
                    ShortID = _config.RealityShortID,
                    ServerName = _config.RealityServerName,
                    Fingerprint = _config.RealityFingerprint,
                }
                : null;

            var result = await AuthService.RegisterAsync(
                server, tls, proxyPort, skipVerify, reality, email, password, first, last, _config.KeyFirst);

            if (result.AccessToken == null)
            {
                // Pending account: the server returns no token until an administrator approves it.
                _config.LastEmail = email;
                // The email is saved so the next sign-in can prefill it; no token or profile data
                // is stored for a pending account.
                ConfigStore.Save(_config);
                SetLoading(false);
                System.Windows.MessageBox.Show(result.Message ??
                    "Your account was created. Access is pending administrator approval.",
                    "Create Account", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                Close();
                return;
            }

            // Nothing in _config changes before this call succeeds, so a failed fetch leaves the
            // saved settings as they were.
            var profile = await AuthService.FetchConfigAsync(server, tls, proxyPort, skipVerify, reality, result.AccessToken);

            // When the result is KeyFirst, the token is stored empty and KeySession is set. The
            // config's KeyFirst flag is only ever switched on here, never off.
            _config.Token = result.KeyFirst ? "" : result.AccessToken;
            _config.KeySession = result.KeyFirst;
            if (result.KeyFirst) _config.KeyFirst = true;
            _config.LastEmail = email;
            // The profile's first server replaces the typed address; an empty server list keeps
            // what the user entered.
            _config.Server = profile.Servers.Count > 0 ? profile.Servers[0] : server;
            _config.KeyHex = profile.Key;
            _config.WsPath = profile.WsPath;
            _config.Transport = profile.Transport;
            _config.Obfs = profile.Obfs;
            // TLS stays on if either the profile or the earlier setting had it enabled.
            _config.TlsEnabled = profile.Tls || tls;
            _config.DiscoveryUrl = profile.DiscoveryUrl;
            _config.ReportUrl = profile.ReportUrl;
            _config.IsAdmin = profile.IsAdmin;
            _config.Networks = profile.Networks;
            _config.FleetConsoleUrl = profile.FleetConsoleUrl;
            // A chosen network that is missing from the new profile's list is cleared. An empty
            // NetworkId is left alone.
            if (!string.IsNullOrEmpty(_config.NetworkId) &&
                !profile.Networks.Any(n => n.Id == _config.NetworkId))
                _config.NetworkId = "";

            ConfigStore.Save(_config);
            SetLoading(false);
            SignedIn?.Invoke(this, EventArgs.Empty);
            Close();
        }
        catch (AuthService.AuthException ex)
        {
            // The server's error text is shown as is, and the form is unlocked so the user can
            // retry.
            ShowError(ex.Message);
            SetLoading(false);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            SetLoading(false);
        }
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Shows or hides the progress bar and enables or disables the Create button and every input.
    /// Cancel is not in the list, so it stays usable. A stale error is hidden when a new attempt
    /// starts.
    /// </summary>
    private void SetLoading(bool loading)
    {
        _isLoading = loading;
        LoadingBar.Visibility = loading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        CreateButton.IsEnabled = !loading;
        ServerBox.IsEnabled = !loading;
        FirstNameBox.IsEnabled = !loading;
        LastNameBox.IsEnabled = !loading;
        EmailBox.IsEnabled = !loading;
        PasswordBox.IsEnabled = !loading;
        ConfirmPasswordBox.IsEnabled = !loading;
        if (loading)
        {
            ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
