namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>PF-003: URL longer than MaxUrlLength, body declared larger than MaxRequestBodySize, headers larger than MaxHeaderSize in total.</summary>
public sealed class RequestSizeLimitRule : RuleBase
{
    public override string RuleId => "PF-003";
    public override string RuleName => "Request Size Limit";
    public override string Category => "PreFilter";
    public override int Priority => 3;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var config = context.Config;
        if (config.MaxUrlLength > 0 && context.RawUrl.Length > config.MaxUrlLength)
            matches.Add(Match(10, $"URL length {context.RawUrl.Length} exceeds {config.MaxUrlLength}", context.RawUrl, "Url"));
        // Multipart uploads are measured against MaxUploadSize by the upload rule instead.
        if (config.MaxRequestBodySize > 0 && context.ContentLength > config.MaxRequestBodySize &&
            !context.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            matches.Add(Match(10, $"Body size {context.ContentLength} exceeds {config.MaxRequestBodySize}", context.ContentLength.ToString(), "Content-Length"));
        var headerBytes = context.Headers.Sum(h => h.Key.Length + h.Value.Length);
        if (config.MaxHeaderSize > 0 && headerBytes > config.MaxHeaderSize)
            matches.Add(Match(8, $"Headers total {headerBytes} bytes", headerBytes.ToString(), "Headers"));
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
