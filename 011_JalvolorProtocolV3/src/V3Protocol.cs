using System.Text.Json;

namespace Jalvolor.ProtocolV3;

/// <summary>
/// Constants shared by both ends of the V3 control protocol: the 4-byte frame magic (the version
/// byte follows at index 4) and the JSON options of every payload.
/// </summary>
public static class V3Protocol
{
    public static readonly byte[] Magic = "JV3\0"u8.ToArray();

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
