namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Where and how an ingress client reaches a pool's relay: the relay's TLS endpoint, its pinned
/// certificate hash (hex) and the deployment's ingress secret.
/// </summary>
public sealed record PoolIngressEndpoint(string Host, int Port, string CertificateSha256, Guid DeploymentId, string Secret);
