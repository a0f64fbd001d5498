namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>SQL injection signatures: tautologies, UNION SELECT, stacked queries, time delays, comments.</summary>
public sealed class SqlInjectionRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"\bunion\b[\s\S]{0,40}?\bselect\b"), 10, "SQL injection: UNION SELECT"),
        new(CompilePattern(@"['""`)]\s*(or|and)\s+['""`(]?\w*['""`)]?\s*(=|like|<|>)\s*['""`(]?\w*"), 10, "SQL injection: boolean tautology"),
        new(CompilePattern(@"['""`]\s*(or|and)\s+\d+\s*=\s*\d+"), 10, "SQL injection: numeric tautology"),
        new(CompilePattern(@";\s*(drop|delete|insert|update|alter|create|truncate|exec)\s+\w"), 10, "SQL injection: stacked query"),
        new(CompilePattern(@"\b(sleep|benchmark|pg_sleep)\s*\(|\bwaitfor\s+delay\b"), 10, "SQL injection: time-based delay"),
        new(CompilePattern(@"\b(information_schema|sysobjects|xp_cmdshell|load_file|into\s+(out|dump)file)\b"), 10, "SQL injection: schema or file access"),
        new(CompilePattern(@"['""`]\s*(--|#|/\*)"), 6, "SQL injection: quote followed by comment"),
    ];

    public override string RuleId => "OWASP-001";
    public override string RuleName => "SQL Injection";
    public override string Category => "OWASP";
    public override int Priority => 10;
    protected override Signature[] Signatures => _signatures;
}
