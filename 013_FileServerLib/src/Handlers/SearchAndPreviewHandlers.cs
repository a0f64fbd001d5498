/*
 * Serves three kinds of HTTP requests: a filtered file search, preview metadata and text previews,
 * and thumbnails, each writing JSON or file bytes to the HttpListener response. Each handler first
 * passes the requested path through RequestAccess, and the path it returns is used for all later
 * lookups; search results are also filtered item by item, so denied entries drop out silently. The
 * thumbnail handler picks a branch by preview type and by whether the file lies under an encrypted
 * folder. Encrypted sources are decrypted to temporary files, thumbnailed, cached encrypted in
 * .thumbnails and served as plaintext, while other sources go through the preview service or
 * ffmpeg and are served from disk. Costly generation steps are gated by a memory-budget check that
 * answers 503 when the budget refuses.
 */
using System.Net;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Http;
using static FileServerLib.Http.HttpHelpers;

namespace FileServerLib.Handlers;

/// <summary>
/// Keeps no per-request state in fields; every request's data lives in locals of the handler
/// methods.
/// </summary>
public class SearchAndPreviewHandlers
{
    /// <summary>
    /// Mixed into every name built by BuildThumbCacheName, so changing it gives each video and
    /// encrypted image thumbnail a new file name, and entries written under the old value are no
    /// longer found.
    /// </summary>
    private const string PreviewThumbCacheVersion = "v3";
    private readonly FileSystemService _fileService;
    private readonly SearchService _searchService;
    private readonly PreviewService _previewService;
    private readonly FfmpegService _ffmpegService;
    private readonly EncryptedFolderService _encryptedFolderService;
    private readonly MemoryPressureService _memoryPressureService;

    /// <summary>
    /// The encrypted-folder, ffmpeg and memory-pressure services may be null. The thumbnail handler
    /// then treats no file as encrypted, skips ffmpeg video thumbnails, and lets every heavy
    /// operation proceed.
    /// </summary>
    public SearchAndPreviewHandlers(FileSystemService fileService, SearchService searchService, PreviewService previewService, FfmpegService ffmpegService, EncryptedFolderService encryptedFolderService, MemoryPressureService memoryPressureService)
    {
        _fileService = fileService;
        _searchService = searchService;
        _previewService = previewService;
        _ffmpegService = ffmpegService;
        _encryptedFolderService = encryptedFolderService;
        _memoryPressureService = memoryPressureService;
    }

