namespace SNIAndYarp.Services;

/// <summary>Settings and route tables of the SNI router; route keys compare without case.</summary>
public class SniRouterOptions
{
    public Dictionary<string, RouteConfigForSNI> Routes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RouteConfigForSNI> PrefixRoutes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public BackendEndpoint? DefaultBackend { get; set; }
    public RealityRouteConfig? RealityRoutes { get; set; }
    public int ListenPort { get; set; } = 443;
    public int Backlog { get; set; } = 512;
    public int PendingConnectionCapacity { get; set; } = 4096;
    /// <summary>Zero means no limit on connections handled at once.</summary>
    public int MaxConcurrentConnections { get; set; }
    public int PeekBufferSize { get; set; } = 8192;
    public TimeSpan PeekTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public bool ForwardUnknownSniToOrigin { get; set; }
    public int OriginForwardPort { get; set; } = 443;
}
