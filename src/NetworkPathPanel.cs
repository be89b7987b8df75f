/*
 * Draws three equal boxes from left to right, joined by arrows, each with a bold title and a
 * dimmer detail text. Bind copies the texts from TunnelManager and TunnelConfig into two fields
 * and invalidates the control. OnPaint only reads those fields, so the YOU and SERVER details stay
 * empty until Bind runs, and later tunnel changes show only after another Bind.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PhantomTunnel;

/// <summary>
/// The bandwidth window's path band, display only: YOU (this device's tunnel and overlay
/// addresses) → SERVER (the gateway, else the server's host) → INTERNET (NAT → exit).
/// </summary>
public sealed class NetworkPathPanel : Control
{
    private string _you = "";
    private string _server = "";

    public NetworkPathPanel()
    {
        // Double buffering keeps repaints from flickering, and ResizeRedraw repaints the whole
        // control on resize, because every box width depends on the width.
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(0x26, 0x27, 0x32);
        ForeColor = Color.FromArgb(0xE8, 0xE8, 0xEE);
    }

    /// <summary>Takes the addresses and the gateway from the tunnel and redraws.</summary>
    public void Bind(TunnelConfig config, TunnelManager tunnel)
    {
        var addresses = new List<string>();
        if (!string.IsNullOrEmpty(tunnel.AssignedCidr)) addresses.Add(tunnel.AssignedCidr);
        // Overlay addresses are sorted ordinally so their order stays the same across Binds,
        // whatever the dictionary order is; they follow the assigned CIDR and are joined with two
        // spaces.
        addresses.AddRange(tunnel.OverlayCidrs.Values.OrderBy(v => v, StringComparer.Ordinal));
        _you = string.Join("  ", addresses);
        _server = string.IsNullOrEmpty(tunnel.Gateway) ? config.JoinHost() : Loc.F("gw {0}", tunnel.Gateway);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var stops = new[]
        {
            (Loc.T("YOU"), _you),
            (Loc.T("SERVER"), _server),
            (Loc.T("INTERNET"), Loc.T("NAT → exit")),
        };
        const int gap = 36;
        // For a width of 600: (600 − 2·36) / 3 = 176 per box, so the boxes start at x 0, 212 and
        // 424; Math.Max keeps the width at least 1 on a very narrow control.
        var width = Math.Max(1, (ClientSize.Width - gap * (stops.Length - 1)) / stops.Length);
        var height = ClientSize.Height - 2;
        using var title = new Font(Font, FontStyle.Bold);
        using var text = new SolidBrush(ForeColor);
        using var dim = new SolidBrush(Color.FromArgb(0x8A, 0x8A, 0x99));
        using var border = new Pen(Color.FromArgb(0x5E, 0xC2, 0x99));
        using var arrow = new Pen(Color.FromArgb(0x88, 0x88, 0x99), 2) { CustomEndCap = new AdjustableArrowCap(4, 4) };
        for (var i = 0; i < stops.Length; i++)
        {
            // DrawRectangle covers width + 1 pixels, hence width − 1; starting at y 1 with a
            // height of ClientSize.Height − 2 keeps the top and bottom lines inside the control.
            var box = new Rectangle(i * (width + gap), 1, width - 1, height);
            g.DrawRectangle(border, box);
            var (name, detail) = stops[i];
            g.DrawString(name, title, text, new RectangleF(box.X + 6, box.Y + 6, box.Width - 12, 18));
            g.DrawString(detail, Font, dim, new RectangleF(box.X + 6, box.Y + 26, box.Width - 12, box.Height - 30));
            if (i < stops.Length - 1)
            {
                var y = box.Y + box.Height / 2;
                // The arrow spans the gap with 6 pixels free at each end, so it is 24 pixels long
                // for the 36-pixel gap.
                g.DrawLine(arrow, box.Right + 6, y, box.Right + gap - 6, y);
            }
        }
    }
}
