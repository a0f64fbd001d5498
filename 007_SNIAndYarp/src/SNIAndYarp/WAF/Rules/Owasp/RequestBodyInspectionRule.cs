using System.Text.Json;

namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>
/// Structural body checks: JSON that does not parse although declared as JSON, prototype pollution
/// keys, and serialized-object gadgets (Java, PHP, .NET) in bodies.
/// </summary>
public sealed class RequestBodyInspectionRule : RuleBase
{
    private static readonly System.Text.RegularExpressions.Regex _serialized = CompilePattern(
        @"rO0AB|aced0005|O:\d+:""[\w\\]+"":\d+:\{|""\$type""\s*:\s*""System\.|AAEAAAD/////");
    private static readonly System.Text.RegularExpressions.Regex _prototype = CompilePattern(@"""(__proto__|constructor""\s*:\s*\{\s*""prototype)""");

    public override string RuleId => "OWASP-017";
    public override string RuleName => "Request Body Inspection";
    public override string Category => "OWASP";
    public override int Priority => 25;

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (context.ContentLength <= 0 || context.Method is "GET" or "HEAD") return matches;
        var body = await context.GetRequestBodyAsync();
        if (body.Length == 0) return matches;

        var serialized = _serialized.Match(body);
        if (serialized.Success)
            matches.Add(Match(10, "Serialized object payload in body", serialized.Value));
        if (_prototype.IsMatch(body))
            matches.Add(Match(10, "Prototype pollution key in body", "__proto__"));
        if (context.ContentType.Contains("json", StringComparison.OrdinalIgnoreCase) && context.ContentLength <= 65536)
        {
            try { using var _ = JsonDocument.Parse(body); }
            catch (JsonException) { matches.Add(Match(4, "Body declared as JSON does not parse", body)); }
        }
        return matches;
    }

    private WafRuleMatch Match(int score, string description, string value) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = "Body"
    };
}
