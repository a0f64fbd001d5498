namespace Jalvolor.HttpTransport;

/// <summary>
/// What a gateway offers, as answered to a capability probe.
/// </summary>
/// <param name="Version">Gets or sets the transport protocol version.</param>
/// <param name="Tcp">Gets or sets a value indicating whether TCP sessions are offered.</param>
/// <param name="Udp">Gets or sets a value indicating whether UDP sessions are offered.</param>
public sealed record HttpTransportCapabilities(
    int Version,
    bool Tcp,
    bool Udp);
