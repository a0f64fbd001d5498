namespace Jalvolor.HttpTransport.Records;

/// <summary>
/// Opens one transport session at a gateway.
/// </summary>
/// <param name="Transport">Gets or sets the session kind, "tcp" or "udp".</param>
/// <param name="Port">Gets or sets the backend port behind the gateway.</param>
public sealed record HttpTransportSessionRequest(
    string Transport,
    int Port);
