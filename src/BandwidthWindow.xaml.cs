using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Panel = System.Windows.Controls.Panel;

namespace PhantomTunnel;

/// Network statistics window: current in/out rates, a rolling line chart of
/// recent throughput, and a ranked list of sites by bytes transferred.
/// Non-modal, so the user can keep working underneath.
///
/// All chart drawing is manual (computed Polyline/Polygon points), rebuilt
/// on every refresh, which avoids dragging in a charting dependency for one
/// screen.
public partial class BandwidthWindow : Window
{
    // Stroke/fill tints for incoming and outgoing traffic.
    private static readonly System.Windows.Media.Color ColorIn = System.Windows.Media.Color.FromRgb(76, 175, 125);
    private static readonly System.Windows.Media.Color ColorOut = System.Windows.Media.Color.FromRgb(79, 139, 255);
    // Radius of the "current value" dots, and the right-hand gap left for them.
    private const double DotRadius = 3.0;
    private const double DotMargin = 10;

    private System.Windows.Shapes.Polygon _inArea = null!, _outArea = null!;
    private System.Windows.Shapes.Polyline _inLine = null!, _outLine = null!;
    private Grid _inDotHost = null!, _outDotHost = null!;

    /// 0 = this session, 1 = history merged from the saved files.
    private int _usageRange;
    /// Which sample the cursor is hovering; null = not hovering.
    private int? _hoverSample;
    private Line? _hoverLine;

    private readonly TunnelManager _tunnel;
    private readonly TunnelConfig _config;
    private readonly BandwidthSampler _sampler;

    /// Width the sample points are spread across. Leaves a right-hand gap
    /// of DotMargin so the "current value" dots have room before clipping.
    private double PlotWidth => Math.Max(1, ChartCanvas.ActualWidth - DotMargin);

    /// The network path panel at the top of the window; display only.
    private readonly NetworkPathPanel _path = new();

    public BandwidthWindow(TunnelManager tunnel, TunnelConfig config)
    {
        InitializeComponent();
        _tunnel = tunnel;
        _config = config;
        PathHost.Child = _path;
        _path.Bind(_config, _tunnel);
        _tunnel.StateChanged += OnTunnelChanged;
        _sampler = tunnel.Bandwidth;

        // ChartCanvas exists only after InitializeComponent, so this must come after it.
        BuildChartShapes();

        // OnCanvasSizeChanged won't fire until the window has been laid out,
        // and Redraw() bails on zero-width (nothing to draw into). Seed the
        // chart once on Loaded so history is visible immediately on open
        // instead of showing a blank chart until a fresh tick arrives.
        Loaded += (_, _) =>
        {
            ApplyUsageLabels();
            PaintUsageToggles();
            Refresh();
        };
        _sampler.Sampled += OnSampled;
        AppLanguage.Changed += OnAppLanguageChanged;
        // Unhooks the handlers, so the publishers stop calling into a closed window and stop
        // holding a reference to it.
        Closed += (_, _) =>
        {
            AppLanguage.Changed -= OnAppLanguageChanged;
            _tunnel.StateChanged -= OnTunnelChanged;
            _sampler.Sampled -= OnSampled;
        };
    }

    /// <summary>
    /// Runs on the window's thread like the other event handlers here.
    /// </summary>
    private void OnTunnelChanged(object? sender, EventArgs e) =>
        Dispatcher.Invoke(() => _path.Bind(_config, _tunnel));

