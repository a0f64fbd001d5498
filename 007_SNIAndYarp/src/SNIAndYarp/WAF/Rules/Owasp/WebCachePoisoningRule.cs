namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Unkeyed headers that rewrite the host, path or method, as used for cache poisoning.</summary>
public sealed class WebCachePoisoningRule : RuleBase
{
    private static readonly string[] _overrideHeaders =
        ["X-Original-URL", "X-Rewrite-URL", "X-HTTP-Method-Override", "X-HTTP-Method", "X-Method-Override", "X-Forwarded-Scheme", "X-Forwarded-Prefix"];

    public override string RuleId => "OWASP-012";
    public override string RuleName => "Web Cache Poisoning";
    public override string Category => "OWASP";
    public override int Priority => 21;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        foreach (var header in _overrideHeaders)
        {
            if (context.Headers.TryGetValue(header, out var value))
                matches.Add(Match(6, "Request-rewriting header " + header, value, "Header:" + header));
        }
        if (context.Headers.TryGetValue("X-Forwarded-Host", out var fwdHost) &&
            !string.Equals(fwdHost.Split(':')[0], context.Host, StringComparison.OrdinalIgnoreCase))
            matches.Add(Match(7, "X-Forwarded-Host differs from Host", fwdHost, "Header:X-Forwarded-Host"));
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
