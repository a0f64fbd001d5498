using System.Collections.Concurrent;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
///     Session-based anomaly detection.
///     Detects scanning / vulnerability probing in the last N minutes.
/// </summary>
public static class SessionTracker
{
    private const int MaxUniquePaths = 100; // scored if the same IP requests more than this many distinct paths
    private const int MaxUserAgentChanges = 3; // too many UA changes is suspicious
    private const int WindowMinutes = 5; // rolling window
    private const int ScanningScore = 4; // "exceeds unique paths" anomaly score
    private const int UaChangeScore = 3;
    private const int MaxTrackedSessions = 200_000;

    // Registered as a live state surface so the resource-hardening defense can
    // evict idle-source session records before the window cleanup.
    private static readonly ConcurrentDictionary<string, SessionRecord> _sessions = new();

    private static readonly char[] _pathSeparators = { '?', '#' };
    private static readonly TimeSpan _windowSpan = TimeSpan.FromMinutes(WindowMinutes);
    private static readonly WafStateBudget _budget = new("SessionTracker", MaxTrackedSessions,
        () => _sessions.Count, Cleanup, 30_000);

    /// <summary>Records a request into the sliding session window used for anomaly scoring.</summary>
    public static void RecordRequest(string ip, string path, string userAgent)
    {
        if (string.IsNullOrEmpty(ip)) return;

        if (!_sessions.TryGetValue(ip, out var session))
        {
            // New source: refuse rather than grow without bound under exhaustion.
            if (!_budget.CanAdd()) return;
            // GetOrAdd covers a concurrent insert of the same IP after the lookup above. The
            // budget check is approximate under races.
            session = _sessions.GetOrAdd(ip, _ => new SessionRecord());
        }

        var now = DateTime.UtcNow;
        lock (session)
        {
            // The window is fixed from its start, not rolling. All counts clear together once five
            // minutes have passed since the reset.
            if (now - session.WindowStart > _windowSpan) session.Reset(now);

            // Cap path count to prevent memory exhaustion attacks
            if (session.UniquePaths.Count <= MaxUniquePaths)
                session.UniquePaths.Add(NormalizePath(path));

            // Track UA consistency
            if (!string.IsNullOrEmpty(userAgent) && !string.IsNullOrEmpty(session.LastUserAgent) &&
                !userAgent.Equals(session.LastUserAgent, StringComparison.Ordinal))
                session.UserAgentChanges++;

            session.LastUserAgent = userAgent;
            session.RequestCount++;
            session.LastRequest = now;
        }
    }

    /// <summary>Returns the current sliding-window anomaly score for an IP (0 when there is none).</summary>
    public static int GetAnomalyScore(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return 0;
        if (!_sessions.TryGetValue(ip, out var session)) return 0;

        var score = 0;
        lock (session)
        {
            // Reading an expired window also resets it, so a stale session never scores.
            if (DateTime.UtcNow - session.WindowStart > _windowSpan)
            {
                session.Reset(DateTime.UtcNow);
                return 0;
            }

            // Example: 101 distinct paths plus 3 agent changes gives a score of 4 + 3 = 7.
            if (session.UniquePaths.Count > MaxUniquePaths) score += ScanningScore;

            if (session.UserAgentChanges >= MaxUserAgentChanges) score += UaChangeScore;
        }

        return score;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        // Get path only, ignore query string
        var qIdx = path.IndexOfAny(_pathSeparators);
        // qIdx > 0 keeps a path that starts with '?' or '#' whole, so it never collapses to an
        // empty string.
        return qIdx > 0 ? path[..qIdx] : path;
    }

    /// <summary>Background cleanup of session records idle for longer than the tracking window.</summary>
    public static void Cleanup()
    {
        // The cutoff is twice the scoring window, so a record whose window could still score is
        // never evicted.
        var cutoff = DateTime.UtcNow.AddMinutes(-10);
        foreach (var (ip, session) in _sessions)
        {
            bool expired;
            lock (session)
            {
                expired = session.LastRequest < cutoff;
            }

            if (expired) _sessions.TryRemove(ip, out _);
        }
    }

    private sealed class SessionRecord
    {
        /// <summary>
        /// Paths differing only in case count as one unique path.
        /// </summary>
        public HashSet<string> UniquePaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string LastUserAgent { get; set; } = "";
        public int UserAgentChanges { get; set; }
        public DateTime LastRequest { get; set; } = DateTime.UtcNow;
        public DateTime WindowStart { get; set; } = DateTime.UtcNow;
        public int RequestCount { get; set; }

        public void Reset(DateTime now)
        {
            UniquePaths.Clear();
            UserAgentChanges = 0;
            RequestCount = 0;
            WindowStart = now;
        }
    }
}
