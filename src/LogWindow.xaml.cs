/*
 * Shows the tunnel manager's log lines live in a list. Each line raised by LogLineReceived is
 * appended on the UI thread, only the newest 2000 are kept, and the view scrolls to the last one.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace PhantomTunnel;

public partial class LogWindow : Window
{
    private readonly TunnelManager _tunnel;
    private readonly ObservableCollection<string> _lines = new();

    public LogWindow(TunnelManager tunnel)
    {
        InitializeComponent();
        _tunnel = tunnel;
        LogList.ItemsSource = _lines;

        _tunnel.LogLineReceived += OnLogLine;
        // Unsubscribing on close stops the manager from holding this window and feeding it after
        // it is gone.
        Closed += (_, _) => _tunnel.LogLineReceived -= OnLogLine;
    }

    private void OnLogLine(object? sender, string line)
    {
        Dispatcher.Invoke(() =>
        {
            _lines.Add(line);
            if (_lines.Count > 2000)
                _lines.RemoveAt(0);
            if (LogList.Items.Count > 0)
                LogList.ScrollIntoView(LogList.Items[^1]);
        });
    }
}
