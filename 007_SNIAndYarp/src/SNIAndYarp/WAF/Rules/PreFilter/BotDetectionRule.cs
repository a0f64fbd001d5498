/*
 * Scores a request for signs of automated or hostile clients and returns one match per signal
 * found. The user-agent is checked first: a missing or blank one scores 5, otherwise the first
 * matching pattern from the ordered pattern table adds a single match. Requests that look like API
 * calls, or whose user-agent contains a known crawler keyword, stop there. All other requests also
 * go through header-shape checks: missing browser headers, a missing Connection header on
 * HTTP/1.1, a Chrome user-agent without client-hint or fetch-metadata headers, and a minimal
 * Accept-Language.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace SNIAndYarp.WAF.Rules.PreFilter;

public sealed class BotDetectionRule : RuleBase
{
    /// <summary>
    /// The table is ordered, and the scan stops at its first hit, so position decides which score a
    /// user-agent gets. For example, a user-agent containing "sqlmap" gets 10 from the first entry
    /// and is never scored by any later one. Only the PowerShell and Java entries pass
    /// RegexOptions.IgnoreCase here.
    /// </summary>
    private static readonly (Regex Pattern, int Score, string Description)[] _maliciousBotPatterns =
    [
        (
            CompilePattern(@"\b(sqlmap|havij|pangolin|jsql|bbqsql|mole|absinth)\b"),
            10, "SQL injection tool detected"
        ),
        (
            CompilePattern(@"\b(nikto|nessus|openvas|w3af|arachni|wapiti|skipfish|vega|zap|burp)\b"),
            9, "Vulnerability scanner detected"
        ),
        (
            CompilePattern(@"\b(nmap|masscan|zmap|unicornscan)\b"),
            9, "Port scanner detected"
        ),
        (
            CompilePattern(@"\b(dirbuster|gobuster|dirb|ffuf|feroxbuster|wfuzz)\b"),
            9, "Directory brute-force tool detected"
        ),
        (
            CompilePattern(@"\b(hydra|medusa|ncrack|patator|brutus)\b"),
            9, "Password brute-force tool detected"
        ),
        (
            CompilePattern(@"\b(metasploit|msfconsole|cobalt\s*strike|empire|covenant)\b"),
            10, "Exploitation framework detected"
        ),
        (
            CompilePattern(@"HeadlessChrome"),
            9, "Headless Chrome detected"
        ),
        (
            CompilePattern(@"HeadlessFirefox"),
            9, "Headless Firefox detected"
        ),
        (
            CompilePattern(@"\bPhantomJS\b"),
            9, "PhantomJS headless browser detected"
        ),
        (
            CompilePattern(@"\bSelenium\b"),
            8, "Selenium automation detected in UA"
        ),
        (
            CompilePattern(@"\bPuppeteer\b"),
            8, "Puppeteer automation detected in UA"
        ),
        (
            CompilePattern(@"\bPlaywright\b"),
            8, "Playwright automation detected in UA"
        ),
        (
            CompilePattern(@"\bCypress\b"),
            7, "Cypress testing framework detected in UA"
        ),
        (
            CompilePattern(@"\b(curl|wget|httpie|python-requests|python-urllib|libwww-perl|lwp-useragent|mechanize|scrapy|httpclient|axios|node-fetch|go-http-client|okhttp|requests|aiohttp|httpx)\b"),
            5, "Scripting/automation user-agent"
        ),
        (
            CompilePattern(@"\b(PowerShell|WindowsPowerShell|Invoke-WebRequest)\b", RegexOptions.IgnoreCase),
            5, "PowerShell automation user-agent"
        ),
        (
            CompilePattern(@"\b(java/\d|Jakarta-Commons-HttpClient|Apache-HttpClient|HttpClient)\b", RegexOptions.IgnoreCase),
            5, "Java HTTP client user-agent"
        ),
        (
            CompilePattern(@"^\s*$"),
            5, "Empty user-agent"
        ),
        (
            CompilePattern(@"\b(bot|crawler|spider|scraper|harvest|extract|collector|fetch)\b"),
            1, "Generic bot/crawler indicator"
        ),
        (
            CompilePattern(@"\bshodan\b"),
            7, "Shodan scanner detected"
        ),
        (
            CompilePattern(@"\bcensys\b"),
            7, "Censys scanner detected"
        ),
        (
            CompilePattern(@"\bzoominfo\b"),
            3, "ZoomInfo bot detected"
        ),
        (
            CompilePattern(@"\bsemrush\b"),
            2, "SEMRush crawler detected"
        ),
        (
            CompilePattern(@"\bahref\b"),
            2, "Ahrefs crawler detected"
        ),
    ];

    /// <summary>
    /// Matched as plain substrings anywhere in the user-agent, so any UA that contains one of these
    /// words skips the header checks in this rule but is still scored on its user-agent.
    /// </summary>
    private static readonly FrozenSet<string> _goodBotKeywords =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "googlebot", "bingbot", "yandexbot", "baiduspider", "duckduckbot",
            "slurp", "applebot", "facebot", "twitterbot", "linkedinbot",
            "whatsapp", "telegrambot", "pinterest", "discordbot",
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These are browser headers whose absence is counted. Two or more missing raise the
    /// header-shape findings further down.
    /// </summary>
    private static readonly string[] _suspiciousHeaderAbsence =
    [
        "Accept", "Accept-Language", "Accept-Encoding",
    ];

    public override string RuleId => "PF-002";
    public override string RuleName => "Bot Detection";
    public override string Category => "PreFilter";
    public override int Priority => 2;

    /// <summary>
    /// Builds a fresh list on every call and finishes synchronously. The returned task is already
    /// complete.
    /// </summary>
    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var ua = context.UserAgent;
        // Stays false for a null or empty user-agent, so such requests never skip the header
        // checks.
        var isGoodBot = false;

        if (!string.IsNullOrEmpty(ua))
        {
            // The keyword is not verified, so it skips only the header checks; the user-agent
            // patterns below still run.
            foreach (var goodBot in _goodBotKeywords)
            {
                if (ua.Contains(goodBot, StringComparison.OrdinalIgnoreCase))
                {
                    isGoodBot = true;
                    break;
                }
            }
        }

        // This is worked out before any scoring but only used after the user-agent checks. An
        // API-looking request is still scored on its user-agent.
        var isApiClient = IsLikelyApiClient(context);

        // A whitespace-only user-agent such as "   " is treated like a missing one and scores 5.
        if (string.IsNullOrWhiteSpace(ua))
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 5,
                Description = "Missing or empty User-Agent header",
                MatchedValue = "(empty)",
                MatchedField = "UserAgent",
            });
        }
        else
        {
            // Each pattern is tested in array order against the raw user-agent.
            foreach (var (pattern, score, description) in _maliciousBotPatterns)
            {
                // If a pattern times out, its exception is swallowed and the loop moves on to the
                // next pattern, so a slow regex does not fail the whole rule.
                try
                {
                    if (pattern.IsMatch(ua))
                    {
                        matches.Add(new WafRuleMatch
                        {
                            RuleId = RuleId,
                            RuleName = RuleName,
                            Category = Category,
                            Score = score,
                            Description = description,
                            MatchedValue = TruncateMatch(ua, 200),
                            MatchedField = "UserAgent",
                        });
                        // This stops after the first hit, so at most one user-agent pattern match
                        // is added per request.
                        break;
                    }
                }
                catch (RegexMatchTimeoutException) { }
            }
        }

        // API clients and keyword-matched crawlers return here with only the user-agent findings.
        if (isApiClient || isGoodBot)
            return Task.FromResult(matches);

        // This ends up between 0 and 3. It also feeds the Connection check below, so it is counted
        // even when the user-agent is blank.
        var missingHeaders = 0;
        foreach (var headerName in _suspiciousHeaderAbsence)
        {
            if (!context.Headers.ContainsKey(headerName))
                missingHeaders++;
        }

        // Two missing headers score 2 and all three score 4. For example, a request that sends
        // only Accept counts 2 missing and scores 2. The blank-UA case is excluded because it was
        // already scored above.
        if (missingHeaders >= 2 && !string.IsNullOrWhiteSpace(ua))
        {
            var score = missingHeaders >= 3 ? 4 : 2;
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = score,
                Description = $"Missing standard browser headers: {missingHeaders}/3 absent (Accept, Accept-Language, Accept-Encoding)",
                MatchedValue = $"Missing {missingHeaders} headers",
                MatchedField = "Headers",
            });
        }

        // This only applies when Protocol is exactly "HTTP/1.1", so HTTP/2 and HTTP/3 requests
        // never match. It needs the same two-or-more missing browser headers as above, and it adds
        // 1.
        if (!context.Headers.ContainsKey("Connection")
            && context.HttpContext.Request.Protocol == "HTTP/1.1"
            && missingHeaders >= 2)
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 1,
                Description = "HTTP/1.1 request without Connection header",
                MatchedValue = "Missing Connection header",
                MatchedField = "Headers",
            });
        }

        // Any user-agent containing "Chrome/" qualifies, including other browsers that put that
        // token in their string. User-agents with "Headless" are skipped because the pattern table
        // already scored them.
        if (!string.IsNullOrWhiteSpace(ua) && ua.Contains("Chrome/", StringComparison.OrdinalIgnoreCase)
            && !ua.Contains("Headless", StringComparison.OrdinalIgnoreCase))
        {
            var hasSecChUa = context.Headers.ContainsKey("Sec-Ch-Ua");
            var hasSecFetchDest = context.Headers.ContainsKey("Sec-Fetch-Dest");

            // Only the absence of both headers is flagged. Either one being present is enough to
            // pass.
            if (!hasSecChUa && !hasSecFetchDest)
            {
                matches.Add(new WafRuleMatch
                {
                    RuleId = RuleId,
                    RuleName = RuleName,
                    Category = Category,
                    Score = 4,
                    Description = "Chrome UA without Sec-Ch-Ua and Sec-Fetch-Dest headers (possible headless browser)",
                    MatchedValue = TruncateMatch(ua, 100),
                    MatchedField = "Headers",
                });
            }
        }

        if (!string.IsNullOrWhiteSpace(ua) &&
            context.Headers.TryGetValue("Accept-Language", out var acceptLang))
        {
            // The equality tests are case-sensitive and exact. "en-US,en;q=0.9" passes, but "en",
            // "en-US", "de" or an empty value (length 0) scores 2.
            if (acceptLang == "en" || acceptLang == "en-US" || acceptLang.Length <= 2)
            {
                matches.Add(new WafRuleMatch
                {
                    RuleId = RuleId,
                    RuleName = RuleName,
                    Category = Category,
                    Score = 2,
                    Description = "Overly simple Accept-Language: '" + acceptLang + "' (possible automation)",
                    MatchedValue = acceptLang,
                    MatchedField = "Headers",
                });
            }
        }

        return Task.FromResult(matches);
    }

    /// <summary>
    /// A request counts as an API client if any one of four signals holds: a JSON Content-Type, an
    /// Authorization header, one of three API-key header names, or a JSON Accept value.
    /// </summary>
    private static bool IsLikelyApiClient(WafRequestContext context)
    {
        if (context.Headers.TryGetValue("Content-Type", out var ct) &&
            ct.Contains("application/json", StringComparison.OrdinalIgnoreCase))
            return true;

        if (context.Headers.ContainsKey("Authorization"))
            return true;

        if (context.Headers.ContainsKey("X-API-Key") || context.Headers.ContainsKey("X-Api-Key") || context.Headers.ContainsKey("Api-Key"))
            return true;

        // Accept must ask for JSON without also listing HTML. "application/json, text/plain"
        // returns true, while "text/html,application/json" falls through to false.
        if (context.Headers.TryGetValue("Accept", out var accept) &&
            accept.Contains("application/json", StringComparison.OrdinalIgnoreCase) &&
            !accept.Contains("text/html", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
