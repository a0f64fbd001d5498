/*
 * Contract every WAF rule implements: identity, category, priority and asynchronous evaluation
 * returning matches.
 */
namespace SNIAndYarp.WAF.Rules;

public interface IWafRule
{
    string RuleId { get; }
    string RuleName { get; }
    string Category { get; }
    int Priority { get; }
    Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context);
}
