/*
 * Watches this process's memory against a soft limit and frees caches and forces garbage
 * collection when usage nears that limit. A timer calls OnTimerTick on the configured interval,
 * and every public check does the same two steps: CaptureSnapshot reads the process and GC
 * figures, then BuildStatus works out the limit, the trim threshold and the flags and stores the
 * result in _lastStatus. TrimNow empties the three injected services, runs the registered
 * callbacks, forces a full collection and logs the before and after sizes. Callers can ask whether
 * a heavy operation should wait, or can run a preflight trim first. _trimLock keeps manual trims
 * and timer trims from running at the same time.
 */
using System.Diagnostics;
using FileServerLib.Models;

namespace FileServerLib.Services;

public sealed class MemoryPressureService : IDisposable
{
    private const long MiB = 1024L * 1024;
    /// <summary>
    /// When the memory the GC reports as available is at or below 1.5 GiB, the derived limit uses
    /// the low-memory budget even if LowMemoryMode is off.
    /// </summary>
    private const long LowMemoryAvailableThresholdBytes = 1536L * MiB;
    private const long LowMemoryMinSoftLimitBytes = 192L * MiB;
    private const long LowMemoryMaxSoftLimitBytes = 768L * MiB;
    private const long StandardMinSoftLimitBytes = 384L * MiB;
    private const long StandardMaxSoftLimitBytes = 4096L * MiB;
    /// <summary>
    /// This gap applies only to trims started by the timer; TrimNow and EvaluateNow trim whenever
    /// they are called.
    /// </summary>
    private static readonly TimeSpan MinAutoTrimInterval = TimeSpan.FromSeconds(20);

    private readonly FileServerConfig _config;
    private readonly CacheService _cacheService;
    private readonly DocumentIndexService _documentIndexService;
    private readonly MobileAssetService _mobileAssetService;
    /// <summary>
    /// Held for the whole of a trim. Timer ticks only try to take it, so a tick never queues behind
    /// a trim that is already running.
    /// </summary>
    private readonly object _trimLock = new();
    /// <summary>
    /// Guards only the action list, so registering or counting actions does not wait for a long
    /// trim.
    /// </summary>
    private readonly object _trimActionLock = new();
    private readonly List<(string Name, Action Action)> _trimActions = [];
    private readonly Timer _timer;

    private DateTime? _lastTrimUtc;
    private long _trimCount;
    private MemoryPressureStatus _lastStatus = new();

    public event EventHandler<string>? LogMessage;

