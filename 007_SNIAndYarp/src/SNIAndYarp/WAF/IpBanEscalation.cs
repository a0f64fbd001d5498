using System.Collections.Concurrent;
using System.Net;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
///     Dual-track IP banning: exact IP + CIDR ranges.
///
///     Exact IPs: 5 violations → 1 min → 2 → 4 → 8 → 15 → 30 → 60 → 1440 min (max).
///     CIDR ranges: banned ranges are checked against incoming IPs.
///
///     Example: 192.168.1.* banned for 2 minutes → 192.168.1.50 also banned.
/// </summary>
public static class IpBanEscalation
{
    private const int ViolationThreshold = 5;
    private const int ViolationResetHours = 24; // Violations reset if no new violation in 24h

    private const int MaxBanRecords = 300_000;

    // Registered as a live state surface so the resource-hardening defense can
    // evict only elapsed bans never needed for active enforcement.
    private static readonly ConcurrentDictionary<string, BanRecord> _banRecords = new();

    // CIDR ban list — checked for every request
    private static readonly ConcurrentDictionary<string, CidrBanRecord> _cidrBans =
        new(StringComparer.OrdinalIgnoreCase);

    // Ban durations in minutes
    private static readonly int[] _banDurations = { 1, 2, 4, 8, 15, 30, 60, 1440 };
    /// <summary>
    /// Only exact-IP records count toward this budget; CIDR bans are not limited by it.
    /// </summary>
    private static readonly WafStateBudget _budget = new("IpBanEscalation", MaxBanRecords,
        () => _banRecords.Count, Cleanup, 30_000);

    /// <summary>IP or CIDR banned? Checks both exact IP and subnet matches.</summary>
    public static BanCheckResult CheckBan(string ip)
    {
        // Null or empty input is never banned and never recorded.
        if (string.IsNullOrEmpty(ip)) return BanCheckResult.NotBanned;

        // 1) Exact IP ban check
        if (_banRecords.TryGetValue(ip, out var record) && record.BanExpiry.HasValue)
            if (record.BanExpiry.Value > DateTime.UtcNow)
                return new BanCheckResult
                {
                    IsBanned = true,
                    BanExpiry = record.BanExpiry.Value,
                    Level = record.EscalationLevel
                };

        // 2) CIDR range ban check (only for parseable IPs)
        if (_cidrBans.Count > 0 && IPAddress.TryParse(ip, out var parsedIp))
            foreach (var (cidr, info) in _cidrBans)
                if (info.Expiry > DateTime.UtcNow && CidrHelper.IsInRange(parsedIp, info.Range))
                    return new BanCheckResult
                    {
                        IsBanned = true,
                        BanExpiry = info.Expiry,
                        Level = _banDurations.Length,
                        CidrRange = cidr
                    };

        return BanCheckResult.NotBanned;
    }

    /// <summary>Record a violation for an IP, triggering escalating ban durations once the threshold is reached.</summary>
    public static void RecordViolation(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return;

        if (!_banRecords.TryGetValue(ip, out var record))
        {
            // New source: this is the only acquisition path — refuse under
            // WAF state exhaustion rather than grow without bound.
            if (!_budget.CanAdd()) return;
            // GetOrAdd rather than TryAdd, because another thread may insert the same IP after the
            // TryGetValue above. Both callers then share one record. The budget check is therefore
            // approximate under races.
            record = _banRecords.GetOrAdd(ip, _ => new BanRecord());
        }

        // BanRecord fields are plain mutable properties. Every read-modify-write of them must hold
        // this lock, as Cleanup and ManualBan do.
        lock (record)
        {
            // Reset old violations (24h window)
            if (record.FirstViolation.HasValue &&
                DateTime.UtcNow - record.FirstViolation.Value > TimeSpan.FromHours(ViolationResetHours))
            {
                record.ViolationCount = 0;
                record.FirstViolation = null;
            }

            record.ViolationCount++;
            record.LastViolation = DateTime.UtcNow;
            record.FirstViolation ??= DateTime.UtcNow;

            // Violations that arrive while a ban is already running still count here, so a source
            // that keeps offending during its ban moves further up the duration table.
            if (record.ViolationCount >= ViolationThreshold)
            {
                // The level is capped at the table length, so the index below stays in range. The
                // first ban uses level 1 (1 min), the third uses level 3 (4 min), and the eighth
                // and every later one use 1440 min.
                record.EscalationLevel = Math.Min(record.EscalationLevel + 1, _banDurations.Length);
                var banMinutes = _banDurations[Math.Min(record.EscalationLevel - 1, _banDurations.Length - 1)];
                record.BanExpiry = DateTime.UtcNow.AddMinutes(banMinutes);
                // Clearing the count means five more violations are needed to reach the next
                // level. EscalationLevel is kept, so a repeat offence never restarts at 1 minute.
                record.ViolationCount = 0; // Reset for next window

                AppLogger.LogDebug($"[WAF] IP banned: {ip} for {banMinutes} min (level {record.EscalationLevel})");
            }
        }
    }

    /// <summary>Manually unban an IP or CIDR range.</summary>
    public static void Unban(string ipOrCidr)
    {
        if (string.IsNullOrEmpty(ipOrCidr)) return;

        if (CidrHelper.IsCidr(ipOrCidr))
        {
            // CIDR ban kaldır
            _cidrBans.TryRemove(ipOrCidr, out _);
            AppLogger.LogDebug($"[WAF] CIDR range unbanned: {ipOrCidr}");
        }
        else
        {
            // Removing the record also discards the escalation level and violation count, so the
            // IP starts again from level 0.
            _banRecords.TryRemove(ipOrCidr, out _);
        }
    }

