namespace Jalvolor.HttpTransport.Records;

/// <summary>
/// The gateway's answer to <see cref="HttpTransportSessionRequest"/>.
/// </summary>
/// <param name="SessionId">Gets or sets the id the duplex body and the close request name.</param>
public sealed record HttpTransportSessionResponse(
    string SessionId);