    public MemoryPressureService(
        FileServerConfig config,
        CacheService cacheService,
        DocumentIndexService documentIndexService,
        MobileAssetService mobileAssetService)
    {
        _config = config;
        _cacheService = cacheService;
        _documentIndexService = documentIndexService;
        _mobileAssetService = mobileAssetService;
        // The timer is created stopped; ApplyConfigChanges starts it once every field it reads has
        // been assigned.
        _timer = new Timer(OnTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        ApplyConfigChanges();
    }

    public void ApplyConfigChanges()
    {
        // A configured value of 2 becomes 5 and 1000 becomes 300. Change also resets the due time,
        // so the next tick comes one full interval later.
        var intervalSeconds = Math.Clamp(_config.MemoryMonitorIntervalSeconds, 5, 300);
        var interval = TimeSpan.FromSeconds(intervalSeconds);
        _timer.Change(interval, interval);
        _lastStatus = BuildStatus(CaptureSnapshot());
    }

    public MemoryPressureStatus GetStatus()
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);
        return _lastStatus;
    }

    /// <summary>
    /// Names are trimmed and duplicates are kept; each registration runs once on every trim.
    /// </summary>
    public void RegisterTrimAction(string name, Action action)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Trim action name is required", nameof(name));
        }

        ArgumentNullException.ThrowIfNull(action);

        lock (_trimActionLock)
        {
            _trimActions.Add((name.Trim(), action));
        }
    }

    /// <summary>
    /// Returns null when usage is below the trim threshold. When it is above, this trims even if a
    /// trim just ran.
    /// </summary>
    public MemoryTrimResult? EvaluateNow(string reason)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);
        if (!ShouldAutoTrim(snapshot))
        {
            return null;
        }

        return TrimNow(reason);
    }

    public MemoryTrimResult TrimNow(string reason)
    {
        lock (_trimLock)
        {
            // The before snapshot is taken inside the lock, so it cannot be skewed by a trim
            // running at the same time.
            var before = CaptureSnapshot();
            var invalidatedCaches = 0;

            // The caches are released before the collection so the objects they held can be
            // reclaimed by it. The counter counts these three calls whether or not they had
            // anything to free.
            _cacheService.InvalidateAll();
            invalidatedCaches++;
            _mobileAssetService.TrimMemoryCache();
            invalidatedCaches++;
            _documentIndexService.ClearIndex();
            invalidatedCaches++;
            var additionalCleanups = RunRegisteredTrimActions();

            // A compacting full collection, then a wait for finalizers, then a second collection
            // to reclaim objects that the finalizers released.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: true, compacting: false);

            var after = CaptureSnapshot();
            // OnTimerTick reads this to enforce MinAutoTrimInterval.
            _lastTrimUtc = DateTime.UtcNow;
            _trimCount++;
            _lastStatus = BuildStatus(after);

            LogMessage?.Invoke(this,
                $"[Memory] Trim ({reason}) ws={FormatBytes(before.WorkingSetBytes)}->{FormatBytes(after.WorkingSetBytes)} managed={FormatBytes(before.ManagedBytes)}->{FormatBytes(after.ManagedBytes)} extra={additionalCleanups}");

            return new MemoryTrimResult
            {
                Reason = reason,
                Before = before,
                After = after,
                InvalidatedCaches = invalidatedCaches,
                AdditionalCleanups = additionalCleanups,
                ForcedGc = true,
                TrimCount = _trimCount,
                TrimmedAtUtc = _lastTrimUtc
            };
        }
    }

    /// <summary>
    /// Compares the larger of working set and managed memory, plus the estimate, with the limit.
    /// For example, 300 MiB working set, 200 MiB managed and a 100 MiB estimate against a 384 MiB
    /// limit gives 400 ≥ 384, so the operation waits. A negative estimate counts as zero, and there
    /// is never a wait when no limit could be derived.
    /// </summary>
    public bool ShouldDeferHeavyOperation(long estimatedAdditionalBytes = 0)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);
        if (_lastStatus.SoftLimitBytes <= 0)
        {
            return false;
        }

        var projected = Math.Max(snapshot.WorkingSetBytes, snapshot.ManagedBytes) + Math.Max(0, estimatedAdditionalBytes);
        return projected >= _lastStatus.SoftLimitBytes;
    }

    public bool TryPrepareForHeavyOperation(long estimatedAdditionalBytes, string reason)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);
        if (_lastStatus.SoftLimitBytes <= 0)
        {
            return true;
        }

        // Whether to trim depends only on current usage, not on the estimate. The estimate is used
        // only in the final check, which uses a strict < so that a projection exactly at the limit
        // fails.
        if (_lastStatus.Snapshot.TrimSuggested)
        {
            _ = TrimNow(reason + "-preflight");
            snapshot = CaptureSnapshot();
            _lastStatus = BuildStatus(snapshot);
        }

        var projected = Math.Max(snapshot.WorkingSetBytes, snapshot.ManagedBytes) + Math.Max(0, estimatedAdditionalBytes);
        return projected < _lastStatus.SoftLimitBytes;
    }

    private void OnTimerTick(object? state)
    {
        // Skips this tick if a trim or another tick already holds the lock.
        if (!Monitor.TryEnter(_trimLock))
        {
            return;
        }

        try
        {
            var snapshot = CaptureSnapshot();
            _lastStatus = BuildStatus(snapshot);
            if (!ShouldAutoTrim(snapshot))
            {
                return;
            }

            if (_lastTrimUtc.HasValue && DateTime.UtcNow - _lastTrimUtc.Value < MinAutoTrimInterval)
            {
                return;
            }

            // TrimNow locks _trimLock again; Monitor locks are reentrant, so this thread does not
            // block on itself.
            TrimNow("auto-watchdog");
        }
        finally
        {
            Monitor.Exit(_trimLock);
        }
    }

    /// <summary>
    /// Working set or managed memory reaching the threshold, or private bytes reaching the full
    /// limit, is enough. With a 768 MiB limit and an 80% threshold, the threshold is about 614 MiB.
    /// </summary>
    private bool ShouldAutoTrim(MemoryPressureSnapshot snapshot)
    {
        var limitBytes = GetSoftLimitBytes(snapshot);
        if (limitBytes <= 0)
        {
            return false;
        }

        var thresholdPercent = GetTrimThresholdPercent(limitBytes);
        var thresholdBytes = limitBytes * thresholdPercent / 100;
        return snapshot.WorkingSetBytes >= thresholdBytes
               || snapshot.ManagedBytes >= thresholdBytes
               || snapshot.PrivateBytes >= limitBytes;
    }

    /// <summary>
    /// The with expression copies the snapshot, so the caller's snapshot stays unchanged.
    /// OverBudget compares against the full limit, and TrimSuggested compares against the lower
    /// threshold. SoftLimitMb and ConfiguredSoftLimitMb both hold the raw configured value;
    /// EffectiveSoftLimitMb reflects the derived limit.
    /// </summary>
    private MemoryPressureStatus BuildStatus(MemoryPressureSnapshot snapshot)
    {
        var configuredLimitBytes = GetConfiguredSoftLimitBytes();
        var limitBytes = GetSoftLimitBytes(snapshot);
        var trimThresholdPercent = GetTrimThresholdPercent(limitBytes);
        var trimThresholdBytes = limitBytes > 0 ? limitBytes * trimThresholdPercent / 100 : 0;

        snapshot = snapshot with
        {
            SoftLimitBytes = limitBytes,
            TrimThresholdBytes = trimThresholdBytes,
            WorkingSetPercentOfLimit = ToPercent(snapshot.WorkingSetBytes, limitBytes),
            ManagedPercentOfLimit = ToPercent(snapshot.ManagedBytes, limitBytes),
            OverBudget = limitBytes > 0 && (snapshot.WorkingSetBytes >= limitBytes
                || snapshot.ManagedBytes >= limitBytes
                || snapshot.PrivateBytes >= limitBytes),
            TrimSuggested = limitBytes > 0 && (snapshot.WorkingSetBytes >= trimThresholdBytes
                || snapshot.ManagedBytes >= trimThresholdBytes
                || snapshot.PrivateBytes >= limitBytes)
        };

        return new MemoryPressureStatus
        {
            Snapshot = snapshot,
            SoftLimitMb = _config.MemorySoftLimitMb,
            ConfiguredSoftLimitMb = _config.MemorySoftLimitMb,
            SoftLimitBytes = limitBytes,
            EffectiveSoftLimitMb = limitBytes <= 0 ? 0 : (int)(limitBytes / MiB),
            UsingDerivedSoftLimit = configuredLimitBytes <= 0 && limitBytes > 0,
            TrimThresholdPercent = trimThresholdPercent,
            MonitorIntervalSeconds = Math.Clamp(_config.MemoryMonitorIntervalSeconds, 5, 300),
            LowMemoryMode = _config.LowMemoryMode,
            LastTrimUtc = _lastTrimUtc,
            TrimCount = _trimCount,
            RegisteredTrimActions = GetRegisteredTrimActionCount()
        };
    }

    private static int ToPercent(long value, long total)
    {
        if (total <= 0)
        {
            return 0;
        }

        // A value at 1.5 times the limit gives 150; results are capped at 999.
        return (int)Math.Clamp(Math.Round(value * 100d / total), 0, 999);
    }

    private long GetConfiguredSoftLimitBytes()
    {
        if (_config.MemorySoftLimitMb > 0)
        {
            return _config.MemorySoftLimitMb * MiB;
        }

        return 0;
    }

    /// <summary>
    /// A positive configured limit always wins. Otherwise, with 8 GiB available and no low-memory
    /// mode, 60% gives about 4915 MiB, capped to 4096 MiB, or lower if 85% of the high-load
    /// threshold is smaller. With 1 GiB available, 35% gives about 358 MiB, which lies within
    /// 192–768 MiB.
    /// </summary>
    private long GetSoftLimitBytes(MemoryPressureSnapshot snapshot)
    {
        var configuredLimitBytes = GetConfiguredSoftLimitBytes();
        if (configuredLimitBytes > 0)
        {
            return configuredLimitBytes;
        }

        var totalAvailableBytes = snapshot.GcTotalAvailableMemoryBytes > 0
            ? snapshot.GcTotalAvailableMemoryBytes
            : snapshot.GcHighMemoryLoadThresholdBytes;
        if (totalAvailableBytes <= 0)
        {
            return 0;
        }

        // On Android the limit is fixed at 128 or 256 MiB and does not depend on the available
        // memory.
        if (OperatingSystem.IsAndroid())
        {
            return _config.LowMemoryMode ? 128L * MiB : 256L * MiB;
        }

        var lowMemoryBudget = _config.LowMemoryMode || totalAvailableBytes <= LowMemoryAvailableThresholdBytes;
        var targetPercent = lowMemoryBudget ? 0.35d : totalAvailableBytes <= StandardMaxSoftLimitBytes ? 0.50d : 0.60d;
        var targetBytes = (long)Math.Round(totalAvailableBytes * targetPercent);
        var maxBytes = lowMemoryBudget ? LowMemoryMaxSoftLimitBytes : StandardMaxSoftLimitBytes;

        if (snapshot.GcHighMemoryLoadThresholdBytes > 0)
        {
            maxBytes = Math.Min(maxBytes, snapshot.GcHighMemoryLoadThresholdBytes * 85 / 100);
        }

        if (maxBytes <= 0)
        {
            return 0;
        }

        var minBytes = lowMemoryBudget ? LowMemoryMinSoftLimitBytes : StandardMinSoftLimitBytes;
        // Math.Clamp throws when min exceeds max, so the floor is lowered to the cap when a small
        // high-load threshold pushes the cap below it.
        if (maxBytes < minBytes)
        {
            minBytes = maxBytes;
        }

        return Math.Clamp(targetBytes, minBytes, maxBytes);
    }

    private int GetTrimThresholdPercent(long limitBytes)
    {
        // A configured 95 with a 512 MiB limit becomes 82; a configured 30 becomes 50.
        var threshold = Math.Clamp(_config.MemoryTrimThresholdPercent, 50, 98);
        if (_config.LowMemoryMode || (limitBytes > 0 && limitBytes <= LowMemoryMaxSoftLimitBytes))
        {
            threshold = Math.Min(threshold, 82);
        }

        return threshold;
    }

    /// <summary>
    /// The list is copied under the lock so the actions run without holding it. A failing action is
    /// logged and left out of the count, and later actions still run.
    /// </summary>
    private int RunRegisteredTrimActions()
    {
        List<(string Name, Action Action)> actions;
        lock (_trimActionLock)
        {
            actions = _trimActions.ToList();
        }

        var completed = 0;
        foreach (var (name, action) in actions)
        {
            try
            {
                action();
                completed++;
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke(this, $"[Memory] Trim action '{name}' failed: {ex.Message}");
            }
        }

        return completed;
    }

    private int GetRegisteredTrimActionCount()
    {
        lock (_trimActionLock)
        {
            return _trimActions.Count;
        }
    }

    private static MemoryPressureSnapshot CaptureSnapshot()
    {
        // Off Windows, PrivateBytes reuses the working set. Managed bytes are read without forcing
        // a collection.
        using var process = Process.GetCurrentProcess();
        var gcInfo = GC.GetGCMemoryInfo();

        return new MemoryPressureSnapshot
        {
            CapturedUtc = DateTime.UtcNow,
            WorkingSetBytes = process.WorkingSet64,
            PrivateBytes = OperatingSystem.IsWindows() ? process.PrivateMemorySize64 : process.WorkingSet64,
            ManagedBytes = GC.GetTotalMemory(forceFullCollection: false),
            PagedMemoryBytes = process.PagedMemorySize64,
            GcHighMemoryLoadThresholdBytes = gcInfo.HighMemoryLoadThresholdBytes,
            GcTotalAvailableMemoryBytes = gcInfo.TotalAvailableMemoryBytes
        };
    }

    /// <summary>
    /// 1572864 bytes gives log base 1024 ≈ 2.07, so order 2, and the result is "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }

        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var order = Math.Min((int)Math.Floor(Math.Log(bytes, 1024)), suffixes.Length - 1);
        var adjusted = bytes / Math.Pow(1024, order);
        return $"{adjusted:0.#} {suffixes[order]}";
    }

    public void Dispose()
    {
        // A callback that is already running when the timer is disposed can still finish.
        _timer.Dispose();
    }
}

