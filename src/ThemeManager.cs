/*
 * Puts four frozen solid brushes into Application.Current.Resources under fixed keys, so
 * Initialize needs Application.Current to be set. The surface, primary text and dim text colours
 * are the same values NetworkPathPanel sets in its own code.
 */
using System.Windows;
using System.Windows.Media;

namespace PhantomTunnel;

/// <summary>The app's colours, put into the application's resources for DynamicResource lookups.</summary>
internal static class ThemeManager
{
    public static void Initialize()
    {
        var resources = Application.Current.Resources;
        resources["BackgroundBrush"] = Brush(0x1C, 0x1D, 0x24);
        resources["SurfaceBrush"] = Brush(0x26, 0x27, 0x32);
        resources["PrimaryTextBrush"] = Brush(0xE8, 0xE8, 0xEE);
        resources["TernaryTextBrush"] = Brush(0x8A, 0x8A, 0x99);
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush cannot change, and WPF lets such a brush be used from any thread.
        brush.Freeze();
        return brush;
    }
}
