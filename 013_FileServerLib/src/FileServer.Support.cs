/*
 * Supports the file server with memory telemetry, permission and path checks, web page and script
 * delivery, event raising and shutdown. Telemetry samples are appended as CSV rows under the
 * root's ".fsdata" folder, rotated into a single previous file, summarised as JSON-ready metadata
 * and streamed as a download. Permission checks resolve path-specific flags through the path
 * permission service, falling back to user-wide flags when no path applies. Web requests are
 * routed in a fixed order: built production assets, the generated app script, template script
 * modules, and finally the main HTML page. Dispose stops the server before releasing each owned
 * service.
 */
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using FileServerLib.Templates;
using Jalvolor.ProxyProtocol;

namespace FileServerLib;

public partial class FileServer : IDisposable
{
    /// <summary>
    /// camelCase property names with indented output for runtime settings JSON.
    /// </summary>
    private static readonly JsonSerializerOptions RuntimeSettingsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
    private static readonly string[] PathQueryKeys =
    {
        "path", "filePath", "file", "targetPath", "sourcePath", "destPath", "destinationPath", "from", "to"
    };
    /// <summary>
    /// The nullable booleans let a stored "not set" (null) be told apart from an explicit false.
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
    /// Reads the pressure status once, then does directory creation, rotation and the append under
    /// _memoryTelemetryLock, so concurrent callers cannot interleave rows or rotate mid-write.
    /// </summary>
    private void AppendMemoryTelemetrySample()
    {
        var snapshot = _memoryPressureService.GetStatus();
        var current = snapshot.Snapshot;
        var path = GetMemoryTelemetryPath();

        lock (_memoryTelemetryLock)
        {
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Rotation runs before the existence check, so a freshly rotated file is seen as
            // missing and gets a new header.
            RotateMemoryTelemetryIfNeeded(path);

            var exists = File.Exists(path);
            var writeHeader = !exists || new FileInfo(path).Length == 0;
            // FileShare.Read lets the CSV download open the file while a sample is being appended.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 8192, FileOptions.None);
            using var writer = new StreamWriter(stream, Encoding.UTF8);

            if (writeHeader)
            {
                writer.WriteLine("timestampUtc,workingSetBytes,managedBytes,privateBytes,softLimitBytes,trimThresholdBytes,workingSetPercentOfLimit,managedPercentOfLimit,overBudget,trimSuggested,trimCount,lastTrimUtc,lowMemoryMode,usingDerivedSoftLimit,configuredSoftLimitMb,effectiveSoftLimitMb");
            }

            // Field order must match the header above. A null LastTrimUtc becomes an empty field,
            // and the "O" timestamps contain no commas or quotes, so EscapeCsv returns them
            // unchanged.
            writer.WriteLine(string.Join(',',
                EscapeCsv(DateTime.UtcNow.ToString("O")),
                current.WorkingSetBytes.ToString(),
                current.ManagedBytes.ToString(),
                current.PrivateBytes.ToString(),
                snapshot.SoftLimitBytes.ToString(),
                current.TrimThresholdBytes.ToString(),
                current.WorkingSetPercentOfLimit.ToString(),
                current.ManagedPercentOfLimit.ToString(),
                current.OverBudget ? "true" : "false",
                current.TrimSuggested ? "true" : "false",
                snapshot.TrimCount.ToString(),
                EscapeCsv(snapshot.LastTrimUtc?.ToString("O") ?? string.Empty),
                snapshot.LowMemoryMode ? "true" : "false",
                snapshot.UsingDerivedSoftLimit ? "true" : "false",
                snapshot.ConfiguredSoftLimitMb.ToString(),
                snapshot.EffectiveSoftLimitMb.ToString()));
        }
    }

    /// <summary>
    /// Once the file reaches MaxMemoryTelemetryFileBytes, it becomes "memory-samples.prev.csv" in
    /// the same folder, replacing any earlier backup. This keeps at most one previous generation,
    /// and new samples start a fresh file.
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

        // If the path has no directory part, the backup falls back to the configured root
        // directory.
        var backupPath = Path.Combine(Path.GetDirectoryName(path) ?? _config.RootDirectory, "memory-samples.prev.csv");
        if (File.Exists(backupPath))
        {
            File.Delete(backupPath);
        }