    /// <summary>
    /// Resolves the search scope and runs the search without paging. It then drops items the caller
    /// may not view and pages the remaining list itself, so TotalCount and TotalPages describe only
    /// visible items.
    /// </summary>
    public async Task HandleAdvancedSearchAsync(HttpListenerContext context)
    {
        try
        {
            var user = RequestAccess.CurrentUser;
            var scope = context.Request.QueryString["path"];
            // The scope falls back from the path query value to the user's RootPath and then to
            // "/". The value returned by Require, not the raw query string, becomes the search
            // base.
            var resolvedPath = RequestAccess.Require(!string.IsNullOrEmpty(scope) ? scope : (string.IsNullOrEmpty(user?.RootPath) ? "/" : user!.RootPath), FilePermission.View);
            // An unparsable page falls back to 1, and pageSize 0 (both the default and the clamp
            // floor) means no paging. The clamps keep the skip count in int range: page 1000000
            // with pageSize 1000 skips 999,999,000 items.
            var requestedPage = int.TryParse(context.Request.QueryString["page"], out var parsedPage) ? Math.Clamp(parsedPage, 1, 1000000) : 1;
            var requestedPageSize = int.TryParse(context.Request.QueryString["pageSize"], out var parsedPageSize) ? Math.Clamp(parsedPageSize, 0, 1000) : 0;

            // The service is asked for page 1 with PageSize 0, and the real page values are copied
            // back only after filtering. Flags match only exact lowercase text: recursive, desc
            // and hidden need "true", while directories stay included unless dirs is exactly
            // "false". Depth defaults to 10 and is clamped to 0..20.
            var query = new SearchQuery
            {
                BasePath = resolvedPath,
                SearchTerm = context.Request.QueryString["q"],
                Recursive = context.Request.QueryString["recursive"] == "true",
                MaxDepth = int.TryParse(context.Request.QueryString["depth"], out var d) ? Math.Clamp(d, 0, 20) : 10,
                SortBy = context.Request.QueryString["sort"] ?? "name",
                SortDescending = context.Request.QueryString["desc"] == "true",
                Page = 1,
                PageSize = 0,
                IncludeHidden = context.Request.QueryString["hidden"] == "true",
                IncludeDirectories = context.Request.QueryString["dirs"] != "false"
            };

            var typesStr = context.Request.QueryString["types"];
            if (!string.IsNullOrEmpty(typesStr))
            {
                // A comma list such as "jpg, png" becomes the set {"jpg","png"}; entries are
                // trimmed but not otherwise normalized.
                query.FileTypes = typesStr.Split(',').Select(x => x.Trim()).ToHashSet();
            }

            // Size and date filters are set only when their values parse; malformed values are
            // dropped silently rather than rejected. Dates parse with DateTime.TryParse under the
            // current culture.
            if (long.TryParse(context.Request.QueryString["minSize"], out var minSize))
                query.MinSize = minSize;
            if (long.TryParse(context.Request.QueryString["maxSize"], out var maxSize))
                query.MaxSize = maxSize;
            if (DateTime.TryParse(context.Request.QueryString["after"], out var after))
                query.ModifiedAfter = after;
            if (DateTime.TryParse(context.Request.QueryString["before"], out var before))
                query.ModifiedBefore = before;

            var result = _searchService.Search(query);
            // The whole result is filtered in memory before paging, so no page has a gap where a
            // hidden item was.
            var filteredItems = result.Items.Where(item => CanView(item.RelativePath)).ToList();
            var totalCount = filteredItems.Count;
            if (requestedPageSize > 0)
            {
                // Example: with 45 visible items, page 3 and pageSize 20, the code skips 40 and
                // takes the last 5, and TotalPages is ceil(45/20) = 3. A page past the end yields
                // an empty list, not an error.
                filteredItems = filteredItems.Skip((requestedPage - 1) * requestedPageSize).Take(requestedPageSize).ToList();
            }
            query.Page = requestedPage;
            query.PageSize = requestedPageSize;
            result.Items = filteredItems;
            result.TotalCount = totalCount;
            result.Page = requestedPage;
            result.PageSize = requestedPageSize;
            // Without paging, everything counts as one page, so TotalPages is 1 even when no items
            // matched.
            result.TotalPages = requestedPageSize > 0 ? (int)Math.Ceiling(totalCount / (double)requestedPageSize) : 1;

            await SendJsonAsync(context.Response, ApiResponse<SearchResult>.Ok(result));
        }
        catch (Exception ex) when (ex is not RequestRejectedException)
        {
            // RequestRejectedException is let through to the caller; any other failure becomes a
            // JSON error carrying the exception message.
            await SendJsonAsync(context.Response, ApiResponse.Error($"Search error: {ex.Message}"));
        }
    }

    private static bool CanView(string path)
    {
        // Items without a relative path are never shown; a denial hides the one item instead of
        // failing the whole search.
        return !string.IsNullOrEmpty(path) && RequestAccess.CanView(path);
    }

    /// <summary>
    /// Reports whether the file can be previewed and its preview type, lowercased from the enum
    /// name (Image becomes "image"), and echoes the path returned by Require. A missing path gets a
    /// JSON error with the default status, and a missing file gets 404.
    /// </summary>
    public async Task HandlePreviewInfoAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        if (string.IsNullOrEmpty(path))
        {
            await SendJsonAsync(context.Response, ApiResponse.Error("Path parameter required"));
            return;
        }
        // Require is called with no permission argument. The path it returns replaces the query
        // value before it is mapped to a disk path.
        path = RequestAccess.Require(path, null);

