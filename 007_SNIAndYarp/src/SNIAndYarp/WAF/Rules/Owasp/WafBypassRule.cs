namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Evasion tricks: null bytes, overlong UTF-8, triple encoding, inline SQL comments splitting keywords.</summary>
public sealed class WafBypassRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"%00|\x00"), 8, "WAF bypass: null byte"),
        new(CompilePattern(@"%25(25)?[0-9a-f]{2}", System.Text.RegularExpressions.RegexOptions.IgnoreCase), 5, "WAF bypass: multiple URL encoding"),
        new(CompilePattern(@"%(c0|c1|e0|f0)%[89ab][0-9a-f]"), 8, "WAF bypass: overlong UTF-8"),
        new(CompilePattern(@"\w/\*!?\d*\*/\w|/\*!\d{5}"), 7, "WAF bypass: inline comment inside keyword"),
    ];

    public override string RuleId => "OWASP-013";
    public override string RuleName => "WAF Bypass Attempt";
    public override string Category => "OWASP";
    public override int Priority => 22;
    protected override bool InspectCookies => false;
    protected override string[] InspectedHeaders => [];

    protected override Signature[] Signatures => _signatures;

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        // Encoding tricks are visible only in the raw URL, before decoding.
        var matches = await base.EvaluateAsync(context);
        foreach (var signature in _signatures)
        {
            if (matches.Any(m => m.Description == signature.Description)) continue;
            var m = signature.Pattern.Match(context.RawUrl);
            if (m.Success) matches.Add(CreateMatch(signature.Score, signature.Description, m.Value, "Url"));
        }
        return matches;
    }
}
