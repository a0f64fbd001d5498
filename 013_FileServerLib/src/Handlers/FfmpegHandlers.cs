/*
 * Serves HTTP endpoints for FFmpeg: install and job status, starting the FFmpeg download, and bulk
 * generation of video thumbnails for a folder under the configured root. The thumbnail endpoint
 * checks the request, lists the candidate videos, then responds at once while a background task
 * works through that list. For each file the task decrypts a temp copy if the file sits in an
 * encrypted folder or has a non-media header, runs FFmpeg, and writes the JPEG into a shared
 * .thumbnails cache, encrypting it again for encrypted folders. Progress lives in one static
 * GenerationProgress that the task updates and the progress endpoint reads, and an optional
 * memory-pressure service gates both the run and each file.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Every dependency except the FFmpeg service may be null. A null encrypted-folder service skips
/// the vault lookup, a null user manager leaves no session or owner keys, a null root makes
/// thumbnail generation return an error, and a null memory service allows all work.
/// </summary>
public class FfmpegHandlers
{
    private readonly FfmpegService _ffmpegService;
    private readonly EncryptedFolderService? _encryptedFolderService;
    private readonly UserManager? _userManager;
    private readonly string? _rootDirectory;
    private readonly MemoryPressureService? _memoryPressureService;

    // Background thumbnail generation state
    private static GenerationProgress? _genProgress = null;
    /// <summary>
    /// Each accepted run swaps in a new progress object here. A background task that is still
    /// running keeps its own reference, so readers see only the latest run.
    /// </summary>
    public static GenerationProgress? CurrentProgress => _genProgress;

    /// <summary>
    /// The background task writes these counters and HandleGenProgressAsync reads them. A file ends
    /// up in exactly one of Done, Skipped or Failed, unless the run stops early.
    /// </summary>
    public class GenerationProgress
    {
        public bool Running { get; set; }
        /// <summary>
        /// Derived from Running. A run that ended, whether it completed, failed or was refused for
        /// memory, reads as finished.
        /// </summary>
        public bool Finished => !Running;
        public int Total { get; set; }
        public int Done { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// AddProgressIssue adds each issue message here and trims the list so it holds at most 64
        /// entries.
        /// </summary>
        public List<string> Errors { get; } = new();
        /// <summary>
        /// Keyed by the category names from GetIssueCategory. The comparer ignores case, so
        /// differently cased keys count as one.
        /// </summary>
        public Dictionary<string, int> IssueCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts every processed file, not just successes. With Total 10, Done 3, Skipped 1 and
        /// Failed 1 it gives (5*100/10) = 50. A run with no videos reports 0 instead of dividing by
        /// zero.
        /// </summary>
        public int Percent => Total == 0 ? 0 : (int)((Done + Skipped + Failed) * 100.0 / Total);
        public string? Error { get; set; }
        public string? CurrentFile { get; set; }
        public string? LastMessage { get; set; }
    }

    /// <summary>
    /// One row of the issueSummary array in the progress JSON, built by BuildIssueSummary.
    /// </summary>
    public class IssueSummaryItem
    {
        public string Category { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    public FfmpegHandlers(
        FfmpegService ffmpegService,
        EncryptedFolderService? encryptedFolderService,
        UserManager? userManager,
        string? rootDirectory,
        MemoryPressureService? memoryPressureService)
    {
        _ffmpegService = ffmpegService;
        _encryptedFolderService = encryptedFolderService;
        _userManager = userManager;
        _rootDirectory = rootDirectory;
        _memoryPressureService = memoryPressureService;
    }

    /// <summary>
    /// Fallback: find the encrypted folder by checking for .fsvault in the file's ancestor directories on the filesystem.
    /// </summary>
    private static string? FindEncryptedFolderFromAbsolutePath(string filePath, string rootDirectory)
    {
        // Starts at the file's own directory, so a .fsvault next to the file counts, and walks up
        // one level at a time.
        var dir = Path.GetDirectoryName(filePath);
        // Stops when GetDirectoryName returns null at the top of the filesystem or when the path
        // no longer starts with the root. The prefix test ignores case.
        while (dir != null && dir.StartsWith(rootDirectory, StringComparison.OrdinalIgnoreCase))
        {
            var vaultFile = Path.Combine(dir, ".fsvault");
            if (File.Exists(vaultFile))
            {
                // For example, root C:\data with a vault in C:\data\a\b gives relative "a\b", then
                // "a/b", then "/a/b". That is the same virtual form built for the encrypted-folder
                // service lookup.
                var relative = Path.GetRelativePath(rootDirectory, dir).Replace('\\', '/');
                return "/" + relative.TrimStart('/');
            }
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    private static bool TryGetMobileAssetOwnerFromAbsolutePath(string filePath, string rootDirectory, out string owner)
    {
        owner = string.Empty;
        // Works on the path relative to the root with forward slashes, so the prefix test behaves
        // the same for either separator.
        var rel = Path.GetRelativePath(rootDirectory, filePath).Replace('\\', '/');
        const string prefix = ".mobile_assets/files/";
        if (!rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var rest = rel[prefix.Length..];
        var slash = rest.IndexOf('/');
        // Fails when no slash follows the prefix (the file sits directly in files/) or when the
        // owner segment is empty (slash at index 0).
        if (slash <= 0)
            return false;

        // For example, ".mobile_assets/files/u1/cam/clip.mp4" leaves rest "u1/cam/clip.mp4", and
        // the owner becomes "u1".
        owner = rest[..slash];
        return !string.IsNullOrWhiteSpace(owner);
    }

    private static bool LooksLikeMedia(byte[] data)
    {
        // Callers pass at most the first 16 bytes of a file. Anything shorter than 4 bytes never
        // counts as media, even before the index-based checks below run.
        if (data.Length < 4) return false;
        // This marker is searched at every offset of the buffer, not at a fixed position, so it
        // matches wherever it falls within the sniffed header.
        if (ContainsAscii(data, "ftyp")) return true;                 // MP4/HEIC/M4V variants
        if (HasAsciiAt(data, 0, "RIFF")) return true;                 // AVI (RIFF container)
        if (HasAsciiAt(data, 0, "OggS")) return true;                 // OGG container
        if (HasAsciiAt(data, 0, "FLV")) return true;                  // FLV
        if (data[0] == 0x1A && data[1] == 0x45 && data[2] == 0xDF && data[3] == 0xA3) return true; // EBML (Matroska/WebM)
        if (data[0] == 0x30 && data[1] == 0x26 && data[2] == 0xB2 && data[3] == 0x75) return true; // ASF/WMV
        if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && (data[3] == 0xBA || data[3] == 0xB3)) return true; // MPEG PS
        // This test looks at one byte only, so it accepts many more buffers than the multi-byte
        // signatures above.
        if (data[0] == 0x47) return true;                             // MPEG-TS (common start sync 0x47)
        return false;
    }

    private static bool HasAsciiAt(byte[] data, int offset, string value)
    {
        // Returns false, without throwing, when the value would run past the end of the buffer.
        if (offset < 0 || data.Length < offset + value.Length)
            return false;
        for (var i = 0; i < value.Length; i++)
        {
            // Compares each char cast to a byte, so it is only meaningful for ASCII values like
            // the signatures passed in this file.
            if (data[offset + i] != (byte)value[i])
                return false;
        }
        return true;
    }

    private static bool ContainsAscii(byte[] data, string value)
    {
        if (data.Length < value.Length)
            return false;
        // Slides a window over every start offset from 0 to Length - value.Length, inclusive.
        for (var i = 0; i <= data.Length - value.Length; i++)
        {
            if (HasAsciiAt(data, i, value))
                return true;
        }
        return false;
    }

    public async Task HandleStatusAsync(HttpListenerContext context)
    {
        // Reads the download status snapshot once. Install state and the thumbnail and transcode
        // job counters are read live from the service as the object is built. This endpoint
        // accepts any HTTP method.
        var status = _ffmpegService.GetDownloadStatus();
        await HttpHelpers.SendJsonAsync(context.Response, new
        {
            installed = _ffmpegService.IsInstalled,
            downloading = status.IsDownloading,
            progress = status.ProgressPercentage,
            error = status.Error,
            platform = status.Platform,
            architecture = status.Architecture,
            autoDownloadSupported = status.AutoDownloadSupported,
            installedPath = status.InstalledPath,
            installedFrom = status.InstalledFrom,
            activeDownloadUrl = status.ActiveDownloadUrl,
            lastAttemptedDownloadUrl = status.LastAttemptedDownloadUrl,
            lastAttemptError = status.LastAttemptError,
            candidateDownloadUrls = status.CandidateDownloadUrls,
            maxConcurrentThumbnailJobs = _ffmpegService.MaxConcurrentThumbnailJobs,
            activeThumbnailJobs = _ffmpegService.ActiveThumbnailJobs,
            queuedThumbnailJobs = _ffmpegService.QueuedThumbnailJobs,
            maxConcurrentTranscodeJobs = _ffmpegService.MaxConcurrentTranscodeJobs,
            activeTranscodeJobs = _ffmpegService.ActiveTranscodeJobs,
            queuedTranscodeJobs = _ffmpegService.QueuedTranscodeJobs
        });
    }

    public async Task HandleDownloadAsync(HttpListenerContext context)
    {
        // Any method other than POST gets a bare 405 with no body.
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            return;
        }

        if (_ffmpegService.IsInstalled)
        {
            await HttpHelpers.SendJsonAsync(context.Response, new { success = true, message = "Already installed" });
            return;
        }

        // Once StartDownloadAsync returns, the reply says only that the download started. Clients
        // follow progress through the downloading and progress fields of the status endpoint.
        await _ffmpegService.StartDownloadAsync();
        await HttpHelpers.SendJsonAsync(context.Response, new { success = true, message = "Download started" });
    }

    public async Task HandleGenProgressAsync(HttpListenerContext context)
    {
        // Copies the static into a local so the null check and every field read below use the same
        // run, even if a new run replaces it meanwhile.
        var p = _genProgress;
        if (p == null)
        {
            // Before any run has started, this returns an idle shape with the same lowercase field
            // names as the full reply.
            await HttpHelpers.SendJsonAsync(context.Response, new { running = false, total = 0, done = 0, skipped = 0, failed = 0, percent = 0, finished = true });
            return;
        }
        // Exposes only the newest 8 of the up to 64 kept messages. The summary counts every issue,
        // including ones already trimmed from Errors.
        await HttpHelpers.SendJsonAsync(context.Response, new { p.Running, p.Total, p.Done, p.Skipped, p.Failed, p.Percent, p.Finished, p.Error, p.CurrentFile, p.LastMessage, recentErrors = p.Errors.TakeLast(8).ToList(), issueSummary = BuildIssueSummary(p.IssueCounts) });
    }

    /// <summary>
    /// Records a message and its category but does not touch Failed or Skipped. Each caller
    /// increments the right counter itself.
    /// </summary>
    private static void AddProgressIssue(GenerationProgress progress, string message)
    {
        progress.LastMessage = message;
        var category = GetIssueCategory(message);
        progress.IssueCounts[category] = progress.IssueCounts.TryGetValue(category, out var count) ? count + 1 : 1;
        progress.Errors.Add(message);
        // Drops the oldest entry once the list passes 64, so the list works as a bounded history
        // of recent issues.
        if (progress.Errors.Count > 64) progress.Errors.RemoveAt(0);
    }

    private static List<IssueSummaryItem> BuildIssueSummary(IReadOnlyDictionary<string, int> issueCounts)
    {
        // Sorts by count, highest first. Equal counts are ordered by label, ignoring case, so the
        // order is stable between polls.
        return issueCounts
            .Select(kvp => new IssueSummaryItem
            {
                Category = kvp.Key,
                Label = GetIssueCategoryLabel(kvp.Key),
                Count = kvp.Value
            })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string GetIssueCategory(string message)
    {
        // The first match wins, so test order matters. "mobile decrypt failed (key mismatch)" hits
        // "decrypt" before the key checks and counts as decrypt. "encrypted folder locked (unlock
        // first)" counts as key. A message with none of these phrases counts as other.
        if (message.Contains("memory budget", StringComparison.OrdinalIgnoreCase)) return "memory";
        if (message.Contains("decrypt", StringComparison.OrdinalIgnoreCase)) return "decrypt";
        if (message.Contains("unlock", StringComparison.OrdinalIgnoreCase)
            || message.Contains("no usable key", StringComparison.OrdinalIgnoreCase)
            || message.Contains("key mismatch", StringComparison.OrdinalIgnoreCase)
            || message.Contains("encrypted key unavailable", StringComparison.OrdinalIgnoreCase)) return "key";
        if (message.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase)) return "ffmpeg";
        return "other";
    }

    /// <summary>
    /// Maps a category to the label shown in the summary. Unknown categories fall back to "other".
    /// </summary>
    private static string GetIssueCategoryLabel(string category) => category switch
    {
        "memory" => "memory budget",
        "decrypt" => "decrypt",
        "key" => "key/unlock",
        "ffmpeg" => "ffmpeg",
        _ => "other"
    };

    public async Task HandleGenerateThumbnailsAsync(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST") { context.Response.StatusCode = 405; return; }
        // Checks run in this order: method, FFmpeg installed, root configured, and no run already
        // active. A run that is already active is reported with success true and already true, not
        // as an error.
        if (!_ffmpegService.IsInstalled) { await HttpHelpers.SendJsonAsync(context.Response, new { success = false, error = "FFmpeg not installed" }); return; }
        if (_rootDirectory == null) { await HttpHelpers.SendJsonAsync(context.Response, new { success = false, error = "Root directory not configured" }); return; }
        if (_genProgress?.Running == true) { await HttpHelpers.SendJsonAsync(context.Response, new { success = true, already = true, message = "Already running" }); return; }

        var path = context.Request.QueryString["path"] ?? "";
        // Recursion is on by default. Only the exact value "false" turns it off.
        var recursive = context.Request.QueryString["recursive"] != "false";
        // Leading slashes are trimmed so Path.Combine does not treat the query value as rooted.
        // GetFullPath then resolves any ".." segments before the root check.
        var fullPath = Path.GetFullPath(Path.Combine(_rootDirectory, path.TrimStart('/', '\\')));
        var rootPrefix = _rootDirectory.EndsWith(Path.DirectorySeparatorChar) ? _rootDirectory : _rootDirectory + Path.DirectorySeparatorChar;
        // Both sides get a trailing separator, so the root itself matches while a sibling does
        // not. With root C:\data, "C:\data2\" fails the prefix "C:\data\". The directory must also
        // exist.
        if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(fullPath))
        { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, new { success = false, error = "Invalid path" }); return; }

        // The cache sits under the root and is shared by every run. Its JPEG files are never
        // collected below because the extension filter allows only video types.
        var cacheDir = Path.Combine(_rootDirectory, ".thumbnails");
        Directory.CreateDirectory(cacheDir);

        var videoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".webm", ".ogv" };
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // The file list is fixed here. Videos added after this point are not part of this run, and
        // Total never changes.
        var videos = Directory.GetFiles(fullPath, "*", searchOption).Where(f => videoExts.Contains(Path.GetExtension(f))).ToList();

        // The run is published before the memory gate. If the gate refuses, Running is cleared so
        // a later request can start again.
        var progress = new GenerationProgress { Running = true, Total = videos.Count };
        _genProgress = progress;

        // Capture session key NOW while we have the request context (user is logged in)
        var requestSessionKey = _userManager?.GetSessionEncryptionKey(HttpHelpers.GetSessionToken(context.Request));

        // A fixed 96 MiB reservation check for the run as a whole, labelled with the folder name,
        // before any background work begins.
        if (!TryPrepareVideoThumbnailWork(fullPath, 96L * 1024 * 1024))
        {
            progress.Running = false;
            context.Response.StatusCode = 503;
            await HttpHelpers.SendJsonAsync(context.Response, new { success = false, error = "Memory budget active. Trim memory or lower concurrent load before generating thumbnails." });
            return;
        }

        // Kick off background task — returns immediately so UI never freezes
        _ = Task.Run(async () =>
        {
            // Per-file errors are caught inside the loop. This outer handler only records failures
            // outside that handler in Error.
            try
            {
                foreach (var videoPath in videos)
                {
                    // The loop stops before the next file whenever Running has been cleared on
                    // this progress object.
                    if (!progress.Running) break;
                    try
                    {
                        var videoFileName = Path.GetFileName(videoPath);
                        progress.CurrentFile = videoFileName;
                        progress.LastMessage = $"Processing {videoFileName}";
                        // Each file is checked again against its own size-based estimate. A
                        // refusal counts as Skipped, not Failed.
                        if (!TryPrepareVideoThumbnailWork(videoPath, EstimateVideoThumbnailBytes(videoPath)))
                        {
                            progress.Skipped++;
                            AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: skipped due to memory budget");
                            continue;
                        }
                        // The cache name is the first 24 hex characters of a SHA-256 over the
                        // absolute path plus a fixed suffix. The same path always maps to the same
                        // cache file, so a regenerated thumbnail overwrites the old one.
                        var videoNameBytes = System.Text.Encoding.UTF8.GetBytes(videoPath + "|-1|_vthumb");
                        var thumbHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(videoNameBytes));
                        var thumbPath = Path.Combine(cacheDir, thumbHash[..24] + "_vthumb.jpg");
                        // A cache file at least as new as the video is kept. Editing the video
                        // gives it a newer write time, which forces regeneration.
                        if (File.Exists(thumbPath) && File.GetLastWriteTimeUtc(thumbPath) >= File.GetLastWriteTimeUtc(videoPath))
                        {
                            progress.Skipped++;
                            progress.LastMessage = $"{Path.GetFileName(videoPath)}: cached thumbnail already exists";
                            continue;
                        }

                        // tempFile points to a decrypted copy to feed FFmpeg. headerBytes holds
                        // the sniffed header of a file not found in an encrypted folder. A
                        // non-null videoEncKey marks an encrypted-folder source, which makes the
                        // thumbnail get encrypted too.
                        string? tempFile = null;
                        byte[]? headerBytes = null;
                        byte[]? videoEncKey = null;

                        try
                        {
                        // Check if inside encrypted folder
                        if (_encryptedFolderService != null)
                        {
                            // Builds the virtual path as a leading slash plus the root-relative
                            // path with forward slashes.
                            var virtualVideoPath = "/" + Path.GetRelativePath(_rootDirectory, videoPath).Replace('\\', '/');
                            // Asks the service first and falls back to scanning the disk for a
                            // .fsvault marker in the video's ancestor directories.
                            var encFolderPath = _encryptedFolderService.FindEncryptedAncestor(virtualVideoPath)
                                ?? FindEncryptedFolderFromAbsolutePath(videoPath, _rootDirectory);
                            if (!string.IsNullOrEmpty(encFolderPath))
                            {
                                // A null key means no key is available for that folder, and the
                                // file counts as Failed.
                                var encKey = _encryptedFolderService.TryGetAnyKey(encFolderPath);
                                if (encKey == null)
                                {
                                    progress.Failed++;
                                    AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: encrypted folder locked (unlock first)");
                                    continue;
                                }
                                videoEncKey = encKey;

                                // The temp name pairs a random GUID with the video's extension. It
                                // is registered before creation, and the finally near the end of
                                // the file releases it once tempFile is set.
                                var tempHandle = Path.Combine(Path.GetTempPath(), $"ffthumb_{Guid.NewGuid():N}{Path.GetExtension(videoPath)}");
                                TempFiles.Register(tempHandle);
                                tempFile = tempHandle;
                                // On decrypt failure, continue leaves both using blocks, which
                                // disposes the streams. The outer finally then releases the temp
                                // copy.
                                await using (var encSrc = File.OpenRead(videoPath))
                                await using (var decDst = File.Create(tempFile))
                                    if (!await EncryptedFolderService.DecryptToStreamAsync(encSrc, encKey, decDst))
                                    {
                                        progress.Failed++;
                                        AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: decrypt failed");
                                        continue;
                                    }
                            }
                        }

                        // Only files that were not already decrypted from an encrypted folder are
                        // sniffed here.
                        if (tempFile == null)
                        {
                            await using (var sniff = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                headerBytes = new byte[16];
                                var read = await sniff.ReadAsync(headerBytes, 0, headerBytes.Length);
                                // The buffer is shrunk to the bytes actually read, so
                                // LooksLikeMedia sees the real length. Any file under 4 bytes is
                                // treated as non-media.
                                if (read < headerBytes.Length)
                                    Array.Resize(ref headerBytes, read);
                            }

                            // Mobile assets under .mobile_assets/files/{owner}/... may carry encrypted payloads;
                            // try the owner's key and the session key to decrypt them.
                            if (headerBytes != null
                                && !LooksLikeMedia(headerBytes)
                                && _userManager != null
                                && TryGetMobileAssetOwnerFromAbsolutePath(videoPath, _rootDirectory, out var assetOwner))
                            {
                                    // Tries the owner's key first and then the session key
                                    // captured from the request. Blank keys are dropped and
                                    // duplicates are removed, so one key is never tried twice.
                                    var keyCandidates = new List<string?>
                                    {
                                        _userManager.GetOwnerEncryptionKey(assetOwner),
                                        requestSessionKey
                                    }.Where(k => !string.IsNullOrWhiteSpace(k)).Cast<string>().Distinct(StringComparer.Ordinal).ToList();

                                    if (keyCandidates.Count == 0)
                                    {
                                        progress.Failed++;
                                        AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: mobile encrypted key unavailable (set MobileBackupEncryptionPepper or login)");
                                        continue;
                                    }

                                    // Each key decrypts into its own temp file. Success is decided
                                    // only by whether the first bytes of the output pass
                                    // LooksLikeMedia. Any exception moves on to the next key.
                                    foreach (var key in keyCandidates)
                                    {
                                        var tempHandle = Path.Combine(Path.GetTempPath(), $"ffthumb_{Guid.NewGuid():N}{Path.GetExtension(videoPath)}");
                                        TempFiles.Register(tempHandle);
                                        try
                                        {
                                            try
                                            {
                                                await using (var encSrc = File.OpenRead(videoPath))
                                                await using (var decDst = File.Create(tempHandle))
                                                    await MobileAssetEncryption.DecryptStreamAsync(encSrc, decDst, key);

                                                var testHeader = new byte[16];
                                                await using (var decSniff = File.OpenRead(tempHandle))
                                                {
                                                    var testRead = await decSniff.ReadAsync(testHeader, 0, testHeader.Length);
                                                    if (testRead > 0 && LooksLikeMedia(testHeader))
                                                    {
                                                        tempFile = tempHandle;
                                                        break;
                                                    }
                                                }
                                            }
                                            catch { /* try next key */ }
                                        }
                                        finally
                                        {
                                            // Every attempt except the one adopted as tempFile is
                                            // released here, so at most one decrypted copy
                                            // survives to the outer finally.
                                            if (tempFile != tempHandle) TempFiles.Release(tempHandle);
                                        }
                                    }

                                    // No key produced a media header. The message text places this
                                    // under the decrypt category.
                                    if (tempFile == null)
                                    {
                                        progress.Failed++;
                                        AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: mobile decrypt failed (key mismatch)");
                                        continue;
                                    }
                            }

                            // Fallback: try the session key on any remaining non-media payload.
                            if (tempFile == null && headerBytes != null && !LooksLikeMedia(headerBytes) && !string.IsNullOrWhiteSpace(requestSessionKey))
                            {
                                // Reached only for non-media files outside
                                // .mobile_assets/files/{owner}/, because the mobile branch either
                                // sets tempFile or skips the file. It tries the session key once,
                                // with the same header test.
                                var tempHandle = Path.Combine(Path.GetTempPath(), $"ffthumb_{Guid.NewGuid():N}{Path.GetExtension(videoPath)}");
                                TempFiles.Register(tempHandle);
                                try
                                {
                                    try
                                    {
                                        await using (var encSrc = File.OpenRead(videoPath))
                                        await using (var decDst = File.Create(tempHandle))
                                            await MobileAssetEncryption.DecryptStreamAsync(encSrc, decDst, requestSessionKey);

                                        var decryptedHeader = new byte[16];
                                        await using (var decSniff = File.OpenRead(tempHandle))
                                        {
                                            var decRead = await decSniff.ReadAsync(decryptedHeader, 0, decryptedHeader.Length);
                                            if (decRead > 0 && LooksLikeMedia(decryptedHeader))
                                                tempFile = tempHandle;
                                        }
                                    }
                                    catch { }
                                }
                                finally
                                {
                                    // Releases the temp file unless the session-key attempt
                                    // adopted it.
                                    if (tempFile != tempHandle) TempFiles.Release(tempHandle);
                                }
                            }

                            // If it's encrypted but we can't decrypt, skip it cleanly
                            if (tempFile == null && headerBytes != null && !LooksLikeMedia(headerBytes))
                            {
                                // A file that still fails the header test and has no decrypted
                                // copy is counted as Failed without calling FFmpeg. Files whose
                                // header passes go to FFmpeg as they are.
                                progress.Failed++;
                                AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: encrypted/non-media and no usable key");
                                continue;
                            }
                        }

                        // Plain sources, including mobile assets decrypted with a user key, get an
                        // unencrypted cache file. Only encrypted-folder sources take the encrypt
                        // branch.
                        if (videoEncKey == null)
                        {
                        // Plain folder: generate the thumbnail directly into the cache
                        var thumbResult = await _ffmpegService.GenerateThumbnailFileAsync(tempFile ?? videoPath, thumbPath);
                        // A null result from the service is the only failure signal checked here.
                        if (thumbResult == null)
                        {
                            progress.Failed++;
                            AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: ffmpeg thumbnail generation failed");
                        }
                        else
                        {
                            progress.Done++;
                            progress.LastMessage = $"{Path.GetFileName(videoPath)}: thumbnail generated";
                        }
                        }
                        else
                        {
                            // Encrypted folder: generate JPEG to temp → encrypt → write to thumbPath
                            var jpgTmp = Path.Combine(Path.GetTempPath(), $"ffthumbjpg_{Guid.NewGuid():N}.jpg");
                            // The JPEG goes to a temp file first, so only the encrypted bytes are
                            // written to the cache path.
                            TempFiles.Register(jpgTmp);
                            try
                            {
                                var thumbResult = await _ffmpegService.GenerateThumbnailFileAsync(tempFile ?? videoPath, jpgTmp);
                                if (thumbResult == null)
                                {
                                    progress.Failed++;
                                    AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: ffmpeg thumbnail generation failed");
                                }
                                else
                                {
                                    // Reads from the path the service returned, not from jpgTmp
                                    // directly.
                                    await using (var jpgSrc = File.OpenRead(thumbResult))
                                    await using (var encDst = new FileStream(thumbPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                    {
                                        var ok = await EncryptedFolderService.EncryptToStreamAsync(jpgSrc, videoEncKey, encDst);
                                        if (ok) { progress.Done++; progress.LastMessage = $"{Path.GetFileName(videoPath)}: encrypted thumbnail generated"; }
                                        else
                                        {
                                            progress.Failed++;
                                            AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: encrypted thumbnail write failed");
                                            // Deletes the partly written cache file. Otherwise its
                                            // fresh write time would make a later run skip this
                                            // video as already cached.
                                            try { File.Delete(thumbPath); } catch { }
                                        }
                                    }
                                }
                            }
                            finally { TempFiles.Release(jpgTmp); }
                        }
                        }
                        finally
                        {
                            // Runs on every exit from the per-file block, including each continue,
                            // and releases whichever decrypted copy was adopted.
                            if (tempFile != null) TempFiles.Release(tempFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unexpected error on one file counts as Failed, and the loop moves on
                        // to the next video.
                        progress.Failed++;
                        AddProgressIssue(progress, $"{Path.GetFileName(videoPath)}: unexpected error - {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                progress.Error = ex.Message;
                progress.LastMessage = ex.Message;
            }
            finally
            {
                // Always clears Running, even after an outer failure, so the next request is not
                // rejected as already running.
                progress.Running = false;
                progress.CurrentFile = null;
            }
        });

        // Replies as soon as the task is queued. Per-file outcomes are available only from the
        // progress endpoint.
        await HttpHelpers.SendJsonAsync(context.Response, new { success = true, total = videos.Count, message = "Started in background" });
    }

    private bool TryPrepareVideoThumbnailWork(string path, long estimatedBytes)
    {
        var budget = _memoryPressureService;
        // With no memory service every request is allowed. Otherwise the service decides, given
        // the byte estimate and an "ffmpeg:" label built from the file name.
        return budget == null || budget.TryPrepareForHeavyOperation(estimatedBytes, $"ffmpeg:{Path.GetFileName(path)}");
    }

    /// <summary>
    /// Estimates the memory a thumbnail job is likely to need for the given video file.
    /// </summary>
    private static long EstimateVideoThumbnailBytes(string fullPath)
    {
        try
        {
            var size = new FileInfo(fullPath).Length;
            // A quarter of the file size, kept within fixed bounds.
            return Math.Clamp(Math.Max(size / 4, 96L * 1024 * 1024), 96L * 1024 * 1024, 256L * 1024 * 1024);
        }
        catch
        {
            // When the size cannot be read, the estimate falls back to the 96 MiB minimum.
            return 96L * 1024 * 1024;
        }
    }
}