        File.Move(path, backupPath, overwrite: true);
    }

    private string GetMemoryTelemetryPath()
    {
        return Path.Combine(_config.RootDirectory, ".fsdata", "memory-samples.csv");
    }

    /// <summary>
    /// Returns an anonymous object for JSON output, with backslashes turned into forward slashes. A
    /// missing file gives zeroed fields and a null lastWriteUtc.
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
                sizeBytes = 0L,
                recordCount = 0,
                lastWriteUtc = (string?)null,
            };
        }

        var info = new FileInfo(path);
        // Skip(1) drops the header, so a file with a header and two samples reports recordCount 2.
        var lineCount = Math.Max(0, File.ReadLines(path).Skip(1).Count());
        return new
        {
            exists = true,
            path = path.Replace('\\', '/'),
            sizeBytes = info.Length,
            recordCount = lineCount,
            lastWriteUtc = info.LastWriteTimeUtc.ToString("O"),
        };
    }

    /// <summary>
    /// If no file exists yet, one sample is appended first, so the download holds at least the
    /// header and one row.
    /// </summary>
    private async Task SendMemoryTelemetryCsvAsync(HttpListenerResponse response)
    {
        var path = GetMemoryTelemetryPath();
        if (!File.Exists(path))
        {
            AppendMemoryTelemetrySample();
        }

        response.ContentType = "text/csv; charset=utf-8";
        response.Headers["Content-Disposition"] = $"attachment; filename=memory-samples-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";

        // FileShare.ReadWrite allows the sampler to keep appending while the file is copied to the
        // response.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await stream.CopyToAsync(response.OutputStream);
    }

    /// <summary>
    /// Doubles embedded quotes, then wraps the value in quotes if it holds a comma, CR, LF or
    /// quote. For example, a"b becomes "a""b", and x,y becomes "x,y".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains('"'))
        {
            value = value.Replace("\"", "\"\"");
        }

        if (value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"'))
        {
            return $"\"{value}\"";
        }

        return value;
    }

    /// <summary>
    /// Uses the ambient path held in _currentPermissionPath. A blank path checks the user's global
    /// flags; otherwise the path's resolved flags must contain every requested bit, so asking for
    /// Read|Write when only Read resolves returns false.
    /// </summary>
    private bool HasPermission(User user, FilePermission permission)
    {
        if (user is null)
        {
            return false;
        }
        var p = _currentPermissionPath.Value;
        if (string.IsNullOrWhiteSpace(p))
        {
            return user.HasPermission(permission);
        }
        var resolved = _pathPermissionService.Resolve(user, p);
        return (resolved & permission) == permission;
    }

    /// <summary>
    /// Same rule as the overload above, but the path is passed explicitly instead of read from
    /// ambient state.
    /// </summary>
    private bool HasPermission(User user, FilePermission permission, string path)
    {
        if (user is null)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            return user.HasPermission(permission);
        }
        var resolved = _pathPermissionService.Resolve(user, path);
        return (resolved & permission) == permission;
    }

    // Access is bounded by User.CanAccessPath. The caller's own "__private_<user>" folder
    // (and anything below it) is always reachable; a trailing slash on the exact match is tolerated.
    private static async Task<bool> CheckPathAccess(HttpListenerContext context, User? user, string filePath)
    {
        // A null user or an empty path is allowed without any check or response.
        if (user is null || string.IsNullOrEmpty(filePath))
            return true;

        // A leading slash is forced, so "__private_bob/x" and "/__private_bob/x" compare alike.
        var normalized = "/" + filePath.TrimStart('/');
        var exemptLegacy = $"/__private_{user.Username.ToLowerInvariant()}";
        // Any ".." segment disables the private-folder shortcut, so "/__private_bob/../other" must
        // pass CanAccessPath instead.
        var hasParentSegment = normalized.Split('/', '\\').Any(segment => segment.Trim() == "..");
        if (!hasParentSegment
            && (normalized.TrimEnd('/').Equals(exemptLegacy, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(exemptLegacy + "/", StringComparison.OrdinalIgnoreCase)))
            return true;
        if (user.CanAccessPath(filePath))
            return true;
        // On denial the 403 JSON body is already written, so callers must stop handling the
        // request when this returns false.
        context.Response.StatusCode = 403;
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Access denied: path is outside your allowed directory"));
        return false;
    }

    /// <summary>
    /// Order matters: asset and script routes are tried before falling through to the main page for
    /// every other path.
    /// </summary>
    private async Task HandleWebRequestAsync(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "/";

        // Production assets are streamed from disk with their length and MIME type taken from the
        // resolved file.
        if (HtmlTemplate.TryResolveProductionAssetRequestPath(path, out var physicalAssetPath))
        {
            context.Response.ContentType = MimeTypeService.GetMimeType(Path.GetExtension(physicalAssetPath));
            var info = new FileInfo(physicalAssetPath);
            context.Response.ContentLength64 = info.Length;
            await using var stream = File.OpenRead(physicalAssetPath);
            await stream.CopyToAsync(context.Response.OutputStream);
            context.Response.Close();
            return;
        }

        if (path.Equals("/js/app.js", StringComparison.OrdinalIgnoreCase))
        {
            // The app script is generated with base "/" and sent uncached.
            var jsContent = HtmlTemplate.GetJavaScript("/");
            DisableClientCache(context.Response);
            context.Response.ContentType = "application/javascript; charset=utf-8";
            var jsBytes = Encoding.UTF8.GetBytes(jsContent);
            context.Response.ContentLength64 = jsBytes.Length;
            await context.Response.OutputStream.WriteAsync(jsBytes);
            context.Response.Close();
            return;
        }

        if (path.StartsWith("/js/modules/", StringComparison.OrdinalIgnoreCase))
        {
            // For "/js/modules/a/b.js" this yields "a/b.js", which resolves to modules/a/b.js
            // under the template files.
            var relPath = path["/js/modules/".Length..];
            // Parent references, rooted or backslash paths, drive colons, empty names and non-.js
            // files all get a 404 before any file system lookup.
            if (string.IsNullOrWhiteSpace(relPath) ||
                relPath.Contains("..") ||
                relPath.StartsWith('/') ||
                relPath.Contains('\\') ||
                relPath.Contains(':') ||
                !relPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            var relativeFsPath = relPath.Replace("/", Path.DirectorySeparatorChar.ToString());
            // Files the template resolver cannot locate also get a 404.
            if (!TemplateEngine.TryResolveTemplateFilePath(Path.Combine("modules", relativeFsPath), out var filePath))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            var moduleContent = await File.ReadAllTextAsync(filePath);
            DisableClientCache(context.Response);
            context.Response.ContentType = "application/javascript; charset=utf-8";
            var moduleBytes = Encoding.UTF8.GetBytes(moduleContent);
            context.Response.ContentLength64 = moduleBytes.Length;
            await context.Response.OutputStream.WriteAsync(moduleBytes);
            context.Response.Close();
            return;
        }

        // Without a "path" query, the page opens at the session user's RootPath when auth is
        // enabled, otherwise at "/".
        var pathQuery = context.Request.QueryString["path"];
        if (string.IsNullOrWhiteSpace(pathQuery))
        {
            var sessionToken = HttpHelpers.GetSessionToken(context.Request);
            var currentUser = _config.EnableAuth ? _userManager.ValidateSession(sessionToken) : null;
            pathQuery = currentUser?.RootPath ?? "/";
        }

        // Opt back into the local vendored assets via the `fs_assets` cookie.
        var useLocalAssets = string.Equals(context.Request.Cookies["fs_assets"]?.Value, "local", StringComparison.Ordinal);
        // The main page is built first, then PWA markup is applied to it.
        var mainPage = HtmlTemplate.GetMainPage(_config.Title, pathQuery, _config.Theme, _config, useLocalAssets);
        mainPage = PwaMarkup.Apply(mainPage, _config);
        DisableClientCache(context.Response);
        await HttpHelpers.SendHtmlAsync(context.Response, mainPage);
    }

    internal static void DisableClientCache(HttpListenerResponse response)
    {
        response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["Expires"] = "0";
    }

    private void OnLog(string message)
    {
        // Raises the event only when a handler is attached.
        LogMessage?.Invoke(this, message);
    }

    private void OnError(Exception exception)
    {
        ErrorOccurred?.Invoke(this, exception);
    }

    /// <summary>
    /// Stop runs first, so the listener loop ends before services are released.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _fileWatcherService?.Dispose();
        _memoryTelemetryTimer.Dispose();
        _memoryPressureService.Dispose();
        _cacheService.Dispose();
        _userManager.Dispose();
        _encryptedFolderService.Dispose();
        _backupService.Dispose();
        _quotaService?.Dispose();
        // From here on, each disposal swallows its own exceptions, so one failure does not skip
        // the rest.
        try { _dataSafety?.Dispose(); } catch { }
        try { _documentIndexService.Dispose(); } catch { }
        try { _contentHashIndex?.Dispose(); } catch { }
        try { _perceptualHashService?.Dispose(); } catch { }
        try { _versionService.Dispose(); } catch { }
        try { _proxyFrontend?.Dispose(); } catch { }
        try { _ops?.Dispose(); } catch { }
        try { _s3Gateway?.Dispose(); } catch { }
        try { _identity?.Dispose(); } catch { }
        // An already-disposed listener is tolerated, and the cancellation source is released only
        // after the listener is closed.
        try { _listener.Close(); } catch (ObjectDisposedException) { }
        _cancellationTokenSource?.Dispose();
        GC.SuppressFinalize(this);
    }
}
