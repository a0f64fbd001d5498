using System.Collections.Generic;
using System.Threading.Tasks;

namespace SNIAndYarp.WAF.Rules;

/// <summary>
/// Interface for WAF rules.
/// </summary>
public interface IWafRule
{
    /// <summary>
    /// Unique identifier for this rule.
    /// </summary>
    string RuleId { get; }

    /// <summary>
    /// Human-readable rule name.
    /// </summary>
    string RuleName { get; }

    /// <summary>
    /// Category this rule belongs to (e.g., "SQLi", "XSS", "RCE").
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Priority (lower = executed first).
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Evaluates the rule against a request context.
    /// </summary>
    Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context);
}
