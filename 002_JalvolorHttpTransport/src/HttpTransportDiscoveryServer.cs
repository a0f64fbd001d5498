namespace Jalvolor.HttpTransport;

/// <summary>
/// Represents a transport endpoint group for one discovery host.
/// </summary>
/// <param name="Host">Gets or sets the control-server host.</param>
/// <param name="HttpTransport">Gets or sets the HTTP transport endpoint.</param>
public sealed record HttpTransportDiscoveryServer(
    string Host,
    HttpTransportEndpoint HttpTransport);
