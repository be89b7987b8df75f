namespace PhantomTunnel;

/// <summary>Where the tunnel stands, as the manager and the chat report it.</summary>
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
}
