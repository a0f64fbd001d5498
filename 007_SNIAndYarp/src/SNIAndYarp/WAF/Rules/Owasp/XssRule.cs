namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>Cross-site scripting: script tags, event handlers, javascript: URLs, dangerous tags.</summary>
public sealed class XssRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"<\s*script[\s>/]"), 10, "XSS: script tag"),
        new(CompilePattern(@"<[^>]*\bon(error|load|click|mouseover|focus|blur|submit|toggle|animationstart)\s*="), 10, "XSS: event handler attribute"),
        new(CompilePattern(@"(javascript|vbscript)\s*:"), 8, "XSS: script URL"),
        new(CompilePattern(@"<\s*(iframe|object|embed|svg|math|base|meta)\b"), 7, "XSS: dangerous tag"),
        new(CompilePattern(@"\b(document\.cookie|document\.write|eval\s*\(|alert\s*\(|String\.fromCharCode)"), 6, "XSS: script payload"),
    ];

    public override string RuleId => "OWASP-003";
    public override string RuleName => "Cross-Site Scripting";
    public override string Category => "OWASP";
    public override int Priority => 12;
    protected override Signature[] Signatures => _signatures;
}
