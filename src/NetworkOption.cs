namespace PhantomTunnel;

/// <summary>A network this device can use: one the server assigned, or one joined by invite.</summary>
public sealed class NetworkOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"devices", "segment", or anything else for a network that carries the internet.</summary>
    public string Kind { get; set; } = "";
}
