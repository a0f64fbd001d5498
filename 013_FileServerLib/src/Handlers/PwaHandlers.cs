/*
 * Serves the installable web-app files publicly and turns a multipart share POST into saved files
 * in a folder for the signed-in user. It reports the result either as JSON or as a short-lived
 * cookie followed by a redirect. TryHandlePublicAsync runs before routing. It answers asset
 * requests with ETag caching; for share POSTs it either hands off to the routed handler or sets a
 * login cookie and redirects. HandleShareTargetAsync wraps ProcessShareAsync, which resolves the
 * folder, reads the body under a size ceiling and passes each file part through the local
 * TryStoreFileAsync. One ShareOutcome gathers saved names, per-file refusals, a batch error and a
 * status, and RespondAsync reports them.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Http;

namespace FileServerLib.Handlers;

/// <summary>
/// Progressive Web App support.
///
/// * Serves the installable app shell (manifest, icons, service worker) publicly so
///   browsers can install the app and cache it.
/// * Receives files shared from a phone's share sheet; the accepted files arrive
///   under the sharer's account and are written through the same checks as a
///   manual upload.
/// * When you aren't signed in, sharing redirects to the login page instead of
///   rejecting the request outright.
///
/// Saving, size limits, quota, permissions and the encrypted-folder rule all go
/// through the normal file-service paths.
/// </summary>
public sealed class PwaHandlers
{
    /// <summary>
    /// Counts saved and refused files together. Once reached, each further file is recorded as
    /// refused without being opened.
    /// </summary>
    private const int MaxFilesPerShare    = 50;
    /// <summary>
    /// Cap passed to ReadTextAsync for each of the title, text and url fields.
    /// </summary>
    private const int MaxTextChars        = 4_000;
    /// <summary>
    /// Body ceiling used when MaxUploadSize is zero or negative: 2 GiB.
    /// </summary>
    private const long MaxBodyWhenUnlimited = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Carries either the login marker or the share result to the page the browser lands on after
    /// the redirect.
    /// </summary>
    private const string ResultCookie = "fs_share";
    /// <summary>
    /// Used when ShareTargetFolder is blank, fails to normalize or normalizes to the root.
    /// </summary>
    private const string DefaultShareFolder = "/Shared from phone";

    private readonly FileServerConfig _config;
    private readonly PwaAssets        _assets;
    private readonly FileSystemService _files;
    private readonly UserManager      _users;
    private readonly CacheService     _cache;
    private readonly FileHandlers     _fileHandlers;

    public event EventHandler<string>? LogMessage;

    public PwaHandlers(FileServerConfig config, PwaAssets assets, FileSystemService files,
        UserManager users, CacheService cache, FileHandlers fileHandlers)
    {
        _config       = config;
        _assets       = assets;
        _files        = files;
        _users        = users;
        _cache        = cache;
        _fileHandlers = fileHandlers;
    }

    public bool Enabled => _config.PwaEnabled;

    /// <summary>
    /// Both spellings are caught by the public pre-route check, but only the un-prefixed path is
    /// mapped as a route in MapRoutes.
    /// </summary>
    private static bool IsSharePath(string path)
        => path.Equals("/api/pwa/share-target", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/api/fs/pwa/share-target", StringComparison.OrdinalIgnoreCase);

    public void MapRoutes(FileServerLib.Http.RouteTableBuilder builder)
    {
        // Upload permission is required at the route level. ProcessShareAsync checks it again on
        // the resolved folder and on each target path.
        builder.Map("POST", "/api/pwa/share-target", FilePermission.Upload,
            (ctx, user) => HandleShareTargetAsync(ctx, user));
    }

    /// <summary>
    /// Handles the un-prefixed, public parts of the PWA: the manifest/icons/service
    /// worker, and the share-target POST (which is redirected to the login page when
    /// nobody is signed in). Returns false for anything else.
    /// </summary>
    public async Task<bool> TryHandlePublicAsync(HttpListenerContext context, string path)
    {
        // Returning false for unrelated paths leaves them to other handlers.
        bool isShare = IsSharePath(path);
        if (!isShare && !PwaAssets.IsPublicPath(path))
            return false;

        var request  = context.Request;
        var response = context.Response;

        // When disabled, both asset and share paths answer 404 instead of falling through to
        // routing.
        if (!Enabled)
        {
            response.StatusCode = 404;
            await HttpHelpers.SendTextAsync(response, "Not found");
            return true;
        }

        // With authentication off or anonymous access allowed, or with a valid
        // session, the routed handler takes the share.
        if (isShare)
        {
            // A non-POST to the share path falls through to normal routing.
            if (!request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                return false;

            // If the caller counts as signed in, returning false lets the route run
            // HandleShareTargetAsync with the user. Otherwise the share body is not read at all.
            bool signedIn = !_config.EnableAuth || _config.AllowAnonymous ||
                            _users.ValidateSession(HttpHelpers.GetSessionToken(request)) != null;
            if (signedIn)
                return false; // let the routed handler run

            // Not signed in: remember that the app is waiting for a share, then go
            // log in.
            SetResultCookie(context, new Dictionary<string, object?>
            {
                ["login"] = true
            }, maxAgeSeconds: 900);

            // A 303 makes the browser follow with a GET to the login page. The login marker cookie
            // set just above lives 900 seconds.
            response.StatusCode = 303;
            response.RedirectLocation = "/login?redirect=%2F";
            response.Headers["Cache-Control"] = "no-store";
            response.Close();
            return true;
        }

        // ----- the app shell itself ---------------

        var method = request.HttpMethod;
        // HEAD gets the same headers and length as GET but no body.
        bool head = method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
        if (!head && !method.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 405;
            response.Headers["Allow"] = "GET, HEAD";
            response.Close();
            return true;
        }

        var asset = _assets.Get(path);
        if (asset == null)
        {
            response.StatusCode = 404;
            await HttpHelpers.SendTextAsync(response, "Not found");
            return true;
        }

        // These headers are set before the conditional check so that a 304 carries them too.
        response.Headers["ETag"] = asset.ETag;
        response.Headers["Cache-Control"] = asset.CacheControl;
        // Lets the worker served from /sw.js claim the whole site scope "/".
        if (path.Equals("/sw.js", StringComparison.OrdinalIgnoreCase))
            response.Headers["Service-Worker-Allowed"] = "/";

        // A match answers 304 with no body.
        if (EtagMatches(request.Headers["If-None-Match"], asset.ETag))
        {
            response.StatusCode = 304;
            response.Close();
            return true;
        }

        response.ContentType = asset.ContentType;
        // The length comes from the stored body, so HEAD reports the same size GET would send.
        response.ContentLength64 = asset.Body.Length;
        if (!head)
            await response.OutputStream.WriteAsync(asset.Body);
        response.Close();
        return true;
    }

    /// <summary>
    /// Splits the header on commas. A "*" matches anything, and a leading "W/" is stripped so weak
    /// validators compare equal. For example, If-None-Match: W/"abc", "def" matches an ETag of
    /// "abc" in quotes. Otherwise the comparison is exact and ordinal.
    /// </summary>
    private static bool EtagMatches(string? header, string etag)
    {
        if (string.IsNullOrWhiteSpace(header)) return false;
        foreach (var candidate in header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (candidate == "*") return true;
            var normalized = candidate.StartsWith("W/", StringComparison.Ordinal) ? candidate[2..] : candidate;
            if (normalized == etag) return true;
        }
        return false;
    }

    // ------------------------- Share target (authenticated) -------------------------

    /// <summary>
    /// POST /api/pwa/share-target — receives a share from the OS in the signed-in
    /// user's name. Files are written one at a time, every file goes through the
    /// same limits, quota, permission and encrypted-folder checks as a manual
    /// upload, and the result is reported back on the next page the user sees.
    /// </summary>
    public async Task HandleShareTargetAsync(HttpListenerContext context, User? user)
    {
        var request = context.Request;

        if (!Enabled)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendTextAsync(context.Response, "Not found");
            return;
        }

        // Any Accept header mentioning application/json gets a JSON reply; every other client gets
        // the cookie and redirect.
        bool wantsJson = (request.Headers["Accept"] ?? string.Empty)
                            .Contains("application/json", StringComparison.OrdinalIgnoreCase);

        // ProcessShareAsync fills this in as it goes, so files saved before an exception are still
        // reported.
        var outcome = new ShareOutcome();
        try
        {
            await ProcessShareAsync(context, user, outcome);
        }
        catch (RequestRejectedException ex)
        {
            // The rejection's own message and status reach the client unchanged.
            outcome.Error  = ex.Message;
            outcome.Status = ex.StatusCode;
        }
        catch (Exception ex)
        {
            // Keep the raw exception out of the page (it may contain paths).
            LogMessage?.Invoke(this, $"[PWA] share target failed: {ex.GetType().Name}: {ex.Message}");
            // The client sees only this generic text; the exception type and message go to
            // LogMessage alone.
            outcome.Error  = "The shared files could not be saved.";
            outcome.Status = 500;
        }

        LogMessage?.Invoke(this, $"[PWA] share target: {outcome.Saved.Count} saved, " +
            $"{outcome.Failed.Count} refused{(outcome.Error != null ? ", error: " + outcome.Error : string.Empty)}");

        await RespondAsync(context, outcome, wantsJson);
    }

    private async Task ProcessShareAsync(HttpListenerContext context, User? user, ShareOutcome outcome)
    {
        var request = context.Request;

        // A null user is refused with 401 before the body is read.
        if (user == null)
            throw new RequestRejectedException(401, "Sign in first.");
        if (!_config.AllowUpload)
            throw new RequestRejectedException(403, "Uploads are disabled on this server.");

        string contentType = request.ContentType ?? string.Empty;
        string? boundary = HttpHelpers.GetBoundary(contentType);
        // Both the media type and a boundary parameter are needed for the multipart reader.
        if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || boundary == null)
            throw new RequestRejectedException(415, "Expected a multipart/form-data share.");

        // The value returned by Require is used as the folder, so Upload on the resolved folder is
        // checked before any body is read.
        string folder = RequestAccess.Require(ResolveFolder(user), FilePermission.Upload);
        outcome.Folder = folder;

        // An encrypted share folder refuses the whole batch rather than file by file.
        if (_files.IsInsideEncryptedFolder(folder))
            throw new RequestRejectedException(403, "The share folder is inside an encrypted folder. Ask an administrator to change it.");

        long maxFile = _config.MaxUploadSize;
        // With MaxUploadSize at 100 MB, the body ceiling is 400 MB plus 1 MB: room for several
        // full-size files plus multipart overhead. Capping at long.MaxValue / 8 before multiplying
        // by 4 keeps the product from overflowing.
        long ceiling = maxFile > 0
            ? Math.Min(maxFile, long.MaxValue / 8) * 4 + 1024 * 1024
            : MaxBodyWhenUnlimited;

        // The body stays undisposed until the method ends, because each part is opened later
        // through body.Open inside the loop.
        using var body = await PwaMultipartBody.ReadAsync(request.InputStream, request.ContentLength64, boundary, ceiling);

        // Patterns for what the sharing app sends depend on the app, so collect it all and look.
        var fileParts = body.Parts.Where(p => p.FileName != null &&
            (p.Name.Equals("files", StringComparison.OrdinalIgnoreCase) ||
             p.Name.Equals("file", StringComparison.OrdinalIgnoreCase))).ToList();

        // Only the first non-file part for each field name is read. Values that are empty after
        // trimming are dropped.
        var shareTexts = new List<string>();
        foreach (var field in new[] { "title", "text", "url" })
        {
            var part = body.Parts.FirstOrDefault(p =>
                p.FileName == null && p.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            if (part == null) continue;

            string value = (await body.ReadTextAsync(part, MaxTextChars)).Trim();
            if (value.Length > 0) shareTexts.Add(value);
        }
        // Folder creation waits until a file has passed its size and name checks, so a share whose
        // files are all refused creates no folder.
        bool ensured = false;
        bool anyFile = false;

        // Names saved by this share, compared case-insensitively. UniqueName checks them alongside
        // what is on disk.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The index counts every file part, skipped empty ones included, and numbers the fallback
        // names from CleanName.
        int index = 0;
        foreach (var part in fileParts)
        {
            index++;
            // FileName can still be an empty string here, because the filter above only excludes
            // null.
            if (string.IsNullOrEmpty(part.FileName) && part.Length == 0)
                continue; // an <input type=file multiple> with nothing picked sends an empty part
            anyFile = true;

            // The short name appears in refusal reports; the cleaned name is what gets written.
            string displayName = ShortName(part.FileName);
            string cleanName   = CleanName(part.FileName, part.ContentType, index);

            // Passing a delegate means a part refused for its size or name is never opened.
            bool more = await TryStoreFileAsync(displayName, cleanName, part.Length, () => body.Open(part));
            // A false return means EnsureFolder failed and outcome.Error is already set.
            if (!more)
                break; // TryStoreFileAsync has set the overall refusal for the whole batch
        }

        // A share with text but no files is saved as a small text file.
        if (!anyFile && shareTexts.Count > 0)
        {
            // A title and url, for example, become "title\nurl\n" in a file named from the local
            // time.
            string txtName = $"Shared text {DateTime.Now:yyyy-MM-dd HH-mm-ss}.txt";
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", shareTexts) + "\n");
            await TryStoreFileAsync(txtName, txtName, bytes.Length,
                () => new MemoryStream(bytes, writable: false));
        }
        else if (!anyFile && outcome.Saved.Count == 0 && outcome.Failed.Count == 0)
        {
            // Reached when no file part had content and no text field had a value.
            throw new RequestRejectedException(400, "Nothing was shared.");
        }

        // What other tabs' listings say is now stale.
        if (outcome.Saved.Count > 0)
            _cache.InvalidatePath(folder);

        // Captures outcome, ensured, used, folder, maxFile and user from the enclosing method. It
        // returns true to go on with the next file and false to stop the batch. Per-file failures
        // are turned into entries in outcome.Failed rather than thrown.
        async Task<bool> TryStoreFileAsync(string displayName, string cleanName, long length, Func<Stream> open)
        {
            // With 60 file parts, the first 50 are processed and the other 10 are refused with
            // this message.
            if (outcome.Saved.Count + outcome.Failed.Count >= MaxFilesPerShare)
            {
                outcome.Failed.Add((displayName, $"Too many files in one share (the limit is {MaxFilesPerShare})."));
                return true;
            }

            try
            {
                // Uses the part's declared length, so the check happens before any bytes are
                // copied.
                if (maxFile > 0 && length > maxFile)
                    throw new InvalidOperationException($"Larger than the maximum upload size ({FormatBytes(maxFile)}).");

                // The name must pass both the path-safety check and the file service's
                // allowed-name rule.
                if (!PathGuard.IsSafeFileName(cleanName))
                    throw new InvalidOperationException("Invalid file name.");
                if (!_files.IsFileNameAllowed(cleanName, out var rejection))
                    throw new InvalidOperationException(rejection ?? "This file type is not allowed.");

                // Runs at most once per share, and only after the first file passes its checks.
                if (!ensured)
                {
                    try
                    {
                        EnsureFolder(folder);
                        ensured = true;
                    }
                    catch (RequestRejectedException ex)
                    {
                        outcome.Error  = ex.Message;
                        outcome.Status = ex.StatusCode;
                        return false; // later files in the batch would fail the same way
                    }
                }

                // UniqueName can throw InvalidOperationException, which the catch below records as
                // a refusal for this file only.
                string saved = UniqueName(folder, cleanName, used);
                string? fullPath = PathGuard.Combine(folder, saved);
                if (fullPath == null)
                    throw new InvalidOperationException("Invalid file name.");

                // Upload is checked on the exact target path, not just on the folder.
                RequestAccess.Require(fullPath, FilePermission.Upload);

                // The source is disposed even when saving throws. It stays null if open() itself
                // throws.
                Stream? source = null;
                try
                {
                    source = open();
                    await _files.SaveUploadedFileAsync(folder, saved, source);
                }
                finally
                {
                    if (source != null)
                        await source.DisposeAsync();
                }

                // Added only after a successful save, so a failed write leaves its name free for
                // later parts.
                used.Add(saved);
                outcome.Saved.Add(saved);
                // user is non-null here because ProcessShareAsync refused a null user at the
                // start.
                _fileHandlers.RecordExternalActivity("upload", fullPath, "Shared from another app", user.Username);
            }
            catch (RequestRejectedException ex)
            {
                outcome.Failed.Add((displayName, ex.Message));
                // ??= keeps the status of the first failure. RespondAsync uses it only when
                // nothing was saved.
                outcome.Status ??= ex.StatusCode;
            }
            catch (InvalidOperationException ex)
            {
                outcome.Failed.Add((displayName, ex.Message));
                outcome.Status ??= 400;
            }
            catch (UnauthorizedAccessException)
            {
                outcome.Failed.Add((displayName, "Access denied."));
                outcome.Status ??= 403;
            }
            catch (IOException ex)
            {
                // Only the reported text differs between the two cases; both map to 507.
                bool full = ex.Message.StartsWith("Storage full", StringComparison.OrdinalIgnoreCase);
                outcome.Failed.Add((displayName, full ? "The server's storage is full." : "The file could not be written."));
                outcome.Status ??= 507;
            }
            return true;
        }
    }

    // The configured share folder, moved under the user's root when the user
    // cannot reach it as configured.
    private string ResolveFolder(User user)
    {
        // Blank configuration, a value that cannot be normalized and the root all end up as the
        // default folder.
        string folder = PathGuard.NormalizeRelative(string.IsNullOrWhiteSpace(_config.ShareTargetFolder)
            ? DefaultShareFolder
            : _config.ShareTargetFolder) ?? DefaultShareFolder;
        if (folder == "/")
            folder = DefaultShareFolder;

        string root = user.RootPath;
        // A user with a non-root RootPath who cannot reach the folder as configured gets it placed
        // under that root. For example, root "/team" and the default folder give "/team/Shared
        // from phone" after normalization.
        if (!string.IsNullOrEmpty(root) && root != "/" && !user.CanAccessPath(folder))
        {
            string normalizedRoot = PathGuard.NormalizeRelative(root)
                ?? throw new RequestRejectedException(403, "Access denied.");
            folder = PathGuard.NormalizeRelative(normalizedRoot + folder)
                ?? throw new RequestRejectedException(400, "Invalid share folder.");
        }
        return folder;
    }

    // Creates the share folder the first time a share actually has a file for it.
    private void EnsureFolder(string folder)
    {
        // Walks the path one segment at a time from the root, creating each missing level in turn.
        var cur = "/";
        bool createdAny = false;
        foreach (var segment in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string next = PathGuard.Combine(cur, segment)
                ?? throw new RequestRejectedException(400, "Invalid share folder.");

            var existing = _files.GetFileInfo(next);
            if (existing == null)
            {
                try
                {
                    // CreateFolder permission is checked only for segments that do not exist yet;
                    // existing ones pass without it.
                    RequestAccess.Require(next, FilePermission.CreateFolder);
                }
                catch (RequestRejectedException)
                {
                    throw new RequestRejectedException(403,
                        "The folder '" + folder + "' does not exist yet and you are not allowed to create folders.");
                }
                _files.CreateFolder(cur, segment);
                createdAny = true;
            }
            else if (!existing.IsDirectory)
            {
                // A file sitting where a folder segment should be stops the batch with 409.
                throw new RequestRejectedException(409, $"'{next}' is a file, not a folder.");
            }

            cur = next;
        }

        if (createdAny)
        {
            // Both the folder and its parent listings change when a level is created. For example,
            // "/a/b" invalidates "/a/b" and "/a", and "/a" invalidates "/a" and "/".
            _cache.InvalidatePath(folder);
            int slash = folder.LastIndexOf('/');
            _cache.InvalidatePath(slash <= 0 ? "/" : folder[..slash]);
        }
    }

    /// <summary>
    /// Picks a name that is neither in use nor already listed by this same share
    /// (two picked files can share a name). "photo.jpg" becomes "photo (2).jpg".
    /// </summary>
    private string UniqueName(string folder, string name, HashSet<string> used)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext  = Path.GetExtension(name);
        // A dot-led name such as ".env" has an empty stem, so the whole name becomes the stem and
        // a duplicate turns into ".env (2)".
        if (stem.Length == 0)
        {
            stem = name;
            ext  = string.Empty;
        }

        // n = 1 tries the name unchanged; numbered candidates run from (2) to (999).
        for (int n = 1; n < 1000; n++)
        {
            var candidate = n == 1 ? name : $"{stem} ({n}){ext}";
            if (used.Contains(candidate))
                continue;

            var full = PathGuard.Combine(folder, candidate)
                ?? throw new InvalidOperationException("Invalid file name.");
            if (_files.GetFileInfo(full) == null)
                return candidate;
        }

        throw new InvalidOperationException("Too many files with the same name.");
    }

    // Sharing sheets hand over a name for what they send, which may include a
    // path. Keep what we show and write predictable.
    private static string ShortName(string? fileName)
    {
        // "C:\pics\a.jpg" becomes "a.jpg". A name over 80 characters keeps its first 77 followed
        // by "...".
        string value = (fileName ?? string.Empty).Replace('\\', '/');
        value = value[(value.LastIndexOf('/') + 1)..].Trim();
        if (value.Length == 0) value = "(unnamed file)";
        return value.Length > 80 ? value[..77] + "..." : value;
    }

    private static string CleanName(string? fileName, string? contentType, int index)
    {
        string value = (fileName ?? string.Empty).Replace('\\', '/');
        value = value[(value.LastIndexOf('/') + 1)..];
        // Because empty pieces are removed, runs of invalid characters collapse into one "_", and
        // leading or trailing ones vanish. Trailing dots are then trimmed.
        value = string.Join("_", value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');

        // The third part of a share, sent as image/jpeg with no usable name, becomes
        // "shared-<local time>-3.jpg".
        if (value.Length == 0 || value == "." || value == "..")
            value = $"shared-{DateTime.Now:yyyyMMdd-HHmmss}-{index}{ExtensionFor(contentType)}";

        // Keeps the extension when it is 20 characters or fewer, so the result is exactly 200
        // characters long.
        if (value.Length > 200)
        {
            string ext = Path.GetExtension(value);
            if (ext.Length > 20) ext = string.Empty;
            value = value[..(200 - ext.Length)] + ext;
        }
        return value;
    }

    private static string ExtensionFor(string? contentType)
    {
        // Parameters such as "; charset=" are cut off first. Unknown types get no extension.
        string ct = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        return ct switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/heic" => ".heic",
            "image/heif" => ".heif",
            "video/mp4" => ".mp4",
            "video/quicktime" => ".mov",
            "video/webm" => ".webm",
            "audio/mpeg" => ".mp3",
            "audio/mp4" => ".m4a",
            "application/pdf" => ".pdf",
            "text/plain" => ".txt",
            _ => string.Empty
        };
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;
        // 104857600 gives "100 MB" and 1536 gives "1.5 KB". Values stop climbing at TB.
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }

    // Reports the outcome: JSON when the client asks for it, otherwise a result
    // cookie and a redirect to the file list.
    private async Task RespondAsync(HttpListenerContext context, ShareOutcome outcome, bool wantsJson)
    {
        var response = context.Response;
        int saved = outcome.Saved.Count;

        if (wantsJson)
        {
            // The reply is 200 if anything was saved, even when other files were refused.
            // Otherwise it is the first recorded status, or 400.
            response.StatusCode = saved > 0 ? 200 : (outcome.Status ?? 400);
            await HttpHelpers.SendJsonAsync(response, new
            {
                success = saved > 0,
                error = outcome.Error ?? (outcome.Failed.Count > 0 ? "Some files were not saved." : "Saved."),
                result = new
                {
                    folder = outcome.Folder,
                    files = outcome.Saved,
                    failed = outcome.Failed.Select(f => new { name = f.Name, reason = f.Reason }).ToList()
                }
            });
            return;
        }

        // Holds up to 8 failures, with names cut to 80 characters and reasons cut to 140. "more"
        // counts the rest.
        SetResultCookie(context, new Dictionary<string, object?>
        {
            ["saved"]  = saved,
            ["dir"]    = outcome.Folder,
            ["failed"] = outcome.Failed.Take(8).Select(f => new[] { Truncate(f.Name, 80), Truncate(f.Reason, 140) }).ToList(),
            ["more"]   = Math.Max(0, outcome.Failed.Count - 8),
            ["error"]  = outcome.Error == null ? null : Truncate(outcome.Error, 200)
        });

        response.StatusCode = 303;
        // The redirect lands on the share folder's listing, and shared=1 tells the page to look
        // for the cookie.
        response.RedirectLocation = outcome.Folder != null
            ? "/?path=" + Uri.EscapeDataString(outcome.Folder) + "&shared=1"
            : "/?shared=1";
        response.Headers["Cache-Control"] = "no-store";
        response.Close();
    }

    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so the result is exactly max characters long.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length > max ? value[..(max - 1)] + "…" : value;

    private static void SetResultCookie(HttpListenerContext context, Dictionary<string, object?> payload,
        int maxAgeSeconds = 120)
    {
        string json = JsonSerializer.Serialize(payload);
        // The JSON is escaped because its quotes, commas and semicolons cannot appear in a cookie
        // value as they are.
        string escaped = Uri.EscapeDataString(json);

        // A cookie is small; drop the failure list before anything else if it won't fit.
        if (escaped.Length > 3400)
        {
            // Only the failure list is dropped; the rest of the payload is kept as it is.
            payload.Remove("failed");
            escaped = Uri.EscapeDataString(JsonSerializer.Serialize(payload));
        }

        // The default lifetime is 120 seconds. Secure is added only when the request itself came
        // in securely.
        string value = $"{ResultCookie}={escaped}; Path=/; Max-Age={maxAgeSeconds}; SameSite=Lax";
        if (HttpHelpers.IsSecureRequest(context.Request))
            value += "; Secure";

        // Using Add emits this as its own Set-Cookie header.
        context.Response.Headers.Add("Set-Cookie", value);
    }

    /// <summary>
    /// One instance per share request: ProcessShareAsync writes to it, and HandleShareTargetAsync
    /// passes it to RespondAsync.
    /// </summary>
    private sealed class ShareOutcome
    {
        public List<string> Saved { get; } = new();
        public List<(string Name, string Reason)> Failed { get; } = new();
        public string? Folder { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Holds the batch error's status or the first per-file failure's status, and stays null
        /// when nothing failed.
        /// </summary>
        public int? Status { get; set; }
    }
}
