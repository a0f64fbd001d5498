/*
 * Serves the asset half of an Immich-compatible HTTP API: listing with ETag revalidation,
 * duplicate checks and multipart upload, per-asset metadata reads, updates and deletes,
 * thumbnails, original downloads with byte ranges, and ffmpeg transcoding streamed to the client.
 * Every handler first resolves the caller. Thumbnail, original and transcode requests also accept
 * a shared-link key, a shared album or a partner relation in place of ownership. Thumbnails are
 * built on demand, by a background batch, or right after upload. They are cached as JPEG files,
 * stored plainly or encrypted with a per-user key, beside the source file's storage root. The
 * static semaphore bounds on-demand and post-upload builds. Batch progress lives in the shared
 * state object, where a separate polling endpoint reads it.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Services;
using Microsoft.Extensions.DependencyInjection;
using FileServerLib.Hosting;
using FileServerLib.Models;
using FileServerLib.Streaming;
using FileServerLib.Handlers.Immich;
using ImmichCompatModels;
using MimeDetector = FileServerLib.Services.MimeTypeService;
namespace FileServerLib.Handlers;

    /// <summary>
    /// Request handlers for asset endpoints. Services, root directory, router, ffmpeg,
    /// memory-pressure and tag services and the shared state all pass to the base class, whose
    /// fields (_assetService, _router, _state and so on) the methods below read.
    /// </summary>
    public sealed class ImmichAssetsHandlers : ImmichCompatHandlerBase
    {
        // Limit concurrent thumbnail generation to avoid CPU/memory exhaustion
        private static readonly SemaphoreSlim _thumbSem = new(2, 2);

        /// <summary>
        /// Adds no state of its own and only forwards its arguments to the base constructor.
        /// </summary>
        public ImmichAssetsHandlers(FileServerLib.Services.MobileAssetService assetService, FileServerLib.Services.UserManager userManager, string rootDirectory, FileServerLib.Services.StorageRouter? router, FileServerLib.Services.FfmpegService? ffmpegService, FileServerLib.Services.MemoryPressureService? memoryPressureService, FileServerLib.Services.TagService? tagService, FileServerLib.Handlers.ImmichCompatState state)
            : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state)
        {
        }

    // --- Asset Handlers ---
    public async Task HandleListAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // Awaited before any filter key or snapshot is computed, so the first listing after
        // start-up blocks until the prewarm step finishes.
        await WaitForSnapshotPrewarmAsync();

        var q = ctx.Request.QueryString;
        bool? isFavorite = null; bool? isArchived = null;
        string? assetType = null;
        var favStr = q["isFavorite"];
        // An absent parameter leaves the filter null, meaning no filtering on that flag. Any
        // present value other than "true" (case-insensitive) becomes false, so "yes" or "1" filter
        // for non-favorites.
        if (favStr != null) isFavorite = favStr.Equals("true", StringComparison.OrdinalIgnoreCase);
        var archStr = q["isArchived"];
        if (archStr != null) isArchived = archStr.Equals("true", StringComparison.OrdinalIgnoreCase);
        assetType = q["type"];

        // Pagination params
        var page = 1;
        // With no usable size parameter the page size is int.MaxValue, so page 1 holds everything.
        // Values below 1 or non-numeric text are ignored: page=0 stays 1 and size=-5 stays
        // int.MaxValue.
        var size = int.MaxValue;
        if (int.TryParse(q["page"], out var parsedPage) && parsedPage >= 1) page = parsedPage;
        if (int.TryParse(q["size"], out var parsedSize) && parsedSize >= 1) size = parsedSize;

        DateTime? updatedAfter = null;
        var updatedAfterStr = q["updatedAfter"];
        // RoundtripKind keeps a trailing Z or offset, and ToUniversalTime then normalises, so a
        // value with a +02:00 offset lands two hours earlier in UTC. A string without zone
        // information is parsed as unspecified and converted as if it were local time. Unparsable
        // text silently drops the filter.
        if (updatedAfterStr != null && DateTime.TryParse(updatedAfterStr, null, DateTimeStyles.RoundtripKind, out var parsedDate))
            updatedAfter = parsedDate.ToUniversalTime();

        // The key folds in the user and every filter and paging value, so each distinct
        // combination gets its own ETag and snapshot.
        var filterKey = BuildAssetListFilterKey(user.Username, isFavorite, isArchived, assetType, page, size, updatedAfter);
        var etagVal = BuildAssetListEtag(filterKey);

        // Browser ETag check
        var ifNoneMatch = ctx.Request.Headers["If-None-Match"];
        // Only an exact string match counts. A header listing several tags, or a weak tag, falls
        // through to a full response. On a match the 304 goes out before any snapshot is loaded.
        if (ifNoneMatch != null && ifNoneMatch == etagVal)
        {
            ctx.Response.StatusCode = 304;
            ctx.Response.Close();
            return;
        }

        // The snapshot carries the serialised Payload sent to the client and the Meta list used
        // below for background work.
        var assetSnapshot = await GetOrCreateAssetListSnapshotAsync(user.Username, isFavorite, isArchived, assetType, page, size, updatedAfter);

        // Fire background duration extraction for pool of unprobed videos
        var encKeyForBg = GetUserEncryptionKey(ctx.Request);
        if (assetSnapshot.Meta != null)
        {
            // Fire-and-forget: the listing does not wait for duration probing, and exceptions from
            // that task are not observed here.
            _ = System.Threading.Tasks.Task.Run(() => EnsureVideoDurationsAsync(assetSnapshot.Meta, encKeyForBg));
        }

        // The header is set before SendJson because response headers cannot change once the body
        // starts.
        ctx.Response.Headers["ETag"] = etagVal;
        await SendJson(ctx, assetSnapshot.Payload);
    }

    public async Task HandleGenerateMyBackupThumbnailsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // Clears stale entries before this user's entry is looked up, so an old finished record is
        // not mistaken for current state.
        CleanupStaleThumbnailProgress();

        // The method check comes after authentication, so unauthenticated callers get the
        // unauthorized response whatever the verb.
        if (!ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            await ImmichHandlerBase.SendJson(ctx.Response, new { success = false, error = "Method not allowed" });
            return;
        }

        // A missing or malformed body leaves req null. That means every IMAGE and VIDEO asset is
        // processed, with no forced rebuild and no explicit video frame time.
        ThumbGenerateRequest? req = null;
        try
        {
            if (ctx.Request.HasEntityBody)
            {
                req = await HttpHelpers.ReadJsonAsync<ThumbGenerateRequest>(ctx.Request);
            }
        }
        catch { }

        // The same progress object is returned to the polling handler, which reads these counters
        // while the background loop writes them.
        var progress = _state.ThumbProgressByUser.GetOrAdd(user.Username, _ => new ThumbGenerationProgress());
        // If a run for this user is already active, the reply is still success, with
        // alreadyRunning set, and no second loop starts.
        if (progress.Running)
        {
            await ImmichHandlerBase.SendJson(ctx.Response, new { success = true, alreadyRunning = true, error = "Thumbnail generation already running" });
            return;
        }

        var assets = await _assetService.ListAssetsAsync(user.Username);
        // Only IMAGE and VIDEO assets are queued. An optional id list narrows the set
        // case-insensitively, and ids with no matching asset are simply ignored.
        var media = assets.Where(a => a.Type == "IMAGE" || a.Type == "VIDEO").ToList();
        if (req?.Ids != null && req.Ids.Count > 0)
        {
            var wanted = req.Ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
            media = media.Where(a => wanted.Contains(a.Id)).ToList();
        }

        // Counters are reset before the task starts, so a poll immediately after this response
        // already sees Running with the new Total and zeroed counts.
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

        // The loop runs on the thread pool after the HTTP response is sent. Each asset ends in
        // exactly one of Done, Skipped or Failed, so processed reaches Total unless the outer
        // catch stops the loop early.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var meta in media)
                {
                    progress.CurrentFile = meta.OriginalFileName;
                    TouchThumbnailProgress(progress);
                    try
                    {
                        // The cache check below compares against the source file's timestamp, so
                        // the read path is resolved even when the asset is later skipped.
                        var fullPath = ResolveAssetReadPath(meta.RelativePath);
                        var cachePath = FindThumbCachePath(meta.Id);
                        // A cached thumbnail is reused unless Force is true. Reuse needs both
                        // files to exist and the cache to be no older than the source, for example
                        // a cache written after the photo's last modification. A missing source
                        // falls through to the builder, which then reports failure.
                        if (!(req?.Force == true) && File.Exists(cachePath) && File.Exists(fullPath) &&
                            File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(fullPath))
                        {
                            progress.Skipped++;
                            TouchThumbnailProgress(progress);
                            continue;
                        }

                        // When the memory budget refuses the work, the asset counts as skipped,
                        // not failed. Error messages stop being recorded after 20 entries, but the
                        // counters keep going.
                        if (!TryPrepareThumbnailGeneration(meta, fullPath))
                        {
                            progress.Skipped++;
                            if (progress.Errors.Count < 20)
                                progress.Errors.Add($"{meta.OriginalFileName}: skipped due to memory budget");
                            TouchThumbnailProgress(progress);
                            continue;
                        }

                        // Called with no request and no preferred key, so the builder resolves the
                        // user's stored key or the owner's key. The requested frame time applies
                        // only to videos.
                        var ok = await TryBuildAndCacheThumbnailAsync(meta, null, user, false, null, req?.TimeSeconds);
                        if (ok) progress.Done++;
                        else
                        {
                            progress.Failed++;
                            if (progress.Errors.Count < 20)
                                progress.Errors.Add($"{meta.OriginalFileName}: thumbnail generation failed");
                        }
                        TouchThumbnailProgress(progress);
                    }
                    catch (Exception ex)
                    {
                        progress.Failed++;
                        if (progress.Errors.Count < 20)
                            progress.Errors.Add($"{meta.OriginalFileName}: {ex.Message}");
                        TouchThumbnailProgress(progress);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-asset try, which ends the whole run and
                // records one run-level error.
                progress.Error = ex.Message;
                TouchThumbnailProgress(progress);
            }
            finally
            {
                // Clearing Running in finally lets the next request start a new run even after an
                // outer failure.
                progress.CurrentFile = null;
                progress.Running = false;
                TouchThumbnailProgress(progress);
            }
        });

        // totalQueued is the full filtered count, including assets that the loop will later skip.
        await ImmichHandlerBase.SendJson(ctx.Response, new { success = true, accepted = true, totalQueued = media.Count, message = "Thumbnail generation started" });
    }

    public async Task HandleMyBackupThumbnailProgressAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        CleanupStaleThumbnailProgress();

        // GetOrAdd also creates an empty record for a user who never started a run, so polling
        // never fails for lack of an entry.
        var progress = _state.ThumbProgressByUser.GetOrAdd(user.Username, _ => new ThumbGenerationProgress());
        TouchThumbnailProgress(progress);
        var processed = progress.Done + progress.Skipped + progress.Failed;
        // Percent is truncated, not rounded. For example, 37 processed out of 120 gives 3700 / 120
        // = 30.83, reported as 30. A zero Total reports 0 rather than dividing by zero.
        var percent = progress.Total == 0 ? 0 : (int)((processed * 100.0) / progress.Total);

        await ImmichHandlerBase.SendJson(ctx.Response, new
        {
            running = progress.Running,
            total = progress.Total,
            done = progress.Done,
            skipped = progress.Skipped,
            failed = progress.Failed,
            processed,
            percent,
            currentFile = progress.CurrentFile,
            timeSeconds = progress.VideoTimeSeconds,
            finished = !progress.Running,
            error = progress.Error,
            recentErrors = progress.Errors.TakeLast(5).ToList()
        });
    }

    public async Task HandleAssetIndexStatusAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // Authentication is required, but the status object comes straight from the asset service
        // with no per-user filtering.
        await ImmichHandlerBase.SendJson(ctx.Response, _assetService.GetAssetIndexStatus());
    }

    // --- Asset Upload ---
    public async Task HandleBulkUploadCheckAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // The whole body is read into memory before parsing.
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        // Immich sends { "assets": [{ "id": "client-uuid", "checksum": "hex" }, ...] }
        // We must respond with the original device ID mapped to our action
        var checksumToDeviceId = new Dictionary<string, string>();
        // Keyed by checksum, so a repeated checksum keeps the last device id seen, and items
        // without a checksum are dropped. Malformed JSON leaves the map empty and yields an empty
        // results array.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("assets", out var assets))
            {
                foreach (var item in assets.EnumerateArray())
                {
                    var deviceId = item.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";
                    var checksum = item.TryGetProperty("checksum", out var cksProp) ? cksProp.GetString() ?? "" : "";
                    if (!string.IsNullOrEmpty(checksum))
                        checksumToDeviceId[checksum] = deviceId;
                }
            }
        }
        catch { }

        // One batch lookup covers all checksums. The returned map goes from checksum to the
        // existing asset id.
        var existing = await _assetService.CheckExistingAsync(checksumToDeviceId.Keys.ToList());
        // Each entry echoes the client's device id. A known checksum becomes a rejected duplicate
        // carrying the stored asset id, and anything else is accepted with null reason and asset
        // id.
        var results = checksumToDeviceId.Select(kv =>
        {
            var isDuplicate = existing.TryGetValue(kv.Key, out var assetId);
            return new { id = kv.Value, action = isDuplicate ? "reject" : "accept", reason = isDuplicate ? "duplicate" : (string?)null, assetId = isDuplicate ? assetId : (string?)null };
        }).ToList();

        await ImmichHandlerBase.SendJson(ctx.Response, new { results });
    }

    public async Task HandleUploadAssetAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // Stays null until the pipeline gate is acquired, so the finally block releases it only on
        // paths that reached that point. The early returns for a bad content type or a
        // header-checksum duplicate never touch it.
        SemaphoreSlim? uploadGate = null;
        try
        {
            var contentType = ctx.Request.ContentType ?? "";
            // Substring matching accepts content types that carry a boundary parameter.
            if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 400;
                await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Expected multipart/form-data" });
                return;
            }

            // An optional client-sent checksum allows a duplicate answer before the body is read
            // or the upload gate is taken.
            var headerChecksum = ctx.Request.Headers["x-immich-checksum"];
            if (!string.IsNullOrEmpty(headerChecksum))
            {
                var preExisting = await _assetService.CheckExistingAsync(new List<string> { headerChecksum! });
                if (preExisting.ContainsKey(headerChecksum!))
                {
                    ctx.Response.StatusCode = 200;
                    await ImmichHandlerBase.SendJson(ctx.Response, new { id = preExisting[headerChecksum!], status = "duplicate" });
                    return;
                }
            }

            // Acquired before the multipart body is parsed, so parsing and the disk write both run
            // under the gate's limit.
            uploadGate = await AcquireUploadPipelineGateAsync(ctx.Request, "assets");

            // Disposed when the try block exits, after the file has been copied and EXIF read from
            // it.
            using var parsed = await ParseMultipartAsync(ctx.Request);
            OnLog($"[UPLOAD] fields={string.Join(",", parsed.Fields.Keys)} files={string.Join(",", parsed.Files.Keys)}");

            MultipartFile? fileEntry = null;
            // Part names are tried in order: assetData, file, asset. After that any first file
            // part is accepted, and only a request with no file parts at all gets a 400.
            if (!parsed.Files.TryGetValue("assetData", out fileEntry))
                if (!parsed.Files.TryGetValue("file", out fileEntry))
                    if (!parsed.Files.TryGetValue("asset", out fileEntry))
                    {
                        fileEntry = parsed.Files.Values.FirstOrDefault();
                        if (fileEntry == null)
                        {
                            ctx.Response.StatusCode = 400;
                            await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Missing assetData field. Received files: " + string.Join(",", parsed.Files.Keys) });
                            return;
                        }
                    }

            // An explicit filename field wins over the part's own file name, and a GUID-based name
            // is used when both are absent.
            var originalFileName = parsed.Fields.GetValueOrDefault("filename") ?? fileEntry.FileName ?? $"asset_{Guid.NewGuid()}";
            var isFavorite = (parsed.Fields.GetValueOrDefault("isFavorite") ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase);

            // Parse file dates
            var fileCreatedAt = DateTime.UtcNow;
            // Missing or unparsable dates fall back to the current UTC time. A parsed value keeps
            // its own Kind, so a string without a zone is stored unspecified.
            if (parsed.Fields.TryGetValue("fileCreatedAt", out var fileCreatedAtStr))
            {
                if (DateTime.TryParse(fileCreatedAtStr, null, DateTimeStyles.RoundtripKind, out var parsedCreatedAt)) fileCreatedAt = parsedCreatedAt;
            }
            var fileModifiedAt = DateTime.UtcNow;
            if (parsed.Fields.TryGetValue("fileModifiedAt", out var fileModifiedAtStr))
            {
                if (DateTime.TryParse(fileModifiedAtStr, null, DateTimeStyles.RoundtripKind, out var parsedModifiedAt)) fileModifiedAt = parsedModifiedAt;
            }

            // Determine type and mime
            var mimeType = fileEntry.ContentType ?? "application/octet-stream";
            // A generic octet-stream type is replaced by an extension lookup, but only when that
            // lookup returns something more specific.
            if (mimeType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(originalFileName);
                if (!string.IsNullOrEmpty(ext))
                {
                    var detected = MimeDetector.GetMimeType(ext);
                    if (!detected.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                        mimeType = detected;
                }
            }
            // Anything not starting with video/ is classed as IMAGE, including non-image types.
            var assetType = mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "VIDEO" : "IMAGE";

            // Build relative path: /{username}/{year}/{originalfilename}
            var relativePath = MobileAssetService.BuildRelativePath(user.Username, fileCreatedAt, originalFileName);

            // Content-based routing via StorageRouter:
            //   - MAIN has free space -> /{user}/{year}/{month}/{filename}
            //   - MAIN is full (most archival during scan) -> /{1TB-pool}/{user}/{year}/{month}/{filename}
            // Strip the leading user/year from the assets controller's relative path first.
            string fullPath;
            // With a router, the directory part of the built path (for example /{user}/{year} from
            // /{user}/{year}/photo.jpg) is passed to the router, which chooses the physical write
            // directory. The final relative path is then recomputed from where the file really
            // lands, so stored metadata matches the chosen disk.
            if (_router != null)
            {
                var normalized = "/" + (Path.GetDirectoryName(relativePath)?.TrimStart('/') ?? string.Empty);
                var loc = _router.ResolveWriteDirectory(normalized);
                var fileName = Path.GetFileName(relativePath);
                // EnsureUniqueFilePath is applied before writing, so an upload that meets an
                // existing name goes to a distinct path instead of replacing that file.
                fullPath = EnsureUniqueFilePath(Path.Combine(loc, fileName));
                relativePath = _router.GetRelativePath(fullPath);
            }
            else
            {
                // Without a router the path is rooted at _rootDirectory, made unique, and turned
                // back into a leading-slash, forward-slash relative path for storage.
                fullPath = Path.Combine(_rootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
                fullPath = EnsureUniqueFilePath(fullPath);
                relativePath = "/" + Path.GetRelativePath(_rootDirectory, fullPath).Replace(Path.DirectorySeparatorChar, '/');
            }

            // A request-supplied key makes the copy below encrypted, and the same emptiness test
            // sets IsEncrypted in the metadata.
            var userEncKey = GetUserEncryptionKey(ctx.Request);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // The checksum is computed in the same pass that writes the file, so the body is
            // streamed only once.
            var checksum = await fileEntry.CopyToFileAndComputeChecksumAsync(fullPath, userEncKey);

            // A mismatch is only logged. The checksum computed here is the one used for
            // deduplication and stored in the metadata.
            if (!string.IsNullOrWhiteSpace(headerChecksum) && !string.Equals(headerChecksum, checksum, StringComparison.Ordinal))
            {
                OnLog($"[UPLOAD] checksum header mismatch file={originalFileName}");
            }

            // A second duplicate check runs on the computed checksum. On a hit the newly written
            // file is deleted (a delete failure is ignored) and the existing asset id is returned
            // with status 200.
            var upExisting = await _assetService.CheckExistingAsync(new List<string> { checksum });
            if (upExisting.ContainsKey(checksum))
            {
                try
                {
                    if (File.Exists(fullPath)) File.Delete(fullPath);
                }
                catch { }
                ctx.Response.StatusCode = 200;
                await ImmichHandlerBase.SendJson(ctx.Response, new { id = upExisting[checksum], status = "duplicate" });
                return;
            }

            // The asset gets a fresh GUID. DeviceAssetId falls back to the file name, and
            // LocalDateTime copies the creation time.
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

            // EXIF is read from the uploaded part rather than from the file on disk, which may
            // have been written encrypted.
            using (var s = fileEntry.OpenRead())
                ExtractExifFromStream(s, meta);

            // The duration probe runs before the save, so the stored metadata and the response
            // both carry any duration found.
            await TryPopulateVideoDurationAsync(meta, fullPath, userEncKey);
            await _assetService.SaveAssetMetaAsync(meta);

            // Extra multipart fields become custom fields attached to the asset's relative path,
            // but only when a tag service is wired and at least one field was produced.
            var uploadMetadataFields = BuildMobileAssetMetadataFields(parsed.Fields);
            if (_tagService != null && uploadMetadataFields.Count > 0)
            {
                await _tagService.SetFileCustomFields(meta.RelativePath, uploadMetadataFields, user.Username);
            }

            // Not awaited. The warm-up either starts a background build or gives up, and the 201
            // response is sent either way.
            TryStartUploadThumbnailWarmAsync(meta, user, userEncKey);

            // The reply reports fixed false archive, trash, offline and external flags, a timeline
            // visibility and empty collections. ownerId is converted to UUID form, and updatedAt
            // reuses the modification time.
            ctx.Response.StatusCode = 201;
            await ImmichHandlerBase.SendJson(ctx.Response, new Dictionary<string, object>
            {
                ["id"] = meta.Id,
                ["deviceAssetId"] = meta.DeviceAssetId,
                ["deviceId"] = meta.DeviceId,
                ["ownerId"] = ImmichHandlerBase.UsernameToUuid(meta.OwnerId),
                ["fileCreatedAt"] = meta.FileCreatedAt.ToString("o"),
                ["fileModifiedAt"] = meta.FileModifiedAt.ToString("o"),
                ["localDateTime"] = meta.LocalDateTime.ToString("o"),
                ["updatedAt"] = meta.FileModifiedAt.ToString("o"),
                ["type"] = meta.Type,
                ["duration"] = ImmichHandlerBase.FormatImmichDurationForCurrentClient(meta.DurationSeconds),
                ["checksum"] = meta.Checksum,
                ["originalFileName"] = meta.OriginalFileName,
                ["originalPath"] = meta.RelativePath,
                ["isFavorite"] = meta.IsFavorite,
                ["isArchived"] = false,
                ["isTrashed"] = false,
                ["isOffline"] = false,
                ["isExternal"] = false,
                ["visibility"] = "timeline",
                ["thumbhash"] = (string?)null,
                ["exifInfo"] = (object?)null,
                ["tags"] = new List<object>(),
                ["people"] = new List<object>(),
                ["faces"] = new List<object>(),
                ["stack"] = (object?)null,
                ["duplicateId"] = (string?)null,
                ["status"] = "created"
            });
        }
        catch (Exception ex)
        {
            // Any exception after authentication, including failures while parsing or writing,
            // becomes a 500 carrying the exception message.
            ctx.Response.StatusCode = 500;
            await ImmichHandlerBase.SendJson(ctx.Response, new { error = ex.Message });
        }
        finally
        {
            // Runs on every path after the gate was acquired, including duplicate returns and
            // exceptions.
            uploadGate?.Release();
        }
    }

    public async Task HandleGetAssetAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var meta = await _assetService.GetAssetMetaAsync(id);
        // Missing assets and assets owned by someone else both produce the same 404. This endpoint
        // applies no shared-album or partner access.
        if (meta == null || meta.OwnerId != user.Username) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Asset not found" }); return; }
        await ImmichHandlerBase.SendJson(ctx.Response, BuildAssetDto(meta));
    }

    /// <summary>
    /// Builds the thumbnail of a freshly uploaded asset in the background only if the memory budget
    /// allows it and a semaphore slot is free right now. If not, it logs and returns, and the
    /// thumbnail is built later on first request. The slot is taken on the calling thread and
    /// released by the task.
    /// </summary>
    public void TryStartUploadThumbnailWarmAsync(AssetMeta meta, User? user, string? preferredKey)
    {
        if (!TryPrepareThumbnailGeneration(meta)) return;
        if (!_thumbSem.Wait(0))
        {
            OnLog($"[THUMBNAIL] upload-postbuild skipped id={meta.Id} because thumbnail workers are busy");
            return;
        }

        _ = Task.Run(async () =>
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
                _thumbSem.Release();
            }
        });
    }

    /// <summary>
    /// The v4 suffix distinguishes current cache files from older plain {id}.jpg files, which are
    /// treated as legacy.
    /// </summary>
    private static string GetThumbCacheFileName(string id) => $"{id}.v4.jpg";

    /// <summary>
    /// This is the primary location under _rootDirectory, independent of which disk holds the
    /// source file.
    /// </summary>
    private string GetThumbCachePath(string id)
    {
        return Path.Combine(_rootDirectory, ".mobile_assets", "thumbs", GetThumbCacheFileName(id));
    }

    private static string GetLegacyThumbCachePath(string root, string id)
    {
        return Path.Combine(root, ".mobile_assets", "thumbs", $"{id}.jpg");
    }

    /// Extract the root directory that owns the given absolute path.
    /// Falls back to `_rootDirectory` when no storage router is wired or the
    /// path doesn't match any known root.
    private string GetDiskRootForPath(string fullPath)
    {
        // Appending the separator stops a root such as /data/main from claiming /data/main2/file.
        // Matching is case-insensitive, and the first matching root in AllRoots order wins.
        if (_router != null)
        {
            foreach (var root in _router.AllRoots)
            {
                if (fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
                    return root;
            }
        }
        return _rootDirectory;
    }

    /// <summary>
    /// Looks first in the primary location, then under every router span root. Legacy {id}.jpg
    /// files met on the way are deleted and never returned. If nothing is found the primary path is
    /// returned anyway, so a caller's File.Exists check reports a miss.
    /// </summary>
    private string FindThumbCachePath(string id)
    {
        var primary = GetThumbCachePath(id);
        if (File.Exists(primary)) return primary;

        var legacy = GetLegacyThumbCachePath(_rootDirectory, id);
        if (File.Exists(legacy))
        {
            try { File.Delete(legacy); } catch { }
        }

        if (_router != null)
        {
            // Thumb cache is colocated with the source file's disk root.
            // Check every root: MAIN and every UNC.
            foreach (var diskRoot in _router.SpanRoots)
            {
                var diskPrimary = Path.Combine(diskRoot, ".mobile_assets", "thumbs", GetThumbCacheFileName(id));
                if (File.Exists(diskPrimary)) return diskPrimary;

                var diskLegacy = GetLegacyThumbCachePath(diskRoot, id);
                if (File.Exists(diskLegacy))
                {
                    try { File.Delete(diskLegacy); } catch { }
                }
            }
        }

        return primary;
    }

    private static bool LooksLikeJpeg(byte[] data)
    {
        // Compares only the two-byte JPEG start marker, yet requires at least four bytes.
        return data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8;
    }

    private static async Task<bool> LooksLikeJpegFileAsync(string path)
    {
        // Reads up to four bytes from the file start and needs two of them to hold the JPEG start
        // marker, so an empty file is treated as not a JPEG.
        var header = new byte[4];
        await using var stream = File.OpenRead(path);
        var read = await stream.ReadAsync(header);
        return read >= 2 && header[0] == 0xFF && header[1] == 0xD8;
    }

    private static byte[]? DecodeThumbCacheBytes(byte[] cacheBytes, string? thumbEncKey)
    {
        // Data under 100 bytes is rejected outright. Plain JPEG bytes pass through, and anything
        // else needs a key and must decrypt to at least 100 bytes that look like a JPEG. A
        // decryption exception yields null.
        if (cacheBytes.Length < 100) return null;
        if (LooksLikeJpeg(cacheBytes)) return cacheBytes;
        if (string.IsNullOrWhiteSpace(thumbEncKey)) return null;

        try
        {
            var decrypted = MobileAssetEncryption.Decrypt(cacheBytes, thumbEncKey);
            if (decrypted.Length >= 100 && LooksLikeJpeg(decrypted)) return decrypted;
        }
        catch { }

        return null;
    }

    private string? ResolveThumbEncryptionKey(AssetMeta meta, HttpListenerRequest? request, User? user, bool isSharedAccess, string? preferredKey)
    {
        // For shared access the owner's stored key always wins, even when that is null and a
        // preferred key was given. Otherwise the order is: preferred key, then the request key,
        // then the user's stored key, then, only when there is no request, the owner's key. A
        // background batch run, with no request and a known user, therefore uses the user's key
        // and falls back to the owner's.
        var thumbEncKey = preferredKey;

        if (isSharedAccess)
        {
            thumbEncKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
            return thumbEncKey;
        }

        if (thumbEncKey == null && request != null)
        {
            thumbEncKey = GetUserEncryptionKey(request);
        }

        if (thumbEncKey == null && user != null)
        {
            thumbEncKey = _userManager.GetOwnerEncryptionKey(user.Username);
        }

        if (thumbEncKey == null && request == null)
        {
            thumbEncKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        }

        return thumbEncKey;
    }

    private static async Task<bool> TryWriteThumbCacheFromFileAsync(string cachePath, string sourceJpegPath, string? thumbEncKey)
    {
        try
        {
            // With no key the temporary JPEG is moved, not copied, into the cache, so the source
            // file no longer exists afterwards. With a key it is streamed through encryption into
            // a new cache file.
            if (string.IsNullOrWhiteSpace(thumbEncKey))
            {
                File.Move(sourceJpegPath, cachePath, overwrite: true);
                // Success means a cache file of at least 100 bytes. On any exception the partial
                // cache file is deleted and false is returned.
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

    private static async Task<bool> TryWriteThumbCacheFromBytesAsync(string cachePath, byte[] thumbBytes, string? thumbEncKey)
    {
        try
        {
            // Same rules as the file-based writer, but starting from an in-memory thumbnail:
            // written directly when there is no key, otherwise encrypted from a read-only memory
            // stream.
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

    private static async Task<bool> TryServeThumbCacheAsync(HttpListenerResponse response, string cachePath, string? thumbEncKey)
    {
        try
        {
            // Headers are set before the format check because the cache may be served by either
            // branch below, each writing the body itself.
            response.ContentType = "image/jpeg";
            response.Headers["Cache-Control"] = "public, max-age=86400";
            // A cache file that is already a JPEG is served as raw bytes even when a key is
            // available, so plain and encrypted entries can coexist.
            if (await LooksLikeJpegFileAsync(cachePath))
            {
                await using var raw = File.OpenRead(cachePath);
                response.ContentLength64 = raw.Length;
                await raw.CopyToAsync(response.OutputStream);
                response.Close();
                return true;
            }

            if (string.IsNullOrWhiteSpace(thumbEncKey)) return false;

            await using var encrypted = File.OpenRead(cachePath);
            // Reading the decrypted length consumes the stream, hence the seek back to the start.
            // A known length sets Content-Length, and zero or less falls back to chunked transfer.
            var decryptedLength = await MobileAssetEncryption.GetDecryptedLengthAsync(encrypted, thumbEncKey);
            encrypted.Seek(0, SeekOrigin.Begin);
            if (decryptedLength > 0)
                response.ContentLength64 = decryptedLength;
            else
                response.SendChunked = true;

            await MobileAssetEncryption.DecryptStreamAsync(encrypted, response.OutputStream, thumbEncKey);
            response.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> TryBuildAndCacheThumbnailAsync(AssetMeta meta, HttpListenerRequest? request, User? user, bool isSharedAccess, string? preferredKey = null, int? videoTimeSeconds = null)
    {
        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) return false;

        // The cache is written beside the source file's disk root, not the primary root, so the
        // GET handler looks the path up again afterwards.
        var diskRoot = GetDiskRootForPath(fullPath);
        var cachePath = Path.Combine(diskRoot, ".mobile_assets", "thumbs", GetThumbCacheFileName(meta.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

        // Resolved once, so building the image and writing the cache use the same key.
        var thumbEncKey = ResolveThumbEncryptionKey(meta, request, user, isSharedAccess, preferredKey);

        byte[]? thumb = null;

        if (meta.Type == "IMAGE")
        {
            // An encrypted image without a key fails immediately. Otherwise it is decrypted to a
            // uniquely named temp file, registered with TempFiles and released in finally even
            // when thumbnail generation throws.
            if (meta.IsEncrypted)
            {
                if (string.IsNullOrEmpty(thumbEncKey)) return false;
                var tempPath = Path.Combine(Path.GetTempPath(), "thumbdec_" + Guid.NewGuid().ToString("N") + Path.GetExtension(meta.OriginalFileName));
                TempFiles.Register(tempPath);
                try
                {
                    await using (var encFs = File.OpenRead(fullPath))
                    await using (var tmpFs = File.Create(tempPath))
                    {
                        await MobileAssetEncryption.DecryptStreamAsync(encFs, tmpFs, thumbEncKey);
                    }
                    thumb = await GenerateThumbnailFromFileAsync(tempPath);
                }
                finally
                {
                    TempFiles.Release(tempPath);
                }
            }
            else
            {
                thumb = await GenerateThumbnailFromFileAsync(fullPath);
            }
        }
        else if (meta.Type == "VIDEO")
        {
            string? tempPath = null;
            string? tempThumbPath = null;

            // The using declarations end with this if-block, so the decrypted temp file is closed
            // before ffmpeg or the extractor opens it. An encrypted video without a key returns
            // false before any temp file exists.
            if (meta.IsEncrypted && !string.IsNullOrEmpty(thumbEncKey))
            {
                tempPath = Path.Combine(Path.GetTempPath(), "thumbdec_" + Guid.NewGuid().ToString("N") + Path.GetExtension(meta.OriginalFileName));
                TempFiles.Register(tempPath);
                await using var encFs = File.OpenRead(fullPath);
                await using var tmpFs = File.Create(tempPath);
                await MobileAssetEncryption.DecryptStreamAsync(encFs, tmpFs, thumbEncKey);
            }
            else if (meta.IsEncrypted)
            {
                return false;
            }

            try
            {
                // Prefer ffmpeg for better thumbnails
                if (_ffmpegService != null && _ffmpegService.IsInstalled)
                {
                    // ffmpeg writes a JPEG to its own temp path, taking the requested frame time.
                    // On success that file goes straight into the cache and the method returns. A
                    // null result falls through to the in-process extractor, which receives its
                    // own size arguments.
                    tempThumbPath = Path.Combine(Path.GetTempPath(), "ffthumbjpg_" + Guid.NewGuid().ToString("N") + ".jpg");
                    TempFiles.Register(tempThumbPath);

                    var ffThumbPath = await _ffmpegService.GenerateThumbnailFileAsync(tempPath ?? fullPath, tempThumbPath, videoTimeSeconds);
                    if (ffThumbPath != null)
                    {
                        var ok = await TryWriteThumbCacheFromFileAsync(cachePath, ffThumbPath, thumbEncKey);
                        return ok;
                    }
                }

                if (thumb == null)
                    thumb = await VideoThumbnailService.ExtractThumbnailFromFileAsync(tempPath ?? fullPath, 600, 32_000_000);
            }
            finally
            {
                // Both temp paths are released in finally, covering the early return after the
                // ffmpeg cache write as well.
                if (tempThumbPath != null) TempFiles.Release(tempThumbPath);
                if (tempPath != null) TempFiles.Release(tempPath);
            }
        }

        // Reached for images and for the video fallback extractor. A missing or sub-100-byte
        // result counts as failure before anything is written.
        if (thumb == null || thumb.Length < 100) return false;

        var bytesOk = await TryWriteThumbCacheFromBytesAsync(cachePath, thumb, thumbEncKey);
        return bytesOk;
    }

    private bool TryPrepareThumbnailGeneration(AssetMeta meta, string? fullPath = null)
    {
        // Without a memory-pressure service every request is allowed. Otherwise the estimate below
        // is offered to the service, tagged with the asset id for its bookkeeping, and a refusal
        // is logged.
        if (_memoryPressureService == null) return true;

        fullPath ??= ResolveAssetReadPath(meta.RelativePath);

        var estimatedBytes = EstimateThumbnailGenerationBytes(meta, fullPath);

        var ok = _memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, $"immich-thumb:{meta.Id}");
        if (!ok) OnLog($"[THUMBNAIL] deferred id={meta.Id} file={meta.OriginalFileName} due to memory budget");
        return ok;
    }

    private static long EstimateThumbnailGenerationBytes(AssetMeta meta, string fullPath)
    {
        // Prefers the size stored in metadata, then the file's length on disk, then 0 when the
        // file cannot be read.
        var fileSize = meta.FileSize > 0 ? meta.FileSize : 0L;
        if (fileSize <= 0)
        {
            try { fileSize = new FileInfo(fullPath).Length; }
            catch { fileSize = 0L; }
        }

        if (string.Equals(meta.Type, "VIDEO", StringComparison.OrdinalIgnoreCase))
        {
            // ffmpeg path typically holds a sample-limited surface plus one jpeg encode.
            // Keep a modest floor so small videos still request a usable image.
            return Math.Clamp(Math.Max(fileSize / 4, 96L * 1024 * 1024), 96L * 1024 * 1024, 256L * 1024 * 1024);
        }

        // Image thumbnailing decodes into at most ~800x600 RGBA128 (~1.9 MB), but EXIF
        // inspection and intermediate buffers can add a few more copies.
        return Math.Min(Math.Max(16L * 1024 * 1024, fileSize * 4), 192L * 1024 * 1024);
    }

    private bool TryPrepareVideoTranscode(AssetMeta meta, string fullPath)
    {
        // Follows the thumbnail gate, using the transcode estimate and a transcode-specific tag.
        if (_memoryPressureService == null) return true;

        var estimatedBytes = EstimateVideoTranscodeBytes(meta, fullPath);
        var ok = _memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, $"immich-transcode:{meta.Id}");
        if (!ok) OnLog($"[TRANSCODE] deferred id={meta.Id} file={meta.OriginalFileName} due to memory budget");
        return ok;
    }

    private static long EstimateVideoTranscodeBytes(AssetMeta meta, string fullPath)
    {
        var fileSize = meta.FileSize > 0 ? meta.FileSize : 0L;
        if (fileSize <= 0)
        {
            try { fileSize = new FileInfo(fullPath).Length; }
            catch { fileSize = 0L; }
        }

        // Ask for a conservative pre-encode cache cleanup before launching ffmpeg.
        return Math.Clamp(Math.Max(fileSize / 3, 192L * 1024 * 1024), 192L * 1024 * 1024, 384L * 1024 * 1024);
    }

    public async Task HandleGetThumbnailAsync(HttpListenerContext ctx, string id)
    {
        OnLog($"[THUMBNAIL] GET id={id}");
        var user = GetAuthenticatedUser(ctx.Request);

        // Also check ?key= query parameter for shared link access
        var thumbKey = ctx.Request.QueryString["key"];
        bool isSharedAccess = false;

        // A link key is considered only when no user is signed in. An expired link gives 410, and
        // a wrong password gives 401, compared exactly. The asset must appear in the link's own
        // list or in its album. A valid link that does not cover this asset leaves isSharedAccess
        // false, so the request later ends as unauthorized.
        if (user == null && !string.IsNullOrEmpty(thumbKey))
        {
            // Find user via shared link key
            var link = await _assetService.FindSharedLinkByKeyAsync(thumbKey);
            if (link != null)
            {
                if (link.ExpiresAt.HasValue && link.ExpiresAt.Value <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 410;
                    ctx.Response.Close();
                    return;
                }

                if (!string.IsNullOrEmpty(link.Password))
                {
                    var providedPassword = ctx.Request.QueryString["password"] ?? string.Empty;
                    if (!string.Equals(providedPassword, link.Password, StringComparison.Ordinal))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                }

                var assetInLink = link.AssetIds.Contains(id);
                if (!assetInLink && !string.IsNullOrWhiteSpace(link.AlbumId))
                {
                    var album = await _assetService.GetAlbumAsync(link.AlbumId);
                    if (album != null && album.AssetIds.Contains(id))
                        assetInLink = true;
                }

                if (assetInLink)
                {
                    isSharedAccess = true;
                }
            }
        }

        // Look up the asset first so we can allow shared access if the asset
        // belongs to an album that is shared with the current user.
        var meta = await _assetService.GetAssetMetaAsync(id);
        // A missing asset gets the empty 404 response before any check that an unauthenticated
        // caller is allowed.
        if (meta == null)
        {
            OnLog($"[THUMBNAIL] meta not found for id={id}");
            await ServePlaceholderThumbnailAsync(ctx);
            return;
        }

        // Not directly accessed via link — check album sharing.
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        {
            // A signed-in non-owner gains access when the asset sits in an album shared with that
            // user.
            var sharedOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (sharedOwner != null)
                isSharedAccess = true;
        }

        // Not directly accessed via link — check partner sharing.
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        {
            // Partner relations are loaded on demand. The map goes from user to a collection keyed
            // by partner owner names, so the check is whether this asset's owner is one of the
            // caller's partners.
            await EnsurePartnersLoadedAsync();
            if (_state.PartnerRelations.TryGetValue(user.Username, out var partners) && partners.ContainsKey(meta.OwnerId))
                isSharedAccess = true;
        }

        // Check ownership (skip if shared access via link or album or partner)
        if (!isSharedAccess && user != null && meta.OwnerId != user.Username)
        {
            // A signed-in caller with no route to the asset receives the same empty 404 as a
            // missing asset.
            OnLog($"[THUMBNAIL] ownership FAIL meta.OwnerId={meta.OwnerId} user.Username={user.Username}");
            await ServePlaceholderThumbnailAsync(ctx);
            return;
        }

        // Reached only by callers without a session whose link key was absent or did not grant
        // this asset.
        if (!isSharedAccess && user == null)
        {
            OnLog($"[THUMBNAIL] auth failed id={id}");
            await Unauthorized(ctx);
            return;
        }

        OnLog($"[THUMBNAIL] ownership OK meta.OwnerId={meta.OwnerId} user={user?.Username ?? "null"} fileExists={File.Exists(ResolveAssetReadPath(meta.RelativePath))}");

        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        // Metadata pointing to a file that no longer exists also ends in the empty 404.
        if (!File.Exists(fullPath)) { OnLog($"[THUMBNAIL] file not found at {fullPath}"); await ServePlaceholderThumbnailAsync(ctx); return; }

        // Determine a consistent encryption key used to cache thumbnails
        var cachePath = FindThumbCachePath(id);

        // The key is resolved once for this request and reused both for a cached entry and for the
        // one served right after a rebuild.
        var thumbEncKey = ResolveThumbEncryptionKey(meta, ctx.Request, user, isSharedAccess, null);

        // A cache file under 100 bytes is deleted as corrupt. One that cannot be served, for
        // example an encrypted entry with no usable key, is also deleted, and generation below
        // rebuilds it.
        if (File.Exists(cachePath))
        {
            var cachedFile = new FileInfo(cachePath);
            OnLog($"[THUMBNAIL] CACHE HIT id={id} size={cachedFile.Length}");
            if (cachedFile.Length < 100)
            {
                OnLog("[THUMBNAIL] CACHE corrupt (too small), deleting");
                try { File.Delete(cachePath); } catch { }
            }
            else
            {
                var served = await TryServeThumbCacheAsync(ctx.Response, cachePath, thumbEncKey);
                if (served)
                {
                    return;
                }

                try { File.Delete(cachePath); } catch { }
            }
        }

        // Refused by the memory budget, the request gets a 503 text reply instead of waiting.
        if (!TryPrepareThumbnailGeneration(meta, fullPath))
        {
            ctx.Response.StatusCode = 503;
            await HttpHelpers.SendTextAsync(ctx.Response, "Memory budget active. Thumbnail generation deferred.");
            return;
        }

        // Throttle expensive thumbnail generation (ffmpeg/scan of large files)
        await _thumbSem.WaitAsync();
        // The semaphore slot is held through both building and serving, so at most two requests
        // are in this section at a time, counting post-upload warm-ups.
        try
        {
            var ok = await TryBuildAndCacheThumbnailAsync(meta, ctx.Request, user, isSharedAccess);
            if (ok)
            {
                // Looked up again because the builder writes beside the source's disk root, which
                // may differ from the primary path chosen earlier.
                cachePath = FindThumbCachePath(id);
            }
            if (ok && File.Exists(cachePath))
            {
                var servedAfterGeneration = await TryServeThumbCacheAsync(ctx.Response, cachePath, thumbEncKey);
                if (servedAfterGeneration)
                {
                    return;
                }
            }
        }
        finally
        {
            _thumbSem.Release();
        }

        // Reached when building or serving failed after generation was attempted, giving an empty
        // 404.
        ctx.Response.StatusCode = 404;
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
    }

    private static Task ServePlaceholderThumbnailAsync(HttpListenerContext ctx)
    {
        // Return 404 so the client has no valid bytes. We do NOT serve the full original
        // image as a fallback because decoding + resizing a 20-30 MB photo on every cache
        // miss defeats the purpose of the thumbnail cache and hammers the server.
        ctx.Response.StatusCode = 404;
        // Sends no body and closes the response, so nothing more can be written to it.
        ctx.Response.ContentLength64 = 0;
        ctx.Response.Close();
        return Task.CompletedTask;
    }

    private static byte[]? GenerateThumbnail(byte[] imageData, int maxSize = 800)
    {
        // Tries the normal decoder first. It then falls back to an embedded EXIF thumbnail,
        // resized if possible or else returned as-is, and finally to the Magick decoder, which may
        // also return null.
        using var stream = new MemoryStream(imageData, writable: false);
        var thumbnail = GenerateThumbnail(stream, maxSize);
        if (thumbnail != null) return thumbnail;

        // Many phone photos contain a valid embedded EXIF JPEG thumbnail. If the
        // full image is malformed, that can still give the album grid a usable tile
        // without decoding the whole photo surface.
        var embedded = VideoThumbnailService.TryExtractExifThumbnail(imageData);
        if (embedded != null)
        {
            var resized = VideoThumbnailService.ResizeJpegPublic(embedded, maxSize);
            if (resized != null) return resized;
            return embedded;
        }

        // Last local fallback for JPEG-ish files.
        var decodedFile = VideoThumbnailService.DecodeWithMagick(imageData, maxSize);
        return decodedFile;
    }

    private static byte[]? GenerateThumbnail(Stream imageStream, int maxSize = 800)
    {
        // maxSize bounds both width and height, and 85 is passed as the encoder quality.
        return VideoThumbnailService.GenerateImageThumbnail(imageStream, maxSize, maxSize, 85);
    }

    private static async Task<byte[]?> GenerateThumbnailFromFileAsync(string filePath, int maxSize = 800)
    {
        // Three fallbacks run in order, each swallowing its own exceptions: the stream decoder,
        // the Magick file decoder, then the video frame extractor with a different size argument.
        // Null comes back only when all three produce nothing.
        try
        {
            await using var fs = File.OpenRead(filePath);
            var thumbnail = GenerateThumbnail(fs, maxSize);
            if (thumbnail != null) return thumbnail;
            // SkiaSharp couldn't decode it (e.g. a large RAW file).
            // Fall through to magick decode.
        }
        catch { }

        try
        {
            var decoded = VideoThumbnailService.DecodeWithMagickFile(filePath, maxSize);
            if (decoded != null) return decoded;
        }
        catch { }

        try
        {
            var resultVideo = await VideoThumbnailService.ExtractThumbnailFromFileAsync(filePath, maxSize, 8_000_000);
            return resultVideo;
        }
        catch
        {
            return null;
        }
    }

    public async Task HandleGetOriginalAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);

        // Shared link access via ?key= query param
        var dlKey = ctx.Request.QueryString["key"];
        bool isSharedDl = false;
        // Link handling matches the thumbnail endpoint: used only without a session, 410 when
        // expired, 401 on a wrong password, and access only when the link or its album contains
        // the asset.
        if (user == null && !string.IsNullOrEmpty(dlKey))
        {
            var link = await _assetService.FindSharedLinkByKeyAsync(dlKey);
            if (link != null)
            {
                if (link.ExpiresAt.HasValue && link.ExpiresAt.Value <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 410;
                    ctx.Response.Close();
                    return;
                }

                if (!string.IsNullOrEmpty(link.Password))
                {
                    var providedPassword = ctx.Request.QueryString["password"] ?? string.Empty;
                    if (!string.Equals(providedPassword, link.Password, StringComparison.Ordinal))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                }

                var assetInLink = link.AssetIds.Contains(id);
                if (!assetInLink && !string.IsNullOrWhiteSpace(link.AlbumId))
                {
                    var album = await _assetService.GetAlbumAsync(link.AlbumId);
                    if (album != null && album.AssetIds.Contains(id))
                        assetInLink = true;
                }

                if (assetInLink)
                {
                    isSharedDl = true;
                }
            }
        }

        // Unlike the thumbnail endpoint, unauthenticated callers are turned away before the asset
        // is looked up.
        if (user == null && !isSharedDl)
        {
            await Unauthorized(ctx);
            return;
        }

        var meta = await _assetService.GetAssetMetaAsync(id);

        // Also allow access if asset belongs to an album shared with the current user
        if (!isSharedDl && user != null && meta != null && meta.OwnerId != user.Username)
        {
            // Album and partner checks run only for a signed-in non-owner whose asset exists, and
            // either one grants shared access.
            var sharedOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (sharedOwner != null)
                isSharedDl = true;
        }

        // Asset belongs to a partner's shared space — allow live access via the partner relationship.
        if (!isSharedDl && user != null && meta != null && meta.OwnerId != user.Username)
        {
            await EnsurePartnersLoadedAsync();
            if (_state.PartnerRelations.TryGetValue(user.Username, out var partners) && partners.ContainsKey(meta.OwnerId))
                isSharedDl = true;
        }

        // A missing asset and a signed-in caller with no access both give an empty 404.
        if (meta == null || (user != null && meta.OwnerId != user.Username && !isSharedDl)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }

        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }

        // Determine encryption key for this request
        var encKey = GetUserEncryptionKey(ctx.Request);
        // Shared access replaces the request key with the owner's stored key, because the file was
        // encrypted under the owner's key.
        if (isSharedDl)
        {
            // For shared assets, use the asset owner's key instead of the link creator's key
            encKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        }

        // Fix wrongly stored octet-stream type from older metadata
        if (meta.MimeType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            // The extension lookup updates both MimeType and Type. The save is not awaited, so the
            // response continues with the corrected values whether or not the save finishes.
            var ext = Path.GetExtension(meta.OriginalFileName);
            if (!string.IsNullOrEmpty(ext))
            {
                var detected = MimeDetector.GetMimeType(ext);
                if (!detected.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                {
                    meta.MimeType = detected;
                    meta.Type = detected.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "VIDEO" : "IMAGE";
                    _ = _assetService.SaveAssetMetaAsync(meta);
                }
            }
        }

        // The logged size is the on-disk length, which for encrypted files is the encrypted size.
        OnLog($"[ORIGINAL] id={id} type={meta.Type} mime={meta.MimeType} isEncrypted={meta.IsEncrypted} hasKey={encKey != null} fileExists={File.Exists(fullPath)} size={new FileInfo(fullPath).Length}");

        var mimeType = meta.MimeType;
        var isVideo = meta.Type == "VIDEO";
        // Videos are sent inline so players can stream them, and everything else as an attachment
        // named after the original file.
        var disposition = isVideo ? "inline" : HttpHelpers.BuildContentDisposition("attachment", meta.OriginalFileName ?? "download");

        // Browsers may report QuickTime for mp4 (.mp4 == video/quicktime in some engines)
        if (mimeType.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase))
            mimeType = "video/mp4";

        ctx.Response.ContentType = mimeType;
        ctx.Response.Headers.Add("Content-Disposition", disposition);
        // Byte ranges are advertised for every response, including encrypted files, which are
        // range-served by decrypting only the requested window.
        ctx.Response.Headers.Add("Accept-Ranges", "bytes");

        try
        {
            if (meta.IsEncrypted && !string.IsNullOrEmpty(encKey))
            {
                // Range support for encrypted files: decrypt only the requested window
                var rangeHeader = ctx.Request.Headers["Range"];
                // Only headers starting with bytes= are honoured. An encrypted file whose
                // decrypted length is zero or less gets 416 with an unknown-size Content-Range.
                if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes="))
                {
                    using var encFs = File.OpenRead(fullPath);
                    var decryptedLength = await MobileAssetEncryption.GetDecryptedLengthAsync(encFs, encKey);
                    if (decryptedLength <= 0)
                    {
                        ctx.Response.StatusCode = 416;
                        ctx.Response.Headers.Add("Content-Range", "bytes */0");
                        ctx.Response.Close();
                        return;
                    }

                    var (start, end) = ParseRange(rangeHeader, decryptedLength);
                    // ParseRange returns inclusive bounds, so the length is end - start + 1.
                    // Bounds of 100 and 199 on 1000 decrypted bytes give a length of 100 and the
                    // header bytes 100-199/1000.
                    var length = end - start + 1;

                    ctx.Response.StatusCode = 206;
                    ctx.Response.Headers.Add("Content-Range", $"bytes {start}-{end}/{decryptedLength}");
                    ctx.Response.ContentLength64 = length;

                    // A fresh stream is opened because the first one was consumed while reading
                    // the decrypted length. A range reaching the last byte decrypts from start to
                    // the end, and any other range decrypts exactly length bytes.
                    using var rangeEncFs = File.OpenRead(fullPath);
                    if (end >= decryptedLength - 1)
                        await MobileAssetEncryption.DecryptFromAsync(rangeEncFs, ctx.Response.OutputStream, encKey, start);
                    else
                        await MobileAssetEncryption.DecryptRangeAsync(rangeEncFs, ctx.Response.OutputStream, encKey, start, length);
                    return;
                }

                // An encrypted file without a Range header is decrypted whole, using chunked
                // transfer because no length is set.
                ctx.Response.SendChunked = true;
                using var fs = File.OpenRead(fullPath);
                await MobileAssetEncryption.DecryptStreamAsync(fs, ctx.Response.OutputStream, encKey);
                return;
            }

            // An encrypted file with no resolvable key gets 403 rather than its ciphertext.
            if (meta.IsEncrypted) { ctx.Response.StatusCode = 403; ctx.Response.Close(); return; }

            var fileInfo = new FileInfo(fullPath);
            long contentLength = fileInfo.Length;

            // FULL RANGE SUPPORT
            var rangeHeaderNormal = ctx.Request.Headers["Range"];
            if (!string.IsNullOrEmpty(rangeHeaderNormal) && rangeHeaderNormal.StartsWith("bytes="))
            {
                var (start, end) = ParseRange(rangeHeaderNormal, contentLength);
                var length = end - start + 1;

                ctx.Response.StatusCode = 206;
                ctx.Response.Headers.Add("Content-Range", $"bytes {start}-{end}/{contentLength}");
                ctx.Response.ContentLength64 = length;

                using var fs = File.OpenRead(fullPath);
                fs.Seek(start, SeekOrigin.Begin);

                // Copies in 80 KB blocks capped by the bytes still owed. The loop stops early if
                // the file ends before the range does.
                byte[] buffer = new byte[81920];
                long remaining = length;
                while (remaining > 0)
                {
                    int read = await fs.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0) break;
                    await ctx.Response.OutputStream.WriteAsync(buffer, 0, read);
                    remaining -= read;
                }
                return;
            }

            // A plain file without a range is sent whole, with its exact length.
            ctx.Response.ContentLength64 = contentLength;
            using var fsNormal = File.OpenRead(fullPath);
            await fsNormal.CopyToAsync(ctx.Response.OutputStream);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or OperationCanceledException)
        {
            // Client disconnected or cancelled; nothing to do.
        }
        finally
        {
            // Runs after every return inside the try, including paths that already closed the
            // response, so a failing second Close is ignored.
            try { ctx.Response.Close(); } catch { }
        }
    }

    public async Task HandleTranscodeVideoAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);

        var tcKey = ctx.Request.QueryString["key"];
        // Access rules are the same as for the original download: link key only without a session,
        // then album and partner checks for signed-in non-owners.
        bool isSharedTc = false;

        if (user == null && !string.IsNullOrEmpty(tcKey))
        {
            var link = await _assetService.FindSharedLinkByKeyAsync(tcKey);
            if (link != null)
            {
                if (link.ExpiresAt.HasValue && link.ExpiresAt.Value <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 410;
                    ctx.Response.Close();
                    return;
                }

                if (!string.IsNullOrEmpty(link.Password))
                {
                    var providedPassword = ctx.Request.QueryString["password"] ?? string.Empty;
                    if (!string.Equals(providedPassword, link.Password, StringComparison.Ordinal))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.Close();
                        return;
                    }
                }

                var assetInLink = link.AssetIds.Contains(id);
                if (!assetInLink && !string.IsNullOrWhiteSpace(link.AlbumId))
                {
                    var album = await _assetService.GetAlbumAsync(link.AlbumId);
                    if (album != null && album.AssetIds.Contains(id))
                        assetInLink = true;
                }

                if (assetInLink)
                {
                    isSharedTc = true;
                }
            }
        }

        if (user == null && !isSharedTc)
        {
            await Unauthorized(ctx);
            return;
        }

        var meta = await _assetService.GetAssetMetaAsync(id);

        // Also allow access if asset belongs to an album shared with the current user
        if (!isSharedTc && user != null && meta != null && meta.OwnerId != user.Username)
        {
            var sharedOwner = await _assetService.GetAlbumOwnerForSharedAssetAsync(id, user.Username);
            if (sharedOwner != null)
                isSharedTc = true;
        }

        // Asset belongs to a partner's shared space — allow live access via the partner relationship.
        if (!isSharedTc && user != null && meta != null && meta.OwnerId != user.Username)
        {
            await EnsurePartnersLoadedAsync();
            if (_state.PartnerRelations.TryGetValue(user.Username, out var partners) && partners.ContainsKey(meta.OwnerId))
                isSharedTc = true;
        }

        if (meta == null || (user != null && meta.OwnerId != user.Username && !isSharedTc)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }

        // A missing ffmpeg gives 503 before any file or memory work, but only after access has
        // been confirmed.
        if (_ffmpegService == null || !_ffmpegService.IsInstalled)
        {
            ctx.Response.StatusCode = 503;
            await ImmichHandlerBase.SendJson(ctx.Response, new { error = "FFmpeg is not installed on this server. Please install FFmpeg to enable transcoding." });
            return;
        }

        var fullPath = ResolveAssetReadPath(meta.RelativePath);
        if (!File.Exists(fullPath)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }

        // The transcode estimate is checked before any decryption or process start. A refusal
        // gives a 503 JSON reply.
        if (!TryPrepareVideoTranscode(meta, fullPath))
        {
            ctx.Response.StatusCode = 503;
            await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Skipped video transcode because the configured memory budget is active." });
            return;
        }

        var encKey = GetUserEncryptionKey(ctx.Request);
        if (isSharedTc)
        {
            // For shared assets, use the asset owner's key instead of the link creator's key
            encKey = _userManager.GetOwnerEncryptionKey(meta.OwnerId);
        }
        // An encrypted asset with no resolvable key is refused with 403 before a transcode slot is
        // taken.
        if (meta.IsEncrypted && string.IsNullOrEmpty(encKey)) { ctx.Response.StatusCode = 403; ctx.Response.Close(); return; }

        string inputPath = fullPath;
        string? tempDecryptedPath = null;

        // Keep concurrent ffmpeg workloads bounded.
        using var transcodeSlot = await _ffmpegService.AcquireTranscodeLeaseAsync();

        // The transcode lease taken above is a using declaration, so it stays held until the
        // method returns, covering decryption, the ffmpeg run and the wait for exit.
        try
        {
            // If the asset is encrypted on disk, decrypt it to a temp file first
            if (meta.IsEncrypted)
            {
                // Encrypted sources are decrypted to a temp file first. The using declarations
                // close both streams at the end of this block, before ffmpeg opens the file, and
                // the finally below releases the temp path.
                tempDecryptedPath = Path.Combine(Path.GetTempPath(),
                    "transcode_" + Guid.NewGuid().ToString("N") + Path.GetExtension(meta.OriginalFileName));
                TempFiles.Register(tempDecryptedPath);

                using var encFs = File.OpenRead(fullPath);
                using var plainFs = File.Create(tempDecryptedPath);
                await MobileAssetEncryption.DecryptStreamAsync(encFs, plainFs, encKey!);
                inputPath = tempDecryptedPath;
            }

            var ffmpegPath = _ffmpegService.FfmpegPath;
            // Input probing + probe sizes are kept capped at 32 MB to avoid pulling huge
            // amounts of the source file into memory when starting the stream. Threads are
            // clamped to 1.
            const string probeArgs = "-probesize 32M -analyzeduration 32M";
            // -y allows overwriting, -nostdin keeps ffmpeg off standard input, and the thread
            // options keep encoding and filtering single-threaded.
            const string globalArgs = "-hide_banner -loglevel error -nostats -nostdin -y -threads 1 -filter_threads 1";
            // Writes fragmented MP4 with an empty initial moov to stdout. The file can then be
            // played as it streams, without seeking back to write an index.
            const string outputArgs = "-c:v libx264 -preset fast -tune zerolatency -crf 23 " +
                "-c:a aac -b:a 128k " +
                "-max_muxing_queue_size 128 " +
                "-movflags frag_keyframe+empty_moov+default_base_moof -f mp4 pipe:1";

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Splitting on spaces works for these constants because none contains quoted values.
            // The input path is added as one ArgumentList entry, so spaces inside it are not
            // split.
            foreach (var arg in $"{globalArgs} {probeArgs} -i".Split(' ', StringSplitOptions.RemoveEmptyEntries))
                psi.ArgumentList.Add(arg);
            psi.ArgumentList.Add(inputPath);
            foreach (var arg in outputArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                psi.ArgumentList.Add(arg);

            using var process = new Process { StartInfo = psi };
            // Headers go on before the process starts. Chunked transfer is used because the output
            // size is unknown until ffmpeg finishes.
            ctx.Response.ContentType = "video/mp4";
            ctx.Response.Headers.Add("Content-Disposition", "inline");
            ctx.Response.SendChunked = true;  // fMP4 may not know total size upfront
            ctx.Response.Headers.Add("Cache-Control", "no-store");
            process.Start();

            // Drain stderr in the background so the pipe doesn't fill up and hang ffmpeg.
            // We only retain the tail portion of stderr for diagnostics so long-running
            // failures don't accumulate all diagnostics in memory.
            var stderrTask = ReadProcessOutputTailAsync(process.StandardError, 4096);

            // Stream stdout directly to the client as ffmpeg produces it.
            var buf = new byte[65536];
            // Distinguishes a client disconnect, after which the non-zero exit from the kill is
            // not logged, from a genuine ffmpeg failure.
            bool clientGone = false;
            try
            {
                int n;
                // Copies in 64 KB blocks as ffmpeg produces output, until ffmpeg closes stdout.
                while ((n = await process.StandardOutput.BaseStream.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await ctx.Response.OutputStream.WriteAsync(buf, 0, n);
                }
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException or OperationCanceledException)
            {
                // Client disconnected or request cancelled.
                // Kill FFmpeg so the transcode lease is released; otherwise the process keeps running
                // until its writes would block on a dead pipe.
                clientGone = true;
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch { }
            }

            // Waits for both process exit and the stderr drain, so the tail text is complete
            // before the exit code is inspected.
            await Task.WhenAll(process.WaitForExitAsync(), stderrTask);
            if (!clientGone && process.ExitCode != 0)
            {
                // stderrTask has already completed at this point, so Result returns without
                // blocking.
                var stderrText = stderrTask.Result;
                OnLog($"[TRANSCODE] FFmpeg exited with code {process.ExitCode} for asset {id}: {stderrText}");
            }
        }
        finally
        {
            // The temp file is released before the response is closed, on success, failure or
            // disconnect.
            if (!string.IsNullOrEmpty(tempDecryptedPath))
                TempFiles.Release(tempDecryptedPath);

            try { ctx.Response.Close(); } catch { }
        }
    }

    private static async Task<string> ReadProcessOutputTailAsync(StreamReader reader, int maxChars)
    {
        // A non-positive limit still drains the reader to the end, so the writing process is not
        // blocked, and returns an empty string.
        if (maxChars <= 0)
        {
            await reader.ReadToEndAsync();
            return string.Empty;
        }

        // The read buffer never exceeds the limit, so a single read can fill the whole limit only
        // when maxChars is 1024 or less.
        var buffer = new char[Math.Min(maxChars, 1024)];
        var tail = new System.Text.StringBuilder(maxChars);

        while (true)
        {
            var read = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (read <= 0)
                break;

            // A single read at least as large as the limit replaces the tail with the last
            // maxChars characters read. With maxChars 500, a 500-character read simply becomes the
            // new tail.
            if (read >= maxChars)
            {
                tail.Clear();
                tail.Append(buffer, read - maxChars, maxChars);
                continue;
            }

            // Trims the oldest characters so the tail never exceeds the limit. With 4000 kept and
            // 1024 newly read against 4096, 928 are removed from the front and the tail ends at
            // 4096.
            var overflow = tail.Length + read - maxChars;
            if (overflow > 0)
                tail.Remove(0, overflow);

            tail.Append(buffer, 0, read);
        }

        return tail.ToString();
    }

    // --- Asset Update & Search ---
    public async Task HandleUpdateAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // A read failure leaves the body empty. JSON parsing then fails, no ids are collected, and
        // the reply is an empty list.
        string body = "";
        try
        {
            using var r = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
            body = await r.ReadToEndAsync();
        }
        catch { }

        var ids = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ids", out var arr))
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var id = item.GetString();
                    if (id != null) ids.Add(id);
                }
            }
        }
        catch { }

        // Apply updates if isFavorite or isArchived provided
        bool? isFavorite = null;
        // The body is parsed a second time for the flags. A non-boolean value throws inside
        // GetBoolean and is swallowed, and any flag read before it keeps its value.
        bool? isArchived = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("isFavorite", out var favEl))
                isFavorite = favEl.GetBoolean();
            if (doc.RootElement.TryGetProperty("isArchived", out var archEl))
                isArchived = archEl.GetBoolean();
        }
        catch { }

        // Missing or foreign ids are skipped silently. Owned assets are saved even when neither
        // flag was supplied.
        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            if (meta == null || meta.OwnerId != user.Username) continue;

            if (isFavorite.HasValue) meta.IsFavorite = isFavorite.Value;
            if (isArchived.HasValue) meta.IsArchived = isArchived.Value;

            await _assetService.SaveAssetMetaAsync(meta);
        }

        // Return list of updated assets
        var result = new List<object>();
        // Each id is read again so the reply shows stored state, and only assets owned by the
        // caller appear in it.
        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            if (meta != null && meta.OwnerId == user.Username) result.Add(BuildAssetDto(meta));
        }

        await ImmichHandlerBase.SendJson(ctx.Response, result);
    }

    public async Task HandleUpdateSingleAssetAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        var meta = await _assetService.GetAssetMetaAsync(id);
        // Ownership is checked before the body is read, so a foreign or missing id gets 404
        // whatever the payload.
        if (meta == null || meta.OwnerId != user.Username) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Asset not found" }); return; }

        string body = "";
        try
        {
            using var r = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
            body = await r.ReadToEndAsync();
        }
        catch { }

        try
        {
            // An empty body is treated as an empty object, so the asset is saved unchanged and
            // returned.
            using var doc = JsonDocument.Parse(body.Length > 0 ? body : "{}");
            if (doc.RootElement.TryGetProperty("isFavorite", out var favEl))
                meta.IsFavorite = favEl.GetBoolean();
            if (doc.RootElement.TryGetProperty("isArchived", out var archEl))
                meta.IsArchived = archEl.GetBoolean();
            // Processed after isFavorite and isArchived, so visibility overrides an explicit
            // isArchived. Only the value "archive" sets it true, and any other string clears it.
            if (doc.RootElement.TryGetProperty("visibility", out var visEl))
            {
                var visibility = visEl.GetString() ?? "timeline";
                meta.IsArchived = visibility == "archive";
            }
            // The parsed value is stored twice: converted to UTC in FileCreatedAt, and exactly as
            // parsed in LocalDateTime. Unparsable text changes neither.
            if (doc.RootElement.TryGetProperty("dateTimeOriginal", out var dateEl) && dateEl.ValueKind != JsonValueKind.Null)
            {
                if (DateTime.TryParse(dateEl.GetString(), null, DateTimeStyles.RoundtripKind, out var dt))
                {
                    meta.FileCreatedAt = dt.ToUniversalTime();
                    meta.LocalDateTime = dt;
                }
            }
            // A wrong JSON type here throws and is swallowed. Properties handled earlier keep
            // their new values, later ones are skipped, and the save below still runs.
            if (doc.RootElement.TryGetProperty("latitude", out var latEl) && latEl.ValueKind != JsonValueKind.Null)
                meta.Latitude = latEl.GetDouble();
            if (doc.RootElement.TryGetProperty("longitude", out var lonEl) && lonEl.ValueKind != JsonValueKind.Null)
                meta.Longitude = lonEl.GetDouble();
        }
        catch { }

        // Saved whether or not anything changed or parsing failed part-way.
        await _assetService.SaveAssetMetaAsync(meta);
        await ImmichHandlerBase.SendJson(ctx.Response, BuildAssetDto(meta));
    }

    public async Task HandleAssetStatisticsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        var assets = await _assetService.ListAssetsAsync(user.Username);
        var active = assets.Where(a => !a.IsTrashed).ToList();
        // Trashed assets are excluded, and every non-VIDEO type counts as an image, so the two
        // counts always add up to the active total.
        var images = active.Count(a => a.Type != "VIDEO");
        var videos = active.Count(a => a.Type == "VIDEO");
        await ImmichHandlerBase.SendJson(ctx.Response, new { images, videos, total = images + videos });
    }

    public async Task HandleRandomAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        var countStr = ctx.Request.QueryString["count"];
        // Missing or unparsable counts default to 4. Parsed values are clamped, so count=500
        // returns at most 100 and count=0 returns 1.
        var count = int.TryParse(countStr, out var c) ? Math.Clamp(c, 1, 100) : 4;

        var assets = await _assetService.ListAssetsAsync(user.Username);
        var active = assets.Where(a => !a.IsTrashed).ToList();

        var rng = new Random();
        // Shuffles by sorting on a random key per asset, then takes the first count. Fewer active
        // assets than count simply returns them all.
        var random = active.OrderBy(_ => rng.Next()).Take(count).ToList();
        await ImmichHandlerBase.SendJson(ctx.Response, random.Select(a => BuildAssetDto(a)).ToList());
    }

    public async Task HandleDeleteAssetsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        // Malformed JSON or a missing ids array leaves the list empty, and the reply is still 204.
        var ids = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ids", out var idsArr))
            {
                foreach (var item in idsArr.EnumerateArray())
                {
                    var id = item.GetString();
                    if (id != null) ids.Add(id);
                }
            }
        }
        catch { }

        // Ids the caller does not own, or that do not exist, are skipped without error. The reply
        // never says which deletions happened.
        foreach (var id in ids)
        {
            var meta = await _assetService.GetAssetMetaAsync(id);
            if (meta != null && meta.OwnerId == user.Username)
                await _assetService.DeleteAssetAsync(id);
        }

        ctx.Response.StatusCode = 204;
        ctx.Response.Close();
    }
}
