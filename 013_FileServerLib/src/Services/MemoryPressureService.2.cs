/*
 * Samples process and GC memory use, works out a soft limit either from configuration or from the
 * memory the GC reports as available, and trims caches and forces full collections when usage
 * nears that limit. A timer drives periodic checks. TrimNow, EvaluateNow and the two
 * heavy-operation preflight methods all go through CaptureSnapshot and BuildStatus, and each of
 * them replaces _lastStatus. Trims are serialized on _trimLock. Callers can add their own cleanup
 * steps with RegisterTrimAction, and these run after the three built-in cache clears.
 */
using System.Diagnostics;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// CaptureSnapshot fills only the raw measurements. The limit-derived fields stay zero or false
/// until BuildStatus copies the snapshot with `with` and fills them in.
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

/// <summary>
/// SoftLimitMb and ConfiguredSoftLimitMb both carry the configured value, which may be zero.
/// EffectiveSoftLimitMb is the limit actually applied, whether configured or derived.
/// </summary>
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
    public string Reason { get; init; } = string.Empty;
    public MemoryPressureSnapshot Before { get; init; } = new();
    public MemoryPressureSnapshot After { get; init; } = new();
    public int InvalidatedCaches { get; init; }
    public int AdditionalCleanups { get; init; }
    public bool ForcedGc { get; init; }
    public long TrimCount { get; init; }
    public DateTime? TrimmedAtUtc { get; init; }
}

public sealed class MemoryPressureService : IDisposable
{
    private const long MiB = 1024L * 1024L;
    /// <summary>
    /// When the GC reports this much available memory or less, the soft-limit derivation switches
    /// to the low-memory percentage and bounds.
    /// </summary>
    private const long LowMemoryAvailableThresholdBytes = 1536L * MiB;
    private const long LowMemoryMinSoftLimitBytes = 192L * MiB;
    private const long LowMemoryMaxSoftLimitBytes = 768L * MiB;
    private const long StandardMinSoftLimitBytes = 384L * MiB;
    private const long StandardMaxSoftLimitBytes = 4096L * MiB;

    private readonly FileServerConfig _config;
    private readonly CacheService _cacheService;
    private readonly DocumentIndexService _documentIndexService;
    private readonly MobileAssetService _mobileAssetService;
    private readonly Timer _timer;
    private readonly object _trimLock = new();
    private readonly object _trimActionLock = new();
    /// <summary>
    /// Guarded by _trimActionLock. RunRegisteredTrimActions runs a copy, so the actions themselves
    /// run without that lock held.
    /// </summary>
    private readonly List<(string Name, Action Action)> _trimActions = new();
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
        // Created disabled, so no tick can fire before every field is assigned. ApplyConfigChanges
        // then sets the real schedule.
        _timer = new Timer(OnTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        ApplyConfigChanges();
    }

    public void ApplyConfigChanges()
    {
        // The interval is clamped to 5–300 seconds, so a configured 2 becomes 5 and 0 also becomes
        // 5.
        var intervalSeconds = Math.Clamp(_config.MemoryMonitorIntervalSeconds, 5, 300);
        var interval = TimeSpan.FromSeconds(intervalSeconds);
        // Change replaces both the due time and the period, so calling ApplyConfigChanges again
        // restarts the schedule with the new interval.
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
    /// Names are trimmed and duplicates are accepted. There is no way to unregister, and every
    /// registered action runs on each trim.
    /// </summary>
    public void RegisterTrimAction(string name, Action action)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Trim action name is required", nameof(name));

        ArgumentNullException.ThrowIfNull(action);

        lock (_trimActionLock)
            _trimActions.Add((name.Trim(), action));
    }

