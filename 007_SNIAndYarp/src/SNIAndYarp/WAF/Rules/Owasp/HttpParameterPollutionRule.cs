namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>The same query parameter repeated (ignoring array-style names such as a[]) or more than 100 parameters.</summary>
public sealed class HttpParameterPollutionRule : RuleBase
{
    public override string RuleId => "ADV-014";
    public override string RuleName => "HTTP Parameter Pollution";
    public override string Category => "Advanced";
    public override int Priority => 32;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var query = context.HttpContext.Request.Query;
        if (query.Count > 100)
            matches.Add(Match(5, $"{query.Count} query parameters", context.QueryString));
        foreach (var (name, values) in query)
        {
            if (values.Count > 1 && !name.EndsWith("[]", StringComparison.Ordinal))
            {
                matches.Add(Match(values.Count > 3 ? 6 : 3, $"Parameter '{name}' repeated {values.Count} times", name + "=" + values.ToString()));
                break;
            }
        }
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = "QueryString"
    };
}
