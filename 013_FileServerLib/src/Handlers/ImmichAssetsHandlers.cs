/*
 * Serves the HTTP endpoints of a mobile photo-backup API: listing, uploading, reading, updating,
 * deleting and counting a user's assets, and producing thumbnails, originals and transcoded video.
 * Each handler authenticates the request first, and the read paths fall back to shared-link,
 * shared-album or partner access. Handlers then read or write asset metadata through the asset
 * service and stream files from the storage roots. Thumbnails are built on demand or by background
 * jobs and cached per asset under ".mobile_assets/thumbs", encrypted with the resolved key when
 * there is one. A static two-slot semaphore bounds concurrent builds, and encrypted assets are
 * decrypted to temp files before decoders or ffmpeg read them.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using static FileServerLib.Handlers.Immich.ImmichHandlerBase;

namespace FileServerLib.Handlers;

/// <summary>
/// Each Handle method takes the listener context, writes and closes the whole response itself, and
/// returns nothing to its caller. The thumbnail helpers below are shared by the upload,
/// bulk-generation and on-demand thumbnail paths.
/// </summary>
public sealed class ImmichAssetsHandlers : ImmichCompatHandlerBase
{
    /// <summary>
    /// Static, so the two slots are shared by every instance of the handler. On-demand thumbnail
    /// requests wait for a slot, and upload warm-ups try Wait(0) and give up when both are taken.
    /// The bulk job in HandleGenerateMyBackupThumbnailsAsync does not take a slot; it processes its
    /// files one at a time on its own task.
    /// </summary>
    private static readonly SemaphoreSlim _thumbSem = new(2, 2);

    /// <summary>Upload warm-ups still building, by asset id; an on-demand request awaits one instead of racing it on the cache file.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _uploadThumbWarms = new();

    /// <summary>
    /// The router, ffmpeg, memory-pressure and tag services may be null; every use of them below
    /// checks for null first and falls back to the single root directory or skips the feature.
    /// </summary>
    public ImmichAssetsHandlers(MobileAssetService assetService, UserManager userManager, string rootDirectory, StorageRouter? router, FfmpegService? ffmpegService, MemoryPressureService? memoryPressureService, TagService? tagService, ImmichCompatState state)
        : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state) { }

    /// <summary>
    /// Flow: authenticate, wait for the snapshot prewarm, parse the filters, derive an ETag from
    /// them, and answer 304 on a match. Otherwise it loads or builds the cached list snapshot,
    /// starts a background pass over its videos, and sends the payload with the ETag.
    /// </summary>
    public async Task HandleListAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // This is awaited before any query parsing, so even a request that ends in 304 waits for
        // the prewarm.
        await WaitForSnapshotPrewarmAsync();
        var qs = ctx.Request.QueryString;
        bool? isFavorite = null, isArchived = null;
        string? type = null;
        // Only "true" in any letter case sets true; any other present value, such as "1" or "yes",
        // gives false. An absent parameter leaves the filter null.
        if (qs["isFavorite"] != null) isFavorite = qs["isFavorite"]!.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (qs["isArchived"] != null) isArchived = qs["isArchived"]!.Equals("true", StringComparison.OrdinalIgnoreCase);
        type = qs["type"];
        // Defaults are page 1 and size int.MaxValue, so one page holds everything. A value that is
        // non-numeric or below 1 keeps the default: size=0 leaves int.MaxValue and page=-3 leaves
        // 1.
        int page = 1, size = int.MaxValue;
        if (int.TryParse(qs["page"], out var p) && p >= 1) page = p;
        if (int.TryParse(qs["size"], out var s) && s >= 1) size = s;
        DateTime? updatedAfter = null;
        var updatedAfterStr = qs["updatedAfter"];
        // RoundtripKind keeps a Z suffix or an offset, and ToUniversalTime then gives the same
        // instant in UTC. A value with no zone parses as Unspecified, which ToUniversalTime treats
        // as server local time.
        if (updatedAfterStr != null && DateTime.TryParse(updatedAfterStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var updatedAfterDt))
            updatedAfter = updatedAfterDt.ToUniversalTime();

        // The key combines the username with every filter, page and size. The ETag is derived from
        // this key alone, before the snapshot is loaded, so a matching If-None-Match skips the
        // load entirely.
        var filterKey = BuildAssetListFilterKey(user.Username, isFavorite, isArchived, type, page, size, updatedAfter);
        string etagVal = BuildAssetListEtag(filterKey);
        var ifNoneMatch = ctx.Request.Headers["If-None-Match"];
        // This is a plain string equality, so a header with several tags or a weak "W/" prefix
        // never matches and gets the full body.
        if (ifNoneMatch != null && ifNoneMatch == etagVal)
        {
            ctx.Response.StatusCode = (int)System.Net.HttpStatusCode.NotModified;
            ctx.Response.Close();
            return;
        }
        // snapshotAssets can be null while payload is still sent. The background duration pass
        // only runs when the asset list is present.
        var (payload, snapshotAssets) = await GetOrCreateAssetListSnapshotAsync(user.Username, isFavorite, isArchived, type, page, size, updatedAfter);

        var encKey = GetUserEncryptionKey(ctx.Request);
        // The task is fire-and-forget, so the response never waits for it and its exceptions are
        // not observed here. It uses the encryption key of this request.
        if (snapshotAssets != null)
            _ = Task.Run(() => EnsureVideoDurationsAsync(snapshotAssets, encKey));

        // The header is set before SendJson because response headers cannot change once the body
        // starts.
        ctx.Response.Headers["ETag"] = etagVal;
        await SendJson(ctx, payload);
    }

    /// <summary>
    /// Starts one background thumbnail job per user and returns at once. Clients poll
    /// HandleMyBackupThumbnailProgressAsync, and both methods share the same progress object from
    /// _state.ThumbProgressByUser.
    /// </summary>
    public async Task HandleGenerateMyBackupThumbnailsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // Stale-entry cleanup runs on every call, before the method check, so even rejected
        // requests prune old progress entries.
        CleanupStaleThumbnailProgress();
        if (!ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        { ctx.Response.StatusCode = 405; await SendJson(ctx.Response, new { success = false, error = "Method not allowed" }); return; }
        ImmichCompatModels.ThumbGenerateRequest? req = null;
        // The body is optional. An unreadable or invalid body is swallowed and behaves like no
        // body: all media, no forced rebuild, and no video frame time.
        try { if (ctx.Request.HasEntityBody) req = await HttpHelpers.ReadJsonAsync<ImmichCompatModels.ThumbGenerateRequest>(ctx.Request); } catch { }
        var progress = _state.ThumbProgressByUser.GetOrAdd(user.Username, _ => new());
        // A second start while a job runs gets success and started=true but launches nothing new.
        // Its Ids and Force are ignored, and the counters keep describing the running job.
        if (progress.Running)
        {
            await SendJson(ctx.Response, new { success = true, started = true, message = "Thumbnail generation already running" });
            return;
        }
        var files = await _assetService.ListAssetsAsync(user.Username);
        // Only IMAGE and VIDEO assets are processed; any other Type is not counted in Total.
        var media = files.Where(a => a.Type == "IMAGE" || a.Type == "VIDEO").ToList();
        // Matching is case-insensitive on asset ids. An empty or missing Ids list means every
        // media asset of the user, and ids that match nothing simply shrink Total.
        if (req?.Ids is { Count: > 0 })
        {
            var wanted = req.Ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
            media = media.Where(a => wanted.Contains(a.Id)).ToList();
        }
        // All counters are reset before the task starts. A poll right after this response
        // therefore already sees the new Total with zero progress rather than the last run's
        // numbers.
        progress.Running = true;
        progress.Total = media.Count;
        progress.Done = 0;
        progress.Skipped = 0;
        progress.Failed = 0;
        progress.VideoTimeSeconds = req?.TimeSeconds;
        progress.CurrentFile = null;
        progress.Error = null;
        progress.Errors.Clear();
        TouchThumbnailProgress(progress);

        _ = Task.Run(async () =>
        {
            // This outer try/finally ensures Running returns to false even if the loop itself
            // throws, so a later start is never blocked by a crashed job. Exceptions from one file
            // are caught inside the loop and only count as Failed.
            try
            {
                foreach (var meta in media)
                {
                    progress.CurrentFile = meta.OriginalFileName;
                    TouchThumbnailProgress(progress);
                    try
                    {
                        var fullPath = ResolveAssetReadPath(meta.RelativePath);
                        // FindThumbCachePath also deletes any legacy ".jpg" cache files it passes
                        // while searching.
                        var cachePath = FindThumbCachePath(meta.Id);
                        // A file is skipped when its cache is at least as new as the source,
                        // unless Force is true. For example, a source rewritten after its
                        // thumbnail was cached has a newer write time and is rebuilt. A missing
                        // cache or missing source never takes this skip.
                        if (req?.Force != true && File.Exists(cachePath) && File.Exists(fullPath) && File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(fullPath))
                        { progress.Skipped++; TouchThumbnailProgress(progress); continue; }
                        // A memory-budget refusal counts as Skipped, not Failed. All error
                        // messages are capped at 20 entries per run.
                        if (!TryPrepareThumbnailGeneration(meta, fullPath))
                        {
                            progress.Skipped++;
                            if (progress.Errors.Count < 20) progress.Errors.Add($"{meta.OriginalFileName}: skipped due to memory budget");
                            TouchThumbnailProgress(progress);
                            continue;
                        }
                        // There is no request and no shared access, so ResolveThumbEncryptionKey
                        // falls back to this user's stored key. TimeSeconds picks the video frame
                        // when ffmpeg is used.
                        var ok = await TryBuildAndCacheThumbnailAsync(meta, null, user, false, null, req?.TimeSeconds);
                        if (ok)
                        {
                            progress.Done++;
                            TouchThumbnailProgress(progress);
                            continue;
                        }
                        progress.Failed++;
                        if (progress.Errors.Count < 20) progress.Errors.Add($"{meta.OriginalFileName}: thumbnail generation failed");
                        TouchThumbnailProgress(progress);
                    }
                    catch (Exception ex)
                    {
                        progress.Failed++;
                        if (progress.Errors.Count < 20) progress.Errors.Add($"{meta.OriginalFileName}: {ex.Message}");
                        TouchThumbnailProgress(progress);
                    }
                }
            }
            catch (Exception ex) { progress.Error = ex.Message; TouchThumbnailProgress(progress); }
            finally { progress.CurrentFile = null; progress.Running = false; TouchThumbnailProgress(progress); }
        });
        await SendJson(ctx.Response, new { success = true, started = true, total = media.Count, message = "Thumbnail generation started" });
    }

    /// <summary>
    /// Polling for a user who never started a job creates an empty entry, which reports idle with
    /// zeros.
    /// </summary>
    public async Task HandleMyBackupThumbnailProgressAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        CleanupStaleThumbnailProgress();
        var progress = _state.ThumbProgressByUser.GetOrAdd(user.Username, _ => new());
        // The entry is touched on every poll as well as by the job.
        TouchThumbnailProgress(progress);
        var pgProcessed = progress.Done + progress.Skipped + progress.Failed;
        // Percent truncates toward zero. With 1 of 3 processed it reports 33, and with Total 0 it
        // reports 0 instead of dividing by zero.
        var pgPercent = progress.Total == 0 ? 0 : (int)(pgProcessed * 100.0 / progress.Total);
        // recentErrors returns at most the last 5 of the up to 20 stored messages.
        await SendJson(ctx.Response, new
        {
            running = progress.Running,
            total = progress.Total,
            done = progress.Done,
            skipped = progress.Skipped,
            failed = progress.Failed,
            processed = pgProcessed,
            percent = pgPercent,
            current = progress.CurrentFile,
            videoTimeSeconds = progress.VideoTimeSeconds,
            idle = !progress.Running,
            error = progress.Error,
            recentErrors = progress.Errors.TakeLast(5).ToList()
        });
    }

    public async Task HandleAssetIndexStatusAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await SendJson(ctx.Response, _assetService.GetAssetIndexStatus());
    }

    /// <summary>
    /// Answers, per checksum in the body, whether the client should upload. A checksum already
    /// stored for this user is rejected with the existing asset id, and any other checksum is
    /// accepted.
    /// </summary>
    public async Task HandleBulkUploadCheckAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        string body;
        // A body read failure is not caught here, unlike the JSON parse below.
        using (var sr = new StreamReader(ctx.Request.OpenBoundedBody(), System.Text.Encoding.UTF8))
            body = await sr.ReadToEndAsync();
        // The map is keyed by checksum, so the results contain one entry per distinct checksum,
        // not one per submitted item.
        var checksumToDeviceId = new Dictionary<string, string>();
        try
        {
            // Malformed JSON, or a body without "assets", leaves the map empty and the response is
            // an empty results list.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("assets", out var assetsArr))
                foreach (var a in assetsArr.EnumerateArray())
                {
                    var id = a.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                    var checksum = a.TryGetProperty("checksum", out var cEl) ? cEl.GetString() ?? "" : "";
                    // Items without a checksum are dropped and get no result at all. If two items
                    // share a checksum, the later id wins: ids "A" then "B" with the same checksum
                    // produce one result with id "B".
                    if (!string.IsNullOrEmpty(checksum)) checksumToDeviceId[checksum] = id;
                }
        }
        catch { }
        var existing = await _assetService.CheckExistingAsync(checksumToDeviceId.Keys.ToList(), user.Username);
        var results = checksumToDeviceId.Select(kv =>
        {
            var isDuplicate = existing.TryGetValue(kv.Key, out var duplicateId);
            // reason and assetId are null for accepted items.
            return new { id = kv.Value, action = isDuplicate ? "reject" : "accept", reason = isDuplicate ? "duplicate" : (string?)null, assetId = isDuplicate ? duplicateId : null };
        }).ToList();
        await SendJson(ctx.Response, new { results });
    }

    /// <summary>
    /// When this is null, every rules call in the upload handler is skipped: no writability check,
    /// no size or file checks, no quota reservation and no commit.
    /// </summary>
    public FileServerLib.Services.ImmichUploadRules? UploadRules { get; set; }

    /// <summary>
    /// Steps, in order: content type, writability, header-checksum duplicate check, upload begin
    /// and pipeline gate, multipart parse, file and field extraction, MIME and type, target path,
    /// quota, write with checksum, second duplicate check, metadata save, commit, custom fields,
    /// and a thumbnail warm-up. The response is 201 with the new asset.
    /// </summary>
    public async Task HandleUploadAssetAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        SemaphoreSlim? uploadGate = null;
        FileServerLib.Services.ImmichUpload? upload = null;
        string? storedPath = null;
        // completed and storedPath drive the cleanup in finally. A file that reached disk is
        // deleted unless its metadata was saved first.
        var completed = false;
        try
        {
            var contentType = ctx.Request.ContentType ?? "";
            if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            { ctx.Response.StatusCode = 400; await SendJson(ctx.Response, new { error = "Expected multipart/form-data" }); return; }

            // Any RequestRejectedException thrown by the rules calls in this try is turned into
            // its own status code and payload by the first catch below.
            UploadRules?.EnsureWritable(user, "POST", ctx.Request.Url?.AbsolutePath ?? "/api/assets");

            // Pre-upload duplicate check: if the client sent a checksum header, skip the body entirely.
            var headerChecksum = ctx.Request.Headers["x-immich-checksum"];
            // With a checksum header, a known duplicate is answered with 200 and the existing id
            // before the body is read or any upload slot is taken.
            if (!string.IsNullOrEmpty(headerChecksum))
            {
                var preExisting = await _assetService.CheckExistingAsync(new List<string> { headerChecksum }, user.Username);
                if (preExisting.ContainsKey(headerChecksum))
                {
                    ctx.Response.StatusCode = 200;
                    await SendJson(ctx.Response, new { id = preExisting[headerChecksum], status = "duplicate" });
                    return;
                }
            }

            // Begin gets the declared Content-Length. upload is disposed and the gate released in
            // finally, including on every early return after this point.
            upload = UploadRules?.Begin(user, ctx.Request.ContentLength64);
            uploadGate = await AcquireUploadPipelineGateAsync(ctx.Request, "assets");

        // upload.CheckBody is handed to the parser only when rules are configured.
        using var parsed = await ParseMultipartAsync(ctx.Request, 0, upload == null ? null : upload.CheckBody);

        OnLog("[UPLOAD] fields=" + string.Join(",", parsed.Fields.Keys) + " files=" + string.Join(",", parsed.Files.Keys));

        // Use streaming approach for assetData (may be large video)
        if (!parsed.Files.TryGetValue("assetData", out var fileEntry) &&
            !parsed.Files.TryGetValue("file", out fileEntry) &&
            !parsed.Files.TryGetValue("asset", out fileEntry))
        {
            // Try first file entry with any name
            fileEntry = parsed.Files.Values.FirstOrDefault();
            // Part names are tried in order: assetData, file, asset, then the first file part of
            // any name. This 400 happens only when the request carried no file part at all.
            if (fileEntry == null) { ctx.Response.StatusCode = 400; await SendJson(ctx.Response, new { error = "Missing assetData field. Received files: " + string.Join(",", parsed.Files.Keys) }); return; }
        }

        // The "filename" form field wins over the part's own file name. Only when both are missing
        // is a random "asset_<guid>" name used.
        var originalFileName = parsed.Fields.GetValueOrDefault("filename") ?? fileEntry.FileName ?? $"asset_{Guid.NewGuid()}";
        var isFavorite = (parsed.Fields.GetValueOrDefault("isFavorite") ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase);
        var fileCreatedAt = DateTime.UtcNow;
        // Both timestamps default to the current UTC time. A parsed value keeps the kind
        // RoundtripKind gives it and, unlike the list filter, is not converted to UTC here.
        if (parsed.Fields.TryGetValue("fileCreatedAt", out var fca) && DateTime.TryParse(fca, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedCreatedAt)) fileCreatedAt = parsedCreatedAt;
        var fileModifiedAt = DateTime.UtcNow;
        if (parsed.Fields.TryGetValue("fileModifiedAt", out var fma) && DateTime.TryParse(fma, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedModifiedAt)) fileModifiedAt = parsedModifiedAt;

        // Resolve MIME type: use client-provided type, fall back to extension-based detection for octet-stream
        var mimeType = fileEntry.ContentType ?? "application/octet-stream";
        // A generic octet-stream type is replaced by the extension lookup, but only when that
        // lookup gives something more specific. A video/ result then makes the asset VIDEO below.
        if (mimeType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            var ext = Path.GetExtension(originalFileName);
            if (!string.IsNullOrEmpty(ext))
            {
                var detected = MimeTypeService.GetMimeType(ext);
                if (!detected.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                    mimeType = detected;
            }
        }
        // Every type not starting with video/, including a remaining octet-stream, is classified
        // as IMAGE.
        var assetType = mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "VIDEO" : "IMAGE";

        // The file name and size are checked before any quota is reserved or any byte is written
        // to disk.
        upload?.CheckFile(MobileAssetService.SanitizeFileName(originalFileName), fileEntry.Length);

        var relativePath = MobileAssetService.BuildRelativePath(user.Username, fileCreatedAt, originalFileName);
        string fullPath;
        // With a router, the write directory for the parent folder is chosen by the router.
        // EnsureUniqueFilePath avoids overwriting an existing file, and the relative path is
        // re-derived from the final full path so the metadata matches the file actually written.
        if (_router != null)
        {
            var parentDir = "/" + (Path.GetDirectoryName(relativePath)?.TrimStart('/') ?? string.Empty);
            var targetDir = _router.ResolveWriteDirectory(parentDir);
            var fileName = Path.GetFileName(relativePath);
            fullPath = ImmichCompatHandlerBase.EnsureUniqueFilePath(Path.Combine(targetDir, fileName));
            relativePath = _router.GetRelativePath(fullPath);
        }
        else
        {
            fullPath = Path.Combine(_rootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
            fullPath = ImmichCompatHandlerBase.EnsureUniqueFilePath(fullPath);
            // The stored relative path always starts with "/" and uses forward slashes. For a root
            // of /data and a file at /data/alice/x.jpg, this gives "/alice/x.jpg".
            relativePath = "/" + Path.GetRelativePath(_rootDirectory, fullPath).Replace(Path.DirectorySeparatorChar, '/');
        }

        // Look up the owner's encryption key before consuming the upload body.
        var userEncKey = GetUserEncryptionKey(ctx.Request);
        // The key was looked up first because a keyed upload reserves 64 extra bytes. For example,
        // a 1,000,000-byte body with a key reserves 1,000,064.
        if (upload != null)
        {
            try
            {
                upload.ReserveQuota(fileEntry.Length + (string.IsNullOrEmpty(userEncKey) ? 0 : 64));
            }
            catch (RequestRejectedException ex) when (ex.StatusCode == 507)
            {
                // This runs on a 507 from the quota only. The plaintext checksum is computed from
                // the received body, and if that content is already stored the request is answered
                // as a 200 duplicate instead of a quota error. Otherwise the rethrow reaches the
                // outer catch, which sends the 507.
                string plainChecksum;
                using (var plain = fileEntry.OpenRead())
                    plainChecksum = await MobileAssetService.ComputeChecksumAsync(plain);
                var existing = await _assetService.CheckExistingAsync(new List<string> { plainChecksum }, user.Username);
                if (!existing.TryGetValue(plainChecksum, out var duplicateId)) throw;
                ctx.Response.StatusCode = 200;
                await SendJson(ctx.Response, new { id = duplicateId, status = "duplicate" });
                return;
            }
        }

        // Save file directly to disk from disk-backed stream
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // storedPath is set before writing, so a partially written file is removed by finally if
        // anything later fails.
        storedPath = fullPath;
        // The user's key is passed with the write, matching IsEncrypted below. A checksum that
        // differs from the header is only logged; the upload continues with the computed checksum.
        var checksum = await fileEntry.CopyToFileAndComputeChecksumAsync(fullPath, userEncKey);
        if (!string.IsNullOrWhiteSpace(headerChecksum) && !string.Equals(headerChecksum, checksum, StringComparison.Ordinal))
            OnLog("[UPLOAD] checksum header mismatch file=" + originalFileName);

        // Verify no duplicate was stored concurrently by another request while this upload was running.
        var existing2 = await _assetService.CheckExistingAsync(new List<string> { checksum }, user.Username);
        // This second check covers the same content having been stored while this upload was in
        // progress. The new copy is deleted and storedPath cleared so finally does not try again.
        if (existing2.ContainsKey(checksum))
        {
            try { if (File.Exists(fullPath)) File.Delete(fullPath); } catch { }
            storedPath = null;
            ctx.Response.StatusCode = 200;
            await SendJson(ctx.Response, new { id = existing2[checksum], status = "duplicate" });
            return;
        }

        // The asset gets a fresh GUID id. LocalDateTime copies FileCreatedAt, and DeviceAssetId
        // falls back to the original file name when the client sent none.
        var meta = new AssetMeta
        {
            Id = Guid.NewGuid().ToString(),
            OwnerId = user.Username,
            OriginalFileName = originalFileName,
            RelativePath = relativePath,
            Checksum = checksum,
            Type = assetType,
            FileSize = fileEntry.Length,
            IsEncrypted = !string.IsNullOrEmpty(userEncKey),
            FileCreatedAt = fileCreatedAt,
            FileModifiedAt = fileModifiedAt,
            LocalDateTime = fileCreatedAt,
            MimeType = mimeType,
            IsFavorite = isFavorite,
            DeviceId = parsed.Fields.GetValueOrDefault("deviceId") ?? "",
            DeviceAssetId = parsed.Fields.GetValueOrDefault("deviceAssetId") ?? originalFileName
        };

        // Extract EXIF if image (lazy stream; no byte load)
        using (var exifStream = fileEntry.OpenRead())
            ImmichCompatHandlerBase.ExtractExifFromStream(exifStream, meta);

        // EXIF above was read from the received body, while the duration probe gets the stored
        // path together with the key used to write it.
        await TryPopulateVideoDurationAsync(meta, fullPath, userEncKey);
        await _assetService.SaveAssetMetaAsync(meta);
        // From here the metadata references the stored file, so later failures must not delete it;
        // this flag stops the finally cleanup from doing so.
        completed = true;
        long committedSize;
        // The commit uses the size on disk, which can exceed the body length when the file was
        // written with a key. An IOException falls back to the body length.
        try { committedSize = new FileInfo(fullPath).Length; }
        catch (IOException) { committedSize = fileEntry.Length; }
        upload?.Commit(relativePath, committedSize, user.Username, "immich");

        // Apply mobile-provided metadata fields as workspace custom fields (for admin file manager)
        var customFields = BuildMobileAssetMetadataFields(parsed.Fields);
        // Client metadata fields become custom fields only when a tag service exists and at least
        // one field was extracted.
        if (_tagService != null && customFields.Count > 0)
            await _tagService.SetFileCustomFields(meta.RelativePath, customFields, user.Username);

        // The warm-up is not awaited. It may do nothing under memory pressure or when both
        // thumbnail slots are busy.
        TryStartUploadThumbnailWarmAsync(meta, user, userEncKey);

        // Archive, trash, offline and external flags are always false for a fresh upload, and
        // EXIF, people and tags are returned empty.
        ctx.Response.StatusCode = 201;
        await SendJson(ctx.Response, new Dictionary<string, object?>
        {
            ["id"] = meta.Id,
            ["deviceAssetId"] = meta.DeviceAssetId,
            ["deviceId"] = meta.DeviceId,
            ["ownerId"] = ImmichCompatHandlerBase.UsernameToUuid(meta.OwnerId),
            ["fileCreatedAt"] = meta.FileCreatedAt.ToString("o"),
            ["fileModifiedAt"] = meta.FileModifiedAt.ToString("o"),
            ["localDateTime"] = meta.LocalDateTime.ToString("o"),
            ["updatedAt"] = meta.FileModifiedAt.ToString("o"),
            ["type"] = meta.Type,
            ["duration"] = FormatImmichDurationForCurrentClient(meta.DurationSeconds),
            ["checksum"] = meta.Checksum,
            ["originalFileName"] = meta.OriginalFileName,
            ["originalPath"] = meta.RelativePath,
            ["isFavorite"] = meta.IsFavorite,
            ["isArchived"] = false,
            ["isTrashed"] = false,
            ["isOffline"] = false,
            ["isExternal"] = false,
            ["visibility"] = "timeline",
            ["thumbhash"] = null,
            ["exifInfo"] = null,
            ["tags"] = new List<object>(),
            ["people"] = new List<object>(),
            ["faces"] = new List<object>(),
            ["stack"] = null,
            ["duplicateId"] = null,
            ["status"] = "created"
        });
        }
        catch (RequestRejectedException rre)
        {
            // Rules rejections keep their own status code. The body is the exception's payload, or
            // its message when there is no payload.
            ctx.Response.StatusCode = rre.StatusCode;
            await SendJson(ctx.Response, rre.Payload ?? new { error = rre.Message });
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception type and answered with a generic 500
            // that carries no detail.
            OnLog("[UPLOAD] failed: " + ex.GetType().Name + ": " + ex.Message);
            ctx.Response.StatusCode = 500;
            await SendJson(ctx.Response, new { error = "Upload failed" });
        }
        finally
        {
            // Cleanup order is: orphaned file, upload reservation, then pipeline gate. An early
            // return before the gate was acquired leaves uploadGate null, so nothing is released
            // that was not taken.
            if (!completed && storedPath != null) { try { if (File.Exists(storedPath)) File.Delete(storedPath); } catch { } }
            upload?.Dispose();
            uploadGate?.Release();
        }
    }

    /// <summary>
    /// Owner-only lookup: a missing asset and another user's asset both get the same 404, and no
    /// shared or partner access is considered here.
    /// </summary>
    public async Task HandleGetAssetAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var meta = await _assetService.GetAssetMetaAsync(id);
        if (meta == null || meta.OwnerId != user.Username)
        { ctx.Response.StatusCode = 404; await SendJson(ctx.Response, new { error = "Asset not found" }); return; }
        await SendJson(ctx.Response, BuildAssetDto(meta));
    }

    /// <summary>
    /// Checks the memory budget, then tries a thumbnail slot without waiting, then builds the cache
    /// on a background task. A busy server skips the warm-up, and the first thumbnail request
    /// builds it instead.
    /// </summary>
    public void TryStartUploadThumbnailWarmAsync(AssetMeta meta, User user, string? preferredKey)
    {
        if (!TryPrepareThumbnailGeneration(meta))
            return;

        // Background upload warm-up should not contend with on-demand preview requests.
        if (!_thumbSem.Wait(0))
        {
            // The skip is logged and nothing is registered, so a later on-demand request builds
            // the thumbnail itself.
            OnLog($"[THUMBNAIL] upload-postbuild skipped id={meta.Id} because thumbnail workers are busy");
            return;
        }

        var warm = Task.Run(async () =>
        {
            try
            {
                await TryBuildAndCacheThumbnailAsync(meta, null, user, false, preferredKey);
            }
            catch (Exception ex)
            {
                OnLog($"[THUMBNAIL] upload-postbuild failed id={meta.Id}: {ex.Message}");
            }
            finally
            {
                // The slot taken by Wait(0) is released here on success or failure, never by the
                // caller.
                _thumbSem.Release();
            }
        });
        // Registration happens after Task.Run, so the task can already be running or even done;
        // the continuation still runs and removes the entry.
        _uploadThumbWarms[meta.Id] = warm;
        // The KeyValuePair overload removes the entry only if it still holds this exact task. A
        // newer warm-up registered later for the same id is left in place.
        _ = warm.ContinueWith(t => _uploadThumbWarms.TryRemove(new KeyValuePair<string, Task>(meta.Id, t)));
    }

    /// <summary>
    /// The ".v4.jpg" suffix separates current cache files from plain "&lt;id&gt;.jpg" files, which
    /// FindThumbCachePath treats as legacy and deletes.
    /// </summary>
    private static string GetThumbCacheFileName(string id) => id + ".v4.jpg";

    private string GetThumbCachePath(string id)
        => Path.Combine(_rootDirectory, ".mobile_assets", "thumbs", GetThumbCacheFileName(id));

    private static string GetLegacyThumbCachePath(string root, string id)
        => Path.Combine(root, ".mobile_assets", "thumbs", id + ".jpg");

    /// <summary>
    /// Finds which storage root contains a path, so a thumbnail is cached on the same disk as its
    /// source. The separator check stops a root "/data" from matching "/data2/x.jpg". The
    /// comparison ignores case, the first matching root wins, and the primary root is the fallback.
    /// </summary>
    private string GetDiskRootForPath(string fullPath)
    {
        if (_router != null)
        {
            foreach (var root in _router.AllRoots)
            {
                if (fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
                    return root;
            }
        }
        return _rootDirectory;
    }

    /// <summary>
    /// The primary root is searched first, then every span root. Legacy files seen along the way
    /// are deleted on a best-effort basis. When nothing is found the primary path is returned, so
    /// callers' File.Exists checks fail and a rebuild follows.
    /// </summary>
    private string FindThumbCachePath(string id)
    {
        var path = GetThumbCachePath(id);
        if (File.Exists(path)) return path;
        var legacyPath = GetLegacyThumbCachePath(_rootDirectory, id);
        if (File.Exists(legacyPath)) { try { File.Delete(legacyPath); } catch { } }
        if (_router != null)
        {
            foreach (var root in _router.SpanRoots)
            {
                var p = Path.Combine(root, ".mobile_assets", "thumbs", GetThumbCacheFileName(id));
                if (File.Exists(p)) return p;
                var legacy = GetLegacyThumbCachePath(root, id);
                if (File.Exists(legacy)) { try { File.Delete(legacy); } catch { } }
            }
        }
        return path;
    }

    /// <summary>
    /// Checks for the JPEG start-of-image marker, bytes FF D8, at the start of the buffer.
    /// </summary>
    private static bool LooksLikeJpeg(byte[] data)
        => data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>
    /// Reads at most 4 bytes, and at least 2 must arrive for the marker check to pass.
    /// </summary>
    private static async Task<bool> LooksLikeJpegFileAsync(string path)
    {
        var header = new byte[4];
        await using var stream = File.OpenRead(path);
        var read = await stream.ReadAsync(header.AsMemory(0, header.Length));
        return read >= 2 && header[0] == 0xFF && header[1] == 0xD8;
    }

    /// <summary>
    /// Anything under 100 bytes is rejected. Plain JPEG bytes are returned as they are, and
    /// otherwise a decryption is tried with the key. The decrypted result must again be at least
    /// 100 bytes and a JPEG, and any decryption exception gives null.
    /// </summary>
    private static byte[]? DecodeThumbCacheBytes(byte[] cacheBytes, string? thumbEncKey)
    {
        if (cacheBytes.Length < 100) return null;
        if (LooksLikeJpeg(cacheBytes)) return cacheBytes;
        if (string.IsNullOrWhiteSpace(thumbEncKey)) return null;
        try
        {
            var decrypted = MobileAssetEncryption.Decrypt(cacheBytes, thumbEncKey);
            if (decrypted.Length >= 100 && LooksLikeJpeg(decrypted))
                return decrypted;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// With shared access the owner's key is always used and preferredKey is ignored. Otherwise the
    /// order is: preferredKey, the request's key, this user's stored key, and the asset owner's key
    /// only when there is no request. A background build with no request and a keyless user
    /// therefore ends on the owner's key.
    /// </summary>
    private string? ResolveThumbEncryptionKey(AssetMeta meta, HttpListenerRequest? request, User? user, bool isSharedAccess, string? preferredKey)
    {
        var thumbEncKey = preferredKey;
        if (isSharedAccess)
        {
            thumbEncKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        }
        else
        {
            if (thumbEncKey == null && request != null)
                thumbEncKey = GetUserEncryptionKey(request);
            if (thumbEncKey == null && user != null)
                thumbEncKey = _userManager.GetOwnerEncryptionKey(user.Username);
            if (thumbEncKey == null && request == null)
                thumbEncKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        }
        return thumbEncKey;
    }

    /// <summary>
    /// Without a key, the ffmpeg output file is moved into place and so consumed. With a key, it is
    /// encrypted into the cache file and the source is left for the caller to release. A result
    /// under 100 bytes counts as failure, and any exception deletes the partial cache file and
    /// returns false.
    /// </summary>
    private static async Task<bool> TryWriteThumbCacheFromFileAsync(string cachePath, string sourceJpegPath, string? thumbEncKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(thumbEncKey))
            {
                File.Move(sourceJpegPath, cachePath, overwrite: true);
                return new FileInfo(cachePath).Length >= 100;
            }
            await using var input = File.OpenRead(sourceJpegPath);
            await using var output = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await MobileAssetEncryption.EncryptStreamAsync(input, output, thumbEncKey);
            return new FileInfo(cachePath).Length >= 100;
        }
        catch
        {
            try { File.Delete(cachePath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Same rules as the file variant, but the thumbnail bytes come from memory and the plain case
    /// writes them directly.
    /// </summary>
    private static async Task<bool> TryWriteThumbCacheFromBytesAsync(string cachePath, byte[] thumbBytes, string? thumbEncKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(thumbEncKey))
            {
                await File.WriteAllBytesAsync(cachePath, thumbBytes);
                return new FileInfo(cachePath).Length >= 100;
            }
            using var input = new MemoryStream(thumbBytes, writable: false);
            await using var output = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await MobileAssetEncryption.EncryptStreamAsync(input, output, thumbEncKey);
            return new FileInfo(cachePath).Length >= 100;
        }
        catch
        {
            try { File.Delete(cachePath); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Plain JPEG cache files are streamed as they are with a known length. Other files are
    /// decrypted on the fly, which needs a key. A false result makes the caller delete the cache
    /// file and rebuild it.
    /// </summary>
    private static async Task<bool> TryServeThumbCacheAsync(HttpListenerResponse response, string cachePath, string? thumbEncKey)
    {
        try
        {
            response.ContentType = "image/jpeg";
            response.Headers["Cache-Control"] = "public, max-age=86400";

            if (await LooksLikeJpegFileAsync(cachePath))
            {
                await using var plainCache = File.OpenRead(cachePath);
                response.ContentLength64 = plainCache.Length;
                await plainCache.CopyToAsync(response.OutputStream);
                response.Close();
                return true;
            }

            // A non-JPEG cache with no key cannot be read, so false is returned without writing a
            // body.
            if (string.IsNullOrWhiteSpace(thumbEncKey))
                return false;

            await using var encCache = File.OpenRead(cachePath);
            var encLength = await MobileAssetEncryption.GetDecryptedLengthAsync(encCache, thumbEncKey);
            // The length probe read from the stream, so it is rewound before decryption starts.
            encCache.Seek(0, SeekOrigin.Begin);
            // A positive decrypted length is sent as Content-Length; otherwise the response falls
            // back to chunked encoding.
            if (encLength > 0)
                response.ContentLength64 = encLength;
            else
                response.SendChunked = true;
            await MobileAssetEncryption.DecryptStreamAsync(encCache, response.OutputStream, thumbEncKey);
            response.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The cache file goes under the storage root of the source file, not always the primary root.
    /// Images are scaled to at most 800 pixels. Videos go through ffmpeg when it is installed and
    /// otherwise through the built-in frame extractor. Encrypted sources are first decrypted to
    /// registered temp files, which are released in finally.
    /// </summary>
    private async Task<bool> TryBuildAndCacheThumbnailAsync(AssetMeta meta, HttpListenerRequest? request, User? user, bool isSharedAccess, string? preferredKey = null, int? videoTimeSeconds = null)
    {
        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) return false;
        var srcRoot = GetDiskRootForPath(fullPath);
        var cachePath = Path.Combine(srcRoot, ".mobile_assets", "thumbs", GetThumbCacheFileName(meta.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        var thumbEncKey = ResolveThumbEncryptionKey(meta, request, user, isSharedAccess, preferredKey);

        byte[]? thumb = null;
        if (meta.Type == "IMAGE")
        {
            if (meta.IsEncrypted)
            {
                // An encrypted image without any key fails before any temp file is created.
                if (string.IsNullOrEmpty(thumbEncKey)) return false;
                var tempPath = Path.Combine(Path.GetTempPath(), "thumbdec_" + Guid.NewGuid().ToString("N") + MobileAssetService.SafeExtension(meta.OriginalFileName));
                TempFiles.Register(tempPath);
                try
                {
                    await using (var encFs = File.OpenRead(fullPath))
                    await using (var tmpFs = File.Create(tempPath))
                        await MobileAssetEncryption.DecryptStreamAsync(encFs, tmpFs, thumbEncKey);
                    thumb = await GenerateThumbnailFromFileAsync(tempPath, 800);
                }
                finally { TempFiles.Release(tempPath); }
            }
            else
                thumb = await GenerateThumbnailFromFileAsync(fullPath, 800);
        }
        else if (meta.Type == "VIDEO")
        {
            string? tempPath = null;
            string? tempThumbPath = null;
            // An encrypted video is decrypted only when a key exists; without one, the method
            // returns false before trying ffmpeg or the extractor.
            if (meta.IsEncrypted && !string.IsNullOrEmpty(thumbEncKey))
            {
                tempPath = Path.Combine(Path.GetTempPath(), "thumbdec_" + Guid.NewGuid().ToString("N") + MobileAssetService.SafeExtension(meta.OriginalFileName));
                TempFiles.Register(tempPath);
                await using (var encFs = File.OpenRead(fullPath))
                await using (var tmpFs = File.Create(tempPath))
                    await MobileAssetEncryption.DecryptStreamAsync(encFs, tmpFs, thumbEncKey);
            }
            else if (meta.IsEncrypted) return false;
            try
            {
                if (_ffmpegService != null && _ffmpegService.IsInstalled)
                {
                    tempThumbPath = Path.Combine(Path.GetTempPath(), "ffthumbjpg_" + Guid.NewGuid().ToString("N") + ".jpg");
                    TempFiles.Register(tempThumbPath);
                    // ffmpeg reads the decrypted temp file when there is one, otherwise the
                    // original. When it produces a file, that file becomes the cache and the
                    // method returns here. A null result falls through to the built-in extractor.
                    var tempThumb = await _ffmpegService.GenerateThumbnailFileAsync(tempPath ?? fullPath, tempThumbPath, videoTimeSeconds);
                    if (tempThumb != null)
                        return await TryWriteThumbCacheFromFileAsync(cachePath, tempThumb, thumbEncKey);
                }
                thumb ??= await VideoThumbnailService.ExtractThumbnailFromFileAsync(tempPath ?? fullPath, 600, 32000000);
            }
            finally
            {
                if (tempThumbPath != null) TempFiles.Release(tempThumbPath);
                if (tempPath != null) TempFiles.Release(tempPath);
            }
        }

        // The same 100-byte floor applies as for cache files, so an empty or tiny decode result is
        // never cached.
        if (thumb == null || thumb.Length < 100) return false;
        return await TryWriteThumbCacheFromBytesAsync(cachePath, thumb, thumbEncKey);
    }

    /// <summary>
    /// With no memory-pressure service every request is allowed. Otherwise the estimate below is
    /// offered to the service under an "immich-thumb:&lt;id&gt;" label, and a refusal is logged.
    /// </summary>
    private bool TryPrepareThumbnailGeneration(AssetMeta meta, string? fullPath = null)
    {
        if (_memoryPressureService == null) return true;
        fullPath ??= ResolveAssetReadPath(meta.RelativePath);
        var estimatedBytes = EstimateThumbnailGenerationBytes(meta, fullPath);
        var prepared = _memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, $"immich-thumb:{meta.Id}");
        if (!prepared)
            OnLog($"[THUMBNAIL] deferred id={meta.Id} file={meta.OriginalFileName} due to memory budget");
        return prepared;
    }

    /// <summary>
    /// The size comes from the metadata, or from the file when the metadata has none; an unreadable
    /// file counts as 0 and gives the minimum estimates. Videos use a quarter of the size, clamped
    /// to 96–256 MiB: 100 MiB gives 96 MiB and 2 GiB gives 256 MiB. Images use four times the size,
    /// clamped to 16–192 MiB: 3 MiB gives 16 MiB, 10 MiB gives 40 MiB and 60 MiB gives 192 MiB.
    /// </summary>
    private static long EstimateThumbnailGenerationBytes(AssetMeta meta, string fullPath)
    {
        var size = meta.FileSize > 0 ? meta.FileSize : 0;
        if (size <= 0)
        {
            try { size = new FileInfo(fullPath).Length; }
            catch { size = 0; }
        }

        if (string.Equals(meta.Type, "VIDEO", StringComparison.OrdinalIgnoreCase))
            return Math.Clamp(Math.Max(size / 4, 96L * 1024 * 1024), 96L * 1024 * 1024, 256L * 1024 * 1024);

        return Math.Min(Math.Max(16L * 1024 * 1024, size * 4), 192L * 1024 * 1024);
    }

    /// <summary>
    /// Same pattern as the thumbnail check, using the transcode estimate and an
    /// "immich-transcode:&lt;id&gt;" label.
    /// </summary>
    private bool TryPrepareVideoTranscode(AssetMeta meta, string fullPath)
    {
        if (_memoryPressureService == null) return true;
        var estimatedBytes = EstimateVideoTranscodeBytes(meta, fullPath);
        var prepared = _memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, $"immich-transcode:{meta.Id}");
        if (!prepared)
            OnLog($"[TRANSCODE] deferred id={meta.Id} file={meta.OriginalFileName} due to memory budget");
        return prepared;
    }

    /// <summary>
    /// Uses a third of the file size, clamped to 192–384 MiB. For example, 300 MiB gives 192 MiB,
    /// 900 MiB gives 300 MiB and 1.5 GiB gives 384 MiB.
    /// </summary>
    private static long EstimateVideoTranscodeBytes(AssetMeta meta, string fullPath)
    {
        var size = meta.FileSize > 0 ? meta.FileSize : 0;
        if (size <= 0)
        {
            try { size = new FileInfo(fullPath).Length; }
            catch { size = 0; }
        }
        return Math.Clamp(Math.Max(size / 3, 192L * 1024 * 1024), 192L * 1024 * 1024, 384L * 1024 * 1024);
    }

    /// <summary>
    /// Access is checked in this order: signed-in owner, shared link when no user is signed in,
    /// album shared with the user, then partner. Missing or forbidden assets get an empty 404. The
    /// cache is served if it is valid; otherwise the thumbnail is built under a semaphore slot and
    /// then served.
    /// </summary>
    public async Task HandleGetThumbnailAsync(HttpListenerContext ctx, string id)
    {
        OnLog("[THUMBNAIL] GET id=" + id);
        var user = GetAuthenticatedUser(ctx.Request);
        bool isSharedAccess = false;
        if (user == null)
        {
            // Shared links are consulted only without a signed-in user. An expired link gets 410,
            // and any other failure gets 401.
            var (access, _) = await ResolveSharedAssetAccessAsync(ctx.Request, id);
            if (access == SharedAssetAccess.Expired) { ctx.Response.StatusCode = 410; ctx.Response.Close(); return; }
            isSharedAccess = access == SharedAssetAccess.Granted;
            if (!isSharedAccess) { await Unauthorized(ctx); return; }
        }
        var meta = await _assetService.GetAssetMetaAsync(id);
        // An unknown id gets the same empty 404 as an asset the user may not see.
        if (meta == null) { OnLog("[THUMBNAIL] meta not found for id=" + id); await ServePlaceholderThumbnailAsync(ctx); return; }
        // Check ownership/access
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        {
            var albumOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (albumOwner != null) isSharedAccess = true;
        }
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        { await EnsurePartnersLoadedAsync(); if (_state.PartnerRelations.TryGetValue(user.Username, out var partners) && partners.ContainsKey(meta.OwnerId)) isSharedAccess = true; }
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        { OnLog("[THUMBNAIL] ownership FAIL meta.OwnerId=" + meta.OwnerId + " user.Username=" + user.Username); await ServePlaceholderThumbnailAsync(ctx); return; }
        if (!isSharedAccess && user == null) { await Unauthorized(ctx); return; }
        OnLog($"[THUMBNAIL] ownership OK meta.OwnerId={meta.OwnerId} user={user?.Username ?? "null"} fileExists={File.Exists(ResolveAssetReadPath(meta.RelativePath))}");

        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) { OnLog("[THUMBNAIL] file not found at " + fullPath); await ServePlaceholderThumbnailAsync(ctx); return; }

        // Serve cached thumbnail, once an upload warm-up still writing it has finished
        if (_uploadThumbWarms.TryGetValue(id, out var warm)) await warm;
        // The warm-up was awaited first, without holding a semaphore slot. If it failed, no cache
        // exists and the on-demand build below runs.
        var cachePath = FindThumbCachePath(id);
        if (File.Exists(cachePath))
        {
            var cacheSize = new FileInfo(cachePath).Length;
            OnLog($"[THUMBNAIL] CACHE HIT id={id} size={cacheSize}");
            // A cache file under 100 bytes is treated as corrupt and deleted, which leads to a
            // rebuild.
            if (cacheSize < 100)
            { OnLog("[THUMBNAIL] CACHE corrupt (too small), deleting"); try { File.Delete(cachePath); } catch { } }
            else
            {
                var thumbEncKey = ResolveThumbEncryptionKey(meta, ctx.Request, user, isSharedAccess, null);
                // If the cache cannot be served, for example an encrypted cache with no key or a
                // wrong key, it is deleted and rebuilt below.
                if (await TryServeThumbCacheAsync(ctx.Response, cachePath, thumbEncKey)) return;
                try { File.Delete(cachePath); } catch { }
            }
        }

        // A memory-budget refusal gets 503 with a text body, unlike the empty 404 used for other
        // failures.
        if (!TryPrepareThumbnailGeneration(meta, fullPath))
        {
            ctx.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
            await HttpHelpers.SendTextAsync(ctx.Response, "Memory budget active. Thumbnail generation deferred.");
            return;
        }
        // Waits for one of the two shared slots, which is released in finally on every path.
        await _thumbSem.WaitAsync();
        try
        {
            if (await TryBuildAndCacheThumbnailAsync(meta, ctx.Request, user, isSharedAccess))
            {
                // The path is looked up again because the build wrote under the source file's
                // root, which may be a span root rather than the primary one.
                cachePath = FindThumbCachePath(id);
                if (File.Exists(cachePath))
                {
                    var encKeyForServe = ResolveThumbEncryptionKey(meta, ctx.Request, user, isSharedAccess, null);
                    if (await TryServeThumbCacheAsync(ctx.Response, cachePath, encKeyForServe)) return;
                }
            }
        }
        finally { _thumbSem.Release(); }

        // Reached when the build failed or the fresh cache could not be served.
        ctx.Response.StatusCode = 404;
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
    }

    /// <summary>
    /// No placeholder image is sent; this is the same empty 404 used elsewhere.
    /// </summary>
    private static Task ServePlaceholderThumbnailAsync(HttpListenerContext ctx)
    {
        ctx.Response.StatusCode = 404;
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tries three sources in turn: a stream decode, then the embedded EXIF thumbnail (resized, or
    /// as it is when resizing fails), then a Magick decode. Null means all three failed.
    /// </summary>
    private static byte[]? GenerateThumbnail(byte[] imageData, int maxSize = 800)
    {
        using var ms = new MemoryStream(imageData, writable: false);
        var thumb = GenerateThumbnail(ms, maxSize);
        if (thumb != null) return thumb;
        var exifThumb = VideoThumbnailService.TryExtractExifThumbnail(imageData);
        if (exifThumb != null)
        {
            var resized = VideoThumbnailService.ResizeJpegPublic(exifThumb, maxSize);
            return resized ?? exifThumb;
        }
        var mag = VideoThumbnailService.DecodeWithMagick(imageData, maxSize);
        if (mag != null) return mag;
        return null;
    }

    // Stream-based variant: decodes directly from stream, optionally scaling down during decode.
    private static byte[]? GenerateThumbnail(Stream imageStream, int maxSize = 800)
        => VideoThumbnailService.GenerateImageThumbnail(imageStream, maxSize, maxSize, 85);

    // File-path variant: tries stream decoding first, then Magick, then frame extraction.
    private static async Task<byte[]?> GenerateThumbnailFromFileAsync(string filePath, int maxSize = 800)
    {
        // Each stage swallows its own exceptions so the next one still runs: stream decode, then
        // Magick on the path, then frame extraction with the given maxSize and 8000000. Null only
        // if all three give nothing.
        try
        {
            await using var fs = File.OpenRead(filePath);
            var thumb = GenerateThumbnail(fs, maxSize);
            if (thumb != null) return thumb;
        }
        catch { }
        try { var mag = VideoThumbnailService.DecodeWithMagickFile(filePath, maxSize); if (mag != null) return mag; } catch { }
        try
        {
            return await VideoThumbnailService.ExtractThumbnailFromFileAsync(filePath, maxSize, 8000000);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uses the same access order as thumbnails. Plain files are streamed with byte-range support,
    /// and encrypted files are decrypted, either completely or only the requested range.
    /// </summary>
    public async Task HandleGetOriginalAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        bool isSharedOriginal = false;
        if (user == null)
        {
            var (access, _) = await ResolveSharedAssetAccessAsync(ctx.Request, id);
            if (access == SharedAssetAccess.Expired) { ctx.Response.StatusCode = 410; ctx.Response.Close(); return; }
            isSharedOriginal = access == SharedAssetAccess.Granted;
        }
        // No user and no valid link gives 401. An expired link has already been answered with 410.
        if (user == null && !isSharedOriginal) { await Unauthorized(ctx); return; }
        var meta = await _assetService.GetAssetMetaAsync(id);
        // Check album shared view for cross-user access
        if (!isSharedOriginal && user != null && meta != null && meta.OwnerId != user.Username)
        {
            var albumOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (albumOwner != null) isSharedOriginal = true;
        }
        if (!isSharedOriginal && user != null && meta != null && meta.OwnerId != user.Username) { await EnsurePartnersLoadedAsync(); if (_state.PartnerRelations.TryGetValue(user.Username, out var origPartners) && origPartners.ContainsKey(meta.OwnerId)) isSharedOriginal = true; }
        // A missing asset and a forbidden asset both get a bare 404.
        if (meta == null || (user != null && meta.OwnerId != user.Username && !isSharedOriginal)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }

        var encKey = GetUserEncryptionKey(ctx.Request);
        // Under shared access the owner's key replaces the requester's, because the file was
        // written with the owner's key.
        if (isSharedOriginal) encKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);

        // Recalculate MIME type if generic, from filename extension
        if (meta.MimeType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            // A generic stored MIME type is corrected from the extension, the asset type is
            // recomputed, and the metadata is saved. The save is not awaited, so its errors are
            // not seen here.
            var ext = Path.GetExtension(meta.OriginalFileName);
            if (!string.IsNullOrEmpty(ext))
            {
                var detected = MimeTypeService.GetMimeType(ext);
                if (!detected.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                {
                    meta.MimeType = detected;
                    meta.Type = detected.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "VIDEO" : "IMAGE";
                    _ = _assetService.SaveAssetMetaAsync(meta);
                }
            }
        }
        OnLog($"[ORIGINAL] id={id} type={meta.Type} mime={meta.MimeType} isEncrypted={meta.IsEncrypted} hasKey={encKey != null} fileExists={File.Exists(fullPath)} size={new FileInfo(fullPath).Length}");
        var isVideo = meta.Type == "VIDEO";
        // Videos are served inline for playback. Everything else is an attachment named after the
        // original file, or "download" when there is no name.
        var disposition = isVideo ? "inline" : HttpHelpers.BuildContentDisposition("attachment", meta.OriginalFileName ?? "download");
        var contentType = meta.MimeType;
        // QuickTime files are served as video/mp4 so browser players accept them.
        if (contentType.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase))
            contentType = "video/mp4";
        ctx.Response.ContentType = contentType;
        ctx.Response.Headers.Add("Content-Disposition", disposition);
        ctx.Response.Headers.Add("Accept-Ranges", "bytes");
        try
        {
            if (meta.IsEncrypted && !string.IsNullOrEmpty(encKey))
            {
                var rangeHeader = ctx.Request.Headers["Range"];
                if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes="))
                {
                    // Range request on an encrypted asset: compute the decrypted length, then decrypt only the requested span.
                    await using var encFs = File.OpenRead(fullPath);
                    var totalDecLen = await MobileAssetEncryption.GetDecryptedLengthAsync(encFs, encKey);
                    if (totalDecLen <= 0) { ctx.Response.StatusCode = 416; ctx.Response.Headers.Add("Content-Range", $"bytes */0"); ctx.Response.Close(); return; }
                    // The end is inclusive. If ParseRange returns 0 and 1023 for a 5000-byte
                    // plaintext, reqLen is 1024 and Content-Range reads "bytes 0-1023/5000".
                    var (rangeStart, rangeEnd) = ImmichCompatHandlerBase.ParseRange(rangeHeader, totalDecLen);
                    var reqLen = rangeEnd - rangeStart + 1;
                    ctx.Response.StatusCode = 206;
                    ctx.Response.Headers.Add("Content-Range", $"bytes {rangeStart}-{rangeEnd}/{totalDecLen}");
                    ctx.Response.ContentLength64 = reqLen;
                    await using var rangeFs = File.OpenRead(fullPath);
                    // A range that reaches the last plaintext byte, such as bytes=4000- on 5000
                    // bytes, decrypts from the start offset to the end. Any other range decrypts
                    // exactly reqLen bytes.
                    if (rangeEnd >= totalDecLen - 1)
                        await MobileAssetEncryption.DecryptFromAsync(rangeFs, ctx.Response.OutputStream, encKey, rangeStart);
                    else
                        await MobileAssetEncryption.DecryptRangeAsync(rangeFs, ctx.Response.OutputStream, encKey, rangeStart, reqLen);
                }
                else
                {
                    // Without a range the decrypted length is not computed, so chunked encoding is
                    // used.
                    ctx.Response.SendChunked = true;
                    await using var fs = File.OpenRead(fullPath);
                    await MobileAssetEncryption.DecryptStreamAsync(fs, ctx.Response.OutputStream, encKey);
                }
            }
            else if (meta.IsEncrypted)
            {
                // Asset is encrypted but no decryption key available.
                ctx.Response.StatusCode = 403;
                // Also reached under shared access when the owner has no stored key.
                ctx.Response.Close();
                return;
            }
            else
            {
                var fi = new FileInfo(fullPath);
                var fileSize = fi.Length;
                var rangeHeader = ctx.Request.Headers["Range"];
                if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes="))
                {
                    // Plain file: after seeking, exactly reqLen bytes are copied in 80 KiB chunks,
                    // stopping early if the file ends first.
                    var (rangeStart, rangeEnd) = ParseRange(rangeHeader, fileSize);
                    var reqLen = rangeEnd - rangeStart + 1;
                    ctx.Response.StatusCode = 206;
                    ctx.Response.Headers.Add("Content-Range", $"bytes {rangeStart}-{rangeEnd}/{fileSize}");
                    ctx.Response.ContentLength64 = reqLen;
                    await using var fs = File.OpenRead(fullPath);
                    fs.Seek(rangeStart, SeekOrigin.Begin);
                    // Copy exactly reqLen bytes
                    var buf = new byte[81920];
                    long remaining = reqLen;
                    while (remaining > 0)
                    {
                        // The cast cannot overflow because the count is at most the buffer length.
                        // For reqLen 100,000 the reads are 81,920 bytes and then 18,080.
                        var read = await fs.ReadAsync(buf, 0, (int)Math.Min(buf.Length, remaining));
                        if (read == 0) break;
                        await ctx.Response.OutputStream.WriteAsync(buf, 0, read);
                        remaining -= read;
                    }
                }
                else
                {
                    ctx.Response.ContentLength64 = fileSize;
                    await using var fs = File.OpenRead(fullPath);
                    await fs.CopyToAsync(ctx.Response.OutputStream);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is OperationCanceledException) { }
        finally { try { ctx.Response.Close(); } catch { } }
    }

    /// <summary>
    /// Checks access as for originals, then that ffmpeg is installed, that the file exists and the
    /// memory budget, then the key. It then takes a transcode lease, decrypts to a temp file when
    /// needed, and pipes ffmpeg's stdout to a chunked MP4 response. The process tree is killed on
    /// timeout or client disconnect.
    /// </summary>
    public async Task HandleTranscodeVideoAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        bool isSharedTc = false;
        if (user == null)
        {
            var (access, _) = await ResolveSharedAssetAccessAsync(ctx.Request, id);
            if (access == SharedAssetAccess.Expired) { ctx.Response.StatusCode = 410; ctx.Response.Close(); return; }
            isSharedTc = access == SharedAssetAccess.Granted;
        }
        if (user == null && !isSharedTc) { await Unauthorized(ctx); return; }
        var meta = await _assetService.GetAssetMetaAsync(id);
        // Album shared view
        if (!isSharedTc && user != null && meta != null && meta.OwnerId != user.Username)
        {
            var albumOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (albumOwner != null) isSharedTc = true;
        }
        if (!isSharedTc && user != null && meta != null && meta.OwnerId != user.Username) { await EnsurePartnersLoadedAsync(); if (_state.PartnerRelations.TryGetValue(user.Username, out var tcPartners) && tcPartners.ContainsKey(meta.OwnerId)) isSharedTc = true; }
        if (meta == null || (user != null && meta.OwnerId != user.Username && !isSharedTc)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        if (_ffmpegService == null || !_ffmpegService.IsInstalled)
        { ctx.Response.StatusCode = 503; await SendJson(ctx.Response, new { error = "FFmpeg is not installed on this server. Please install FFmpeg to enable transcoding." }); return; }

        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
        // Memory refusal gets 503 here before any lease is taken or any file is decrypted.
        if (!TryPrepareVideoTranscode(meta, fullPath))
        { ctx.Response.StatusCode = 503; await SendJson(ctx.Response, new { error = "Skipped video transcode because the configured memory budget is active." }); return; }

        // Encrypted assets: decrypt to a temp file first, since ffmpeg must read
        // plaintext bytes (the on-disk file is an encrypted block stream).
        var encKey = GetUserEncryptionKey(ctx.Request);
        if (isSharedTc) encKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        // An encrypted asset without a usable key gets 403 before the lease and before any
        // decryption.
        if (meta.IsEncrypted && string.IsNullOrEmpty(encKey)) { ctx.Response.StatusCode = 403; ctx.Response.Close(); return; }

        string inputPath = fullPath;
        string? tempDecryptedPath = null;
        // Held across the whole download window.
        using var lease = await _ffmpegService.AcquireTranscodeLeaseAsync();
        // The lease is released when the method ends, after this finally has removed the temp file
        // and closed the response.
        try
        {
            if (meta.IsEncrypted)
            {
                tempDecryptedPath = Path.Combine(Path.GetTempPath(), "transcode_" + Guid.NewGuid().ToString("N") + MobileAssetService.SafeExtension(meta.OriginalFileName));
                TempFiles.Register(tempDecryptedPath);
                await using (var encFs = File.OpenRead(fullPath))
                await using (var plainFs = File.Create(tempDecryptedPath))
                    await MobileAssetEncryption.DecryptStreamAsync(encFs, plainFs, encKey!);
                inputPath = tempDecryptedPath;
            }
            // ── Full single-shot transcode ──
            var ffmpeg = _ffmpegService.FfmpegPath;
            // UseShellExecute must be false for stream redirection. ArgumentList passes each
            // argument as its own item, so paths with spaces need no manual quoting.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpeg,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in FileServerLib.Services.FfmpegService.BuildTranscodeArguments(inputPath))
                psi.ArgumentList.Add(arg);
            using var process = new System.Diagnostics.Process { StartInfo = psi };
            ctx.Response.ContentType = "video/mp4";
            ctx.Response.Headers.Add("Content-Disposition", "inline");
            // Chunked encoding, because the output length is unknown. Headers are set before the
            // process starts, since they cannot change once the first bytes are written.
            ctx.Response.SendChunked = true;
            ctx.Response.Headers.Add("Cache-Control", "no-store");
            process.Start();
            using var timeoutCts = new CancellationTokenSource(FileServerLib.Services.FfmpegService.TranscodeTimeout);
            var ct = timeoutCts.Token;
            // The timeout kills the whole process tree. That closes stdout, so the read loop below
            // ends even though its reads take no token.
            using var ctReg = ct.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
            // stderr is drained at the same time, keeping only the last 4096 characters, so a
            // full, unread stderr pipe cannot stall ffmpeg while stdout is copied.
            var stderrTask = ReadProcessOutputTailAsync(process.StandardError, 4096);
            var buf = new byte[65536];
            var clientDisconnected = false;
            try
            {
                int read;
                while ((read = await process.StandardOutput.BaseStream.ReadAsync(buf, 0, buf.Length)) > 0)
                    await ctx.Response.OutputStream.WriteAsync(buf, 0, read);
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException or OperationCanceledException)
            {
                // Any read or write failure here counts as a client disconnect, and ffmpeg is
                // stopped so it does not keep encoding for nobody.
                clientDisconnected = true;
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }
            await Task.WhenAll(process.WaitForExitAsync(), stderrTask);
            // After a disconnect the exit code is not logged. A timeout kill is not a disconnect,
            // so it usually shows up here as a non-zero exit with the stderr tail.
            if (!clientDisconnected && process.ExitCode != 0)
            {
                var ffErr = stderrTask.Result;
                OnLog($"[TRANSCODE] FFmpeg exited with code {process.ExitCode} for asset {id}: {ffErr}");
            }
        }
        finally
        {
            if (!string.IsNullOrEmpty(tempDecryptedPath)) TempFiles.Release(tempDecryptedPath);
            try { ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns the last maxChars characters of the stream, reading in blocks of at most 1024. A
    /// maxChars of zero or less drains the stream and returns an empty string.
    /// </summary>
    private static async Task<string> ReadProcessOutputTailAsync(StreamReader reader, int maxChars)
    {
        if (maxChars <= 0)
        {
            await reader.ReadToEndAsync();
            return string.Empty;
        }

        var buffer = new char[Math.Min(maxChars, 1024)];
        var tail = new System.Text.StringBuilder(maxChars);
        int read;
        while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            // Only possible when maxChars is at most 1024. For maxChars 10 and a 1024-character
            // read, the tail becomes characters 1014 to 1023 of that block.
            if (read >= maxChars)
            {
                tail.Clear();
                tail.Append(buffer, read - maxChars, maxChars);
                continue;
            }

            // Trims just enough old text to make room. For maxChars 4096, a 4000-character tail
            // and a 200-character read, 104 characters are removed and the tail ends at exactly
            // 4096.
            var overflow = tail.Length + read - maxChars;
            if (overflow > 0)
                tail.Remove(0, overflow);
            tail.Append(buffer, 0, read);
        }
        return tail.ToString();
    }

    /// <summary>
    /// Applies the same favorite and archive flags to every listed asset the user owns, then
    /// returns the current DTOs of those assets.
    /// </summary>
    public async Task HandleUpdateAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var body = "";
        // A failed body read leaves an empty body, which the JSON parses below also swallow,
        // giving no ids and an empty result list.
        try { using var r = new StreamReader(ctx.Request.OpenBoundedBody(), System.Text.Encoding.UTF8); body = await r.ReadToEndAsync(); } catch { }
        var ids = new List<string>();
        try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("ids", out var idsEl)) foreach (var id in idsEl.EnumerateArray()) { var v = id.GetString(); if (v != null) ids.Add(v); } } catch { }
        bool? isFavorite = null, isArchived = null;
        // The two flags are read in order within one try. If isFavorite is valid but isArchived is
        // not a boolean, isFavorite is still applied and isArchived stays null.
        try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("isFavorite", out var f)) isFavorite = f.GetBoolean(); if (doc.RootElement.TryGetProperty("isArchived", out var a)) isArchived = a.GetBoolean(); } catch { }

        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            // Missing and foreign ids are skipped silently, and the second loop filters them out
            // of the response too.
            if (meta == null || meta.OwnerId != user.Username) continue;
            if (isFavorite.HasValue) meta.IsFavorite = isFavorite.Value;
            if (isArchived.HasValue) meta.IsArchived = isArchived.Value;
            await _assetService.SaveAssetMetaAsync(meta);
        }

        // Return a list of updated asset objects
        var result = new List<object>();
        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            if (meta != null && meta.OwnerId == user.Username)
                result.Add(BuildAssetDto(meta));
        }
        await SendJson(ctx.Response, result);
    }

    /// <summary>
    /// Fields are applied in body order inside one try. An invalid field stops the ones after it,
    /// while the ones already set are still saved below.
    /// </summary>
    public async Task HandleUpdateSingleAssetAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var meta = await _assetService.GetAssetMetaAsync(id);
        if (meta == null || meta.OwnerId != user.Username) { ctx.Response.StatusCode = 404; await SendJson(ctx.Response, new { error = "Asset not found" }); return; }
        var body = "";
        try { using var r = new StreamReader(ctx.Request.OpenBoundedBody(), System.Text.Encoding.UTF8); body = await r.ReadToEndAsync(); } catch { }
        // Parse standard Immich UpdateAssetDto: isFavorite, isArchived, visibility,
        // dateTimeOriginal, latitude, longitude.
        try
        {
            // An empty body is parsed as "{}", so no field changes and the asset is saved as it
            // was.
            using var doc = JsonDocument.Parse(body.Length > 0 ? body : "{}");
            if (doc.RootElement.TryGetProperty("isFavorite", out var f)) meta.IsFavorite = f.GetBoolean();
            if (doc.RootElement.TryGetProperty("isArchived", out var a)) meta.IsArchived = a.GetBoolean();
            if (doc.RootElement.TryGetProperty("visibility", out var vis))
            {
                var vStr = vis.GetString() ?? "timeline";
                // visibility is applied after isArchived and overrides it.
                // {"isArchived":true,"visibility":"timeline"} ends unarchived, and a JSON null
                // visibility counts as "timeline".
                meta.IsArchived = vStr == "archive";
            }
            if (doc.RootElement.TryGetProperty("dateTimeOriginal", out var dto) && dto.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                if (DateTime.TryParse(dto.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                {
                    // FileCreatedAt is stored as UTC, while LocalDateTime keeps the parsed value
                    // with its original kind.
                    meta.FileCreatedAt = dt.ToUniversalTime();
                    meta.LocalDateTime = dt;
                }
            }
            if (doc.RootElement.TryGetProperty("latitude", out var lat) && lat.ValueKind != System.Text.Json.JsonValueKind.Null)
                meta.Latitude = lat.GetDouble();
            if (doc.RootElement.TryGetProperty("longitude", out var lon) && lon.ValueKind != System.Text.Json.JsonValueKind.Null)
                meta.Longitude = lon.GetDouble();
        }
        catch { }
        // The save runs even after a parse failure, with whatever fields were already applied.
        await _assetService.SaveAssetMetaAsync(meta);
        await SendJson(ctx.Response, BuildAssetDto(meta));
    }

    public async Task HandleAssetStatisticsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var files = await _assetService.ListAssetsAsync(user.Username);
        // Trashed assets are excluded, and every other type that is not VIDEO counts as an image,
        // so total always equals the number of non-trashed assets.
        var nonTrashed = files.Where(a => !a.IsTrashed).ToList();
        var images = nonTrashed.Count(a => a.Type != "VIDEO");
        var videos = nonTrashed.Count(a => a.Type == "VIDEO");
        await SendJson(ctx.Response, new { images, videos, total = images + videos });
    }

    public async Task HandleRandomAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var countStr = ctx.Request.QueryString["count"];
        // A missing or non-numeric count gives 4. Others are clamped to 1–100, so 0 gives 1 and
        // 500 gives 100.
        int count = int.TryParse(countStr, out var c) ? Math.Clamp(c, 1, 100) : 4;
        var files = await _assetService.ListAssetsAsync(user.Username);
        var nonTrashed = files.Where(a => !a.IsTrashed).ToList();
        var rng = new Random();
        // Each asset gets a random sort key; a user with fewer assets than count simply gets all
        // of them in random order.
        var random = nonTrashed.OrderBy(_ => rng.Next()).Take(count).ToList();
        await SendJson(ctx.Response, random.Select(a => BuildAssetDto(a)).ToList());
    }

    public async Task HandleDeleteAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        string body;
        // Unlike the update handler, a body read failure here is not caught.
        using (var reader = new StreamReader(ctx.Request.OpenBoundedBody(), System.Text.Encoding.UTF8))
            body = await reader.ReadToEndAsync();
        var ids = new List<string>();
        // Malformed JSON or a missing "ids" gives an empty list, and the response is still 204.
        try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("ids", out var idsEl)) foreach (var id in idsEl.EnumerateArray()) { var v = id.GetString(); if (v != null) ids.Add(v); } } catch { }
        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            // Assets that are missing or owned by someone else are skipped silently, with no error
            // reported to the client.
            if (meta == null || meta.OwnerId != user.Username) continue;
            await _assetService.DeleteAssetAsync(id);
        }
        ctx.Response.StatusCode = 204; ctx.Response.Close();
    }

    /// <summary>
    /// None covers a missing key, an unknown link, a wrong password, and an asset outside the link.
    /// </summary>
    private enum SharedAssetAccess { None, Granted, Expired }

    /// <summary>
    /// Access to an asset through a shared link given as ?key= (and ?password= when the link has
    /// one): Granted when the asset is in the link or in the link's album, Expired for an expired
    /// link, None otherwise.
    /// </summary>
    private async Task<(SharedAssetAccess Access, SharedLinkMeta? Link)> ResolveSharedAssetAccessAsync(HttpListenerRequest request, string assetId)
    {
        var key = request.QueryString["key"];
        if (string.IsNullOrEmpty(key)) return (SharedAssetAccess.None, null);
        var link = await _assetService.FindSharedLinkByKeyAsync(key);
        if (link == null) return (SharedAssetAccess.None, null);
        // Expiry is checked before the password, so an expired link reports Expired even when no
        // password or a wrong one was given.
        if (link.ExpiresAt.HasValue && link.ExpiresAt.Value <= DateTime.UtcNow) return (SharedAssetAccess.Expired, link);
        // The password must match exactly, with case-sensitive ordinal comparison. A missing
        // password parameter is compared as an empty string.
        if (!string.IsNullOrEmpty(link.Password)
            && !string.Equals(request.QueryString["password"] ?? string.Empty, link.Password, StringComparison.Ordinal))
            return (SharedAssetAccess.None, link);
        // The link's own asset list is checked first, and the album is loaded only when the asset
        // is not in that list.
        var inLink = link.AssetIds.Contains(assetId);
        if (!inLink && !string.IsNullOrWhiteSpace(link.AlbumId))
        {
            var album = await _assetService.GetAlbumAsync(link.AlbumId);
            inLink = album != null && album.AssetIds.Contains(assetId);
        }
        return (inLink ? SharedAssetAccess.Granted : SharedAssetAccess.None, link);
    }
}
