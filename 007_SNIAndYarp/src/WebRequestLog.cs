/*
 * Request record stored by MessagePack as an array in which each Key number is the member's
 * position; changing or reusing a number makes earlier stored data read into the wrong members.
 */
using MessagePack;

[MessagePackObject(false)]
public class WebRequestLog
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid UserRelayGuidId { get; set; }

    [Key(2)]
    public DateTime RequestDate { get; set; }

    [Key(3)]
    public string? RequestIp { get; set; }

    [Key(4)]
    public string? ClientIp { get; set; }

    [Key(5)]
    public string? Destination { get; set; }

    [Key(6)]
    public string? TokenName { get; set; }

    [Key(7)]
    public string? ProtocolType { get; set; }

    [Key(8)]
    public string? Path { get; set; }

    [Key(9)]
    public string? Host { get; set; }

    /// <summary>
    /// Starts empty, so records whose array ends before position 10 read back with no headers
    /// rather than null.
    /// </summary>
    [Key(10)]
    public Dictionary<string, string> Headers { get; set; } = new();

    [Key(11)]
    public string? Body { get; set; }

    [Key(12)]
    public string? Method { get; set; }

    [Key(13)]
    public string? QueryString { get; set; }

    [Key(14)]
    public WebResponseLog? WebResponseLog { get; set; }
}
