using System;
using System.Windows;

namespace PhantomTunnel;

/// <summary>
/// "Join by invite" flow: enter the server host (as shown by an invite) and the invite token.
/// This device keeps its own locally generated key and sends only the public key.
/// </summary>
public partial class JoinWindow : Window
{
    private readonly TunnelConfig _config;
    private bool _isLoading;
    private bool _done;

    public event EventHandler? Joined;

    // Set when the window is opened on an invite (join URL) rather than a bare server host.
    private string _networkId = "";
    private string _coordUrl = "";

    public JoinWindow(TunnelConfig config, string? joinUrl = null)
    {
        InitializeComponent();
        _config = config;
        ServerBox.Text = string.IsNullOrWhiteSpace(config.Server) ? "" : config.JoinHost();
        if (!string.IsNullOrEmpty(joinUrl) && JoinLink.TryParse(joinUrl, out var parsed))
            ApplyParsed(parsed);
    }

    /// <summary>
    /// Fills the form from an invite's join URL. The server in the invite, when there is one,
    /// replaces the typed address; the token, network id and coord url always come from it.
    /// </summary>
    private void ApplyParsed(JoinLink.Parsed parsed)
    {
        // An invite without a server keeps whatever is in the server box.
        if (!string.IsNullOrEmpty(parsed.Server)) ServerBox.Text = parsed.Server;
        InviteBox.Text = parsed.Token;
        _networkId = parsed.Network;
        _coordUrl = parsed.Coord;
    }

    private async void OnJoin(object sender, RoutedEventArgs e)
    {
        // A second press while a join is in flight would run it twice.
        if (_isLoading) return;
        // After a success the button reads "Done". Joined is raised only here, so closing by
        // Cancel never raises it.
        if (_done) { Joined?.Invoke(this, EventArgs.Empty); Close(); return; }

        var server = ServerBox.Text.Trim();
        var token = InviteBox.Text.Trim();

        // A whole join URL pasted into the invite box is split into its parts.
        if (JoinLink.TryParse(token, out var parsed))
        {
            ApplyParsed(parsed);
            // Re-read because ApplyParsed may have replaced the server.
            server = ServerBox.Text.Trim();
            token = parsed.Token;
        }

        if (server.Length == 0 || token.Length == 0)
        {
            ShowError("Server and invite are required");
            return;
        }

        SetLoading(true);
        try
        {
            var key = DeviceKey.LoadOrCreate(_config.DeviceKeyHex);
            var info = await JoinService.JoinAsync(JoinLink.Address(server,
                JoinLink.PortOf(_config.Server), _config.EffectiveAuthProxyPort()), token, key.PublicKeyHex, DeviceId.LoadOrCreate());
            // The config is only written after the server accepts the public key. If the request
            // fails, nothing in the config changes, including a freshly created device key.
            _config.DeviceKeyHex = key.ExportPrivateHex();
            _config.KeyHex = info.Key;
            _config.Token = ""; // identity is the key, not the enrollment token
            // The first candidate the server returns is used. Without one, the stored server is
            // kept, or the typed server when none is stored.
            _config.Server = info.Servers.Count > 0 ? info.Servers[0]
                : (string.IsNullOrWhiteSpace(_config.Server) ? server : _config.Server);
            _config.Transport = info.Transport;
            _config.WsPath = info.WsPath;
            _config.TlsEnabled = info.Tls;
            // Response fields win over the invite link.
            var networkId = !string.IsNullOrEmpty(info.NetworkId) ? info.NetworkId : _networkId;
            var coordUrl = !string.IsNullOrEmpty(info.CoordUrl) ? info.CoordUrl : _coordUrl;
            // An empty coord url leaves the existing setting unchanged.
            if (!string.IsNullOrEmpty(coordUrl)) _config.CoordUrl = coordUrl;
            _config.RememberJoinedNetwork(networkId, info.Name, info.Kind);
            ConfigStore.Save(_config);

            // _done must be set before SetLoading(false) so that call leaves Cancel and both boxes
            // disabled while Join becomes "Done".
            _done = true;
            SuccessText.Text = string.IsNullOrEmpty(info.Name) ? "Joined." : $"Joined as “{info.Name}” — access expires {info.ExpiresAt}";
            SuccessText.Visibility = Visibility.Visible;
            JoinButton.Content = "Done";
            SetLoading(false);
            ServerBox.IsEnabled = false;
            InviteBox.IsEnabled = false;
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            // SetLoading(false) re-enables the form for a retry and leaves the error visible.
            SetLoading(false);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        _isLoading = loading;
        LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        JoinButton.IsEnabled = !loading;
        CancelButton.IsEnabled = !loading && !_done;
        ServerBox.IsEnabled = !loading && !_done;
        InviteBox.IsEnabled = !loading && !_done;
        // A previous error is hidden only when a new attempt starts.
        if (loading) ErrorText.Visibility = Visibility.Collapsed;
    }
}
