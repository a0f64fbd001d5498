using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FileServerLib.Bitwarden;
using FileServerLib.Handlers;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Templates;
using Jalvolor.ProxyProtocol;

namespace FileServerLib;

/// <summary>
/// The listener, the front dispatcher and the helpers that only the older whole copy
/// (FileServer.8.cs, out of the build) held, joined to the newer partial set.
/// </summary>
public partial class FileServer
{
    /// <summary>
    /// An empty root falls back to the working directory, and "~" or "~/..." expands to the home
    /// folder. The trailing separator is trimmed so later Path.Combine and prefix checks see one
    /// form.
    /// </summary>
    private static string NormalizeRootDirectory(string? rootDirectory)
    {
        var normalized = string.IsNullOrWhiteSpace(rootDirectory) ? Directory.GetCurrentDirectory() : rootDirectory.Trim();

        if (normalized == "~" || normalized.StartsWith("~/") || normalized.StartsWith("~\\"))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                normalized = home + normalized[1..];
            }
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalized));
    }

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
    /// HttpListener on non-Windows platforms treats a localhost prefix differently from Windows. A
    /// loopback request is therefore bound with the wildcard host, and _loopbackOnly makes
    /// HandleRequestAsync reject remote peers. The flag is reset first so a restart with a
    /// non-loopback host clears it.
    /// </summary>
    private string GetListenerPrefix()
    {
        _loopbackOnly = false;
        // Brackets are stripped so an IPv6 literal such as "[::1]" parses as an address and is
        // detected as loopback.
        var host = _config.Host?.Trim('[', ']') ?? string.Empty;
        var requestedLoopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));

        if (!OperatingSystem.IsWindows() && requestedLoopback)
        {
            _loopbackOnly = true;
            return $"{(_config.UseHttps ? "https" : "http")}://*:{_config.Port}/";
        }

        return _config.GetUrlPrefix();
    }

    public void Stop()
    {
        if (!_isRunning)
            return;

        // Cancellation comes before stopping the listener, so the accept loop sees either the token
        // or the stop exception and exits.
        _cancellationTokenSource?.Cancel();
        _listener.Stop();
        try { _proxyFrontend?.Dispose(); } catch { }
        _proxyFrontend = null;
        _isRunning = false;
        _backupService.StopBackgroundAutomation();
        _memoryTelemetryTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // The watcher stays alive across Stop so a stopped server can be restarted; it is disposed
        // in Dispose.
        _realtimeService?.Dispose();

        OnLog("File Server stopped");
    }

    /// <summary>
    /// Only settings read on demand take effect right away. Port, host, HTTPS and root need a
    /// restart, and a change to them is only logged.
    /// </summary>
    public void UpdateConfig(Action<FileServerConfig> updateAction)
    {
        if (updateAction == null)
            throw new ArgumentNullException(nameof(updateAction));

        var portBefore = _config.Port;
        var hostBefore = _config.Host;
        var httpsBefore = _config.UseHttps;
        var rootBefore = _config.RootDirectory;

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

    private void ApplyConfigChanges()
    {
        _userManager.UpdateAllowAnonymous(_config.AllowAnonymous);

        // Apply memory pressure soft limit changes
        _memoryPressureService.ApplyConfigChanges();
        _immichAssetsHandlers.SetSnapshotMemoryBudgetMb(_config.ImmichSnapshotMemoryBudgetMb);
        ApplyFfmpegExecutionProfile();
        // The telemetry timer is re-armed only while running, so a config change never starts
        // sampling early.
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

    private void ApplyFfmpegExecutionProfile()
    {
        int effectiveSoftLimitMb = _memoryPressureService.GetStatus().EffectiveSoftLimitMb;
        _ffmpegService.ConfigureThumbnailExecution(_config.LowMemoryMode, effectiveSoftLimitMb);
    }

    /// <summary>
    /// Prewarm is skipped in low-memory mode or when the effective soft limit is 1 GB or less. A
    /// limit of 0 means no limit is known and does not skip.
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
            // Clamping on load keeps a hand-edited file inside the ranges the API enforces: 50–98
            // percent and 5–300 seconds.
            _config.MemoryTrimThresholdPercent = Math.Clamp(persisted.MemoryTrimThresholdPercent, 50, 98);
            _config.MemoryMonitorIntervalSeconds = Math.Clamp(persisted.MemoryMonitorIntervalSeconds, 5, 300);
            _hasExplicitLowMemoryModePreference =
                persisted.LowMemoryModePreferenceSet == true ||
                (!persisted.LowMemoryModePreferenceSet.HasValue && persisted.LowMemoryMode);
            if (_hasExplicitLowMemoryModePreference)
            {
                _config.LowMemoryMode = persisted.LowMemoryMode;
            }

            _hasExplicitImmichSnapshotMemoryBudgetPreference =
                persisted.ImmichSnapshotMemoryBudgetPreferenceSet == true ||
                (!persisted.ImmichSnapshotMemoryBudgetPreferenceSet.HasValue && persisted.ImmichSnapshotMemoryBudgetMb > 0);
            if (_hasExplicitImmichSnapshotMemoryBudgetPreference)
            {
                _config.ImmichSnapshotMemoryBudgetMb = Math.Max(0, persisted.ImmichSnapshotMemoryBudgetMb);
            }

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

    private void ApplyAutomaticLowMemoryModeDefaultIfNeeded()
    {
        // This runs only when the user never chose a value and the config does not already enable
        // it. A detected amount of 0, meaning unknown, leaves the mode off.
        if (_hasExplicitLowMemoryModePreference || _config.LowMemoryMode)
        {
            return;
        }

        var availableMemoryBytes = GetDetectedAvailableMemoryBytes();
        if (availableMemoryBytes <= 0 || availableMemoryBytes >= AutoLowMemoryThresholdBytes)
        {
            return;
        }

        _config.LowMemoryMode = true;
        OnLog($"[Memory] Auto-enabled low-memory mode for startup because detected memory budget is {FormatBytes(availableMemoryBytes)} (< 2 GB). Save lowMemoryMode=false to keep it disabled.");
    }

    private void ApplyAutomaticImmichSnapshotMemoryBudgetDefaultIfNeeded()
    {
        // A budget above 0 in config counts as already chosen. Only a zero with no saved
        // preference gets an automatic value.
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
    /// Budgets by detected memory: under 2 GB gives 8 MB, under 4 GB gives 16, under 8 GB gives 32,
    /// and under 16 GB gives 64. Anything larger gives 96. For example, 6 GB gives 32 MB.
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
    /// The GC's TotalAvailableMemoryBytes reflects container limits when present. The high-load
    /// threshold is the fallback. Zero or long.MaxValue means unknown, and then 0 is returned.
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

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
        // The unit index is floor(log1024), capped at TB. For example, 3,221,225,472 bytes gives
        // index 3 and prints "3 GB".
        var index = Math.Min((int)Math.Floor(Math.Log(bytes, 1024)), suffixes.Length - 1);
        var value = bytes / Math.Pow(1024, index);
        return $"{value:0.#} {suffixes[index]}";
    }

    /// <summary>
    /// Failures are only logged. A read-only root still lets the config change apply for this run.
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

            // Only these settings persist. Port, host, auth and the rest come from the caller's
            // config on every start.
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
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            OnLog($"[WARNING] Failed to persist runtime settings: {ex.Message}");
        }
    }

    private string GetRuntimeSettingsPath()
    {
        return Path.Combine(_config.RootDirectory, ".fsdata", "runtime-settings.json");
    }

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

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Each request runs on its own task, so a slow handler does not block the accept
                // loop. The token only stops tasks that have not started yet. It does not cancel
                // handlers already running.
                _ = Task.Run(() => HandleRequestAsync(context), cancellationToken);
            }
            catch (HttpListenerException)
            {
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

    private IReadOnlyList<RouteDefinition> BuildImmichRoutes()
    {
        var builder = new RouteTableBuilder();

        // Register handlers for both /api/... (Immich mobile app) and /... (JS frontend compat) paths.
        void MapAny(string path, RouteHandlerDelegate handler)
        {
            builder.MapAnyMethod(path, null, handler);
        }

        // Each route is registered twice, with and without the /api prefix, because clients use
        // both forms.
        void ApiAndBare(string apiPath, string bareApiPath, RouteHandlerDelegate handler)
        {
            builder.MapAnyMethod(apiPath, null, handler);
            builder.MapAnyMethod(bareApiPath, null, handler);
        }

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
        // validatetoken and status share one handler, so both answer the same token check.
        MapAny("/api/auth/validatetoken",          (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/auth/validatetoken",              (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/api/auth/status",                 (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));
        MapAny("/auth/status",                     (ctx, _) => _immichAuthHandlers.HandleValidateTokenAsync(ctx));

        // User & Profile endpoints
        ApiAndBare("/api/users/me",               "/users/me",               (ctx, _) =>
        {
            var m = ctx.Request.HttpMethod;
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
    /// Starts the HttpListener. With <see cref="FileServerConfig.UseProxyProtocol"/> the listener
    /// moves to a free loopback port and a <see cref="LoopbackProxyFrontend"/> takes the configured
    /// port, reading the PROXY header of each connection so <see cref="ClientIp"/> sees the origin.
    /// </summary>
    private void StartListener()
    {
        if (!_config.UseProxyProtocol)
        {
            _listener.Start();
            return;
        }

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _innerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Clear();
        _listener.Prefixes.Add($"http://127.0.0.1:{_innerPort}/");
        _listener.Start();
        var host = _config.Host?.Trim('[', ']') ?? string.Empty;
        var publicAddress = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            ? IPAddress.Loopback
            : IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Any;
        _proxyFrontend = new LoopbackProxyFrontend(new IPEndPoint(publicAddress, _config.Port), _innerPort, LogProxyMessage);
    }

    /// <summary>The query value for <paramref name="key"/>, or null when it is absent or blank.</summary>
    private static string? GetOptionalQueryParameter(HttpListenerRequest request, string key)
    {
        var value = request.QueryString[key];
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var requestId = Guid.NewGuid().ToString();
        var metricsToken = _metrics?.RequestStarted(context.Request) ?? 0;
        var gated = false;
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

            // Live sockets stay open for as long as their page does, so they take no slot.
            if (_requestGate != null && !request.IsWebSocketRequest)
            {
                if (!await _requestGate.WaitAsync(TimeSpan.FromSeconds(30)))
                {
                    response.StatusCode = 503;
                    response.Headers["Retry-After"] = "5";
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Server busy. Please try again shortly."));
                    return;
                }
                gated = true;
            }

            var cspConnectSrc = _config.UseProductionAssets && !string.IsNullOrWhiteSpace(_config.CdnBaseUrl)
                ? _config.CdnBaseUrl
                : null;
            HttpHelpers.ApplySecurityHeaders(response, request.IsSecureConnection, cspConnectSrc);

            var reqPath = request.Url?.AbsolutePath ?? "/";
            OnLog($"[REQ] {request.HttpMethod} {reqPath}");

            // The S3 gateway signs its own requests and answers in its own XML dialect.
            if (_s3Gateway != null && (reqPath.Equals("/s3", StringComparison.OrdinalIgnoreCase) || reqPath.StartsWith("/s3/", StringComparison.OrdinalIgnoreCase)))
            {
                await _s3Gateway.HandleAsync(context);
                return;
            }

            // Sign-in endpoints of every front end share one per-address budget against password guessing.
            if (IsCredentialEndpoint(reqPath) && IsRateLimited(request, "login", 60, out int loginRetry))
            {
                response.StatusCode = 429;
                response.Headers["Retry-After"] = loginRetry.ToString();
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Too many requests. Please try again shortly."));
                return;
            }

            if (IsLocalApiRoute(reqPath) && IsRateLimited(request, "fs", 180, out int retryAfter))
            {
                response.StatusCode = 429;
                response.Headers["Retry-After"] = retryAfter.ToString();
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Too many requests. Please try again shortly."));
                return;
            }

            // Public surfaces that need no session: sign-in options, OIDC, invites, passkey login, PWA files.
            if (_identity != null && await _identity.Handlers.TryHandlePublicAsync(context, reqPath))
                return;
            if (_passkeyHandlers != null && await _passkeyHandlers.TryHandlePublicAsync(context, reqPath))
                return;
            if (_pwaHandlers != null && await _pwaHandlers.TryHandlePublicAsync(context, reqPath))
                return;

            if (reqPath.Equals("/login", StringComparison.OrdinalIgnoreCase)
                || reqPath.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
                || reqPath.Equals("/api/fs/login", StringComparison.OrdinalIgnoreCase)
                || reqPath.Equals("/api/login/2fa", StringComparison.OrdinalIgnoreCase)
                || reqPath.Equals("/api/fs/login/2fa", StringComparison.OrdinalIgnoreCase))
            {
                await _authHandlers.HandleLoginAsync(context);
                return;
            }

            if (reqPath.StartsWith("/js/", StringComparison.OrdinalIgnoreCase))
            {
                await HandleWebRequestAsync(context);
                return;
            }

            if (reqPath.Equals("/vault", StringComparison.OrdinalIgnoreCase) || reqPath.Equals("/bitwarden", StringComparison.OrdinalIgnoreCase))
            {
                if (_config.BitwardenCompatibilityEnabled && _bitwardenModule != null)
                {
                    await HttpHelpers.SendHtmlAsync(response, HtmlTemplate.GetBitwardenVaultPage(_config));
                }
                else
                {
                    response.StatusCode = 404;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Bitwarden compatibility is disabled"));
                }
                return;
            }

            if (_config.BitwardenCompatibilityEnabled && _bitwardenModule != null && _bitwardenModule.CanHandle(reqPath, request.HttpMethod.ToUpperInvariant()))
            {
                await _bitwardenModule.HandleAsync(context);
                return;
            }

            if (IsImmichPath(reqPath))
            {
                await HandleImmichRequestAsync(context);
                return;
            }

            if (reqPath.StartsWith("/share/", StringComparison.OrdinalIgnoreCase))
            {
                var shareToken = reqPath.Substring("/share/".Length).Trim('/');
                if (!string.IsNullOrEmpty(shareToken) && !shareToken.Contains('.'))
                    await _immichSharedLinksHandlers.HandleSharedLinkPageAsync(context, shareToken);
                else
                    await _fileHandlers.HandleShareRequestAsync(context);
                return;
            }

            if (reqPath.StartsWith("/public/", StringComparison.OrdinalIgnoreCase))
            {
                await _publicLinkHandlers.HandlePublicLinkAccessAsync(context);
                return;
            }

            User? authenticatedUser;
            if (_config.EnableAuth)
            {
                authenticatedUser = _userManager.ValidateSession(HttpHelpers.GetSessionToken(request));
                if (authenticatedUser == null && !_config.AllowAnonymous)
                {
                    if (reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 401;
                        await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Authentication required"));
                        return;
                    }

                    response.StatusCode = 302;
                    response.Headers.Add("Location", "/login?redirect=" + Uri.EscapeDataString(reqPath));
                    response.Close();
                    return;
                }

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
                authenticatedUser = new User
                {
                    Username = "anonymous",
                    Password = string.Empty,
                    Permissions = FilePermission.Admin,
                    IsActive = true
                };
            }

            _requestUsers[requestId] = authenticatedUser;

            // A user flagged MustChangePassword reaches only what the change itself needs.
            if (_config.EnableAuth && !authenticatedUser.Username.Equals("anonymous", StringComparison.OrdinalIgnoreCase) && authenticatedUser.MustChangePassword)
            {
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

            if (!string.IsNullOrEmpty(authenticatedUser.RootPath)
                && authenticatedUser.RootPath != "/" && !reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                && !reqPath.Equals("/ws/updates", StringComparison.OrdinalIgnoreCase))
            {
                var webPath = request.QueryString["path"] ?? "/";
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
                await _realtimeHandlers.HandleWebSocketAsync(context, authenticatedUser);
                return;
            }

            if (reqPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                await HandleApiRequestAsync(context, requestId);
            else
                await HandleWebRequestAsync(context);
        }
        catch (Exception ex)
        {
            var status = ex switch
            {
                RequestRejectedException rejected => rejected.StatusCode,
                UnauthorizedAccessException => 403,
                _ => 500
            };
            if (status == 500) OnError(ex);
            try
            {
                context.Response.StatusCode = status;
                await HttpHelpers.SendJsonAsync(context.Response, (ex as RequestRejectedException)?.Payload ?? ApiResponse.Error(ex.Message));
            }
            catch { }
        }
        finally
        {
            _requestUsers.TryRemove(requestId, out _);
            if (gated) _requestGate!.Release();
            if (_metrics != null) _metrics.Observe(context, metricsToken);
            try { context.Response.Close(); } catch { }
        }
    }

    private static readonly string[] ImmichPrefixes =
    {
        "server/", "auth/", "users", "admin", "assets", "albums", "sync", "timeline", "people", "faces", "memories",
        "tags", "notifications", "sessions", "partners", "stacks", "duplicates", "trash", "jobs", "activities",
        "shared-links", "libraries", "map", "view", "download/", "system-config", "system-metadata"
    };

    /// <summary>The Immich app's paths, with and without the /api prefix (local /api/search/* excepted).</summary>
    private static bool IsImmichPath(string reqPath)
    {
        if (reqPath.Equals("/.well-known/immich", StringComparison.OrdinalIgnoreCase)
            || reqPath.StartsWith("/socket.io", StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var prefix in ImmichPrefixes)
        {
            if (reqPath.StartsWith("/api/" + prefix, StringComparison.OrdinalIgnoreCase)
                || (prefix != "admin" && reqPath.StartsWith("/" + prefix, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        if (reqPath.StartsWith("/api/search", StringComparison.OrdinalIgnoreCase))
        {
            return !reqPath.Equals("/api/search/advanced", StringComparison.OrdinalIgnoreCase)
                && !reqPath.Equals("/api/search/tags", StringComparison.OrdinalIgnoreCase)
                && !reqPath.Equals("/api/search/rating", StringComparison.OrdinalIgnoreCase);
        }
        return reqPath.StartsWith("/search", StringComparison.OrdinalIgnoreCase);
    }
}
