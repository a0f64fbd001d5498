/*
 * Looks up the remote IP against three static, process-wide block stores: explicitly blocked IPs,
 * IPs auto-blocked after repeated violations, and blocked CIDR ranges. It then checks a
 * threat-intelligence feed. The stores are checked in that order, and a hit in any of the first
 * three returns one score-10 match immediately. BlockIp, UnblockIp and RecordViolation change the
 * stores from outside request handling. Expired entries are ignored during evaluation but stay in
 * memory until Cleanup removes them.
 */
using System.Collections.Concurrent;
using System.Net;
using SNIAndYarp.WAF.Data;

namespace SNIAndYarp.WAF.Rules.PreFilter;

public sealed class IpReputationRule : RuleBase
{
    /// <summary>
    /// Keys are exact IP strings, so a block only applies when RemoteIp is written the same way.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IpReputationEntry> _badIps = new();
    /// <summary>
    /// This holds violation counters as well as active blocks. An entry with ExpiresAt of
    /// DateTime.MaxValue is only a counter that has not reached its threshold yet.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IpReputationEntry> _autoBlockedIps = new();
    /// <summary>
    /// Keys are the CIDR strings as given to BlockIp, compared case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IpReputationEntry> _blockedCidrs =
        new(StringComparer.OrdinalIgnoreCase);

    public override string RuleId => "PF-001";
    public override string RuleName => "IP Reputation";
    public override string Category => "PreFilter";
    public override int Priority => 1;

