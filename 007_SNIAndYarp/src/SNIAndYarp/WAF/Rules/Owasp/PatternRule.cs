using System.Text.RegularExpressions;

namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Base for the signature rules: each (pattern, score, description) row is tried against the
/// decoded and double-decoded path and query, and, where the rule asks for them, the body (up to
/// 64 KiB), the cookie values and a few free-text headers. One match per row is reported, on the
/// first input it hits.
/// </summary>
public abstract class PatternRule : RuleBase
{
    protected sealed record Signature(Regex Pattern, int Score, string Description);

    protected abstract Signature[] Signatures { get; }
    protected virtual bool InspectBody => true;
    protected virtual bool InspectCookies => true;
    protected virtual string[] InspectedHeaders => ["Referer", "User-Agent", "X-Forwarded-For"];

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var inputs = new List<(string Field, string Value)>
        {
            ("Path", context.DecodedPath),
            ("QueryString", context.DecodedQueryString),
        };
        if (context.DoubleDecodedPath != context.DecodedPath) inputs.Add(("Path", context.DoubleDecodedPath));
        if (context.DoubleDecodedQueryString != context.DecodedQueryString) inputs.Add(("QueryString", context.DoubleDecodedQueryString));
        foreach (var header in InspectedHeaders)
            if (context.Headers.TryGetValue(header, out var value)) inputs.Add(("Header:" + header, value));
        if (InspectCookies)
            foreach (var (name, value) in context.Cookies)
                if (!name.StartsWith("_waf", StringComparison.OrdinalIgnoreCase)) inputs.Add(("Cookie:" + name, value));
        if (InspectBody && context.ContentLength > 0 && context.Method is not ("GET" or "HEAD"))
        {
            var body = await context.GetRequestBodyAsync();
            if (body.Length > 0)
            {
                inputs.Add(("Body", body));
                if (context.ContentType.Contains("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    try { inputs.Add(("Body", Uri.UnescapeDataString(body.Replace("+", "%20")))); } catch (UriFormatException) { }
                }
            }
        }

        var matches = new List<WafRuleMatch>();
        foreach (var signature in Signatures)
        {
            foreach (var (field, value) in inputs)
            {
                if (string.IsNullOrEmpty(value)) continue;
                Match m;
                try { m = signature.Pattern.Match(value); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!m.Success) continue;
                matches.Add(CreateMatch(signature.Score, signature.Description, m.Value, field));
                break;
            }
        }
        return matches;
    }

    protected WafRuleMatch CreateMatch(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId,
        RuleName = RuleName,
        Category = Category,
        Score = score,
        Description = description,
        MatchedValue = TruncateMatch(value, 100),
        MatchedField = field
    };
}