    /// <summary>Manually ban an IP or CIDR range for a given duration.</summary>
    public static void ManualBan(string ipOrCidr, TimeSpan duration)
    {
        if (string.IsNullOrEmpty(ipOrCidr)) return;

        if (CidrHelper.IsCidr(ipOrCidr))
        {
            // Subnet ban
            if (!CidrHelper.TryParseCidr(ipOrCidr, out var range))
            {
                AppLogger.LogDebug("[WAF] Invalid CIDR for ban: " + ipOrCidr);
                return;
            }

            var cidrBan = new CidrBanRecord
            {
                Range = range,
                Expiry = DateTime.UtcNow.Add(duration),
                BannedAt = DateTime.UtcNow,
                Reason = "Dashboard manual ban"
            };

            // An existing ban for the same CIDR string is replaced outright, even with a shorter
            // duration. Keys compare case-insensitively.
            _cidrBans.AddOrUpdate(ipOrCidr, cidrBan, (_, _) => cidrBan);
            AppLogger.LogInformation(
                $"[WAF] CIDR range manually banned: {CidrHelper.Describe(ipOrCidr)} for {duration.TotalMinutes} min");
        }
        else
        {
            // Exact IP ban
            var record = _banRecords.GetOrAdd(ipOrCidr, _ => new BanRecord());
            lock (record)
            {
                // A manual ban sets the top level, so any later automatic ban for this IP lasts
                // 1440 min.
                record.EscalationLevel = _banDurations.Length;
                record.BanExpiry = DateTime.UtcNow.Add(duration);
                record.LastViolation = DateTime.UtcNow;
                record.ViolationCount = 0;
            }

            AppLogger.LogDebug($"[WAF] IP manually banned: {ipOrCidr} for {duration.TotalMinutes} min");
        }
    }

    /// <summary>Background cleanup — evicts expired IP and CIDR bans along with aged violation records.</summary>
    public static void Cleanup()
    {
        var staleCutoff = DateTime.UtcNow.AddHours(-48);
        var idleCutoff = DateTime.UtcNow.AddHours(-ViolationResetHours);
        var now = DateTime.UtcNow;

        // Exact ban cleanup
        foreach (var (ip, record) in _banRecords)
        {
            bool expired;
            lock (record)
            {
                // A record is only removed when no ban is running. Escalated records also survive
                // 24h of idleness and are kept for 48h, so a returning offender keeps its level.
                // Records that never escalated go after 24h.
                expired = (record.BanExpiry == null || record.BanExpiry < now) &&
                          (record.LastViolation < staleCutoff ||
                           (record.EscalationLevel == 0 &&
                            record.LastViolation < idleCutoff));
            }

            if (expired) _banRecords.TryRemove(ip, out _);
        }

        // CIDR ban cleanup
        foreach (var (cidr, info) in _cidrBans)
            if (info.Expiry < now)
                _cidrBans.TryRemove(cidr, out _);
    }

    /// <summary>Count of currently active (unexpired) IP and CIDR bans.</summary>
    public static int ActiveBanCount
    {
        get
        {
            var now = DateTime.UtcNow;
            var count = 0;
            foreach (var kvp in _banRecords)
                if (kvp.Value.BanExpiry.HasValue && kvp.Value.BanExpiry.Value > now)
                    count++;
            foreach (var kvp in _cidrBans)
                if (kvp.Value.Expiry > now)
                    count++;
            return count;
        }
    }

    /// <summary>Total number of active CIDR ban entries.</summary>
    public static int ActiveCidrBanCount
    {
        get
        {
            var now = DateTime.UtcNow;
            var count = 0;
            foreach (var kvp in _cidrBans)
                if (kvp.Value.Expiry > now)
                    count++;
            return count;
        }
    }

    /// <summary>Return information about all non-expired CIDR bans.</summary>
    public static List<CidrBanInfo> GetActiveCidrBans()
    {
        var now = DateTime.UtcNow;
        var result = new List<CidrBanInfo>();
        foreach (var (cidr, record) in _cidrBans)
            if (record.Expiry > now)
                result.Add(new CidrBanInfo
                {
                    Cidr = cidr,
                    Expiry = record.Expiry,
                    BannedAt = record.BannedAt,
                    Reason = record.Reason,
                    RangeSize = CidrHelper.GetRangeSize(cidr)
                });

        // Oldest bans first.
        result.Sort((a, b) => a.BannedAt.CompareTo(b.BannedAt));
        return result;
    }

    private sealed class CidrBanRecord
    {
        public CidrRange Range { get; set; }
        public DateTime Expiry { get; set; }
        public DateTime BannedAt { get; set; }
        public string Reason { get; set; } = "";
    }

    private sealed class BanRecord
    {
        public int ViolationCount { get; set; }
        public DateTime? FirstViolation { get; set; }
        public DateTime LastViolation { get; set; } = DateTime.UtcNow;
        public int EscalationLevel { get; set; }
        public DateTime? BanExpiry { get; set; }
    }
}

/// <summary>Outcome of a ban lookup, describing whether the IP is banned and until when.</summary>
public sealed class BanCheckResult
{
    public bool IsBanned { get; init; }
    public DateTime BanExpiry { get; init; }
    public int Level { get; init; }
    public string? CidrRange { get; init; }

    public static readonly BanCheckResult NotBanned = new() { IsBanned = false };
}

/// <summary>Snapshot of a CIDR ban entry exposed to monitoring dashboards.</summary>
public sealed class CidrBanInfo
{
    public string Cidr { get; init; } = "";
    public DateTime Expiry { get; init; }
    public DateTime BannedAt { get; init; }
    public string Reason { get; init; } = "";
    public long RangeSize { get; init; }
}
