using Microsoft.Win32;

namespace PhantomTunnel;

/// <summary>Registers phantomtunnel:// for the current user, so a link starts this exe with the
/// link as its argument.</summary>
internal static class ProtocolRegistration
{
    public static void Ensure()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\phantomtunnel");
            scheme.SetValue("", "URL:Phantom Tunnel");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) { Console.Error.WriteLine("protocol registration: " + ex.Message); }
    }
}
