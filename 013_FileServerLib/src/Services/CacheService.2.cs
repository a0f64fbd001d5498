/*
 * Keeps two in-memory caches with expiry: directory listings keyed by path, and any reference-type
 * value keyed by string. Each write records an expiry time (five minutes unless one is given) and
 * an access time. Reads return null for a missing or expired entry, and a hit refreshes the access
 * time. When a write pushes a cache over its cap, the least recently accessed entries are dropped.
 * A timer removes expired entries every minute, and path invalidation drops a listing and its
 * parent's listing.
 */
using System.Collections.Concurrent;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class CacheService
{
    /// <summary>
    /// Keys are compared exactly as given, so reads and invalidation must use the same path
    /// spelling as the write.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry<List<FileItem>>> _listCache;
    private readonly ConcurrentDictionary<string, CacheEntry<object>> _generalCache;
    private readonly TimeSpan _defaultExpiration;
    private readonly Timer _cleanupTimer;
    private const int MaxListCacheEntries   = 1000;
    private const int MaxGeneralCacheEntries = 500;

    public CacheService()
    {
        _listCache = new ConcurrentDictionary<string, CacheEntry<List<FileItem>>>();
        _generalCache = new ConcurrentDictionary<string, CacheEntry<object>>();
        _defaultExpiration = TimeSpan.FromMinutes(5);

        // The first sweep runs one minute after construction and then every minute on a
        // thread-pool thread, until Dispose stops the timer.
        _cleanupTimer = new Timer(CleanupExpiredEntries, null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    #region List Cache

    public List<FileItem>? GetFileList(string path)
    {
        // An expired entry is not removed here. It stays until the sweep or eviction removes it,
        // or a later write replaces it.
        if (_listCache.TryGetValue(path, out var entry) && !entry.IsExpired)
        {
            entry.LastAccessed = DateTime.UtcNow;
            return entry.Value;
        }
        return null;
    }

    public void SetFileList(string path, List<FileItem> items, TimeSpan? expiration = null)
    {
        var entry = new CacheEntry<List<FileItem>>
        {
            Value        = items,
            ExpiresAt    = DateTime.UtcNow.Add(expiration ?? _defaultExpiration),
            LastAccessed = DateTime.UtcNow
        };
        // Writing through the indexer replaces any existing entry for the path, so setting the
        // same path again never grows the count.
        _listCache[path] = entry;

        // Cap size — evict oldest if over limit
        if (_listCache.Count > MaxListCacheEntries)
            EvictLru(_listCache, MaxListCacheEntries);
    }

    #endregion

    #region General Cache

    public T? Get<T>(string key) where T : class
    {
        if (_generalCache.TryGetValue(key, out var entry) && !entry.IsExpired)
        {
            entry.LastAccessed = DateTime.UtcNow;
            // If the stored value is not a T, the cast yields null, and the caller cannot tell
            // this apart from a miss.
            return entry.Value as T;
        }
        return null;
    }

    public void Set<T>(string key, T value, TimeSpan? expiration = null) where T : class
    {
        var entry = new CacheEntry<object>
        {
            Value        = value,
            ExpiresAt    = DateTime.UtcNow.Add(expiration ?? _defaultExpiration),
            LastAccessed = DateTime.UtcNow
        };
        _generalCache[key] = entry;

        if (_generalCache.Count > MaxGeneralCacheEntries)
            EvictLru(_generalCache, MaxGeneralCacheEntries);
    }

    /// <summary>Evict oldest-accessed entries if cache exceeds the cap.</summary>
    private static void EvictLru<T>(ConcurrentDictionary<string, CacheEntry<T>> cache, int maxEntries)
    {
        // Only the surplus is removed. With a cap of 1000 and 1003 entries, the three with the
        // oldest LastAccessed go, leaving 1000.
        var toRemove = cache.Count - maxEntries;
        if (toRemove <= 0) return;
        // Keys are copied into an array before any removal, so the dictionary is not changed while
        // the ordering enumerates it.
        var keysToRemove = cache
            .OrderBy(kv => kv.Value.LastAccessed)
            .Take(toRemove)
            .Select(kv => kv.Key)
            .ToArray();
        foreach (var k in keysToRemove)
            cache.TryRemove(k, out _);
    }

    #endregion

    #region Cache Invalidation

    public void InvalidatePath(string path)
    {
        _listCache.TryRemove(path, out _);

        // For example, '/docs/a.txt' gives '/docs'. Backslashes are turned into forward slashes,
        // and a null parent falls back to '/'.
        var parentPath = Path.GetDirectoryName(path)?.Replace('\\', '/') ?? "/";
        _listCache.TryRemove(parentPath, out _);
    }

    public void InvalidateCache(string path)
    {
        InvalidatePath(path);
    }

    public void InvalidateAll()
    {
        _listCache.Clear();
        _generalCache.Clear();
    }

    #endregion

    #region Statistics

    public CacheStatistics GetStatistics()
    {
        var now = DateTime.UtcNow;
        // Expired entries the sweep has not yet removed are counted in the totals as well as in
        // ExpiredEntries.
        return new CacheStatistics
        {
            TotalEntries = _listCache.Count + _generalCache.Count,
            ListCacheEntries = _listCache.Count,
            GeneralCacheEntries = _generalCache.Count,
            ExpiredEntries = _listCache.Count(x => x.Value.IsExpired) +
                             _generalCache.Count(x => x.Value.IsExpired),
            TotalMemoryEstimate = EstimateMemoryUsage()
        };
    }

    #endregion

    #region Private Methods

    private void CleanupExpiredEntries(object? state)
    {
        var now = DateTime.UtcNow;

        var expiredListKeys = _listCache
            .Where(x => x.Value.IsExpired)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expiredListKeys)
        {
            _listCache.TryRemove(key, out _);
        }

        var expiredGeneralKeys = _generalCache
            .Where(x => x.Value.IsExpired)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expiredGeneralKeys)
        {
            _generalCache.TryRemove(key, out _);
        }
    }

    private long EstimateMemoryUsage()
    {
        // This is a rough figure of 500 bytes per listed item plus 1000 per general entry.
        // Listings of 10 and 4 items with 3 general entries give 7000 + 3000 = 10000.
        var estimatedListSize = _listCache.Sum(x => x.Value.Value.Count * 500L);
        var estimatedOverhead = _generalCache.Count * 1000L;
        return estimatedListSize + estimatedOverhead;
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
    }

    #endregion
}

internal class CacheEntry<T>
{
    public required T Value { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime LastAccessed { get; set; }
    /// <summary>
    /// Because the check uses &gt;=, an entry counts as expired at the exact ExpiresAt instant, and
    /// times are compared in UTC.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
}

public class CacheStatistics
{
    public int TotalEntries { get; set; }
    public int ListCacheEntries { get; set; }
    public int GeneralCacheEntries { get; set; }
    public int ExpiredEntries { get; set; }
    public long TotalMemoryEstimate { get; set; }
}
