namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>NoSQL (MongoDB-style) operator injection in query parameters and JSON bodies.</summary>
public sealed class NoSqlInjectionRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"\[\s*\$(ne|gt|gte|lt|lte|regex|where|in|nin|exists|or|and)\s*\]"), 10, "NoSQL injection: operator in parameter name"),
        new(CompilePattern(@"""\$(where|ne|gt|regex|expr|function|accumulator)""\s*:"), 10, "NoSQL injection: operator in JSON"),
        new(CompilePattern(@"\$where\s*[:=]|db\.\w+\.(find|drop|remove)\s*\("), 10, "NoSQL injection: server-side JavaScript"),
    ];

    public override string RuleId => "OWASP-002";
    public override string RuleName => "NoSQL Injection";
    public override string Category => "OWASP";
    public override int Priority => 11;
    protected override bool InspectCookies => false;
    protected override Signature[] Signatures => _signatures;
}
