namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>OS command injection: shell separators or substitution followed by a command.</summary>
public sealed class CommandInjectionRule : PatternRule
{
    private static readonly Signature[] _signatures =
    [
        new(CompilePattern(@"(;|\|\|?|&&|`|\$\()\s*(cat|ls|id|whoami|uname|wget|curl|nc|ncat|bash|sh|python|perl|php|ping|nslookup|rm|chmod)\b"), 10, "Command injection: shell command after separator"),
        new(CompilePattern(@"/bin/(ba|z|c)?sh\b|cmd(\.exe)?\s*/c\b|powershell(\.exe)?\s+-"), 10, "Command injection: shell invocation"),
        new(CompilePattern(@"\$\{IFS\}|\$IFS\$"), 8, "Command injection: IFS evasion"),
    ];

    public override string RuleId => "OWASP-005";
    public override string RuleName => "Command Injection";
    public override string Category => "OWASP";
    public override int Priority => 14;
    protected override Signature[] Signatures => _signatures;
}
