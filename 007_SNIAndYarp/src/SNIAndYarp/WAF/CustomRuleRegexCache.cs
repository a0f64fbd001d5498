using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace SNIAndYarp.WAF;

/// <summary>
/// Pattern bazlı regex cache'i. Rule Id + Pattern kombinasyonunu anahtar olarak kullanır.
/// Pattern değişince otomatik olarak yeni regex "compile" eder.
/// </summary>
public static class CustomRuleRegexCache
{
    /// <summary>
    /// Keyed by rule ID plus pattern, so a changed pattern makes a new key. Stale entries stay
    /// until Cleanup removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new(
        StringComparer.Ordinal);

    /// <summary>
    /// Limits the time of each match. A match that times out counts as no match.
    /// </summary>
    private static readonly TimeSpan _matchTimeout = TimeSpan.FromMilliseconds(200);

    public static bool IsMatch(string ruleId, string pattern, string input)
    {
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(input))
            return false;

        // Cache key: ruleId:pattern — pattern değişince farklı key
        string key = ruleId + ":" + pattern;

        var entry = _cache.GetOrAdd(key, _ => new CacheEntry(pattern));

        // Pattern değiştiyse cache invalidate et (aynı key ama farklı pattern → yeni entry)
        if (!entry.Pattern.Equals(pattern, StringComparison.Ordinal))
        {
            // The key contains the pattern, so this branch is reached only when two different rule
            // ID and pattern pairs form the same joined string.
            var newEntry = new CacheEntry(pattern);
            _cache.TryUpdate(key, newEntry, entry);
            entry = newEntry;
        }

        // A pattern that is not valid regex is cached as null, so it always reports no match and
        // is not compiled again.
        if (entry.Regex == null)
            return false;

        // Updating this time keeps the entry from being removed by Cleanup.
        entry.LastUsed = DateTime.UtcNow;

        try
        {
            return entry.Regex.IsMatch(input);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Belirli eşikten uzun süredir kullanılmayan cache girdilerini temizler.
    /// </summary>
    public static void Cleanup()
    {
        // Entries unused for 10 minutes are removed. The next use compiles the regex again.
        DateTime cutoff = DateTime.UtcNow.AddMinutes(-10);
        var keysToRemove = _cache
            .Where(kvp => kvp.Value.LastUsed < cutoff)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (string key in keysToRemove)
            _cache.TryRemove(key, out _);
    }

    public static int Count => _cache.Count;

    private sealed class CacheEntry
    {
        public string Pattern { get; }
        public Regex? Regex { get; }
        public DateTime LastUsed { get; set; }

        public CacheEntry(string pattern)
        {
            Pattern = pattern;
            LastUsed = DateTime.UtcNow;

            try
            {
                // Compiled and case-insensitive. An invalid pattern throws ArgumentException,
                // which is caught below.
                Regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled, _matchTimeout);
            }
            catch (ArgumentException)
            {
                Regex = null;
            }
        }
    }
}
