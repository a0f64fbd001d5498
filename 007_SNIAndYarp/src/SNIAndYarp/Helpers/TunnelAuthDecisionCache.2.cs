/*
 * Keeps allow/deny decisions in one process-wide, thread-safe map whose keys match
 * case-insensitively, with each entry carrying its own expiry time. TryGet removes an expired
 * entry when it finds one, and Cleanup removes every stale entry in one pass. Set overwrites any
 * existing entry for the key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SNIAndYarp.Helpers;

public static class TunnelAuthDecisionCache
{
    private static readonly ConcurrentDictionary<string, AuthDecisionEntry> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGet(string key, out AuthDecisionEntry entry)
    {
        if (Cache.TryGetValue(key, out entry))
        {
            // An entry that expires exactly now counts as expired, the same as Cleanup's <= test.
            if (entry.ExpiresAt > DateTimeOffset.UtcNow)
                return true;

            Cache.TryRemove(key, out _);
        }

        entry = null;
        return false;
    }

    public static void Set(string key, AuthDecisionEntry entry) => Cache[key] = entry;

    public static void Cleanup()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (KeyValuePair<string, AuthDecisionEntry> kvp in Cache)
        {
            if (kvp.Value.ExpiresAt <= now)
                Cache.TryRemove(kvp.Key, out _);
        }
    }
}

public class AuthDecisionEntry
{
    public bool Allowed { get; set; }
    public string Reason { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
