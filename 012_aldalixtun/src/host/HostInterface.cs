namespace aldalix.tun.host;

/// <summary>A network interface by name and, where the OS reports one, its index (0 when unknown).</summary>
public sealed class HostInterface
{
    public string Name { get; init; } = string.Empty;
    public int Index { get; init; }
}
