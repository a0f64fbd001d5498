namespace SNIAndYarp.WAF.Logging;

/// <summary>Lightweight copy of a WafRuleMatch kept inside a WafEventLog.</summary>
public sealed class WafRuleMatchLog
{
    public string RuleId { get; set; } = string.Empty;
    public string RuleName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int Score { get; set; }
    public string Description { get; set; } = string.Empty;
    public string MatchedField { get; set; } = string.Empty;
    public string MatchedValue { get; set; } = string.Empty;
}
