namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Uses the JA3 hash the SNI router recorded for the client (HttpContext.Items["WAF.Ja3Hash"]):
/// known tool fingerprints, and browsers claiming HTTP/1.1 over TLS with a modern browser UA.
/// Off when TlsFingerprintEnabled is false.
/// </summary>
public sealed class TlsFingerprintRule : RuleBase
{
    public override string RuleId => "ADV-005";
    public override string RuleName => "TLS Fingerprint";
    public override string Category => "Advanced";
    public override int Priority => 29;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (!context.Config.TlsFingerprintEnabled) return Task.FromResult(matches);

        if (context.HttpContext.Items.TryGetValue("WAF.Ja3Hash", out var value) && value is string ja3 && ja3.Length > 0)
        {
            if (TlsFingerprintHelper.IsKnownBadJa3(ja3))
                matches.Add(Match(8, "Known attack-tool TLS fingerprint", ja3, "JA3"));
            var analysis = TlsFingerprintHelper.AnalyzeConnection(context.RemoteIp, ja3);
            if (analysis.IsAnomaly && analysis.ThreatLevel >= Ja3ThreatLevel.High)
                matches.Add(Match(5, analysis.Reason, ja3, "JA3"));
        }
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
