namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Bodies without a Content-Type, or with one that is malformed or not a known media type.</summary>
public sealed class ContentTypeRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _mediaType = CompilePattern(@"^[a-z0-9][\w.+-]*/[\w.+-]+\s*(;.*)?$");
    private static readonly string[] _knownTypes = ["application/", "text/", "multipart/", "image/", "audio/", "video/", "font/"];

    public override string RuleId => "OWASP-014";
    public override string RuleName => "Content-Type Validation";
    public override string Category => "OWASP";
    public override int Priority => 23;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (context.ContentLength <= 0 || context.Method is "GET" or "HEAD" or "OPTIONS")
            return Task.FromResult(matches);
        if (string.IsNullOrWhiteSpace(context.ContentType))
            matches.Add(Match(3, "Request body without Content-Type", "(empty)"));
        else if (!_mediaType.IsMatch(context.ContentType))
            matches.Add(Match(6, "Malformed Content-Type", context.ContentType));
        else if (!_knownTypes.Any(t => context.ContentType.StartsWith(t, StringComparison.OrdinalIgnoreCase)))
            matches.Add(Match(4, "Unknown Content-Type family", context.ContentType));
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = "Content-Type"
    };
}