    private void BuildChartShapes()
    {
        _inArea = new System.Windows.Shapes.Polygon { Fill = AreaBrush(ColorIn) };
        _outArea = new System.Windows.Shapes.Polygon { Fill = AreaBrush(ColorOut) };
        _inLine = new System.Windows.Shapes.Polyline
        {
            Stroke = new System.Windows.Media.SolidColorBrush(ColorIn),
            StrokeThickness = 1.8, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
        };
        _outLine = new System.Windows.Shapes.Polyline
        {
            Stroke = new System.Windows.Media.SolidColorBrush(ColorOut),
            StrokeThickness = 1.8,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
        };
        _inDotHost = MakeDotHost(ColorIn);
        _outDotHost = MakeDotHost(ColorOut);

        // Fill first so lines and dots draw on top of it.
        ChartCanvas.Children.Add(_inArea);
        ChartCanvas.Children.Add(_outArea);
        ChartCanvas.Children.Add(_inLine);
        ChartCanvas.Children.Add(_outLine);
        ChartCanvas.Children.Add(_inDotHost);
        ChartCanvas.Children.Add(_outDotHost);

        _hoverLine = new Line
        {
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x90, 255, 255, 255)),
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed,
        };
        // Added last so the guide draws over the lines and dots.
        ChartCanvas.Children.Add(_hoverLine);
    }

    private static System.Windows.Media.LinearGradientBrush AreaBrush(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1),
        };
        b.GradientStops.Add(new System.Windows.Media.GradientStop(
            System.Windows.Media.Color.FromArgb(0x48, c.R, c.G, c.B), 0.0));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(
            System.Windows.Media.Color.FromArgb(0x00, c.R, c.G, c.B), 1.0));
        return b;
    }

    /// A "current value" marker: a faint outer ring whose size and opacity
    /// loop forever, over a solid core. Both are centered in a host Grid
    /// slightly larger than the ring's peak size, so the ring grows inside it.
    private static Grid MakeDotHost(System.Windows.Media.Color c)
    {
        // Solid core.
        var core = new Ellipse
        {
            Width = DotRadius * 2, Height = DotRadius * 2,
            Fill = new System.Windows.Media.SolidColorBrush(c),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Faint expanding ring, size+opacity looping. Width/Height animate from
        // core-size to three times that.
        var ring = new Ellipse
        {
            Width = DotRadius * 2, Height = DotRadius * 2,
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x73, c.R, c.G, c.B)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var growth = new DoubleAnimation(DotRadius * 2, DotRadius * 6, TimeSpan.FromSeconds(1.1))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
        };
        // Fades out while growing. AutoReverse brings it back in as it shrinks.
        var fade = new DoubleAnimation(0.45, 0.0, TimeSpan.FromSeconds(1.1))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
        };
        // The same animation drives both Width and Height, so the ring stays circular.
        ring.BeginAnimation(FrameworkElement.WidthProperty, growth);
        ring.BeginAnimation(FrameworkElement.HeightProperty, growth);
        ring.BeginAnimation(UIElement.OpacityProperty, fade);

        // Host a little larger than the ring's peak size, so core stays centered.
        const double ringHost = 20;
        // The ring peaks at 18 px (DotRadius 3 × 6), so a 20 px host holds it. PositionDotHost
        // relies on this fixed Width and Height.
        var host = new Grid
        {
            Width = ringHost, Height = ringHost,
        };
        host.Children.Add(ring);
        // Added after the ring so the solid core draws on top of it.
        host.Children.Add(core);
        return host;
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    /// <summary>
    /// Invoke runs Refresh on the window's thread and blocks the raising thread until it finishes.
    /// </summary>
    private void OnSampled(object? sender, EventArgs e) =>
        Dispatcher.Invoke(Refresh);

    private void Refresh()
    {
        // Blank once stats exist. Before that, the message depends on whether the tunnel is
        // already connected.
        StatusText.Text = _sampler.HasStats ? "" :
            _tunnel.State == TunnelState.Connected ? UsageUi.NoStats : UsageUi.Waiting;
        // A null line shows as empty text.
        SessionHealthText.Text = SessionHealthLine.Text(
                _sampler.Status, DateTime.UtcNow, Loc.T) ?? "";
        InRateText.Text = $"\u2193 {FormatRate(_sampler.CurrentIn)}";
        OutRateText.Text = $"\u2191 {FormatRate(_sampler.CurrentOut)}";
        Redraw();
        RenderUsage();
    }

    // ── Usage panel ────────────────────────────────────────────────────────
    private void OnRangeSession(object sender, RoutedEventArgs e)
    {
        _usageRange = 0;
        PaintUsageToggles();
        RenderUsage();
    }

    private void OnRangeHistory(object sender, RoutedEventArgs e)
    {
        _usageRange = 1;
        PaintUsageToggles();
        RenderUsage();
    }

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        if (!ConfirmClear())
            return;
        if (_usageRange == 1)
        {
            UsageHistory.Clear();
            // History has just been emptied, so the panel falls back to the Session tab.
            _usageRange = 0;            // history is now empty — show session
        }
        else
        {
            // Session tab: zero the session list and its chart.
            _sampler.ClearSession();
        }
        PaintUsageToggles();
        RenderUsage();
        StatusText.Text = UsageUi.Cleared;
    }

    /// Styled yes/no modal owned by this window, instead of a MessageBox.
    private bool ConfirmClear()
    {
        // Stays false unless Clear is clicked. Cancel, Esc (IsCancel) and the title-bar close all
        // return false.
        var accepted = false;
        var dlg = new Window
        {
            Title = UsageUi.ClearTitle,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
        };
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = UsageUi.ClearConfirm, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        var clear = new System.Windows.Controls.Button
        {
            Content = UsageUi.Clear, Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 8, 0), IsDefault = true,
        };
        var cancel = new System.Windows.Controls.Button
        {
            Content = UsageUi.Cancel, Padding = new Thickness(12, 4, 12, 4), IsCancel = true,
        };
        clear.Click += (_, _) => { accepted = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        row.Children.Add(clear);
        row.Children.Add(cancel);
        stack.Children.Add(row);
        dlg.Content = stack;
        // Blocks until the dialog closes, so accepted is final when it is returned.
        dlg.ShowDialog();
        return accepted;
    }

    private void OnAppLanguageChanged() => Dispatcher.Invoke(() =>
    {
        ApplyUsageLabels();
        _path.Bind(_config, _tunnel);
        PaintUsageToggles();
        Refresh();
    });

    /// Usage panel + window title follow the app language (on load and
    /// immediately from OnAppLanguageChanged), not only at window construction.
    private void ApplyUsageLabels()
    {
        Title = UsageUi.WindowTitle;
        RangeSession.Content = UsageUi.Session;
        RangeHistory.Content = UsageUi.History;
        CopyUsage.Content = UsageUi.Copy;
        ClearHistory.Content = UsageUi.Clear;
    }

    /// Active Session/History is tinted the accent colour, idle one dulled.
    private void PaintUsageToggles()
    {
        var accent = new System.Windows.Media.SolidColorBrush(ColorIn);
        var dull = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x99));
        // New brushes are made on every call. Only the active tab gets the accent colour.
        RangeSession.Foreground = _usageRange == 0 ? accent : dull;
        RangeHistory.Foreground = _usageRange == 1 ? accent : dull;
    }

    /// Copies the visible usage ranking to the clipboard: header lines
    /// (window title, then Session/History) then one "host<TAB>bytes"
    /// row per site, largest first — paste-ready for a spreadsheet.
    private void OnCopyUsage(object sender, RoutedEventArgs e)
    {
        var text = UsageExportText();
        // With no sites the clipboard and status text are left as they were.
        if (text.Length == 0) return;
        System.Windows.Clipboard.SetText(text);
        StatusText.Text = UsageUi.Copied;
    }

    private string UsageExportText()
    {
        var sites = CurrentSites();
        if (sites.Count == 0) return "";
        var rangeName = _usageRange == 1 ? UsageUi.History : UsageUi.Session;
        return string.Join("\n", new[] { UsageUi.WindowTitle, rangeName }
            .Concat(sites.Select(s => $"{s.Host}\t{FormatBytes(s.Total)}")));
    }

    /// The ranking the panel currently shows: merged files or this session.
    private List<UsageHistory.Site> CurrentSites()
    {
        // Equal totals are ordered by LastSeen, newest first, so ties do not shuffle between
        // refreshes.
        var sites = (_usageRange == 1 ? UsageHistory.MergedSites() : _sampler.SessionSites)
            .OrderByDescending(s => s.Total)
            .ThenByDescending(s => s.LastSeen)
            .ToList();
        var hot = HoverHosts();
        if (hot.Count == 0)
            return sites;
        // Hoisting reorders rows — never drop one from the panel or export.
        return sites.Where(s => hot.Contains(s.Host)).Concat(sites.Where(s => !hot.Contains(s.Host))).ToList();
    }

    private HashSet<string> HoverHosts() =>
        _usageRange == 0 && _hoverSample is { } h && h >= 0 && h < _sampler.Talkers.Length
            ? _sampler.Talkers[h].ToHashSet() : new HashSet<string>();

    private void OnChartMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Mapping a position to a sample needs at least two samples to span the width.
        if (ChartCanvas.ActualWidth <= 0 || _sampler.InHistory.Length < 2) return;
        var x = e.GetPosition(ChartCanvas).X;
        // Maps the cursor x back to a sample index, inverting the x formula in BuildPoints. With
        // PlotWidth 470 and 60 samples, x = 235 gives 235 / 470 × 59 = 29.5, which rounds to 30.
        var idx = (int)Math.Round(x / PlotWidth * (_sampler.InHistory.Length - 1));
        // The cursor can sit in the DotMargin gap right of PlotWidth. There, x = 475 gives about
        // 59.6, which rounds to 60, so it is clamped to the last index, 59.
        idx = Math.Clamp(idx, 0, _sampler.InHistory.Length - 1);
        // Mouse moves within one sample's column change nothing, so the usage list is not rebuilt
        // for every pixel.
        if (_hoverSample == idx)
            return;
        _hoverSample = idx;
        UpdateHoverLine();
        RenderUsage();
    }

    private void OnChartMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Skips the re-render when the cursor leaves without ever having hovered a sample.
        if (_hoverSample is null)
            return;
        _hoverSample = null;
        UpdateHoverLine();
        RenderUsage();
    }

    /// Positions the vertical hover guide at _hoverSample's x.
    private void UpdateHoverLine()
    {
        var w = ChartCanvas.ActualWidth;
        var h = ChartCanvas.ActualHeight;
        // With fewer than two samples the divisor below would be zero, so the guide is hidden
        // instead.
        if (_hoverLine is null || w <= 0 || h <= 0 || _hoverSample is not { } idx || _sampler.InHistory.Length < 2)
        {
            if (_hoverLine is not null) _hoverLine.Visibility = Visibility.Collapsed;
            return;
        }
        // Must match BuildPoints' x spacing, so the guide lands exactly on the hovered sample.
        var x = idx / (double)(_sampler.InHistory.Length - 1) * PlotWidth;
        _hoverLine.X1 = _hoverLine.X2 = x;
        _hoverLine.Y1 = 0; _hoverLine.Y2 = h;
        _hoverLine.Visibility = Visibility.Visible;
    }

    /// Fills the usage list with the current ranking; hosts active at the
    /// hovered sample are highlighted.
    private void RenderUsage()
    {
        var sites = CurrentSites();
        var hot = HoverHosts();
        UsageList.Items.Clear();
        if (sites.Count == 0)
        {
            // A single plain string item stands in for the empty list.
            UsageList.Items.Add(UsageUi.Empty);
        }
        else
        {
            var highlight = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x48, ColorIn.R, ColorIn.G, ColorIn.B));
            foreach (var site in sites)
            {
                UsageList.Items.Add(new ListBoxItem
                {
                    Content = $"{site.Host}  {FormatBytes(site.Total)}",
                    Background = hot.Contains(site.Host) ? highlight : System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(6, 2, 6, 2),
                });
            }
        }
        // Copy is enabled only when there are rows to export.
        CopyUsage.IsEnabled = sites.Count > 0;
        // Clear is shown on both tabs and acts on whichever tab is active.
        ClearHistory.Visibility = Visibility.Visible;
    }

    /// "bytes" → "12 KB" / "3.4 MB"; sub-KB stays in raw bytes. The format is
    /// also the export's human-readable figure, so dashboard and copy agree.
    private static string FormatBytes(long bytes)
    {
        // For example, 512 gives "512 B", 1536 gives "1.5 KB", and 1048576 gives "1.0 MB".
        if (bytes < 1024) return $"{bytes} B";
        return bytes < 1024 * 1024
            ? $"{bytes / 1024.0:0.0} KB"
            : $"{bytes / (1024.0 * 1024):0.0} MB";
    }

    /// Rebuilds every shape from the current sample history.
    private void Redraw()
    {
        var w = ChartCanvas.ActualWidth;
        var h = ChartCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Shared scale: both lines on the same Y axis, so incoming and
        // outgoing rates can be compared at a glance. Floor of 1 byte/s
        // when the tunnel is idle.
        var maxRate = Math.Max(1.0, Math.Max(Max(_sampler.InHistory), Max(_sampler.OutHistory)));
        // Plot area excludes the right-hand DotMargin gap: samples spread
        // across plotWidth, leaving room for the "current" dots so they
        // never clip against the canvas edge.
        var plotWidth = Math.Max(1.0, w - DotMargin);
        var inPts = BuildPoints(_sampler.InHistory, maxRate, plotWidth, h);
        var outPts = BuildPoints(_sampler.OutHistory, maxRate, plotWidth, h);

        _inLine.Points = new System.Windows.Media.PointCollection(inPts);
        _outLine.Points = new System.Windows.Media.PointCollection(outPts);

        // Area = line + straight closing edges to the bottom corners;
        // double as the fill polygon so there's no second point list to keep
        // in sync.
        _inArea.Points = new System.Windows.Media.PointCollection(ClosePath(inPts, h));
        _outArea.Points = new System.Windows.Media.PointCollection(ClosePath(outPts, h));

        // The dots need a newest point to sit on. The hover guide needs two samples anyway, so
        // skipping it here loses nothing.
        if (inPts.Count == 0 || outPts.Count == 0) return;
        var (inY, outY) = SeparateDots(
            inPts[^1].Y, outPts[^1].Y, DotRadius, DotRadius, h - DotRadius);
        // Dots sit at plotWidth, where the newest sample lands once there are two or more samples.
        PositionDotHost(_inDotHost, plotWidth, inY);
        PositionDotHost(_outDotHost, plotWidth, outY);

        UpdateHoverLine();
    }

    private static double Max(double[] arr)
    {
        var m = 0.0;
        foreach (var v in arr)
            if (v > m) m = v;
        return m;
    }

    /// X spread across plotWidth (the canvas's width minus DotMargin), so the
    /// newest point leaves room for its "current" dot instead of clipping at
    /// the right edge. Y inverted (bigger value = higher on screen).
    private static List<System.Windows.Point> BuildPoints(double[] history, double maxRate, double w, double h)
    {
        var pts = new List<System.Windows.Point>(history.Length);
        for (var i = 0; i < history.Length; i++)
        {
            // A lone sample goes at x = 0, which avoids dividing by zero.
            var x = history.Length <= 1 ? 0.0 : i / (double)(history.Length - 1) * w;
            // Y is inverted. For example, with h = 200 and maxRate = 1000, a value of 250 sits at
            // y = 150, and maxRate itself sits at the top.
            var y = h - (history[i] / maxRate) * h;
            pts.Add(new System.Windows.Point(x, y));
        }
        return pts;
    }

    /// Copy of the line with two bottom corners appended, for use as a closed
    /// fill polygon. Empty input stays empty (nothing has been sampled yet).
    private static List<System.Windows.Point> ClosePath(List<System.Windows.Point> pts, double h)
    {
        // An empty line gets no corners, so the fill polygon stays empty too.
        if (pts.Count == 0) return pts;
        return new List<System.Windows.Point>(pts)
        {
            new(pts[^1].X, h),   // bottom-right
            new(pts[0].X, h),    // bottom-left
        };
    }

    /// Pins a dot host's center to (x, y) via Canvas attached properties,
    /// using the host's fixed Width/Height.
    private static void PositionDotHost(Grid host, double x, double y)
    {
        // Offsets by half the host size. With a 20 px host, the center lands on (x, y) at x − 10,
        // y − 10.
        Canvas.SetLeft(host, x - host.Width / 2);
        Canvas.SetTop(host, y - host.Height / 2);
    }

    /// Keeps the "current" dots from overlapping when the two rates are close
    /// in value: spreads them around their midpoint and keeps them inside
    /// [top, bottom], preserving which one sits higher.
    private static (double, double) SeparateDots(
        double inY, double outY, double radius, double top, double bottom)
    {
        // With DotRadius 3 the dots need 7 px between centers. For example, inY = 50 and outY = 52
        // become 47.5 and 54.5 around their midpoint of 51.
        var minGap = radius * 2 + 1;
        if (Math.Abs(outY - inY) >= minGap)
            return (inY, outY);

        // Spread both around their midpoint by minGap, then shift the pair
        // back inside the bounds if needed.
        var lo = (inY + outY) / 2 - minGap / 2;
        var hi = lo + minGap;
        // Shift the pair down when it pokes above top. For example, 2 and 4 become 3 and 10.
        if (lo < top) { hi += top - lo; lo = top; }
        if (hi > bottom) { lo -= hi - bottom; hi = bottom; }

        // Keeps the in dot above the out dot when inY is higher. On an exact tie, the in dot takes
        // the upper slot.
        return inY <= outY ? (lo, hi) : (hi, lo);
    }

    private static string FormatRate(double bytesPerSec)
    {
        // For example, 512.4 gives "512 B/s", and 1536 gives "1.5 KB/s".
        if (bytesPerSec < 1024) return $"{bytesPerSec:0} B/s";
        if (bytesPerSec < 1024 * 1024) return $"{bytesPerSec / 1024:0.0} KB/s";
        return $"{bytesPerSec / (1024 * 1024):0.0} MB/s";
    }
}
