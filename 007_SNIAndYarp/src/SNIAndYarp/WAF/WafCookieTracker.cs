/*
 * Keeps one record per client IP after a cookie is issued and, on later requests, reports how the
 * client complied. Each record is locked while it is read or changed, and Cleanup drops records
 * not seen for an hour.
 */
using System.Collections.Concurrent;

namespace SNIAndYarp.WAF;

public static class WafCookieTracker
{
    private const int GracePeriodSeconds = 5;
    private const int NonComplianceThreshold = 2;
    private const int RecordTtlSeconds = 3600;

    private static readonly ConcurrentDictionary<string, CookieIssuanceRecord> _records = new(StringComparer.OrdinalIgnoreCase);

    private sealed class CookieIssuanceRecord
    {
        public long IssuedAt { get; set; }
        public long LastSeen { get; set; }
        public int IssuedCount { get; set; }
        public int NonComplianceCount { get; set; }
    }

    public static void RecordCookieIssued(string ip)
    {
        if (string.IsNullOrEmpty(ip))
            return;

        // Reissuing restarts the grace window but keeps the miss count.
        var record = _records.GetOrAdd(ip, _ => new CookieIssuanceRecord());
        lock (record)
        {
            record.IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            record.IssuedCount++;
            record.LastSeen = record.IssuedAt;
        }
    }

    /// <summary>
    /// Example: issued at 100 s, a check at 103 s gives 0; at 110 s without a token the first miss
    /// gives 2 and the next gives 4; a token resets the misses to 0.
    /// </summary>
    public static int CheckCookieCompliance(string ip, bool hasChallengeToken)
    {
        if (string.IsNullOrEmpty(ip))
            return 0;

        if (!_records.TryGetValue(ip, out var record))
            return 0;

        lock (record)
        {
            // Updated even inside the grace window, so checks keep the record from Cleanup.
            record.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var elapsed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - record.IssuedAt;

            if (elapsed < GracePeriodSeconds)
                return 0;

            if (!hasChallengeToken)
            {
                record.NonComplianceCount++;
                if (record.NonComplianceCount >= NonComplianceThreshold)
                    return 4;
                return 2;
            }

            record.NonComplianceCount = 0;
            return 0;
        }
    }

    public static bool HasPendingCookie(string ip)
    {
        if (string.IsNullOrEmpty(ip))
            return false;
        // True for any tracked IP, compliant or not, until Cleanup removes it.
        return _records.ContainsKey(ip);
    }

    public static void Cleanup()
    {
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RecordTtlSeconds;
        foreach (var kvp in _records)
        {
            bool stale;
            lock (kvp.Value) { stale = kvp.Value.LastSeen < cutoff; }
            if (stale)
                _records.TryRemove(kvp.Key, out _);
        }
    }
}
