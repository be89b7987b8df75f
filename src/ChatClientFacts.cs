using System.Text.Json.Nodes;

namespace PhantomTunnel;

// Facts about this client reported to the chat: platform, version and tunnel state.
public static class ChatClientFacts {
    /// <summary>
    /// Platform reports "linux" on every OS that is not Windows.
    /// </summary>
    public static JsonObject Payload(TunnelState state) =>
        new() {
            ["platform"] = Platform(),
            ["version"] = Version(),
            ["state"] = StateName(state),
        };

    // Matches the server field: linux or windows.
    public static string Platform() =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows)
            ? "windows"
            : "linux";

    public static string Version() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev";

    public static string StateName(TunnelState state) =>
        state switch {
            TunnelState.Connected => "connected",
            TunnelState.Connecting => "connecting",
            TunnelState.Failed => "failed",
            _ => "disconnected",
        };
}
