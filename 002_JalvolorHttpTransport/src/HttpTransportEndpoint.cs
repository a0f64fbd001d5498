using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalvolor.HttpTransport;

/// <summary>
/// Represents an HTTP transport endpoint returned by a discovery server.
/// </summary>
/// <param name="Url">Gets or sets the transport URL.</param>
/// <param name="Version">Gets or sets the endpoint version.</param>
/// <param name="Tcp">Gets or sets a value indicating whether TCP transport is supported.</param>
/// <param name="Udp">Gets or sets a value indicating whether UDP transport is supported.</param>
/// <param name="Mode">Gets or sets the selected transport mode.</param>
/// <param name="FallbackUrls">Optional scheme-specific fallback URLs tried after <paramref name="Url"/>.</param>
public sealed record HttpTransportEndpoint(
    string Url,
    int Version,
    bool Tcp,
    bool Udp,
    string Mode = "auto",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? FallbackUrls = null);
