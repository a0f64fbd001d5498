/*
 * Serves the bulk endpoints: delete, move, copy, download as a streamed zip, share files as
 * separate public links, and zip-then-share as one public link. Each handler reads a JSON body,
 * rejects empty or oversized path lists, and passes the paths through AuthorizePaths, so a
 * rejected item becomes a per-item error instead of aborting the batch. Delete, move and copy
 * report counts in a BulkOperationResult and invalidate cache entries for what changed. The two
 * zip handlers share a ZipJob that tracks top-level names, skipped items and the added-file count
 * while AddItemToZipAsync walks files and folders. Encrypted folders go through TryGetVaultAccess,
 * which decides whether an item is inside a vault and yields a decryption key only for a valid
 * unlock token.
 */
using System.Net;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class BulkOperationHandlers
{
    /// <summary>
    /// A request with 10001 paths fails TooMany and gets a 400 before any path is authorised;
    /// exactly 10000 passes.
    /// </summary>
    private const int MaxBulkItems = 10000;

    /// <summary>Maximum directory nesting added to a bulk-download archive.</summary>
    private const int MaxZipDepth = 64;

    private readonly FileSystemService _fileService;
    private readonly CacheService _cacheService;
    private readonly PublicLinkService _publicLinkService;
    private readonly FileHandlers _fileHandlers;
    private readonly EncryptedFolderService _encryptedFolderService;
    /// <summary>
    /// Optional; when it is null, EnsureMemoryBudgetAsync lets every heavy operation proceed.
    /// </summary>
    private readonly MemoryPressureService? _memoryPressureService;

    public BulkOperationHandlers(
        FileSystemService fileService,
        CacheService cacheService,
        PublicLinkService publicLinkService,
        FileHandlers fileHandlers,
        EncryptedFolderService encryptedFolderService,
        MemoryPressureService? memoryPressureService)
    {
        _fileService = fileService;
        _cacheService = cacheService;
        _publicLinkService = publicLinkService;
        _fileHandlers = fileHandlers;
        _encryptedFolderService = encryptedFolderService;
        _memoryPressureService = memoryPressureService;
    }

    /// <summary>
    /// Runs every requested canonical path through the shared authorisation gate, so bulk operations
    /// get exactly the same blocked-path / permission / encrypted-folder rules as single-item ones.
    /// Rejected paths are recorded as per-item failures rather than aborting the whole operation.
    /// </summary>
    private static List<string> AuthorizePaths(
        IEnumerable<string> requested,
        FilePermission? permission,
        List<BulkOperationError> failures,
        out RequestRejectedException? firstRejection)
    {
        // Stays null when every path passes; callers use it only when nothing at all was allowed.
        firstRejection = null;
        var allowed = new List<string>();
        foreach (var path in requested)
        {
            try
            {
                // The allowed list holds the value Require returns, not the raw request string, so
                // later steps act on that returned form.
                allowed.Add(RequestAccess.Require(path, permission));
            }
            catch (RequestRejectedException ex)
            {
                // ??= keeps the earliest rejection in request order, while later ones are still
                // recorded as failures.
                firstRejection ??= ex;
                // A null entry in the request is recorded with an empty path, so the error list
                // never carries a null path.
                failures.Add(new BulkOperationError { Path = path ?? string.Empty, Error = ex.Message });
            }
        }
        return allowed;
    }

    /// <summary>Rejects a bulk request trying to act on an unreasonable number of items at once.</summary>
    private static bool TooMany(ICollection<string> paths) => paths.Count > MaxBulkItems;

    /// <summary>
    /// Extracts the encrypted-folder unlock token from the JSON body, the query string or the
    /// X-Unlock-Token header, in that order.
    /// </summary>
    private static string? GetUnlockToken(HttpListenerRequest request, string? bodyToken)
    {
        // With a body token "a" and a header token "b", "a" wins; a whitespace-only value counts
        // as absent at every step.
        if (!string.IsNullOrWhiteSpace(bodyToken))
            return bodyToken;

        var queryToken = request.QueryString["unlockToken"];
        if (!string.IsNullOrWhiteSpace(queryToken))
            return queryToken;

        var headerToken = request.Headers["X-Unlock-Token"];
        return string.IsNullOrWhiteSpace(headerToken) ? null : headerToken;
    }

    /// <summary>
    /// Resolves everything we need about encrypted access for a path: whether it is inside an
    /// encrypted folder at all, and the decryption key if a valid unlock token accompanied it.
    /// </summary>
    private bool TryGetVaultAccess(string relativePath, string? unlockToken, out byte[]? key)
    {
        // The key is tied to the ancestor from this lookup; IsInsideEncryptedFolder can still mark
        // the path encrypted when no ancestor is found, and in that case the key stays null.
        var encryptedAncestor = _encryptedFolderService?.FindEncryptedAncestor(relativePath);
        var insideEncrypted = encryptedAncestor != null || _fileService.IsInsideEncryptedFolder(relativePath);

        key = null;
        // A key is produced only when all four hold: an ancestor exists, the token is non-blank,
        // the service accepts the token for that ancestor, and the key it gives is non-null. The !
        // on the service holds because a non-null ancestor can only come from a non-null service.
        if (encryptedAncestor != null
            && !string.IsNullOrWhiteSpace(unlockToken)
            && _encryptedFolderService!.TryGetKeyFromToken(unlockToken, encryptedAncestor, out var unlockedKey)
            && unlockedKey != null)
        {
            key = unlockedKey;
        }
        // Callers read a true return with a null key as a locked vault and then skip or refuse the
        // item.
        return insideEncrypted;
    }

    /// <summary>
    /// TotalItems counts every requested path, including those that authorisation later rejects.
    /// </summary>
    private static BulkOperationResult NewResult(int total) => new() { TotalItems = total };

    private static void AddFailure(BulkOperationResult result, string path, string error)
    {
        result.FailureCount++;
        result.Errors.Add(new BulkOperationError { Path = path, Error = error });
    }

    /// <summary>
    /// Each authorisation rejection counts as a failure, so for delete, move and copy SuccessCount
    /// plus FailureCount equals TotalItems once the item loop ends.
    /// </summary>
    private static void MergeRejections(BulkOperationResult result, List<BulkOperationError> failures)
    {
        foreach (var failure in failures)
        {
            result.FailureCount++;
            result.Errors.Add(failure);
        }
    }
    
    /// <summary>
    /// Deletes each allowed path independently and answers with counts and per-item errors, even
    /// when every item failed.
    /// </summary>
    public async Task HandleBulkDeleteAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkOperationRequest>(context.Request);

        // This early error keeps the default status code, unlike the 400 sent for too many items.
        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        var result = NewResult(request.Paths.Count);
        var rejected = new List<BulkOperationError>();
        // A null permission asks the gate for no specific permission; the first rejection is
        // discarded because delete always answers with the per-item result.
        var allowed = AuthorizePaths(request.Paths, null, rejected, out _);
        MergeRejections(result, rejected);

        foreach (var path in allowed)
        {
            try
            {
                // A false return and a thrown exception both become per-item failures, so one bad
                // path never stops the rest.
                var success = _fileService.Delete(path);
                if (success)
                {
                    result.SuccessCount++;
                    // Cache invalidation and the activity record happen only after a successful
                    // delete.
                    _cacheService.InvalidatePath(path);
                    _fileHandlers.RecordExternalActivity("delete", path, "bulk");
                }
                else
                {
                    AddFailure(result, path, "Delete failed");
                }
            }
            catch (Exception ex)
            {
                AddFailure(result, path, ex.Message);
            }
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }
    
    /// <summary>
    /// Moves each allowed source into one destination directory, collecting per-item results the
    /// same way as delete.
    /// </summary>
    public async Task HandleBulkMoveAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkMoveRequest>(context.Request);

        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (string.IsNullOrEmpty(request.DestinationPath))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Destination path required"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        // The destination directory itself must be writable by the caller.
        var destination = RequestAccess.Require(request.DestinationPath, FilePermission.Upload);

        // Reaching this point means the destination passed the Upload check; a rejection there
        // throws out of the handler before any source is processed. The value Require returned is
        // what TryMove and the cache receive.
        var result = NewResult(request.Paths.Count);
        var rejected = new List<BulkOperationError>();
        var allowed = AuthorizePaths(request.Paths, null, rejected, out _);
        MergeRejections(result, rejected);

        RequestRejectedException? quotaRejection = null;
        foreach (var path in allowed)
        {
            try
            {
                // The source and destination unlock tokens go to TryMove unchanged; its error
                // text, when non-blank, becomes the per-item message.
                var success = _fileService.TryMove(
                    path,
                    destination,
                    request.SourceUnlockToken,
                    request.DestinationUnlockToken,
                    out var moveError);
                if (success)
                {
                    result.SuccessCount++;
                    // A move changes both the old location and the destination directory, so both
                    // are invalidated.
                    _cacheService.InvalidatePath(path);
                    _cacheService.InvalidatePath(destination);
                    _fileHandlers.RecordExternalActivity("rename", path, "bulk-move -> " + destination);
                }
                else
                {
                    AddFailure(result, path, string.IsNullOrWhiteSpace(moveError) ? "Move failed" : moveError);
                }
            }
            catch (RequestRejectedException ex) when (ex.StatusCode == 507)
            {
                // Only 507 rejections are singled out; the first is kept for the check below while
                // every item still gets its own failure entry.
                quotaRejection ??= ex;
                AddFailure(result, path, ex.Message);
            }
            catch (Exception ex)
            {
                AddFailure(result, path, ex.Message);
            }
        }

        // A quota failure for every single item means the whole batch was refused: surface it as 507
        // instead of a successful-looking result listing N identical errors.
        if (quotaRejection != null && result.SuccessCount == 0)
            throw quotaRejection;

        // The rethrow above needs just one 507 and zero successes: with three items where one hit
        // the quota and two failed for other reasons, the first 507 exception propagates and this
        // result is never sent.
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }
    
    /// <summary>
    /// Copies each allowed source into one destination directory with the same gates and result
    /// rules as move.
    /// </summary>
    public async Task HandleBulkCopyAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkCopyRequest>(context.Request);

        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (string.IsNullOrEmpty(request.DestinationPath))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Destination path required"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        // Copy applies the same Upload check to the destination as move does.
        var destination = RequestAccess.Require(request.DestinationPath, FilePermission.Upload);

        var result = NewResult(request.Paths.Count);
        var rejected = new List<BulkOperationError>();
        var allowed = AuthorizePaths(request.Paths, null, rejected, out _);
        MergeRejections(result, rejected);

        RequestRejectedException? quotaRejection = null;
        foreach (var path in allowed)
        {
            try
            {
                var success = _fileService.TryCopy(
                    path,
                    destination,
                    request.SourceUnlockToken,
                    request.DestinationUnlockToken,
                    out var copyError);
                if (success)
                {
                    result.SuccessCount++;
                    // Only the destination is invalidated because a copy leaves the source
                    // unchanged.
                    _cacheService.InvalidatePath(destination);
                    _fileHandlers.RecordExternalActivity("copy", path, "bulk-copy -> " + destination);
                }
                else
                {
                    AddFailure(result, path, string.IsNullOrWhiteSpace(copyError) ? "Copy failed" : copyError);
                }
            }
            catch (RequestRejectedException ex) when (ex.StatusCode == 507)
            {
                quotaRejection ??= ex;
                AddFailure(result, path, ex.Message);
            }
            catch (Exception ex)
            {
                AddFailure(result, path, ex.Message);
            }
        }

        // Same rule as move: any 507 together with zero successful copies rethrows the first quota
        // exception instead of sending the result.
        if (quotaRejection != null && result.SuccessCount == 0)
            throw quotaRejection;

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkOperationResult>.Ok(result));
    }
    
    /// <summary>
    /// Per-request state shared by every AddItemToZipAsync, AddDirectoryToZipAsync and
    /// AddFileToZipAsync call for one archive. It has no locking; items are added one at a time,
    /// each awaited in sequence.
    /// </summary>
    private sealed class ZipJob
    {
        /// <summary>Top-level entry names already used in the archive.</summary>
        public readonly HashSet<string> TopLevelNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds authorisation rejections and in-archive skips alike; it feeds the report entry and
        /// the zip-share error list.
        /// </summary>
        public readonly List<BulkOperationError> Skipped = new();
        /// <summary>
        /// Incremented only after a file's bytes were fully written; zip-share uses it to decide
        /// whether the archive is worth publishing.
        /// </summary>
        public int FilesAdded;
        /// <summary>
        /// Checked for every child found during folder recursion; zip-share lowers it to View.
        /// </summary>
        public FilePermission ReadPermission = FilePermission.Download;

        public void Skip(string path, string reason) =>
            Skipped.Add(new BulkOperationError { Path = path, Error = reason });
    }

    /// <summary>Returns false when the caller cannot read the path.</summary>
    private static bool CanRead(string path, ZipJob job)
    {
        try
        {
            // Only whether Require throws matters here; its returned value is discarded.
            RequestAccess.Require(path, job.ReadPermission);
            return true;
        }
        catch (RequestRejectedException)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Streams a zip of the selected files and folders straight into the response while it is being
    /// built, with no temporary file.
    /// </summary>
    public async Task HandleBulkDownloadAsync(HttpListenerContext context)
    {
        var request = await HttpHelpers.ReadJsonAsync<BulkDownloadWithTokenRequest>(context.Request);

        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        var job = new ZipJob();
        // Download authorises the top-level paths against Download permission and writes
        // rejections straight into job.Skipped, so they appear in the archive's report.
        var paths = AuthorizePaths(request.Paths, job.ReadPermission, job.Skipped, out var firstRejection);
        // An empty allowed list rethrows the first rejection, which carries its own status.
        if (paths.Count == 0)
            throw firstRejection ?? new RequestRejectedException(400, "No valid paths provided");

        // The budget check runs before any header is set, so a refusal can still send a 503 JSON
        // body; the byte estimate is fixed and not computed from the selected files.
        if (!await EnsureMemoryBudgetAsync(context, 100663296L, "bulk download archive"))
            return;

        // The fallback name uses local server time in the yyyyMMdd_HHmmss pattern, and
        // SafeArchiveName appends .zip.
        var archiveName = SafeArchiveName(request.ArchiveName, $"download_{DateTime.Now:yyyyMMdd_HHmmss}");
        var unlockToken = GetUnlockToken(context.Request, request.UnlockToken);

        context.Response.ContentType = "application/zip";
        context.Response.Headers.Add("Content-Disposition",
            HttpHelpers.BuildContentDisposition("attachment", archiveName));
        // Length is unknown until the archive has been fully built.
        context.Response.SendChunked = true;

        // From here the response is a streaming zip; per-item failures go into the report entry
        // instead of an error response.
        var zipStream = context.Response.OutputStream;
        await using (zipStream)
        {
            // With leaveOpen, disposing the archive writes the zip central directory while the
            // response stream stays usable. The outer await using then disposes the stream, and
            // only after that is the response closed.
            using (var archive = new System.IO.Compression.ZipArchive(
                zipStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var path in paths)
                {
                    try
                    {
                        // OutOfMemoryException is left out of the per-item catch, so it leaves the
                        // handler in the middle of the stream.
                        await AddItemToZipAsync(archive, path, unlockToken, job);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // A single unreadable/encrypted item must not abort the whole archive.
                        job.Skip(path, ex.Message);
                    }
                }
                // Written last so it lists every skip, including authorisation rejections and
                // those found during recursion.
                AddSkippedReport(archive, job);
            }
        }

        context.Response.Close();
    }

    /// <summary>
    /// Reduces a requested archive name to a single safe leaf name ending in .zip.
    /// A hostile value such as "../../../x.zip" would otherwise leak into the
    /// Content-Disposition header in unpredictable ways.
    /// </summary>
    private static string SafeArchiveName(string? requested, string fallbackWithoutExtension)
    {
        // Backslashes are turned into slashes before the leaf is taken, so "..\\a\\b.zip" and
        // "../../../x.zip" both reduce to their last segment before the IsSafeFileName check.
        var base_ = requested;
        if (!string.IsNullOrWhiteSpace(base_))
            base_ = Path.GetFileName(base_.Replace('\\', '/')).Trim();

        // A blank leaf, such as the one from "folder/", or one that PathGuard refuses falls back
        // to the timestamp name.
        if (string.IsNullOrWhiteSpace(base_) || !PathGuard.IsSafeFileName(base_))
            base_ = fallbackWithoutExtension;

        // The suffix test ignores case: "Report.ZIP" stays as it is, while "report" becomes
        // "report.zip".
        if (!base_.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            base_ += ".zip";

        return base_;
    }
    
    /// <summary>
    /// Creates one public link per allowed file and returns the links together with every refusal.
    /// </summary>
    public async Task HandleBulkShareAsync(HttpListenerContext context, User currentUser)
    {
        // Bulk sharing must stay an authenticated operation.
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        var request = await HttpHelpers.ReadJsonAsync<BulkShareRequest>(context.Request);

        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        // Links are built from the request scheme and Host header, as in zip-share.
        var scheme = context.Request.IsSecureConnection ? "https" : "http";
        // The host comes from the Host header, falling back to the listener's UserHostName, so the
        // public URL reflects the host the client sent.
        var host = context.Request.Headers["Host"] ?? context.Request.UserHostName;
        var baseUrl = $"{scheme}://{host}";
        var links = new List<ShareLinkInfo>();
        var rejected = new List<BulkOperationError>();
        // Gate rejections and the per-file refusals below share one list, returned as Errors; this
        // result has no success or failure counts.
        var allowed = AuthorizePaths(request.Paths, null, rejected, out _);
        var unlockToken = GetUnlockToken(context.Request, request.UnlockToken);

        foreach (var relativePath in allowed)
        {
            try
            {
                string fullPath;
                try
                {
                    fullPath = _fileService.GetFullPath(relativePath);
                }
                catch (UnauthorizedAccessException)
                {
                    rejected.Add(new BulkOperationError { Path = relativePath, Error = "Access denied" });
                    continue;
                }

                // Directories are refused here; only existing regular files get a link.
                if (!File.Exists(fullPath))
                {
                    rejected.Add(new BulkOperationError { Path = relativePath, Error = "Only files can be shared" });
                    continue;
                }

                // A file inside a vault needs a token that unlocks it; with no token or an invalid
                // one, TryGetVaultAccess returns true with a null key and the file is refused.
                if (TryGetVaultAccess(relativePath, unlockToken, out var vaultKey) && vaultKey == null)
                {
                    rejected.Add(new BulkOperationError
                    {
                        Path = relativePath,
                        Error = "Unlock the encrypted folder before sharing its files"
                    });
                    continue;
                }

                // The request's expiry, password and download limit apply the same way to every
                // link in the batch.
                var link = _publicLinkService.CreateLink(
                    relativePath,
                    currentUser.Username,
                    request.ExpirationDays,
                    request.Password,
                    request.MaxDownloads);

                // The URL carries the unlock token only when BuildPublicUrlWithOptionalUnlockToken
                // verifies it against the file's vault.
                links.Add(new ShareLinkInfo
                {
                    FilePath = relativePath,
                    LinkId = link.Id,
                    Url = BuildPublicUrlWithOptionalUnlockToken(link.GetPublicUrl(baseUrl), relativePath, unlockToken),
                    HasPassword = !string.IsNullOrEmpty(link.Password),
                    ExpiresAt = link.ExpiresAt
                });
            }
            catch (Exception ex)
            {
                rejected.Add(new BulkOperationError { Path = relativePath, Error = ex.Message });
            }
        }

        var result = new BulkShareResultWithErrors
        {
            Links = links,
            TotalLinks = links.Count,
            Errors = rejected
        };

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkShareResultWithErrors>.Ok(result));
    }
    
    /// <summary>
    /// Builds one zip in a temp file, moves it under the root's .shared_zips folder and creates a
    /// single public link to it.
    /// </summary>
    public async Task HandleBulkZipAndShareAsync(HttpListenerContext context, User currentUser)
    {
        // Creating a share link requires a valid account session.
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        var request = await HttpHelpers.ReadJsonAsync<BulkShareRequest>(context.Request);

        if (request == null || request.Paths == null || request.Paths.Count == 0)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("No paths provided"));
            return;
        }

        if (TooMany(request.Paths))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Too many items selected"));
            return;
        }

        // Top-level paths are authorised with no specific permission, while children found inside
        // folders are checked against View through CanRead.
        var job = new ZipJob { ReadPermission = FilePermission.View };
        var paths = AuthorizePaths(request.Paths, null, job.Skipped, out var firstRejection);
        if (paths.Count == 0)
            throw firstRejection ?? new RequestRejectedException(400, "No valid paths provided");

        if (!await EnsureMemoryBudgetAsync(context, 100663296L, "bulk zip share"))
            return;

        // A random temp name lets concurrent requests build archives without clashing; the finally
        // block removes it if it was never moved.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"bulk_share_{Guid.NewGuid()}.zip");

        try
        {
            var unlockToken = GetUnlockToken(context.Request, request.UnlockToken);

            using (var zipArchive = System.IO.Compression.ZipFile.Open(tempZipPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var path in paths)
                {
                    try
                    {
                        await AddItemToZipAsync(zipArchive, path, unlockToken, job);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        job.Skip(path, ex.Message);
                    }
                }

                // An archive containing nothing but its own report is not a useful share.
                if (job.FilesAdded > 0)
                    AddSkippedReport(zipArchive, job);
            }

            // Checked after the using block so the archive is closed first. With no files, the
            // finally block discards the temp zip and a 400 lists at most three skip reasons, for
            // example "/a.txt: Not found; /b: Access denied".
            if (job.FilesAdded == 0)
            {
                var reason = job.Skipped.Count > 0
                    ? string.Join("; ", job.Skipped.Take(3).Select(s => s.Path + ": " + s.Error))
                    : "nothing to share";
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response,
                    ApiResponse.Error("No files could be added to the zip (" + reason + ")"));
                return;
            }

            // Move the finished archive into the .shared_zips folder.
            var sharedZipsDir = Path.Combine(_fileService.GetFullPath(""), ".shared_zips");
            // Creates the folder under the root given by GetFullPath("") on first use and leaves
            // an existing folder as it is.
            Directory.CreateDirectory(sharedZipsDir);

            // A timestamp plus a 32-hex-digit GUID keeps two shares made in the same second from
            // colliding.
            var zipFileName = $"shared_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip";
            var finalZipPath = Path.Combine(sharedZipsDir, zipFileName);
            // After this move the temp path no longer exists, so the delete in the finally block
            // finds nothing.
            File.Move(tempZipPath, finalZipPath);

            // The link is created for this root-relative path with forward slashes, not for the
            // absolute file path.
            var relativeZipPath = ".shared_zips/" + zipFileName;

            var link = _publicLinkService.CreateLink(
                relativeZipPath,
                currentUser.Username,
                request.ExpirationDays,
                request.Password,
                request.MaxDownloads);

            var scheme = context.Request.IsSecureConnection ? "https" : "http";
            var host = context.Request.Headers["Host"] ?? context.Request.UserHostName;
            var baseUrl = $"{scheme}://{host}";

            var result = new BulkZipShareResultWithErrors
            {
                ZipFileName = zipFileName,
                LinkId = link.Id,
                Url = link.GetPublicUrl(baseUrl),
                HasPassword = !string.IsNullOrEmpty(link.Password),
                ExpiresAt = link.ExpiresAt,
                FileCount = job.FilesAdded,
                Errors = job.Skipped
            };

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<BulkZipShareResultWithErrors>.Ok(result));
        }
        catch (RequestRejectedException)
        {
            // RequestRejectedException passes through unchanged; any other failure, including IO
            // during the move, becomes a JSON error with the default status code.
            throw;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendJsonAsync(context.Response,
                ApiResponse.Error("Failed to create zip share: " + ex.Message));
        }
        finally
        {
            // Delete errors are swallowed so cleanup never replaces the response or exception
            // already in flight.
            try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
        }
    }

    /// <summary>
    /// Returns false only after writing a 503 response, so callers must return at once without
    /// touching the response.
    /// </summary>
    private async Task<bool> EnsureMemoryBudgetAsync(HttpListenerContext context, long estimatedBytes, string operationName)
    {
        if (_memoryPressureService == null)
            return true;

        // The name reaches the service with a "bulk:" prefix, for example "bulk:bulk download
        // archive".
        if (_memoryPressureService.TryPrepareForHeavyOperation(estimatedBytes, "bulk:" + operationName))
            return true;

        context.Response.StatusCode = 503;
        await HttpHelpers.SendJsonAsync(context.Response,
            ApiResponse.Error($"Skipped {operationName} because the configured memory budget is active."));
        return false;
    }

    private string BuildPublicUrlWithOptionalUnlockToken(string baseUrl, string filePath, string? unlockToken)
    {
        // Each early return gives back the plain URL: no service, a blank token, no vault
        // ancestor, or a token that yields no key.
        if (_encryptedFolderService == null || string.IsNullOrWhiteSpace(unlockToken))
            return baseUrl;

        var encryptedAncestor = _encryptedFolderService.FindEncryptedAncestor(filePath);
        if (encryptedAncestor == null)
            return baseUrl;

        if (!_encryptedFolderService.TryGetKeyFromToken(unlockToken, encryptedAncestor, out var key) || key == null)
            return baseUrl;

        // The token is escaped as a query value, so characters such as + or / survive the round
        // trip.
        return baseUrl + "?unlockToken=" + Uri.EscapeDataString(unlockToken);
    }
    
    /// <summary>
    /// Adds a file or folder to the archive, skipping paths that cannot be resolved, do not exist
    /// or lie inside a locked encrypted folder.
    /// </summary>
    private async Task AddItemToZipAsync(
        System.IO.Compression.ZipArchive archive,
        string canonicalPath,
        string? unlockToken,
        ZipJob job)
    {
        // Checks run in a fixed order (resolve, existence, vault lock), and only then is a
        // top-level name picked, so a skipped item never takes a name that a later item with the
        // same leaf would need.
        string fullPath;
        try
        {
            fullPath = _fileService.GetFullPath(canonicalPath);
        }
        catch (UnauthorizedAccessException)
        {
            // A GetFullPath refusal becomes a skip entry rather than an exception.
            job.Skip(canonicalPath, "Access denied");
            return;
        }

        var isFile = File.Exists(fullPath);
        if (!isFile && !Directory.Exists(fullPath))
        {
            job.Skip(canonicalPath, "Not found");
            return;
        }

        // For a file the key comes from its vault; for a folder it is the key of the vault that
        // contains the folder, and AddDirectoryToZipAsync may replace it for nested vaults.
        var insideEncrypted = TryGetVaultAccess(canonicalPath, unlockToken, out var key);
        if (insideEncrypted && key == null)
        {
            // Locked vaults must never be archived in ciphertext.
            job.Skip(canonicalPath, "Inside a locked encrypted folder");
            return;
        }

        // Trimming a trailing separator first keeps a directory path such as "/data/docs/" from
        // yielding an empty leaf name.
        var baseName = Path.GetFileName(Path.TrimEndingDirectorySeparator(fullPath));
        var entryName = UniqueTopLevelName(job, baseName);

        if (isFile)
        {
            await AddFileToZipAsync(archive, fullPath, entryName, key, canonicalPath, job);
        }
        else
        {
            // Recursion starts at depth 0 under the unique top-level name and carries the
            // canonical path for permission checks and report entries.
            await AddDirectoryToZipAsync(archive, fullPath, entryName, canonicalPath, key, unlockToken, job, 0);
        }
    }

    /// <summary>
    /// Archive entries for duplicate top-level names ("report.pdf", "report (2).pdf", ...) keep
    /// both items instead of one archive entry silently overwriting the other.
    /// </summary>
    private static string UniqueTopLevelName(ZipJob job, string name)
    {
        // A blank name becomes "item", so every entry still gets a name.
        if (string.IsNullOrWhiteSpace(name))
            name = "item";

        var candidate = name;
        var extension = Path.GetExtension(name);
        // The number goes between stem and extension: a second "report.pdf" becomes "report
        // (2).pdf" and a third "report (3).pdf". Because the set ignores case, "Report.PDF" also
        // collides with "report.pdf", and a name without an extension such as "notes" becomes
        // "notes (2)".
        var stem = extension.Length > 0 ? name[..^extension.Length] : name;
        var counter = 2;
        // HashSet.Add returns false on a collision, so the loop raises the counter until a name is
        // free and reserves it in the same call.
        while (!job.TopLevelNames.Add(candidate))
        {
            candidate = $"{stem} ({counter}){extension}";
            counter++;
        }
        return candidate;
    }
    
    /// <summary>Recursive add with canonical, guarded paths and a bounded depth.</summary>
    private async Task AddDirectoryToZipAsync(
        System.IO.Compression.ZipArchive archive,
        string directoryPath,
        string entryName,
        string relativePath,
        byte[]? key,
        string? unlockToken,
        ZipJob job,
        int depth)
    {
        // Depth counts levels below the top-level folder; depths 0 through 64 are walked, and
        // anything deeper is recorded as a skip.
        if (depth > MaxZipDepth)
        {
            job.Skip(relativePath, "Folder tree too deep");
            return;
        }

        try
        {
            // A folder's files are added before its subfolders. An IOException or access error
            // while enumerating ends this folder's walk and is recorded against its path, and
            // entries already written stay in the archive.
            foreach (var file in Directory.EnumerateFiles(directoryPath))
            {
                var name = Path.GetFileName(file);
                // Child paths are built from the canonical parent: under "/" a file "a.txt" gives
                // "/a.txt", and under "/docs" it gives "/docs/a.txt".
                var childPath = relativePath == "/" ? "/" + name : relativePath + "/" + name;
                // Reserved paths are left out silently with no report entry, while unreadable ones
                // are reported.
                if (PathGuard.IsReserved(childPath))
                    continue;
                if (!CanRead(childPath, job))
                {
                    job.Skip(childPath, "Access denied");
                    continue;
                }
                // Files take the folder's key, so they are decrypted with the key of the nearest
                // vault above them.
                await AddFileToZipAsync(archive, file, entryName + "/" + name, key, childPath, job);
            }

            foreach (var directory in Directory.EnumerateDirectories(directoryPath))
            {
                var name = Path.GetFileName(directory);
                var childPath = relativePath == "/" ? "/" + name : relativePath + "/" + name;
                if (PathGuard.IsReserved(childPath))
                    continue;
                if (!CanRead(childPath, job))
                {
                    job.Skip(childPath, "Access denied");
                    continue;
                }

                // A subfolder reuses the parent's key unless it holds a .fsvault marker file; then
                // the unlock token must also open that nested vault. The boolean result is ignored
                // because the key alone decides.
                var childKey = key;
                if (File.Exists(Path.Combine(directory, ".fsvault")))
                {
                    TryGetVaultAccess(childPath, unlockToken, out childKey);
                    if (childKey == null)
                    {
                        job.Skip(childPath, "Encrypted folder is locked");
                        continue;
                    }
                }
                // Entry names are joined with forward slashes, as zip entries expect, whatever
                // separator the host uses.
                await AddDirectoryToZipAsync(archive, directory, entryName + "/" + name, childPath, childKey, unlockToken, job, depth + 1);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            job.Skip(relativePath, ex.Message);
        }
    }

    /// <summary>
    /// Adds a single file, transparently decrypting it when a key is given.
    /// </summary>
    private static async Task AddFileToZipAsync(
        System.IO.Compression.ZipArchive archive,
        string filePath,
        string entryName,
        byte[]? key,
        string displayPath,
        ZipJob job)
    {
        try
        {
            // The source is opened before the entry is created, so a file that cannot be opened
            // adds no entry. The share mode lets other processes keep writing, renaming or
            // deleting the file during the copy.
            await using var sourceStream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);

            var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
            var lastWrite = File.GetLastWriteTime(filePath);
            // Zip timestamps use the DOS date format, which covers 1980 to 2107, and
            // ZipArchiveEntry rejects values outside that range, so such files keep the default
            // entry time.
            if (lastWrite.Year >= 1980 && lastWrite.Year <= 2107)
                entry.LastWriteTime = lastWrite;

            await using var entryStream = entry.Open();
            if (key != null)
            {
                // With a key, the stored ciphertext is decrypted into the entry; a false return is
                // recorded as a skip, and FilesAdded is not incremented.
                if (!await EncryptedFolderService.DecryptToStreamAsync(sourceStream, key, entryStream))
                {
                    job.Skip(displayPath, "Could not be decrypted");
                    return;
                }
            }
            else
            {
                await sourceStream.CopyToAsync(entryStream);
            }

            job.FilesAdded++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; other exceptions propagate to the
            // per-item catch in the handler, which records the top-level path.
            job.Skip(displayPath, ex.Message);
        }
    }

    /// <summary>Lists skipped/inaccessible sources so a partial archive is never silently incomplete.</summary>
    private static void AddSkippedReport(System.IO.Compression.ZipArchive archive, ZipJob job)
    {
        // No report entry is written when nothing was skipped.
        if (job.Skipped.Count == 0)
            return;

        var report = new System.Text.StringBuilder();
        report.AppendLine("These items could not be added to the archive:");
        report.AppendLine();
        // At most 1000 skip lines are written, each in the form "path: reason".
        foreach (var skipped in job.Skipped.Take(1000))
            report.AppendLine($"{skipped.Path}: {skipped.Error}");

        var entry = archive.CreateEntry("_skipped_items.txt", System.IO.Compression.CompressionLevel.Optimal);
        // UTF8Encoding(false) writes no byte-order mark, and disposing the writer flushes and
        // closes the entry stream.
        using var writer = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
        writer.Write(report.ToString());
    }
}
