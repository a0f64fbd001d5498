/*
 * Builds a FileServer and then runs it. The constructor normalizes the config, works out the JSON
 * body limit and the request concurrency gate, and loads persisted settings. It then builds a
 * dependency-injection container and resolves every service and handler the class keeps. Next it
 * cross-wires them: log forwarding, file-change notifications, memory-pressure pausing and trim
 * actions, and property-injected collaborators. It also builds the route tables and seeds an admin
 * account. Start binds the HttpListener, launches the accept loop in the background, runs each
 * remaining subsystem through an isolated startup step, and logs warnings about insecure auth
 * settings.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;
using FluentFTP;
using FileServerLib.Models;
using FileServerLib.Http;
using FileServerLib.Services;
using FileServerLib.Handlers;
using FileServerLib.Handlers.Immich;

namespace FileServerLib
{
    public partial class FileServer : IDisposable
    {
        /// <summary>
        /// A ConcurrentDictionary, so concurrent request threads can read and write entries without
        /// taking a shared lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, User> _requestUsers = new();
        /// <summary>
        /// Each entry pairs a count with the UTC start of its window. The value is an immutable
        /// tuple, so an update replaces the whole pair rather than changing one part of it.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Count, DateTime WindowStartUtc)> _rateLimits = new();
        private readonly object _rateLimitLock = new object();
        private readonly object _memoryTelemetryLock = new object();
        /// <summary>
        /// AsyncLocal values flow with the async execution context. Each logical request chain sees
        /// its own path, even when continuations hop between thread-pool threads.
        /// </summary>
        private readonly AsyncLocal<string?> _currentPermissionPath = new();

        /// <summary>
        /// A null config falls back to a default FileServerConfig, so every later step can
        /// dereference _config.
        /// </summary>
        public FileServer(FileServerConfig? config = null)
        {
            _config = config ?? new FileServerConfig();
            // The root is normalized before the container is built. The registration below
            // receives this same config instance, so services read the normalized root.
            _config.RootDirectory = NormalizeRootDirectory(_config.RootDirectory);
            // The 1024L factors force long arithmetic, so a large megabyte setting cannot overflow
            // int. For example, MaxJsonBodyMb = 5 gives 5 × 1024 × 1024 = 5,242,880 bytes. Zero or
            // a negative value yields 0.
            _maxJsonBodyBytes = _config.MaxJsonBodyMb > 0
                ? _config.MaxJsonBodyMb * 1024L * 1024L
                : 0L;
            // The initial and maximum counts are equal. A limit of 8 therefore admits at most 8
            // concurrent holders. Zero or a negative value leaves _requestGate null, meaning no
            // gate.
            _requestGate = _config.MaxConcurrentRequests > 0
                ? new SemaphoreSlim(_config.MaxConcurrentRequests, _config.MaxConcurrentRequests)
                : null;
            // Persisted settings load before the two automatic-default steps, so those steps see
            // any loaded values. All three run before the container is built from _config.
            TryLoadPersistedRuntimeSettings();
            ApplyAutomaticLowMemoryModeDefaultIfNeeded();
            ApplyAutomaticImmichSnapshotMemoryBudgetDefaultIfNeeded();

            // Wire the service container. Every subsystem (security, backup, Immich, quotas,
            // events, asset stores...) is registered here with DI-managed lifetimes, then
            // resolved in one place. Services the container can't construct in the right
            // order keep an explicit re-assignment below.
            var services = new ServiceCollection();
            // Registration receives the already-adjusted _config instance, so services created by
            // the container share the object this class keeps reading.
            ServiceRegistration.AddFileServerServices(services, _config);
            var container = services.BuildServiceProvider();

            _shareService = container.GetRequiredService<ShareService>();
            _fileService = container.GetRequiredService<FileSystemService>();
            _userManager = container.GetRequiredService<UserManager>();
            _cacheService = container.GetRequiredService<CacheService>();
            _searchService = container.GetRequiredService<SearchService>();
            _previewService = container.GetRequiredService<PreviewService>();
            _publicLinkService = container.GetRequiredService<PublicLinkService>();
            _versionService = container.GetRequiredService<VersionService>();
            _archiveService = container.GetRequiredService<ArchiveService>();
            _tagService = container.GetRequiredService<TagService>();
            _realtimeService = container.GetRequiredService<RealtimeService>();
            _fileWatcherService = container.GetRequiredService<FileWatcherService>();
            _documentIndexService = container.GetRequiredService<DocumentIndexService>();
            _documentViewerService = container.GetRequiredService<DocumentViewerService>();
            _encryptedFolderService = container.GetRequiredService<EncryptedFolderService>();
            _mobileAssetService = container.GetRequiredService<MobileAssetService>();
            _memoryPressureService = container.GetRequiredService<MemoryPressureService>();
            _ffmpegService = container.GetRequiredService<FfmpegService>();
            // Each forwarding lambda reads LogMessage at the moment a message arrives. Subscribers
            // attached after construction still receive messages, and when nobody is subscribed
            // the message is dropped.
            _ffmpegService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _listener = new HttpListener();
            // The timer is created disarmed, with an infinite due time and period. Nothing fires
            // until its schedule is changed later.
            _memoryTelemetryTimer = new Timer(OnMemoryTelemetryTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            _authHandlers = container.GetRequiredService<AuthHandlers>();
            _authHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _fileHandlers = container.GetRequiredService<FileHandlers>();
            _searchAndPreviewHandlers = container.GetRequiredService<SearchAndPreviewHandlers>();
            _ffmpegHandlers = container.GetRequiredService<FfmpegHandlers>();
            _bulkHandlers = container.GetRequiredService<BulkOperationHandlers>();
            _publicLinkHandlers = container.GetRequiredService<PublicLinkHandlers>();
            _recycleBinHandlers = container.GetRequiredService<RecycleBinHandlers>();
            _cacheHandlers = container.GetRequiredService<CacheHandlers>();
            _diffHandlers = container.GetRequiredService<DiffHandlers>();
            _archiveHandlers = container.GetRequiredService<ArchiveHandlers>();
            _tagHandlers = container.GetRequiredService<TagHandlers>();
            _realtimeHandlers = container.GetRequiredService<RealtimeHandlers>();
            _fullTextSearchHandlers = container.GetRequiredService<FullTextSearchHandlers>();
            _documentViewerHandlers = container.GetRequiredService<DocumentViewerHandlers>();
            _encryptedFolderHandlers = container.GetRequiredService<EncryptedFolderHandlers>();
            _immichAssetsHandlers = container.GetRequiredService<ImmichAssetsHandlers>();
            _immichAssetsHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichAlbumsHandlers = container.GetRequiredService<ImmichAlbumsHandlers>();
            _immichAlbumsHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichSearchHandlers = container.GetRequiredService<ImmichSearchHandlers>();
            _immichSearchHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichSharedLinksHandlers = container.GetRequiredService<ImmichSharedLinksHandlers>();
            _immichSharedLinksHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichSyncHandlers = container.GetRequiredService<ImmichSyncHandlers>();
            _immichSyncHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichActivityHandlers = container.GetRequiredService<ImmichActivityHandlers>();
            _immichActivityHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichCompatState = container.GetRequiredService<ImmichCompatState>();
            // The metadata/action endpoints (server-info, auth session/logout/change/PIN, user
            // update/delete/profile, API-key checks) live in sibling objects.
            _immichServerInfoHandlers = container.GetRequiredService<ImmichServerInfoHandlers>();
            _immichServerInfoHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichAuthHandlers = container.GetRequiredService<ImmichAuthHandlers>();
            _immichAuthHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _immichUsersHandlers = container.GetRequiredService<ImmichUsersHandlers>();
            _immichUsersHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _smartCollectionService = container.GetRequiredService<SmartCollectionService>();
            _collectionHandlers = container.GetRequiredService<CollectionHandlers>();
            _retentionService = container.GetRequiredService<RetentionService>();
            _retentionHandlers = container.GetRequiredService<RetentionHandlers>();
            _pathPermissionService = container.GetRequiredService<PathPermissionService>();
            _rbacHandlers = container.GetRequiredService<RbacHandlers>();
            _webhookService = container.GetRequiredService<WebhookService>();
            _webhookHandlers = container.GetRequiredService<WebhookHandlers>();
            _backupService = container.GetRequiredService<BackupService>();
            _backupHandlers = container.GetRequiredService<BackupHandlers>();
            _taskHandlers = container.GetRequiredService<TaskHandlers>();
            _events = container.GetRequiredService<ServerEventHub>();
            // The security handlers are held only in a local variable. They stay reachable because
            // they are attached to _authHandlers on the following line.
            var _securityHandlers = container.GetRequiredService<SecurityHandlers>();
            _securityHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _authHandlers.AttachSecurity(_securityHandlers);
            // Surface auth failures, session revocations and API-key changes as events.
            _authHandlers.AttachEvents(_events);
            // Two-factor login challenge: on when 2FA is required and auth is on.
            _authHandlers.ConfigureTwoFactor(() => _config.EnableAuth && _config.Require2FA);

            var ops = container.GetRequiredService<OpsModule>();
            _ops = ops;
            _opsHandlers = container.GetRequiredService<OpsHandlers>();
            _metrics = ops.Metrics;
            _fileHandlers.Events = _events;
            _backupService.JobFinished += (_, job) => ops.OnBackupJobFinished(job);
            // A weak reference keeps the ops module's watcher from holding the server alive. The
            // callback returns the current _isRunning while the server exists, and null once it
            // has been collected.
            var opsSelf = new WeakReference<FileServer>(this);
            ops.WatchLifetime(() => opsSelf.TryGetTarget(out var s) ? s._isRunning : null);

            var quotaService = container.GetRequiredService<QuotaService>();
            quotaService.LogMessage += msg => LogMessage?.Invoke(this, msg);
            _quotaService = quotaService;
            // The quota service is assigned after resolution, a property-style injection. File
            // operations can reach it without the container ordering the two constructors.
            _fileService.Quota = quotaService;
            // LocalFileChanged fans out to several subscribers added across this constructor:
            // quotas, the document index, the content hash index, perceptual hashing and backup.
            // Each change is delivered to all of them.
            _fileWatcherService.LocalFileChanged += quotaService.NotifyPathChanged;
            _quotaHandlers = container.GetRequiredService<QuotaHandlers>();
            _quotaHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            var sharedAccessService = container.GetRequiredService<SharedAccessService>();
            sharedAccessService.LogMessage += msg => LogMessage?.Invoke(this, msg);
            _sharedAccessService = sharedAccessService;
            _pathPermissionService.Shared = sharedAccessService;
            _accessShareHandlers = container.GetRequiredService<AccessShareHandlers>();
            _accessShareHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            var uploadSessionService = container.GetRequiredService<UploadSessionService>();
            uploadSessionService.LogMessage += msg => LogMessage?.Invoke(this, msg);
            _resumableUploadHandlers = container.GetRequiredService<ResumableUploadHandlers>();
            var linkAccessLog = container.GetRequiredService<LinkAccessLog>();
            _publicLinkHandlers.AttachLinks(linkAccessLog, _events, _quotaService, _pathPermissionService, _cacheService);

            // Background indexers and maintenance jobs pause while memory is critical.
            Func<bool> deferHeavyWork = () => _memoryPressureService.ShouldDeferHeavyOperation(64L * 1024 * 1024);
            _documentIndexService.Governor.ShouldPause = deferHeavyWork;
            _fileWatcherService.LocalFileChanged += _documentIndexService.NotifyFileChanged;
            _contentHashIndex = container.GetRequiredService<ContentHashIndex>();
            _contentHashIndex.Governor.ShouldPause = deferHeavyWork;
            // The content hash index gets the shared event hub directly, so it can publish events
            // onto the same hub that auth, files and dedupe use.
            _contentHashIndex.Events = _events;
            _contentHashIndex.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _fileWatcherService.LocalFileChanged += _contentHashIndex.NotifyFileChanged;
            _perceptualHashService = container.GetRequiredService<PerceptualHashService>();
            _perceptualHashService.Governor.ShouldPause = deferHeavyWork;
            _perceptualHashService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _fileWatcherService.LocalFileChanged += _perceptualHashService.NotifyFileChanged;
            _dedupeHandlers = container.GetRequiredService<DedupeHandlers>();
            _dedupeHandlers.Events = _events;
            _versionService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _pwaHandlers = container.GetRequiredService<PwaHandlers>();
            _pwaHandlers.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);

            // Data-loss safeguards: pre-restore snapshot, verified replication, checksum
            // scrubbing with alerting, and undo.
            var dataSafety = container.GetRequiredService<DataSafetyModule>();
            dataSafety.LogMessage += msg => LogMessage?.Invoke(this, msg);
            // Wire hooks the data-safety module into the shared event hub before the field is
            // stored. Start later calls _dataSafety?.Start().
            dataSafety.Wire(_events);
            _dataSafety = dataSafety;
            _safetyHandlers = container.GetRequiredService<SafetyHandlers>();

            var identity = container.GetRequiredService<IdentityModule>();
            identity.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _identity = identity;
            // S3-compatible gateway.
            {
                var s3Gateway = container.GetRequiredService<FileServerLib.Services.S3.S3Gateway>();
                s3Gateway.LogMessage += msg => LogMessage?.Invoke(this, msg);
                var s3Self = new WeakReference<FileServer>(this);
                // Like the ops module, the S3 gateway observes server liveness through a weak
                // reference. It gets null once the FileServer is gone, or the current running flag
                // otherwise.
                s3Gateway.WatchLifetime(() => s3Self.TryGetTarget(out var s) ? s._isRunning : null);
                _s3Gateway = s3Gateway;
                _s3KeyHandlers = container.GetRequiredService<S3KeyHandlers>();
            }

            // Passkeys compose with the identity providers above (login options).
            {
                var passkeyHandlers = container.GetRequiredService<PasskeyHandlers>();
                passkeyHandlers.LogMessage += msg => LogMessage?.Invoke(this, msg);
                _passkeyHandlers = passkeyHandlers;
                if (_identity != null)
                {
                    // Hands the passkey login options to the identity handlers, so identity login
                    // offers passkeys next to the configured providers.
                    _identity.Handlers.PasskeyOptions = passkeyHandlers.LoginOptions;
                }
            }

            // Mobile media workflow: Immich uploads go through the upload-rule engine and
            // mobile assets through the quota service.
            _immichAssetsHandlers.UploadRules = container.GetRequiredService<ImmichUploadRules>();
            // Mobile asset uploads share the same quota service instance that the file service
            // uses.
            _mobileAssetService.Quota = _quotaService;

            // Both route tables are built only after all the handler fields above have been
            // assigned.
            _localApiRoutes = new RouteTable(BuildLocalApiRoutes());
            _immichRoutes = new RouteTable(BuildImmichRoutes());
            // The Bitwarden-compatible module is set up only when the config flag is on at
            // construction time.
            if (_config.BitwardenCompatibilityEnabled)
            {
                EnsureBitwardenModule();
            }
            _fileWatcherService.LocalFileChanged += _backupService.NotifyLocalChange;
            _backupService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            // This is a second JobFinished subscriber; the ops module registered its own earlier.
            // Each finished job is logged and sent as a "backup-job" webhook whose path is
            // "/backup/" plus the provider id.
            _backupService.JobFinished += (_, job) =>
            {
                OnLog($"[Backup] {job.Type} {job.Status} provider={job.ProviderId} job={job.JobId} auto={job.IsAutomatic} retry={job.RetryCount}");
                _webhookService.FireAsync("backup-job", "/backup/" + job.ProviderId, new Dictionary<string, object?>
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
            _archiveService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _tagService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _documentIndexService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _documentViewerService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            _memoryPressureService.LogMessage += (s, msg) => LogMessage?.Invoke(this, msg);
            // Trim actions are registered under names with the memory pressure service. When it
            // trims, the Immich transient state is compacted and expired public and share links
            // are cleaned up.
            _memoryPressureService.RegisterTrimAction("immich-transient", () =>
            {
                _immichAssetsHandlers.CompactTransientState();
            });
            _memoryPressureService.RegisterTrimAction("rate-limits", PruneTransientState);
            _memoryPressureService.RegisterTrimAction("public-links", () => _publicLinkService.CleanupExpiredLinks());
            _memoryPressureService.RegisterTrimAction("share-links", () => _shareService.CleanupExpiredShares());
            // Applies the ffmpeg execution profile once the memory services are wired.
            ApplyFfmpegExecutionProfile();

            // Seed an admin account from config.
            if (_config.EnableAuth && !string.IsNullOrEmpty(_config.Username) && !string.IsNullOrEmpty(_config.Password) &&
                !_userManager.HasUser(_config.Username))
            {
                _userManager.AddOrUpdateUser(_config.Username, _config.Password, FilePermission.Admin);
            }
        }

        public void Start()
        {
            // Start is not re-entrant. A second call while running throws before touching the
            // listener.
            if (_isRunning) throw new InvalidOperationException("Server is already running");
            // A missing or unusable SkiaSharp only produces a warning. Startup continues with the
            // image-dependent features switched off.
            if (!SkiaSupport.IsUsable)
            {
                OnLog("[WARN] Features that need SkiaSharp (image thumbnails, similar-image search, the OCR size check) are switched off: " + SkiaSupport.Problem);
            }
            try
            {
                // Prefixes are cleared before the one prefix is added, so a later Start on the
                // same listener does not accumulate stale prefixes.
                var listenerPrefix = GetListenerPrefix();
                _listener.Prefixes.Clear();
                _listener.Prefixes.Add(listenerPrefix);
                // Orphaned temp files are cleaned before the listener starts, so no request can
                // create new temp files while the cleanup runs.
                TempFiles.CleanOrphanedOnStartup();
                StartListener();
                // _isRunning becomes true only after StartListener returns. If binding throws, the
                // flag stays false and the catch below logs and rethrows.
                _isRunning = true;
                _cancellationTokenSource = new CancellationTokenSource();

                // The accept loop is started with Task.Run and the task is discarded, so Start
                // returns without waiting for it. The loop stops through the token source created
                // just above.
                _ = Task.Run(() => ListenAsync(_cancellationTokenSource.Token));
                // Startup sequence: each subsystem is independently guarded so one
                // failure cannot go dark for the rest of the server.
                RunStartupStep("Immich prewarm", () =>
                {
                    // When the skip check gives a reason, the step logs it and returns. Immich
                    // snapshot and search data then warm on demand instead.
                    if (ShouldSkipImmichStartupPrewarm(out var reason))
                    {
                        OnLog($"[Immich] Skipping startup snapshot/search prewarm because {reason}. Sync data will warm on demand.");
                        return;
                    }

                    // The prewarm runs in the background (it does not block until complete), so
                    // startup does not wait on the media tree.
                    _immichAssetsHandlers.StartSnapshotPrewarm();
                });
                // Passed as a method group, so a failure inside it is contained by RunStartupStep
                // like the other steps.
                RunStartupStep("backup automation", _backupService.StartBackgroundAutomation);
                RunStartupStep("memory telemetry", () =>
                {
                    // The telemetry schedule is applied first, then one sample is taken
                    // immediately, so data exists before the first scheduled tick.
                    ApplyMemoryTelemetrySchedule();
                    AppendMemoryTelemetrySample();
                });
                // The null-conditional calls make these steps no-ops if the field is null, rather
                // than a failed step.
                RunStartupStep("storage quotas", () => _quotaService?.Start());
                RunStartupStep("search index", () => _documentIndexService.Start());
                RunStartupStep("data safety", () => _dataSafety?.Start());
                var startupIp = _proxyFrontend == null
                    ? $"File Server started at {listenerPrefix}"
                    : $"File Server started at {(_config.UseHttps ? "https" : "http")}://127.0.0.1:{_config.Port}/ (PROXY protocol, internal listener {listenerPrefix})";
                OnLog(startupIp);
                OnLog($"Root Directory: {_config.RootDirectory}");

                // First-run bootstrap: create the initial administrator and log the result once.
                RunStartupStep("first-run administrator", () =>
                {
                    // The third argument tells first-run setup whether any log subscriber exists.
                    // A non-null result is a message to log once.
                    var created = FirstRunSetup.CreateInitialAdmin(_config, _userManager, LogMessage != null);
                    if (created != null)
                    {
                        OnLog(created);
                    }
                });
                // With auth off, every visitor is logged as an admin. With auth on, only
                // AllowAnonymous = true produces a warning; the two branches are exclusive.
                if (!_config.EnableAuth)
                {
                    OnLog("[SECURITY] EnableAuth is false: every visitor is treated as an administrator (read, write, delete, users, webhooks, backups). Do not expose this server to untrusted networks without EnableAuth = true and AllowAnonymous = false.");
                }
                else if (_config.AllowAnonymous)
                {
                    OnLog("[SECURITY] AllowAnonymous is true: visitors without a session are treated as administrators. Set AllowAnonymous = false to require a login.");
                }
                // The critical case needs auth off and a non-loopback host. It is both logged and
                // published as a "security.config_warning" event carrying the setting, host and
                // port.
                if (!_config.EnableAuth && !FirstRunSetup.IsLoopbackHost(_config.Host))
                {
                    var line = $"[SECURITY] CRITICAL: the server listens on '{_config.Host}' (not a loopback address) with EnableAuth = false: anyone who can reach port {_config.Port} has full administrator access. Set EnableAuth = true.";
                    OnLog(line);
                    _events.Publish("security.config_warning", null, "EnableAuth", line, new Dictionary<string, object?>
                    {
                        ["setting"] = "EnableAuth",
                        ["host"] = _config.Host,
                        ["port"] = _config.Port
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception is reported through OnError and then rethrown with its original
                // stack, so the caller still sees the startup failure.
                OnError(ex);
                throw;
            }
        }
    }
}
