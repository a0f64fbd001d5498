/*
 * Ties audit, notification and metrics services to the event hub, so every published event is
 * recorded, queued for webhooks and counted, each with a resolved client IP. The periodic
 * disk-space check starts only once the host is seen running, either through the metrics service's
 * first-request event or through the lifetime watchdog. Health, session-count and backup summaries
 * are cached for 5, 15 and 30 seconds so repeated health or metrics requests stay cheap. Low-disk
 * warnings are limited to one per path per 24 hours through a JSON state file under the root's
 * .fsdata folder. Dispose runs once, unhooks the hub and stops both timers; the watchdog calls it
 * when the host stops reporting that it runs.
 */
using System.Globalization;
using FileServerLib.Models;
using System.Text.Json;

namespace FileServerLib.Services;

/// <summary>
/// Audit, notifications, metrics, event hub and health checks wired together for the server.
/// </summary>
public sealed class OpsModule : IDisposable
{
    /// <summary>
    /// Event type names; backup.succeeded, backup.failed, system.disk_low and
    /// security.config_warning are among those this class publishes itself.
    /// </summary>
    public static readonly string[] KnownEventTypes =
    {
        "auth.login_succeeded", "auth.login_failed", "auth.login_failed_burst", "auth.lockout", "auth.new_device",
        "auth.2fa_enabled", "auth.2fa_disabled", "auth.password_changed", "auth.session_revoked",
        "file.uploaded", "file.downloaded", "file.deleted", "file.renamed", "file.modified",
        "link.created", "link.accessed", "dropbox.received",
        "backup.succeeded", "backup.failed", "backup.verify_failed",
        "system.disk_low", "quota.warning", "quota.exceeded",
        "security.ransomware_suspected", "security.ransomware_blocked", "security.integrity_mismatch",
        "security.config_warning"
    };

    private readonly FileServerConfig _config;
    private readonly ServerEventHub _hub;
    private readonly StorageRouter _router;
    private readonly UserManager _users;
    private readonly BackupService _backup;

    public AuditService Audit { get; }
    public NotificationService Notifications { get; }
    public MetricsService Metrics { get; }
    public ServerEventHub Hub => _hub;
    public FileServerConfig Config => _config;

    /// <summary>
    /// _healthLock serializes CheckHealth so only one probe touches the disk at a time and _health
    /// is replaced atomically.
    /// </summary>
    private readonly object _healthLock = new();
    private HealthSnapshot? _health;
    /// <summary>
    /// Created lazily by MarkRunning, so no disk checks run before the host has run.
    /// </summary>
    private Timer? _diskTimer;

