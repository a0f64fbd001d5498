namespace Jalvolor.ProtocolV3;

/// <summary>
/// One generation of a tunnel backend within one control session.
/// </summary>
public sealed record TunnelBackendIdentity
{
    public Guid SessionId { get; init; }
    public Guid TunnelId { get; init; }
    public Guid BackendId { get; init; }
    public Guid Generation { get; init; }
    public long Epoch { get; init; }
    public long PoolVersion { get; init; }
}

/// <summary>
/// Body of PrepareTunnelBackendV1.
/// </summary>
public sealed record PrepareTunnelBackend
{
    public int ContractVersion { get; init; }
    public TunnelBackendIdentity Identity { get; init; } = null!;
    public TunnelBackendTransport Transport { get; init; }
    public string LocalHost { get; init; } = string.Empty;
    public int LocalPort { get; init; }
}

/// <summary>
/// Body of StopTunnelBackendV1 and ProbeTunnelBackendV1.
/// </summary>
public sealed record TunnelBackendCommand
{
    public int ContractVersion { get; init; }
    public TunnelBackendIdentity Identity { get; init; } = null!;
}

/// <summary>
/// Reply to every tunnel backend command.
/// </summary>
public sealed record TunnelBackendStatus
{
    public TunnelBackendIdentity Identity { get; init; } = null!;
    public string State { get; init; } = string.Empty;
    public bool DataPlaneReady { get; init; }
    public DateTime ObservedUtc { get; init; }
    public string? ProbeError { get; init; }
    public bool? LocalTcpReachable { get; init; }
}
