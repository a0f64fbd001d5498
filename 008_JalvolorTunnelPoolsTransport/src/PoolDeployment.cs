namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// One revision of a pool as the relay serves it on a frontend.
/// </summary>
public sealed record PoolDeployment
{
    public Guid DeploymentId { get; init; }
    public string FrontendId { get; init; } = "";
    public PoolDefinition Definition { get; init; } = new();
    public PoolBackendGrant[] Grants { get; init; } = [];
    public string IngressSecret { get; init; } = "";
    public int MaxConnections { get; init; }
    public bool OwnsFrontend { get; init; }
    public bool AcceptNewConnections { get; init; } = true;
    public bool AbortExistingConnections { get; init; }
    public DateTime ExpiresUtc { get; init; }
    /// <summary>Pool-wide rate; 0 or below means unlimited.</summary>
    public long UploadBytesPerSecond { get; init; }
    /// <summary>Pool-wide rate; 0 or below means unlimited.</summary>
    public long DownloadBytesPerSecond { get; init; }
}
