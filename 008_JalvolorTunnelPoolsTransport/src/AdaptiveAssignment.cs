namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Sent by the relay on an idle adaptive data socket to hand it one stream.
/// </summary>
public sealed record AdaptiveAssignment(Guid DeploymentId, Guid BackendId, Guid Generation, PoolStreamRequest Request);
