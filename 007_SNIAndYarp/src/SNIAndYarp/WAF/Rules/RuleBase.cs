using System.Text.RegularExpressions;

namespace SNIAndYarp.WAF.Rules;

/// <summary>
/// Shared base for WAF rules: the IWafRule members plus helpers for compiled, time-limited
/// patterns and for shortening matched values.
/// </summary>
public abstract class RuleBase : IWafRule
{
    public abstract string RuleId { get; }
    public abstract string RuleName { get; }
    public abstract string Category { get; }
    public abstract int Priority { get; }

    public abstract Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context);

    protected static Regex CompilePattern(string pattern, RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) =>
        new(pattern, options | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    protected static string TruncateMatch(string value, int maxLength = 100)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }
}
