/*
 * Flags HTTP requests whose method, headers or URL break protocol expectations. Each check is
 * independent, runs on every request and adds its own match with a fixed score, so one request can
 * collect several matches. No check returns early.
 */
using System.Collections.Frozen;

namespace SNIAndYarp.WAF.Rules.PreFilter;

public sealed class HttpValidationRule : RuleBase
{
    /// <summary>
    /// Both method sets compare case-insensitively, so "trace" is treated the same as "TRACE".
    /// </summary>
    private static readonly FrozenSet<string> _allowedMethods =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS",
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private static readonly FrozenSet<string> _dangerousMethods =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TRACE", "TRACK", "CONNECT", "DEBUG", "PROPFIND", "PROPPATCH", "MKCOL", "COPY", "MOVE", "LOCK", "UNLOCK", "SEARCH",
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public override string RuleId => "PF-004";
    public override string RuleName => "HTTP Protocol Validation";
    public override string Category => "PreFilter";
    public override int Priority => 4;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();

        // A dangerous method scores 8 and skips the unknown-method test. A method in neither set,
        // such as "FOO", scores 7.
        if (_dangerousMethods.Contains(context.Method))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 8,
                Description = "Dangerous HTTP method: " + context.Method,
                MatchedValue = context.Method,
                MatchedField = "Method",
            });
        }
        else if (!_allowedMethods.Contains(context.Method))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 7,
                Description = "Unknown HTTP method: " + context.Method,
                MatchedValue = context.Method,
                MatchedField = "Method",
            });
        }

        // This fires if the Host header is absent or if the parsed host is blank, whichever is
        // true.
        if (!context.Headers.ContainsKey("Host") || string.IsNullOrWhiteSpace(context.Host))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 7,
                Description = "Missing Host header",
                MatchedValue = "(empty)",
                MatchedField = "Host",
            });
        }

        // Unlike the sets above, these comparisons are case-sensitive, so a lowercase "post" skips
        // this check. A POST or PUT with neither body-length header scores only 1.
        if (context.Method == "POST" || context.Method == "PUT")
        {
            if (!context.Headers.ContainsKey("Content-Length") && !context.Headers.ContainsKey("Transfer-Encoding"))
            {
                matches.Add(new WafRuleMatch
                {
                    RuleId = RuleId,
                    RuleName = RuleName,
                    Category = Category,
                    Score = 1,
                    Description = context.Method + " request without Content-Length or Transfer-Encoding",
                    MatchedValue = context.Method,
                    MatchedField = "Headers",
                });
            }
        }

        // Both a literal NUL character and its encoded form "%00" are caught. MatchedValue reports
        // "%00" in either case.
        if (context.RawUrl.Contains('\0') || context.RawUrl.Contains("%00"))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 9,
                Description = "Null byte in URL (potential bypass attempt)",
                MatchedValue = "%00",
                MatchedField = "URI",
            });
        }

        if (context.Path.Contains('\\'))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 6,
                Description = "Backslash in URL path",
                MatchedValue = "\\",
                MatchedField = "Path",
            });
        }

        // A path such as "/a//b" scores only 1.
        if (context.Path.Contains("//"))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 1,
                Description = "Double slash in URL path",
                MatchedValue = "//",
                MatchedField = "Path",
            });
        }

        // The flood threshold is strictly greater than 100, so 100 headers pass and 101 are
        // flagged.
        if (context.Headers.Count > 100)
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 7,
                Description = $"Too many headers: {context.Headers.Count} (possible header flooding)",
                MatchedValue = $"Count: {context.Headers.Count}",
                MatchedField = "Headers",
            });
        }

        // Having both body-length headers at once scores 9. This is independent of the earlier
        // check for having neither.
        if (context.Headers.ContainsKey("Transfer-Encoding") && context.Headers.ContainsKey("Content-Length"))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 9,
                Description = "Both Transfer-Encoding and Content-Length present (HTTP request smuggling attempt)",
                MatchedValue = "TE + CL",
                MatchedField = "Headers",
            });
        }

        return Task.FromResult(matches);
    }
}
