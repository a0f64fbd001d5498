namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Header of one relayed stream: its kind ("tcp", "udp", "connect" or "control") and the client
/// it comes from; proxy pools also carry the parsed proxy request.
/// </summary>
public sealed record PoolStreamRequest(string Kind, string SourceAddress, int SourcePort)
{
    /// <summary>The HTTP proxy request line and headers, replayed to an HTTP proxy backend.</summary>
    public string? FirstRequest { get; init; }
    public string? DestinationHost { get; init; }
    public int DestinationPort { get; init; }
    /// <summary>The SOCKS5 command: 1 connect, 3 UDP associate.</summary>
    public int ProxyCommand { get; init; }
}
