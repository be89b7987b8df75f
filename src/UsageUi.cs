/*
 * Each property calls Loc.T again on every read rather than storing the text, so a caller gets
 * whatever Loc.T returns at that moment.
 */
namespace PhantomTunnel;

/// <summary>The bandwidth window's texts, in the current language.</summary>
internal static class UsageUi
{
    public static string WindowTitle => Loc.T("Phantom Tunnel — Bandwidth");
    public static string Session => Loc.T("Session");
    public static string History => Loc.T("History");
    public static string Copy => Loc.T("Copy");
    public static string Clear => Loc.T("Clear");
    public static string NoStats => Loc.T("Connected, but the tunnel reports no statistics.");
    public static string Waiting => Loc.T("Waiting for the tunnel…");
    public static string Cleared => Loc.T("Cleared.");
    public static string ClearTitle => Loc.T("Clear usage");
    public static string ClearConfirm => Loc.T("Clear the list of sites shown? This cannot be undone.");
    public static string Cancel => Loc.T("Cancel");
    public static string Copied => Loc.T("Copied.");
    public static string Empty => Loc.T("Nothing yet");
}
