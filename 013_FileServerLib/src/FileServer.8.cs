/*
 * Runs an HttpListener server that builds its services and handlers from a dependency-injection
 * container and sends each request to them. The constructor fixes the root directory, overlays
 * persisted settings from .fsdata/runtime-settings.json, fills memory defaults from detected
 * memory, then wires log forwarding, trim actions and backup webhooks. Start binds the listener
 * and starts an accept loop. Each request goes to HandleRequestAsync, which checks public branches
 * in a fixed order, authenticates, then dispatches through a local /api route table with per-route
 * permissions or an Immich-compatible table. While running, a timer appends memory samples to a
 * rotating CSV.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using FileServerLib.Bitwarden;
using FileServerLib.Handlers;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Templates;

namespace FileServerLib;

public class FileServer : IDisposable
{
    /// <summary>
    /// Size cap for memory-samples.csv: once the file reaches 16 MiB (16,777,216 bytes),
    /// RotateMemoryTelemetryIfNeeded moves it aside before the next append.
    /// </summary>
    private const long MaxMemoryTelemetryFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// 2 GiB boundary shared by two startup defaults: detected memory below it auto-enables
    /// low-memory mode, and it is also the top of the smallest Immich snapshot budget tier (8 MB).
    /// </summary>
    private const long AutoLowMemoryThresholdBytes = 2L * 1024 * 1024 * 1024;

    private readonly HttpListener _listener;

    private readonly FileServerConfig _config;
    private readonly FileSystemService _fileService;
    private readonly ShareService _shareService;
    private readonly UserManager _userManager;
    private readonly CacheService _cacheService;
    private readonly SearchService _searchService;
    private readonly PreviewService _previewService;
    private readonly PublicLinkService _publicLinkService;
    private readonly VersionService _versionService;
    private readonly ArchiveService _archiveService;
    private readonly TagService _tagService;
    private readonly RealtimeService _realtimeService;
    private readonly FileWatcherService _fileWatcherService;
    private readonly DocumentIndexService _documentIndexService;
    private readonly DocumentViewerService _documentViewerService;
    private readonly MemoryPressureService _memoryPressureService;
    private readonly AuthHandlers _authHandlers;
    private readonly FileHandlers _fileHandlers;
    private readonly SearchAndPreviewHandlers _searchAndPreviewHandlers;
    private readonly BulkOperationHandlers _bulkHandlers;
    private readonly PublicLinkHandlers _publicLinkHandlers;
    private readonly RecycleBinHandlers _recycleBinHandlers;
    private readonly CacheHandlers _cacheHandlers;
    private readonly DiffHandlers _diffHandlers;
    private readonly ArchiveHandlers _archiveHandlers;
    private readonly TagHandlers _tagHandlers;
    private readonly RealtimeHandlers _realtimeHandlers;
    private readonly FullTextSearchHandlers _fullTextSearchHandlers;
    private readonly DocumentViewerHandlers _documentViewerHandlers;
    private readonly EncryptedFolderHandlers _encryptedFolderHandlers;
    private readonly EncryptedFolderService _encryptedFolderService;
    private readonly ImmichAssetsHandlers _immichAssetsHandlers;
    private readonly ImmichAlbumsHandlers _immichAlbumsHandlers;
    private readonly ImmichSearchHandlers _immichSearchHandlers;
    private readonly ImmichSharedLinksHandlers _immichSharedLinksHandlers;
    private readonly ImmichSyncHandlers _immichSyncHandlers;
    private readonly ImmichActivityHandlers _immichActivityHandlers;
    private readonly ImmichCompatState _immichCompatState;
    private readonly FileServerLib.Handlers.Immich.ImmichServerInfoHandlers _immichServerInfoHandlers;
    private readonly FileServerLib.Handlers.Immich.ImmichAuthHandlers _immichAuthHandlers;
    private readonly FileServerLib.Handlers.Immich.ImmichUsersHandlers _immichUsersHandlers;
    private readonly MobileAssetService _mobileAssetService;
    private readonly FfmpegService _ffmpegService;
    private readonly FfmpegHandlers _ffmpegHandlers;
    private readonly SmartCollectionService _smartCollectionService;
    private readonly CollectionHandlers _collectionHandlers;
    private readonly RetentionService _retentionService;
    private readonly RetentionHandlers _retentionHandlers;
    private readonly PathPermissionService _pathPermissionService;
    private readonly RbacHandlers _rbacHandlers;
    private readonly WebhookService _webhookService;
    private readonly WebhookHandlers _webhookHandlers;
    private readonly BackupService _backupService;
    private readonly BackupHandlers _backupHandlers;
    private readonly TaskHandlers _taskHandlers;
    private BitwardenModule? _bitwardenModule;
    private readonly RouteTable _localApiRoutes;
    private readonly RouteTable _immichRoutes;
    private readonly System.Threading.Timer _memoryTelemetryTimer;
    /// <summary>
    /// Maps the per-request GUID made in HandleRequestAsync to the user resolved for that request.
    /// HandleRequestAsync writes the entry after authentication, HandleApiRequestAsync reads it,
    /// and the finally block removes it, so entries live only as long as one request.
    /// </summary>
    private readonly ConcurrentDictionary<string, User> _requestUsers = new();
    /// <summary>
    /// True when low-memory mode came from a saved or submitted preference rather than the startup
    /// auto-default. It stops ApplyAutomaticLowMemoryModeDefaultIfNeeded from overriding the value
    /// and is written out as LowMemoryModePreferenceSet.
    /// </summary>
    private bool _hasExplicitLowMemoryModePreference;
    /// <summary>
    /// True only when a positive snapshot budget was chosen explicitly. While false,
    /// TryPersistRuntimeSettings writes the budget as 0, so an auto-selected budget is recomputed
    /// from detected memory on each start instead of being frozen into the settings file.
    /// </summary>
    private bool _hasExplicitImmichSnapshotMemoryBudgetPreference;
    /// <summary>
    /// Set by Start after the listener starts and cleared by Stop; the telemetry timer callback
    /// reads it to skip samples once the server is stopped.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// A new source is created on every Start; Stop cancels it so the accept loop in ListenAsync
    /// leaves its while condition.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Set by GetListenerPrefix on the starting thread and read by every request task, hence
    /// volatile. When true, the listener is bound to all interfaces and HandleRequestAsync rejects
    /// non-loopback clients itself.
    /// </summary>
    private volatile bool _loopbackOnly;

    // Rate limiting: IP -> (request count, window start)
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Count, DateTime WindowStart)> _rateLimits = new();
    /// <summary>
    /// Guards the read-then-write of a client's (Count, WindowStart) pair in IsRateLimited and the
    /// sweep in PruneTransientState; the concurrent dictionary alone would not make the
    /// check-and-increment one atomic step.
    /// </summary>
    private readonly object _rateLimitLock = new();

    // Serializes appends/rotation of the memory-samples.csv telemetry file —
    // the timer thread and admin export handlers can both touch it.
    private readonly object _memoryTelemetryLock = new();

    // Per-request permission path for resolving path-scoped permissions
    private readonly AsyncLocal<string?> _currentPermissionPath = new();

    /// <summary>
    /// Raised synchronously on whatever thread produced the message, including request tasks and
    /// the timer thread. The constructor also forwards the LogMessage events of many services and
    /// handlers through this event, so subscribers see one combined stream.
    /// </summary>
    public event EventHandler<string>? LogMessage;
    /// <summary>
    /// Raised for exceptions from startup, the accept loop, startup steps and failed requests;
    /// subscribers run on the thread that caught the exception.
    /// </summary>
    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// The properties below hand out the same instances the server uses internally, so changes made
    /// through them, such as mutating Config directly, bypass UpdateConfig and are neither applied
    /// to services nor persisted.
    /// </summary>
    public bool IsRunning => _isRunning;
    public FileServerConfig Config => _config;
    public UserManager UserManager => _userManager;
    public CacheService CacheService => _cacheService;
    public PublicLinkService PublicLinkService => _publicLinkService;
    public ArchiveService ArchiveService => _archiveService;
    public TagService TagService => _tagService;
    public DocumentIndexService DocumentIndexService => _documentIndexService;
    public DocumentViewerService DocumentViewerService => _documentViewerService;
    public MemoryPressureService MemoryPressureService => _memoryPressureService;

    /// <summary>
    /// The order of the first steps matters: the root directory must be normalized before the
    /// settings file under it is read, and the persisted settings must be loaded before the
    /// auto-defaults run, because those defaults skip any value marked as explicitly chosen.
    /// </summary>
    public FileServer(FileServerConfig? config = null)
    {
        // A null argument gives a default FileServerConfig; either way this one object is shared
        // with every service registered below and is mutated in place later.
        _config = config ?? new FileServerConfig();
        _config.RootDirectory = NormalizeRootDirectory(_config.RootDirectory);
        TryLoadPersistedRuntimeSettings();
        ApplyAutomaticLowMemoryModeDefaultIfNeeded();
        ApplyAutomaticImmichSnapshotMemoryBudgetDefaultIfNeeded();

        // Build DI container
        var services = new ServiceCollection();
        // The container is registered with the already-adjusted config, so services created from
        // it see the persisted and auto-selected memory values from the steps above.
        ServiceRegistration.AddFileServerServices(services, _config);
        // The provider is kept only as a local; every service and handler the server needs is
        // resolved from it right here into fields.
        var serviceProvider = services.BuildServiceProvider();

        _shareService = serviceProvider.GetRequiredService<ShareService>();
        _fileService = serviceProvider.GetRequiredService<FileSystemService>();
        _userManager = serviceProvider.GetRequiredService<UserManager>();
        _cacheService = serviceProvider.GetRequiredService<CacheService>();
        _searchService = serviceProvider.GetRequiredService<SearchService>();
        _previewService = serviceProvider.GetRequiredService<PreviewService>();
        _publicLinkService = serviceProvider.GetRequiredService<PublicLinkService>();
        _versionService = serviceProvider.GetRequiredService<VersionService>();
        _archiveService = serviceProvider.GetRequiredService<ArchiveService>();
        _tagService = serviceProvider.GetRequiredService<TagService>();
        _realtimeService = serviceProvider.GetRequiredService<RealtimeService>();
        _fileWatcherService = serviceProvider.GetRequiredService<FileWatcherService>();
        _documentIndexService = serviceProvider.GetRequiredService<DocumentIndexService>();
        _documentViewerService = serviceProvider.GetRequiredService<DocumentViewerService>();
        _encryptedFolderService = serviceProvider.GetRequiredService<EncryptedFolderService>();
        _mobileAssetService = serviceProvider.GetRequiredService<MobileAssetService>();
        _memoryPressureService = serviceProvider.GetRequiredService<MemoryPressureService>();
        _ffmpegService = serviceProvider.GetRequiredService<FfmpegService>();
        // The FFmpeg service logs through this server's LogMessage event from the moment it is
        // resolved.
        _ffmpegService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);

        _listener = new HttpListener();
        // Created disarmed: infinite due time and period mean no tick fires until
        // ApplyMemoryTelemetrySchedule arms it in Start; Stop disarms it again with the same
        // values.
        _memoryTelemetryTimer = new System.Threading.Timer(OnMemoryTelemetryTick, state: null,
            dueTime: Timeout.InfiniteTimeSpan, period: Timeout.InfiniteTimeSpan);

        _authHandlers = serviceProvider.GetRequiredService<AuthHandlers>();
        _fileHandlers = serviceProvider.GetRequiredService<FileHandlers>();
        _searchAndPreviewHandlers = serviceProvider.GetRequiredService<SearchAndPreviewHandlers>();
        _ffmpegHandlers = serviceProvider.GetRequiredService<FfmpegHandlers>();
        _bulkHandlers = serviceProvider.GetRequiredService<BulkOperationHandlers>();
        _publicLinkHandlers = serviceProvider.GetRequiredService<PublicLinkHandlers>();
        _recycleBinHandlers = serviceProvider.GetRequiredService<RecycleBinHandlers>();
        _cacheHandlers = serviceProvider.GetRequiredService<CacheHandlers>();
        _diffHandlers = serviceProvider.GetRequiredService<DiffHandlers>();
        _archiveHandlers = serviceProvider.GetRequiredService<ArchiveHandlers>();
        _tagHandlers = serviceProvider.GetRequiredService<TagHandlers>();
        _realtimeHandlers = serviceProvider.GetRequiredService<RealtimeHandlers>();
        _fullTextSearchHandlers = serviceProvider.GetRequiredService<FullTextSearchHandlers>();
        _documentViewerHandlers = serviceProvider.GetRequiredService<DocumentViewerHandlers>();
        _encryptedFolderHandlers = serviceProvider.GetRequiredService<EncryptedFolderHandlers>();
        _immichAssetsHandlers = serviceProvider.GetRequiredService<ImmichAssetsHandlers>();
        _immichAssetsHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichAlbumsHandlers = serviceProvider.GetRequiredService<ImmichAlbumsHandlers>();
        _immichAlbumsHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichSearchHandlers = serviceProvider.GetRequiredService<ImmichSearchHandlers>();
        _immichSearchHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichSharedLinksHandlers = serviceProvider.GetRequiredService<ImmichSharedLinksHandlers>();
        _immichSharedLinksHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichSyncHandlers = serviceProvider.GetRequiredService<ImmichSyncHandlers>();
        _immichSyncHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichActivityHandlers = serviceProvider.GetRequiredService<ImmichActivityHandlers>();
        _immichActivityHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichCompatState = serviceProvider.GetRequiredService<ImmichCompatState>();
        _immichServerInfoHandlers = serviceProvider.GetRequiredService<FileServerLib.Handlers.Immich.ImmichServerInfoHandlers>();
        _immichServerInfoHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichAuthHandlers = serviceProvider.GetRequiredService<FileServerLib.Handlers.Immich.ImmichAuthHandlers>();
        _immichAuthHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _immichUsersHandlers = serviceProvider.GetRequiredService<FileServerLib.Handlers.Immich.ImmichUsersHandlers>();
        _immichUsersHandlers.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _smartCollectionService = serviceProvider.GetRequiredService<SmartCollectionService>();
        _collectionHandlers = serviceProvider.GetRequiredService<CollectionHandlers>();
        _retentionService = serviceProvider.GetRequiredService<RetentionService>();
        _retentionHandlers = serviceProvider.GetRequiredService<RetentionHandlers>();
        _pathPermissionService = serviceProvider.GetRequiredService<PathPermissionService>();
        _rbacHandlers = serviceProvider.GetRequiredService<RbacHandlers>();
        _webhookService = serviceProvider.GetRequiredService<WebhookService>();
        _webhookHandlers = serviceProvider.GetRequiredService<WebhookHandlers>();
        _backupService = serviceProvider.GetRequiredService<BackupService>();
        _backupHandlers = serviceProvider.GetRequiredService<BackupHandlers>();
        _taskHandlers = serviceProvider.GetRequiredService<TaskHandlers>();
        // Both route tables are built once per instance. Their handler lambdas read the handler
        // fields when a request arrives, not when the tables are built.
        _localApiRoutes = new RouteTable(BuildLocalApiRoutes());
        _immichRoutes = new RouteTable(BuildImmichRoutes());
        // The module is created only when the feature is enabled at construction or later through
        // the /api/bitwarden/settings PUT. Turning the feature off leaves the module object in
        // place; request routing checks the config flag as well.
        if (_config.BitwardenCompatibilityEnabled)
        {
            EnsureBitwardenModule();
        }
        // Every local file change seen by the watcher is passed to the backup service, which can
        // use it to drive automatic backups.
        _fileWatcherService.LocalFileChanged += _backupService.NotifyLocalChange;
        // Each finished backup job is logged and reported as a "backup-job" webhook. The task from
        // FireAsync is discarded, so the event handler does not wait for webhook delivery.
        _backupService.JobFinished += (_, job) =>
        {
            OnLog($"[Backup] {job.Type} {job.Status} provider={job.ProviderId} job={job.JobId} auto={job.IsAutomatic} retry={job.RetryCount}");
            _ = _webhookService.FireAsync("backup-job", $"/backup/{job.ProviderId}", new Dictionary<string, object?>
            {
                ["jobId"] = job.JobId,
                ["type"] = job.Type.ToString(),
                ["status"] = job.Status.ToString(),
                ["providerId"] = job.ProviderId,
                ["snapshotId"] = job.SnapshotId,
                ["isAutomatic"] = job.IsAutomatic,
                ["trigger"] = job.Trigger,
                ["retryCount"] = job.RetryCount,
                ["error"] = job.Error
            });
        };

        // Forward ArchiveService log messages to subscribers
        _archiveService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);

        // Forward TagService log messages to subscribers
        _tagService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _documentIndexService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _documentViewerService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        _memoryPressureService.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
        // Named trim actions run by MemoryPressureService when it decides to trim: Immich
        // transient state, stale rate-limit entries, expired public links and expired share links.
        _memoryPressureService.RegisterTrimAction("immich-transient", () => _immichAssetsHandlers.CompactTransientState());
        _memoryPressureService.RegisterTrimAction("rate-limits", PruneTransientState);
        _memoryPressureService.RegisterTrimAction("public-links", () => _publicLinkService.CleanupExpiredLinks());
        _memoryPressureService.RegisterTrimAction("share-links", () => _shareService.CleanupExpiredShares());
        // Needs _memoryPressureService, since the thumbnail execution profile is derived from its
        // effective soft limit.
        ApplyFfmpegExecutionProfile();

        // Seed initial user if configured
        if (_config.EnableAuth && !string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password))
        {
            if (!_userManager.HasUser(_config.Username))
            {
                _userManager.AddOrUpdateUser(_config.Username, _config.Password, FilePermission.Admin);
            }
        }
    }

    /// <summary>
    /// Throws if already running. Failures while binding or starting the listener are reported
    /// through ErrorOccurred and rethrown, and _isRunning is set only after the listener has
    /// started. The later startup steps are isolated so one failing step does not stop the server.
    /// </summary>
    public void Start()
    {
        if (_isRunning)
            throw new InvalidOperationException("Server is already running");

        try
        {
            var prefix = GetListenerPrefix();
            // Clearing first means a restart after Stop does not keep the prefix from the previous
            // run.
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add(prefix);
            // Runs before the listener starts accepting, so no request can be using a temp file
            // while the cleanup runs.
            TempFiles.CleanOrphanedOnStartup(null);
            _listener.Start();
            _isRunning = true;

            _cancellationTokenSource = new CancellationTokenSource();
            // The accept loop runs on the thread pool and is not awaited; Start returns while the
            // loop keeps running until cancellation or a listener error.
            Task.Run(() => ListenAsync(_cancellationTokenSource.Token));

            RunStartupStep("Immich prewarm", () =>
            {
                // Prewarm is skipped in low-memory mode or under a small effective soft limit; the
                // log message states the reason, and data is then built on demand.
                if (ShouldSkipImmichStartupPrewarm(out var reason))
                {
                    OnLog($"[Immich] Skipping startup snapshot/search prewarm because {reason}. Sync data will warm on demand.");
                    return;
                }

                _immichAssetsHandlers.StartSnapshotPrewarm();
            });
            RunStartupStep("backup automation", _backupService.StartBackgroundAutomation);
            // Arms the timer first, then writes one sample at once so the CSV has a row from
            // startup instead of only after the first interval.
            RunStartupStep("memory telemetry", () =>
            {
                ApplyMemoryTelemetrySchedule();
                AppendMemoryTelemetrySample();
            });
            OnLog($"File Server started at {prefix}");
            OnLog($"Root Directory: {_config.RootDirectory}");
        }
        catch (Exception ex)
        {
            OnError(ex);
            throw;
        }
    }

    /// <summary>
    /// Turns the configured root into an absolute path without a trailing separator. Example:
    /// "~/data/" with a home folder of "/home/u" becomes "/home/u/data/", then "/home/u/data".
    /// Blank input falls back to the process's current directory.
    /// </summary>
    private static string NormalizeRootDirectory(string? rootDirectory)
    {
        var normalized = string.IsNullOrWhiteSpace(rootDirectory) ? Directory.GetCurrentDirectory() : rootDirectory.Trim();

        // Only a bare "~" or "~" followed by a slash or backslash is expanded; a form such as
        // "~other/x" is left for GetFullPath to treat as a relative name.
        if (normalized == "~" || normalized.StartsWith("~/") || normalized.StartsWith("~\\"))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                // normalized[1..] keeps everything after the tilde, including the separator, so
                // "~" alone becomes exactly the home path.
                normalized = home + normalized[1..];
            }
        }

        // TrimEndingDirectorySeparator does not trim a root such as "/" or "C:\", so a root
        // directory at a drive or filesystem root stays valid.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalized));
    }

    /// <summary>
    /// Runs one startup step and turns any exception into a log line plus ErrorOccurred, so Start
    /// continues with the next step.
    /// </summary>
    private void RunStartupStep(string name, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            OnLog($"[Startup] {name} failed: {ex.Message}");
            OnError(ex);
        }
    }

    /// <summary>
    /// Returns the listener prefix and records whether loopback filtering is needed. Brackets are
    /// stripped so an IPv6 host like "[::1]" parses as an address.
    /// </summary>
    private string GetListenerPrefix()
    {
        _loopbackOnly = false;
        var host = _config.Host?.Trim('[', ']') ?? string.Empty;
        var requestedLoopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

        if (!OperatingSystem.IsWindows() && requestedLoopback)
        {
            _loopbackOnly = true;
            return $"{(_config.UseHttps ? "https" : "http")}://*:{_config.Port}/";
        }

        // On Windows, or for any non-loopback host, the config's own prefix is used and no
        // per-request address filtering takes place.
        return _config.GetUrlPrefix();
    }

    /// <summary>
    /// Calling Stop on a stopped server does nothing. The file watcher and realtime service are
    /// left alive so the same instance can Start again.
    /// </summary>
    public void Stop()
    {
        if (!_isRunning)
            return;

        // Cancellation comes before stopping the listener, so the accept loop sees either the token
        // or the stop exception and exits.
        _cancellationTokenSource?.Cancel();
        _listener.Stop();
        _isRunning = false;
        // Stops automatic backups and disarms telemetry, so no background sampling or backup runs
        // while stopped; Start re-arms both.
        _backupService.StopBackgroundAutomation();
        _memoryTelemetryTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // The watcher and realtime service stay alive across Stop so a stopped server can be
        // restarted. They are disposed in Dispose.

        OnLog("File Server stopped");
    }

    /// <summary>
    /// Applies a caller's change to the live config object in place, pushes the memory, auth and
    /// FFmpeg settings to the services, and saves the runtime subset to disk. Network and root
    /// changes only log a warning, because the listener keeps its current binding until restarted.
    /// </summary>
    public void UpdateConfig(Action<FileServerConfig> updateAction)
    {
        if (updateAction == null)
            throw new ArgumentNullException(nameof(updateAction));

        var portBefore = _config.Port;
        var hostBefore = _config.Host;
        var httpsBefore = _config.UseHttps;
        var rootBefore = _config.RootDirectory;

        // The action receives the live config, not a copy, so its changes are visible to other
        // threads immediately, even before ApplyConfigChanges runs.
        updateAction(_config);

        // Warn if network/path settings changed while running — listener must be restarted
        if (portBefore != _config.Port || hostBefore != _config.Host ||
            httpsBefore != _config.UseHttps || rootBefore != _config.RootDirectory)
        {
            OnLog("[WARNING] Port, Host, UseHttps, or RootDirectory changed. Restart server for changes to take effect.");
        }

        ApplyConfigChanges();
        TryPersistRuntimeSettings();
        OnLog("Configuration updated successfully");
    }

    /// <summary>
    /// Pushes settings that can change at runtime into the services that cached them: anonymous
    /// access, memory limits, the Immich snapshot budget and the FFmpeg profile.
    /// </summary>
    private void ApplyConfigChanges()
    {
        _userManager.UpdateAllowAnonymous(_config.AllowAnonymous);

        // Apply memory pressure soft limit changes
        _memoryPressureService.ApplyConfigChanges();
        _immichAssetsHandlers.SetSnapshotMemoryBudgetMb(_config.ImmichSnapshotMemoryBudgetMb);
        ApplyFfmpegExecutionProfile();
        // Only a running server reschedules the timer; a stopped one picks up the new interval
        // when Start calls ApplyMemoryTelemetrySchedule.
        if (_isRunning)
        {
            ApplyMemoryTelemetrySchedule();
        }

        OnLog(
            $"Config changes applied: EnableAuth={_config.EnableAuth}, " +
            $"AllowAnonymous={_config.AllowAnonymous}, " +
            $"MemorySoftLimitMb={_config.MemorySoftLimitMb}, " +
            $"LowMemoryMode={_config.LowMemoryMode}, " +
            $"ImmichSnapshotMemoryBudgetMb={_config.ImmichSnapshotMemoryBudgetMb}");
    }

    /// <summary>
    /// Uses the effective soft limit, which can be derived from host memory when the configured
    /// limit is 0, so FFmpeg is tuned to the limit actually enforced.
    /// </summary>
    private void ApplyFfmpegExecutionProfile()
    {
        int effectiveSoftLimitMb = _memoryPressureService.GetStatus().EffectiveSoftLimitMb;
        _ffmpegService.ConfigureThumbnailExecution(_config.LowMemoryMode, effectiveSoftLimitMb);
    }

    /// <summary>
    /// Example: low-memory mode off with an effective limit of 1024 MB skips prewarm; 1025 MB
    /// allows it. An effective limit of 0 is not treated as small, so prewarm proceeds.
    /// </summary>
    private bool ShouldSkipImmichStartupPrewarm(out string reason)
    {
        if (_config.LowMemoryMode)
        {
            reason = "low-memory mode is enabled";
            return true;
        }

        var effectiveSoftLimitMb = _memoryPressureService.GetStatus().EffectiveSoftLimitMb;
        if (effectiveSoftLimitMb > 0 && effectiveSoftLimitMb <= 1024)
        {
            reason = $"effective soft limit is only {effectiveSoftLimitMb} MB";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Overlays saved runtime settings on the config. A missing file or a null result keeps the
    /// config unchanged, and any read or parse error is logged and ignored, so a damaged file never
    /// stops the server from being built.
    /// </summary>
    private void TryLoadPersistedRuntimeSettings()
    {
        try
        {
            var path = GetRuntimeSettingsPath();
            if (!File.Exists(path))
            {
                return;
            }

            var json = File.ReadAllText(path);
            var persisted = JsonSerializer.Deserialize<PersistedRuntimeSettings>(json, RuntimeSettingsJson);
            if (persisted == null)
            {
                return;
            }

            // MemorySoftLimitMb of 0 is a valid persisted value meaning "auto — derive
            // the limit from the host's memory" and must survive a restart. Negative
            // values are rejected; anything above 0 is preserved verbatim.
            _config.MemorySoftLimitMb = Math.Max(0, persisted.MemorySoftLimitMb);
            // Saved values are clamped to the ranges the admin endpoint enforces: trim threshold
            // 50–98 percent and monitor interval 5–300 seconds, so a saved 99 loads as 98 and a
            // saved 2 as 5.
            _config.MemoryTrimThresholdPercent = Math.Clamp(persisted.MemoryTrimThresholdPercent, 50, 98);
            _config.MemoryMonitorIntervalSeconds = Math.Clamp(persisted.MemoryMonitorIntervalSeconds, 5, 300);
            // A saved low-memory value counts as explicit when LowMemoryModePreferenceSet is true,
            // or when that field is absent and the mode is true. Example: {"lowMemoryMode":false}
            // with no set field stays non-explicit, so the auto-default may still turn low-memory
            // mode on.
            _hasExplicitLowMemoryModePreference =
                persisted.LowMemoryModePreferenceSet == true ||
                (!persisted.LowMemoryModePreferenceSet.HasValue && persisted.LowMemoryMode);
            if (_hasExplicitLowMemoryModePreference)
            {
                _config.LowMemoryMode = persisted.LowMemoryMode;
            }

            // The same rule for the snapshot budget: explicit when the set flag is true, or when
            // the flag is absent and the saved budget is above 0. A non-explicit entry leaves the
            // config value for the auto-default.
            _hasExplicitImmichSnapshotMemoryBudgetPreference =
                persisted.ImmichSnapshotMemoryBudgetPreferenceSet == true ||
                (!persisted.ImmichSnapshotMemoryBudgetPreferenceSet.HasValue && persisted.ImmichSnapshotMemoryBudgetMb > 0);
            if (_hasExplicitImmichSnapshotMemoryBudgetPreference)
            {
                _config.ImmichSnapshotMemoryBudgetMb = Math.Max(0, persisted.ImmichSnapshotMemoryBudgetMb);
            }

            // The Bitwarden values are nullable so a file that lacks them leaves the configured
            // values in place instead of forcing them to false.
            if (persisted.BitwardenCompatibilityEnabled.HasValue)
            {
                _config.BitwardenCompatibilityEnabled = persisted.BitwardenCompatibilityEnabled.Value;
            }

            if (persisted.BitwardenAllowRegistration.HasValue)
            {
                _config.BitwardenAllowRegistration = persisted.BitwardenAllowRegistration.Value;
            }

        }
        catch (Exception ex)
        {
            OnLog($"[WARNING] Failed to load runtime settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns on low-memory mode at startup when no explicit preference exists, it is not already
    /// on, and detected memory is known and below 2 GiB. Example: 1.5 GiB detected enables it and
    /// logs "1.5 GB".
    /// </summary>
    private void ApplyAutomaticLowMemoryModeDefaultIfNeeded()
    {
        if (_hasExplicitLowMemoryModePreference || _config.LowMemoryMode)
        {
            return;
        }

        var availableMemoryBytes = GetDetectedAvailableMemoryBytes();
        // A result of 0 means the memory size could not be detected; in that case the configured
        // mode is kept.
        if (availableMemoryBytes <= 0 || availableMemoryBytes >= AutoLowMemoryThresholdBytes)
        {
            return;
        }

        _config.LowMemoryMode = true;
        OnLog($"[Memory] Auto-enabled low-memory mode for startup because detected memory budget is {FormatBytes(availableMemoryBytes)} (< 2 GB). Save lowMemoryMode=false to keep it disabled.");
    }

    /// <summary>
    /// Picks a snapshot budget only when none was chosen explicitly and the config has none above
    /// 0; undetectable memory leaves the budget at its configured value.
    /// </summary>
    private void ApplyAutomaticImmichSnapshotMemoryBudgetDefaultIfNeeded()
    {
        if (_hasExplicitImmichSnapshotMemoryBudgetPreference || _config.ImmichSnapshotMemoryBudgetMb > 0)
        {
            return;
        }

        var availableMemoryBytes = GetDetectedAvailableMemoryBytes();
        if (availableMemoryBytes <= 0)
        {
            return;
        }

        _config.ImmichSnapshotMemoryBudgetMb = RecommendImmichSnapshotMemoryBudgetMb(availableMemoryBytes);
        OnLog($"[Immich] Auto-selected snapshot memory budget {_config.ImmichSnapshotMemoryBudgetMb} MB for detected memory budget {FormatBytes(availableMemoryBytes)}.");
    }

    /// <summary>
    /// Maps detected memory to a budget tier: below 2 GiB gives 8 MB, below 4 GiB 16, below 8 GiB
    /// 32, below 16 GiB 64, and anything larger 96. Example: 6 GiB falls in the third tier and
    /// yields 32 MB.
    /// </summary>
    private static int RecommendImmichSnapshotMemoryBudgetMb(long detectedMemoryBytes)
    {
        if (detectedMemoryBytes < AutoLowMemoryThresholdBytes) return 8;
        if (detectedMemoryBytes < 4L * 1024 * 1024 * 1024) return 16;
        if (detectedMemoryBytes < 8L * 1024 * 1024 * 1024) return 32;
        if (detectedMemoryBytes < 16L * 1024 * 1024 * 1024) return 64;
        return 96;
    }

    /// <summary>
    /// Takes the GC's total available memory, which reflects a container memory limit when one
    /// applies; falls back to the high-memory-load threshold; returns 0 when neither is a usable
    /// positive value below long.MaxValue.
    /// </summary>
    private static long GetDetectedAvailableMemoryBytes()
    {
        var info = GC.GetGCMemoryInfo();
        if (info.TotalAvailableMemoryBytes > 0 && info.TotalAvailableMemoryBytes < long.MaxValue)
        {
            return info.TotalAvailableMemoryBytes;
        }

        if (info.HighMemoryLoadThresholdBytes > 0 && info.HighMemoryLoadThresholdBytes < long.MaxValue)
        {
            return info.HighMemoryLoadThresholdBytes;
        }

        return 0;
    }

    /// <summary>
    /// Picks the unit from the floor of log base 1024, capped at TB, with one optional decimal.
    /// Example: 1,610,612,736 bytes gives log ≈ 3.06, index 3, value 1.5, output "1.5 GB". Zero or
    /// negative input prints "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
        var index = Math.Min((int)Math.Floor(Math.Log(bytes, 1024)), suffixes.Length - 1);
        var value = bytes / Math.Pow(1024, index);
        return $"{value:0.#} {suffixes[index]}";
    }

    /// <summary>
    /// Writes the runtime subset of the config to the settings file, creating .fsdata when missing.
    /// Errors are logged, not thrown, so a read-only root does not make UpdateConfig or the
    /// settings endpoints fail.
    /// </summary>
    private void TryPersistRuntimeSettings()
    {
        try
        {
            var path = GetRuntimeSettingsPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The values are clamped the same way as on load, so a file written here always reads
            // back unchanged. The snapshot budget is saved only when explicit, so an auto-chosen
            // budget is not stored as if it were a user choice.
            var snapshot = new PersistedRuntimeSettings
            {
                // 0 = auto (derive from host memory); see TryLoadPersistedRuntimeSettings.
                MemorySoftLimitMb = Math.Max(0, _config.MemorySoftLimitMb),
                MemoryTrimThresholdPercent = Math.Clamp(_config.MemoryTrimThresholdPercent, 50, 98),
                MemoryMonitorIntervalSeconds = Math.Clamp(_config.MemoryMonitorIntervalSeconds, 5, 300),
                LowMemoryMode = _config.LowMemoryMode,
                LowMemoryModePreferenceSet = _hasExplicitLowMemoryModePreference,
                ImmichSnapshotMemoryBudgetMb = _hasExplicitImmichSnapshotMemoryBudgetPreference
                    ? Math.Max(0, _config.ImmichSnapshotMemoryBudgetMb)
                    : 0,
                ImmichSnapshotMemoryBudgetPreferenceSet = _hasExplicitImmichSnapshotMemoryBudgetPreference,
                BitwardenCompatibilityEnabled = _config.BitwardenCompatibilityEnabled,
                BitwardenAllowRegistration = _config.BitwardenAllowRegistration
            };

            var json = JsonSerializer.Serialize(snapshot, RuntimeSettingsJson);
            // The whole file is replaced on each save; concurrent saves from different requests
            // write complete snapshots, with the last one remaining.
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            OnLog($"[WARNING] Failed to persist runtime settings: {ex.Message}");
        }
    }

    /// <summary>
    /// The file lives under the root directory, so pointing RootDirectory elsewhere also changes
    /// which saved settings are loaded on the next construction.
    /// </summary>
    private string GetRuntimeSettingsPath()
    {
        return Path.Combine(_config.RootDirectory, ".fsdata", "runtime-settings.json");
    }

    /// <summary>
    /// Creates the Bitwarden module at most once per server instance and forwards its log messages
    /// through this server.
    /// </summary>
    private void EnsureBitwardenModule()
    {
        if (_bitwardenModule != null)
        {
            return;
        }

        // Restricted registration takes a file server user's e-mail only from a request signed in as that user.
        _bitwardenModule = new BitwardenModule(_config, _userManager.HasUser,
            (ctx, email) => _userManager.ValidateSession(HttpHelpers.GetSessionToken(ctx.Request))?.Username == email);
        _bitwardenModule.LogMessage += (_, msg) => LogMessage?.Invoke(this, msg);
    }

    /// <summary>
    /// JSON shape of runtime-settings.json, read and written with camelCase names. The nullable
    /// flags let the loader tell an absent field from an explicit false.
    /// </summary>
    private sealed class PersistedRuntimeSettings
    {
        public int MemorySoftLimitMb { get; set; }
        public int MemoryTrimThresholdPercent { get; set; }
        public int MemoryMonitorIntervalSeconds { get; set; }
        public bool LowMemoryMode { get; set; }
        public bool? LowMemoryModePreferenceSet { get; set; }
        public int ImmichSnapshotMemoryBudgetMb { get; set; }
        public bool? ImmichSnapshotMemoryBudgetPreferenceSet { get; set; }
        public bool? BitwardenCompatibilityEnabled { get; set; }
        public bool? BitwardenAllowRegistration { get; set; }
    }

    /// <summary>
    /// Accepts contexts until cancellation or until the listener stops. Each request runs on its
    /// own thread-pool task and is not awaited, so requests are served concurrently and a slow
    /// handler does not block accepting.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // The token only keeps a task from starting once cancellation is requested;
                // requests already running finish normally.
                _ = Task.Run(() => HandleRequestAsync(context), cancellationToken);
            }
            catch (HttpListenerException)
            {
                // GetContextAsync fails with this exception or ObjectDisposedException when Stop
                // or Close shuts the listener, which ends the loop; any other exception is
                // reported and the loop keeps accepting.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }
    }

    /// <summary>
    /// Runs one request through a fixed pipeline: loopback gate, security headers, rate limiting,
    /// then branches that need no session (login, scripts, vault, Bitwarden, Immich, share and
    /// public links), then authentication, forced password change, root-path redirect, WebSocket,
    /// and finally API or web dispatch. Moving a branch above or below the auth block changes
    /// whether it needs a session.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        // The GUID keys this request's entry in _requestUsers, linking the authenticated user to
        // HandleApiRequestAsync without changing handler signatures.
        var requestId = Guid.NewGuid().ToString();
        try
        {
            var request = context.Request;
            var response = context.Response;

            if (_loopbackOnly)
            {
                var address = request.RemoteEndPoint?.Address;
                if (address == null || !IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address))
                {
                    response.StatusCode = 403;
                    response.Close();
                    return;
                }
            }

            // When UseProductionAssets is on, static assets live on a CDN —
            // extend the CSP's connect-src so browser XHR/WebSocket calls to same-origin
            // /api and /ws still work regardless (those are covered by 'self').
            var cspConnectSrc = _config.UseProductionAssets && !string.IsNullOrWhiteSpace(_config.CdnBaseUrl)
                ? _config.CdnBaseUrl
                : null;
            // Headers are set before any branch, so every response, including errors and redirects
            // below, carries them.
            HttpHelpers.ApplySecurityHeaders(response, request.IsSecureConnection, cspConnectSrc);

            OnLog($"[REQ] {request.HttpMethod} {request.Url?.AbsolutePath}");
            // Rate limit API requests (180 req/min per IP)
            var reqPath = request.Url?.AbsolutePath ?? "/";
            // Only paths IsLocalApiRoute accepts are counted: "/api/fs/list" counts toward the
            // limit, while "/api/list", Immich paths and web pages do not.
            if (IsLocalApiRoute(reqPath))
            {
                if (IsRateLimited(request, out int retryAfter))
                {
                    response.StatusCode = 429;
                    response.Headers["Retry-After"] = retryAfter.ToString();
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Too many requests. Please try again shortly."));
                    return;
                }
            }

            // Handle /login URL specifically
            if (reqPath.Equals("/login", StringComparison.OrdinalIgnoreCase))
            {
                await _authHandlers.HandleLoginAsync(context);
                return;
            }

            // Handle /api/login alias for login
            if (reqPath.Equals("/api/login", StringComparison.OrdinalIgnoreCase))
            {
                await _authHandlers.HandleLoginAsync(context);
                return;
            }

            // Serve JS files before the auth check, independently of the production-assets flag.
            if (reqPath.StartsWith("/js/", StringComparison.OrdinalIgnoreCase))
            {
                // Scripts under /js/ go straight to the web handler with no session check, so the
                // login page and forced-password-change screen can load them.
                await HandleWebRequestAsync(context);
                return;
            }

            // Bitwarden/Vaultwarden compatibility — served on its own branded page (/vault),
            // separate from the main file manager UI. Only active when BitwardenCompatibilityEnabled is set.
            if (reqPath.Equals("/vault", StringComparison.OrdinalIgnoreCase) || reqPath.Equals("/bitwarden", StringComparison.OrdinalIgnoreCase))
            {
                // Both the flag and a created module are required; the flag alone after disabling,
                // or a module alone, are not enough.
                if (_config.BitwardenCompatibilityEnabled && _bitwardenModule != null)
                {
                    var vaultHtml = HtmlTemplate.GetBitwardenVaultPage(_config);
                    await HttpHelpers.SendHtmlAsync(response, vaultHtml);
                }
                else
                {
                    response.StatusCode = 404;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Bitwarden compatibility is disabled"));
                }
                return;
            }

            // The module decides from path and upper-cased method whether it owns the request;
            // when the feature is off, its paths fall through to the branches below.
            if (_config.BitwardenCompatibilityEnabled && _bitwardenModule != null && _bitwardenModule.CanHandle(reqPath, context.Request.HttpMethod.ToUpperInvariant()))
            {
                await _bitwardenModule.HandleAsync(context);
                return;
            }

            // Serve Immich server info at /.well-known/immich for auto-detection
            if (reqPath.Equals("/.well-known/immich", StringComparison.OrdinalIgnoreCase))
            {
                await _immichServerInfoHandlers.HandleWellKnownAsync(context);
                return;
            }

            // === Immich API Routes ===
            // These are handled BEFORE the auth check since the Immich mobile app
            // uses its own authentication via the Authorization header
            if ((reqPath.StartsWith("/api/server/", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/server/", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/auth/", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/users", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/users", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/admin", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/assets", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/assets", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/albums", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/albums", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/sync", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/sync", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/timeline", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/timeline", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/search", StringComparison.OrdinalIgnoreCase) &&
                 !reqPath.Equals("/api/search/advanced", StringComparison.OrdinalIgnoreCase) &&
                 !reqPath.Equals("/api/search/tags", StringComparison.OrdinalIgnoreCase) &&
                 !reqPath.Equals("/api/search/rating", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/search", StringComparison.OrdinalIgnoreCase) &&
                 !reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/people", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/people", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/faces", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/faces", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/memories", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/memories", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/tags", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/tags", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/notifications", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/notifications", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/sessions", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/sessions", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/partners", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/partners", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/stacks", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/stacks", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/duplicates", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/duplicates", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/trash", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/trash", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/jobs", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/jobs", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/activities", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/activities", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/shared-links", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/shared-links", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/libraries", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/libraries", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/map", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/map", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/view", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/view", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/download/", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/download/", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/system-config", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/system-config", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.StartsWith("/api/system-metadata", StringComparison.OrdinalIgnoreCase) ||
                 reqPath.StartsWith("/system-metadata", StringComparison.OrdinalIgnoreCase)) ||
                (reqPath.Equals("/.well-known/immich", StringComparison.OrdinalIgnoreCase)) ||
                reqPath.StartsWith("/socket.io", StringComparison.OrdinalIgnoreCase))
            {
                // These prefixes are matched without a separator, so "/api/assets" also catches
                // longer names starting with those letters. /api/tags and plain /api/users land
                // here, so the local routes of those names are reached only through the /api/fs/
                // forms, which the checks below normalize.
                await HandleImmichRequestAsync(context);
                return;
            }

            // Handle share links (/share/{token}) before auth since share links are public
            if (reqPath.StartsWith("/share/", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "/share/abc/" yields token "abc" and goes to the Immich shared-link
                // page; an empty token or one containing a dot, such as "abc.zip", goes to the
                // file share handler instead.
                var shareToken = reqPath.Substring("/share/".Length).Trim('/');
                if (!string.IsNullOrEmpty(shareToken) && !shareToken.Contains('.'))
                {
                    await _immichSharedLinksHandlers.HandleSharedLinkPageAsync(context, shareToken);
                    return;
                }
                else
                {
                    await _fileHandlers.HandleShareRequestAsync(context);
                    return;
                }
            }

            // Handle public download links (/public/{token}) before auth since public links bypass auth
            if (reqPath.StartsWith("/public/", StringComparison.OrdinalIgnoreCase))
            {
                await _publicLinkHandlers.HandlePublicLinkAccessAsync(context);
                return;
            }

            // Authentication check (only if auth is enabled)
            User? authenticatedUser = null;
            // Session token and validation come from HttpHelpers and UserManager; a null user with
            // anonymous access off ends the request here, and with anonymous access on continues
            // as the "anonymous" user built below.
            if (_config.EnableAuth)
            {
                // Extract session token from cookie
                var sessionToken = HttpHelpers.GetSessionToken(request);

                // Validate session
                authenticatedUser = _userManager.ValidateSession(sessionToken);

                if (authenticatedUser == null && !_config.AllowAnonymous)
                {
                    // Session not found or expired - redirect to login for web requests, 401 for API
                    if (reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 401;
                        await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Authentication required"));
                        return;
                    }

                    response.StatusCode = 302;
                    // Example: an expired session requesting "/docs" is sent to
                    // "/login?redirect=%2Fdocs"; the path is escaped so the login page can return
                    // to it.
                    response.Headers.Add("Location", "/login?redirect=" + Uri.EscapeDataString(reqPath));
                    response.Close();
                    return;
                }

                // Use session user if valid, otherwise fall back to anonymous if allowed
                authenticatedUser ??= new User
                {
                    Username = "anonymous",
                    Password = string.Empty,
                    Permissions = FilePermission.Admin,
                    IsActive = true
                };
            }
            else
            {
                // Auth disabled - no login required, just grant full access
                authenticatedUser = new User
                {
                    Username = "anonymous",
                    Password = string.Empty,
                    Permissions = FilePermission.Admin,
                    IsActive = true
                };
            }

            // Stored before the checks that follow so HandleApiRequestAsync can look it up by
            // requestId; the finally block removes it on every exit path.
            _requestUsers[requestId] = authenticatedUser;

            // Enforce forced password change: when the session user (not anonymous) is flagged
            // MustChangePassword, block every API/page except the surfaces needed to actually
            // perform the change (password change, logout, current user, JS assets and the login page).
            if (_config.EnableAuth && authenticatedUser is not null && !authenticatedUser.Username.Equals("anonymous", StringComparison.OrdinalIgnoreCase) && authenticatedUser.MustChangePassword)
            {
                // Both the /api/ and /api/fs/ forms are listed because normalization to /api/
                // happens later in HandleApiRequestAsync, and this check sees the raw path.
                var allowed =
                    reqPath.Equals("/api/user/change-password", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/api/fs/user/change-password", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/api/logout", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/api/fs/logout", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/api/user/current", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/api/fs/user/current", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.StartsWith("/js/", StringComparison.OrdinalIgnoreCase) ||
                    reqPath.Equals("/login", StringComparison.OrdinalIgnoreCase);

                if (!allowed)
                {
                    if (reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 403;
                        await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Password change required before continuing"));
                        return;
                    }

                    response.StatusCode = 302;
                    response.Headers.Add("Location", "/login?forcePasswordChange=1");
                    response.Close();
                    return;
                }
            }

            // For restricted users, redirect root web requests to their assigned path (no infinite loop)
            if (authenticatedUser != null && !string.IsNullOrEmpty(authenticatedUser.RootPath)
                && authenticatedUser.RootPath != "/" && !reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                && !reqPath.Equals("/ws/updates", StringComparison.OrdinalIgnoreCase))
            {
                var webPath = context.Request.QueryString["path"] ?? "/";
                if (!authenticatedUser.CanAccessPath(webPath))
                {
                    response.StatusCode = 302;
                    response.Headers.Add("Location", "/?path=" + Uri.EscapeDataString(authenticatedUser.RootPath));
                    response.Close();
                    return;
                }
            }

            if (reqPath.Equals("/ws/updates", StringComparison.OrdinalIgnoreCase))
            {
                // Runs after authentication and the forced-password and root-path checks, so the
                // WebSocket receives the resolved user.
                await _realtimeHandlers.HandleWebSocketAsync(context, authenticatedUser);
                return;
            }

            // Route to API or Web handler
            if (reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                await HandleApiRequestAsync(context, requestId);
            }
            else
            {
                await HandleWebRequestAsync(context);
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
            try
            {
                // UnauthorizedAccessException becomes 403, anything else 500, with the exception
                // message as the JSON error. The empty catch covers the case where the response
                // can no longer be written, for example when it was already closed.
                context.Response.StatusCode = ex is UnauthorizedAccessException ? 403 : 500;
                await HttpHelpers.SendJsonAsync(context.Response,
                    ApiResponse.Error(ex.Message));
            }
            catch { }
        }
        finally
        {
            _requestUsers.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Handles one /api request: normalizes /api/fs/ to /api/, finds the request's user, records
    /// the path to use for permission checks, rejects paths outside the user's area, then resolves
    /// the route, checks its permission and calls its handler.
    /// </summary>
    private async Task HandleApiRequestAsync(HttpListenerContext context, string requestId)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url?.AbsolutePath ?? "";
        var normalizedPath = NormalizeLocalApiPath(path);
        
        // Retrieve authenticated user from request state
        var currentUser = _requestUsers.GetValueOrDefault(requestId);

        // Extract file/folder path from query string for path-scoped permissions
        var permPath = request.QueryString["path"]
            ?? request.QueryString["filePath"]
            ?? request.QueryString["file"]
            ?? request.QueryString["targetPath"]
            ?? request.QueryString["sourcePath"]
            ?? request.QueryString["destPath"]
            ?? request.QueryString["destinationPath"]
            ?? request.QueryString["from"]
            ?? request.QueryString["to"];
        // AsyncLocal keeps the value inside this request's async flow, so concurrent requests do
        // not see each other's path in HasPermission.
        _currentPermissionPath.Value = permPath;
        _fileHandlers.SetRequestActor(currentUser?.Username);

        // Path-access defense: when the request carries file paths, the user must be
        // able to reach each of them (own RootPath or the private /__private_<username> area).
        foreach (var pathKey in new[] { "path", "filePath", "file", "targetPath", "sourcePath", "destPath", "destinationPath", "from", "to" })
        {
            var checkPath = request.QueryString[pathKey];
            if (!string.IsNullOrEmpty(checkPath) && !await CheckPathAccess(context, currentUser, checkPath))
                return;
        }

        // Route matching
        var match = _localApiRoutes.Resolve(request.HttpMethod, normalizedPath);
        switch (match.Kind)
        {
            case RouteMatchKind.Found:
                var route = match.Route!;
                // Check permissions
                if (route.RequiredPermission.HasValue && !HasPermission(currentUser, route.RequiredPermission.Value))
                {
                    response.StatusCode = 403;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Insufficient permissions"));
                    return;
                }
                await route.Handler(context, currentUser);
                break;
            case RouteMatchKind.MethodNotAllowed:
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                break;
            default:
                response.StatusCode = 404;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("API endpoint not found"));
                break;
        }
    }

    /// <summary>
    /// Registers the local API against paths already normalized from /api/fs/ to /api/. The second
    /// argument is the permission HandleApiRequestAsync requires, and null means none is checked
    /// there. Map binds one HTTP method, so a path such as /api/version carries a different handler
    /// and permission per method.
    /// </summary>
    private IReadOnlyList<RouteDefinition> BuildLocalApiRoutes()
    {
        var builder = new RouteTableBuilder();

        // Local API Routes
        builder.MapAnyMethod("/api/logout", null, (ctx, user) => _authHandlers.HandleLogoutAsync(ctx));
        builder.MapAnyMethod("/api/user/current", null, (ctx, user) => _authHandlers.HandleCurrentUserAsync(ctx, user));
        builder.MapAnyMethod("/api/user/change-password", null, (ctx, user) => _authHandlers.HandleChangePasswordAsync(ctx, user));
        builder.MapAnyMethod("/api/users", null, (ctx, user) => _authHandlers.HandleUsersAsync(ctx, user));
        
        builder.MapAnyMethod("/api/cache/stats", null, (ctx, user) => _cacheHandlers.HandleCacheStatsAsync(ctx));
        builder.MapAnyMethod("/api/cache/clear", null, (ctx, user) => _cacheHandlers.HandleCacheClearAsync(ctx, user));

        // FFmpeg thumbnail generation API (FEAT-F19)
        builder.MapAnyMethod("/api/ffmpeg/status", FilePermission.View, (ctx, user) => _ffmpegHandlers.HandleStatusAsync(ctx));
        builder.MapAnyMethod("/api/ffmpeg/generate-thumbnails", FilePermission.Admin, (ctx, user) => _ffmpegHandlers.HandleGenerateThumbnailsAsync(ctx));
        builder.MapAnyMethod("/api/ffmpeg/gen-progress", FilePermission.View, (ctx, user) => _ffmpegHandlers.HandleGenProgressAsync(ctx));
        builder.MapAnyMethod("/api/ffmpeg/download", FilePermission.Admin, (ctx, user) => _ffmpegHandlers.HandleDownloadAsync(ctx));
        
        builder.MapAnyMethod("/api/search/advanced", FilePermission.View, (ctx, user) => _searchAndPreviewHandlers.HandleAdvancedSearchAsync(ctx));
        builder.MapAnyMethod("/api/preview/info", FilePermission.View, (ctx, user) => _searchAndPreviewHandlers.HandlePreviewInfoAsync(ctx));
        builder.MapAnyMethod("/api/preview/text", FilePermission.View, (ctx, user) => _searchAndPreviewHandlers.HandleTextPreviewAsync(ctx));
        builder.MapAnyMethod("/api/preview/thumbnail", FilePermission.View, (ctx, user) => _searchAndPreviewHandlers.HandleThumbnailAsync(ctx));
        
        builder.MapAnyMethod("/api/list", FilePermission.View, (ctx, user) => _fileHandlers.HandleListAsync(ctx, user));
        builder.MapAnyMethod("/api/upload", FilePermission.Upload, (ctx, user) => _fileHandlers.HandleUploadAsync(ctx));
        builder.MapAnyMethod("/api/download", FilePermission.Download, (ctx, user) => _fileHandlers.HandleDownloadAsync(ctx));
        builder.MapAnyMethod("/api/createfolder", FilePermission.CreateFolder, (ctx, user) => _fileHandlers.HandleCreateFolderAsync(ctx));
        builder.MapAnyMethod("/api/delete", FilePermission.Delete, (ctx, user) => _fileHandlers.HandleDeleteAsync(ctx));
        builder.MapAnyMethod("/api/rename", FilePermission.Rename, (ctx, user) => _fileHandlers.HandleRenameAsync(ctx));
        builder.MapAnyMethod("/api/copy", FilePermission.Rename, (ctx, user) => _fileHandlers.HandleCopyAsync(ctx));
        builder.MapAnyMethod("/api/cut", FilePermission.Rename, (ctx, user) => _fileHandlers.HandleCutAsync(ctx));
        builder.MapAnyMethod("/api/paste", FilePermission.Upload, (ctx, user) => _fileHandlers.HandlePasteAsync(ctx));
        builder.MapAnyMethod("/api/share", FilePermission.Share, (ctx, user) => _fileHandlers.HandleShareAsync(ctx));
        
        builder.MapAnyMethod("/api/search", FilePermission.View, (ctx, user) => _fileHandlers.HandleSearchAsync(ctx));
        builder.MapAnyMethod("/api/stats", FilePermission.View, (ctx, user) => _fileHandlers.HandleStatsAsync(ctx));
        
        // Analytics endpoints (FEAT-F8)
        builder.MapAnyMethod("/api/analytics/storage", FilePermission.View, (ctx, user) => _fileHandlers.HandleStorageAnalyticsAsync(ctx));
        
        // Activity/Audit Log endpoints (FEAT-F9)
        builder.MapAnyMethod("/api/activity/recent", FilePermission.View, (ctx, user) => _fileHandlers.HandleRecentActivityAsync(ctx));
        builder.MapAnyMethod("/api/activity/export", FilePermission.View, (ctx, user) => _fileHandlers.HandleExportActivityAsync(ctx));
        builder.MapAnyMethod("/api/activity/summary", FilePermission.View, (ctx, user) => _fileHandlers.HandleActivitySummaryAsync(ctx));
        
        builder.MapAnyMethod("/api/file/content", FilePermission.View, (ctx, user) => _fileHandlers.HandleGetFileContentAsync(ctx));
        builder.MapAnyMethod("/api/file/save", FilePermission.Upload, (ctx, user) => _fileHandlers.HandleSaveFileContentAsync(ctx));
        
        // Public link management
        builder.MapAnyMethod("/api/publiclink/create", FilePermission.Share, (ctx, user) => _publicLinkHandlers.HandleCreatePublicLinkAsync(ctx, user));
        builder.MapAnyMethod("/api/publiclink/list", FilePermission.View, (ctx, user) => _publicLinkHandlers.HandleListPublicLinksAsync(ctx, user));
        builder.MapAnyMethod("/api/publiclink/info", FilePermission.View, (ctx, user) => _publicLinkHandlers.HandleGetPublicLinkInfoAsync(ctx, user));
        builder.MapAnyMethod("/api/publiclink/delete", FilePermission.Share, (ctx, user) => _publicLinkHandlers.HandleDeletePublicLinkAsync(ctx, user));
        builder.MapAnyMethod("/api/publiclink/cleanup", FilePermission.Admin, (ctx, user) => _publicLinkHandlers.HandleCleanupPublicLinksAsync(ctx, user));

        // Smart Collections — dynamic, rule-based views over shared data.
        builder.MapAnyMethod("/api/collections/list", FilePermission.View, (ctx, user) => _collectionHandlers.HandleListAsync(ctx));
        builder.MapAnyMethod("/api/collections/create", FilePermission.Upload, (ctx, user) => _collectionHandlers.HandleCreateAsync(ctx));
        builder.MapAnyMethod("/api/collections/delete", FilePermission.Delete, (ctx, user) => _collectionHandlers.HandleDeleteAsync(ctx));
        builder.MapAnyMethod("/api/collections/query", FilePermission.View, (ctx, user) => _collectionHandlers.HandleQueryAsync(ctx));

        // Retention Policies (admin-only)
        builder.MapAnyMethod("/api/retention/policy", FilePermission.Admin, async (ctx, user) =>
        {
            // Any method other than PUT, including POST or DELETE, reads the policy.
            if (ctx.Request.HttpMethod == "PUT")
                await _retentionHandlers.HandleSetPolicyAsync(ctx);
            else
                await _retentionHandlers.HandleGetPolicyAsync(ctx);
        });
        builder.MapAnyMethod("/api/retention/apply", FilePermission.Admin, (ctx, user) => _retentionHandlers.HandleApplyAsync(ctx));

        // Bitwarden compatibility feature toggle (admin-only)
        builder.MapAnyMethod("/api/bitwarden/settings", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            if (request.HttpMethod == "GET")
            {
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                {
                    enabled = _config.BitwardenCompatibilityEnabled,
                    allowRegistration = _config.BitwardenAllowRegistration,
                    notificationsHubEnabled = _config.BitwardenNotificationsHubEnabled,
                    vaultPath = "/vault"
                }));
            }
            else if (request.HttpMethod == "PUT")
            {
                var body = await HttpHelpers.ReadJsonAsync<Dictionary<string, JsonElement>>(request) ?? new();
                // Keys missing from the body, or whose values are neither booleans nor
                // "true"/"false" strings, keep their current value through GetBoolValue's
                // fallback.
                _config.BitwardenCompatibilityEnabled = GetBoolValue(body, "enabled", _config.BitwardenCompatibilityEnabled);
                _config.BitwardenAllowRegistration = GetBoolValue(body, "allowRegistration", _config.BitwardenAllowRegistration);
                _config.BitwardenNotificationsHubEnabled = GetBoolValue(body, "notificationsHubEnabled", _config.BitwardenNotificationsHubEnabled);
                if (_config.BitwardenCompatibilityEnabled)
                {
                    EnsureBitwardenModule();
                }
                // PersistedRuntimeSettings holds enabled and allowRegistration;
                // notificationsHubEnabled is changed on the live config only.
                TryPersistRuntimeSettings();
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new
                {
                    enabled = _config.BitwardenCompatibilityEnabled,
                    allowRegistration = _config.BitwardenAllowRegistration,
                    notificationsHubEnabled = _config.BitwardenNotificationsHubEnabled,
                    vaultPath = "/vault"
                }));
            }
            else
            {
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
            }
        });

        // RBAC — full CRUD on path-scoped permission rules (admin-only)
        builder.MapAnyMethod("/api/rbac/list", FilePermission.Admin, (ctx, user) => _rbacHandlers.HandleListAsync(ctx));
        builder.MapAnyMethod("/api/rbac/set", FilePermission.Admin, (ctx, user) => _rbacHandlers.HandleSetAsync(ctx));
        builder.MapAnyMethod("/api/rbac/delete", FilePermission.Admin, (ctx, user) => _rbacHandlers.HandleDeleteAsync(ctx));
        builder.MapAnyMethod("/api/rbac/resolve", FilePermission.Admin, (ctx, user) => _rbacHandlers.HandleResolveAsync(ctx, _userManager));
        
        // Webhooks / automation hooks (admin-only)
        builder.MapAnyMethod("/api/webhooks/list", FilePermission.Admin, (ctx, user) => _webhookHandlers.HandleListAsync(ctx));
        builder.MapAnyMethod("/api/webhooks/create", FilePermission.Admin, (ctx, user) => _webhookHandlers.HandleCreateAsync(ctx));
        builder.MapAnyMethod("/api/webhooks/delete", FilePermission.Admin, (ctx, user) => _webhookHandlers.HandleDeleteAsync(ctx));
        builder.MapAnyMethod("/api/webhooks/test", FilePermission.Admin, (ctx, user) => _webhookHandlers.HandleTestAsync(ctx));
        builder.MapAnyMethod("/api/webhooks/toggle", FilePermission.Admin, (ctx, user) => _webhookHandlers.HandleToggleAsync(ctx));

        builder.MapAnyMethod("/api/backup/providers/list", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleListProvidersAsync(ctx));
        builder.MapAnyMethod("/api/backup/providers/upsert", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleUpsertProviderAsync(ctx));
        builder.MapAnyMethod("/api/backup/providers/delete", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleDeleteProviderAsync(ctx));
        builder.MapAnyMethod("/api/backup/providers/test", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleTestProviderAsync(ctx));
        builder.MapAnyMethod("/api/backup/run", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleRunBackupAsync(ctx));
        builder.MapAnyMethod("/api/backup/restore", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleRestoreAsync(ctx));
        builder.MapAnyMethod("/api/backup/snapshots", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleListSnapshotsAsync(ctx));
        builder.MapAnyMethod("/api/backup/jobs/get", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleGetJobAsync(ctx));
        builder.MapAnyMethod("/api/backup/jobs/list", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleListJobsAsync(ctx));
        builder.MapAnyMethod("/api/backup/automation/get", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleGetAutomationSettingsAsync(ctx));
        builder.MapAnyMethod("/api/backup/automation/update", FilePermission.Admin, (ctx, user) => _backupHandlers.HandleUpdateAutomationSettingsAsync(ctx));

        // Bulk operations (FEAT-F10)
        builder.MapAnyMethod("/api/bulk/delete", FilePermission.Delete, (ctx, user) => _bulkHandlers.HandleBulkDeleteAsync(ctx));
        builder.MapAnyMethod("/api/bulk/move", FilePermission.Rename, (ctx, user) => _bulkHandlers.HandleBulkMoveAsync(ctx));
        builder.MapAnyMethod("/api/bulk/copy", FilePermission.Upload, (ctx, user) => _bulkHandlers.HandleBulkCopyAsync(ctx));
        builder.MapAnyMethod("/api/bulk/download", FilePermission.Download, (ctx, user) => _bulkHandlers.HandleBulkDownloadAsync(ctx));
        
        // Bulk zipandshare endpoint (for creating shareable download links from multiple files)
        builder.MapAnyMethod("/api/bulk/share", FilePermission.Share, (ctx, user) => _bulkHandlers.HandleBulkShareAsync(ctx, user));
        builder.MapAnyMethod("/api/bulk/zipandshare", FilePermission.Share, (ctx, user) => _bulkHandlers.HandleBulkZipAndShareAsync(ctx, user));
        
        // Recycle bin endpoints
        builder.MapAnyMethod("/api/recycle", FilePermission.View, (ctx, user) => _recycleBinHandlers.HandleRecycleBinAsync(ctx));
        builder.MapAnyMethod("/api/recycle/restore", FilePermission.Upload, (ctx, user) => _recycleBinHandlers.HandleRestoreFromRecycleBinAsync(ctx));
        builder.MapAnyMethod("/api/recycle/delete", FilePermission.Delete, (ctx, user) => _recycleBinHandlers.HandlePermanentDeleteAsync(ctx));
        builder.MapAnyMethod("/api/recycle/empty", FilePermission.Delete, (ctx, user) => _recycleBinHandlers.HandleEmptyRecycleBinAsync(ctx));
        
        // File Version Control API (FEAT-F11) - Diff & Versioning
        builder.MapAnyMethod("/api/versions", FilePermission.View, (ctx, user) => _diffHandlers.HandleGetVersionsAsync(ctx));
        builder.Map("GET", "/api/version", FilePermission.View, (ctx, user) => _diffHandlers.HandleGetVersionAsync(ctx));
        builder.Map("POST", "/api/version", FilePermission.Upload, (ctx, user) => _diffHandlers.HandleSaveVersionAsync(ctx));
        builder.Map("DELETE", "/api/version", FilePermission.Delete, (ctx, user) => _diffHandlers.HandleDeleteVersionsAsync(ctx));
        builder.MapAnyMethod("/api/diff", FilePermission.View, (ctx, user) => _diffHandlers.HandleGetDiffAsync(ctx));
        builder.MapAnyMethod("/api/diff/current", FilePermission.View, (ctx, user) => _diffHandlers.HandleCompareCurrentAsync(ctx));
        
        // Archive Format Support API (FEAT-F12) - ZIP, RAR, 7Z, TAR
        builder.MapAnyMethod("/api/archive/create", FilePermission.Download, (ctx, user) => _archiveHandlers.HandleCreateArchive(ctx, user));
        builder.MapAnyMethod("/api/archive/extract", FilePermission.Upload, (ctx, user) => _archiveHandlers.HandleExtractArchive(ctx, user));
        builder.MapAnyMethod("/api/archive/preview", FilePermission.View, (ctx, user) => _archiveHandlers.HandlePreviewArchive(ctx, user));
        builder.MapAnyMethod("/api/archive/cleanup", FilePermission.Admin, (ctx, user) => _archiveHandlers.HandleCleanupArchives(ctx, user));
        builder.MapAnyMethod("/api/archive/status", FilePermission.View, (ctx, user) => _archiveHandlers.HandleStatusAsync(ctx));
        
        // File Tagging API (FEAT-F13)
        builder.Map("GET", "/api/tags", FilePermission.View, (ctx, user) => _tagHandlers.HandleGetAllTags(ctx, user));
        builder.Map("POST", "/api/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleCreateTag(ctx, user));
        builder.Map("DELETE", "/api/tags", FilePermission.Delete, (ctx, user) => _tagHandlers.HandleDeleteTag(ctx, user));
        
        // File Metadata APIs
        builder.MapAnyMethod("/api/metadata", FilePermission.View, (ctx, user) => _tagHandlers.HandleGetMetadata(ctx, user));
        builder.Map("POST", "/api/metadata/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleAddTags(ctx, user));
        builder.Map("DELETE", "/api/metadata/tags", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleRemoveTags(ctx, user));
        builder.MapAnyMethod("/api/metadata/rating", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleSetRating(ctx, user));
        builder.MapAnyMethod("/api/metadata/notes", FilePermission.Upload, (ctx, user) => _tagHandlers.HandleSetNotes(ctx, user));
        
        // File Search by Tags/Rating
        builder.MapAnyMethod("/api/search/tags", FilePermission.View, (ctx, user) => _tagHandlers.HandleSearchByTags(ctx, user));
        builder.MapAnyMethod("/api/search/rating", FilePermission.View, (ctx, user) => _tagHandlers.HandleSearchByRating(ctx, user));
        
        // Full-Text Search API (FEAT-F14)
        builder.MapAnyMethod("/api/fulltext/search", FilePermission.View, (ctx, user) => _fullTextSearchHandlers.HandleFullTextSearchAsync(ctx, user));
        builder.MapAnyMethod("/api/fulltext/index", FilePermission.View, (ctx, user) => _fullTextSearchHandlers.HandleIndexFileAsync(ctx, user));
        builder.MapAnyMethod("/api/fulltext/index/clear", FilePermission.Admin, (ctx, user) => _fullTextSearchHandlers.HandleClearIndexAsync(ctx, user));
        builder.MapAnyMethod("/api/fulltext/supported", null, (ctx, user) => _fullTextSearchHandlers.HandleGetSupportedTypesAsync(ctx, user));

        // Encrypted Folder API (FEAT-F17)
        builder.MapAnyMethod("/api/private/autotoken", null, (ctx, user) => _encryptedFolderHandlers.HandleAutoUnlockPrivateAsync(ctx, user));
        builder.MapAnyMethod("/api/encryptedfolder/create", FilePermission.CreateFolder, (ctx, user) => _encryptedFolderHandlers.HandleCreateEncryptedFolderAsync(ctx, user));
        builder.MapAnyMethod("/api/encryptedfolder/unlock", null, (ctx, user) => _encryptedFolderHandlers.HandleUnlockAsync(ctx, user));
        builder.MapAnyMethod("/api/encryptedfolder/download", FilePermission.Download, (ctx, user) => _encryptedFolderHandlers.HandleDecryptedDownloadAsync(ctx, user));
        builder.MapAnyMethod("/api/encryptedfolder/upload", FilePermission.Upload, (ctx, user) => _encryptedFolderHandlers.HandleEncryptedUploadAsync(ctx, user));
        // File content read/write in an unlocked encrypted folder.
        builder.MapAnyMethod("/api/encryptedfolder/filecontent", FilePermission.View, (ctx, user) => _encryptedFolderHandlers.HandleGetDecryptedContentAsync(ctx, user));
        builder.MapAnyMethod("/api/encryptedfolder/savefilecontent", FilePermission.Upload, (ctx, user) => _encryptedFolderHandlers.HandleSaveEncryptedContentAsync(ctx, user));

        // Task Management API (FEAT-F15)
        builder.MapAnyMethod("/api/task/view", FilePermission.View, (ctx, user) => _taskHandlers.HandleViewTaskBoardAsync(ctx, user));
        builder.MapAnyMethod("/api/task/save", FilePermission.Upload, (ctx, user) => _taskHandlers.HandleSaveTaskBoardAsync(ctx, user));
        builder.MapAnyMethod("/api/task/users", FilePermission.View, (ctx, user) => _taskHandlers.HandleGetUsersAsync(ctx, user));
        
        // Document Viewer API - PDF, Word, Excel, Presentation preview (enhanced)
        builder.MapAnyMethod("/api/document/preview", FilePermission.View, (ctx, user) => _documentViewerHandlers.HandleGetDocumentPreviewAsync(ctx, user));
        builder.MapAnyMethod("/api/document/view", FilePermission.View, (ctx, user) => _documentViewerHandlers.HandleViewDocumentAsync(ctx, user));
        
        // Ping endpoint for server discovery
        builder.MapAnyMethod("/api/ping", null, (ctx, user) => HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Ok("pong")));

        // Span/disk management (admin)
        builder.Map("GET", "/api/storage/disks/threshold", FilePermission.Admin, async (ctx, user) =>
        {
            var min = _fileService.Router.MinFreeBytes;
            // Also reports the threshold in GB with two decimals. Example: 5,368,709,120 bytes
            // gives 5.0.
            await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<object>.Ok(new { minFreeBytes = min, minFreeGb = Math.Round(min / 1_073_741_824.0, 2) }));
        });

        builder.Map("POST", "/api/storage/disks/threshold", FilePermission.Admin, async (ctx, user) =>
        {
            using var trReader = new StreamReader(ctx.Request.InputStream);
            var trBody = await trReader.ReadToEndAsync();
            var trOpts = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(trBody);
            // The body needs a numeric minFreeBytes that fits in a long; otherwise the reply is
            // 400 and the router's threshold and saved value stay unchanged.
            if (trOpts != null && trOpts.TryGetValue("minFreeBytes", out var trVal) && trVal.TryGetInt64(out var trMin))
            {
                _fileService.Router.MinFreeBytes = trMin;
                // The new threshold is written to disk right after being set so it survives a
                // restart.
                _fileService.Router.PersistThreshold();
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Ok("updated"));
            }
            else
            {
                ctx.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("minFreeBytes (integer) required"));
            }
        });

        builder.Map("GET", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
        {
            var disks = _fileService.Router.GetDiskInfoList();
            await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<List<SpanDiskInfo>>.Ok(disks));
        });

        builder.Map("POST", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
        {
            using var diskReader = new StreamReader(ctx.Request.InputStream);
            var diskBody = await diskReader.ReadToEndAsync();
            var diskBodyDoc = JsonSerializer.Deserialize<Dictionary<string, string>>(diskBody);
            var addPath = diskBodyDoc?.GetValueOrDefault("path");
            if (string.IsNullOrWhiteSpace(addPath))
            {
                ctx.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("path required"));
                return;
            }
            // AddSpanRoot returns false for a path that is already registered or invalid; the
            // reply then carries an error message without changing the status code.
            var ok = _fileService.Router.AddSpanRoot(addPath);
            await HttpHelpers.SendJsonAsync(ctx.Response, ok
                ? ApiResponse.Ok("added")
                : ApiResponse.Error("already registered or invalid path"));
        });

        builder.Map("DELETE", "/api/storage/disks", FilePermission.Admin, async (ctx, user) =>
        {
            using var diskReader = new StreamReader(ctx.Request.InputStream);
            var diskBody = await diskReader.ReadToEndAsync();
            var diskBodyDoc = JsonSerializer.Deserialize<Dictionary<string, string>>(diskBody);
            var removePath = diskBodyDoc?.GetValueOrDefault("path");
            if (string.IsNullOrWhiteSpace(removePath))
            {
                ctx.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse.Error("path required"));
                return;
            }
            var ok = _fileService.Router.RemoveSpanRoot(removePath);
            await HttpHelpers.SendJsonAsync(ctx.Response, ok
                ? ApiResponse.Ok("removed")
                : ApiResponse.Error("path not found"));
        });

        builder.Map("GET", "/api/storage/memory", FilePermission.Admin, async (ctx, user) =>
        {
            var memoryStatus = _memoryPressureService.GetStatus();
            await HttpHelpers.SendJsonAsync(ctx.Response, ApiResponse<MemoryPressureStatus>.Ok(memoryStatus));
        });

        // The explicit-preference flags are set before UpdateConfig, because UpdateConfig saves
        // the runtime settings and those flags decide what is written. Sending "lowMemoryMode"
        // marks that mode explicit whether true or false; a budget of 0 clears its explicit flag
        // so the next start auto-selects a budget again.
        builder.Map("PUT", "/api/storage/memory", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            var body = await HttpHelpers.ReadJsonAsync<Dictionary<string, JsonElement>>(request) ?? new();
            // Values may be JSON numbers or numeric strings; each is clamped before use. Example:
            // {"memoryTrimThresholdPercent":120} stores 98, and a negative soft limit stores 0,
            // meaning the limit is derived from host memory.
            var memorySoftLimitMb = Math.Max(0, GetIntValue(body, "memorySoftLimitMb", _config.MemorySoftLimitMb));
            var memoryTrimThresholdPercent = Math.Clamp(GetIntValue(body, "memoryTrimThresholdPercent", _config.MemoryTrimThresholdPercent), 50, 98);
            var memoryMonitorIntervalSeconds = Math.Clamp(GetIntValue(body, "memoryMonitorIntervalSeconds", _config.MemoryMonitorIntervalSeconds), 5, 300);
            var lowMemoryMode = GetBoolValue(body, "lowMemoryMode", _config.LowMemoryMode);
            var immichSnapshotMemoryBudgetMb = Math.Max(0, GetIntValue(body, "immichSnapshotMemoryBudgetMb", _config.ImmichSnapshotMemoryBudgetMb));
            if (body.ContainsKey("lowMemoryMode"))
            {
                _hasExplicitLowMemoryModePreference = true;
            }
            if (body.ContainsKey("immichSnapshotMemoryBudgetMb"))
            {
                _hasExplicitImmichSnapshotMemoryBudgetPreference = immichSnapshotMemoryBudgetMb > 0;
            }
            UpdateConfig(cfg =>
            {
                cfg.MemorySoftLimitMb = memorySoftLimitMb;
                cfg.MemoryTrimThresholdPercent = memoryTrimThresholdPercent;
                cfg.MemoryMonitorIntervalSeconds = memoryMonitorIntervalSeconds;
                cfg.LowMemoryMode = lowMemoryMode;
                cfg.ImmichSnapshotMemoryBudgetMb = immichSnapshotMemoryBudgetMb;
            });
            // Triggers an evaluation right away so a lowered limit can trim at once; the result is
            // returned together with the new status.
            var memoryTrim = _memoryPressureService.EvaluateNow("settings-updated");
            await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new { memoryStatus = _memoryPressureService.GetStatus(), memoryTrim }));
        });

        // Same behaviour as the PUT handler above, so clients may update memory settings with
        // either method.
        builder.Map("POST", "/api/storage/memory", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            var body = await HttpHelpers.ReadJsonAsync<Dictionary<string, JsonElement>>(request) ?? new();
            var memorySoftLimitMb = Math.Max(0, GetIntValue(body, "memorySoftLimitMb", _config.MemorySoftLimitMb));
            var memoryTrimThresholdPercent = Math.Clamp(GetIntValue(body, "memoryTrimThresholdPercent", _config.MemoryTrimThresholdPercent), 50, 98);
            var memoryMonitorIntervalSeconds = Math.Clamp(GetIntValue(body, "memoryMonitorIntervalSeconds", _config.MemoryMonitorIntervalSeconds), 5, 300);
            var lowMemoryMode = GetBoolValue(body, "lowMemoryMode", _config.LowMemoryMode);
            var immichSnapshotMemoryBudgetMb = Math.Max(0, GetIntValue(body, "immichSnapshotMemoryBudgetMb", _config.ImmichSnapshotMemoryBudgetMb));
            if (body.ContainsKey("lowMemoryMode"))
            {
                _hasExplicitLowMemoryModePreference = true;
            }
            if (body.ContainsKey("immichSnapshotMemoryBudgetMb"))
            {
                _hasExplicitImmichSnapshotMemoryBudgetPreference = immichSnapshotMemoryBudgetMb > 0;
            }
            UpdateConfig(cfg =>
            {
                cfg.MemorySoftLimitMb = memorySoftLimitMb;
                cfg.MemoryTrimThresholdPercent = memoryTrimThresholdPercent;
                cfg.MemoryMonitorIntervalSeconds = memoryMonitorIntervalSeconds;
                cfg.LowMemoryMode = lowMemoryMode;
                cfg.ImmichSnapshotMemoryBudgetMb = immichSnapshotMemoryBudgetMb;
            });
            var memoryTrim = _memoryPressureService.EvaluateNow("settings-updated");
            await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new { memoryStatus = _memoryPressureService.GetStatus(), memoryTrim }));
        });

        // GET only. "?format=csv" streams the sample file; any other or missing format returns
        // file metadata as JSON.
        builder.MapAnyMethod("/api/storage/memory/log", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            if (request.HttpMethod != "GET")
            {
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                return;
            }

            var format = (request.QueryString["format"] ?? "json").ToLowerInvariant();
            if (format == "csv")
            {
                await SendMemoryTelemetryCsvAsync(response);
                return;
            }

            await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(BuildMemoryTelemetryInfo()));
        });

        // POST only; runs a trim at once regardless of the current pressure and returns what it
        // freed.
        builder.MapAnyMethod("/api/storage/memory/trim", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            if (request.HttpMethod != "POST")
            {
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                return;
            }

            var result = _memoryPressureService.TrimNow("manual-admin");
            await HttpHelpers.SendJsonAsync(response, ApiResponse<MemoryTrimResult>.Ok(result));
        });

        // GET reports index status; POST starts a prewarm, not blocking by default and clearing
        // memory after warm unless told otherwise; DELETE drops the in-memory index cache and
        // reports whether anything was cleared.
        builder.MapAnyMethod("/api/storage/search-index", FilePermission.Admin, async (ctx, user) =>
        {
            var request = ctx.Request;
            var response = ctx.Response;
            if (request.HttpMethod == "GET")
            {
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(_immichSearchHandlers.BuildSearchIndexStatus()));
            }
            else if (request.HttpMethod == "POST")
            {
                var body = await HttpHelpers.ReadJsonAsync<Dictionary<string, JsonElement>>(request) ?? new();
                var blockUntilComplete = GetBoolValue(body, "blockUntilComplete", false);
                var clearMemoryAfterWarm = GetBoolValue(body, "clearMemoryAfterWarm", true);
                _immichSearchHandlers.StartSearchIndexPrewarm(blockUntilComplete, clearMemoryAfterWarm);
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(_immichSearchHandlers.BuildSearchIndexStatus()));
            }
            else if (request.HttpMethod == "DELETE")
            {
                var cleared = _immichSearchHandlers.ClearSearchIndexMemoryCache();
                await HttpHelpers.SendJsonAsync(response, ApiResponse<object>.Ok(new { cleared, status = _immichSearchHandlers.BuildSearchIndexStatus() }));
            }
            else
            {
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
            }
        });

        return builder.Build();

    }

    /// <summary>
    /// Maps the /api/fs/ alias onto /api/ so one route table serves both. Example: "/api/fs/list"
    /// becomes "/api/list" and "/api/fs/" becomes "/api/". Blank input gives "", which the table
    /// does not resolve.
    /// </summary>
    private static string NormalizeLocalApiPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        if (path.StartsWith("/api/fs/", StringComparison.OrdinalIgnoreCase))
        {
            return "/api/" + path["/api/fs/".Length..];
        }

        return path;
    }

    /// <summary>
    /// Selects which paths count toward the rate limit: anything under /api/fs/ plus four exact
    /// paths, all compared case-insensitively.
    /// </summary>
    private static bool IsLocalApiRoute(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return path.StartsWith("/api/fs/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/logout", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/change-password", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/me", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads an integer from a parsed JSON body. Example: 42 or "42" give 42, while 3.5, true, or a
    /// number beyond int range return the fallback.
    /// </summary>
    private static int GetIntValue(Dictionary<string, JsonElement> body, string propertyName, int fallback)
    {
        if (body == null || !body.TryGetValue(propertyName, out var value)) return fallback;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue))
            return intValue;

        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsedValue))
            return parsedValue;

        return fallback;
    }

    /// <summary>
    /// Accepts JSON true/false or a string that bool.TryParse accepts, which ignores case, so
    /// "False" gives false; numbers such as 1 return the fallback.
    /// </summary>
    private static bool GetBoolValue(Dictionary<string, JsonElement> body, string propertyName, bool fallback)
    {
        if (body == null || !body.TryGetValue(propertyName, out var value)) return fallback;

        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.False) return false;
        if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsedValue)) return parsedValue;

        return fallback;
    }

    /// <summary>
    /// Fixed one-minute window with 180 requests allowed per client key. Example: the window opens
    /// at t0; by t0+20s the count is 180, so the next request is refused with Retry-After 40 and is
    /// not counted. The first request 60 or more seconds after t0 resets the count to 1.
    /// </summary>
    private bool IsRateLimited(HttpListenerRequest request, out int retryAfterSeconds)
    {
        var now = DateTime.UtcNow;
        retryAfterSeconds = 60;

        // The client address as ClientIp resolves it: X-Forwarded-For counts only from a loopback
        // proxy, and "unknown" when the endpoint is missing, so all such requests share one bucket.
        var clientKey = ClientIp.Get(request);

        lock (_rateLimitLock)
        {
            // Clean entries older than 2 minutes to prevent memory leak
            if (_rateLimits.Count > 4096)
            {
                foreach (var key in _rateLimits.Where(x => now - x.Value.WindowStart > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToList())
                    _rateLimits.TryRemove(key, out _);
            }

            if (!_rateLimits.TryGetValue(clientKey, out var info) || (now - info.WindowStart) >= TimeSpan.FromMinutes(1))
            {
                _rateLimits[clientKey] = (1, now);
                return false;
            }

            if (info.Count >= 180)
            {
                var remaining = now - info.WindowStart;
                // Seconds left in the current window, at least 1, so the header never advises an
                // immediate retry.
                retryAfterSeconds = Math.Max(1, 60 - (int)remaining.TotalSeconds);
                return true;
            }

            _rateLimits[clientKey] = (info.Count + 1, info.WindowStart);
            return false;
        }
    }

    // ========== Immich API Handlers ==========

    private async Task HandleImmichRequestAsync(HttpListenerContext context)
    {
        // Resolve the client's capabilities once per request.
        FileServerLib.Handlers.Immich.ImmichRequestContext.Set(FileServerLib.Handlers.Immich.ImmichClientCapabilities.ResolveFromRequest(context.Request));

        // The original-case path is kept alongside the lower-cased one because asset IDs are cut
        // from the original, while all comparisons use the lower-cased form.
        var path = context.Request.Url?.AbsolutePath ?? "";
        var pathLower = path.ToLowerInvariant();

        var authHeader = context.Request.Headers["Authorization"]
                       ?? context.Request.Headers["x-immich-token"]
                       ?? "NONE";
        var cookieHeader = context.Request.Headers["Cookie"] ?? "";
        var hasImmichCookie = cookieHeader.Contains("immich_access_token", StringComparison.OrdinalIgnoreCase);
        
        // The token value is replaced by "[redacted]", and only cookie names are joined for the
        // log, so no credential values are written to it.
        var authPreview = authHeader == "NONE" ? "NONE" : "[redacted]";
        var cookieNames = string.Join(";", cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('=')[0].Trim()));
        OnLog($"[IMMICH] {context.Request.HttpMethod} {path} | Auth: {authPreview} | Cookie[immich]={hasImmichCookie} | AllCookies={cookieNames}");

        // Check if it's an asset thumbnail or original file request
        if ((pathLower == "/api/assets/thumbnails/generate" || pathLower == "/assets/thumbnails/generate")
            && context.Request.HttpMethod == "POST")
        {
            await _immichAssetsHandlers.HandleGenerateMyBackupThumbnailsAsync(context);
            return;
        }

        if ((pathLower == "/api/assets/thumbnails/progress" || pathLower == "/assets/thumbnails/progress")
            && context.Request.HttpMethod == "GET")
        {
            await _immichAssetsHandlers.HandleMyBackupThumbnailProgressAsync(context);
            return;
        }

        if ((pathLower == "/api/assets/index/status" || pathLower == "/assets/index/status")
            && context.Request.HttpMethod == "GET")
        {
            await _immichAssetsHandlers.HandleAssetIndexStatusAsync(context);
            return;
        }

        if (pathLower == "/api/assets/statistics" || pathLower == "/assets/statistics")
        {
            await _immichAssetsHandlers.HandleAssetStatisticsAsync(context);
            return;
        }

        if (pathLower == "/api/assets/random" || pathLower == "/assets/random")
        {
            await _immichAssetsHandlers.HandleRandomAssetsAsync(context);
            return;
        }

        // User by ID
        if ((pathLower.StartsWith("/api/users/") && !pathLower.StartsWith("/api/users/me"))
            || (pathLower.StartsWith("/users/") && !pathLower.StartsWith("/users/me")))
        {
            await _immichUsersHandlers.HandleGetUserByIdAsync(context);
            return;
        }

        // Immich socket endpoints
        if (pathLower.StartsWith("/socket.io"))
        {
            await _immichSyncHandlers.HandleSocketIoAsync(context);
            return;
        }

        // Asset thumbnail/file endpoints: /api/assets/{id}/thumbnail or /api/assets/{id}/original
        // Also handles the older /assets/{id}/original path used by some clients
        var assetPrefix = pathLower.StartsWith("/api/assets/") ? "/api/assets/"
                        : pathLower.StartsWith("/assets/")     ? "/assets/"
                        : null;
        if (assetPrefix != null)
        {
            // AbsolutePath excludes the query string. Example: "/api/assets/AbC/thumbnail" gives
            // assetId "AbC" with its case preserved and subPath "thumbnail".
            var remainder = path.Substring(assetPrefix.Length); // e.g. "{id}/thumbnail?size=preview"
            var slashIdx = remainder.IndexOf('/');
            if (slashIdx > 0)
            {
                var assetId = remainder.Substring(0, slashIdx);
                var subPath = remainder.Substring(slashIdx + 1).ToLowerInvariant();
                var qidx = subPath.IndexOf('?');
                if (qidx >= 0) subPath = subPath.Substring(0, qidx);

                // Order matters: the exact "video/playback" test comes before the broader "video"
                // prefix, which serves the original file; any unrecognised sub-path returns the
                // asset itself.
                if (subPath.StartsWith("thumbnail")) await _immichAssetsHandlers.HandleGetThumbnailAsync(context, assetId);
                else if (subPath.StartsWith("original")) await _immichAssetsHandlers.HandleGetOriginalAsync(context, assetId);
                else if (subPath == "video/playback") await _immichAssetsHandlers.HandleTranscodeVideoAsync(context, assetId);
                else if (subPath.StartsWith("video")) await _immichAssetsHandlers.HandleGetOriginalAsync(context, assetId);
                else await _immichAssetsHandlers.HandleGetAssetAsync(context, assetId);
                return;
            }
            else if (!string.IsNullOrEmpty(remainder))
            {
                // Bare GET /api/assets/{id}
                var qidx2 = remainder.IndexOf('?');
                var assetId = qidx2 >= 0 ? remainder.Substring(0, qidx2) : remainder;
                var httpMethod = context.Request.HttpMethod.ToUpperInvariant();
                // A bare asset path is updated by PUT or PATCH and read by every other method.
                if (httpMethod == "PUT" || httpMethod == "PATCH")
                    await _immichAssetsHandlers.HandleUpdateSingleAssetAsync(context, assetId);
                else
                    await _immichAssetsHandlers.HandleGetAssetAsync(context, assetId);
                return;
            }
        }

        // Strip trailing slash before route matching (e.g. /api/server/ping/ → /api/server/ping)
        var normalizedPath = pathLower.TrimEnd('/');
        if (string.IsNullOrEmpty(normalizedPath)) normalizedPath = "/";
        var match = _immichRoutes.Resolve(context.Request.HttpMethod, normalizedPath);
        if (match.Kind == RouteMatchKind.Found)
        {
            // Immich handlers are called with a null user, because these routes skip session
            // authentication. Any other match kind, including a method mismatch, falls through to
            // the prefix fallback.
            await match.Route!.Handler(context, null);
            return;
        }

        // Catch-all for sub-paths
        await HandleImmichPrefixFallbackAsync(context, pathLower);
    }

    /// <summary>
    /// Registers the Immich-compatible routes under lower-case paths, matching the lower-cased path
    /// HandleImmichRequestAsync resolves with. Most entries register both an /api/... and a bare
    /// form bound to the same handler, and none declares a permission.
    /// </summary>
    private IReadOnlyList<RouteDefinition> BuildImmichRoutes()
    {
        var builder = new RouteTableBuilder();

        // Register handlers for both /api/... (Immich mobile app) and /... (JS frontend compat) paths.
        void MapAny(string path, RouteHandlerDelegate handler)
        {
            builder.MapAnyMethod(path, null, handler);
        }

        // Registers the same handler for any method on both the /api form and the bare form of a
        // path.
        void ApiAndBare(string apiPath, string bareApiPath, RouteHandlerDelegate handler)
        {
            builder.MapAnyMethod(apiPath, null, handler);
            builder.MapAnyMethod(bareApiPath, null, handler);
        }

        // Like ApiAndBare but bound to one HTTP method, which lets /api/assets take separate list,
        // upload, delete and update handlers.
        void ApiAndBareMethod(string method, string apiPath, string bareApiPath, RouteHandlerDelegate handler)
        {
            builder.Map(method, apiPath, null, handler);
            builder.Map(method, bareApiPath, null, handler);
        }

        // Server endpoints
        ApiAndBare("/api/server/ping",            "/server/ping",            (ctx, _) => _immichServerInfoHandlers.HandlePingAsync(ctx));
        ApiAndBare("/api/server/version",         "/server/version",         (ctx, _) => _immichServerInfoHandlers.HandleServerVersionAsync(ctx));
        ApiAndBare("/api/server/features",        "/server/features",        (ctx, _) => _immichServerInfoHandlers.HandleServerFeaturesAsync(ctx));
        ApiAndBare("/api/server/config",          "/server/config",          (ctx, _) => _immichServerInfoHandlers.HandleServerConfigAsync(ctx));
        ApiAndBare("/api/server/storage",         "/server/storage",         (ctx, _) => _immichServerInfoHandlers.HandleServerStorageAsync(ctx));
        ApiAndBare("/api/server/about",           "/server/about",           (ctx, _) => _immichServerInfoHandlers.HandleServerAboutAsync(ctx));
        ApiAndBare("/api/server/statistics",      "/server/statistics",      (ctx, _) => _immichServerInfoHandlers.HandleServerStatisticsAsync(ctx));
        ApiAndBare("/api/server/media-types",     "/server/media-types",     (ctx, _) => _immichServerInfoHandlers.HandleServerMediaTypesAsync(ctx));

        // Auth endpoints
        ApiAndBare("/api/auth/login",            "/auth/login",             (ctx, _) => _immichAuthHandlers.HandleLoginAsync(ctx));
        ApiAndBare("/api/auth/logout",           "/auth/logout",            (ctx, _) => _immichAuthHandlers.HandleLogoutAsync(ctx));
        MapAny("/api/auth/validatetoken",          (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/auth/validatetoken",              (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/api/auth/status",                 (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/auth/status",                     (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));

        // User & Profile endpoints
        ApiAndBare("/api/users/me",               "/users/me",               (ctx, _) =>
        {
            var m = ctx.Request.HttpMethod;
            // PUT and PATCH update the current user; every other method reads it.
            return (m == "PUT" || m == "PATCH") ? _immichUsersHandlers.HandleUpdateMeAsync(ctx) : _immichUsersHandlers.HandleGetMeAsync(ctx);
        });
        ApiAndBare("/api/users/me/preferences",   "/users/me/preferences",   (ctx, _) => _immichUsersHandlers.HandleGetMePreferencesAsync(ctx));

        // Asset endpoints
        ApiAndBare("/api/assets/bulk-upload-check", "/assets/bulk-upload-check", (ctx, _) => _immichAssetsHandlers.HandleBulkUploadCheckAsync(ctx));
        ApiAndBareMethod("GET", "/api/assets",      "/assets",      (ctx, _) => _immichAssetsHandlers.HandleListAssetsAsync(ctx));
        ApiAndBareMethod("POST", "/api/assets",     "/assets",      (ctx, _) => _immichAssetsHandlers.HandleUploadAssetAsync(ctx));
        ApiAndBareMethod("POST", "/api/assets/thumbnails/generate", "/assets/thumbnails/generate", (ctx, _) => _immichAssetsHandlers.HandleGenerateMyBackupThumbnailsAsync(ctx));
        ApiAndBareMethod("GET", "/api/assets/thumbnails/progress", "/assets/thumbnails/progress", (ctx, _) => _immichAssetsHandlers.HandleMyBackupThumbnailProgressAsync(ctx));
        ApiAndBareMethod("DELETE", "/api/assets",   "/assets",      (ctx, _) => _immichAssetsHandlers.HandleDeleteAssetsAsync(ctx));
        ApiAndBareMethod("PUT", "/api/assets",      "/assets",      (ctx, _) => _immichAssetsHandlers.HandleUpdateAssetsAsync(ctx));
        ApiAndBareMethod("PATCH", "/api/assets",    "/assets",      (ctx, _) => _immichAssetsHandlers.HandleUpdateAssetsAsync(ctx));

        // Album endpoints
        ApiAndBareMethod("PUT", "/api/albums/assets", "/albums/assets", (ctx, _) => _immichAlbumsHandlers.HandleAddAssetsToAlbumsAsync(ctx));
        ApiAndBare("/api/albums", "/albums",            (ctx, _) => _immichAlbumsHandlers.HandleListAlbumsAsync(ctx));

        // Sync endpoints — both /api/sync and /sync variants
        foreach (var syncPath in new[] { "/api/sync/ack", "/sync/ack", "/api/sync/stream", "/sync/stream", "/api/sync/delta-sync", "/sync/delta-sync" })
        {
            // Acknowledgement, stream and delta-sync paths all go to the same handler, which must
            // tell them apart itself.
            MapAny(syncPath, (ctx, _) => _immichSyncHandlers.HandleSyncAckAsync(ctx));
        }

        // Timeline endpoints
        foreach (var timelinePath in new[] { "/api/timeline/buckets", "/timeline/buckets", "/api/timeline/bucket", "/timeline/bucket" })
        {
            MapAny(timelinePath, (ctx, _) => _immichSyncHandlers.HandleTimelineBucketsAsync(ctx));
        }

        // Search endpoints
        foreach (var searchPath in new[] { "/api/search/metadata", "/search/metadata", "/api/search/smart", "/search/smart",
                                            "/api/search/explore", "/search/explore", "/api/search/cities", "/search/cities",
                                            "/api/search/places", "/search/places", "/api/search/person", "/search/person",
                                            "/api/search/random", "/search/random", "/api/search/large-assets", "/search/large-assets",
                                            "/api/search/statistics", "/search/statistics", "/api/search/suggestions", "/search/suggestions" })
        {
            MapAny(searchPath, (ctx, _) => _immichSearchHandlers.HandleSearchMetadataAsync(ctx));
        }

        // People & Faces
        ApiAndBare("/api/people", "/people",            (ctx, _) => _immichSearchHandlers.HandlePeopleAsync(ctx));
        ApiAndBare("/api/faces", "/faces",              (ctx, _) => _immichSearchHandlers.HandleEmptyListAsync(ctx));

        // Memories
        foreach (var memPath in new[] { "/api/memories", "/memories", "/api/memories/statistics", "/memories/statistics" })
        {
            MapAny(memPath, (ctx, _) => _immichActivityHandlers.HandleMemoriesAsync(ctx));
        }

        // Tags
        foreach (var tagPath in new[] { "/api/tags", "/tags", "/api/tags/assets", "/tags/assets" })
        {
            MapAny(tagPath, (ctx, _) => _immichActivityHandlers.HandleTagsAsync(ctx));
        }

        // Notifications
        ApiAndBare("/api/notifications", "/notifications", (ctx, _) => _immichActivityHandlers.HandleNotificationsAsync(ctx));

        // Sessions
        ApiAndBare("/api/sessions", "/sessions",        (ctx, _) => _immichActivityHandlers.HandleSessionsAsync(ctx));

        // Partners
        ApiAndBare("/api/partners", "/partners",        (ctx, _) => _immichActivityHandlers.HandlePartnersAsync(ctx));

        // Users (non-me)
        ApiAndBare("/api/users", "/users",              (ctx, _) => _immichUsersHandlers.HandleUsersAsync(ctx));
        ApiAndBare("/api/admin/users", "/admin/users",  (ctx, _) => _immichUsersHandlers.HandleAdminUsersAsync(ctx));

        // View (folder)
        foreach (var viewPath in new[] { "/api/view/folder", "/view/folder", "/api/view/folder/unique-paths", "/view/folder/unique-paths" })
        {
            MapAny(viewPath, (ctx, _) => _immichActivityHandlers.HandleViewFolderAsync(ctx));
        }

        // Download
        foreach (var dlPath in new[] { "/api/download/info", "/download/info", "/api/download/archive", "/download/archive" })
        {
            MapAny(dlPath, (ctx, _) => _immichActivityHandlers.HandleDownloadAsync(ctx));
        }

        // System config
        foreach (var sysPath in new[] { "/api/system-config", "/system-config", "/api/system-config/defaults", "/system-config/defaults",
                                         "/api/system-config/storage-template-options", "/system-config/storage-template-options" })
        {
            MapAny(sysPath, (ctx, _) => _immichSearchHandlers.HandleSystemConfigAsync(ctx));
        }

        // System metadata
        foreach (var metaPath in new[] { "/api/system-metadata/admin-onboarding", "/system-metadata/admin-onboarding",
                                         "/api/system-metadata/reverse-geocoding-state", "/system-metadata/reverse-geocoding-state",
                                         "/api/system-metadata/version-check-state", "/system-metadata/version-check-state" })
        {
            MapAny(metaPath, (ctx, _) => _immichActivityHandlers.HandleSystemMetadataAsync(ctx));
        }

        // User onboarding
        ApiAndBare("/api/users/me/onboarding", "/users/me/onboarding", (ctx, _) => _immichUsersHandlers.HandleUserOnboardingAsync(ctx));

        // License — answered with an empty object
        ApiAndBare("/api/users/me/license", "/users/me/license",       (ctx, _) => _immichSearchHandlers.HandleEmptyObjectAsync(ctx));

        // Misc
        foreach (var miscPath in new[] { "/api/assets/metadata", "/assets/metadata",
                                          "/api/assets/jobs", "/assets/jobs",
                                          "/api/assets/copy", "/assets/copy" })
        {
            MapAny(miscPath, (ctx, _) => _immichActivityHandlers.HandleAssetsMetadataJobAsync(ctx));
        }

        ApiAndBare("/api/stacks", "/stacks",               (ctx, _) => _immichActivityHandlers.HandleStacksAsync(ctx));
        ApiAndBare("/api/duplicates", "/duplicates",       (ctx, _) => _immichActivityHandlers.HandleDuplicatesAsync(ctx));

        // Trash
        foreach (var trashPath in new[] { "/api/trash/empty", "/trash/empty", "/api/trash/restore", "/trash/restore",
                                           "/api/trash/restore/assets", "/trash/restore/assets",
                                           "/api/trash/assets", "/trash/assets", "/api/trash", "/trash" })
        {
            MapAny(trashPath, (ctx, _) => _immichSearchHandlers.HandleTrashAsync(ctx));
        }

        // Jobs & Activities
        ApiAndBare("/api/jobs", "/jobs",                   (ctx, _) => _immichActivityHandlers.HandleJobsAsync(ctx));
        foreach (var actPath in new[] { "/api/activities", "/activities", "/api/activities/statistics", "/activities/statistics" })
        {
            MapAny(actPath, (ctx, _) => _immichActivityHandlers.HandleActivitiesAsync(ctx));
        }

        // Shared links
        foreach (var slPath in new[] { "/api/shared-links", "/shared-links", "/api/shared-links/me", "/shared-links/me" })
        {
            MapAny(slPath, (ctx, _) => _immichSharedLinksHandlers.HandleSharedLinksAsync(ctx));
        }

        // Libraries
        ApiAndBare("/api/libraries", "/libraries",         (ctx, _) => _immichSearchHandlers.HandleEmptyListAsync(ctx));

        // Map
        ApiAndBare("/api/map/markers", "/map/markers",     (ctx, _) => _immichSearchHandlers.HandleMapMarkersAsync(ctx));
        ApiAndBare("/api/map/reverse-geocode", "/map/reverse-geocode", (ctx, _) => _immichSearchHandlers.HandleMapReverseGeocodeAsync(ctx));

        // .well-known
        MapAny("/.well-known/immich",                      (ctx, _) => _immichServerInfoHandlers.HandleWellKnownAsync(ctx));

        // Custom CSS
        ApiAndBare("/api/custom.css", "/custom.css",       (ctx, _) => _immichServerInfoHandlers.HandleCustomCssAsync(ctx));

        return builder.Build();
    }

    /// <summary>
    /// Handles Immich sub-paths not in the table by their first segment, checked in order; anything
    /// unmatched gets 404 with an empty body.
    /// </summary>
    private async Task HandleImmichPrefixFallbackAsync(HttpListenerContext context, string pathLower)
    {
        if (pathLower.StartsWith("/api/shared-links/") || pathLower.StartsWith("/shared-links/"))
            await _immichSharedLinksHandlers.HandleSharedLinksAsync(context);
        else if (pathLower.StartsWith("/api/search/") || pathLower.StartsWith("/search/"))
            await _immichSearchHandlers.HandleSearchMetadataAsync(context);
        else if (pathLower.StartsWith("/api/partners/") || pathLower.StartsWith("/partners/"))
            await _immichActivityHandlers.HandlePartnersAsync(context);
        else if (pathLower.StartsWith("/api/albums/") || pathLower.StartsWith("/albums/"))
        {
            // Example: "/api/albums/xyz/assets" gives albumId "xyz". The ID comes from the
            // lower-cased path, so its case is lost.
            var albumId = pathLower.Replace("/api/albums/", "").Replace("/albums/", "").Split('/')[0];
            await _immichAlbumsHandlers.HandleGetAlbumAsync(context, albumId);
        }
        else if (pathLower.StartsWith("/api/people/") || pathLower.StartsWith("/people/"))
            await _immichSearchHandlers.HandlePeopleAsync(context);
        else if (pathLower.StartsWith("/api/memories/") || pathLower.StartsWith("/memories/"))
            await _immichActivityHandlers.HandleMemoriesAsync(context);
        else if (pathLower.StartsWith("/api/tags/") || pathLower.StartsWith("/tags/"))
            await _immichActivityHandlers.HandleTagsAsync(context);
        else if (pathLower.StartsWith("/api/trash/") || pathLower.StartsWith("/trash/"))
            await _immichSearchHandlers.HandleTrashAsync(context);
        else if (pathLower.StartsWith("/api/stacks/") || pathLower.StartsWith("/stacks/"))
            await _immichActivityHandlers.HandleStacksAsync(context);
        else if (pathLower.StartsWith("/api/duplicates/") || pathLower.StartsWith("/duplicates/"))
            await _immichActivityHandlers.HandleDuplicatesAsync(context);
        else if (pathLower.StartsWith("/api/activities/") || pathLower.StartsWith("/activities/"))
            await _immichActivityHandlers.HandleActivitiesAsync(context);
        else if (pathLower.StartsWith("/api/sessions/") || pathLower.StartsWith("/sessions/"))
            await _immichActivityHandlers.HandleSessionsAsync(context);
        else if (pathLower.StartsWith("/api/notifications/") || pathLower.StartsWith("/notifications/"))
            await _immichActivityHandlers.HandleNotificationsAsync(context);
        else if (pathLower.StartsWith("/api/libraries/") || pathLower.StartsWith("/libraries/"))
            await _immichSearchHandlers.HandleEmptyListAsync(context);
        else if (pathLower.StartsWith("/api/faces/") || pathLower.StartsWith("/faces/"))
            await _immichSearchHandlers.HandleEmptyListAsync(context);
        else if (pathLower.StartsWith("/api/jobs/") || pathLower.StartsWith("/jobs/"))
            await _immichActivityHandlers.HandleJobsAsync(context);
        else
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Registered as the "rate-limits" trim action; removes every client whose window began over
    /// two minutes ago, under the same lock IsRateLimited uses.
    /// </summary>
    private void PruneTransientState()
    {
        var now = DateTime.UtcNow;

        lock (_rateLimitLock)
        {
            foreach (var key in _rateLimits.Where(x => now - x.Value.WindowStart > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToList())
            {
                _rateLimits.TryRemove(key, out _);
            }
        }
    }

    private void ApplyMemoryTelemetrySchedule()
    {
        // The interval is held to 15–300 seconds, a tighter lower bound than the monitor's 5.
        // Example: a monitor interval of 5 samples every 15 seconds; the first tick fires one
        // interval after arming.
        var intervalSeconds = Math.Clamp(Math.Max(_config.MemoryMonitorIntervalSeconds, 15), 15, 300);
        var interval = TimeSpan.FromSeconds(intervalSeconds);
        _memoryTelemetryTimer.Change(interval, interval);
    }

    /// <summary>
    /// Runs on a thread-pool timer thread. Errors are logged rather than thrown, since an exception
    /// escaping a timer callback would be unhandled and end the process.
    /// </summary>
    private void OnMemoryTelemetryTick(object? state)
    {
        if (!_isRunning)
        {
            return;
        }

        try
        {
            AppendMemoryTelemetrySample();
        }
        catch (Exception ex)
        {
            OnLog($"[WARNING] Memory telemetry sample failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the memory status outside the lock, then, under the telemetry lock, ensures the
    /// directory, rotates an oversized file, writes the header for a new or empty file, and appends
    /// one row.
    /// </summary>
    private void AppendMemoryTelemetrySample()
    {
        var status = _memoryPressureService.GetStatus();
        var snapshot = status.Snapshot;
        var path = GetMemoryTelemetryPath();

        lock (_memoryTelemetryLock)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            RotateMemoryTelemetryIfNeeded(path);

            // Checked after rotation, so the first row written to a fresh file after a move is
            // preceded by the header.
            var writeHeader = !File.Exists(path) || new FileInfo(path).Length == 0;
            // FileShare.Read lets the CSV download and the info endpoint open the file while a
            // sample is being appended.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, bufferSize: 8192, useAsync: false);
            using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);

            if (writeHeader)
            {
                writer.WriteLine("timestampUtc,workingSetBytes,managedBytes,privateBytes,softLimitBytes,trimThresholdBytes,workingSetPercentOfLimit,managedPercentOfLimit,overBudget,trimSuggested,trimCount,lastTrimUtc,lowMemoryMode,usingDerivedSoftLimit,configuredSoftLimitMb,effectiveSoftLimitMb");
            }

            // Sixteen values in the header's column order; timestamps use the round-trip "O"
            // format, and an absent last-trim time becomes an empty field.
            var row = string.Join(',', new[]
            {
                EscapeCsv(DateTime.UtcNow.ToString("O")),
                snapshot.WorkingSetBytes.ToString(),
                snapshot.ManagedBytes.ToString(),
                snapshot.PrivateBytes.ToString(),
                status.SoftLimitBytes.ToString(),
                snapshot.TrimThresholdBytes.ToString(),
                snapshot.WorkingSetPercentOfLimit.ToString(),
                snapshot.ManagedPercentOfLimit.ToString(),
                snapshot.OverBudget ? "true" : "false",
                snapshot.TrimSuggested ? "true" : "false",
                status.TrimCount.ToString(),
                EscapeCsv(status.LastTrimUtc?.ToString("O") ?? string.Empty),
                status.LowMemoryMode ? "true" : "false",
                status.UsingDerivedSoftLimit ? "true" : "false",
                status.ConfiguredSoftLimitMb.ToString(),
                status.EffectiveSoftLimitMb.ToString()
            });

            writer.WriteLine(row);
        }
    }

    /// <summary>
    /// Once the file reaches the size cap it is moved to memory-samples.prev.csv, replacing any
    /// earlier copy, so at most one previous generation is kept beside the current file.
    /// </summary>
    private void RotateMemoryTelemetryIfNeeded(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var info = new FileInfo(path);
        if (info.Length < MaxMemoryTelemetryFileBytes)
        {
            return;
        }

        var rotatedPath = Path.Combine(Path.GetDirectoryName(path) ?? _config.RootDirectory, "memory-samples.prev.csv");
        if (File.Exists(rotatedPath))
        {
            File.Delete(rotatedPath);
        }

        File.Move(path, rotatedPath, overwrite: true);
    }

    private string GetMemoryTelemetryPath()
    {
        return Path.Combine(_config.RootDirectory, ".fsdata", "memory-samples.csv");
    }

    /// <summary>
    /// Reports file metadata for the admin log endpoint. sampleCount is the line count minus the
    /// header, and 0 for an empty file; counting reads the whole file, which the size cap bounds.
    /// </summary>
    private object BuildMemoryTelemetryInfo()
    {
        var path = GetMemoryTelemetryPath();
        if (!File.Exists(path))
        {
            return new
            {
                exists = false,
                path = path.Replace('\\', '/'),
                lengthBytes = 0L,
                sampleCount = 0,
                lastWrite = (string?)null
            };
        }

        var info = new FileInfo(path);
        var sampleCount = Math.Max(0, File.ReadLines(path).Count() - 1);
        return new
        {
            exists = true,
            path = path.Replace('\\', '/'),
            lengthBytes = info.Length,
            sampleCount,
            lastWrite = info.LastWriteTimeUtc.ToString("O")
        };
    }

    /// <summary>
    /// Writes a sample first when no file exists, so the download is never empty.
    /// FileShare.ReadWrite lets the timer keep appending while the file is streamed.
    /// </summary>
    private async Task SendMemoryTelemetryCsvAsync(HttpListenerResponse response)
    {
        var path = GetMemoryTelemetryPath();
        if (!File.Exists(path))
        {
            AppendMemoryTelemetrySample();
        }

        response.ContentType = "text/csv; charset=utf-8";
        // The file name carries the UTC download time. Example: memory-samples-20240102-030405.csv
        // for 03:04:05 UTC.
        response.Headers["Content-Disposition"] = $"attachment; filename=memory-samples-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 8192, useAsync: true);
        await stream.CopyToAsync(response.OutputStream);
    }

    /// <summary>
    /// Quotes a field only when needed. Example: a"b becomes "a""b", and x,y becomes "x,y"; a plain
    /// value passes unchanged.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains('"'))
        {
            value = value.Replace("\"", "\"\"");
        }

        return value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"')
            ? $"\"{value}\""
            : value;
    }

    /// <summary>
    /// Used by route permission checks. With no recorded path it falls back to the user's own
    /// permissions; otherwise it uses the path-scoped result, where HasFlag needs every bit of the
    /// requested permission.
    /// </summary>
    private bool HasPermission(User? user, FilePermission permission)
    {
        if (user == null) return false;

        // Use the current permission path from the request query string
        // for fast synchronous path-scoped permission resolution
        var path = _currentPermissionPath.Value;
        if (string.IsNullOrWhiteSpace(path))
            return user.HasPermission(permission);

        var effective = _pathPermissionService.Resolve(user, path);
        return effective.HasFlag(permission);
    }

    /// <summary>
    /// Same rules as the overload above, but with the path passed in rather than read from the
    /// request's AsyncLocal value.
    /// </summary>
    private bool HasPermission(User? user, FilePermission permission, string? path)
    {
        if (user == null) return false;
        if (string.IsNullOrWhiteSpace(path))
            return user.HasPermission(permission);

        var effective = _pathPermissionService.Resolve(user, path);
        return effective.HasFlag(permission);
    }

    /// <summary>
    /// Require request users to stay within their assigned RootPath unless they
    /// are using their private /__private_username area.
    /// </summary>
    private static async Task<bool> CheckPathAccess(HttpListenerContext context, User? user, string filePath)
    {
        // For unauthenticated requests or requests without a path, allow access (auth might be disabled)
        if (user == null || string.IsNullOrEmpty(filePath))
            return true;

        // Check if it's user's private directory - always allow
        var normalized = "/" + filePath.TrimStart('/');
        // Example: user "Alice" gets "/__private_alice", which matches "/__private_alice" and
        // "/__private_alice/notes" but not "/__private_alice2". Any ".." segment in the path makes
        // the shortcut fail, and CanAccessPath decides instead.
        var privateRoot = "/__private_" + user.Username.ToLowerInvariant();
        if (!normalized.Replace('\\', '/').Split('/').Contains("..") &&
            (normalized.TrimEnd('/').Equals(privateRoot, StringComparison.OrdinalIgnoreCase) ||
             normalized.StartsWith(privateRoot + "/", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Default behavior: check user's RootPath
        if (user.CanAccessPath(filePath))
            return true;

        // On refusal this method writes the 403 response itself, so callers only stop processing.
        context.Response.StatusCode = 403;
        await HttpHelpers.SendJsonAsync(context.Response,
            ApiResponse.Error("Access denied: path is outside your allowed directory"));
        return false;
    }

    /// <summary>
    /// Serves the browser UI: production assets, the generated app.js, script modules from the
    /// template folder, and otherwise the main HTML page. It receives no user, so the main page
    /// resolves the session again for its default path.
    /// </summary>
    private async Task HandleWebRequestAsync(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "/";

        // Serve production static assets when the request maps to one
        if (HtmlTemplate.TryResolveProductionAssetRequestPath(path, out var assetPhysicalPath))
        {
            context.Response.ContentType = MimeTypeService.GetMimeType(Path.GetExtension(assetPhysicalPath));
            var fileInfo = new FileInfo(assetPhysicalPath);
            context.Response.ContentLength64 = fileInfo.Length;
            await using var assetStream = File.OpenRead(assetPhysicalPath);
            await assetStream.CopyToAsync(context.Response.OutputStream);
            context.Response.Close();
            return;
        }

        // Serve app.js with no-cache headers to prevent stale file downloads
        if (path.Equals("/js/app.js", StringComparison.OrdinalIgnoreCase))
        {
            var js = HtmlTemplate.GetJavaScript("/");
            NoCacheHeaders(context.Response);
            context.Response.ContentType = "application/javascript; charset=utf-8";
            var jsBuffer = System.Text.Encoding.UTF8.GetBytes(js);
            context.Response.ContentLength64 = jsBuffer.Length;
            await context.Response.OutputStream.WriteAsync(jsBuffer);
            context.Response.Close();
            return;
        }

        // Module names are rejected when they are empty, contain "..", a backslash or a colon,
        // start with a slash, or do not end in ".js"; all of these return 404 before any file
        // lookup.
        if (path.StartsWith("/js/modules/", StringComparison.OrdinalIgnoreCase))
        {
            var moduleName = path["/js/modules/".Length..];
            if (string.IsNullOrWhiteSpace(moduleName) ||
                moduleName.Contains("..") ||
                moduleName.StartsWith('/') ||
                moduleName.Contains('\\') ||
                moduleName.Contains(':') ||
                !moduleName.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            // Slashes become the platform separator so nested module names resolve on Windows as
            // well as Unix before TemplateEngine looks them up.
            var relativeModulePath = moduleName.Replace("/", Path.DirectorySeparatorChar.ToString());
            if (!TemplateEngine.TryResolveTemplateFilePath(Path.Combine("modules", relativeModulePath), out var modulePath))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            var moduleCode = await File.ReadAllTextAsync(modulePath);
            NoCacheHeaders(context.Response);
            context.Response.ContentType = "application/javascript; charset=utf-8";
            var moduleBuffer = System.Text.Encoding.UTF8.GetBytes(moduleCode);
            context.Response.ContentLength64 = moduleBuffer.Length;
            await context.Response.OutputStream.WriteAsync(moduleBuffer);
            context.Response.Close();
            return;
        }

        // Determine requested path: URL param, authenticated user root path, or default "/"
        var requestedPath = context.Request.QueryString["path"];
        if (string.IsNullOrWhiteSpace(requestedPath))
        {
            // Without a path parameter, the page opens at the session user's RootPath; with auth
            // disabled or no valid session it opens at "/".
            var sessionToken = HttpHelpers.GetSessionToken(context.Request);
            var sessionUser = _config.EnableAuth ? _userManager.ValidateSession(sessionToken) : null;
            requestedPath = sessionUser?.RootPath ?? "/";
        }

        // ALWAYS serve authenticated HTML with disabled cache headers to prevent browser 304 caching of authentication code
        var html = HtmlTemplate.GetMainPage(_config.Title, requestedPath, _config.Theme, _config);
        NoCacheHeaders(context.Response);
        await HttpHelpers.SendHtmlAsync(context.Response, html);
        return;
    }

    private void OnLog(string message)
    {
        LogMessage?.Invoke(this, message);
    }

    private void OnError(Exception exception)
    {
        ErrorOccurred?.Invoke(this, exception);
    }

    /// <summary>
    /// Internal so other classes in the assembly can apply the same no-cache headers; the page,
    /// app.js and module responses here rely on it.
    /// </summary>
    internal static void NoCacheHeaders(HttpListenerResponse response)
    {
        response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["Expires"] = "0";
    }

    public void Dispose()
    {
        // Stop returns early if the server is not running. Stop only stops the listener, so it is
        // closed here in a try.
        Stop();
        // Releases the services that Stop keeps alive for restarts. After Dispose the listener is
        // closed, so this instance cannot be started again.
        _fileWatcherService?.Dispose();
        _realtimeService?.Dispose();
        _memoryTelemetryTimer.Dispose();
        _memoryPressureService.Dispose();
        _cacheService.Dispose();
        _userManager.Dispose();
        _encryptedFolderService.Dispose();
        _backupService.Dispose();
        try { _listener.Close(); } catch (ObjectDisposedException) { }
        _cancellationTokenSource?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The same options serve both reading and writing, so the camelCase names written to
    /// runtime-settings.json are the ones expected when loading it.
    /// </summary>
    private static readonly JsonSerializerOptions RuntimeSettingsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
