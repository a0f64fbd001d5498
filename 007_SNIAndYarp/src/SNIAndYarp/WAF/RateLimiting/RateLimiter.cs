using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.RateLimiting;

/// <summary>
/// Fixed-window request counters per IP (per second, per minute) and per IP and path prefix (per
/// minute). A check counts the request and returns false once the window's limit is exceeded.
/// </summary>
public static class RateLimiter
{
    private sealed class Window
    {
        public long Start;
        public int Count;
    }

    private static readonly ConcurrentDictionary<string, Window> _perSecond = new();
    private static readonly ConcurrentDictionary<string, Window> _perMinute = new();
    private static readonly ConcurrentDictionary<string, Window> _perPath = new();

    public static bool CheckIpSecondRateLimit(string ip, int limit) => Hit(_perSecond, ip, limit, 1_000);

    public static bool CheckIpRateLimit(string ip, int limit) => Hit(_perMinute, ip, limit, 60_000);

    public static bool CheckPathRateLimit(string ip, string path, int limit) => Hit(_perPath, ip + "|" + path, limit, 60_000);

    /// <summary>A limit of zero or less means no limit.</summary>
    private static bool Hit(ConcurrentDictionary<string, Window> map, string key, int limit, long windowMs)
    {
        if (limit <= 0) return true;
        var now = Environment.TickCount64;
        var window = map.GetOrAdd(key, _ => new Window { Start = now });
        lock (window)
        {
            if (now - window.Start >= windowMs)
            {
                window.Start = now;
                window.Count = 0;
            }
            window.Count++;
            return window.Count <= limit;
        }
    }

    public static void Cleanup()
    {
        var now = Environment.TickCount64;
        foreach (var map in new[] { _perSecond, _perMinute, _perPath })
            foreach (var (key, window) in map)
                if (now - window.Start > 120_000) map.TryRemove(key, out _);
    }
}
