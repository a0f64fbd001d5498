/*
 * Keeps two in-memory, thread-safe caches with a time-to-live: directory listings keyed by a
 * normalized path, and arbitrary reference-type values keyed by caller strings. Every read or
 * write stamps an entry's last-access time. Expiry is checked lazily on read, and a one-minute
 * timer sweeps expired entries out. When a write pushes either cache past its limit, the least
 * recently accessed entries are dropped. Path invalidation removes a path's listing and its
 * parent's listing.
 */
using System.Collections.Concurrent;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class CacheService
{
    // Maximum cache sizes to prevent unbounded memory growth
    private const int MaxListCacheEntries = 1000;
    private const int MaxGeneralCacheEntries = 500;

    /// <summary>
    /// Keys are the output of ListKey, so callers using different spellings of one path share an
    /// entry as long as normalization maps them to the same string.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry<List<FileItem>>> _listCache = new(ListKeyComparer);
    private readonly ConcurrentDictionary<string, CacheEntry<object>> _generalCache = new();
    /// <summary>
    /// The timer starts in the constructor and runs until Dispose is called.
    /// </summary>
    private readonly Timer _cleanupTimer;
    private readonly TimeSpan _defaultExpiration = TimeSpan.FromMinutes(5);

    // Key comparer for the list cache: case-sensitive on Linux,
    // case-insensitive elsewhere.
    private static readonly StringComparer ListKeyComparer =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    public CacheService()
    {
        // Clean up expired entries every minute
        _cleanupTimer = new Timer(CleanupExpiredEntries, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    // Canonical, timestamp-free key: stable relative path.
    private static string? ListKey(string path) => PathGuard.NormalizeRelative(path);

    // Parent key of a normalized key: "/b/c" -> "/b", "/b" -> "/", "/" -> "/".
    private static string ParentKey(string key)
    {
        int slash = key.LastIndexOf('/');
        return slash > 0 ? key.Substring(0, slash) : "/";
    }

    // Cached directory listings
    public List<FileItem>? GetFileList(string path)
    {
        // A null key from normalization is treated as a cache miss.
        var key = ListKey(path);
        // An expired entry reads as a miss but stays stored until the sweep or eviction removes
        // it.
        if (key != null && _listCache.TryGetValue(key, out var cached) && !cached.IsExpired)
        {
            // Refreshing the access time on each hit is what makes EvictLru least-recently-used
            // rather than oldest-inserted.
            cached.LastAccessed = DateTime.UtcNow;
            return cached.Value;
        }
        return null;
    }

    public void SetFileList(string path, List<FileItem> items, TimeSpan? expiration = null)
    {
        var key = ListKey(path);
        if (key == null)
            return;
        var entry = new CacheEntry<List<FileItem>>
        {
            Value = items,
            ExpiresAt = DateTime.UtcNow.Add(expiration ?? _defaultExpiration),
            LastAccessed = DateTime.UtcNow
        };

        // An existing entry for the key is replaced outright, with a new expiry and access time.
        _listCache[key] = entry;

        // Evict oldest entries if cache is too large
        if (_listCache.Count > MaxListCacheEntries)
        {
            // With MaxListCacheEntries at 1000, a write that brings the count to 1001 removes
            // exactly one entry, the one touched least recently.
            EvictLru(_listCache, MaxListCacheEntries);
        }
    }

    // Cached metadata
    public T? Get<T>(string key) where T : class
    {
        if (_generalCache.TryGetValue(key, out var cached) && !cached.IsExpired)
        {
            cached.LastAccessed = DateTime.UtcNow;
            // If the stored value is not a T, the cast gives null, so a type mismatch looks the
            // same as a miss.
            return cached.Value as T;
        }
        return null;
    }

    public void Set<T>(string key, T value, TimeSpan? expiration = null) where T : class
    {
        var entry = new CacheEntry<object>
        {
            Value = value,
            ExpiresAt = DateTime.UtcNow.Add(expiration ?? _defaultExpiration),
            LastAccessed = DateTime.UtcNow
        };

        // Keys here are used as given, with the dictionary's default ordinal comparison and no
        // normalization.
        _generalCache[key] = entry;

        // Evict oldest entries if cache is too large
        if (_generalCache.Count > MaxGeneralCacheEntries)
        {
            EvictLru(_generalCache, MaxGeneralCacheEntries);
        }
    }

    // Clear cache for a specific path (file and its directory listing, plus
    // the parent's listing — new/removed entries change the parent view).
    public void InvalidatePath(string path)
    {
        var key = ListKey(path);
        if (key == null)
            return;
        _listCache.TryRemove(key, out _);
        // The root is its own parent, so it is only removed once.
        if (key != "/")
            _listCache.TryRemove(ParentKey(key), out _);
    }

    public void InvalidateCache(string path) => InvalidatePath(path);

    // Clear all cache
    public void InvalidateAll()
    {
        _listCache.Clear();
        _generalCache.Clear();
    }

    // Get cache statistics
    public CacheStatistics GetStatistics()
    {
        // Each count is read separately from a live dictionary, and the expired count walks both
        // caches.
        return new CacheStatistics
        {
            TotalEntries = _listCache.Count + _generalCache.Count,
            ListCacheEntries = _listCache.Count,
            GeneralCacheEntries = _generalCache.Count,
            ExpiredEntries = _listCache.Count(x => x.Value.IsExpired) + _generalCache.Count(x => x.Value.IsExpired),
            TotalMemoryEstimate = EstimateMemoryUsage()
        };
    }

    /// <summary>
    /// The timer callback copies the expired keys into a list before removing any of them.
    /// </summary>
    private void CleanupExpiredEntries(object? state)
    {
        var now = DateTime.UtcNow;

        // Remove expired list cache entries
        var expiredListKeys = _listCache
            .Where(x => x.Value.IsExpired)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expiredListKeys)
        {
            _listCache.TryRemove(key, out _);
        }

        // Remove expired general cache entries
        var expiredGeneralKeys = _generalCache
            .Where(x => x.Value.IsExpired)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expiredGeneralKeys)
        {
            _generalCache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Removes just enough entries to bring the count back to maxEntries. If concurrent writes or
    /// removals have already done that, it does nothing.
    /// </summary>
    private static void EvictLru<T>(ConcurrentDictionary<string, CacheEntry<T>> cache, int maxEntries)
    {
        var entriesToRemove = cache.Count - maxEntries;
        if (entriesToRemove <= 0) return;

        // Sorting ascending by LastAccessed puts the least recently read or written entries first.
        var keysToRemove = cache
            .OrderBy(kv => kv.Value.LastAccessed)
            .Take(entriesToRemove)
            .Select(kv => kv.Key)
            .ToArray();

        foreach (var key in keysToRemove)
        {
            cache.TryRemove(key, out _);
        }
    }

    private long EstimateMemoryUsage()
    {
        // Rough memory estimation
        // Each FileItem is roughly 300-500 bytes
        long listMemory = _listCache.Sum(x => x.Value.Value.Count * 500L);
        // Example: one cached listing of 20 items plus 3 general entries gives 20×500 + 3×1000 =
        // 13000.
        long generalMemory = _generalCache.Count * 1000L; // Rough estimate

        return listMemory + generalMemory;
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
    }
}

/// <summary>
/// Wraps a cached value with the absolute UTC expiry and last-access time that drive expiry and
/// eviction.
/// </summary>
internal class CacheEntry<T>
{
    public required T Value { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime LastAccessed { get; set; }
    /// <summary>
    /// An entry counts as expired from the exact instant ExpiresAt is reached.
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
