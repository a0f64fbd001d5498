namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Redirect-style parameters (url, next, return, redirect, ...) pointing at another host.</summary>
public sealed class OpenRedirectRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _redirectParam = CompilePattern(
        @"(?:^|[?&])(url|next|redirect|redirect_uri|redirect_url|return|returnurl|return_to|goto|dest|destination|continue|target)=([^&]+)");

    public override string RuleId => "ADV-008";
    public override string RuleName => "Open Redirect";
    public override string Category => "Advanced";
    public override int Priority => 31;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        foreach (System.Text.RegularExpressions.Match m in _redirectParam.Matches(context.DecodedQueryString))
        {
            var target = m.Groups[2].Value.Trim();
            if (target.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || target.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(Match(10, "Script URL in redirect parameter " + m.Groups[1].Value, target));
                break;
            }
            var host = target.StartsWith("//") || target.StartsWith("\\\\") || target.StartsWith("/\\")
                ? target.TrimStart('/', '\\').Split('/', '\\', '?', '#')[0]
                : Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.Host : null;
            if (host is not null && host.Length > 0 &&
                !host.Equals(context.Host, StringComparison.OrdinalIgnoreCase) &&
                !host.EndsWith("." + context.Host, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(Match(6, "Redirect parameter " + m.Groups[1].Value + " points to another host", target));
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
