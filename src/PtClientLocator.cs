using System.IO;

namespace PhantomTunnel;

/// <summary>Finds the tunnel core next to the app.</summary>
public static class PtClientLocator
{
    /// <summary>pt-client.exe (pt-client off Windows) in the app's folder, or null.</summary>
    public static string? FindBinary()
    {
        var path = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "pt-client.exe" : "pt-client");
        return File.Exists(path) ? path : null;
    }
}