    /// <summary>
    /// Returns null when usage is below the trim threshold. Unlike the timer, this path is not held
    /// back by MinAutoTrimInterval.
    /// </summary>
    public MemoryTrimResult? EvaluateNow(string reason)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);

        if (!ShouldAutoTrim(snapshot))
            return null;

        return TrimNow(reason);
    }

    public MemoryTrimResult TrimNow(string reason)
    {
        // OnTimerTick takes this lock with TryEnter and then calls TrimNow while still holding it.
        // Monitor is reentrant, so that nested lock succeeds, and any caller arriving meanwhile
        // waits.
        lock (_trimLock)
        {
            var before = CaptureSnapshot();
            var invalidatedCaches = 0;

            _cacheService.InvalidateAll();
            // The counter counts calls rather than entries removed, so InvalidatedCaches is always
            // 3.
            invalidatedCaches++;

            _mobileAssetService.TrimMemoryCache();
            invalidatedCaches++;

            _documentIndexService.ClearIndex();
            invalidatedCaches++;

            // Registered actions run before the collections below, so anything they release is
            // reclaimed in the same trim.
            var additionalCleanups = RunRegisteredTrimActions();

            // MaxGeneration (full) collection - an Optimized (gen-0/1 only) pass
            // barely shrinks managed memory once the heap has promoted to gen-2.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            // Objects freed only by their finalizers survive the first collection. Waiting for
            // finalizers and then collecting again reclaims them.
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: true, compacting: false);

            var after = CaptureSnapshot();
            // Stamped after the collections finish. OnTimerTick measures its backoff from this
            // value.
            _lastTrimUtc = DateTime.UtcNow;
            _trimCount++;
            _lastStatus = BuildStatus(after);

            LogMessage?.Invoke(this,
                $"[Memory] Trim ({reason}) ws={FormatBytes(before.WorkingSetBytes)}->{FormatBytes(after.WorkingSetBytes)} " +
                $"managed={FormatBytes(before.ManagedBytes)}->{FormatBytes(after.ManagedBytes)} extra={additionalCleanups}");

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
    /// The projection is the larger of working set and managed bytes, plus the estimate, with a
    /// negative estimate counted as zero. With a 1024 MiB limit, a 700 MiB working set and a 300
    /// MiB estimate, the projection is 1000 MiB, so the method returns false. It also returns false
    /// whenever no limit could be derived.
    /// </summary>
    public bool ShouldDeferHeavyOperation(long estimatedAdditionalBytes = 0)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);

        if (_lastStatus.SoftLimitBytes <= 0)
            return false;

        var projectedBytes = Math.Max(snapshot.WorkingSetBytes, snapshot.ManagedBytes) +
                             Math.Max(0L, estimatedAdditionalBytes);
        return projectedBytes >= _lastStatus.SoftLimitBytes;
    }

    /// <summary>
    /// Returns true when no limit exists. If a trim is suggested, it trims first without the
    /// auto-trim backoff and measures again. It succeeds only when the projection is strictly below
    /// the limit, so it never agrees with ShouldDeferHeavyOperation at the same numbers.
    /// </summary>
    public bool TryPrepareForHeavyOperation(long estimatedAdditionalBytes, string reason)
    {
        var snapshot = CaptureSnapshot();
        _lastStatus = BuildStatus(snapshot);

        if (_lastStatus.SoftLimitBytes <= 0)
            return true;

        if (_lastStatus.Snapshot.TrimSuggested)
        {
            TrimNow(reason + "-preflight");
            snapshot = CaptureSnapshot();
            _lastStatus = BuildStatus(snapshot);
        }

        var projectedBytes = Math.Max(snapshot.WorkingSetBytes, snapshot.ManagedBytes) +
                             Math.Max(0L, estimatedAdditionalBytes);
        return projectedBytes < _lastStatus.SoftLimitBytes;
    }

    private void OnTimerTick(object? _)
    {
        // If a trim is already running, this tick is skipped rather than queued behind it.
        if (!Monitor.TryEnter(_trimLock))
            return;

        try
        {
            var snapshot = CaptureSnapshot();
            _lastStatus = BuildStatus(snapshot);

            if (!ShouldAutoTrim(snapshot))
                return;

            // With usage stuck above the threshold, this limits automatic trims to at most one per
            // 20 seconds.
            if (_lastTrimUtc.HasValue && DateTime.UtcNow - _lastTrimUtc.Value < MinAutoTrimInterval)
                return;

            TrimNow("auto-watchdog");
        }
        finally
        {
            Monitor.Exit(_trimLock);
        }
    }

    /// <summary>
    /// Uses the same rule as TrimSuggested in BuildStatus. With a 1024 MiB limit at 80 percent, the
    /// threshold is 1073741824 * 80 / 100 = 858993459 bytes. Private bytes are compared against the
    /// full limit, not against the threshold.
    /// </summary>
    private bool ShouldAutoTrim(MemoryPressureSnapshot snapshot)
    {
        var limitBytes = GetSoftLimitBytes(snapshot);
        if (limitBytes <= 0)
            return false;

        var thresholdPercent = GetTrimThresholdPercent(limitBytes);
        var thresholdBytes = limitBytes * thresholdPercent / 100L;
        return snapshot.WorkingSetBytes >= thresholdBytes ||
               snapshot.ManagedBytes >= thresholdBytes ||
               snapshot.PrivateBytes >= limitBytes;
    }

    private MemoryPressureStatus BuildStatus(MemoryPressureSnapshot snapshot)
    {
        var configuredLimitBytes = GetConfiguredSoftLimitBytes();
        var softLimitBytes = GetSoftLimitBytes(snapshot);
        var trimThresholdPercent = GetTrimThresholdPercent(softLimitBytes);
        var trimThresholdBytes = softLimitBytes > 0
            ? softLimitBytes * trimThresholdPercent / 100L
            : 0;
        // The limit counts as derived only when no positive limit is configured and derivation
        // still produced one.
        var usingDerivedLimit = configuredLimitBytes <= 0 && softLimitBytes > 0;

        var enrichedSnapshot = snapshot with
        {
            SoftLimitBytes = softLimitBytes,
            TrimThresholdBytes = trimThresholdBytes,
            WorkingSetPercentOfLimit = ToPercent(snapshot.WorkingSetBytes, softLimitBytes),
            ManagedPercentOfLimit = ToPercent(snapshot.ManagedBytes, softLimitBytes),
            OverBudget = softLimitBytes > 0 &&
                         (snapshot.WorkingSetBytes >= softLimitBytes ||
                          snapshot.ManagedBytes >= softLimitBytes ||
                          snapshot.PrivateBytes >= softLimitBytes),
            TrimSuggested = softLimitBytes > 0 &&
                            (snapshot.WorkingSetBytes >= trimThresholdBytes ||
                             snapshot.ManagedBytes >= trimThresholdBytes ||
                             snapshot.PrivateBytes >= softLimitBytes)
        };

        return new MemoryPressureStatus
        {
            Snapshot = enrichedSnapshot,
            SoftLimitMb = _config.MemorySoftLimitMb,
            ConfiguredSoftLimitMb = _config.MemorySoftLimitMb,
            SoftLimitBytes = softLimitBytes,
            EffectiveSoftLimitMb = softLimitBytes <= 0 ? 0 : (int)(softLimitBytes / MiB),
            UsingDerivedSoftLimit = usingDerivedLimit,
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
            return 0;

        // Clamped to 0–999 percent. For example, 1.5 GiB used against a 1 GiB limit gives 150.
        return (int)Math.Clamp(Math.Round(value * 100d / total), 0, 999);
    }

    private long GetConfiguredSoftLimitBytes()
    {
        return _config.MemorySoftLimitMb > 0
            ? (long)_config.MemorySoftLimitMb * MiB
            : 0;
    }

    private long GetSoftLimitBytes(MemoryPressureSnapshot snapshot)
    {
        var configuredLimitBytes = GetConfiguredSoftLimitBytes();
        if (configuredLimitBytes > 0)
            return configuredLimitBytes;

        // Prefers the GC's total available memory and falls back to its high-load threshold. A
        // zero here yields no limit, which disables auto-trim and makes the preflight methods
        // always allow work.
        var totalAvailableBytes = snapshot.GcTotalAvailableMemoryBytes > 0
            ? snapshot.GcTotalAvailableMemoryBytes
            : snapshot.GcHighMemoryLoadThresholdBytes;

        if (totalAvailableBytes <= 0)
            return 0;

        // On Android the limit is a fixed 128 or 256 MiB, and the derivation below is skipped.
        if (OperatingSystem.IsAndroid())
            return _config.LowMemoryMode ? 128L * MiB : 256L * MiB;

        // Example: with 8 GiB available and standard mode, 60 percent gives 4915 MiB, which is
        // capped at the 4096 MiB maximum. With 1 GiB available, low-memory mode applies, and 35
        // percent gives about 358 MiB, inside the 192–768 MiB bounds.
        var lowMemoryMode = _config.LowMemoryMode || totalAvailableBytes <= LowMemoryAvailableThresholdBytes;
        var minLimit = lowMemoryMode ? LowMemoryMinSoftLimitBytes : StandardMinSoftLimitBytes;
        var allocationPercent = lowMemoryMode
            ? 0.35
            : totalAvailableBytes <= StandardMaxSoftLimitBytes ? 0.5 : 0.6;

        var derivedLimit = (long)Math.Round(totalAvailableBytes * allocationPercent);
        var maxLimit = lowMemoryMode ? LowMemoryMaxSoftLimitBytes : StandardMaxSoftLimitBytes;

        if (snapshot.GcHighMemoryLoadThresholdBytes > 0)
            maxLimit = Math.Min(maxLimit, snapshot.GcHighMemoryLoadThresholdBytes * 85L / 100L);

        if (maxLimit <= 0)
            return 0;

        // Lowering the minimum keeps Math.Clamp from throwing when the 85 percent high-load cap
        // falls below the minimum.
        if (minLimit > maxLimit)
            minLimit = maxLimit;

        return Math.Clamp(derivedLimit, minLimit, maxLimit);
    }

    private int GetTrimThresholdPercent(long limitBytes)
    {
        // The threshold is clamped to 50–98 percent. In low-memory mode, or with a limit of 768
        // MiB or less, it is further capped at 82, so a configured 90 with a 512 MiB limit becomes
        // 82.
        var thresholdPercent = Math.Clamp(_config.MemoryTrimThresholdPercent, 50, 98);
        if (_config.LowMemoryMode || (limitBytes > 0 && limitBytes <= LowMemoryMaxSoftLimitBytes))
            thresholdPercent = Math.Min(thresholdPercent, 82);

        return thresholdPercent;
    }

    /// <summary>
    /// Returns how many actions finished without throwing. A failure is logged and the remaining
    /// actions still run.
    /// </summary>
    private int RunRegisteredTrimActions()
    {
        List<(string Name, Action Action)> actions;
        lock (_trimActionLock)
            actions = _trimActions.ToList();

        var completed = 0;
        foreach (var item in actions)
        {
            try
            {
                item.Action();
                completed++;
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke(this, $"[Memory] Trim action '{item.Name}' failed: {ex.Message}");
            }
        }

        return completed;
    }

    private int GetRegisteredTrimActionCount()
    {
        lock (_trimActionLock)
            return _trimActions.Count;
    }

    /// <summary>
    /// GetTotalMemory(false) reads the managed heap size without forcing a collection first.
    /// </summary>
    private static MemoryPressureSnapshot CaptureSnapshot()
    {
        using var process = Process.GetCurrentProcess();
        var gcInfo = GC.GetGCMemoryInfo();

        // PrivateMemorySize64 is only used on Windows; elsewhere fall back to the
        // working set.
        var privateBytes = OperatingSystem.IsWindows()
            ? process.PrivateMemorySize64
            : process.WorkingSet64;

        return new MemoryPressureSnapshot
        {
            CapturedUtc = DateTime.UtcNow,
            WorkingSetBytes = process.WorkingSet64,
            PrivateBytes = privateBytes,
            ManagedBytes = GC.GetTotalMemory(false),
            PagedMemoryBytes = process.PagedMemorySize64,
            GcHighMemoryLoadThresholdBytes = gcInfo.HighMemoryLoadThresholdBytes,
            GcTotalAvailableMemoryBytes = gcInfo.TotalAvailableMemoryBytes
        };
    }

    /// <summary>
    /// The unit comes from the base-1024 logarithm, capped at TB. For 1536 bytes, the log is about
    /// 1.06, giving order 1 and the output "1.5 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
            return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        var order = (int)Math.Min(Math.Floor(Math.Log(bytes, 1024)), sizes.Length - 1);
        var scaled = bytes / Math.Pow(1024, order);
        return $"{scaled:0.#} {sizes[order]}";
    }

    public void Dispose()
    {
        _timer.Dispose();
    }

    /// <summary>Minimum gap between two automatic trims. The watchdog ticks
    /// every few seconds; without this backoff a sustained almost-full heap could
    /// force a full blocking collection on every tick. Manual calls
    /// via <see cref="TrimNow"/> are not gated by this.</summary>
    private static readonly TimeSpan MinAutoTrimInterval = TimeSpan.FromSeconds(20);
}
