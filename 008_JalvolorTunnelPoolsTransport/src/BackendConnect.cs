namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// First message on every connection to the relay. A backend agent sends its grant (BackendId,
/// Generation, Epoch, Secret); an ingress client sends the deployment's ingress secret and its
/// request; an adaptive data socket adds its pool binding.
/// </summary>
public sealed record BackendConnect
{
    public Guid DeploymentId { get; init; }
    public Guid BackendId { get; init; }
    public Guid Generation { get; init; }
    public long Epoch { get; init; }
    public string Secret { get; init; } = "";
    public PoolStreamRequest? Ingress { get; init; }
    public AdaptivePoolBinding? Adaptive { get; init; }
}
