/*
 * Flags HTTP requests that use risky methods, tunnel another method through an override header or
 * a _method query value, probe sensitive paths with OPTIONS, or cycle through many methods from
 * one address. EvaluateAsync checks in that order and returns early after a dangerous method or
 * any tunnelling match, so only requests past those checks reach the OPTIONS test and the per-IP
 * method tracker. The tracker is a static ConcurrentDictionary shared across requests, capped
 * through a WafStateBudget and pruned by Cleanup, with each record locked while in use.
 */
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Rules.Advanced;

/// <summary>
/// Dangerous HTTP method and verb tunneling detector.
///
/// Detects:
///   1. TRACE/TRACK — cross-site tracing (XST)
///   2. DEBUG — server info leak / request smuggle
///   3. CONNECT — proxy tunneling abuse
///   4. POST/GET with verb-tunneling headers (X-HTTP-Method-Override, X-HTTP-Method, X-Method-Override, _method=DELETE/PUT/PATCH)
///   5. OPTIONS probes on sensitive paths (endpoint discovery)
///   6. Rapid method enumeration (many distinct methods from one IP)
/// </summary>
public sealed class BusinessLogicAbuseRule : RuleBase
{
    // Dangerous HTTP methods
    private static readonly HashSet<string> _dangerousMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "TRACE", "TRACK", "DEBUG", "CONNECT"
    };

    // Sensitive path patterns used with OPTIONS
    private static readonly Regex _sensitivePathForOptions = CompilePattern(
        @"^/(?:admin|api|graphql|rpc|ws|websocket|management|internal|private|debug|health|metrics|actuator|swagger|openapi|v\d/)",
        RegexOptions.None);

    // Method override headers used in verb tunneling attacks
    private static readonly string[] _methodOverrideHeaders =
    [
        "X-HTTP-Method-Override", "X-HTTP-Method",
        "X-Method-Override", "_method",
    ];

    /// <summary>
    /// Override values that score 7 on their own; any other non-empty override scores only when the
    /// path is sensitive for writes.
    /// </summary>
    private static readonly HashSet<string> _dangerousOverrideMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "DELETE", "PUT", "PATCH", "TRACE", "CONNECT", "DEBUG"
    };

    // Sensitive path patterns for verb tunneling detection
    private static readonly Regex _sensitivePathForWrite = CompilePattern(
        @"^/(?:admin|config|settings|user|users|account|accounts|password|passwd|key|keys|token|tokens|secret|secrets|env|\.env)",
        RegexOptions.None);

    /// <summary>
    /// Limit handed to WafStateBudget for the number of tracked addresses.
    /// </summary>
    private const int MaxTrackedIps = 200_000;
    /// <summary>
    /// Caps the methods remembered per address, so arbitrary method strings cannot grow one record
    /// without bound.
    /// </summary>
    private const int MaxTrackedMethodsPerIp = 16;

    public override string RuleId => "ADV-013";
    public override string RuleName => "Business Logic Abuse";
    public override string Category => "Advanced";
    public override int Priority => 25;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        // Upper-casing lets the switch arms and the POST, GET and OPTIONS equality checks match
        // requests sent in any case.
        var method = context.Method.ToUpperInvariant();

        // 1. Direct dangerous methods (TRACE/TRACK/DEBUG/CONNECT)
        if (_dangerousMethods.Contains(method))
        {
            // Scores per method: 9 for TRACE or TRACK, 10 for DEBUG and 7 for CONNECT.
            var score = method switch
            {
                "TRACE" or "TRACK" => 9,       // XST — trivial to exploit
                "DEBUG" => 10,                  // Rarely ever legitimate
                "CONNECT" => 7,                 // Proxy abuse
                _ => 8,
            };

            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = score,
                Description = $"Business Logic Abuse: Dangerous HTTP method '{method}' — potential cross-site tracing or proxy abuse",
                MatchedValue = method,
                MatchedField = "Method"
            });
            // Returning here means dangerous methods are never recorded by the enumeration
            // tracker.
            return Task.FromResult(matches);
        }

        // 2. Verb tunneling via method override headers
        if (method == "POST" || method == "GET")
        {
            string? overrideMethod = null;
            string? overrideHeader = null;

            // Check standard method override headers
            foreach (var header in _methodOverrideHeaders)
            {
                if (context.Headers.TryGetValue(header, out var val) && !string.IsNullOrEmpty(val))
                {
                    overrideMethod = val.Trim().ToUpperInvariant();
                    overrideHeader = header;
                    break;
                }
            }

            // Also check for _method in query string
            if (overrideMethod is null && context.QueryString.Contains("_method="))
            {
                var qs = context.QueryString;
                var idx = qs.IndexOf("_method=", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Takes the text up to the next '&', e.g. "a=1&_method=delete&b=2" yields
                    // "DELETE".
                    var after = qs.Substring(idx + "_method=".Length);
                    var ampIdx = after.IndexOf('&');
                    overrideMethod = (ampIdx >= 0 ? after.Substring(0, ampIdx) : after)
                                            .Trim()
                                            .ToUpperInvariant();
                    overrideHeader = "_method (query)";
                }
            }

            // An empty value, such as "_method=&x=1", leaves nothing to check and skips both
            // tunnelling matches.
            if (!string.IsNullOrEmpty(overrideMethod))
            {
                // Dangerous override from POST/GET
                if (_dangerousOverrideMethods.Contains(overrideMethod))
                {
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = 7,
                        Description = $"Business Logic Abuse: HTTP verb tunneling — {method} with {overrideHeader}: {overrideMethod} override",
                        MatchedValue = $"{method} → {overrideMethod} via {overrideHeader}",
                        MatchedField = overrideHeader ?? "Header"
                    });
                    return Task.FromResult(matches);
                }

                // Sensitive path + any other override
                try
                {
                    if (_sensitivePathForWrite.IsMatch(context.Path))
                    {
                        matches.Add(new WafRuleMatch
                        {
                            RuleId = RuleId,
                            RuleName = RuleName,
                            Category = Category,
                            Score = 4,
                            Description = $"Business Logic Abuse: HTTP verb tunnel to sensitive path — {method} → {overrideMethod} on {context.Path}",
                            MatchedValue = $"{method} → {overrideMethod} at {context.Path}",
                            MatchedField = overrideHeader ?? "Header"
                        });
                    }
                }
                catch (RegexMatchTimeoutException) { }
            }
        }

        // Any tunnelling match ends evaluation, so such requests skip the OPTIONS check and are
        // not counted toward enumeration.
        if (matches.Count > 0) return Task.FromResult(matches);

        // 3. OPTIONS probe on sensitive endpoints (enumeration)
        if (method == "OPTIONS")
        {
            try
            {
                // The pattern is anchored at the path start, so /api/items matches while /shop/api
                // does not; versioned paths need a digit and a slash, as in /v2/.
                if (_sensitivePathForOptions.IsMatch(context.Path))
                {
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = 4,
                        Description = $"Business Logic Abuse: OPTIONS method probe on sensitive path '{context.Path}' (endpoint discovery)",
                        MatchedValue = $"OPTIONS {context.Path}",
                        MatchedField = "Method+Path"
                    });
                }
            }
            catch (RegexMatchTimeoutException) { }
        }

        // 4. Method enumeration — many different methods from the same IP (API scanning)
        var hitCount = TrackMethodEnumeration(context.RemoteIp, method);
        if (hitCount > 0)
        {
            // The tracker's return value, 3 or 6, is used directly as the match score.
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = hitCount,
                Description = $"Business Logic Abuse: Rapid HTTP method enumeration from {context.RemoteIp} — endpoint fingerprinting",
                MatchedValue = context.RemoteIp,
                MatchedField = "RemoteIP"
            });
        }

        return Task.FromResult(matches);
    }

    private static readonly ConcurrentDictionary<string, MethodEnumRecord> _methodTracker = new();
    /// <summary>
    /// The budget receives the tracker's live count and this class's Cleanup as callbacks; its
    /// CanAdd decides whether an address not yet tracked may be added.
    /// </summary>
    private static readonly WafStateBudget _budget = new(
        "BusinessLogicAbuse",
        MaxTrackedIps,
        () => _methodTracker.Count,
        Cleanup,
        30_000);

    /// <summary>
    /// Track IP + HTTP method combos over time. Returns score if enumeration detected.
    /// </summary>
    private static int TrackMethodEnumeration(string ip, string method)
    {
        var now = DateTime.UtcNow;
        // Addresses already tracked skip the budget check, so only new entries are refused when
        // the budget is full.
        if (!_methodTracker.TryGetValue(ip, out var record))
        {
            // A refused address is simply not tracked and scores 0 for this request.
            if (!_budget.CanAdd())
                return 0;
            // GetOrAdd covers the race where another thread inserted the same address after
            // TryGetValue; both threads then lock the one shared record.
            record = _methodTracker.GetOrAdd(ip, _ => new MethodEnumRecord());
        }

        lock (record)
        {
            // When the record is full and the method is new, entries older than 60 s are evicted
            // to make room.
            if (record.LastSeen.Count >= MaxTrackedMethodsPerIp &&
                !record.LastSeen.ContainsKey(method))
            {
                record.RemoveOlderThan(now, TimeSpan.FromSeconds(60));
            }

            // If eviction freed nothing, the new method is ignored, while a method already in the
            // record always gets its timestamp refreshed.
            if (record.LastSeen.Count < MaxTrackedMethodsPerIp ||
                record.LastSeen.ContainsKey(method))
            {
                record.LastSeen[method] = now;
            }

            // Counts the methods last used within 60 s: GET, POST, PUT and OPTIONS in one minute
            // give 4 and score 3, and a fifth, such as HEAD, gives 6.
            var recentMethods = 0;
            foreach (var t in record.LastSeen.Values)
            {
                if ((now - t).TotalSeconds <= 60)
                    recentMethods++;
            }

            if (recentMethods >= 5) return 6;
            if (recentMethods >= 4) return 3;
        }

        return 0;
    }

    private sealed class MethodEnumRecord
    {
        /// <summary>
        /// Maps each method to its last use. Keys ignore case, and callers hold the record's lock
        /// while reading or changing it.
        /// </summary>
        public Dictionary<string, DateTime> LastSeen { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Removes entries strictly older than age; keys are collected first and deleted after the
        /// loop, so the dictionary is not changed during enumeration.
        /// </summary>
        public void RemoveOlderThan(DateTime now, TimeSpan age)
        {
            List<string>? stale = null;
            foreach (var kvp in LastSeen)
            {
                if (now - kvp.Value > age)
                    (stale ??= []).Add(kvp.Key);
            }

            if (stale is not null)
                foreach (var key in stale)
                    LastSeen.Remove(key);
        }
    }

    /// <summary>
    /// Periodically clean stale method tracking entries.
    /// </summary>
    public static void Cleanup()
    {
        var now = DateTime.UtcNow;
        // Prunes each record of methods unused for five minutes and drops addresses left empty,
        // which lowers the count the budget reads through _methodTracker.Count.
        foreach (var kvp in _methodTracker)
        {
            bool empty;
            lock (kvp.Value)
            {
                kvp.Value.RemoveOlderThan(now, TimeSpan.FromMinutes(5));
                empty = kvp.Value.LastSeen.Count == 0;
            }
            // Removal happens outside the lock; removing keys while enumerating a
            // ConcurrentDictionary is supported.
            if (empty)
                _methodTracker.TryRemove(kvp.Key, out _);
        }
    }
}
