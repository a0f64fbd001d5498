/*
 * Admits or refuses connections per tunnel with non-blocking semaphores, keeps live and refused
 * counts, and saves the limits to a JSON file. TryAcquire uses the tunnel's override semaphore if
 * one exists, or else a lazily created one sized by the default MaxConnections. The caller passes
 * the same tunnel ID and semaphore back to Release when the connection ends. The static
 * constructor loads the file once, and each setter changes the config under _cfgLock, rebuilds the
 * affected semaphores and saves. ForgetTunnel drops per-tunnel state once that tunnel has nothing
 * in flight.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SNIAndYarp.Services;

public sealed class ConnectionLimitConfig
{
    /// <summary>
    /// Default cap for each tunnel that has no override, not a cap on all connections together; 0
    /// means no default cap, because ResolveEffectiveSemaphore then returns no semaphore.
    /// </summary>
    [JsonPropertyName("maxConnections")]
    public int MaxConnections { get; set; }

    /// <summary>
    /// Keyed by tunnel ID; an entry with MaxConnections 0 makes that tunnel unlimited even when a
    /// default cap is set.
    /// </summary>
    [JsonPropertyName("tunnelOverrides")]
    public Dictionary<string, TunnelLimitOverride> TunnelOverrides { get; set; } = new();
}

public sealed class TunnelLimitOverride
{
    [JsonPropertyName("maxConnections")]
    public int MaxConnections { get; set; }

    [JsonPropertyName("bandwidthKbps")]
    public int BandwidthKbps { get; set; }
}

public static class ConnectionLimitService
{
    private const string PersistPath = "connection-limits.json";
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly object _cfgLock = new();
    private static ConnectionLimitConfig _config = new();

    /// <summary>
    /// Override semaphores. A null value means the override exists with no limit, and TryGetValue
    /// in ResolveEffectiveSemaphore still finds it, so the default cap is bypassed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim?> _tunnelSems = new();
    /// <summary>
    /// Default-cap semaphores, one per tunnel. Each is created on that tunnel's first acquire and
    /// all are discarded whenever the default changes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _defaultTunnelSems = new();

    private static int _globalActive = 0;
    /// <summary>
    /// In-flight counts per tunnel; Release keeps them from going below 0, and ForgetTunnel removes
    /// only an entry that is exactly 0.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _tunnelActive = new();

    private static long _globalDrops = 0;
    private static readonly ConcurrentDictionary<string, long> _tunnelDrops = new();

    /// <summary>
    /// If the file is missing, unreadable or malformed, the config stays empty, which means no caps
    /// anywhere.
    /// </summary>
    static ConnectionLimitService() => Load();

    private static void Load()
    {
        try
        {
            if (!File.Exists(PersistPath))
                return;
            var json = File.ReadAllText(PersistPath);
            var cfg = JsonSerializer.Deserialize<ConnectionLimitConfig>(json, _jsonOpts);
            if (cfg != null)
            {
                _config = cfg;
                RebuildSemaphores();
            }
        }
        catch (Exception) { }
    }

    public static void Save()
    {
        try
        {
            lock (_cfgLock)
            {
                var json = JsonSerializer.Serialize(_config, _jsonOpts);
                File.WriteAllText(PersistPath, json);
            }
        }
        catch (Exception) { }
    }

    public static ConnectionLimitConfig GetConfig()
    {
        lock (_cfgLock)
        {
            // Returns a deep copy, so callers can read or edit it without holding _cfgLock and
            // without touching the live config.
            return new ConnectionLimitConfig
            {
                MaxConnections = _config.MaxConnections,
                TunnelOverrides = new Dictionary<string, TunnelLimitOverride>(
                    _config.TunnelOverrides.Select(kv => KeyValuePair.Create(kv.Key,
                        new TunnelLimitOverride { MaxConnections = kv.Value.MaxConnections, BandwidthKbps = kv.Value.BandwidthKbps })))
            };
        }
    }

    public static int GetGlobalActive() => _globalActive;

    public static int GetTunnelActive(string tunnelId)
    {
        return _tunnelActive.TryGetValue(tunnelId, out var count) ? count : 0;
    }

    public static long GetGlobalDrops() => Interlocked.Read(ref _globalDrops);

    public static long GetTunnelDrops(string tunnelId) =>
        _tunnelDrops.TryGetValue(tunnelId, out var v) ? v : 0L;

    public static void SetGlobal(int maxConnections)
    {
        lock (_cfgLock)
        {
            // Negative values are clamped to 0, which turns the default cap off.
            _config.MaxConnections = Math.Max(0, maxConnections);
        }

        // Clearing the cached default semaphores makes the next acquire build one with the new
        // size. Connections that hold an old one release into it and are not counted against the
        // new one.
        foreach (var key in _defaultTunnelSems.Keys.ToArray())
            _defaultTunnelSems.TryRemove(key, out _);
        Save();
    }

    public static void SetTunnelOverride(string tunnelId, int maxConnections, int bandwidthKbps = 0)
    {
        lock (_cfgLock)
        {
            _config.TunnelOverrides[tunnelId] = new TunnelLimitOverride
            {
                MaxConnections = Math.Max(0, maxConnections),
                BandwidthKbps = Math.Max(0, bandwidthKbps)
            };
            // Runs while the lock is held, so the semaphore always matches the override just
            // written.
            RebuildTunnelSemaphore(tunnelId);
        }

        Save();
    }

    public static void DeleteTunnelOverride(string tunnelId)
    {
        lock (_cfgLock)
        {
            _config.TunnelOverrides.Remove(tunnelId);
            // With the override gone, the tunnel falls back to a default-cap semaphore on its next
            // acquire.
            _tunnelSems.TryRemove(tunnelId, out _);
        }

        Save();
    }

    /// <summary>
    /// Never blocks, because Wait(0) fails at once when no slot is free. Example with default
    /// MaxConnections 2 and no override for "t1": the first call creates SemaphoreSlim(2,2), the
    /// first two calls succeed, and the third returns false with acquired null and no counter
    /// changed. On success the counters rise even when no semaphore applies, so each true result
    /// needs exactly one Release.
    /// </summary>
    public static bool TryAcquire(string? tunnelId, out SemaphoreSlim? acquired)
    {
        acquired = ResolveEffectiveSemaphore(tunnelId);
        if (acquired != null && !acquired.Wait(0))
        {
            acquired = null;
            return false;
        }

        Interlocked.Increment(ref _globalActive);
        if (tunnelId != null)
            _tunnelActive.AddOrUpdate(tunnelId, 1, (_, v) => v + 1);
        return true;
    }

    private static SemaphoreSlim? ResolveEffectiveSemaphore(string? tunnelId)
    {
        // Connections without a tunnel ID are never limited.
        if (tunnelId == null)
            return null;

        if (_tunnelSems.TryGetValue(tunnelId, out var exact))
            return exact;

        int defaultMax;
        lock (_cfgLock)
            defaultMax = _config.MaxConnections;

        if (defaultMax <= 0)
            return null;

        return _defaultTunnelSems.GetOrAdd(tunnelId,
            _ => new SemaphoreSlim(defaultMax, defaultMax));
    }

    public static void RecordDrop(string? tunnelId)
    {
        Interlocked.Increment(ref _globalDrops);
        if (tunnelId != null)
            _tunnelDrops.AddOrUpdate(tunnelId, 1L, (_, v) => v + 1L);
    }

    public static void Release(string? tunnelId, SemaphoreSlim? acquired)
    {
        Interlocked.Decrement(ref _globalActive);
        if (tunnelId != null)
            _tunnelActive.AddOrUpdate(tunnelId, 0, (_, v) => Math.Max(0, v - 1));
        // acquired is null for unlimited connections, so only real semaphore slots are given back.
        acquired?.Release();
    }

    public static void ForgetTunnel(string? tunnelId)
    {
        if (string.IsNullOrEmpty(tunnelId))
            return;
        // A tunnel with live connections keeps all its state.
        if (_tunnelActive.TryGetValue(tunnelId, out var inflight) && inflight > 0)
            return;
        // This overload removes the entry only if its value is still 0, so a count raised by a
        // concurrent acquire after the check is kept.
        _tunnelActive.TryRemove(KeyValuePair.Create(tunnelId, 0));
        _defaultTunnelSems.TryRemove(tunnelId, out _);
        _tunnelDrops.TryRemove(tunnelId, out _);
    }

    private static void RebuildSemaphores()
    {
        foreach (var key in _defaultTunnelSems.Keys.ToArray())
            _defaultTunnelSems.TryRemove(key, out _);

        foreach (var kv in _config.TunnelOverrides)
            RebuildTunnelSemaphore(kv.Key);
    }

    private static void RebuildTunnelSemaphore(string tunnelId)
    {
        _tunnelSems.TryRemove(tunnelId, out _);

        // Example: an override of 5 gives SemaphoreSlim(5,5); an override of 0 stores null,
        // meaning unlimited; with no override there is no entry, so the default applies.
        if (_config.TunnelOverrides.TryGetValue(tunnelId, out var ov) && ov.MaxConnections > 0)
            _tunnelSems[tunnelId] = new SemaphoreSlim(ov.MaxConnections, ov.MaxConnections);
        else if (_config.TunnelOverrides.ContainsKey(tunnelId))
            _tunnelSems[tunnelId] = null;
    }
}
