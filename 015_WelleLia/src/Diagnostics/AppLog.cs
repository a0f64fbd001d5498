using System.Collections.Concurrent;

namespace WelleLia.Diagnostics;

/// <summary>
/// The library's log: one line per event on standard error, tagged with the source class.
/// </summary>
public static class AppLog
{
    private static readonly ConcurrentDictionary<string, DateTime> throttled = new();

    public static void Information(string source, string message) => Write("INF", source, message);

    public static void Warning(string source, string message) => Write("WRN", source, message);

    public static void Error(string source, string message) => Write("ERR", source, message);

    public static void Error(string source, Exception ex, string message) => Write("ERR", source, message + ": " + ex);

    public static void WarningThrottled(string source, string key, TimeSpan interval, string message)
    {
        if (Due(source + key, interval)) Warning(source, message);
    }

    public static void ErrorThrottled(string source, string key, TimeSpan interval, Exception ex, string message)
    {
        if (Due(source + key, interval)) Error(source, ex, message);
    }

    private static bool Due(string key, TimeSpan interval)
    {
        var now = DateTime.UtcNow;
        if (throttled.TryGetValue(key, out var last) && now - last < interval) return false;
        throttled[key] = now;
        return true;
    }

    private static void Write(string level, string source, string message)
    {
        try { Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} [{source}] {message}"); } catch { }
    }
}
