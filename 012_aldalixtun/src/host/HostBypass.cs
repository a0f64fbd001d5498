namespace aldalix.tun.host;

/// <summary>A destination that keeps using the physical network: the host, its gateway (null for an
/// on-link route) and the interface.</summary>
public sealed class HostBypass
{
    public string Destination { get; init; } = string.Empty;
    public string? Gateway { get; init; }
    public HostInterface Interface { get; init; } = new();
}