    private static readonly TimeSpan DiskCheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DiskWarnEvery = TimeSpan.FromHours(24);
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };
    /// <summary>
    /// _cacheLock guards both caches and the creation of _diskTimer; _stateLock guards reads and
    /// writes of the warning state file.
    /// </summary>
    private readonly object _cacheLock = new();
    private readonly object _stateLock = new();
    private Timer? _watchdog;
    /// <summary>
    /// Set by WatchLifetime; _everRan turns true on the first MarkRunning and ends the watchdog's
    /// grace period, and _disposed is a 0/1 flag changed only through Interlocked or Volatile.
    /// </summary>
    private Func<bool?>? _isRunning;
    private bool _everRan;
    private int _disposed;
    /// <summary>
    /// Each cache stores its result with the UTC time it was computed, so callers can check its
    /// age.
    /// </summary>
    private (DateTime At, int Count)? _sessionCache;
    private (DateTime At, (DateTime? LastOk, int? LastStatus) Result)? _backupCache;

    public OpsModule(FileServerConfig config, ServerEventHub hub, StorageRouter router, UserManager users, BackupService backup)
    {
        _config = config;
        _hub = hub;
        _router = router;
        _users = users;
        _backup = backup;
        // Assigned here although the readonly field is declared near Dispose.
        _statePath = Path.Combine(config.RootDirectory, ".fsdata", "ops-state.json");

        // The lambdas read Config on every call, so later changes to the same config object take
        // effect without rebuilding the services.
        Audit = new AuditService(config.RootDirectory, () => Config.AuditEnabled, () => Config.AuditRetentionDays);
        Notifications = new NotificationService(config.RootDirectory, () => Config.WebhookAllowPrivateNetworks, () => Config.Title ?? "File Server", hub);
        // Sessions and backup are passed as the cached methods below, so frequent metrics scrapes
        // do not enumerate users or jobs each time.
        Metrics = new MetricsService(new MetricsSources
        {
            Disks = () => _router.GetDiskInfoList(),
            ActiveSessions = CountSessions,
            Backup = LastBackup,
            Audit = () => Audit,
            Notifications = () => Notifications
        });
        // The first request to the metrics service starts the disk timer through MarkRunning.
        Metrics.FirstRequest += MarkRunning;

        // Subscribing before the token check below means that warning is itself audited, notified
        // and counted by OnEvent.
        hub.Published += OnEvent;
        // An empty token skips the warning; for example a 12-character token publishes it, while a
        // 16-character one does not.
        if (!string.IsNullOrEmpty(config.MetricsToken) && config.MetricsToken.Length < 16)
            hub.Publish("security.config_warning", null, "MetricsToken", "MetricsToken is shorter than 16 characters; use a long random value.");
    }

    private void OnEvent(ServerEvent evt)
    {
        // The IP comes from the event's "ip" entry, else "clientIp", accepting only non-empty
        // strings; an empty "ip" with a non-empty "clientIp" uses the latter.
        string? ip = null;
        if (evt.Data != null)
        {
            if (evt.Data.TryGetValue("ip", out var v) && v is string s && s.Length > 0) ip = s;
            else if (evt.Data.TryGetValue("clientIp", out var v2) && v2 is string s2 && s2.Length > 0) ip = s2;
        }
        // Without an IP in the event data, the ambient per-request value is used, which may also
        // be null.
        if (ip == null) ip = OpsRequestContext.ClientIp.Value;

        // All three sinks get the same event and IP, in this order.
        Audit.Record(evt, ip);
        Notifications.Enqueue(evt, ip);
        Metrics.OnEvent(evt);
    }

    /// <summary>Publishes the outcome of a finished backup or restore job.</summary>
    public void OnBackupJobFinished(BackupJobState job)
    {
        // The outer catch keeps a failure here from reaching the code that finishes the job.
        try
        {
            // Any other status returns without publishing anything.
            if (job.Status is not (BackupJobStatus.Completed or BackupJobStatus.Failed))
                return;

            // The provider id is the fallback; a non-blank provider name replaces it, and lookup
            // errors keep the id.
            var provider = job.ProviderId;
            try
            {
                var p = _backup.GetProviders().FirstOrDefault(p => p.Id == job.ProviderId);
                if (p != null && !string.IsNullOrWhiteSpace(p.Name)) provider = p.Name;
            }
            catch { }

            var kind = job.Type == BackupJobType.Restore ? "Restore" : "Backup";
            if (job.Status == BackupJobStatus.Completed)
            {
                // Automatic jobs are attributed to "system"; manual jobs pass null.
                Hub.Publish("backup.succeeded", job.IsAutomatic ? "system" : null, provider,
                    $"{kind} finished ({job.Trigger}): {job.ProcessedFiles} files, {FormatBytes(job.ProcessedBytes)}, {job.TransferredFiles} transferred.");
            }
            else
            {
                var err = string.IsNullOrWhiteSpace(job.Error) ? "unknown error" : job.Error;
                Hub.Publish("backup.failed", job.IsAutomatic ? "system" : null, provider,
                    $"{kind} failed ({job.Trigger}, attempt {job.RetryCount + 1}): {Truncate(err, 400)}");
            }
        }
        catch { }
    }

    /// <summary>
    /// A 450-character error becomes its first 400 characters plus "...", 403 in total.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length > max ? value[..max] + "..." : value;

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        // Negative sizes clamp to 0, and division stops at TB; 1536 gives "1.5 KB" and 0 gives "0
        // B", always with a '.' decimal point.
        double v = Math.Max(0, bytes); int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return $"{v.ToString("0.#", CultureInfo.InvariantCulture)} {units[u]}";
    }

    private int CountSessions()
    {
        // The lock covers only the cache read and write, so two callers past an expired cache may
        // both recount.
        lock (_cacheLock)
            if (_sessionCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(15))
                return c.Count;

        int count = 0;
        foreach (var user in _users.GetAllUsers())
        {
            // A user whose session lookup throws adds 0 instead of failing the whole count.
            try { count += _users.GetSessions(user.Username).Count; } catch { }
        }
        lock (_cacheLock) _sessionCache = (DateTime.UtcNow, count);
        return count;
    }

    private (DateTime? LastOk, int? LastStatus) LastBackup()
    {
        lock (_cacheLock)
            if (_backupCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(30))
                return c.Result;

        DateTime? lastOk = null;
        int? lastStatus = null;
        var newest = DateTime.MinValue;
        // Only backup jobs with a finish time count; restores and unfinished jobs are skipped.
        foreach (var job in _backup.GetRecentJobs(200))
        {
            if (job.Type != BackupJobType.Backup) continue;
            if (job.FinishedUtc is not { } at) continue;
            // lastOk is the latest completed finish time; if one backup completes at T1 and a
            // later one fails at T2, lastOk is T1 and lastStatus is 0.
            if (job.Status == BackupJobStatus.Completed && (lastOk == null || at > lastOk))
                lastOk = at;
            // lastStatus is 1 or 0 for the newest completed-or-failed job; with equal finish
            // times, the one enumerated later wins because of >=.
            if (job.Status is BackupJobStatus.Completed or BackupJobStatus.Failed && at >= newest)
            {
                newest = at;
                lastStatus = job.Status == BackupJobStatus.Completed ? 1 : 0;
            }
        }
        var result = (lastOk, lastStatus);
        lock (_cacheLock) _backupCache = (DateTime.UtcNow, result);
        return result;
    }

    public HealthSnapshot CheckHealth()
    {
        lock (_healthLock)
        {
            // A result under 5 seconds old is returned without touching the disk.
            if (_health != null && DateTime.UtcNow - _health.CheckedUtc < TimeSpan.FromSeconds(5))
                return _health;

            var root = _config.RootDirectory;
            bool accessible = false, writable = false;
            try
            {
                accessible = Directory.Exists(root);
                if (accessible)
                {
                    var markers = Path.Combine(root, ".fsdata");
                    // Creating .fsdata and writing then deleting a randomly named probe file
                    // proves the root is writable; any exception leaves writable false.
                    Directory.CreateDirectory(markers);
                    var probe = Path.Combine(markers, ".health-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
                    System.IO.File.WriteAllBytes(probe, new byte[] { (byte)'o', (byte)'k' });
                    System.IO.File.Delete(probe);
                    writable = true;
                }
            }
            catch { }

            long free = 0, total = 0;
            try { free = StorageRouter.GetFreeBytes(root); total = StorageRouter.GetTotalBytes(root); } catch { }
            // If both size queries fail they stay 0, so diskOk is true; only a volume with a known
            // size and zero free bytes fails, such as free 0 of 100 GB.
            bool diskOk = free > 0 || total == 0;

            _health = new HealthSnapshot(
                Ok: accessible && writable && diskOk,
                RootAccessible: accessible,
                RootWritable: writable,
                DiskOk: diskOk,
                PrimaryFreeBytes: free,
                PrimaryTotalBytes: total,
                CheckedUtc: DateTime.UtcNow);
            return _health;
        }
    }

    public object BuildDetails()
    {
        // Built from the same cached helpers, so this call is cheap when repeated.
        var health = CheckHealth();
        var auditStatus = Audit.GetStatus();
        var (sent, failed, dead) = Notifications.Totals;
        var disks = _router.GetDiskInfoList();
        var (lastBackupOk, lastBackupStatus) = LastBackup();
        return new
        {
            status = health.Ok ? "ok" : "unavailable",
            version = MetricsService.Version,
            uptimeSeconds = (long)Metrics.Uptime.TotalSeconds,
            health = new { rootAccessible = health.RootAccessible, rootWritable = health.RootWritable, diskOk = health.DiskOk },
            disks = disks.Select((d, i) => new { name = MetricsService.DiskLabel(d, i), path = d.Path, freeBytes = d.FreeBytes, totalBytes = d.TotalBytes, isLow = IsDiskLow(d.FreeBytes, d.TotalBytes) }).ToList(),
            audit = auditStatus,
            notifications = new { webhooks = Notifications.ChannelCount, sent, failed, dead, queued = Notifications.QueueLength },
            backup = new { lastOkUtc = lastBackupOk, lastStatus = lastBackupStatus },
            activeSessions = CountSessions(),
            memoryBytes = Environment.WorkingSet,
            metricsAuthRequired = !string.IsNullOrEmpty(_config.MetricsToken),
        };
    }

    private bool IsDiskLow(long free, long total)
    {
        // Either threshold marks a disk low; a value of zero or less disables that threshold.
        var bytes = _config.DiskLowWarningBytes;
        var percent = _config.DiskLowWarningPercent;
        if (bytes > 0 && free < bytes) return true;
        // With a 10% threshold, 5 GB free of 100 GB is 5% and counts as low.
        return percent > 0 && total > 0 && free * 100.0 / total < percent;
    }

    /// <summary>Runs one disk-space check; publishes at most one event per path per 24h. Returns the count published.</summary>
    public int CheckDisks()
    {
        // On an exception, the count of events published so far is returned.
        int published = 0;
        try
        {
            Dictionary<string, DateTime> warned;
            lock (_stateLock) warned = LoadWarned();

            bool changed = false;
            foreach (var disk in _router.GetDiskInfoList())
            {
                // Disks with unknown size are skipped, so they never warn even under the byte
                // threshold.
                if (disk.TotalBytes <= 0) continue;
                if (!IsDiskLow(disk.FreeBytes, disk.TotalBytes)) continue;
                var key = disk.Path;
                // A path warned 23 hours ago is skipped; one warned 25 hours ago warns again.
                if (warned.TryGetValue(key, out var last) && DateTime.UtcNow - last < DiskWarnEvery) continue;

                double pct = disk.FreeBytes * 100.0 / disk.TotalBytes;
                Hub.Publish("system.disk_low", "system", disk.Path,
                    $"{FormatBytes(disk.FreeBytes)} free of {FormatBytes(disk.TotalBytes)} ({pct.ToString("0.#", CultureInfo.InvariantCulture)}%).");
                warned[key] = DateTime.UtcNow;
                changed = true;
                published++;
            }

            // The file is pruned and saved only after a new warning, so quiet checks do no writes.
            if (changed)
            {
                // Drop entries for paths that are no longer configured.
                var roots = _router.GetDiskInfoList().Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Paths are compared case-insensitively.
                foreach (var key in warned.Keys.Where(k => !roots.Contains(k)).ToList()) warned.Remove(key);
                lock (_stateLock) SaveWarned(warned);
            }
        }
        catch { }
        return published;
    }

    private Dictionary<string, DateTime> LoadWarned()
    {
        // A missing, null or unreadable file yields an empty case-insensitive map, so every low
        // disk warns.
        try { return AtomicFile.ReadJson<Dictionary<string, DateTime>>(_statePath, StateJson) ?? new(StringComparer.OrdinalIgnoreCase); }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private void SaveWarned(Dictionary<string, DateTime> warned)
    {
        // A failed save is swallowed; the next check reloads the older state and may warn again.
        try { AtomicFile.WriteJson(_statePath, warned, StateJson); } catch { }
    }

    /// <summary>
    /// Marks the host as having run and starts the periodic disk check. Fired by <see cref="MetricsService.FirstRequest"/>
    /// and by the lifetime watchdog while the host reports it is running.
    /// </summary>
    private void MarkRunning()
    {
        // After Dispose, no new disk timer is created.
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_cacheLock)
        {
            _everRan = true;
            // ??= keeps a single timer, which first fires after 20 seconds and then every 5
            // minutes.
            _diskTimer ??= new Timer(_ => CheckDisks(), null, TimeSpan.FromSeconds(20), DiskCheckInterval);
        }
    }

    public void WatchLifetime(Func<bool?> isRunning)
    {
        _isRunning = isRunning;
        // The first tick comes after 5 seconds, then one every 10 seconds.
        _watchdog = new Timer(_ => WatchdogTick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
    }

    // null = the core no longer reports a state: treat the host as gone.
    private void WatchdogTick()
    {
        bool? running;
        // An exception from the callback counts as null, which disposes the module.
        try { running = _isRunning?.Invoke(); } catch { running = null; }

        // Repeated true ticks are harmless because MarkRunning creates the timer only once.
        if (running == true) { MarkRunning(); return; }
        if (running == false && !_everRan) return; // grace: the host has not run yet
        // Reached on null, or on false once the host has run.
        Dispose();
    }

    private readonly string _statePath;

    public void Dispose()
    {
        // The exchange lets only the first of concurrent callers, such as the watchdog and the
        // host, run the teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Unhooking first stops new events from reaching services about to be disposed; each step
        // has its own try so one failure does not skip the rest.
        try { Hub.Published -= OnEvent; } catch { }
        try { _watchdog?.Dispose(); } catch { }
        try { _diskTimer?.Dispose(); } catch { }
        try { Notifications.Dispose(); } catch { }
        try { Audit.Dispose(); } catch { }
    }
}
