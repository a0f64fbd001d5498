using WelleLia.Interfaces;
using WelleLia.Models;

namespace VlessServer.Configuration;

/// <summary>Settings a VLESS server and its relays run with.</summary>
public class VlessServerOptions
{
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; }
    public List<Guid> Users { get; set; } = new();
    public bool EnableTcp { get; set; } = true;
    public bool EnableUdp { get; set; } = true;
    public bool EnablePlainWs { get; set; } = true;
    public bool VerboseLogging { get; set; }
    public RealityOptions? Reality { get; set; }
    /// <summary>The tunnel the server belongs to (traffic accounting, upstream proxy).</summary>
    public ClientRelayPort? ClientRelayPort { get; set; }
    /// <summary>When set, destinations are reached through this egress instead of directly.</summary>
    public IProxyEgress? ProxyEgress { get; set; }
}

public sealed class RealityOptions
{
    public string PrivateKey { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public int Port { get; set; }
    public string[] ShortIds { get; set; } = [];
}