    public override Task<List<WafRuleMatch>> EvaluateAsync(WafRequestContext context)
    {
        var matches = new List<WafRuleMatch>();
        var ip = context.RemoteIp;

        if (string.IsNullOrEmpty(ip))
            return Task.FromResult(matches);

        if (_badIps.TryGetValue(ip, out var entry) && !entry.IsExpired)
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 10,
                Description = "IP in reputation blacklist: " + entry.Reason,
                MatchedValue = ip,
                MatchedField = "RemoteIP",
            });
            return Task.FromResult(matches);
        }

        // The MaxValue test keeps counters below the threshold from blocking. Only entries armed
        // by RecordViolation match here.
        if (_autoBlockedIps.TryGetValue(ip, out entry) && entry.ExpiresAt != DateTime.MaxValue && !entry.IsExpired)
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = 10,
                Description = $"IP auto-blocked: {entry.Reason} (violations: {entry.ViolationCount})",
                MatchedValue = ip,
                MatchedField = "RemoteIP",
            });
            return Task.FromResult(matches);
        }

        // Every request with a parseable IP scans all ranges linearly and re-parses each key.
        if (_blockedCidrs.Count > 0 && IPAddress.TryParse(ip, out var clientAddress))
        {
            foreach (var kvp in _blockedCidrs)
            {
                var cidrEntry = kvp.Value;
                if (cidrEntry.IsExpired)
                    continue;

                if (CidrHelper.TryParseCidr(kvp.Key, out var range)
                    && CidrHelper.IsInRange(clientAddress, range))
                {
                    matches.Add(new WafRuleMatch
                    {
                        RuleId = RuleId,
                        RuleName = RuleName,
                        Category = Category,
                        Score = 10,
                        Description = "IP in blocked CIDR range: " + kvp.Key + " — " + cidrEntry.Reason,
                        MatchedValue = ip + " (range: " + kvp.Key + ")",
                        MatchedField = "RemoteIP",
                    });
                    return Task.FromResult(matches);
                }
            }
        }

        var threatResult = ThreatIntelFeed.CheckIp(ip);
        if (threatResult.IsThreat)
        {
            matches.Add(new WafRuleMatch
            {
                RuleId = RuleId,
                RuleName = RuleName,
                Category = Category,
                Score = threatResult.Confidence >= 95 ? 10 : 8,
                Description = "Threat intelligence: " + threatResult.Source + " — " + threatResult.Description,
                MatchedValue = ip,
                MatchedField = "RemoteIP",
            });
        }

        return Task.FromResult(matches);
    }

    /// <summary>
    /// Without a duration the entry never expires. A new block replaces any existing entry for the
    /// same key. A CIDR that fails to parse is dropped without being stored or reported. Any
    /// non-CIDR string is stored as-is.
    /// </summary>
    public static void BlockIp(string ipOrCidr, string reason, TimeSpan? duration = null)
    {
        var entry = new IpReputationEntry
        {
            Reason = reason,
            AddedAt = DateTime.UtcNow,
            ExpiresAt = duration.HasValue ? DateTime.UtcNow.Add(duration.Value) : DateTime.MaxValue,
        };

        if (CidrHelper.IsCidr(ipOrCidr))
        {
            if (CidrHelper.TryParseCidr(ipOrCidr, out _))
            {
                _blockedCidrs[ipOrCidr] = entry;
                SNIAndYarp.Helpers.AppLogger.LogDebug("[WAF] CIDR range blocked: " + CidrHelper.Describe(ipOrCidr) + " — " + reason);
            }
            return;
        }

        _badIps[ipOrCidr] = entry;
    }

    /// <summary>
    /// Unblocking a single IP also drops its auto-block entry, which resets its violation count to
    /// zero.
    /// </summary>
    public static void UnblockIp(string ipOrCidr)
    {
        if (CidrHelper.IsCidr(ipOrCidr))
        {
            _blockedCidrs.TryRemove(ipOrCidr, out _);
            return;
        }

        _badIps.TryRemove(ipOrCidr, out _);
        _autoBlockedIps.TryRemove(ipOrCidr, out _);
    }

    public static void RecordViolation(string ip, int threshold = 50, TimeSpan? blockDuration = null)
    {
        // The first violation creates an unarmed counter entry that expires at MaxValue.
        var entry = _autoBlockedIps.GetOrAdd(ip, _ => new IpReputationEntry
        {
            Reason = "Too many WAF violations",
            AddedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.MaxValue,
        });

        // The increment is atomic, so concurrent calls each get a distinct count.
        var count = entry.IncrementViolation();
        // With threshold 50, the 50th call arms a block for one hour by default. Later calls still
        // raise the count but do not extend the expiry, since it is no longer MaxValue.
        if (count >= threshold && entry.ExpiresAt == DateTime.MaxValue)
        {
            entry.ExpiresAt = DateTime.UtcNow.Add(blockDuration ?? TimeSpan.FromHours(1));
            entry.Reason = $"Auto-blocked after {count} violations";
        }
    }

    /// <summary>
    /// Entries with a MaxValue expiry, including unarmed counters, never satisfy IsExpired and are
    /// kept.
    /// </summary>
    public static void Cleanup()
    {
        foreach (var kvp in _badIps)
        {
            if (kvp.Value.IsExpired)
                _badIps.TryRemove(kvp.Key, out _);
        }

        foreach (var kvp in _autoBlockedIps)
        {
            if (kvp.Value.IsExpired)
                _autoBlockedIps.TryRemove(kvp.Key, out _);
        }

        foreach (var kvp in _blockedCidrs)
        {
            if (kvp.Value.IsExpired)
                _blockedCidrs.TryRemove(kvp.Key, out _);
        }
    }
}

public sealed class IpReputationEntry
{
    /// <summary>
    /// This is only changed through Interlocked so that concurrent RecordViolation calls do not
    /// lose counts.
    /// </summary>
    private int _violationCount;

    public string Reason { get; set; } = string.Empty;
    public DateTime AddedAt { get; set; }
    public DateTime ExpiresAt { get; set; }

    public int ViolationCount => _violationCount;

    public int IncrementViolation() => Interlocked.Increment(ref _violationCount);

    /// <summary>
    /// The comparison is strict, so an entry with ExpiresAt of DateTime.MaxValue can never expire.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > ExpiresAt;
}