        var fullPath = _fileService.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await SendJsonAsync(context.Response, ApiResponse.Error("File not found"));
            return;
        }

        var previewType = _previewService.GetPreviewType(fullPath);
        var canPreview = _previewService.CanPreview(fullPath);

        var info = new
        {
            canPreview,
            previewType = previewType.ToString().ToLowerInvariant(),
            path
        };

        await SendJsonAsync(context.Response, ApiResponse<object>.Ok(info));
    }

    /// <summary>
    /// Returns a text preview as JSON. A null result from the preview service yields an error body
    /// with the default status rather than a 4xx code.
    /// </summary>
    public async Task HandleTextPreviewAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        if (string.IsNullOrEmpty(path))
        {
            await SendJsonAsync(context.Response, ApiResponse.Error("Path parameter required"));
            return;
        }
        path = RequestAccess.Require(path, null);

        var fullPath = _fileService.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await SendJsonAsync(context.Response, ApiResponse.Error("File not found"));
            return;
        }

        // maxLines defaults to 100 when absent or unparsable and is clamped to 1..5000.
        var maxLines = int.TryParse(context.Request.QueryString["maxLines"], out var ml) ? Math.Clamp(ml, 1, 5000) : 100;

        // The conditional-request check runs before the file is read and is keyed with the line
        // limit (maxLines 50 gives "ml50"), so previews of one file at different limits do not
        // share a validator. When it returns true, the response is already handled.
        if (RangeResponder.TryRespondNotModified(context, fullPath, "ml" + maxLines))
            return;

        var preview = await _previewService.GetTextPreviewAsync(fullPath, maxLines);
        if (preview == null)
        {
            await SendJsonAsync(context.Response, ApiResponse.Error("Cannot preview this file type"));
            return;
        }

        await SendJsonAsync(context.Response, ApiResponse<TextPreview>.Ok(preview));
    }

    /// <summary>
    /// Takes one of four paths: video through ffmpeg (encrypted or plain), encrypted image, plain
    /// image, or everything else through the preview service. Validation failures answer in plain
    /// text: 400 for no path, 404 for a missing file and 401 for a locked encrypted folder.
    /// </summary>
    public async Task HandleThumbnailAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        if (string.IsNullOrEmpty(path))
        {
            context.Response.StatusCode = 400;
            await SendTextAsync(context.Response, "Path parameter required");
            return;
        }
        path = RequestAccess.Require(path, null);

        var fullPath = _fileService.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await SendTextAsync(context.Response, "File not found");
            return;
        }

        var previewType = _previewService.GetPreviewType(fullPath); // determined early for encrypted path too (non-I/O)

        // Encrypted folder detection — compute once, used by all branches below
        var encRoot = _encryptedFolderService?.FindEncryptedAncestor(path);
        // Stays null unless the path lies under an encrypted folder root. In that case a key must
        // come from the unlockToken query value, or from the X-Unlock-Token header when the query
        // value is absent, and a failed lookup or null key ends the request with 401.
        byte[]? thumbnailEncKey = null;
        if (!string.IsNullOrEmpty(encRoot) && _encryptedFolderService != null)
        {
            var tok = context.Request.QueryString["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];
            if (!_encryptedFolderService.TryGetKeyFromToken(tok ?? string.Empty, encRoot, out var key) || key is null)
            {
                context.Response.StatusCode = 401;
                await SendTextAsync(context.Response, "Encrypted folder is locked. Provide unlockToken first.");
                return;
            }
            thumbnailEncKey = key;
        }

        // Use the thumbnail cache directory for generated images/video thumbnails.
        var thumbDir = Path.Combine(_fileService.GetRootDirectory(), ".thumbnails");
        // Created before any branch writes a cache file; the encrypted image branch builds the
        // same .thumbnails path again and relies on this call.
        Directory.CreateDirectory(thumbDir);
        _previewService.TrimCacheIfNeeded(); // once per request (not per branch)

        // For videos, prefer generated video thumbnails over static SVG
        if (previewType == PreviewType.Video && _ffmpegService != null && _ffmpegService.IsInstalled)
        {
            // Reached only when ffmpeg is available; otherwise videos fall through to the final
            // branch. An optional time value is clamped to 0..43200 and becomes part of the cache
            // name, so each requested time has its own cached file.
            var time = (int?)null;
            if (int.TryParse(context.Request.QueryString["time"], out var parsed))
                time = Math.Clamp(parsed, 0, 43200);

            var thumbPath = Path.Combine(thumbDir, BuildThumbCacheName(fullPath, "_vthumb", time));
            // A cached file counts as fresh only if it was written no earlier than the source's
            // last write, so editing the source invalidates it. For encrypted folders the cached
            // JPEG is itself encrypted, so it is decrypted straight into the response instead of
            // being served by RangeResponder.
            if (File.Exists(thumbPath) && File.GetLastWriteTimeUtc(thumbPath) >= File.GetLastWriteTimeUtc(fullPath))
            {
                if (thumbnailEncKey == null)
                {
                    await RangeResponder.ServeFileAsync(context, thumbPath, null, "image/jpeg",
                        cacheControl: "private, max-age=0, must-revalidate");
                    return;
                }

                await using (var encThumbRead = File.OpenRead(thumbPath))
                {
                    context.Response.ContentType = "image/jpeg";
                    var encThumbOk = await EncryptedFolderService.DecryptToStreamAsync(encThumbRead, thumbnailEncKey, context.Response.OutputStream);
                    if (encThumbOk)
                    {
                        context.Response.Close();
                        return;
                    }
                    context.Response.Abort();
                }
            }

            if (thumbnailEncKey != null)
            {
                // For encrypted video, the budget is checked with a fixed 96 MiB estimate before
                // the whole video is decrypted to a temporary file, which the generator then reads
                // by path.
                if (!await EnsureMemoryBudgetAsync(context, fullPath, estimatedBytes: 96L * 1024 * 1024, operationName: "video thumbnail generation"))
                    return;

                // Both temporary names use fresh GUIDs, and the video copy keeps its extension.
                // Each is registered with TempFiles and released in the finally block, including
                // after the early returns inside the try.
                var tempVidPath = Path.Combine(Path.GetTempPath(), $"thumbdec_ef_{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
                TempFiles.Register(tempVidPath);
                var tempThumbPath = Path.Combine(Path.GetTempPath(), $"thumbjpeg_ef_{Guid.NewGuid():N}.jpg");
                TempFiles.Register(tempThumbPath);
                try
                {
                    await using (var encVidIn = File.OpenRead(fullPath))
                    await using (var vidDecOut = File.Create(tempVidPath))
                    {
                        var vidDecOk = await EncryptedFolderService.DecryptToStreamAsync(encVidIn, thumbnailEncKey, vidDecOut);
                        if (!vidDecOk)
                        {
                            context.Response.StatusCode = 500;
                            await SendTextAsync(context.Response, "Failed to decrypt video for thumbnail generation.");
                            return;
                        }
                    }
                    var tmpThumb = await _ffmpegService.GenerateThumbnailFileAsync(tempVidPath, tempThumbPath, time);
                    // A null result means no frame was produced, and the reply is an empty 404.
                    if (tmpThumb == null) { context.Response.StatusCode = 404; context.Response.ContentLength64 = 0; context.Response.Close(); return; }
                    // The plaintext JPEG is encrypted into the cache under the same name a plain
                    // video would use. If encryption reports failure, the partial cache file is
                    // deleted with delete errors ignored, and the request still gets its
                    // thumbnail.
                    await using (var encThumbOut = File.OpenRead(tmpThumb))
                    await using (var encThumbCacheOut = new FileStream(
                        thumbPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        useAsync: true))
                    {
                        var encThumbCached = await EncryptedFolderService.EncryptToStreamAsync(encThumbOut, thumbnailEncKey, encThumbCacheOut);
                        if (!encThumbCached)
                        {
                            try
                            {
                                File.Delete(thumbPath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The response is sent from the plaintext temporary JPEG, with Content-Length
                    // taken from its size.
                    context.Response.ContentType = "image/jpeg";
                    await using var encThumbRead = File.OpenRead(tmpThumb);
                    context.Response.ContentLength64 = encThumbRead.Length;
                    await encThumbRead.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                }
                finally
                {
                    TempFiles.Release(tempThumbPath);
                    TempFiles.Release(tempVidPath);
                }
                return;
            }

            // For plain video, ffmpeg writes directly to the cache path, so the generated file
            // serves this request and later ones until the source changes.
            if (!await EnsureMemoryBudgetAsync(context, fullPath, estimatedBytes: 96L * 1024 * 1024, operationName: "video thumbnail generation"))
                return;

            var generatedThumb = await _ffmpegService.GenerateThumbnailFileAsync(fullPath, thumbPath, time);
            if (generatedThumb != null)
            {
                await RangeResponder.ServeFileAsync(context, generatedThumb, null, "image/jpeg",
                    cacheControl: "private, max-age=0, must-revalidate");
                return;
            }

            // When ffmpeg produced nothing, the reply is an empty 404 rather than a fallback to
            // the video itself.
            context.Response.StatusCode = 404;
            context.Response.ContentLength64 = 0;
            context.Response.Close();
            return;
        }

        // Encrypted path: image thumbnail
        if (previewType == PreviewType.Image && thumbnailEncKey is not null)
        {
            // For encrypted images, cached thumbnails are stored encrypted under an "_ithumb" name
            // with no time component.
            var encImgThumbDir = Path.Combine(_fileService.GetRootDirectory(), ".thumbnails");
            var encImgThumbPath = Path.Combine(encImgThumbDir, BuildThumbCacheName(fullPath, "_ithumb", null));
            if (File.Exists(encImgThumbPath) && File.GetLastWriteTimeUtc(encImgThumbPath) >= File.GetLastWriteTimeUtc(fullPath))
            {
                await using (var encImgThumbFs = File.OpenRead(encImgThumbPath))
                {
                    context.Response.ContentType = "image/jpeg";
                    var encImgThumbOk = await EncryptedFolderService.DecryptToStreamAsync(encImgThumbFs, thumbnailEncKey, context.Response.OutputStream);
                    if (encImgThumbOk)
                    {
                        context.Response.Close();
                        return;
                    }
                    context.Response.Abort();
                }
            }
            if (!await EnsureMemoryBudgetAsync(
                    context,
                    fullPath,
                    EstimateImageThumbnailBytes(fullPath),
                    "encrypted image thumbnail generation"))
            {
                return;
            }

            // The image is decrypted into a GUID-named temporary file that keeps the source
            // extension. The decode limit is then checked on that plaintext copy, and a 413 is
            // returned when it is exceeded.
            var tempImgPath = Path.Combine(Path.GetTempPath(), $"thumbdec_ef_{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
            TempFiles.Register(tempImgPath);
            try
            {
                await using (var encImgIn = File.OpenRead(fullPath))
                await using (var imgDecOut = new FileStream(
                    tempImgPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true))
                {
                    var imgDecOk = await EncryptedFolderService.DecryptToStreamAsync(encImgIn, thumbnailEncKey, imgDecOut);
                    if (!imgDecOk)
                    {
                        context.Response.StatusCode = 500;
                        await SendTextAsync(context.Response, "Failed to decrypt image for thumbnail generation.");
                        return;
                    }
                }
                if (!PreviewService.IsWithinDecodeLimit(tempImgPath))
                {
                    context.Response.StatusCode = 413;
                    await SendTextAsync(context.Response, "Image is too large to generate a thumbnail.");
                    return;
                }
                // The thumbnail is built in memory at up to 320x320 and kept as a byte array, so
                // the same bytes are both encrypted into the cache and written to the response.
                byte[]? encThumbData;
                await using (var tempImgRead = File.OpenRead(tempImgPath))
                {
                    encThumbData = GenerateImageThumbnailJpeg(tempImgRead);
                }
                if (encThumbData is not null)
                {
                    await using (var encThumbSource = new MemoryStream(encThumbData, writable: false))
                    await using (var encImgCacheOut = new FileStream(
                        encImgThumbPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        useAsync: true))
                    {
                        var encImgCached = await EncryptedFolderService.EncryptToStreamAsync(encThumbSource, thumbnailEncKey, encImgCacheOut);
                        if (!encImgCached)
                        {
                            try
                            {
                                File.Delete(encImgThumbPath);
                            }
                            catch
                            {
                            }
                        }
                    }

                    context.Response.ContentType = "image/jpeg";
                    context.Response.ContentLength64 = encThumbData.Length;
                    await context.Response.OutputStream.WriteAsync(encThumbData, 0, encThumbData.Length);
                    context.Response.Close();
                }
                else
                {
                    // When no thumbnail could be made, the decrypted original is sent instead,
                    // with the MIME type for its extension and the headers that
                    // ApplyUserContentSafety sets.
                    context.Response.ContentType = MimeTypeService.GetMimeType(fullPath);
                    HttpHelpers.ApplyUserContentSafety(context.Response, fullPath);
                    await using var encImgOriginal = File.OpenRead(tempImgPath);
                    context.Response.ContentLength64 = encImgOriginal.Length;
                    await encImgOriginal.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                }
            }
            finally
            {
                TempFiles.Release(tempImgPath);
            }
            return;
        }

        // For plain images the order matters: the cache lookup and the SVG passthrough come before
        // the decode-limit and memory checks, so a cached thumbnail or an SVG is never refused
        // with 413 or 503.
        if (previewType == PreviewType.Image)
        {
            // Reuse disk-cached thumbnail
            var cachedThumbPath = _previewService.GetCachedThumbnailPath(fullPath);
            if (cachedThumbPath != null && File.Exists(cachedThumbPath))
            {
                await RangeResponder.ServeFileAsync(context, cachedThumbPath, null, "image/jpeg",
                    cacheControl: "private, max-age=0, must-revalidate");
                return;
            }

            // SVG thumbnail = original file (vector scales perfectly at any size)
            if (Path.GetExtension(fullPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                await RangeResponder.ServeFileAsync(context, fullPath, null, MimeTypeService.GetMimeType(fullPath),
                    cacheControl: "private, max-age=0, must-revalidate");
                return;
            }

            if (!PreviewService.IsWithinDecodeLimit(fullPath))
            {
                context.Response.StatusCode = 413;
                await SendTextAsync(context.Response, "Image is too large to generate a thumbnail.");
                return;
            }

            if (!await EnsureMemoryBudgetAsync(
                    context,
                    fullPath,
                    EstimateImageThumbnailBytes(fullPath),
                    "thumbnail generation"))
            {
                return;
            }

            // Generation is requested at 300x300; a null or missing result falls back to serving
            // the original image.
            var thumbPath = await _previewService.GenerateThumbnailAsync(fullPath, 300, 300);
            if (thumbPath != null && File.Exists(thumbPath))
            {
                await RangeResponder.ServeFileAsync(context, thumbPath, null, "image/jpeg",
                    cacheControl: "private, max-age=0, must-revalidate");
            }
            else
            {
                await RangeResponder.ServeFileAsync(context, fullPath, null, MimeTypeService.GetMimeType(fullPath),
                    cacheControl: "private, max-age=0, must-revalidate"); // fallback to original
            }
        }
        else
        {
            // Every other type, including videos when ffmpeg is unavailable, uses an estimate
            // chosen by preview type and the preview service's generator, and falls back to the
            // original file when no thumbnail results.
            if (!await EnsureMemoryBudgetAsync(
                    context,
                    fullPath,
                    EstimateDefaultThumbnailBytes(fullPath, previewType),
                    "thumbnail generation"))
            {
                return;
            }

            var thumbPath = await _previewService.GenerateThumbnailAsync(fullPath, 300, 300);
            if (thumbPath != null && File.Exists(thumbPath))
            {
                await RangeResponder.ServeFileAsync(context, thumbPath, null, "image/jpeg",
                    cacheControl: "private, max-age=0, must-revalidate");
            }
            else
            {
                await RangeResponder.ServeFileAsync(context, fullPath, null, MimeTypeService.GetMimeType(fullPath),
                    cacheControl: "private, max-age=0, must-revalidate");
            }
        }
    }

    /// <summary>
    /// The UTF-8 text is hashed with SHA-256 and turned into uppercase hex, and its first 24
    /// characters (96 bits) are joined with the suffix. Example: time 5 hashes
    /// "&lt;fullPath&gt;|5|_vthumb|v3", while no time puts -1 in that slot. Because fullPath is in
    /// the hash, the same file reached by a different path string gets a different name.
    /// </summary>
    private static string BuildThumbCacheName(string fullPath, string suffix, int? time)
    {
        var raw = $"{fullPath}|{time ?? -1}|{suffix}|{PreviewThumbCacheVersion}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
        return hash[..24] + suffix + ".jpg";
    }

    /// <summary>
    /// Generates a small JPEG thumbnail from a decrypted image stream.
    /// </summary>
    private static byte[]? GenerateImageThumbnailJpeg(Stream imageStream, int maxW = 320, int maxH = 320)
        => VideoThumbnailService.GenerateImageThumbnail(imageStream, maxW, maxH, 85);

    /// <summary>
    /// Returns true when work may proceed: always when no memory-pressure service is configured,
    /// otherwise when TryPrepareForHeavyOperation accepts the estimate. On refusal it has already
    /// written a 503 text reply that names only the file name, so callers must just return.
    /// </summary>
    private async Task<bool> EnsureMemoryBudgetAsync(
        HttpListenerContext context,
        string fullPath,
        long estimatedBytes,
        string operationName)
    {
        if (_memoryPressureService == null)
        {
            return true;
        }

        if (_memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, operationName))
        {
            return true;
        }

        context.Response.StatusCode = 503;
        await SendTextAsync(
            context.Response,
            $"Skipped {operationName} for '{Path.GetFileName(fullPath)}' because the configured memory budget is active.");
        return false;
    }

    /// <summary>
    /// Takes the larger of a 16 MiB floor and four times the file size. If the pixel count is
    /// known, it then takes the larger of that and four bytes per pixel plus the file size, and
    /// caps the result at 640 MiB. Example: a 2 MiB file with 12,000,000 pixels gives max(16 MiB, 8
    /// MiB) = 16 MiB, then 48,000,000 + 2,097,152 = 50,097,152 bytes.
    /// </summary>
    private static long EstimateImageThumbnailBytes(string fullPath)
    {
        var fileLength = SafeGetFileLength(fullPath);
        var estimatedBytes = Math.Max(16L * 1024 * 1024, fileLength * 4L);
        if (PreviewService.TryGetImagePixelCount(fullPath, out var pixelCount))
        {
            estimatedBytes = Math.Max(estimatedBytes, pixelCount * 4L + fileLength);
        }

        const long maxReasonableBytes = 640L * 1024 * 1024;
        return Math.Min(estimatedBytes, maxReasonableBytes);
    }

    /// <summary>
    /// Videos get the same fixed 96 MiB as the ffmpeg branch. Other non-image types use the file
    /// size with an 8 MiB floor, so a 3 MiB document is estimated at 8 MiB.
    /// </summary>
    private static long EstimateDefaultThumbnailBytes(string fullPath, PreviewType previewType)
    {
        return previewType switch
        {
            PreviewType.Image => EstimateImageThumbnailBytes(fullPath),
            PreviewType.Video => 96L * 1024 * 1024,
            _ => Math.Max(8L * 1024 * 1024, SafeGetFileLength(fullPath))
        };
    }

    /// <summary>
    /// Any failure reading the length, such as a file deleted mid-request, yields 0, so callers
    /// fall back to their floor estimates instead of throwing.
    /// </summary>
    private static long SafeGetFileLength(string fullPath)
    {
        try
        {
            return new FileInfo(fullPath).Length;
        }
        catch
        {
            return 0;
        }
    }
}
