using System.Windows;

namespace PhantomTunnel;

public partial class App : Application
{
    TrayIconController? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Only the first argument that is an invite link counts, and the scheme match ignores
        // case.
        var joinFromArgs = e.Args.FirstOrDefault(a =>
            a.StartsWith("phantomtunnel://join", StringComparison.OrdinalIgnoreCase));

        // Single copy only: a second one hands its invite link to the first and exits.
        if (!SingleInstance.TryClaim())
        {
            SingleInstance.Forward(joinFromArgs ?? "");
            Shutdown();
            return;
        }
        base.OnStartup(e);

        AppLanguage.Load();
        ThemeManager.Initialize();
        ProtocolRegistration.Ensure();
        var config = ConfigStore.Load();
        var manager = new TunnelManager(config);
        _tray = new TrayIconController(config, manager);
        // Not awaited, so startup goes on while the refresh runs.
        _ = Bootstrap.RefreshAsync();
        _tray.Show();

        // Dispatcher.Invoke runs ShowJoin on the UI thread, whichever thread the listener calls
        // back on.
        SingleInstance.Listen(url => Dispatcher.Invoke(() => _tray?.ShowJoin(url)));

        // An invite link takes precedence over every other startup screen. With a device key but
        // no token, no window opens.
        if (joinFromArgs != null)
        {
            _tray.ShowJoin(joinFromArgs);        // an invite link was passed on the command line
        }
        else if (string.IsNullOrWhiteSpace(config.Server))
        {
            // No server configured yet — send the user to Settings.
            _tray.ShowSettings();
        }
        else if (!string.IsNullOrWhiteSpace(config.Token))
        {
            // A saved token: check the session it belongs to.
            _tray.ProbeSavedSessionAsync();
        }
        else if (string.IsNullOrWhiteSpace(config.DeviceKeyHex))
        {
            _tray.ShowLogin();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        SingleInstance.Release();
        base.OnExit(e);
    }
}
