/*
 * Keeps allow/deny auth decisions for tunnel routes in one process-wide concurrent map with
 * case-insensitive keys. Each entry carries its own expiry, and expired entries are removed lazily
 * on lookup or in bulk by Cleanup.
 */
using System.Collections.Concurrent;

namespace SNIAndYarp.Helpers;

/// <summary>
/// Auth karar önbelleği girdisi.
/// </summary>
public class AuthDecisionEntry
{
    public bool Allowed { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}

/// <summary>
/// Tunnel route'ları için süreli auth karar önbelleği.
/// </summary>
public static class TunnelAuthDecisionCache
{
    private static readonly ConcurrentDictionary<string, AuthDecisionEntry> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGet(string key, out AuthDecisionEntry? entry)
    {
        if (Cache.TryGetValue(key, out entry))
        {
            // An entry counts as live only while ExpiresAt is strictly later than now, so one
            // expiring exactly now is removed.
            if (entry.ExpiresAt > DateTimeOffset.UtcNow) return true;
            Cache.TryRemove(key, out _);
        }
        entry = null;
        return false;
    }

    public static void Set(string key, AuthDecisionEntry entry)
    {
        // Overwrites any earlier entry for the key, so the latest decision and expiry win.
        Cache[key] = entry;
    }

    public static void Cleanup()
    {
        var now = DateTimeOffset.UtcNow;
        // Enumerating a ConcurrentDictionary while removing from it does not throw.
        foreach (var pair in Cache)
        {
            if (pair.Value.ExpiresAt <= now)
                Cache.TryRemove(pair.Key, out _);
        }
    }
}
