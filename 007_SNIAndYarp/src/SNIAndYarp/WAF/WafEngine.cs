/*
 * Decides, for each incoming request, whether to allow, log, challenge, require a CAPTCHA for, or
 * block it, and renders the HTML page returned for any outcome that is not allowed. One lazily
 * created engine holds the built-in rule list sorted by priority. EvaluateAsync first runs the
 * whitelist, ban and rate-limit gates, then operator-defined custom rules, then the enabled
 * built-in rules. It sums all match scores into one total and compares that total with the
 * configured challenge and block thresholds. A client that already holds a proof-of-work token is
 * moved up to a CAPTCHA instead of a second challenge, and a client holding both tokens is not
 * escalated by score. A background loop, started once per process, calls the Cleanup method of
 * many shared static components every five minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SNIAndYarp.Helpers;
using SNIAndYarp.WAF.Config;
using SNIAndYarp.WAF.Data;
using SNIAndYarp.WAF.Logging;
using SNIAndYarp.WAF.RateLimiting;
using SNIAndYarp.WAF.Rules;
using SNIAndYarp.WAF.Rules.Advanced;
using SNIAndYarp.WAF.Rules.Owasp;
using SNIAndYarp.WAF.Rules.PreFilter;

namespace SNIAndYarp.WAF;

/// <summary>
/// Sealed singleton: callers reach it only through Instance, because the constructor is private.
/// </summary>
public sealed class WafEngine
{
    /// <summary>
    /// Holds the built-in rules in ascending Priority order once construction finishes.
    /// EvaluateAsync and GetRuleDescriptions read it, and nothing in the class changes it after the
    /// constructor's sort.
    /// </summary>
    private readonly List<IWafRule> _rules;
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safety mode builds the engine at most once, on the first
    /// access to Instance, even when several first requests arrive at the same time.
    /// </summary>
    private static readonly Lazy<WafEngine> _instance = new(() => new WafEngine());
    
    // Challenge'ı geçmiş istemciler için atlanan PreFilter kuralları
    private static readonly HashSet<string> _preFilterSkipIds = new(StringComparer.OrdinalIgnoreCase) { "PF-001", "PF-002", "PF-003", "PF-004" };

    /// <summary>
    /// The first access runs the constructor, which also starts the cleanup loop.
    /// </summary>
    public static WafEngine Instance => _instance.Value;

    private WafEngine()
    {
        // Registration order here does not decide evaluation order, because the sort below
        // reorders the list by Priority.
        _rules =
        [
            new IpReputationRule(),
            new BotDetectionRule(),
            new RequestSizeLimitRule(),
            new HttpValidationRule(),
            new GeoBlockingRule(),
            new SqlInjectionRule(),
            new NoSqlInjectionRule(),
            new XssRule(),
            new PathTraversalRule(),
            new CommandInjectionRule(),
            new SsrfRule(),
            new XxeRule(),
            new HeaderInjectionRule(),
            new LdapInjectionRule(),
            new SstiRule(),
            new ScannerDetectionRule(),
            new WebCachePoisoningRule(),
            new WafBypassRule(),
            new ContentTypeRule(),
            new CookieProtectionRule(),
            new HoneypotRule(),
            new RequestBodyInspectionRule(),
            new FileUploadProtectionRule(),             // Dosya Yükleme
            new GraphQLProtectionRule(),                // GraphQL
            new TlsFingerprintRule(),                   // TLS/JA3/HTTP2
            new ApiSchemaValidationRule(),               // API Şema
            new CredentialStuffingRule(),                // Credential Stuffing
            new OpenRedirectRule(),                      // Open Redirect
            new HttpParameterPollutionRule(),             // HPP
            new AdvancedBotDetectionRule(),               // Gelişmiş Bot
            new AsnReputationRule(),                      // ASN/IP İtibar
            new HttpRequestSmugglingRule(),                // HTTP Smuggling
            new HostHeaderInjectionRule(),                 // Host Header Injection
            new BusinessLogicAbuseRule()                   // İş Mantığı İstismarı
        ];
        // Sorts ascending, so lower Priority values run first. List.Sort is not stable, so rules
        // that share a Priority value have no guaranteed order among themselves. This matters
        // because EvaluateAsync can return at the first rule that crosses a threshold, so order
        // decides which rule's description becomes the block reason.
        _rules.Sort((a, b) => a.Priority.CompareTo(b.Priority));

        // EnsureCleanupStarted is idempotent, so a later direct call from elsewhere does not start
        // a second loop.
        EnsureCleanupStarted();
    }
    
    public List<object> GetRuleDescriptions() 
    {
        // Projects each rule to an anonymous object with RuleId, RuleName, Category and Priority,
        // in evaluation order. Each item is typed as object so callers can use the list without
        // knowing the anonymous type.
        return _rules.Select(r => new { r.RuleId, r.RuleName, r.Category, r.Priority }).ToList<object>();
    }
    
    /// <summary>
    /// Runs its gates in a fixed order, and each gate may return early: whitelist (counted only),
    /// active ban (403), rate limits (429), custom rules for non-static paths, built-in rules,
    /// custom rules for static paths, session anomaly, then a final threshold decision. An early
    /// return skips the tail of the method: adaptive-score recording, the debug summary and the
    /// webhook. Most early returns call LogWafEvent themselves. Outside Prevention mode nothing
    /// after the rate limits can block, and the result ends as Log or Allow.
    /// </summary>
    public async Task<WafResult> EvaluateAsync(WafRequestContext context)
    {
        // Started before any gate, so ProcessingTime covers the whitelist, ban and rate-limit
        // checks as well as the rules.
        var sw = Stopwatch.StartNew();
        // Collects matches and TotalScore across custom rules, built-in rules and the session
        // score. Its Action is set only where a decision is made.
        var result = new WafResult();
        // Config is read from the request context, so mode, thresholds, limits and custom rules
        // are taken per request.
        var config = context.Config;

        try
        {
            // Whitelisted requests return before the ban, rate-limit and rule checks, so they are
            // never banned, throttled or scored here. They are only counted, not logged as events,
            // and they carry whatever Action a new WafResult starts with.
            if (IsWhitelisted(context, config))
            {
                sw.Stop();
                result.ProcessingTime = sw.Elapsed;
                WafLogger.CountRequest(context, result);
                return result;
            }

            // IP Ban Escalation Check
            var banCheck = IpBanEscalation.CheckBan(context.RemoteIp);
            // A banned IP is refused before rate limiting, so the rate-limit checks in this method
            // are not run for it. The fixed score of 10 and the synthetic BAN-001 match give the
            // log and the block page something to show. The expiry is printed as time of day only,
            // without a date.
            if (banCheck.IsBanned)
            {
                sw.Stop();
                result.Action = WafAction.Block;
                result.TotalScore = 10;
                result.BlockReason = $"IP temporarily banned until {banCheck.BanExpiry:HH:mm:ss} UTC (escalation level {banCheck.Level})";
                result.StatusCode = 403;
                result.BlockPageHtml = GenerateBlockPage(result, context.Host, context.RemoteIp);
                result.ProcessingTime = sw.Elapsed;
                result.Matches.Add(new WafRuleMatch
                {
                    RuleId = "BAN-001",
                    RuleName = "IP Ban Escalation",
                    Category = "Ban",
                    Score = 10,
                    Description = $"IP banned: level {banCheck.Level}, expires {banCheck.BanExpiry:HH:mm:ss} UTC",
                    MatchedValue = context.RemoteIp,
                    MatchedField = "RemoteIP"
                });
                LogWafEvent(context, result);
                return result;
            }

            // Returns a finished 429 result for the first limit that fails, or null when every
            // limit passes.
            var rateLimitResult = CheckRateLimits(context, config);
            if (rateLimitResult != null)
            {
                // Each rate-limit hit is recorded as a violation for this IP in the same
                // escalation tracker that CheckBan reads above.
                IpBanEscalation.RecordViolation(context.RemoteIp);
                sw.Stop();
                rateLimitResult.ProcessingTime = sw.Elapsed;
                LogWafEvent(context, rateLimitResult);
                return rateLimitResult;
            }

            // PoW challenge ve turnstile token kontrolleri
            bool hasPassedChallenge = context.HasChallengeToken;
            bool hasPassedCaptcha = context.HasCaptchaToken;

            // Statik varlıkları (CSS, JS, Resim vb.) WAF taramasından muaf tut
            bool isStaticAsset = IsStaticAsset(context.Path);

            // Record session — tracks per-IP behavior for anomaly detection
            SessionTracker.RecordRequest(context.RemoteIp, context.Path, context.UserAgent);

            // Custom rules take actions only in Prevention mode and only on non-static paths. For
            // static paths they run after the built-in rules through EvaluateCustomRulesAsync and
            // can only add score. In any other mode they are not evaluated at all.
            if (config.CustomRules.Count > 0 && config.Mode == WafMode.Prevention && !isStaticAsset)
            {
                // Rules run in list order, and the first one whose action returns ends evaluation.
                // Matches from earlier rules whose actions did not return stay in the result.
                foreach (var customRule in config.CustomRules)
                {
                    if (!customRule.Enabled) continue;

                    string fieldValue;

                    // Field names are case-insensitive, and aliases map to the same source; for
                    // example, 'URI' and 'url' both read RawUrl.
                    switch (customRule.Field.ToLowerInvariant())
                    {
                        case "url" or "uri": fieldValue = context.RawUrl; break;
                        case "querystring" or "query": fieldValue = context.QueryString; break;
                        case "path": fieldValue = context.Path; break;
                        case "useragent" or "user-agent": fieldValue = context.UserAgent; break;
                        case "body":
                            // The body is read only when ContentLength is positive, with 65536
                            // passed as the cap. Otherwise the value is empty, so the rule is
                            // skipped below.
                            fieldValue = context.ContentLength > 0
                                ? await context.GetRequestBodyAsync(65536)
                                : string.Empty;
                            break;
                        case "referer": fieldValue = context.Referer; break;
                        case "method": fieldValue = context.Method; break;
                        default:
                            // Both prefixes, 'Header:' and 'Cookie:', are seven characters long,
                            // so Substring(7) strips exactly the prefix; 'Header:X-Api-Key' reads
                            // header X-Api-Key. A missing header or cookie yields an empty string.
                            if (customRule.Field.StartsWith("Header:", StringComparison.OrdinalIgnoreCase))
                            {
                                var headerName = customRule.Field.Substring(7);
                                fieldValue = context.Headers.GetValueOrDefault(headerName, string.Empty);
                            }
                            else if (customRule.Field.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase))
                            {
                                var cookieName = customRule.Field.Substring(7);
                                fieldValue = context.Cookies.GetValueOrDefault(cookieName, string.Empty);
                            }
                            else
                            {
                                // An unrecognized field name yields an empty value, so that rule
                                // never matches.
                                fieldValue = string.Empty;
                            }
                            break;
                    }

                    // An empty field skips the rule before Negate is applied, so a negated rule
                    // cannot fire just because a field is absent.
                    if (string.IsNullOrEmpty(fieldValue)) continue;

                    string valueForExactUrlMatch;
                    // For an exact match on the URL only, the query string and fragment are cut
                    // off first. With RawUrl '/login?next=/' and MatchValue '/login', the compared
                    // value is '/login' and the rule matches.
                    if (customRule.MatchType.Equals("equals", StringComparison.OrdinalIgnoreCase) &&
                        customRule.Field.ToLowerInvariant() is "url" or "uri")
                    {
                        valueForExactUrlMatch = fieldValue.Split('?', '#')[0];
                    }
                    else
                    {
                        valueForExactUrlMatch = fieldValue;
                    }

                    bool isMatch = false;
                    try
                    {
                        // Match types are case-insensitive. An unknown type yields false, which
                        // Negate then turns into a match. The regex case builds its pattern on
                        // each call, with IgnoreCase and a 200 ms timeout.
                        isMatch = customRule.MatchType.ToLowerInvariant() switch
                        {
                            "contains" => fieldValue.Contains(customRule.MatchValue, StringComparison.OrdinalIgnoreCase),
                            "equals" => valueForExactUrlMatch.Equals(customRule.MatchValue, StringComparison.OrdinalIgnoreCase),
                            "startswith" => fieldValue.StartsWith(customRule.MatchValue, StringComparison.OrdinalIgnoreCase),
                            "endswith" => fieldValue.EndsWith(customRule.MatchValue, StringComparison.OrdinalIgnoreCase),
                            "regex" => Regex.IsMatch(fieldValue, customRule.MatchValue, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)),
                            _ => false
                        };
                    }
                    catch
                    {
                        // Both an invalid pattern and a regex timeout throw, and either way the
                        // rule is skipped entirely, including its Negate inversion.
                        continue; // Geçersiz regex, atla
                    }

                    if (customRule.Negate) isMatch = !isMatch;
                    if (!isMatch) continue;

                    // TruncateValue caps MatchedValue at 200 characters plus an ellipsis, so a 64
                    // KB body is stored as at most 203 characters.
                    var customMatch = new WafRuleMatch
                    {
                        RuleId = $"CUSTOM-{customRule.Id}",
                        RuleName = customRule.Name,
                        Category = "Custom",
                        Score = customRule.Score,
                        Description = $"Custom rule matched: {customRule.Name}",
                        MatchedValue = TruncateValue(fieldValue, 200),
                        MatchedField = customRule.Field
                    };

                    result.Matches.Add(customMatch);
                    // The score is added before the action is applied, so it still counts when the
                    // action does not end evaluation; for example, a Challenge rule for a client
                    // holding both tokens.
                    result.TotalScore += customRule.Score;

                    // Action values without a case here, such as Log, fall through: the match and
                    // score stay and evaluation continues with the next rule.
                    switch (customRule.Action)
                    {
                        // Allow returns at once and skips the built-in rules, event logging, the
                        // webhook and adaptive recording. The match and its score stay in the
                        // returned result.
                        case WafAction.Allow:
                            sw.Stop();
                            result.Action = WafAction.Allow;
                            result.ProcessingTime = sw.Elapsed;
                            return result;
                        // Of all custom-rule actions, only Block records a ban-escalation
                        // violation.
                        case WafAction.Block:
                            result.Action = WafAction.Block;
                            result.BlockReason = $"Custom rule blocked: {customRule.Name} [{customMatch.RuleId}]";
                            result.StatusCode = 403;
                            result.BlockPageHtml = GenerateBlockPage(result, context.Host, context.RemoteIp);
                            IpBanEscalation.RecordViolation(context.RemoteIp);
                            sw.Stop();
                            result.ProcessingTime = sw.Elapsed;
                            LogWafEvent(context, result);
                            return result;
                        // Challenge ladder: a client without a proof-of-work token gets the
                        // challenge page, and a cookie issue is recorded for its IP. A client with
                        // that token but no CAPTCHA token is escalated to the CAPTCHA page. With
                        // both tokens this rule does not stop evaluation.
                        case WafAction.Challenge:
                            if (!hasPassedChallenge)
                            {
                                result.Action = WafAction.Challenge;
                                result.BlockReason = $"Custom rule challenge: {customRule.Name} [{customMatch.RuleId}]";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateChallengePage(context);
                                WafCookieTracker.RecordCookieIssued(context.RemoteIp);
                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }
                            if (!hasPassedCaptcha)
                            {
                                result.Action = WafAction.Captcha;
                                result.BlockReason = $"Custom rule challenge (escalated): {customRule.Name} [{customMatch.RuleId}]";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateCaptchaPage(context);
                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }
                            break;
                        // A CAPTCHA is never served before a proof-of-work token exists. A client
                        // without one gets the challenge page first, with Action set to Challenge,
                        // and the CAPTCHA page on a later request that carries the token.
                        case WafAction.Captcha:
                            if (!hasPassedChallenge)
                            {
                                result.Action = WafAction.Challenge;
                                result.BlockReason = $"Custom rule CAPTCHA (pre-challenge): {customRule.Name} [{customMatch.RuleId}]";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateChallengePage(context);
                                WafCookieTracker.RecordCookieIssued(context.RemoteIp);
                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }
                            if (!hasPassedCaptcha)
                            {
                                result.Action = WafAction.Captcha;
                                result.BlockReason = $"Custom rule CAPTCHA: {customRule.Name} [{customMatch.RuleId}]";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateCaptchaPage(context);
                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }
                            break;
                    }
                }
            }

            // Every built-in match adds to the same TotalScore as the custom rules above, so a
            // custom rule's score can push a low built-in score over a threshold.
            foreach (var rule in _rules)
            {
                // DisabledRules is looked up by RuleId on every request, so the per-request config
                // decides which rules run.
                if (config.DisabledRules.Contains(rule.RuleId))
                    continue;

                // Challenge geçilmişse PF-001..PF-004 kurallarını atla.
                if (hasPassedChallenge && _preFilterSkipIds.Contains(rule.RuleId)) continue;

                // A rule that throws is logged and skipped; its matches are lost, but the
                // remaining rules still run.
                try
                {
                    var matches = await rule.EvaluateAsync(context);
                    if (matches.Count > 0)
                    {
                        result.Matches.AddRange(matches);

                        int ruleScore = 0;
                        // Sums this rule's match scores; for example, matches scored 3 and 5 add 8
                        // to TotalScore.
                        for (int i = 0; i < matches.Count; i++) ruleScore += matches[i].Score;
                        result.TotalScore += ruleScore;

                        // PF-005: High-confidence match (Score>=10) = definitive attack
                        // Block immediately — never wait for threshold when the rule already says "this is malicious"
                        WafRuleMatch? deterministicMatch = null;
                        // In Prevention mode, any single PF-005 match scoring 10 or more blocks
                        // before the static-asset and category checks, so this applies to static
                        // paths too. The first such match supplies the reason. This path does not
                        // record a ban violation.
                        if (rule.RuleId == "PF-005" && config.Mode == WafMode.Prevention)
                        {
                            for (int i = 0; i < matches.Count; i++)
                            {
                                if (matches[i].Score >= 10)
                                {
                                    deterministicMatch = matches[i];
                                    break;
                                }
                            }
                        }

                        if (deterministicMatch != null)
                        {
                            // The block page lists the top three matches collected so far,
                            // including those from earlier built-in rules and from custom rules.
                            result.Action = WafAction.Block;
                            result.BlockReason = $"Access denied: {deterministicMatch.Description}";
                            result.StatusCode = 403;
                            result.BlockPageHtml = GenerateBlockPage(result, context.Host, context.RemoteIp);

                            sw.Stop();
                            result.ProcessingTime = sw.Elapsed;
                            LogWafEvent(context, result);
                            return result;
                        }

                        // Prevention mode: score-based escalation only for non-critical rules + no static asset
                        if (config.Mode == WafMode.Prevention && !isStaticAsset)
                        {
                            // Critical rule blocking: only known high-impact attack categories (OWASP/Advanced).
                            // Other categories do NOT trigger immediate block — they accumulate score only.
                            WafRuleMatch? criticalOwaspMatch = null;
                            // Only the categories 'OWASP' and 'Advanced' can block at once, and
                            // the comparison is exact and case-sensitive. Among their matches
                            // scoring 10 or more, the highest wins and a tie keeps the earlier
                            // one; scores 10, 12, 12 select the first 12.
                            if (rule.Category == "OWASP" || rule.Category == "Advanced")
                            {
                                for (int i = 0; i < matches.Count; i++)
                                {
                                    if (matches[i].Score >= 10)
                                    {
                                        if (criticalOwaspMatch == null || matches[i].Score > criticalOwaspMatch.Score)
                                        {
                                            criticalOwaspMatch = matches[i];
                                        }
                                    }
                                }
                            }

                            if (criticalOwaspMatch != null)
                            {
                                result.Action = WafAction.Block;
                                result.BlockReason = $"Attack blocked: {criticalOwaspMatch.Description} [{rule.RuleId}]";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateBlockPage(result, context.Host, context.RemoteIp);
                                
                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                // This immediate category block also feeds ban escalation. The
                                // call comes after logging, just before the return.
                                IpBanEscalation.RecordViolation(context.RemoteIp);
                                return result;
                            }

                            // 3-tier escalation: Log -> Challenge -> Captcha -> Block
                            if (!hasPassedChallenge && result.TotalScore >= config.GetChallengeThreshold())
                            {
                                // Checked after every rule that matches, so evaluation stops at
                                // the first rule whose match lifts the running total to the
                                // challenge threshold, and later rules do not run. With a
                                // challenge threshold of 5, rules scoring 2 and then 3 stop after
                                // the second rule.
                                result.Action = WafAction.Challenge;
                                result.BlockReason = $"Anomaly score requires verification: {result.TotalScore}/{config.GetChallengeThreshold()}";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateChallengePage(context);

                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }

                            // A client that holds a proof-of-work token is measured against the
                            // block threshold instead, and gets the CAPTCHA page once the running
                            // total reaches it. A client holding both tokens skips both checks.
                            if (hasPassedChallenge && !hasPassedCaptcha && result.TotalScore >= config.GetBlockThreshold())
                            {
                                result.Action = WafAction.Captcha;
                                result.BlockReason = $"High anomaly score requires CAPTCHA: {result.TotalScore}/{config.GetBlockThreshold()}";
                                result.StatusCode = 403;
                                result.BlockPageHtml = GenerateCaptchaPage(context);

                                sw.Stop();
                                result.ProcessingTime = sw.Elapsed;
                                LogWafEvent(context, result);
                                return result;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogError(ex, $"[WAF] Rule {rule.RuleId} error");
                }
            }

            // Static paths skip the first custom-rule pass, so their custom rules run here with
            // actions ignored. Their matches only add score, which at most turns the result into
            // Log below.
            if (config.CustomRules.Count > 0 && config.Mode == WafMode.Prevention && isStaticAsset)
            {
                var customMatches = await EvaluateCustomRulesAsync(context, config);
                if (customMatches.Count > 0)
                {
                    result.Matches.AddRange(customMatches);
                    int customScore = 0;
                    for (int i = 0; i < customMatches.Count; i++) customScore += customMatches[i].Score;
                    result.TotalScore += customScore;
                }
            }

            // -- Session Tracker: feed anomaly score into WAF --
            var sessionScore = SessionTracker.GetAnomalyScore(context.RemoteIp);
            if (sessionScore > 0)
            {
                result.TotalScore += sessionScore;
                result.Matches.Add(new WafRuleMatch
                {
                    RuleId = "SESS-001",
                    RuleName = "Session Anomaly",
                    Category = "Session",
                    Score = sessionScore,
                    Description = $"Session anomaly detected: score {sessionScore}",
                    MatchedValue = context.RemoteIp,
                    MatchedField = "RemoteIP"
                });
            }

            // 3-tier escalation outside rule loop (global anomaly score)
            // Do not escalate static assets to Challenge/CAPTCHA — only logging
            if (config.Mode == WafMode.Prevention && !isStaticAsset)
            {
                // Final decision on the full total, including the session score, using the same
                // ladder as inside the loop; issuing the challenge here also records a cookie
                // issue for the IP. With both tokens, or with a total under the applicable
                // threshold, a positive score gives Log and zero gives Allow.
                if (!hasPassedChallenge && result.TotalScore >= config.GetChallengeThreshold())
                {
                    result.Action = WafAction.Challenge;
                    result.BlockReason = $"Anomaly score requires verification: {result.TotalScore}/{config.GetChallengeThreshold()}";
                    result.StatusCode = 403;
                    result.BlockPageHtml = GenerateChallengePage(context);
                    WafCookieTracker.RecordCookieIssued(context.RemoteIp);
                }
                else if (hasPassedChallenge && !hasPassedCaptcha && result.TotalScore >= config.GetBlockThreshold())
                {
                    result.Action = WafAction.Captcha;
                    result.BlockReason = $"High anomaly score requires CAPTCHA: {result.TotalScore}/{config.GetBlockThreshold()}";
                    result.StatusCode = 403;
                    result.BlockPageHtml = GenerateCaptchaPage(context);
                }
                else if (result.TotalScore > 0)
                {
                    result.Action = WafAction.Log;
                }
                else
                {
                    result.Action = WafAction.Allow;
                }
            }
            else if (config.Mode == WafMode.Prevention && isStaticAsset && result.TotalScore > 0)
            {
                // Static paths in Prevention mode with a positive score are only logged. With a
                // score of zero they fall to the branch below and are allowed.
                result.Action = WafAction.Log;
            }
            else
            {
                // Any mode other than Prevention only records: Log when anything scored, otherwise
                // Allow.
                result.Action = result.TotalScore > 0 ? WafAction.Log : WafAction.Allow;
            }
        }
        catch (Exception ex)
        {
            // Any exception that escapes the gates or the custom-rule code ends evaluation with
            // Action set to Allow. Matches and score gathered so far stay in the result, and the
            // tail below still runs.
            AppLogger.LogError(ex, $"[WAF] Engine error");
            result.Action = WafAction.Allow;
        }

        sw.Stop();
        result.ProcessingTime = sw.Elapsed;

        // Only scored requests reach the adaptive limiter, which CheckRateLimits consults for
        // later requests from the same IP. Whitelisted and early-returned requests never get here.
        if (result.TotalScore > 0 && config.AdaptiveRateLimitEnabled)
        {
            AdaptiveRateLimiter.RecordAnomalyScore(context.RemoteIp, result.TotalScore);
        }

        // Requests with any match or a non-Allow action are logged as events with a one-line debug
        // summary; clean requests are only counted.
        if (result.Matches.Count > 0 || result.Action != WafAction.Allow)
        {
            LogWafEvent(context, result);

            var rulesSummary = BuildRulesSummary(result.Matches);
            var countryPart  = string.IsNullOrEmpty(context.CountryCode) ? "" : $" ({context.CountryCode})";
            // UserAgent may be null. The null-conditional makes the length test false, so a null
            // passes through unchanged; a value longer than 60 characters is cut to 60 plus an
            // ellipsis.
            var uaTruncated  = context.UserAgent?.Length > 60
                ? context.UserAgent[..60] + "…"
                : context.UserAgent;
            AppLogger.LogDebug(
                $"[WAF] {result.Action} | Score={result.TotalScore} | IP={context.RemoteIp}{countryPart} | " +
                $"Host={context.Host} | Path={context.Path} | UA={uaTruncated} | " +
                $"PoW={context.HasChallengeToken} | Rules=[{rulesSummary}]");

            // Deep log high-score or blocked requests with per-rule detail
            if (result.TotalScore >= 5)
            {
                // Per-match detail lines are written only when the total is 5 or more, one line
                // per match in the order the matches were added.
                foreach (var m in result.Matches)
                {
                    AppLogger.LogDebug(
                        $"  ├─ {m.RuleId} [{m.Category}] score={m.Score} field={m.MatchedField} " +
                        $"desc=\"{m.Description}\" val=\"{m.MatchedValue}\"");
                }
            }
        }
        else
        {
            // Sıfır tehditli istekleri de say
            WafLogger.CountRequest(context, result);
        }

        // Webhook notifications go out for blocked results and CAPTCHA escalations that reach this
        // point. The early returns above never get here.
        if (result.IsBlocked || result.Action == WafAction.Captcha)
        {
            WafWebhookService.Notify(context, result);
        }

        return result;
    }
    
    /// <summary>
    /// Interlocked.Exchange sets the flag to 1 and returns the old value, so exactly one caller
    /// across all threads sees 0 and starts the loop. The returned task is discarded, so the loop
    /// runs unobserved in the background.
    /// </summary>
    public static void EnsureCleanupStarted()
    {
        if (Interlocked.Exchange(ref _cleanupStarted, 1) == 0)
        {
            _ = RunCleanupLoopAsync();
        }
    }
    /// <summary>
    /// Stays 0 until the cleanup loop has been started and 1 for the rest of the process; it is
    /// written only through Interlocked.Exchange.
    /// </summary>
    private static int _cleanupStarted;

    /// <summary>
    /// PeriodicTimer's first tick comes one period after creation, so the first cleanup runs five
    /// minutes after start and then every five minutes. The timer is local and is disposed only
    /// when the loop exits, so the loop keeps running while WaitForNextTickAsync returns true.
    /// </summary>
    private static async Task RunCleanupLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            
        while (await timer.WaitForNextTickAsync())
        {
            // Steps run one after another in this fixed order, and each is wrapped so that one
            // failing component does not stop the rest.
            RunCleanupStep("RateLimiter", RateLimiter.Cleanup);
            RunCleanupStep("IpReputationRule", IpReputationRule.Cleanup);
            RunCleanupStep("WafLogger", WafLogger.Cleanup);
            RunCleanupStep("WafChallengeService", WafChallengeService.Cleanup);
            RunCleanupStep("WafCaptchaService", WafCaptchaService.Cleanup);
            RunCleanupStep("WafTurnstileService", WafTurnstileService.Cleanup);
            RunCleanupStep("IpBanEscalation", IpBanEscalation.Cleanup);
            RunCleanupStep("SessionTracker", SessionTracker.Cleanup);
            RunCleanupStep("GeoBlockingRule", GeoBlockingRule.Cleanup);
            RunCleanupStep("WebSocketInspector", WebSocketInspector.Cleanup);
            RunCleanupStep("TlsFingerprintHelper", TlsFingerprintHelper.Cleanup);
            RunCleanupStep("L4ProtectionHelper", L4ProtectionHelper.Cleanup);
            RunCleanupStep("GoodBotWhitelist", GoodBotWhitelist.Cleanup);
            RunCleanupStep("CredentialStuffingRule", CredentialStuffingRule.Cleanup);
            RunCleanupStep("AdvancedBotDetectionRule", AdvancedBotDetectionRule.Cleanup);
            RunCleanupStep("AsnReputationRule", AsnReputationRule.Cleanup);
            RunCleanupStep("HoneypotRule", HoneypotRule.Cleanup);
            RunCleanupStep("WafCookieTracker", WafCookieTracker.Cleanup);
            RunCleanupStep("ThreatIntelFeed", ThreatIntelFeed.Cleanup);
            RunCleanupStep("AdaptiveRateLimiter", AdaptiveRateLimiter.Cleanup);
            RunCleanupStep("BusinessLogicAbuseRule", BusinessLogicAbuseRule.Cleanup);
            RunCleanupStep("CustomRuleRegexCache", CustomRuleRegexCache.Cleanup);
            RunCleanupStep("TunnelAuthDecisionCache", TunnelAuthDecisionCache.Cleanup);
            RunCleanupStep("WafWebhookService", WafWebhookService.Cleanup);
        }
    }

    /// <summary>
    /// The name only labels the error log entry; an exception from a cleanup is logged and
    /// swallowed.
    /// </summary>
    private static void RunCleanupStep(string name, Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, $"[WAF] Cleanup error ({name})");
        }
    }
    
    /// <summary>Eşleşen kural özetini LINQ kullanmadan üretir.</summary>
    private static string BuildRulesSummary(List<WafRuleMatch> matches)
    {
        // Produces entries of the form RuleId(Score:MatchedField), joined by ', '; for example
        // 'CUSTOM-7(5:path), SESS-001(3:RemoteIP)'. An empty list gives an empty string.
        if (matches.Count == 0) return string.Empty;
        // The initial capacity assumes about 24 characters per entry; the builder grows if the
        // entries are longer.
        var sb = new StringBuilder(matches.Count * 24);
        for (int i = 0; i < matches.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            var m = matches[i];
            sb.Append(m.RuleId).Append('(').Append(m.Score).Append(':').Append(m.MatchedField).Append(')');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A case-insensitive set, frozen once at type initialization for read-only lookups. Each entry
    /// includes the leading dot because IsStaticAsset extracts the extension together with it.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> _staticExtensions = 
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".js", ".css", ".mjs", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".webp", ".avif", ".bmp", ".tiff",
            ".woff", ".woff2", ".ttf", ".eot", ".otf", ".mp3", ".mp4", ".webm", ".ogg", ".wav", ".avi", ".mov",
            ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".map", ".json", ".xml", ".zip", ".gz", ".br", ".tar", ".txt", ".csv",
            ".manifest", ".appcache"
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the text after the last dot in the whole path, then cuts it at '?' or '#'.
    /// '/app/main.JS?v=3' gives '.JS?v=3', then '.JS', which matches. A path with no dot, or one
    /// ending in a dot, is not static, and '/v1.2/users' yields '.2/users', which is not in the
    /// set.
    /// </summary>
    private static bool IsStaticAsset(string path)
    {
        // Path genelde büyük/küçük harf duyarlı olarak gelir, ama uzantıyı bulmak için dizinin son . işaretinden bakalım
        int lastDot = path.LastIndexOf('.');
        if (lastDot < 0 || lastDot == path.Length - 1) return false;

        string ext = path.Substring(lastDot);
        
        // Eğer parametre varsa onları ayıkla
        int qIndex = ext.IndexOf('?');
        if (qIndex >= 0) ext = ext.Substring(0, qIndex);
        
        int hashIndex = ext.IndexOf('#');
        if (hashIndex >= 0) ext = ext.Substring(0, hashIndex);

        return _staticExtensions.Contains(ext);
    }

    /// <summary>
    /// Returns true on the first test that passes: exact IP, IP inside a CIDR entry, a configured
    /// path prefix, any '/.well-known' path, or an IP already verified as a good bot. Path entries
    /// are plain prefixes, so '/api' also covers '/api-docs'.
    /// </summary>
    private static bool IsWhitelisted(WafRequestContext context, WafConfig config)
    {
        // 1. Check exact match in whitelist
        if (config.WhitelistIps.Contains(context.RemoteIp))
            return true;
            
        // 2. Check CIDR matches in whitelist
        foreach (var entry in config.WhitelistIps)
        {
            // The loop revisits entries already tried as exact matches; IsCidr filters out plain
            // addresses so that only range entries reach IsInRange.
            if (CidrHelper.IsCidr(entry) && CidrHelper.IsInRange(context.RemoteIp, entry))
                return true;
        }

        foreach (var whitelistedPath in config.WhitelistPaths)
        {
            if (context.Path.StartsWith(whitelistedPath, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        
        if (context.Path.StartsWith("/.well-known", StringComparison.OrdinalIgnoreCase))
            return true;
        
        // Verified good bot (IP spoofing korumalı)
        if (GoodBotWhitelist.IsVerifiedBot(context.RemoteIp))
            return true;
        
        // UA kontrolü + bilinmeyen bot IP doğrulamasını tetikle
        if (GoodBotWhitelist.IsKnownBotUserAgent(context.UserAgent))
        {
            // A bot-like User-Agent starts verification of the IP, but this request itself is
            // still not whitelisted.
            GoodBotWhitelist.VerifyBot(context.RemoteIp, context.UserAgent);
        }
            
        return false;
    }
    
    /// <summary>
    /// Checks limits from broadest to narrowest and returns the first failure as a 429 Block result
    /// with score 10 and one RL match, or null when all pass. The order is domain total per minute,
    /// IP per second, IP per minute, then at most one path limit. A DomainRateLimitPerMinute of
    /// zero or less turns off only the domain check.
    /// </summary>
    private static WafResult? CheckRateLimits(WafRequestContext context, WafConfig config)
    {
        // DomainRateLimit check first (highest level — covers entire domain)
        if (config.DomainRateLimitPerMinute > 0 &&
            !AdaptiveRateLimiter.CheckDomainRateLimit(context.Host, config.DomainRateLimitPerMinute))
        {
            return new WafResult
            {
                Action = WafAction.Block,
                TotalScore = 10,
                BlockReason = $"Domain rate limit exceeded: {config.DomainRateLimitPerMinute} requests/minute",
                StatusCode = 429,
                BlockPageHtml = GenerateRateLimitPage(config.DomainRateLimitPerMinute, "minute (domain total)", context.Host, context.RemoteIp),
                Matches =
                [
                    new WafRuleMatch
                    {
                        RuleId = "RL-004",
                        RuleName = "Rate Limit (per domain)",
                        Category = "RateLimit",
                        Score = 10,
                        Description = $"Domain {context.Host} exceeded {config.DomainRateLimitPerMinute} total req/min",
                        MatchedValue = context.Host,
                        MatchedField = "Host"
                    }
                ]
            };
        }

        // Per-IP rate limits (adaptive — sorun yapan IP'lere daha sıkı limit)
        var ipSecondLimit = config.RateLimitPerSecond;
        var ipMinuteLimit = config.RateLimitPerMinute;

        // With adaptive limiting on, both per-IP limits come from AdaptiveRateLimiter, using the
        // configured values as the base. The debug line is written only when either resulting
        // limit is below its configured value.
        if (config.AdaptiveRateLimitEnabled)
        {
            ipSecondLimit = AdaptiveRateLimiter.GetAdaptiveRateLimit(context.RemoteIp, config.RateLimitPerSecond);
            ipMinuteLimit = AdaptiveRateLimiter.GetAdaptiveRateLimit(context.RemoteIp, config.RateLimitPerMinute);

            if (ipSecondLimit < config.RateLimitPerSecond || ipMinuteLimit < config.RateLimitPerMinute)
            {
                var avgAnomaly = AdaptiveRateLimiter.GetIpAnomalyAverage(context.RemoteIp);
                AppLogger.LogDebug($"[WAF] Adaptive RL: IP={context.RemoteIp} avgAnomaly={avgAnomaly:F1} sec={ipSecondLimit}/{config.RateLimitPerSecond} min={ipMinuteLimit}/{config.RateLimitPerMinute}");
            }
        }

        // Per-second is checked before per-minute, so when both would fail the result is RL-001.
        // The description adds '(adaptive)' only when the limit used is below the configured one,
        // for example 4 against a configured 10.
        if (!RateLimiter.CheckIpSecondRateLimit(context.RemoteIp, ipSecondLimit))
        {
            return new WafResult
            {
                Action = WafAction.Block,
                TotalScore = 10,
                BlockReason = $"Rate limit exceeded: {ipSecondLimit} requests/second",
                StatusCode = 429,
                BlockPageHtml = GenerateRateLimitPage(ipSecondLimit, "second", context.Host, context.RemoteIp),
                Matches =
                [
                    new WafRuleMatch
                    {
                        RuleId = "RL-001",
                        RuleName = "Rate Limit (per second)",
                        Category = "RateLimit",
                        Score = 10,
                        Description = $"IP exceeded {ipSecondLimit} req/s" + (ipSecondLimit < config.RateLimitPerSecond ? " (adaptive)" : ""),
                        MatchedValue = context.RemoteIp,
                        MatchedField = "RemoteIP"
                    }
                ]
            };
        }

        if (!RateLimiter.CheckIpRateLimit(context.RemoteIp, ipMinuteLimit))
        {
            return new WafResult
            {
                Action = WafAction.Block,
                TotalScore = 10,
                BlockReason = $"Rate limit exceeded: {ipMinuteLimit} requests/minute",
                StatusCode = 429,
                BlockPageHtml = GenerateRateLimitPage(ipMinuteLimit, "minute", context.Host, context.RemoteIp),
                Matches =
                [
                    new WafRuleMatch
                    {
                        RuleId = "RL-002",
                        RuleName = "Rate Limit (per minute)",
                        Category = "RateLimit",
                        Score = 10,
                        Description = $"IP exceeded {ipMinuteLimit} req/min" + (ipMinuteLimit < config.RateLimitPerMinute ? " (adaptive)" : ""),
                        MatchedValue = context.RemoteIp,
                        MatchedField = "RemoteIP"
                    }
                ]
            };
        }
        
        // Only the first configured prefix that matches the path, in the collection's enumeration
        // order, is checked. The break after it means no later entry is consulted, even a longer
        // and more specific prefix, and even when the first check passes.
        foreach (var (path, limit) in config.PathRateLimits)
        {
            if (context.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase))
            {
                if (!RateLimiter.CheckPathRateLimit(context.RemoteIp, path, limit))
                {
                    return new WafResult
                    {
                        Action = WafAction.Block,
                        TotalScore = 10,
                        BlockReason = $"Path rate limit exceeded: {path} ({limit}/min)",
                        StatusCode = 429,
                        BlockPageHtml = GenerateRateLimitPage(limit, "minute", context.Host, context.RemoteIp),
                        Matches =
                        [
                            new WafRuleMatch
                            {
                                // MatchedValue joins the IP and the prefix with a colon, while
                                // MatchedField stays RemoteIP.
                                RuleId = "RL-003",
                                RuleName = "Rate Limit (per path)",
                                Category = "RateLimit",
                                Score = 10,
                                Description = $"Path {path} exceeded {limit} req/min",
                                MatchedValue = $"{context.RemoteIp}:{path}",
                                MatchedField = "RemoteIP"
                            }
                        ]
                    };
                }
                break;
            }
        }
        
        // Null tells EvaluateAsync to go on to the rules.
        return null;
    }
    
    /// <summary>
    /// Score-only pass used for static paths. It resolves fields the same way as the inline pass in
    /// EvaluateAsync but returns every enabled matching rule and applies no action. There is no
    /// local try/catch, so an exception here reaches EvaluateAsync's outer handler.
    /// </summary>
    private static async Task<List<WafRuleMatch>> EvaluateCustomRulesAsync(WafRequestContext context, WafConfig config)
    {
        var matches = new List<WafRuleMatch>();
        
        foreach (var rule in config.CustomRules)
        {
            if (!rule.Enabled) continue;
            
            string fieldValue;
            
            switch (rule.Field.ToLowerInvariant())
            {
                case "url" or "uri": fieldValue = context.RawUrl; break;
                case "querystring" or "query": fieldValue = context.QueryString; break;
                case "path": fieldValue = context.Path; break;
                case "useragent" or "user-agent": fieldValue = context.UserAgent; break;
                case "body": 
                    fieldValue = context.ContentLength > 0
                        ? await context.GetRequestBodyAsync(65536)
                        : string.Empty; 
                    break;
                case "referer": fieldValue = context.Referer; break;
                case "method": fieldValue = context.Method; break;
                default:
                    if (rule.Field.StartsWith("Header:", StringComparison.OrdinalIgnoreCase))
                    {
                        var headerName = rule.Field.Substring(7);
                        fieldValue = context.Headers.GetValueOrDefault(headerName, string.Empty);
                    }
                    else if (rule.Field.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase))
                    {
                        var cookieName = rule.Field.Substring(7);
                        fieldValue = context.Cookies.GetValueOrDefault(cookieName, string.Empty);
                    }
                    else
                    {
                        fieldValue = string.Empty;
                    }
                    break;
            }
            
            if (string.IsNullOrEmpty(fieldValue)) continue;
            
            string valueForExactUrlMatch;
            if (rule.MatchType.Equals("equals", StringComparison.OrdinalIgnoreCase) && 
                rule.Field.ToLowerInvariant() is "url" or "uri")
            {
                valueForExactUrlMatch = fieldValue.Split('?', '#')[0];
            }
            else
            {
                valueForExactUrlMatch = fieldValue;
            }

            // Same match rules as the inline pass, except that regex patterns go through
            // CustomRuleRegexCache by rule Id instead of being passed straight to Regex.IsMatch.
            var isMatch = rule.MatchType.ToLowerInvariant() switch
            {
                "contains" => fieldValue.Contains(rule.MatchValue, StringComparison.OrdinalIgnoreCase),
                "equals" => valueForExactUrlMatch.Equals(rule.MatchValue, StringComparison.OrdinalIgnoreCase),
                "startswith" => fieldValue.StartsWith(rule.MatchValue, StringComparison.OrdinalIgnoreCase),
                "endswith" => fieldValue.EndsWith(rule.MatchValue, StringComparison.OrdinalIgnoreCase),
                "regex" => CustomRuleRegexCache.IsMatch(rule.Id, rule.MatchValue, fieldValue),
                _ => false
            };
            
            if (rule.Negate) isMatch = !isMatch;
            
            if (isMatch)
            {
                matches.Add(new WafRuleMatch
                {
                    RuleId = $"CUSTOM-{rule.Id}",
                    RuleName = rule.Name,
                    Category = "Custom",
                    Score = rule.Score,
                    Description = $"Custom rule matched: {rule.Name}",
                    MatchedValue = TruncateValue(fieldValue, 200),
                    MatchedField = rule.Field
                });
            }
        }
        
        return matches;
    }
    
    /// <summary>
    /// The single point through which this engine hands events to WafLogger.
    /// </summary>
    private static void LogWafEvent(WafRequestContext context, WafResult result)
    {
        WafLogger.Log(context, result);
    }
    
    /// <summary>
    /// Null or empty gives an empty string. A value longer than maxLength keeps its first maxLength
    /// characters plus '...', so 250 characters with a limit of 200 become 203.
    /// </summary>
    private static string TruncateValue(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length > maxLength) return value[..maxLength] + "...";
        return value;
    }
    
    /// <summary>
    /// Uses a domain-specific block page when one exists. Otherwise it fills the waf-block template
    /// with the encoded reason, the total score, a Ray ID, the three highest-scoring matches and
    /// branding values, and falls back to a minimal inline page when Render returns null.
    /// </summary>
    internal static string GenerateBlockPage(WafResult result, string? domain = null, string? clientIp = null)
    {
        // Önce domain-spesifik özel sayfa dene
        if (!string.IsNullOrEmpty(domain))
        {
            var customPage = WAF.CustomBlockPages.GetBlockPage(domain, result, clientIp ?? "Unknown");
            if (customPage != null) return customPage;
        }

        // A GUID in 'N' format is 32 hex digits, and the first 16 form the Ray ID shown to the
        // client. A new one is made for each page and is not stored in the result.
        var rayId = Guid.NewGuid().ToString("N")[..16];
        
        // Allocate top 3 matched rules directly without LINQ
        var matches = result.Matches;
        // Inserts into a fixed three-slot span kept in score order, highest first. A match takes a
        // slot only with a strictly higher score, so ties keep the earlier match: scores 5, 10,
        // 10, 3 give slots 10, 10, 5, and the 3 is dropped.
        Span<WafRuleMatch?> top3 = [null, null, null];
        for (int i = 0; i < matches.Count; i++)
        {
            var rule = matches[i];
            for (int j = 0; j < 3; j++)
            {
                if (top3[j] == null || rule.Score > top3[j]!.Score)
                {
                    // Shifts the lower slots down by one before inserting; the old third slot
                    // falls off.
                    for (int k = 2; k > j; k--) top3[k] = top3[k - 1];
                    top3[j] = rule;
                    break;
                }
            }
        }

        var sb = new StringBuilder(512);
        foreach (var rule in top3)
        {
            // Filled slots are always contiguous from the start, so the first null ends the list.
            if (rule == null) break;
            sb.Append("<li><strong>").Append(System.Net.WebUtility.HtmlEncode(rule.RuleId))
              .Append("</strong> - ").Append(System.Net.WebUtility.HtmlEncode(rule.Description)).Append("</li>");
        }
        var topRules = sb.ToString();

        // Domain-bazlı özel ayarlar (varsa)
        string customLogoUrl = string.Empty;
        string customSiteName = string.Empty;
        string customContactEmail = string.Empty;

        // Branding comes from the domain's settings, and each empty value falls back to the
        // defaults below.
        if (!string.IsNullOrEmpty(domain))
        {
            var customSettings = CustomBlockPages.GetCustomSettings(domain);
            customLogoUrl = customSettings.logoUrl;
            customSiteName = customSettings.siteName;
            customContactEmail = customSettings.contactEmail;
        }

        var logoSrc = string.IsNullOrEmpty(customLogoUrl) ? "https://tunnelgate.example/dashboard/assets/media/logos/logo.png" : customLogoUrl;
        // Custom site names and contact addresses are HTML-encoded; the default strings are fixed
        // markup.
        var siteName = string.IsNullOrEmpty(customSiteName) ? "Tunnelgate" : System.Net.WebUtility.HtmlEncode(customSiteName);
        var contactInfo = string.IsNullOrEmpty(customContactEmail) ? "the site administrator" : $"<a href=\"mailto:{System.Net.WebUtility.HtmlEncode(customContactEmail)}\">{System.Net.WebUtility.HtmlEncode(customContactEmail)}</a>";
        var poweredBy = string.IsNullOrEmpty(customSiteName) ? "Protected by <a href=\"https://tunnelgate.example\" target=\"_blank\">Tunnelgate WAF</a>" : $"Protected by {System.Net.WebUtility.HtmlEncode(customSiteName)} &middot; Tunnelgate WAF";

        // Template placeholders by name. RULES, CONTACT_INFO and POWERED_BY hold HTML and are
        // inserted as markup, while REASON is encoded here.
        var vars = new Dictionary<string, string>
        {
            ["REASON"] = System.Net.WebUtility.HtmlEncode(result.BlockReason),
            ["SCORE"] = result.TotalScore.ToString(),
            ["RAYID"] = rayId,
            ["RULES"] = topRules,
            ["TIMESTAMP"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC",
            ["LOGO_URL"] = logoSrc,
            ["SITE_NAME"] = siteName,
            ["CONTACT_INFO"] = contactInfo,
            ["POWERED_BY"] = poweredBy
        };

        return WafViewLoader.Render("waf-block", vars)
            ?? $"<html><body><h1>403 - Access Denied</h1><p>{System.Net.WebUtility.HtmlEncode(result.BlockReason)}</p><p>Ray ID: {rayId}</p></body></html>";
    }
    
    /// <summary>
    /// Creates a new combined challenge for every CAPTCHA page served and passes its id, slider
    /// target, puzzle width, proof-of-work difficulty and nonce to the waf-turnstile template.
    /// </summary>
    private static string GenerateCaptchaPage(WafRequestContext context)
    {
        // Generate a challenge via TurnstileService (combined PoW + slider puzzle)
        var challenge = WafTurnstileService.CreateChallenge();

        var vars = new Dictionary<string, string>
        {
            ["CHALLENGE_ID"]  = challenge.ChallengeId,
            ["SLIDER_TARGET"] = challenge.SliderTarget.ToString(),
            ["PUZZLE_WIDTH"]  = challenge.PuzzleWidth.ToString(),
            ["POW_DIFFICULTY"]= challenge.PowDifficulty.ToString(),
            ["NONCE"]         = challenge.Nonce,
            ["TIMESTAMP"]     = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC"
        };
        return WafViewLoader.Render("waf-turnstile", vars)
            ?? "<html><body><h1>Verification Required</h1><p>Please enable JavaScript.</p></body></html>";
    }
    
    /// <summary>
    /// Each challenge page creates a new challenge id, and the difficulty is read from the
    /// challenge service when the page is rendered.
    /// </summary>
    private static string GenerateChallengePage(WafRequestContext context)
    {
        var challengeId = WafChallengeService.CreateChallenge();
        var difficulty = WafChallengeService.GetDifficulty();
        
        var vars = new Dictionary<string, string>
        {
            ["CHALLENGE_ID"] = challengeId,
            ["DIFFICULTY"] = difficulty.ToString(),
            ["TIMESTAMP"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC"
        };
        
        return WafViewLoader.Render("waf-challenge", vars)
            ?? "<html><body><h1>Security Check</h1><p>JavaScript is required.</p></body></html>";
    }
    
    /// <summary>
    /// Counterpart of GenerateBlockPage for 429 responses. A throwaway Block result carrying the
    /// limit in its reason is built only to look up a domain-specific rate-limit page. Otherwise
    /// the waf-ratelimit template gets the limit, the period text (such as 'minute (domain
    /// total)'), a Ray ID and branding.
    /// </summary>
    internal static string GenerateRateLimitPage(int limit, string period, string? domain = null, string? clientIp = null)
    {
        if (!string.IsNullOrEmpty(domain))
        {
            var result = new WafResult { Action = WafAction.Block, TotalScore = 10, BlockReason = $"Rate limit exceeded: {limit} requests/{period}", StatusCode = 429 };
            var customPage = CustomBlockPages.GetRateLimitPage(domain, result, clientIp ?? "Unknown");
            if (customPage != null) return customPage;
        }

        var rayId = Guid.NewGuid().ToString("N")[..16];
        
        string customLogoUrl = string.Empty;
        string customSiteName = string.Empty;
        
        if (!string.IsNullOrEmpty(domain))
        {
            var customSettings = CustomBlockPages.GetCustomSettings(domain);
            customLogoUrl = customSettings.logoUrl;
            customSiteName = customSettings.siteName;
        }

        var vars = new Dictionary<string, string>
        {
            ["LIMIT"] = limit.ToString(),
            ["PERIOD"] = period,
            ["RAYID"] = rayId,
            ["TIMESTAMP"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC",
            ["LOGO_URL"] = string.IsNullOrEmpty(customLogoUrl) ? "https://tunnelgate.example/dashboard/assets/media/logos/logo.png" : customLogoUrl,
            ["SITE_NAME"] = string.IsNullOrEmpty(customSiteName) ? "Tunnelgate" : System.Net.WebUtility.HtmlEncode(customSiteName),
            ["POWERED_BY"] = string.IsNullOrEmpty(customSiteName) ? "Protected by <a href=\"https://tunnelgate.example\" target=\"_blank\">Tunnelgate WAF</a>" : $"Protected by {System.Net.WebUtility.HtmlEncode(customSiteName)} &middot; Tunnelgate WAF"
        };
        
        // When Render returns null, a minimal inline page still reports the limit, the period and
        // the Ray ID.
        return WafViewLoader.Render("waf-ratelimit", vars)
            ?? $"<html><body><h1>429 - Too Many Requests</h1><p>Rate limit: {limit} requests/{period}</p><p>Ray ID: {rayId}</p></body></html>";
    }
}
