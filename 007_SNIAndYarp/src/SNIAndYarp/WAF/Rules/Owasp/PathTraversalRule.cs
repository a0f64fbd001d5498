namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Directory traversal and access to well-known system files.</summary>
public sealed class PathTraversalRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"(\.\.[/\\]){1,}"), 10, "Path traversal: ../ sequence"),
        new(CompilePattern(@"/etc/(passwd|shadow|hosts|group)|/proc/self/|c:\\windows\\|boot\.ini|win\.ini"), 10, "Path traversal: system file"),
        new(CompilePattern(@"%c0%ae|%c1%9c|\.\.%2f|\.\.%5c"), 8, "Path traversal: encoded sequence"),
    ];

    public override string RuleId => "OWASP-004";
    public override string RuleName => "Path Traversal";
    public override string Category => "OWASP";
    public override int Priority => 13;
    protected override string[] InspectedHeaders => [];
    protected override Signature[] Signatures => _signatures;
}