/// <summary>
/// CaptureSnapshot fills only the first seven raw measurements; the limit, threshold, percentage
/// and flag fields stay zero or false until BuildStatus sets them.
/// </summary>
public sealed record MemoryPressureSnapshot
{
    public DateTime CapturedUtc { get; init; }
    public long WorkingSetBytes { get; init; }
    public long PrivateBytes { get; init; }
    public long ManagedBytes { get; init; }
    public long PagedMemoryBytes { get; init; }
    public long GcHighMemoryLoadThresholdBytes { get; init; }
    public long GcTotalAvailableMemoryBytes { get; init; }
    public long SoftLimitBytes { get; init; }
    public long TrimThresholdBytes { get; init; }
    public int WorkingSetPercentOfLimit { get; init; }
    public int ManagedPercentOfLimit { get; init; }
    public bool OverBudget { get; init; }
    public bool TrimSuggested { get; init; }
}

public sealed class MemoryPressureStatus
{
    public int SoftLimitMb { get; init; }
    public int ConfiguredSoftLimitMb { get; init; }
    public long SoftLimitBytes { get; init; }
    public int EffectiveSoftLimitMb { get; init; }
    public bool UsingDerivedSoftLimit { get; init; }
    public int TrimThresholdPercent { get; init; }
    public int MonitorIntervalSeconds { get; init; }
    public bool LowMemoryMode { get; init; }
    public DateTime? LastTrimUtc { get; init; }
    public long TrimCount { get; init; }
    public int RegisteredTrimActions { get; init; }
    public MemoryPressureSnapshot Snapshot { get; init; } = new();
}

public sealed class MemoryTrimResult
{
    public int InvalidatedCaches { get; init; }
    public int AdditionalCleanups { get; init; }
    public bool ForcedGc { get; init; }
    public long TrimCount { get; init; }
    public DateTime? TrimmedAtUtc { get; init; }
    public string Reason { get; init; } = string.Empty;
    public MemoryPressureSnapshot Before { get; init; } = new();
    public MemoryPressureSnapshot After { get; init; } = new();
}
