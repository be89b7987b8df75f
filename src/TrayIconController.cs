using System.Diagnostics;
using System.Windows;
using Forms = System.Windows.Forms;

namespace PhantomTunnel;

/// <summary>
/// The tray icon and its menu: the program's hub. It shows the tunnel's state, connects and
/// disconnects, opens every window and wires their events, and runs the parts that live as long
/// as the app (bypass profile sync, self-revocation delivery).
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private readonly TunnelConfig _config;
    private readonly TunnelManager _manager;
    private readonly Forms.NotifyIcon _icon;
    private BypassProfileSync? _sync;
    private LogWindow? _log;
    private BandwidthWindow? _bandwidth;
    private SettingsWindow? _settings;
    private LoginWindow? _login;
    private ManageAccessWindow? _access;

    public TrayIconController(TunnelConfig config, TunnelManager manager)
    {
        _config = config;
        _manager = manager;
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = new Forms.ContextMenuStrip(),
        };
        _manager.StateChanged += OnStateChanged;
        _manager.SessionExpired += OnSessionExpired;
        AppLanguage.Changed += OnLanguageChanged;
    }

    /// <summary>Puts the icon in the tray and starts the profile sync and the delivery of
    /// self-revocation proofs left from an earlier run.</summary>
    public void Show()
    {
        Rebuild();
        _icon.Visible = true;
        _sync = new BypassProfileSync(_config, OnUi, () =>
        {
            if (IsUp) Reconnect();
        });
        _sync.Start();
        SelfRevokeQueue.Deliver(_config);
    }

    private bool IsUp => _manager.State is TunnelState.Connected or TunnelState.Connecting;

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    private void OnStateChanged(object? sender, EventArgs e) => OnUi(Rebuild);

    private void OnSessionExpired(object? sender, EventArgs e) => OnUi(() =>
    {
        Rebuild();
        ShowLogin();
    });

    private void OnLanguageChanged() => OnUi(Rebuild);

    private string StatusText()
    {
        if (_manager.Unprotected) return Loc.T("Reconnecting — traffic NOT protected");
        if (_manager.ServerFull) return Loc.T("The server is full right now — retrying");
        if (_manager.EntitlementExpired) return Loc.T("Your paid period has ended");
        return _manager.State switch
        {
            TunnelState.Connected => Loc.T("Connected"),
            TunnelState.Connecting => Loc.T("Connecting…"),
            _ => Loc.T("Disconnected"),
        };
    }

    /// <summary>Rebuilds the menu from the manager's state and the session.</summary>
    private void Rebuild()
    {
        var status = StatusText();
        var tip = "Phantom Tunnel — " + status;
        _icon.Text = tip;

        var items = _icon.ContextMenuStrip!.Items;
        items.Clear();
        items.Add(new Forms.ToolStripMenuItem(status) { Enabled = false });
        items.Add(new Forms.ToolStripSeparator());
        if (IsUp) Add(items, Loc.T("Disconnect"), _manager.Disconnect);
        else Add(items, Loc.T("Connect"), () => _ = _manager.ConnectAsync());
        Add(items, Loc.T("Show Bandwidth…"), () => Open(ref _bandwidth, () => new BandwidthWindow(_manager, _config)));
        Add(items, Loc.T("Show Logs…"), () => Open(ref _log, () => new LogWindow(_manager)));
        Add(items, Loc.T("Settings…"), ShowSettings);
        if (!_config.HasSession)
        {
            Add(items, Loc.T("Sign In…"), ShowLogin);
            Add(items, Loc.T("Create Account…"), ShowRegister);
        }
        Add(items, Loc.T("Join New Network…"), () => ShowJoin(null));
        if (_config.HasSession)
        {
            Add(items, Loc.T("Manage Access…"), () => Open(ref _access, () => new ManageAccessWindow(_config)));
            Add(items, Loc.T("Sign Out"), SignOut);
        }
        if (UpdateChecker.UpdateAvailable)
            Add(items, Loc.F("Version {0} available — download…", UpdateChecker.Newest!), OpenUpdate);
        items.Add(new Forms.ToolStripSeparator());
        Add(items, Loc.T(_manager.State == TunnelState.Connected ? "Disconnect and Quit" : "Quit"), Quit);
    }

    private static void Add(Forms.ToolStripItemCollection items, string text, Action onClick) =>
        items.Add(new Forms.ToolStripMenuItem(text, null, (_, _) => onClick()));

    /// <summary>Brings an open window forward, or makes and shows a new one.</summary>
    private static void Open<T>(ref T? window, Func<T> make) where T : Window
    {
        if (window is { IsLoaded: true })
        {
            window.Activate();
            return;
        }
        window = make();
        window.Show();
        window.Activate();
    }

    /// <summary>Drops the tunnel and connects again with the current settings.</summary>
    private void Reconnect()
    {
        _manager.Disconnect();
        _ = _manager.ConnectAsync();
    }

    public void ShowLogin()
    {
        Open(ref _login, () =>
        {
            var w = new LoginWindow(_config);
            w.SignedIn += (_, _) =>
            {
                Reconnect();
                Rebuild();
                _sync?.SyncSoon();
            };
            w.JoinRequested += (_, _) => ShowJoin(null);
            return w;
        });
    }

    private void ShowRegister()
    {
        var w = new RegisterWindow(_config);
        w.SignedIn += (_, _) =>
        {
            Reconnect();
            Rebuild();
            _sync?.SyncSoon();
        };
        w.Show();
    }

    /// <summary>Opens the join window, filled from the invite link when there is one.</summary>
    public void ShowJoin(string? url)
    {
        var w = new JoinWindow(_config, url);
        w.Joined += (_, _) =>
        {
            Reconnect();
            Rebuild();
        };
        w.Show();
        w.Activate();
    }

    public void ShowSettings()
    {
        Open(ref _settings, () =>
        {
            var w = new SettingsWindow(_config, _manager.DeviceAddress ?? TunnelManager.LocalDeviceAddress());
            w.ConfigSaved += (_, _) =>
            {
                if (IsUp) Reconnect();
                _sync?.SyncSoon();
                Rebuild();
            };
            return w;
        });
    }

    /// <summary>
    /// Checks the saved token as TunnelManager.ConnectAsync does. An unauthorized answer forgets
    /// the token and asks to sign in again; any other outcome changes nothing.
    /// </summary>
    public async Task ProbeSavedSessionAsync()
    {
        try
        {
            await AuthService.FetchConfigAsync(_config.Server, tls: true,
                authProxyPort: _config.EffectiveAuthProxyPort(), tlsSkipVerify: _config.TlsSkipVerify, reality: null,
                token: _config.Token);
            Rebuild();
        }
        catch (Exception ex) when (AuthService.IsUnauthorized(ex))
        {
            _config.Token = "";
            ConfigStore.Save(_config);
            Rebuild();
            ShowLogin();
        }
        catch (Exception)
        {
            // Unreachable or refused for another reason: the session stays as it is.
        }
    }

    /// <summary>Forgets the session, disconnects, and queues and sends this device's self-revocation.</summary>
    private void SignOut()
    {
        _config.Token = "";
        _config.KeySession = false;
        _manager.Disconnect();
        ConfigStore.Save(_config);
        SelfRevokeQueue.Add();
        SelfRevokeQueue.Deliver(_config);
        Rebuild();
    }

    private static void OpenUpdate()
    {
        var url = Bootstrap.UpdateBases().FirstOrDefault();
        if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void Quit()
    {
        _manager.Dispose();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _manager.StateChanged -= OnStateChanged;
        _manager.SessionExpired -= OnSessionExpired;
        AppLanguage.Changed -= OnLanguageChanged;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
