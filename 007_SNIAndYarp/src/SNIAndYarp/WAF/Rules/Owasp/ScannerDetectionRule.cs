namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Known vulnerability scanners by User-Agent and by their typical probe paths.</summary>
public sealed class ScannerDetectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _scannerUa = CompilePattern(
        @"\b(sqlmap|nikto|nmap|masscan|zgrab|nuclei|acunetix|netsparker|w3af|wpscan|dirbuster|gobuster|ffuf|feroxbuster|havij|openvas|nessus|burpcollaborator|jaeles|whatweb)\b");
    private static readonly System.Text.RegularExpressions.Regex _probePath = CompilePattern(
        @"^/(\.env|\.git/(config|HEAD)|\.aws/credentials|phpinfo\.php|server-status|actuator/(env|heapdump)|wp-config\.php\.(bak|old|save)|config\.php\.bak|\.DS_Store|vendor/phpunit/.*eval-stdin\.php|cgi-bin/.*\.(sh|cgi))");

    public override string RuleId => "OWASP-011";
    public override string RuleName => "Scanner Detection";
    public override string Category => "OWASP";
    public override int Priority => 20;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var ua = _scannerUa.Match(context.UserAgent);
        if (ua.Success)
            matches.Add(Match(10, "Vulnerability scanner User-Agent: " + ua.Value, context.UserAgent, "UserAgent"));
        var probe = _probePath.Match(context.DecodedPath);
        if (probe.Success)
            matches.Add(Match(8, "Scanner probe path", context.DecodedPath, "Path"));
        return Task.FromResult(matches);
    }

    private WafRuleMatch Match(int score, string description, string value, string field) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = field
    };
}
