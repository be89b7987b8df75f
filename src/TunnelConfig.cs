namespace PhantomTunnel;

/// <summary>Everything the app keeps between runs; ConfigStore reads and writes it as JSON.</summary>
public sealed class TunnelConfig
{
    // Connection
    public string Server { get; set; } = "api2.tunnel-host.example:8446";
    public string KeyHex { get; set; } = "";
    public string Token { get; set; } = "";
    public string? AuthProxyPort { get; set; }
    public string Transport { get; set; } = "ws";
    public string Obfs { get; set; } = "none";
    public string WsPath { get; set; } = "/vpn";
    public bool TlsEnabled { get; set; } = true;
    public bool TlsSkipVerify { get; set; }
    public string SocksAddr { get; set; } = "127.0.0.1:1080";
    /// <summary>"tun" or "socks"; the kill switch, tracker blocking and bypass list apply in tun only.</summary>
    public string Mode { get; set; } = "tun";
    public string RealityPublicKey { get; set; } = "";
    public string RealityShortID { get; set; } = "";
    public string RealityServerName { get; set; } = "";
    public string RealityFingerprint { get; set; } = "chrome";

    // Account
    public string LastEmail { get; set; } = "";
    /// <summary>Set when the server bound this device's key instead of issuing a token.</summary>
    public bool KeySession { get; set; }
    public bool KeyFirst { get; set; }
    /// <summary>The key this device joined with by invite; empty when it never joined.</summary>
    public string DeviceKeyHex { get; set; } = "";
    public bool IsAdmin { get; set; }
    public string DiscoveryUrl { get; set; } = "";
    public string ReportUrl { get; set; } = "";
    public string FleetConsoleUrl { get; set; } = "";

    // Routing
    public string CoordUrl { get; set; } = "";
    public bool AllowManagedRoutes { get; set; }
    public bool KillSwitch { get; set; }
    public bool BlockTrackers { get; set; }
    /// <summary>Comma-separated hosts that go direct.</summary>
    public string BypassDomains { get; set; } = "";

    // Networks
    /// <summary>Networks the server assigned at sign-in.</summary>
    public List<NetworkOption> Networks { get; set; } = new();
    /// <summary>Networks joined by invite.</summary>
    public List<NetworkOption> JoinedNetworks { get; set; } = new();
    /// <summary>The primary network the tunnel runs through; empty for plain VPN.</summary>
    public string NetworkId { get; set; } = "";
    /// <summary>Further networks kept up beside the primary one.</summary>
    public List<string> ExtraNetworkIds { get; set; } = new();

    // Bypass profiles
    public Dictionary<string, List<string>> BypassProfiles { get; set; } = new();
    public Dictionary<string, long> BypassProfileTimes { get; set; } = new();
    public Dictionary<string, long> BypassProfileDeleted { get; set; } = new();
    public string ActiveBypassProfile { get; set; } = "";
    public List<BypassProfiles.BaseList> BypassBaseLists { get; set; } = new();
    public string BypassCountry { get; set; } = "";
    public bool BypassCanEditBase { get; set; }
    public Dictionary<string, Dictionary<string, List<string>>> BypassSuggested { get; set; } = new();

    // Bootstrap manifest
    public string BootManifest { get; set; } = "";
    public long BootGeneration { get; set; }
    public DateTimeOffset? BootFetchedAt { get; set; }
    public string BootSource { get; set; } = "";

    /// <summary>A token or a key session.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSession => !string.IsNullOrWhiteSpace(Token) || KeySession;

    /// <summary>AuthProxyPort, else 8445.</summary>
    public string EffectiveAuthProxyPort() =>
        string.IsNullOrWhiteSpace(AuthProxyPort) ? "8445" : AuthProxyPort.Trim();

    /// <summary>"https://host:port" of the auth proxy for Server; empty without a server.</summary>
    public string EffectiveAuthURL()
    {
        var host = JoinHost();
        return host.Length == 0 ? "" : $"https://{host}:{EffectiveAuthProxyPort()}";
    }

    public string EffectiveWsPath()
    {
        var path = (WsPath ?? "").Trim();
        if (path.Length == 0 || path == "/") return "/vpn";
        return path.StartsWith('/') ? path : "/" + path;
    }

    /// <summary>Server's host alone: no scheme, port or path.</summary>
    public string JoinHost()
    {
        var host = (Server ?? "").Trim();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        var slash = host.IndexOf('/');
        if (slash >= 0) host = host[..slash];
        // "[::1]:8446" keeps its brackets; "host:8446" loses the port.
        var colon = host.LastIndexOf(':');
        if (colon >= 0 && (host.IndexOf(':') == colon || host[..colon].EndsWith(']'))) host = host[..colon];
        return host;
    }

    /// <summary>
    /// Keeps a network joined by invite. It becomes the primary one when none is chosen and it
    /// carries the internet; otherwise it is kept up beside the primary one.
    /// </summary>
    public void RememberJoinedNetwork(string id, string name, string kind)
    {
        if (string.IsNullOrEmpty(id)) return;
        JoinedNetworks.RemoveAll(n => n.Id == id);
        JoinedNetworks.Add(new NetworkOption { Id = id, Name = name ?? "", Kind = kind ?? "" });
        if (string.IsNullOrEmpty(NetworkId) && CarriesInternet(kind)) SelectPrimary(id);
        else if (id != NetworkId) SetExtraEnabled(id, true);
    }

    /// <summary>Every network this device is in: the assigned ones, then the joined ones.</summary>
    public List<NetworkOption> JoinedOverlays()
    {
        var all = new List<NetworkOption>();
        foreach (var n in Networks.Concat(JoinedNetworks))
            if (!string.IsNullOrEmpty(n.Id) && all.All(o => o.Id != n.Id)) all.Add(n);
        return all;
    }

    /// <summary>The networks that can be the primary one: those that carry the internet.</summary>
    public List<NetworkOption> InternetCapableOverlays() =>
        JoinedOverlays().Where(n => CarriesInternet(n.Kind)).ToList();

    public bool IsOverlayActive(string id) =>
        !string.IsNullOrEmpty(id) && (id == NetworkId || ExtraNetworkIds.Contains(id));

    public void SetExtraEnabled(string id, bool on)
    {
        ExtraNetworkIds.Remove(id);
        if (on && !string.IsNullOrEmpty(id)) ExtraNetworkIds.Add(id);
    }

    /// <summary>Makes id the primary network ("" for none); it is no longer an extra.</summary>
    public void SelectPrimary(string id)
    {
        NetworkId = id ?? "";
        ExtraNetworkIds.Remove(NetworkId);
    }

    /// <summary>The -extra-networks value: the joined extras other than the primary one.</summary>
    public string ExtraNetworksFlag()
    {
        var joined = JoinedOverlays().Select(n => n.Id).ToHashSet();
        return string.Join(",", ExtraNetworkIds.Where(id => id != NetworkId && joined.Contains(id)).Distinct());
    }

    /// <summary>The primary network's kind, or "" with none.</summary>
    public string PrimaryKind() =>
        string.IsNullOrEmpty(NetworkId) ? "" : JoinedOverlays().FirstOrDefault(n => n.Id == NetworkId)?.Kind ?? "";

    public static string KindDescription(string? kind) => kind switch
    {
        "devices" => Loc.T("your devices only"),
        "segment" => Loc.T("one network segment"),
        _ => Loc.T("internet and your devices"),
    };

    static bool CarriesInternet(string? kind) => kind is not ("devices" or "segment");
}
