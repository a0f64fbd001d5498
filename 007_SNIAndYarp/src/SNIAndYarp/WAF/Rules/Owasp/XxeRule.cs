namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>XML external entities: DOCTYPE with ENTITY/SYSTEM declarations.</summary>
public sealed class XxeRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"<!ENTITY\s+[%\w\s]*\s(SYSTEM|PUBLIC)\s"), 10, "XXE: external entity declaration"),
        new(CompilePattern(@"<!DOCTYPE\s+\w+\s*\["), 6, "XXE: inline DOCTYPE"),
        new(CompilePattern(@"<xi:include\b|xmlns:xi="), 8, "XXE: XInclude"),
    ];

    public override string RuleId => "OWASP-007";
    public override string RuleName => "XML External Entity";
    public override string Category => "OWASP";
    public override int Priority => 16;
    protected override bool InspectCookies => false;
    protected override string[] InspectedHeaders => [];
    protected override Signature[] Signatures => _signatures;
}
