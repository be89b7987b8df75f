/*
 * Loads and shows a device's sharing state in a WPF window, both when it opens and on demand.
 * RefreshAsync first fetches this device's own identities, where a failure only hides that
 * section. It then fetches shared keys and pending invites in parallel and fills observable
 * collections that the three lists are bound to. The revoke and cancel handlers call the API and
 * then reload through RefreshAsync. SetLoading keeps _isLoading in step with the loading bar and
 * refresh button, and ShowError puts any failure into ErrorText.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace PhantomTunnel;

/// Shows who has access to this device's tunnel and lets the owner revoke
/// any of those keys, plus cancel pending invites, via the auth/relay API.
public partial class ManageAccessWindow : Window
{
    private readonly TunnelConfig _config;
    private readonly ObservableCollection<KeyRow> _keys = [];
    private readonly ObservableCollection<InviteRow> _invites = [];
    private readonly ObservableCollection<OwnRow> _own = [];
    /// <summary>
    /// Changed only by SetLoading. While it is true, RefreshAsync returns at once, so a refresh
    /// asked for during a load is dropped rather than queued.
    /// </summary>
    private bool _isLoading;

    public ManageAccessWindow(TunnelConfig config)
    {
        InitializeComponent();
        _config = config;
        KeysList.ItemsSource = _keys;
        InvitesList.ItemsSource = _invites;
        OwnList.ItemsSource = _own;
        // The task is discarded because RefreshAsync catches failures from its network calls
        // itself and shows them in ErrorText.
        _ = RefreshAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // The revoke and cancel handlers reload through here too, so if a load is already running
        // their reload is skipped.
        if (_isLoading) return;
        // A null token becomes an empty string for the list calls, while the revoke and cancel
        // calls pass _config.Token as it is.
        var token = _config.Token?.Trim() ?? "";
        if (!_config.HasSession)
        {
            ShowError("Sign in with an account to share access");
            return;
        }

        SetLoading(true);
        try
        {
            var baseUrl = _config.EffectiveAuthURL();

            // This device's own state first, in its own try/catch, so a
            // failure here just leaves this section empty and never blocks
            // the rest of the window.
            List<AccessApiService.OwnDevice>? mine = null;
            try
            {
                mine = await AccessApiService.ListMyDevicesAsync(baseUrl, token);
            }
            catch (Exception) { /* own-device section just stays empty */ }
            RenderOwn(mine);

            var keysTask = AccessApiService.ListDevicesAsync(baseUrl, token);
            var invitesTask = AccessApiService.ListInvitesAsync(baseUrl, token);
            // If either call fails, WhenAll throws before the Clear calls below, so both lists
            // keep their previous rows and the message is shown instead.
            await Task.WhenAll(keysTask, invitesTask);

            _keys.Clear();
            // Reading Result does not block here because WhenAll has already completed both tasks.
            foreach (var key in keysTask.Result)
                _keys.Add(new KeyRow { Name = key.Name, Subtitle = "expires " + key.ExpiresAt, PubKey = key.PubKey });
            NoKeysText.Visibility = _keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            _invites.Clear();
            foreach (var invite in invitesTask.Result)
                _invites.Add(new InviteRow
                {
                    Name = invite.Name,
                    Subtitle = "grants " + GrantLabel(invite) + " — redeem by " + invite.ExpiresAt,
                    Token = invite.Token,
                });
            NoInvitesText.Visibility = _invites.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            SetLoading(false);
        }
        catch (Exception e)
        {
            ShowError(e.Message);
            SetLoading(false);
        }
    }

    // "This device" section: this machine's own identities and their
    // presence, backed by ListMyDevicesAsync. Hidden when there is nothing
    // to show, including when the call failed.
    private void RenderOwn(List<AccessApiService.OwnDevice>? mine)
    {
        _own.Clear();
        var self = TunnelManager.LocalDeviceAddress();
        var now = DateTimeOffset.UtcNow;
        foreach (var dev in mine ?? [])
        {
            var bits = new List<string>();
            if (dev.Online) bits.Add("online now");
            else if (dev.LastSeen is { } seen) bits.Add("last seen " + LogState.RelativeAge(seen, now));
            if (dev.Revoked) bits.Add("revoked");
            _own.Add(new OwnRow
            {
                Title = dev.Address == self ? $"{dev.Address}  · this device" : dev.Address,
                Subtitle = string.Join(" · ", bits),
            });
        }

        // The label, list and hint share one visibility, so the whole section appears or
        // disappears together.
        var visible = _own.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OwnLabel.Visibility = visible;
        OwnList.Visibility = visible;
        OwnHint.Visibility = visible;
    }

    private async void OnRevokeKey(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries its row. Any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not KeyRow row) return;
        try
        {
            await AccessApiService.RevokeDeviceAsync(_config.EffectiveAuthURL(), _config.Token, row.PubKey);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void OnCancelInvite(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not InviteRow row) return;
        try
        {
            await AccessApiService.CancelInviteAsync(_config.EffectiveAuthURL(), _config.Token, row.Token);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// The three known SKUs get fixed labels. Any other SKU falls back to the invite's GrantHours.
    /// </summary>
    private static string GrantLabel(AdminApiService.Invite inv) => inv.Sku switch
    {
        "day" => "1 day",
        "week" => "7 days",
        "month" => "30 days",
        _ => FormatHours(inv.GrantHours),
    };

    private static string FormatHours(double hours)
    {
        if (hours <= 0) return "?";
        // Whole days print as days, so 48 gives "2d". Other values are truncated to hours, so 36
        // gives "36h" and 1.5 gives "1h". Zero or negative hours give "?".
        if (hours % 24 == 0) return $"{(int)(hours / 24)}d";
        return $"{(int)hours}h";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        _isLoading = loading;
        LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !loading;
        // Starting a load hides the previous error. Only ShowError makes it visible again.
        if (loading) ErrorText.Visibility = Visibility.Collapsed;
    }

    private sealed class KeyRow
    {
        public string Name { get; init; } = "";
        public string Subtitle { get; init; } = "";
        /// <summary>
        /// Identifies the key that OnRevokeKey asks the server to revoke.
        /// </summary>
        public string PubKey { get; init; } = "";
    }

    private sealed class OwnRow
    {
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
    }

    private sealed class InviteRow
    {
        public string Name { get; init; } = "";
        public string Subtitle { get; init; } = "";
        /// <summary>
        /// Identifies the invite that OnCancelInvite asks the server to cancel.
        /// </summary>
        public string Token { get; init; } = "";
    }
}
