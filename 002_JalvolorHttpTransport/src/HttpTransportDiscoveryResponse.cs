using System.Collections.Generic;

namespace Jalvolor.HttpTransport;

/// <summary>
/// Represents the discovery response returned by the resolved Jalvolor control server.
/// </summary>
/// <param name="Version">Gets or sets the discovery response version.</param>
/// <param name="Servers">Gets or sets available discovery servers.</param>
public sealed record HttpTransportDiscoveryResponse(
    int Version,
    IReadOnlyList<HttpTransportDiscoveryServer> Servers);
