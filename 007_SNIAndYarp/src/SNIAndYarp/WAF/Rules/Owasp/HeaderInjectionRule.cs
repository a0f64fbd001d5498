namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>CRLF injection (response splitting) in the URL and in request header values.</summary>
public sealed class HeaderInjectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _crlf = CompilePattern(@"(%0d|%0a|\r|\n)\s*[\w-]+\s*:");

    public override string RuleId => "OWASP-008";
    public override string RuleName => "HTTP Header Injection";
    public override string Category => "OWASP";
    public override int Priority => 17;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (_crlf.IsMatch(context.RawUrl) || _crlf.IsMatch(context.DecodedQueryString))
            matches.Add(Match(10, "CRLF sequence followed by a header in the URL", context.RawUrl, "Url"));
        foreach (var (name, value) in context.Headers)
        {
            if (value.IndexOfAny(['\r', '\n']) >= 0)
            {
                matches.Add(Match(10, "CR/LF inside header " + name, value, "Header:" + name));
                break;
            }
        }
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
