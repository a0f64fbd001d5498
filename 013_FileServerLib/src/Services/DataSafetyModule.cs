/*
 * Loads persisted safety settings into the shared server configuration, then builds the ransomware
 * guard, the backup verifier, the integrity scrub and the watcher reconciler on that
 * configuration. It gives them a common pause test based on memory pressure, and the scrub also
 * pauses during an active backup. Their log messages are funnelled into one LogMessage event. Wire
 * hooks the guard to file changes and server events and sends watcher overflows to the reconciler.
 * Start runs the guard and a one-minute timer that starts a due scrub or one due backup
 * verification when the server is quiet. The HTTP server calls GateAsync or IsWriteRefused on
 * requests, which reset the idle clock and refuse writes while the guard holds a lock.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Wires the data-safety services — ransomware guard, backup verification, the integrity scrub, the
/// immediate watcher reconciler and the file watcher — into the server, owns their settings, persists
/// them and drives the time-based checks.
/// </summary>
public sealed class DataSafetyModule : IDisposable
{
    /// <summary>
    /// Shared with the services and the rest of the server; LoadConfig and
    /// UpdateBackupVerifySettings write into it directly.
    /// </summary>
    private readonly FileServerConfig _config;
    private readonly BackupService _backup;
    private readonly MemoryPressureService _memory;
    private readonly FileWatcherService _watcher;
    private readonly string _configFile;
    /// <summary>
    /// Taken only by SaveConfig, so concurrent saves cannot interleave; loads and updates do not
    /// take it.
    /// </summary>
    private readonly object _configLock = new();

    public RansomwareGuard Ransomware { get; }
    public BackupVerifyService BackupVerify { get; }
    public ScrubService Scrub { get; }
    public WatcherReconciler Reconciler { get; }
    public FileWatcherService Watcher => _watcher;

    public event Action<string>? LogMessage;

    public DataSafetyModule(
        FileServerConfig config,
        StorageRouter router,
        FileWatcherService watcher,
        ContentHashIndex hashes,
        DocumentIndexService documents,
        QuotaService quota,
        BackupService backup,
        VersionService versions,
        ServerEventHub events,
        MemoryPressureService memory)
    {
        _config = config;
        _backup = backup;
        _memory = memory;
        _watcher = watcher;
        // The first-seen marker file is kept in this same directory.
        _configFile = Path.Combine(config.RootDirectory, ".fsdata", "safety-config.json");

        // Runs before the services are constructed, so they are handed a configuration that
        // already holds the saved values.
        LoadConfig();

        Ransomware = new RansomwareGuard(config, config.RootDirectory, router, events);
        BackupVerify = new BackupVerifyService(config, backup, config.RootDirectory, events);
        Scrub = new ScrubService(config, hashes, router, config.RootDirectory, versions, BackupVerify);
        Reconciler = new WatcherReconciler(router, documents, hashes, quota);

        // Heavy background work defers while the server is short of memory; scrubbing also waits
        // while a backup is running.
        var heavyWorkShouldWait = new Func<bool>(() => memory?.ShouldDeferHeavyOperation(HeavyOperationBytes) ?? false);
        // The test asks whether a 64 MiB operation should be deferred; with no memory service it
        // always answers false.
        Ransomware.ShouldDeferSampling = heavyWorkShouldWait;
        BackupVerify.ShouldPause = heavyWorkShouldWait;
        // Unlike the other services, the scrub also waits while a backup job is active.
        Scrub.Governor.ShouldPause = () => heavyWorkShouldWait() || SafeBackupActive();
        Reconciler.Governor.ShouldPause = heavyWorkShouldWait;

        // Every service logs through Log, so an exception thrown by a LogMessage subscriber never
        // reaches the service that logged.
        Ransomware.LogMessage += m => Log(m);
        BackupVerify.LogMessage += m => Log(m);
        Scrub.LogMessage += m => Log(m);
        Reconciler.LogMessage += m => Log(m);
        _watcher.Log = m => Log(m);
    }

    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    private const long HeavyOperationBytes = 64L * 1024 * 1024;

    private void Log(string message)
    {
        try { LogMessage?.Invoke(message); } catch { }
    }

    private bool SafeBackupActive()
    {
        // A failing backup query counts as no active job, so it neither pauses the scrub nor stops
        // the scheduler.
        try { return _backup.HasActiveJob(null); }
        catch { return false; }
    }

    /// <summary>Connect the guard and the reconciler to the file watcher and the server event bus.</summary>
    public void Wire(ServerEventHub events)
    {
        // Repeat calls return here, so handlers are attached once and events are not handled
        // twice.
        if (_wired) return;
        _wired = true;
        _watcher.FileChanged += Ransomware.OnFileChanged;
        events.Published += Ransomware.OnServerEvent;
        // Lost notifications mean the index, the hashes and the quota counters may be stale, so a
        // full reconciliation is requested.
        _watcher.Overflowed += () =>
        {
            Log("[FileWatcher] Change notifications were lost: the search index, the content hashes and the quota counters are being reconciled.");
            Reconciler.Trigger("the file watcher lost events");
        };
    }
    private bool _wired;

    public void Start()
    {
        // Start does nothing after Dispose or while a timer already exists.
        if (_disposed || _schedule != null) return;
        Ransomware.Start();
        // The 2-minute delay lets the server finish coming up before scheduled work begins.
        _schedule = new Timer(_ => ScheduleTick(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(1));
    }

    public void Stop()
    {
        // The field is cleared before the timer is disposed, so Start can create a new one later;
        // a tick already running finishes on its own.
        var schedule = _schedule;
        _schedule = null;
        try { schedule?.Dispose(); } catch { }
        try { Ransomware.Stop(); } catch { }
        try { BackupVerify.Cancel(); } catch { }
        try { Scrub.Cancel(); } catch { }
    }

    /// <summary>
    /// LoadConfig replaces this with the persisted first-seen time, or with the current time if
    /// that file cannot be read.
    /// </summary>
    private DateTime _firstSeenUtc = DateTime.UtcNow;          // anchor for the first scrub schedule
    /// <summary>
    /// TickCount64 is monotonic, so idle time is not disturbed by wall-clock changes; it is read
    /// and written through Interlocked.
    /// </summary>
    private long _lastRequestTick = Environment.TickCount64;
    private Timer? _schedule;
    /// <summary>
    /// Set to 1 while a tick runs; an overlapping timer callback sees 1 and returns at once.
    /// </summary>
    private int _scheduleBusy;
    private bool _disposed;

    // ---- gate (called by the HTTP server) --------------------------------------------------------

    /// <summary>Time since the last request the server handled — used to scrub only while the server is quiet.</summary>
    public TimeSpan IdleFor => TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastRequestTick)));

    /// <summary>
    /// Before any route handler runs: while the guard has locked an account or the whole server
    /// (non-admin), refuse every request that would change data or metadata, before any body is read.
    /// Returns true when the request was handled here.
    /// </summary>
    public async Task<bool> GateAsync(HttpListenerContext context, RouteDefinition route, User user)
    {
        // Every request resets the idle clock, reads included, before the write check.
        Interlocked.Exchange(ref _lastRequestTick, Environment.TickCount64);
        if (!IsWriteRoute(route, context.Request.HttpMethod)) return false;
        if (!Ransomware.IsWriteLocked(user)) return false;

        Ransomware.NoteBlockedWrite(user, context.Request.HttpMethod, route.Path);
        // 423 (Locked) is sent before any request body is read.
        context.Response.StatusCode = 423;
        await HttpHelpers.SendJsonAsync(context.Response, new
        {
            success = false,
            error = "Writes are temporarily blocked because of suspicious activity. Contact an administrator.",
            code = "write_locked"
        });
        return true;
    }

    /// <summary>Record that the server handled a request — keeps the scrub at bay while people are working.</summary>
    public void NoteActivity() => Interlocked.Exchange(ref _lastRequestTick, Environment.TickCount64);

    /// <summary>
    /// Whether a write the caller made is refused by a ransomware lock. For mutating endpoints the HTTP
    /// server does not see as "write routes" (share extension, interactive document saving).
    /// </summary>
    public bool IsWriteRefused(User user, string method, string path)
    {
        // Counts as activity even when the write is allowed.
        NoteActivity();
        if (!Ransomware.IsWriteLocked(user)) return false;
        Ransomware.NoteBlockedWrite(user, method, path);
        return true;
    }

    /// <summary>
    /// A route counts as a write if its required permission includes any of these five flags.
    /// </summary>
    private const FilePermission WritePermissions = FilePermission.Upload | FilePermission.CreateFolder |
                                                    FilePermission.Rename | FilePermission.Delete |
                                                    FilePermission.Share;

    /// <summary>
    /// Example: a POST route requiring Upload is a write route, while a route requiring Admin or no
    /// permission is not, so admin actions stay open during a lockdown.
    /// </summary>
    private static bool IsWriteRoute(RouteDefinition route, string requestMethod)
    {
        // The route's own method excludes read routes; the request method then excludes CORS
        // preflight on any route.
        if (route.Method is "GET" or "HEAD" or "OPTIONS") return false;
        if (string.Equals(requestMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase)) return false;
        var required = route.RequiredPermission;
        if (required == null || required == FilePermission.Admin) return false;
        return (required.Value & WritePermissions) != 0;
    }

    // ---- settings --------------------------------------------------------------------------------

    private static readonly TimeSpan ErrorRetry = TimeSpan.FromHours(6);

    /// <summary>
    /// Recorded the first time the server ever started with this state directory — the scrub schedule
    /// is counted from here rather than from the process start, so restarting the server does not keep
    /// pushing the first scrub further away.
    /// </summary>
    private DateTime ReadOrCreateFirstSeen()
    {
        var file = Path.Combine(Path.GetDirectoryName(_configFile)!, "safety-first-seen.txt");
        try
        {
            // Written in the "O" format and parsed with RoundtripKind, so the UTC kind survives
            // the round trip.
            if (File.Exists(file) && DateTime.TryParse(File.ReadAllText(file).Trim(),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var seen))
                return seen.ToUniversalTime();

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var now = DateTime.UtcNow;
            File.WriteAllText(file, now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }
        catch
        {
            // On any failure the schedule is counted from now for this run only.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Nullable fields let a missing or null key leave the configured value untouched.
    /// </summary>
    private sealed class ConfigFile
    {
        /// <summary>
        /// Always written as 1 and never checked when loading.
        /// </summary>
        public int Version { get; set; } = 1;
        public bool? RansomwareGuardEnabled { get; set; }
        public RansomwareAction? RansomwareAction { get; set; }
        public int? RansomwareWindowSeconds { get; set; }
        public int? RansomwareMassChangeThreshold { get; set; }
        public int? RansomwareMassDeleteThreshold { get; set; }
        public double? RansomwareEntropyThreshold { get; set; }
        public int? RansomwareLockMinutes { get; set; }
        public List<string>? RansomwareIgnoredPaths { get; set; }
        public int? BackupVerifyIntervalDays { get; set; }
        public int? BackupVerifySampleCount { get; set; }
        public int? BackupVerifyMaxMiB { get; set; }
        public int? ScrubIntervalDays { get; set; }
        public long? ScrubMaxBytesPerSecond { get; set; }
        public int? ScrubIdleMinutes { get; set; }
        public bool? ScrubBuildBaseline { get; set; }
    }

    private void LoadConfig()
    {
        _firstSeenUtc = ReadOrCreateFirstSeen();
        try
        {
            var saved = AtomicFile.ReadJson<ConfigFile>(_configFile, Json);
            // A null result leaves every configured value in place.
            if (saved == null) return;

            if (saved.RansomwareGuardEnabled is { } enabled) _config.RansomwareGuardEnabled = enabled;
            // IsDefined rejects numeric values that match no named action.
            if (saved.RansomwareAction is { } action && Enum.IsDefined(action)) _config.RansomwareAction = action;
            // Values outside a range are skipped without a message; for example a saved window of
            // 5 seconds keeps the configured window.
            if (saved.RansomwareWindowSeconds is { } window && window is >= 10 and <= 3600) _config.RansomwareWindowSeconds = window;
            if (saved.RansomwareMassChangeThreshold is { } change && change is >= 10 and <= 1_000_000) _config.RansomwareMassChangeThreshold = change;
            if (saved.RansomwareMassDeleteThreshold is { } delete && delete is >= 10 and <= 1_000_000) _config.RansomwareMassDeleteThreshold = delete;
            if (saved.RansomwareEntropyThreshold is { } entropy && entropy is >= 6.0 and <= 8.0) _config.RansomwareEntropyThreshold = entropy;
            // 7 × 24 × 60 = 10,080 minutes, one week.
            if (saved.RansomwareLockMinutes is { } lockMinutes && lockMinutes is >= 1 and <= 7 * 24 * 60) _config.RansomwareLockMinutes = lockMinutes;
            // Only the first 100 saved paths are kept.
            if (saved.RansomwareIgnoredPaths != null) _config.RansomwareIgnoredPaths = saved.RansomwareIgnoredPaths.Take(100).ToList();
            // 0 switches scheduled verification off, and 3650 days is the upper bound.
            if (saved.BackupVerifyIntervalDays is { } verifyDays && verifyDays is >= 0 and <= 3650) _config.BackupVerifyIntervalDays = verifyDays;
            if (saved.BackupVerifySampleCount is { } sample && sample is >= 1 and <= 2000) _config.BackupVerifySampleCount = sample;
            if (saved.BackupVerifyMaxMiB is { } maxMiB && maxMiB >= 1) _config.BackupVerifyMaxMiB = maxMiB;
            if (saved.ScrubIntervalDays is { } scrubDays && scrubDays is >= 0 and <= 3650) _config.ScrubIntervalDays = scrubDays;
            if (saved.ScrubMaxBytesPerSecond is { } rate && rate >= 0) _config.ScrubMaxBytesPerSecond = rate;
            if (saved.ScrubIdleMinutes is { } idle && idle is >= 0 and <= 1440) _config.ScrubIdleMinutes = idle;
            if (saved.ScrubBuildBaseline is { } baseline) _config.ScrubBuildBaseline = baseline;
        }
        catch (Exception ex)
        {
            Log("[Safety] The saved settings could not be read (" + ex.Message + "); the configured values are used.");
        }
    }

    /// <summary>Persist the current settings (ransomware, backup-verification and scrub) to the state directory.</summary>
    public void SaveConfig()
    {
        lock (_configLock)
        {
            try
            {
                // Serialised with the camel-case options below; the ignored-path list is copied
                // with ToList.
                AtomicFile.WriteJson(_configFile, new ConfigFile
                {
                    RansomwareGuardEnabled = _config.RansomwareGuardEnabled,
                    RansomwareAction = _config.RansomwareAction,
                    RansomwareWindowSeconds = _config.RansomwareWindowSeconds,
                    RansomwareMassChangeThreshold = _config.RansomwareMassChangeThreshold,
                    RansomwareMassDeleteThreshold = _config.RansomwareMassDeleteThreshold,
                    RansomwareEntropyThreshold = _config.RansomwareEntropyThreshold,
                    RansomwareLockMinutes = _config.RansomwareLockMinutes,
                    RansomwareIgnoredPaths = _config.RansomwareIgnoredPaths.ToList(),
                    BackupVerifyIntervalDays = _config.BackupVerifyIntervalDays,
                    BackupVerifySampleCount = _config.BackupVerifySampleCount,
                    BackupVerifyMaxMiB = _config.BackupVerifyMaxMiB,
                    ScrubIntervalDays = _config.ScrubIntervalDays,
                    ScrubMaxBytesPerSecond = _config.ScrubMaxBytesPerSecond,
                    ScrubIdleMinutes = _config.ScrubIdleMinutes,
                    ScrubBuildBaseline = _config.ScrubBuildBaseline
                }, Json);
            }
            catch (Exception ex)
            {
                Log("[Safety] The settings could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns a new object read from the configuration at call time.
    /// </summary>
    public BackupVerifySettings GetBackupVerifySettings() => new()
    {
        IntervalDays = _config.BackupVerifyIntervalDays,
        SampleCount = _config.BackupVerifySampleCount,
        MaxMiB = _config.BackupVerifyMaxMiB
    };

    /// <summary>
    /// All fields are checked before any is assigned, so one bad value leaves every setting
    /// unchanged; null fields are left as they are.
    /// </summary>
    public BackupVerifySettings UpdateBackupVerifySettings(BackupVerifySettingsUpdate update)
    {
        if (update.IntervalDays is { } days && (days < 0 || days > 3650)) throw new ArgumentException("intervalDays must be between 0 (off) and 3650.");
        if (update.SampleCount is { } sample && (sample < 1 || sample > 2000)) throw new ArgumentException("sampleCount must be between 1 and 2000.");
        if (update.MaxMiB is { } maxMiB && (maxMiB < 1 || maxMiB > 1_048_576)) throw new ArgumentException("maxMiB must be at least 1.");

        if (update.IntervalDays is { } d) _config.BackupVerifyIntervalDays = d;
        if (update.SampleCount is { } s) _config.BackupVerifySampleCount = s;
        if (update.MaxMiB is { } m) _config.BackupVerifyMaxMiB = m;
        return GetBackupVerifySettings();
    }

    // ---- scheduling ------------------------------------------------------------------------------

    /// <summary>The day the next scrub is due, or null when scheduled scrubbing is off.</summary>
    public DateTime? ScrubNextDueUtc()
    {
        var days = _config.ScrubIntervalDays;
        if (days <= 0) return null;
        // Example: a 30-day interval and a scrub completed 10 days ago make it due in 20 days;
        // before any scrub completes, the first-seen time is the anchor.
        var anchor = Scrub.LastCompletedUtc ?? _firstSeenUtc;
        return anchor.AddDays(days);
    }

    /// <summary>The day a provider is next due, or null when scheduled verification is off.</summary>
    private DateTime? BackupVerifyNextDueUtc(string providerId)
    {
        var days = _config.BackupVerifyIntervalDays;
        if (days <= 0) return null;
        var latest = BackupVerify.Latest(providerId);
        // A provider never verified, or whose last run was cancelled, is due at once.
        if (latest == null) return DateTime.UtcNow;
        if (latest.Status == "Cancelled") return DateTime.UtcNow;
        var due = latest.FinishedUtc.AddDays(days);
        // Example: with a 30-day interval, a run that ended in Error at time T is due at T + 6
        // hours, the earlier of the two.
        if (latest.Status == "Error")
        {
            // A run that could not even start is retried on a short leash, not a month later.
            var retry = latest.FinishedUtc + ErrorRetry;
            if (retry < due) due = retry;
        }
        return due;
    }

    /// <summary>Whether the server has been quiet long enough for a scheduled heavy operation to start.</summary>
    private bool IsQuietEnough()
    {
        var idle = _config.ScrubIdleMinutes;
        // 0 means always quiet; with 15 minutes, a request 10 minutes ago keeps heavy work
        // waiting.
        return idle <= 0 || IdleFor >= TimeSpan.FromMinutes(idle);
    }

    private bool ShortOfMemory()
    {
        // Unlike the services' pause test, this check treats an exception as not short of memory.
        try { return _memory?.ShouldDeferHeavyOperation(HeavyOperationBytes) ?? false; }
        catch { return false; }
    }

    private void ScheduleTick()
    {
        // Also returns after Dispose; the exchange both tests the flag and claims it.
        if (_disposed || Interlocked.Exchange(ref _scheduleBusy, 1) == 1) return;
        try
        {
            // A scrub starts only when it is due and none is running, no backup is active, the
            // server is quiet and memory allows.
            if (ScrubNextDueUtc() is { } scrubDue && DateTime.UtcNow >= scrubDue && !Scrub.IsRunning &&
                !SafeBackupActive() && IsQuietEnough() && !ShortOfMemory())
            {
                Log("[Scrub] Starting the scheduled integrity scrub.");
                Scrub.Start("scheduled");
            }

            // Verification also requires both backup keys to be set.
            if (_config.BackupVerifyIntervalDays > 0 && !BackupVerify.IsRunning && !SafeBackupActive() &&
                !string.IsNullOrWhiteSpace(_config.BackupDataEncryptionKey) &&
                !string.IsNullOrWhiteSpace(_config.BackupMasterKey) && IsQuietEnough() && !ShortOfMemory())
            {
                // Providers are checked in listing order, and the loop breaks after the first
                // start, so at most one verification begins per tick.
                foreach (var (id, name, _) in _backup.ListEnabledProviderSummaries())
                {
                    if (BackupVerifyNextDueUtc(id) is not { } due || DateTime.UtcNow < due) continue;
                    // A due provider with no completed backup is skipped and looked at again on
                    // the next tick.
                    if (!HasCompletedBackup(id)) continue;
                    Log("[BackupVerify] Starting the scheduled verification of '" + name + "'.");
                    BackupVerify.Start(new BackupVerifyRequest
                    {
                        ProviderId = id
                    }, "scheduled");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log("[Safety] The scheduler failed: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so a failed tick does not block later ones.
            Volatile.Write(ref _scheduleBusy, 0);
        }
    }

    /// <summary>Whether there is anything for a verification to check — a run over an empty provider is pointless.</summary>
    private bool HasCompletedBackup(string providerId)
    {
        try
        {
            // Looks only at the jobs returned for 200 and matches the provider id
            // case-insensitively; any error counts as no completed backup.
            return _backup.GetRecentJobs(200).Any(j => j.Type == BackupJobType.Backup &&
                j.Status == BackupJobStatus.Completed && j.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    // ---- summary ---------------------------------------------------------------------------------

    public SafetySummary GetSummary()
    {
        var ransomware = Ransomware.GetStatus();
        var scrub = Scrub.GetStatus(null);
        var watchers = _watcher.GetStatus();
        var providers = new List<SafetyProviderSummary>();
        // The summary keeps working even while a provider's catalog is broken.
        try
        {
            // A failure while listing providers is logged, and the summary is returned with the
            // providers gathered so far.
            foreach (var (id, name, _) in _backup.ListEnabledProviderSummaries())
            {
                var latest = BackupVerify.Latest(id);
                providers.Add(new SafetyProviderSummary
                {
                    ProviderId = id,
                    ProviderName = name,
                    Status = latest?.Status,
                    FinishedUtc = latest?.FinishedUtc,
                    Message = latest?.Message,
                    NextDueUtc = BackupVerifyNextDueUtc(id)
                });
            }
        }
        catch (Exception ex)
        {
            Log("[Safety] The providers could not be listed: " + ex.Message);
        }

        return new SafetySummary
        {
            RansomwareEnabled = ransomware.Enabled,
            RansomwareAction = ransomware.Action.ToString(),
            RansomwareNeedsAttention = ransomware.NeedsAttention,
            ActiveLocks = ransomware.Locks.Count + (ransomware.LockdownUntilUtc != null ? 1 : 0),
            LockdownUntilUtc = ransomware.LockdownUntilUtc,
            LastDetection = ransomware.Detections.FirstOrDefault(d => !d.Dismissed),
            ScrubState = scrub.State,
            ScrubUnresolved = scrub.UnresolvedMismatches,
            ScrubNextUtc = ScrubNextDueUtc(),
            ScrubLastCompletedUtc = Scrub.LastCompletedUtc,
            BackupVerifyRunning = BackupVerify.IsRunning,
            BackupVerify = providers,
            WatchersActive = watchers.Active,
            WatchersFailed = watchers.Failed,
            WatcherOverflows = watchers.OverflowCount
        };
    }

    public void Dispose()
    {
        // Set first, so a timer tick or a later Start that runs concurrently returns early.
        _disposed = true;
        Stop();
        try { Ransomware.Dispose(); } catch { }
        try { BackupVerify.Dispose(); } catch { }
        try { Scrub.Dispose(); } catch { }
        try { Reconciler.Dispose(); } catch { }
    }

    /// <summary>
    /// Camel-case names, case-insensitive reading and enums as strings, used for both loading and
    /// saving.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
