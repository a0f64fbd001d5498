/*
 * HTTP endpoints that apply one operation to a list of paths: delete, move, copy, download as a
 * zip, share each file, or zip everything and share the archive. Delete, move and copy handle each
 * path on its own. On success they invalidate CacheService entries and record activity through
 * FileHandlers, and they return a BulkOperationResult whose counts and per-path errors describe
 * partial failure. The two zip handlers first pass EnsureMemoryBudgetAsync, which writes its own
 * 503 when refused. The share handlers need an authenticated user, create links through
 * PublicLinkService and may append an unlock token for files under an encrypted folder.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class BulkOperationHandlers
{
    /// <summary>
    /// Resolves request paths to disk paths and performs each delete, move and copy.
    /// </summary>
    private readonly FileSystemService _fileService;
    private readonly CacheService _cacheService;
    private readonly PublicLinkService? _publicLinkService;
    private readonly FileHandlers _fileHandlers;
    /// <summary>
    /// When absent, share URLs are returned without an unlock token.
    /// </summary>
    private readonly EncryptedFolderService? _encryptedFolderService;
    /// <summary>
    /// When absent, the zip handlers skip the memory check and go ahead.
    /// </summary>
    private readonly MemoryPressureService? _memoryPressureService;

    public BulkOperationHandlers(
        FileSystemService fileService,
        CacheService cacheService,
        PublicLinkService? publicLinkService,
        FileHandlers fileHandlers,
        EncryptedFolderService? encryptedFolderService,
        MemoryPressureService? memoryPressureService)
    {
        _fileService = fileService;
        _cacheService = cacheService;
        _publicLinkService = publicLinkService;
        _fileHandlers = fileHandlers;
        _encryptedFolderService = encryptedFolderService;
        _memoryPressureService = memoryPressureService;
    }

    public async Task HandleBulkDeleteAsync(HttpListenerContext context)
    {
        // A null request (as the ?. allows), a null Paths list or an empty one all get the same
        // error, sent without setting a status code.
        var request = await HttpHelpers.ReadJsonAsync<BulkOperationRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        // TotalItems counts requested paths, duplicates included; e.g. three paths where one
        // Delete returns false and one throws give 1 success, 2 failures and two entries in
        // Errors.
        var result = new BulkOperationResult { TotalItems = request.Paths.Count };

        foreach (var path in request.Paths)
        {
            try
            {
                var success = _fileService.Delete(path);
                if (success)
                {
                    result.SuccessCount++;
                    // The cache for the path is invalidated only after a successful delete, and
                    // the activity is tagged "bulk".
                    _cacheService.InvalidatePath(path);
                    _fileHandlers.RecordExternalActivity("delete", path, "bulk", null);
                }
                else
                {
                    result.FailureCount++;
                    result.Errors.Add(new BulkOperationError { Path = path, Error = "Delete failed" });
                }
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add(new BulkOperationError { Path = path, Error = ex.Message });
            }
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }

    public async Task HandleBulkMoveAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkMoveRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        // The same DestinationPath is passed for every item in the request.
        if (string.IsNullOrEmpty(request.DestinationPath))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Destination path required"));
            return;
        }

        var result = new BulkOperationResult { TotalItems = request.Paths.Count };

        foreach (var path in request.Paths)
        {
            try
            {
                // TryMove reports failure through its return value and an error string; both
                // unlock tokens from the request are passed through unchanged.
                var success = _fileService.TryMove(
                    path,
                    request.DestinationPath,
                    request.SourceUnlockToken,
                    request.DestinationUnlockToken,
                    out var error);
                if (success)
                {
                    result.SuccessCount++;
                    // Both source and destination are invalidated because a move changes what is
                    // seen at both paths.
                    _cacheService.InvalidatePath(path);
                    _cacheService.InvalidatePath(request.DestinationPath);
                    _fileHandlers.RecordExternalActivity(
                        "rename",
                        path,
                        $"bulk-move -> {request.DestinationPath}",
                        null);
                }
                else
                {
                    result.FailureCount++;
                    result.Errors.Add(new BulkOperationError
                    {
                        Path = path,
                        Error = string.IsNullOrWhiteSpace(error) ? "Move failed" : error
                    });
                }
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add(new BulkOperationError { Path = path, Error = ex.Message });
            }
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }

    public async Task HandleBulkCopyAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkCopyRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (string.IsNullOrEmpty(request.DestinationPath))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Destination path required"));
            return;
        }

        var result = new BulkOperationResult { TotalItems = request.Paths.Count };

        foreach (var path in request.Paths)
        {
            try
            {
                var success = _fileService.TryCopy(
                    path,
                    request.DestinationPath,
                    request.SourceUnlockToken,
                    request.DestinationUnlockToken,
                    out var error);
                if (success)
                {
                    result.SuccessCount++;
                    // Only the destination is invalidated, since a copy leaves the source
                    // unchanged.
                    _cacheService.InvalidatePath(request.DestinationPath);
                    _fileHandlers.RecordExternalActivity(
                        "copy",
                        path,
                        $"bulk-copy -> {request.DestinationPath}",
                        null);
                }
                else
                {
                    result.FailureCount++;
                    result.Errors.Add(new BulkOperationError
                    {
                        Path = path,
                        Error = string.IsNullOrWhiteSpace(error) ? "Copy failed" : error
                    });
                }
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add(new BulkOperationError { Path = path, Error = ex.Message });
            }
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }

    public async Task HandleBulkDownloadAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkDownloadRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        // 96 * 1024 * 1024 = 100,663,296 bytes are requested from the memory service before any
        // zip output starts.
        const long estimatedBulkZipBytes = 96 * 1024 * 1024;
        var budgetReady = await EnsureMemoryBudgetAsync(
            context,
            estimatedBulkZipBytes,
            "bulk download archive");
        // EnsureMemoryBudgetAsync has already written the 503 response when it returns false.
        if (!budgetReady)
        {
            return;
        }

        // Without a requested name, the name comes from the local clock in the form
        // download_yyyyMMdd_HHmmss.zip; a name lacking a .zip suffix (checked case-insensitively)
        // gets one, so "report" becomes "report.zip" while "a.ZIP" stays.
        var archiveName = request.ArchiveName ??
            $"download_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
        if (!archiveName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            archiveName += ".zip";
        }

        // Headers must be set before the first byte is written; chunked transfer is used because
        // the archive length isn't known in advance.
        context.Response.ContentType = "application/zip";
        context.Response.Headers.Add(
            "Content-Disposition",
            HttpHelpers.BuildContentDisposition("attachment", archiveName));
        context.Response.SendChunked = true;

        // The archive is written straight into the response stream. leaveOpen: true lets disposing
        // the ZipArchive write its central directory without closing the stream, which the outer
        // await using disposes before Response.Close.
        await using (var responseStream = context.Response.OutputStream)
        {
            using (var archive = new ZipArchive(responseStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var path in request.Paths)
                {
                    // Per-path errors are swallowed, so one unreadable item does not abort a
                    // response already being sent; the item is simply absent from the archive.
                    try
                    {
                        // Files become top-level entries named by file name only, and directories
                        // are added recursively under their own name; a path that is neither is
                        // skipped.
                        var fullPath = _fileService.GetFullPath(path);
                        if (File.Exists(fullPath))
                        {
                            var name = Path.GetFileName(fullPath);
                            var entry = archive.CreateEntry(name);
                            await using var entryStream = entry.Open();
                            await using var s = File.OpenRead(fullPath);
                            await s.CopyToAsync(entryStream);
                        }
                        else if (Directory.Exists(fullPath))
                        {
                            await AddDirectoryToZipAsync(archive, fullPath, Path.GetFileName(fullPath));
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        // Runs after both the archive and the output stream have been disposed, so the zip is
        // complete when the response ends.
        context.Response.Close();
    }

    /// <summary>
    /// Synchronous recursive variant used by the zip-share path. Entries nest as
    /// entryName/fileName, e.g. docs/a.txt and docs/sub/b.txt, and files go before subdirectories.
    /// A directory containing no files produces no entry.
    /// </summary>
    private void AddDirectoryToZip(ZipArchive archive, string directoryPath, string entryName)
    {
        foreach (var file in Directory.EnumerateFiles(directoryPath))
        {
            var fileName = Path.GetFileName(file);
            var entry = archive.CreateEntry($"{entryName}/{fileName}");
            using var entryStream = entry.Open();
            using var stream = File.OpenRead(file);
            stream.CopyTo(entryStream);
        }

        foreach (var dir in Directory.EnumerateDirectories(directoryPath))
        {
            var dirName = Path.GetFileName(dir);
            AddDirectoryToZip(archive, dir, $"{entryName}/{dirName}");
        }
    }

    /// <summary>
    /// Async counterpart of AddDirectoryToZip, used by the streamed download; it copies with
    /// CopyToAsync and keeps the same naming and files-then-subdirectories order.
    /// </summary>
    private async Task AddDirectoryToZipAsync(ZipArchive archive, string directoryPath, string entryName)
    {
        foreach (var file in Directory.EnumerateFiles(directoryPath))
        {
            var fileName = Path.GetFileName(file);
            var entry = archive.CreateEntry($"{entryName}/{fileName}");
            await using var entryStream = entry.Open();
            await using var stream = File.OpenRead(file);
            await stream.CopyToAsync(entryStream);
        }

        foreach (var dir in Directory.EnumerateDirectories(directoryPath))
        {
            var dirName = Path.GetFileName(dir);
            await AddDirectoryToZipAsync(archive, dir, $"{entryName}/{dirName}");
        }
    }

    public async Task HandleBulkShareAsync(HttpListenerContext context, User? currentUser)
    {
        // Refused with 401 before the body is read, because links are created in the current
        // user's name.
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        var request = await HttpHelpers.ReadJsonAsync<BulkShareRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        // Links here are built from the request scheme and Host header, as in zip-share.
        var scheme = context.Request.IsSecureConnection ? "https" : "http";
        // The Host header is preferred, with UserHostName as the fallback; together with the
        // scheme this forms the base for every link URL.
        var host = context.Request.Headers["Host"] ?? context.Request.UserHostName;
        var baseUrl = $"{scheme}://{host}";
        var links = new List<ShareLinkInfo>();

        foreach (var path in request.Paths)
        {
            try
            {
                var fullPath = _fileService.GetFullPath(path);
                // Only existing files are shared; directories and missing paths are skipped
                // without an entry in the result.
                if (!File.Exists(fullPath))
                    continue;

                // Each file gets its own link carrying the same expiration, password and download
                // limit from the request.
                var link = _publicLinkService!.CreateLink(path, currentUser.Username, request.ExpirationDays, request.Password, request.MaxDownloads);
                links.Add(new ShareLinkInfo
                {
                    FilePath = path,
                    LinkId = link.Id,
                    Url = BuildPublicUrlWithOptionalUnlockToken(
                        link.GetPublicUrl(baseUrl),
                        path,
                        request.UnlockToken),
                    HasPassword = !string.IsNullOrEmpty(link.Password),
                    ExpiresAt = link.ExpiresAt
                });
            }
            catch
            {
                // Skip failed items
            }
        }

        // TotalLinks is links.Count, so skipped or failed paths leave no trace: five paths
        // including one folder and one failing item give 3.
        var result = new BulkShareResult
        {
            Links = links,
            TotalLinks = links.Count
        };

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkShareResult>.Ok(result));
    }

    public async Task HandleBulkZipAndShareAsync(HttpListenerContext context, User? currentUser)
    {
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        var request = await HttpHelpers.ReadJsonAsync<BulkShareRequest>(context.Request);
        if (request?.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        // Same 96 MiB reservation as the streamed download, here written as a long literal.
        var budgetReady = await EnsureMemoryBudgetAsync(
            context,
            96L * 1024 * 1024,
            "bulk zip share");
        if (!budgetReady)
        {
            return;
        }

        // Everything from zip creation to link creation is in one try; any exception becomes an
        // error envelope carrying its message, without a status code being set.
        try
        {
            // Create zip file in temp location
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"bulk_share_{Guid.NewGuid()}.zip");

            // The archive is built in the system temp folder under a GUID name, so concurrent
            // requests cannot collide; entry names come from the request path's last segment,
            // compressed at Optimal level.
            using (var archive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
            {
                foreach (var path in request.Paths)
                {
                    var fullPath = _fileService.GetFullPath(path);
                    if (File.Exists(fullPath))
                    {
                        var name = Path.GetFileName(path);
                        archive.CreateEntryFromFile(fullPath, name, CompressionLevel.Optimal);
                    }
                    else if (Directory.Exists(fullPath))
                    {
                        AddDirectoryToZip(archive, fullPath, Path.GetFileName(path));
                    }
                }
            }

            // Move zip to shared zips directory
            var sharedZipsDir = Path.Combine(_fileService.GetFullPath(""), ".shared_zips");
            // The .shared_zips folder sits directly under the root that GetFullPath("") resolves
            // to; CreateDirectory makes it on first use and does nothing if it already exists.
            Directory.CreateDirectory(sharedZipsDir);

            // The name joins a local timestamp with a GUID in N format (32 hex digits, no
            // hyphens), so two shares in the same second still differ.
            var zipFileName = $"shared_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip";
            var finalZipPath = Path.Combine(sharedZipsDir, zipFileName);
            // Moving rather than copying leaves no temp file behind after success.
            File.Move(tempZipPath, finalZipPath);

            // Create public link for the zip
            var relativePath = ".shared_zips/" + zipFileName;
            // The link targets the archive through its root-relative path, not the full disk path.
            var link = _publicLinkService!.CreateLink(relativePath, currentUser.Username, request.ExpirationDays, request.Password, request.MaxDownloads);

            var scheme = context.Request.IsSecureConnection ? "https" : "http";
            var host = context.Request.Headers["Host"] ?? context.Request.UserHostName;
            var baseUrl = $"{scheme}://{host}";

            // FileCount is the number of requested paths, not entries written: a folder counts as
            // one and a missing path still counts.
            var result = new BulkZipShareResult
            {
                ZipFileName = zipFileName,
                LinkId = link.Id,
                Url = BuildPublicUrlWithOptionalUnlockToken(
                    link.GetPublicUrl(baseUrl),
                    relativePath,
                    request.UnlockToken),
                HasPassword = !string.IsNullOrEmpty(link.Password),
                ExpiresAt = link.ExpiresAt,
                FileCount = request.Paths.Count
            };

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkZipShareResult>.Ok(result));
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error($"Failed to create zip share: {ex.Message}"));
        }
    }

    /// <summary>
    /// Returns true when no memory service is configured or the service grants the reservation.
    /// Otherwise it writes the 503 response itself, so callers only return on false. The operation
    /// name appears in the service tag, e.g. "bulk:bulk zip share", and in the error message.
    /// </summary>
    private async Task<bool> EnsureMemoryBudgetAsync(
        HttpListenerContext context,
        long estimatedBytes,
        string operationName)
    {
        if (_memoryPressureService == null)
        {
            return true;
        }

        if (_memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, $"bulk:{operationName}"))
        {
            return true;
        }

        context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
        await HttpHelpers.SendJsonAsync(
            context.Response,
            ApiResponse.Error($"Skipped {operationName} because the configured memory budget is active."));
        return false;
    }

    /// <summary>
    /// Adds the unlock token only when all four conditions hold: an encrypted-folder service
    /// exists, a token was sent, the file lies under an encrypted folder, and the token yields that
    /// folder's key. Any failed condition returns the link unchanged.
    /// </summary>
    private string BuildPublicUrlWithOptionalUnlockToken(string baseUrl, string filePath, string? unlockToken)
    {
        if (_encryptedFolderService == null || string.IsNullOrWhiteSpace(unlockToken))
        {
            return baseUrl;
        }

        var encryptedAncestor = _encryptedFolderService.FindEncryptedAncestor(filePath);
        if (encryptedAncestor == null)
        {
            return baseUrl;
        }

        if (!_encryptedFolderService.TryGetKeyFromToken(unlockToken, encryptedAncestor, out var folderKey) ||
            folderKey == null)
        {
            return baseUrl;
        }

        // The token is percent-escaped and appended as a query string, e.g. a token a+b becomes
        // ?unlockToken=a%2Bb.
        return baseUrl + "?unlockToken=" + Uri.EscapeDataString(unlockToken);
    }
}
