namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>LDAP filter injection: closing a filter and opening a new clause.</summary>
public sealed class LdapInjectionRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"\*\)\s*\(\s*[|&!]"), 10, "LDAP injection: filter break-out"),
        new(CompilePattern(@"\)\s*\(\s*\|?\s*\(?\s*(objectClass|uid|cn|userPassword|mail)\s*=\s*\*"), 10, "LDAP injection: wildcard attribute clause"),
    ];

    public override string RuleId => "OWASP-009";
    public override string RuleName => "LDAP Injection";
    public override string Category => "OWASP";
    public override int Priority => 18;
    protected override string[] InspectedHeaders => [];
    protected override Signature[] Signatures => _signatures;
}
