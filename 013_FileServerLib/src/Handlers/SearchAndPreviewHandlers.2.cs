/*
 * Serves the search, preview-info, text-preview and thumbnail endpoints. Each handler reads the
 * query string, resolves paths through FileSystemService, and answers with JSON or, for
 * thumbnails, raw image bytes. The thumbnail handler takes one of four routes. Videos go through
 * ffmpeg when it is installed. Images inside an encrypted folder are rendered here. Other images,
 * and all remaining types, are handed to PreviewService. Hashed cache files live in a
 * ".thumbnails" folder under the root directory; when the file sits in an encrypted folder they
 * are stored encrypted with the folder key, which comes from an unlock token. Every costly
 * generation step is first cleared with EnsureMemoryBudgetAsync, which answers 503 itself when it
 * refuses.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Validation;

namespace FileServerLib.Handlers;

/// <summary>
/// Handlers for search and preview API endpoints
/// </summary>
public class SearchAndPreviewHandlers
{
    /// <summary>
    /// Part of every hashed cache key, so changing it gives every file a new cache name and earlier
    /// entries stop being looked up.
    /// </summary>
    private const string PreviewThumbCacheVersion = "v3";

    private readonly FileSystemService _fileService;
    private readonly SearchService _searchService;
    private readonly PreviewService _previewService;
    /// <summary>
    /// _ffmpegService, _encryptedFolderService and _memoryPressureService are null-checked where
    /// they are used, so the video, encrypted-folder and memory-budget steps are skipped when the
    /// matching service is null.
    /// </summary>
    private readonly FfmpegService _ffmpegService;
    private readonly EncryptedFolderService _encryptedFolderService;
    private readonly MemoryPressureService _memoryPressureService;

    public SearchAndPreviewHandlers(
        FileSystemService fileService,
        SearchService searchService,
        PreviewService previewService,
        FfmpegService ffmpegService,
        EncryptedFolderService encryptedFolderService,
        MemoryPressureService memoryPressureService)
    {
        _fileService = fileService;
        _searchService = searchService;
        _previewService = previewService;
        _ffmpegService = ffmpegService;
        _encryptedFolderService = encryptedFolderService;
        _memoryPressureService = memoryPressureService;
    }

    /// <summary>
    /// Handle GET /api/search - Advanced file search
    /// </summary>
    public async Task HandleAdvancedSearchAsync(HttpListenerContext context)
    {
        try
        {
            // Flags count as set only for the exact lower-case "true"; "dirs" is the reverse and
            // stays on unless it is exactly "false". Numbers that are missing or do not parse fall
            // back quietly to depth 10, page 1 and pageSize 0; what pageSize 0 means is up to
            // SearchService.
            var query = new SearchQuery
            {
                BasePath = context.Request.QueryString["path"] ?? "/",
                SearchTerm = context.Request.QueryString["q"],
                Recursive = context.Request.QueryString["recursive"] == "true",
                MaxDepth = int.TryParse(context.Request.QueryString["depth"], out var depth) ? depth : 10,
                SortBy = context.Request.QueryString["sort"] ?? "name",
                SortDescending = context.Request.QueryString["desc"] == "true",
                Page = int.TryParse(context.Request.QueryString["page"], out var page) ? page : 1,
                PageSize = int.TryParse(context.Request.QueryString["pageSize"], out var pageSize) ? pageSize : 0,
                IncludeHidden = context.Request.QueryString["hidden"] == "true",
                IncludeDirectories = context.Request.QueryString["dirs"] != "false"
            };

            // Parse file types
            var types = context.Request.QueryString["types"];
            if (!string.IsNullOrEmpty(types))
            {
                // For example, "jpg, png,jpg" becomes {"jpg","png"}. Duplicates collapse, the set
                // compares case-sensitively, and "a,,b" keeps an empty-string entry.
                query.FileTypes = types.Split(',').Select(x => x.Trim()).ToHashSet();
            }

            // Parse size filters
            if (long.TryParse(context.Request.QueryString["minSize"], out var minSize))
                query.MinSize = minSize;
            // A size or date that does not parse leaves that bound unset instead of failing the
            // request.
            if (long.TryParse(context.Request.QueryString["maxSize"], out var maxSize))
                query.MaxSize = maxSize;

            // Parse date filters
            if (DateTime.TryParse(context.Request.QueryString["after"], out var after))
                query.ModifiedAfter = after;
            // DateTime.TryParse uses the current culture, so which date formats are accepted
            // depends on the server's locale.
            if (DateTime.TryParse(context.Request.QueryString["before"], out var before))
                query.ModifiedBefore = before;

            var result = _searchService.Search(query);

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<SearchResult>.Ok(result));
        }
        catch (Exception ex)
        {
            // Any exception from parsing or from SearchService becomes a JSON error carrying its
            // message. The status code is not changed here.
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error($"Search error: {ex.Message}"));
        }
    }

    /// <summary>
    /// Handle GET /api/preview - Get file preview info
    /// </summary>
    public async Task HandlePreviewInfoAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        // A missing path gets a JSON error without a status code being set, whereas a missing file
        // gets 404.
        if (string.IsNullOrEmpty(path))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Path parameter required"));
            return;
        }

        var fullPath = _fileService.GetFullPath(path);
        // File.Exists is false for directories, so a folder path is answered as "File not found".
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("File not found"));
            return;
        }

        var previewType = _previewService.GetPreviewType(fullPath);
        var canPreview = _previewService.CanPreview(fullPath);

        // Anonymous object serialized as-is; the enum name is lower-cased, so PreviewType.Video is
        // sent as "video".
        var info = new
        {
            canPreview,
            type = previewType.ToString().ToLowerInvariant(),
            path
        };

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(info));
    }

    /// <summary>
    /// Handle GET /api/preview/text - Get text file preview
    /// </summary>
    public async Task HandleTextPreviewAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        if (string.IsNullOrEmpty(path))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Path parameter required"));
            return;
        }

        var fullPath = _fileService.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("File not found"));
            return;
        }

        // When maxLines is absent or not an integer it defaults to 100. A null preview from the
        // service means the type cannot be shown as text.
        var maxLines = int.TryParse(context.Request.QueryString["maxLines"], out var lines) ? lines : 100;
        var preview = await _previewService.GetTextPreviewAsync(fullPath, maxLines, 500000);

        if (preview == null)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Cannot preview this file type"));
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<TextPreview>.Ok(preview));
    }

    /// <summary>
    /// Handle GET /api/preview/thumbnail - Get image thumbnail
    /// </summary>
    public async Task HandleThumbnailAsync(HttpListenerContext context)
    {
        var path = context.Request.QueryString["path"];
        if (string.IsNullOrEmpty(path))
        {
            // Errors here are plain text rather than JSON, because a successful response from this
            // endpoint is image bytes.
            await HttpHelpers.SendTextAsync(context.Response, "Path parameter required");
            return;
        }

        var fullPath = _fileService.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendTextAsync(context.Response, "File not found");
            return;
        }

        var previewType = _previewService.GetPreviewType(fullPath);

        // The lookup uses the request-relative path, not fullPath. The token comes from the query
        // string first, then the X-Unlock-Token header. A missing token is passed as an empty
        // string, so it fails the key lookup and gets 401 instead of throwing.
        var encryptedAncestor = _encryptedFolderService?.FindEncryptedAncestor(path);
        byte[]? encryptedKey = null;
        if (!string.IsNullOrEmpty(encryptedAncestor) && _encryptedFolderService != null)
        {
            var unlockToken = context.Request.QueryString["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];
            if (!_encryptedFolderService.TryGetKeyFromToken(unlockToken ?? string.Empty, encryptedAncestor, out var key) || key == null)
            {
                context.Response.StatusCode = 401;
                await HttpHelpers.SendTextAsync(context.Response, "Encrypted folder is locked. Provide unlockToken first.");
                return;
            }

            encryptedKey = key;
        }

        // CreateDirectory does nothing when the folder already exists, so it is safe to call on
        // every request before any cache read or write.
        var thumbDir = Path.Combine(_fileService.GetRootDirectory(), ".thumbnails");
        Directory.CreateDirectory(thumbDir);

        // Videos reach this branch only when ffmpeg is installed. Otherwise they fall through to
        // the generic PreviewService path at the end.
        if (previewType == PreviewType.Video && _ffmpegService != null && _ffmpegService.IsInstalled)
        {
            // Video thumbnail via ffmpeg — cache key includes timestamp
            int? seekTime = null;
            // A non-integer "time" leaves seekTime null, which the cache key records as -1. Each
            // distinct time therefore gets its own cache file.
            if (int.TryParse(context.Request.QueryString["time"], out var t))
                seekTime = t;

            var vCacheName = BuildThumbCacheName(fullPath, "_vthumb", seekTime);
            var vCachePath = Path.Combine(thumbDir, vCacheName);

            // A cache file counts as fresh only when it was written no earlier than the source, so
            // editing the video forces a new thumbnail.
            if (File.Exists(vCachePath) && File.GetLastWriteTimeUtc(vCachePath) >= File.GetLastWriteTimeUtc(fullPath))
            {
                // Plain cache files are streamed with a known length. Encrypted ones are decrypted
                // straight into the response without ContentLength64. If decryption fails the
                // response is aborted rather than closed, because part of the body may already
                // have been sent.
                if (encryptedKey == null)
                {
                    context.Response.ContentType = "image/jpeg";
                    await using var cachedFileStream = File.OpenRead(vCachePath);
                    context.Response.ContentLength64 = cachedFileStream.Length;
                    await cachedFileStream.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                }
                else
                {
                    context.Response.ContentType = "image/jpeg";
                    await using var encryptedInput = File.OpenRead(vCachePath);
                    var decrypted = await EncryptedFolderService.DecryptToStreamAsync(encryptedInput, encryptedKey, context.Response.OutputStream);
                    if (decrypted)
                        context.Response.Close();
                    else
                    {
                        context.Response.Abort();
                    }
                }
                return;
            }

            if (encryptedKey != null)
            {
                // The estimate is a fixed 100 MiB, regardless of file size.
                if (!await EnsureMemoryBudgetAsync(context, fullPath, 100 * 1024 * 1024L, "video thumbnail generation"))
                    return;

                // Decrypt encrypted file to a temp file, then generate thumbnail
                var decryptedTempInput = Path.Combine(Path.GetTempPath(), $"thumbdec_ef_{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
                TempFiles.Register(decryptedTempInput);
                var tempJpgPath = Path.Combine(Path.GetTempPath(), $"thumbjpeg_ef_{Guid.NewGuid():N}.jpg");
                TempFiles.Register(tempJpgPath);

                try
                {
                    await using (var encryptedIn = File.OpenRead(fullPath))
                    await using (var decryptedOut = File.Create(decryptedTempInput))
                    {
                        var decrypted = await EncryptedFolderService.DecryptToStreamAsync(encryptedIn, encryptedKey, decryptedOut);
                        // The 500 is sent while the partial plaintext temp still exists; the
                        // finally block then releases it.
                        if (!decrypted)
                        {
                            context.Response.StatusCode = 500;
                            await HttpHelpers.SendTextAsync(context.Response, "Failed to decrypt video for thumbnail generation.");
                            return;
                        }
                    }

                    // ffmpeg writes to a temp file rather than the cache, so the cache only ever
                    // receives the encrypted copy below.
                    var generatedTemp = await _ffmpegService.GenerateThumbnailFileAsync(decryptedTempInput, tempJpgPath, seekTime);

                    if (generatedTemp != null)
                    {
                        // Cache the generated JPEG, encrypted for storage
                        await using (var plainOut = File.OpenRead(generatedTemp))
                        await using (var cacheOut = new FileStream(vCachePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                        {
                            var encrypted = await EncryptedFolderService.EncryptToStreamAsync(plainOut, encryptedKey, cacheOut);
                            // On a failed encryption the partial cache file is deleted, so a
                            // truncated file that looks fresh is not served later. Delete errors
                            // are ignored.
                            if (!encrypted)
                            {
                                try { File.Delete(vCachePath); } catch { }
                            }
                        }

                        // The client is served from the plaintext temp JPEG, even if caching it
                        // failed.
                        context.Response.ContentType = "image/jpeg";
                        await using var outputFile = File.OpenRead(generatedTemp);
                        context.Response.ContentLength64 = outputFile.Length;
                        await outputFile.CopyToAsync(context.Response.OutputStream);
                        context.Response.Close();
                        return;
                    }
                }
                finally
                {
                    TempFiles.Release(tempJpgPath);
                    TempFiles.Release(decryptedTempInput);
                }
            }
            else
            {
                if (!await EnsureMemoryBudgetAsync(context, fullPath, 100 * 1024 * 1024L, "video thumbnail generation"))
                    return;

                // Without encryption ffmpeg writes straight to the cache path, so the next request
                // for the same time hits the freshness check above.
                var generatedPath = await _ffmpegService.GenerateThumbnailFileAsync(fullPath, vCachePath, seekTime);

                if (generatedPath != null)
                {
                    context.Response.ContentType = "image/jpeg";
                    await using var outputFile = File.OpenRead(generatedPath);
                    context.Response.ContentLength64 = outputFile.Length;
                    await outputFile.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                    return;
                }
            }

            // ffmpeg produced no thumbnail — return 404
            context.Response.StatusCode = 404;
            // Reached when ffmpeg returned null in either the encrypted or the plain route.
            context.Response.ContentLength64 = 0;
            context.Response.Close();
            return;
        }

        if (previewType == PreviewType.Image && encryptedKey != null)
        {
            // The "_ithumb" suffix goes into both the hash and the file name, so image entries
            // never share a name with "_vthumb" entries for the same path.
            var cacheName = BuildThumbCacheName(fullPath, "_ithumb", null);
            var cachePath = Path.Combine(thumbDir, cacheName);

            // Same freshness rule as for video. The cached bytes are decrypted straight to the
            // output, with abort on failure for the same reason.
            if (File.Exists(cachePath) && File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(fullPath))
            {
                await using var cached = File.OpenRead(cachePath);
                context.Response.ContentType = "image/jpeg";
                var wroteCached = await EncryptedFolderService.DecryptToStreamAsync(cached, encryptedKey, context.Response.OutputStream);
                if (wroteCached)
                    context.Response.Close();
                else
                    context.Response.Abort();
                return;
            }

            if (!await EnsureMemoryBudgetAsync(context, fullPath, EstimateImageThumbnailBytes(fullPath), "encrypted image thumbnail generation"))
                return;

            // The plaintext temp copy is needed because the image decoder reads an unencrypted
            // stream; it is released in finally on every exit.
            var decIn = Path.Combine(Path.GetTempPath(), $"thumbdec_ef_{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
            TempFiles.Register(decIn);

            try
            {
                await using (var encryptedIn = File.OpenRead(fullPath))
                await using (var decryptedOut = File.Create(decIn))
                {
                    var decrypted = await EncryptedFolderService.DecryptToStreamAsync(encryptedIn, encryptedKey, decryptedOut);
                    if (!decrypted)
                    {
                        context.Response.StatusCode = 500;
                        await HttpHelpers.SendTextAsync(context.Response, "Failed to decrypt image for thumbnail generation.");
                        return;
                    }
                }

                byte[]? jpeg;
                await using (var inStream = File.OpenRead(decIn))
                {
                    // Bounded to 320×320 here, while PreviewService is asked for 300×300 on the
                    // unencrypted routes.
                    jpeg = GenerateImageThumbnailJpeg(inStream, 320, 320);
                }

                if (jpeg != null)
                {
                    // The JPEG is already in memory, so it is encrypted into the cache from a
                    // read-only MemoryStream and then written to the client from the same array.
                    await using (var encStream = new MemoryStream(jpeg, false))
                    await using (var cacheFs = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    {
                        var encrypted = await EncryptedFolderService.EncryptToStreamAsync(encStream, encryptedKey, cacheFs);
                        if (!encrypted)
                        {
                            try { File.Delete(cachePath); } catch { }
                        }
                    }

                    context.Response.ContentType = "image/jpeg";
                    context.Response.ContentLength64 = jpeg.Length;
                    await context.Response.OutputStream.WriteAsync(jpeg);
                    context.Response.Close();
                    return;
                }
                else
                {
                    // When no thumbnail could be made, the whole decrypted original is sent with
                    // its own MIME type.
                    context.Response.ContentType = MimeTypeService.GetMimeType(fullPath);
                    await using var noThumbOut = File.OpenRead(decIn);
                    context.Response.ContentLength64 = noThumbOut.Length;
                    await noThumbOut.CopyToAsync(context.Response.OutputStream);
                    context.Response.Close();
                    return;
                }
            }
            finally
            {
                TempFiles.Release(decIn);
            }
        }

        // Check for cached thumbnail first
        if (previewType == PreviewType.Image)
        {
            // Unencrypted images use PreviewService's own cache lookup, not the hashed .thumbnails
            // names built in this class.
            var cachedThumb = _previewService.GetCachedThumbnailPath(fullPath);
            if (cachedThumb != null && File.Exists(cachedThumb))
            {
                await using var fileStream = File.OpenRead(cachedThumb);
                context.Response.ContentType = "image/jpeg";
                context.Response.ContentLength64 = fileStream.Length;
                await fileStream.CopyToAsync(context.Response.OutputStream);
                context.Response.Close();
                return;
            }

            // SVGs are sent unchanged, before any memory check, and are never rasterized here.
            if (Path.GetExtension(fullPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                await using var svgStream = File.OpenRead(fullPath);
                context.Response.ContentType = MimeTypeService.GetMimeType(fullPath);
                context.Response.ContentLength64 = svgStream.Length;
                await svgStream.CopyToAsync(context.Response.OutputStream);
                context.Response.Close();
                return;
            }

            if (!await EnsureMemoryBudgetAsync(context, fullPath, EstimateImageThumbnailBytes(fullPath), "thumbnail generation"))
                return;

            // If generation fails or the returned file is missing, the original image is sent
            // instead.
            var generatedThumb = await _previewService.GenerateThumbnailAsync(fullPath, 300, 300);

            if (generatedThumb != null && File.Exists(generatedThumb))
            {
                await using var fileStream = File.OpenRead(generatedThumb);
                context.Response.ContentType = "image/jpeg";
                context.Response.ContentLength64 = fileStream.Length;
                await fileStream.CopyToAsync(context.Response.OutputStream);
            }
            else
            {
                await using var originalStream = File.OpenRead(fullPath);
                context.Response.ContentType = MimeTypeService.GetMimeType(fullPath);
                context.Response.ContentLength64 = originalStream.Length;
                await originalStream.CopyToAsync(context.Response.OutputStream);
            }
        }
        else
        {
            // Covers every non-image type, including videos when ffmpeg is unavailable.
            if (!await EnsureMemoryBudgetAsync(context, fullPath, EstimateDefaultThumbnailBytes(fullPath, previewType), "thumbnail generation"))
                return;

            var thumbPath = await _previewService.GenerateThumbnailAsync(fullPath, 300, 300);

            if (thumbPath != null && File.Exists(thumbPath))
            {
                await using var fileStream = File.OpenRead(thumbPath);
                context.Response.ContentType = "image/jpeg";
                context.Response.ContentLength64 = fileStream.Length;
                await fileStream.CopyToAsync(context.Response.OutputStream);
            }
            else
            {
                await using var fileStream = File.OpenRead(fullPath);
                var contentType = MimeTypeService.GetMimeType(fullPath);
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = fileStream.Length;
                await fileStream.CopyToAsync(context.Response.OutputStream);
            }
        }

        // Closes the response for both image and generic routes, which do not close it themselves.
        context.Response.Close();
    }

    /// <summary>
    /// Builds a cache file name from the path, seek time, suffix and cache version. For example,
    /// the key "&lt;fullPath&gt;|-1|_ithumb|v3" is hashed with SHA-256 to 64 upper-case hex
    /// characters. The first 24 are kept, giving a 35-character name ending "_ithumb.jpg". Because
    /// the key contains the full path, a renamed or moved file gets a new entry.
    /// </summary>
    private static string BuildThumbCacheName(string fullPath, string suffix, int? time)
    {
        var key = $"{fullPath}|{time ?? -1}|{suffix}|{PreviewThumbCacheVersion}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(bytes)[..24] + suffix + ".jpg";
    }

    /// <summary>Encode a JPEG bounded by maxW×maxH from any image stream. Returns null on failure.</summary>
    private static byte[]? GenerateImageThumbnailJpeg(Stream imageStream, int maxW = 320, int maxH = 320)
    {
        // Hands the work to VideoThumbnailService with a JPEG quality of 85; a null result means
        // the image could not be encoded.
        return VideoThumbnailService.GenerateImageThumbnail(imageStream, maxW, maxH, 85);
    }

    /// <summary>
    /// Returns true when no memory service is configured or the budget is granted. Otherwise it has
    /// already written a 503 text response, so callers must return without touching the response
    /// again.
    /// </summary>
    private async Task<bool> EnsureMemoryBudgetAsync(
        HttpListenerContext context,
        string fullPath,
        long estimatedBytes,
        string operationName)
    {
        if (_memoryPressureService == null)
            return true;

        if (_memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, operationName))
            return true;

        context.Response.StatusCode = 503;
        await HttpHelpers.SendTextAsync(context.Response, $"Skipped {operationName} for '{Path.GetFileName(fullPath)}' because the configured memory budget is active.");
        return false;
    }

    private static long EstimateImageThumbnailBytes(string fullPath)
    {
        var fileSize = SafeGetFileLength(fullPath);
        // Allows four times the file size, with a floor of 16 MiB and a ceiling of 192 MiB. A 2
        // MiB file gives 8 MiB, raised to 16 MiB; 10 MiB gives 40 MiB; 100 MiB gives 400 MiB,
        // capped at 192 MiB. An unreadable file counts as 0 bytes and gets the 16 MiB floor.
        var estimated = Math.Max(16L * 1024 * 1024, fileSize * 4);
        return Math.Min(estimated, 192L * 1024 * 1024);
    }

    private static long EstimateDefaultThumbnailBytes(string fullPath, PreviewType previewType)
    {
        // Video is a flat 96 MiB. Other non-image types use the file size with an 8 MiB floor, so
        // a 20 MiB file is estimated at 20 MiB.
        return previewType switch
        {
            PreviewType.Image => EstimateImageThumbnailBytes(fullPath),
            PreviewType.Video => 96L * 1024 * 1024,
            _ => Math.Max(8L * 1024 * 1024, SafeGetFileLength(fullPath))
        };
    }

    private static long SafeGetFileLength(string fullPath)
    {
        // Any failure, such as a file vanishing between checks, yields 0, so the estimators fall
        // back to their floors instead of throwing.
        try { return new FileInfo(fullPath).Length; }
        catch { return 0; }
    }
}
