namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Admission of one backend generation to a deployment.
/// </summary>
public sealed record PoolBackendGrant(Guid BackendId, Guid Generation, long Epoch, string Secret);
