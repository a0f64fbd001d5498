namespace SNIAndYarp.WAF.Rules.Owasp;

/// <summary>GraphQL requests: introspection (when GraphQLBlockIntrospection) and selection nesting deeper than GraphQLMaxDepth.</summary>
public sealed class GraphQLProtectionRule : RuleBase
{
    public override string RuleId => "ADV-004";
    public override string RuleName => "GraphQL Protection";
    public override string Category => "Advanced";
    public override int Priority => 28;

    public override async Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        if (!context.Path.Contains("graphql", StringComparison.OrdinalIgnoreCase)) return matches;

        var query = context.Method == "GET" || context.ContentLength <= 0
            ? context.DecodedQueryString
            : await context.GetRequestBodyAsync();
        if (string.IsNullOrEmpty(query)) return matches;

        var config = context.Config;
        if (config.GraphQLBlockIntrospection &&
            (query.Contains("__schema", StringComparison.Ordinal) || query.Contains("__type", StringComparison.Ordinal)))
            matches.Add(Match(10, "GraphQL introspection query", query));

        int depth = 0, maxDepth = 0;
        var inString = false;
        for (var i = 0; i < query.Length; i++)
        {
            var c = query[i];
            if (c == '"' && (i == 0 || query[i - 1] != '\\')) inString = !inString;
            else if (!inString && c == '{') maxDepth = Math.Max(maxDepth, ++depth);
            else if (!inString && c == '}') depth--;
        }
        // The JSON envelope {"query": "..."} is not counted: braces inside the string are, and the outer one is.
        if (query.TrimStart().StartsWith('{') && query.Contains("\"query\"", StringComparison.Ordinal))
        {
            maxDepth = 0; depth = 0;
            var q = query[(query.IndexOf("\"query\"", StringComparison.Ordinal) + 7)..];
            foreach (var c in q)
            {
                if (c == '{') maxDepth = Math.Max(maxDepth, ++depth);
                else if (c == '}') depth--;
            }
        }
        if (config.GraphQLMaxDepth > 0 && maxDepth > config.GraphQLMaxDepth)
            matches.Add(Match(10, $"GraphQL query depth {maxDepth} exceeds {config.GraphQLMaxDepth}", query));
        return matches;
    }

    private WafRuleMatch Match(int score, string description, string value) => new()
    {
        RuleId = RuleId, RuleName = RuleName, Category = Category, Score = score,
        Description = description, MatchedValue = TruncateMatch(value, 100), MatchedField = "GraphQL"
    };
}
