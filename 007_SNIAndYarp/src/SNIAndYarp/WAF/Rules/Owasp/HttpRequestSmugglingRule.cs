namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Request smuggling framing: Content-Length together with Transfer-Encoding, obfuscated or repeated framing headers.</summary>
public sealed class HttpRequestSmugglingRule : RuleBase
{
    public override string RuleId => "ADV-011";
    public override string RuleName => "HTTP Request Smuggling";
    public override string Category => "Advanced";
    public override int Priority => 7;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var headers = context.Headers;
        var hasTe = headers.TryGetValue("Transfer-Encoding", out var te);
        var hasCl = headers.TryGetValue("Content-Length", out var cl);
        if (hasTe && hasCl)
            matches.Add(Match(10, "Both Content-Length and Transfer-Encoding present", $"CL={cl}; TE={te}", "Transfer-Encoding"));
        if (hasTe && !te!.Trim().Equals("chunked", StringComparison.OrdinalIgnoreCase))
            matches.Add(Match(8, "Obfuscated or stacked Transfer-Encoding", te, "Transfer-Encoding"));
        if (hasCl && cl!.Contains(','))
            matches.Add(Match(10, "Repeated Content-Length header", cl, "Content-Length"));
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
