/*
 * Defines the go-away control message and turns client-sent event bodies into payloads the server
 * can use. BindBody parses the raw JSON body and checks it by process name. It then serializes a
 * new object that puts the registered token first, so only the fields listed for that process are
 * taken from the client. Bodies over 16 KiB, invalid IP reports and unknown processes raise
 * V3ProtocolException.
 */
using System.Text.Json.Serialization;

namespace Jalvolor.ProtocolV3;

public sealed class V3GoAway
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;
    [JsonPropertyName("retry_after_ms")]
    public int RetryAfterMs { get; set; }
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class V3ClientEvent
{
    public const string Capability = "client-events-v1";
    public const string IpHistoryCapability = "client-event-ip-history-v1";
    public const string InsertProxyIpHistory = "InsertProxyIpHistory";

    [JsonPropertyName("command_id")]
    public Guid CommandId { get; set; }
    [JsonPropertyName("process")]
    public string Process { get; set; } = string.Empty;
    [JsonPropertyName("body")]
    public byte[] Body { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Only IP-history reports are best effort, and every other process returns false.
    /// </summary>
    public bool IsBestEffort => Process == InsertProxyIpHistory;
    /// <summary>
    /// IP-history events keep the client's id when it is non-empty. Every other event, and an empty
    /// id, gets a fresh Guid on each call.
    /// </summary>
    public Guid BindCommandId() => Process == InsertProxyIpHistory && CommandId != Guid.Empty ? CommandId : Guid.NewGuid();

    public byte[] BindBody(string registeredToken)
    {
        // The size check runs before parsing, so a 16385-byte body is rejected unparsed. Malformed
        // JSON throws from JsonDocument.Parse rather than as V3ProtocolException.
        if (Body.Length > 16 * 1024) throw new V3ProtocolException("Client event is too large.");
        using var document = System.Text.Json.JsonDocument.Parse(Body);
        var root = document.RootElement;
        // Only Item4 comes from the client body, and GetProperty throws if it is missing.
        if (Process == "GetDomain") return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Item1 = registeredToken, Item2 = "", Item3 = 0, Item4 = root.GetProperty("Item4").GetString() });
        // IsFirstRunAfterLogin is always the string "False" and IsContainer always false, whatever
        // the client sent.
        if (Process == "OsNameAndVersion") return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Name = root.GetProperty("Name").GetString(), ClientVersion = root.GetProperty("ClientVersion").GetString(), IsFirstRunAfterLogin = "False", IsContainer = false });
        if (Process == InsertProxyIpHistory)
        {
            string? ip = null;
            var health = true;
            // Names match case-insensitively, and a repeated name lets the last value win. A
            // non-string IP resets ip to null, while a non-boolean IsHealth leaves health at true.
            foreach (var p in root.EnumerateObject())
            {
                if (p.Name.Equals("IP", StringComparison.OrdinalIgnoreCase)) ip = p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() : null;
                else if (p.Name.Equals("IsHealth", StringComparison.OrdinalIgnoreCase) && (p.Value.ValueKind == System.Text.Json.JsonValueKind.True || p.Value.ValueKind == System.Text.Json.JsonValueKind.False)) health = p.Value.GetBoolean();
            }
            ip = ip?.Trim();
            if (string.IsNullOrEmpty(ip) || ip.Length > 64 || !System.Net.IPAddress.TryParse(ip, out var parsed)) throw new V3ProtocolException("Invalid IP report.");
            if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Item1 = registeredToken, Item2 = parsed.ToString(), Item3 = health });
        }
        throw new V3ProtocolException("Unsupported client event.");
    }
}
