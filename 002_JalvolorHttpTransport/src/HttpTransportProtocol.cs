namespace Jalvolor.HttpTransport;

using System.Text.Json;

/// <summary>
/// JSON settings of the transport's discovery and session messages: camelCase names, read
/// case-insensitively.
/// </summary>
public static class HttpTransportProtocol
{
    public static JsonSerializerOptions JsonOptions { get; } = HttpTransportJsonContext.Default.Options;
}
