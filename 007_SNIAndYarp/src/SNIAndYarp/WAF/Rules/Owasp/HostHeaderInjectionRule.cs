namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Host header abuse: invalid characters, host spoofing headers (X-Host, X-Forwarded-Server) pointing elsewhere.</summary>
public sealed class HostHeaderInjectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _validHost = CompilePattern(@"^[a-z0-9.\-]+(:\d{1,5})?$|^\[[0-9a-f:.]+\](:\d{1,5})?$");
    private static readonly string[] _spoofHeaders = ["X-Host", "X-Forwarded-Server", "X-HTTP-Host-Override"];

    public override string RuleId => "ADV-012";
    public override string RuleName => "Host Header Injection";
    public override string Category => "Advanced";
    public override int Priority => 8;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (context.Headers.TryGetValue("Host", out var host) && host.Length > 0 && !_validHost.IsMatch(host))
            matches.Add(Match(10, "Invalid characters in Host header", host, "Host"));
        foreach (var header in _spoofHeaders)
        {
            if (context.Headers.TryGetValue(header, out var value) &&
                !string.Equals(value.Split(':')[0], context.Host, StringComparison.OrdinalIgnoreCase))
                matches.Add(Match(7, header + " points to another host", value, "Header:" + header));
        }
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
