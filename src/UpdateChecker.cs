using System.Text.Json.Nodes;

namespace PhantomTunnel;

/// <summary>This build's version and the newest client version the server has named.</summary>
internal static class UpdateChecker
{
    /// <summary>The newest client version a config answer named; null until one does.</summary>
    public static Version? Newest { get; private set; }

    /// <summary>This build, as major.minor.build (what ChatClientFacts reports).</summary>
    public static Version OwnBuild()
    {
        var v = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    /// <summary>Whether a newer build than this one has been named.</summary>
    public static bool UpdateAvailable => Newest != null && Newest > OwnBuild();

    /// <summary>Keeps the client version a config answer names (clientVersion, or client_version
    /// in the HTTP form) when it is newer than any kept so far.</summary>
    public static void RememberFrom(JsonObject? answer)
    {
        try
        {
            var text = (answer?["clientVersion"] ?? answer?["client_version"])?.GetValue<string>();
            if (Version.TryParse(text?.Trim().TrimStart('v'), out var v) && (Newest == null || v > Newest))
                Newest = v;
        }
        catch (InvalidOperationException) { }
    }
}
