namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Server-side template injection in Jinja/Twig, Freemarker, Velocity, Spring EL and ERB syntax.</summary>
public sealed class SstiRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"\{\{[^}]*(__class__|__mro__|__subclasses__|__globals__|config\.|self\.|request\.application|lipsum|cycler)[^}]*\}\}"), 10, "SSTI: Python template object access"),
        new(CompilePattern(@"\{\{\s*\d+\s*[*+]\s*\d+\s*\}\}|\$\{\s*\d+\s*[*+]\s*\d+\s*\}|<%=\s*\d+\s*[*+]\s*\d+\s*%>"), 8, "SSTI: arithmetic probe"),
        new(CompilePattern(@"<#assign\b|freemarker\.template\.utility\.Execute|#set\s*\(\s*\$|\$\{\s*T\s*\(\s*java\.lang"), 10, "SSTI: Java template execution"),
    ];

    public override string RuleId => "OWASP-010";
    public override string RuleName => "Server-Side Template Injection";
    public override string Category => "OWASP";
    public override int Priority => 19;
    protected override Signature[] Signatures => _signatures;
}
