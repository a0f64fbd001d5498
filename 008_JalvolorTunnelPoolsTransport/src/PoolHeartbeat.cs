namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Sent by a backend agent on its "health" channel at least every 20 seconds; Sequence rises
/// strictly per connection.
/// </summary>
public sealed record PoolHeartbeat(long Sequence, bool Ready, int HttpPort);
