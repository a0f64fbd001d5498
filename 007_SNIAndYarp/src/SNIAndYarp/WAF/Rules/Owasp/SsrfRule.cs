namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Server-side request forgery: URLs in parameters pointing at internal or metadata hosts.</summary>
public sealed class SsrfRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"(https?|gopher|dict|file|ftp)://(169\.254\.169\.254|metadata\.google\.internal|100\.100\.100\.200)"), 10, "SSRF: cloud metadata endpoint"),
        new(CompilePattern(@"=\s*(gopher|dict|file|ldap)://"), 10, "SSRF: dangerous URL scheme"),
        new(CompilePattern(@"=\s*https?://(localhost|127\.\d+\.\d+\.\d+|0\.0\.0\.0|\[::1?\]|10\.\d+\.\d+\.\d+|192\.168\.\d+\.\d+|172\.(1[6-9]|2\d|3[01])\.\d+\.\d+)"), 8, "SSRF: internal address in parameter"),
    ];

    public override string RuleId => "OWASP-006";
    public override string RuleName => "Server-Side Request Forgery";
    public override string Category => "OWASP";
    public override int Priority => 15;
    protected override bool InspectCookies => false;
    protected override string[] InspectedHeaders => [];
    protected override Signature[] Signatures => _signatures;
}
