namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Cookie abuse: oversized Cookie headers, more cookies than MaxCookieCount, and script or SQL in cookie values.</summary>
public sealed class CookieProtectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _malicious = CompilePattern(@"<\s*script|javascript:|\bunion\b.{0,20}\bselect\b|'\s*or\s+'?\d");

    public override string RuleId => "OWASP-015";
    public override string RuleName => "Cookie Protection";
    public override string Category => "OWASP";
    public override int Priority => 24;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (context.Headers.TryGetValue("Cookie", out var header) && header.Length > 8192)
            matches.Add(Match(5, "Cookie header larger than 8 KiB", header.Length.ToString(), "Cookie"));
        if (context.Config.MaxCookieCount > 0 && context.Cookies.Count > context.Config.MaxCookieCount)
            matches.Add(Match(5, $"More than {context.Config.MaxCookieCount} cookies", context.Cookies.Count.ToString(), "Cookie"));
        foreach (var (name, value) in context.Cookies)
        {
            var decoded = value;
            try { decoded = Uri.UnescapeDataString(value); } catch (UriFormatException) { }
            if (_malicious.IsMatch(decoded))
            {
                matches.Add(Match(10, "Attack payload in cookie " + name, decoded, "Cookie:" + name));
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
