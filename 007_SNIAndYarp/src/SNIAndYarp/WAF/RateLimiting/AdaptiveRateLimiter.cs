using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.RateLimiting;

/// <summary>
/// Domain-wide request budget per minute, and per-IP limits that shrink as the IP's recent average
/// anomaly score grows.
/// </summary>
public static class AdaptiveRateLimiter
{
    private sealed class DomainWindow
    {
        public long Start;
        public int Count;
    }

    private sealed class AnomalyHistory
    {
        public readonly Queue<(long At, int Score)> Scores = new();
        public long LastSeen;
    }

    private const long AnomalyWindowMs = 10 * 60_000;
    private const int MaxScoresPerIp = 100;

    private static readonly ConcurrentDictionary<string, DomainWindow> _domains = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, AnomalyHistory> _ips = new();

    public static bool CheckDomainRateLimit(string host, int limitPerMinute)
    {
        if (limitPerMinute <= 0) return true;
        var now = Environment.TickCount64;
        var window = _domains.GetOrAdd(host, _ => new DomainWindow { Start = now });
        lock (window)
        {
            if (now - window.Start >= 60_000)
            {
                window.Start = now;
                window.Count = 0;
            }
            return ++window.Count <= limitPerMinute;
        }
    }

    public static void RecordAnomalyScore(string ip, int score)
    {
        var now = Environment.TickCount64;
        var history = _ips.GetOrAdd(ip, _ => new AnomalyHistory());
        lock (history)
        {
            history.Scores.Enqueue((now, score));
            while (history.Scores.Count > MaxScoresPerIp) history.Scores.Dequeue();
            history.LastSeen = now;
        }
    }

    /// <summary>Average anomaly score of the IP's requests in the last 10 minutes (0 if none).</summary>
    public static double GetIpAnomalyAverage(string ip)
    {
        if (!_ips.TryGetValue(ip, out var history)) return 0;
        var cutoff = Environment.TickCount64 - AnomalyWindowMs;
        lock (history)
        {
            while (history.Scores.Count > 0 && history.Scores.Peek().At < cutoff) history.Scores.Dequeue();
            return history.Scores.Count == 0 ? 0 : history.Scores.Average(s => s.Score);
        }
    }

    /// <summary>
    /// Full limit for clean IPs; half from an average score of 5, a quarter from 10, a tenth from
    /// 20, never below 1.
    /// </summary>
    public static int GetAdaptiveRateLimit(string ip, int baseLimit)
    {
        var average = GetIpAnomalyAverage(ip);
        var factor = average switch
        {
            >= 20 => 0.1,
            >= 10 => 0.25,
            >= 5 => 0.5,
            _ => 1.0
        };
        return Math.Max(1, (int)(baseLimit * factor));
    }

    public static (int TrackedIps, int TrackedDomains) GetStats() => (_ips.Count, _domains.Count);

    public static void Cleanup()
    {
        var now = Environment.TickCount64;
        foreach (var (ip, history) in _ips)
            if (now - history.LastSeen > AnomalyWindowMs) _ips.TryRemove(ip, out _);
        foreach (var (host, window) in _domains)
            if (now - window.Start > 120_000) _domains.TryRemove(host, out _);
    }
}
