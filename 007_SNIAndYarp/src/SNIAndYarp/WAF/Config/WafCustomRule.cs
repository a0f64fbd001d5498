namespace SNIAndYarp.WAF.Config;

/// <summary>
/// A user-defined match on one request field (Url, Path, QueryString, UserAgent, Body, Referer,
/// Method, Header:Name, Cookie:Name) with contains/equals/startswith/endswith/regex.
/// </summary>
public sealed class WafCustomRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom Rule";
    public bool Enabled { get; set; } = true;
    public string Field { get; set; } = "Url";
    public string MatchType { get; set; } = "Contains";
    public string MatchValue { get; set; } = string.Empty;
    public WafAction Action { get; set; } = WafAction.Block;
    public int Score { get; set; } = 10;
    public bool Negate { get; set; }
}
