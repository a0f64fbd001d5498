namespace Jalvolor.TunnelPools.Transport;

public sealed record PoolRuntimeStatus(Guid DeploymentId, Guid TunnelId, long Version, bool AcceptNewConnections, BackendStatus[] Backends)
{
    public bool OwnsFrontend { get; init; }
    public bool IngressReady { get; init; }
    public Dictionary<Guid, int> HttpPorts { get; init; } = [];
}
