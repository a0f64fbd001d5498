namespace SNIAndYarp.WAF.Logging;

/// <summary>
/// One WAF decision as kept in the per-domain ring buffers and sent in MessagePack form (see
/// GeneratedMessagePackResolver: 17 positional keys; Action travels as ActionCode).
/// </summary>
public sealed class WafEventLog
{
    public DateTime Timestamp { get; set; }
    public string RemoteIp { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public WafAction Action { get; set; }
    public int ActionCode { get => (int)Action; set => Action = (WafAction)value; }
    public int TotalScore { get; set; }
    public string BlockReason { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public double ProcessingTimeMs { get; set; }
    public List<WafRuleMatchLog> Matches { get; set; } = new();
    public Guid UserRelayGuidId { get; set; }
    public string Path { get; set; } = string.Empty;
    public string QueryString { get; set; } = string.Empty;
    public bool HasChallengeToken { get; set; }
    public string Country { get; set; } = string.Empty;
}
