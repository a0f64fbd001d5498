using System;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using FileServerLib.Services;
using FileServerLib.Models;
using FileServerLib.Http;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Entry point for everything under /public/ and for the owner's link management API. Download,
    /// view and upload links share the lookup, throttling, owner and IP checks here and then part
    /// ways by kind.
    /// </summary>
    public class PublicLinkHandlers
    {
        private readonly FileSystemService _fileService;
        private readonly PublicLinkService _publicLinkService;
        private readonly FileServerConfig _config;
        private readonly EncryptedFolderService _encryptedFolderService;
        private readonly UserManager _userManager;
        private readonly DropboxHandlers _dropbox;
        private readonly PublicViewHandlers _viewer;
        private readonly PublicLinkSessions _sessions = new PublicLinkSessions();

        // Optional collaborators attached by FileServer once the rest of the
        // stack exists; every public-link path works without them (they are
        // null in the unit tests, which construct this class directly).
        private LinkAccessLog? _accessLog;
        private ServerEventHub? _events;
        private QuotaService? _quota;
        private PathPermissionService? _rbac;
        private CacheService? _cache;

        /// <summary>How many wrong passwords are allowed before the source IP waits.</summary>
        private const int FreePasswordAttempts = 5;
        /// <summary>How many requests for unknown or unavailable link ids a source IP may make before it waits.</summary>
        private const int FreeUnknownLinkAttempts = 30;

        /// <summary>Most bytes a single uploaded file may contain when the link creator doesn't say otherwise.</summary>
        internal const long DefaultMaxFileBytes = 100L * 1024 * 1024;
        /// <summary>Most bytes a whole request may carry when the link creator doesn't say otherwise.</summary>
        internal const long DefaultMaxTotalBytes = 1024L * 1024 * 1024;
        /// <summary>Most files one request may upload when the link creator doesn't say otherwise.</summary>
        internal const int DefaultMaxFiles = 20;
        /// <summary>How long an upload link lives when the creator doesn't pick an expiry.</summary>
        internal const int DefaultUploadLinkDays = 30;

        /// <summary>Absolute ceiling for maxTotalBytes, no matter what the creator (or API) asks for.</summary>
        internal const long HardMaxTotalBytes = 1L * 1024 * 1024 * 1024 * 1024;  // 1 TiB
        /// <summary>Absolute ceiling for maxFiles.</summary>
        internal const int HardMaxFiles = 10000;
        /// <summary>Most entries accepted for allowed/blocked extensions is 50.</summary>
        internal const int MaxExtensionEntries = 50;
        /// <summary>Longest accepted link title, in characters.</summary>
        internal const int MaxTitleLength = 100;
        /// <summary>Longest accepted link password.</summary>
        private const int MaxLinkPasswordLength = 256;

        static readonly TimeSpan AccessEventInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Keys are "clientIp|linkId" and values hold the last time a link.accessed event went out
        /// for that pair.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _accessEventGate =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Extensions a link preview card may show as its image
        /// (see <see cref="FindPreviewImage"/>).
        /// </summary>
        internal static readonly HashSet<string> PreviewImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp"
        };

        /// <summary>
        /// Most image bytes a preview card is willing to serve. Link previewers
        /// fetch a small thumbnail; a malicious or accidental huge asset would
        /// otherwise be decoded by every platform that unfurls the link.
        /// </summary>
        internal const long MaxPreviewImageBytes = 8L * 1024 * 1024;

        public PublicLinkHandlers(
            FileSystemService fileService,
            PublicLinkService publicLinkService,
            FileServerConfig config,
            EncryptedFolderService encryptedFolderService,
            UserManager? userManager = null)
        {
            _fileService = fileService;
            _publicLinkService = publicLinkService;
            _config = config;
            _encryptedFolderService = encryptedFolderService;
            _userManager = userManager;
            _dropbox = new DropboxHandlers(this);
            _viewer = new PublicViewHandlers(this);
            // Removing a link also revokes its upload sessions, so a drop page that is still open
            // loses access as soon as the link goes.
            _publicLinkService.LinkRemoved += _sessions.RevokeLink;
        }

        /// <summary>Hook up the access log, event hub, quotas and RBAC. Called by <see cref="FileServer"/>.</summary>
        public void AttachLinks(LinkAccessLog accessLog, ServerEventHub? events, QuotaService? quota,
            PathPermissionService? rbac, CacheService? cache)
        {
            _accessLog = accessLog;
            _events = events;
            _quota = quota;
            _rbac = rbac;
            _cache = cache;

            // The log file of a removed link is deleted along with the link.
            _publicLinkService.LinkRemoved += accessLog.Delete;

            // Upgrade: logs written before cleanup existed (or by an older build)
            // may belong to links that are long gone. Sweep once in the
            // background so a huge d/ directory can't hold up startup.
            _ = Task.Run(() =>
            {
                try
                {
                    // The id list is taken once when the sweep starts. The sweep works from that
                    // list and does not block the call that attached it.
                    accessLog.PruneOrphans(_publicLinkService.GetAllLinkIds());
                }
                catch
                {
                    // best effort - stale logs are waste, not corruption
                }
            });
        }

        /// <summary>
        /// These accessors expose the collaborators to the drop-box and viewer handlers, which
        /// receive this instance.
        /// </summary>
        internal FileSystemService FileService => _fileService;
        internal PublicLinkService Links => _publicLinkService;
        internal FileServerConfig Config => _config;
        internal EncryptedFolderService? EncryptedFolders => _encryptedFolderService;
        internal PublicLinkSessions Sessions => _sessions;
        internal QuotaService? Quota => _quota;
        internal PathPermissionService? Rbac => _rbac;
        internal CacheService? Cache => _cache;

        /// <summary>The site name shown in page titles and share cards.</summary>
        internal string ServerTitle => string.IsNullOrWhiteSpace(_config.Title)
            ? "File Server"
            : _config.Title;

        public async Task HandlePublicLinkAccessAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url?.AbsolutePath ?? "";
            // Examples: "/public/abc" gives id "abc" with no sub-route, and "/public/abc/Upload/"
            // gives id "abc" with sub-route "upload". Only the sub-route is lowercased, so link
            // ids are matched exactly as given. A path outside /public/ yields an empty id.
            var remainder = path.StartsWith("/public/", StringComparison.OrdinalIgnoreCase)
                ? path.Substring("/public/".Length).Trim('/')
                : string.Empty;

            var linkId = remainder;
            var sub = string.Empty;
            var slash = remainder.IndexOf('/');
            if (slash >= 0)
            {
                linkId = remainder.Substring(0, slash);
                sub = remainder.Substring(slash + 1).Trim('/').ToLowerInvariant();
            }

            // Only the upload route is called by script; every other link route
            // is fetched by browsers expecting HTML, errors included.
            var wantsJson = sub == "upload";
            // A token in the query string wins over the X-Unlock-Token header.
            var token = request.QueryString["unlockToken"] ?? request.Headers["X-Unlock-Token"];
            var clientIp = ClientIp.Get(request);
            var userAgent = request.UserAgent;

            // Guessing link ids is throttled per source IP.
            var throttle = LoginThrottle.Shared;
            // The "plip:" prefix keeps this id-guessing counter apart from the per-link password
            // counters, which use "pl:". The check runs before the link lookup, so a blocked
            // source learns nothing more about link ids. Nothing in this method records a success
            // for this key.
            var pressureKey = "plip:" + clientIp;
            if (throttle.IsBlocked(pressureKey, out var pressureWait))
            {
                await SendTooManyAttemptsAsync(context, pressureWait, wantsJson);
                return;
            }

            var link = _publicLinkService.GetLinkAnyState(linkId);
            // Upload sub-routes only exist on upload links, raw only on
            // view-only links and preview only on download links; anything
            // else is answered like an ordinary 404.
            var validSub = sub.Length == 0 || sub == "upload" || sub == "raw" || sub == "preview";
            // A sub-route used on the wrong link kind is also counted as a failed guess, just like
            // an unknown id.
            if (link == null
                || !validSub
                || !link.IsKnownKind
                || (sub == "upload" && !link.IsUpload)
                || (sub == "raw" && !link.IsView)
                || (sub == "preview" && (link.IsUpload || link.IsView)))
            {
                throttle.RecordFailure(pressureKey, FreeUnknownLinkAttempts);
                await SendNotFoundAsync(context, wantsJson);
                return;
            }

            // Closed upload links get their own page further down; every other
            // closed link looks like one that never existed.
            if (!link.IsValid() && !link.IsUpload)
            {
                LogDenied(link.Id, clientIp, userAgent, link.IsExpired() ? "expired" : "limit_reached");
                throttle.RecordFailure(pressureKey, FreeUnknownLinkAttempts);
                await SendNotFoundAsync(context, wantsJson);
                return;
            }

            // Upload links are checked through IsUploadTargetStillAllowed, so a target folder that
            // was deleted or moved into an encrypted area also closes the link.
            if (!IsLinkOwnerStillAllowed(link))
            {
                LogDenied(link.Id, clientIp, userAgent, "owner_not_allowed");
                throttle.RecordFailure(pressureKey, FreeUnknownLinkAttempts);
                await SendNotFoundAsync(context, wantsJson);
                return;
            }

            // A link whose stored path no longer normalizes, points at the root, or falls in a
            // reserved area is answered 404. Unlike the failures above, this neither logs nor
            // counts against the throttle.
            var normalizedPath = PathGuard.NormalizeRelative(link.FilePath);
            if (normalizedPath == null || normalizedPath == "/" || PathGuard.IsReserved(normalizedPath))
            {
                await SendNotFoundAsync(context, wantsJson);
                return;
            }

            var call = new PublicLinkCall
            {
                Context = context,
                Link = link,
                LinkId = linkId,
                CanonicalPath = normalizedPath,
                ClientIp = clientIp,
                UserAgent = userAgent,
            };

            // IP restriction is an access rule like the password - enforce it
            // before anything else so the link can't be probed from elsewhere.
            if (!string.IsNullOrWhiteSpace(link.AllowedIp) && !IpMatches(link.AllowedIp, clientIp))
            {
                LogAccess(call, "denied", "ip_restricted");
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                if (wantsJson)
                {
                    await SendJsonErrorAsync(context.Response, (int)HttpStatusCode.Forbidden, "This link is restricted to a specific IP address.", "ip_restricted");
                }
                else
                {
                    var html = PublicLinkPages.Error("Access Denied", "This share link is restricted to a specific IP address.", "Your current network is not authorized for this link.");
                    await HttpHelpers.SendHtmlAsync(context.Response, html);
                }
                return;
            }

            // Link previews are metadata, not downloads: messenger bots and
            // search crawlers fetch every URL pasted in chat or a search result,
            // and handing them the page would consume a limited link's capped
            // accesses before the real recipient ever opens it. Answer them with
            // a card instead - decided on the request itself, not on the device.
            if (sub.Length == 0
                && request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && PublicLinkPages.IsLinkUnfurler(userAgent))
            {
                await ServePreviewPageAsync(call);
                return;
            }

            // The card's thumbnail loads from its own URL.
            if (sub == "preview")
            {
                await HandlePreviewImageAsync(call);
                return;
            }

            if (link.IsUpload)
            {
                // Uploaders still get a real "this link is closed" page: they
                // just lost their chance to drop files, and they know it.
                if (!link.IsValid())
                {
                    var visit = link.IsExpired() ? "expired" : "limit_reached";
                    LogAccess(call, "denied", visit);
                    var message = link.IsExpired() ? "This upload link has expired." : "This upload link has reached its limit and cannot take more files.";
                    context.Response.StatusCode = (int)HttpStatusCode.Gone;
                    if (wantsJson)
                    {
                        await SendJsonErrorAsync(context.Response, (int)HttpStatusCode.Gone, message, visit);
                    }
                    else
                    {
                        await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Error("Link Closed", message, "Ask the person who sent you this link for a new one."));
                    }
                    return;
                }

                if (sub == "upload")
                {
                    await _dropbox.HandleUploadAsync(call);
                }
                else
                {
                    await ServeUploadPageAsync(call);
                }
                return;
            }

            if (link.IsView)
            {
                if (sub == "raw")
                {
                    await _viewer.HandleRawAsync(call);
                }
                else
                {
                    await _viewer.ServePageAsync(call);
                }
                return;
            }

            await ServeDownloadAsync(call, token);
        }

        private async Task ServeUploadPageAsync(PublicLinkCall call)
        {
            var link = call.Link;
            string? sessionToken = null;

            // A link without a password serves the page directly, with no session token.
            if (!string.IsNullOrEmpty(link.Password))
            {
                var (authorized, _) = await GatePasswordAsync(
                    call,
                    string.IsNullOrWhiteSpace(link.Title) ? "File request" : link.Title!,
                    "This upload link is protected with a password",
                    "Unlock");
                if (!authorized)
                {
                    return;
                }

                // A short-lived session authorizes the XHR uploads that follow,
                // so the password itself rides along only once.
                sessionToken = _sessions.Issue(call.LinkId, "upload", TimeSpan.FromHours(2));
            }

            PublicLinkPages.NoStore(call.Response);
            call.Response.StatusCode = (int)HttpStatusCode.OK;
            await HttpHelpers.SendHtmlAsync(call.Response, _dropbox.BuildPage(call, sessionToken));
        }

        private async Task ServeDownloadAsync(PublicLinkCall call, string? unlockToken)
        {
            var context = call.Context;
            var linkId = call.LinkId;
            var canonicalPath = call.CanonicalPath;

            var (authorized, suppliedPassword) = await GatePasswordAsync(
                call,
                Path.GetFileName(canonicalPath),
                "This file is protected with a password",
                "Unlock & Download");
            if (!authorized)
            {
                return;
            }

            // The password gate runs before the file check, and both run before any access is
            // consumed. A wrong password, a missing prompt or a vanished file therefore never uses
            // up one of a limited link's accesses.
            var fullPath = _fileService.GetFullPath(canonicalPath);
            if (!File.Exists(fullPath))
            {
                LogAccess(call, "denied", "not_found");
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Error("File Not Found", "The requested file could not be found.", "The file may have been moved or deleted."));
                return;
            }

            // An unlimited link attributes each 206 continuation to the byte
            // request that started the transfer, so resumes and scrubbing
            // neither count the file again nor draw a fresh access miss.
            var limitedLink = call.Link.MaxAccessCount.HasValue;
            // For an unlimited link, a range continuation only has to find the link still live,
            // and so does a .task board view on any link; every other request, including the first
            // byte request and any download on a limited link, goes through TryConsumeAccess. A
            // limited link takes this shortcut only for the board view, so each of its downloads
            // is weighed against the cap.
            var countsAgainstLimit = !limitedLink && RangeResponder.IsContinuationRequest(context.Request);
            var isBoardView = Path.GetExtension(fullPath).Equals(".task", StringComparison.OrdinalIgnoreCase)
                && context.Request.QueryString["download"] != "1";
            // A continuation wouldn't bump anything - but if the creator revoked
            // the link mid-transfer the download should stop with it.
            var accepted = (countsAgainstLimit || isBoardView)
                ? _publicLinkService.GetLink(linkId) != null
                : _publicLinkService.TryConsumeAccess(linkId);
            if (!accepted)
            {
                LogAccess(call, "denied", "limit_reached");
                context.Response.StatusCode = (int)HttpStatusCode.Gone;
                await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Error("Link Expired", "This link has expired or reached its download limit.", "Ask the owner of the file for a new link."));
                return;
            }

            var fileInfo = new FileInfo(fullPath);
            var mimeType = MimeTypeService.GetMimeType(fileInfo.Extension);

            // Adding download=1 to the URL skips the board and serves the raw .task file through
            // the normal download path below.
            if (fileInfo.Extension.Equals(".task", StringComparison.OrdinalIgnoreCase) && context.Request.QueryString["download"] != "1")
            {
                string rawJson;
                try
                {
                    rawJson = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);
                    // If the file can't be read or isn't valid JSON, an empty default board named
                    // after the file is shown instead of an error.
                    try { JsonDocument.Parse(rawJson); }
                    catch { rawJson = TaskHandlers.CreateDefaultBoard(Path.GetFileNameWithoutExtension(fullPath)); }
                }
                catch { rawJson = TaskHandlers.CreateDefaultBoard(Path.GetFileNameWithoutExtension(fullPath)); }

                var currentUrlPath = context.Request.Url?.AbsolutePath ?? $"/public/{linkId}";
                var taskDownloadUrl = currentUrlPath + "?download=1";
                if (!string.IsNullOrEmpty(suppliedPassword))
                    taskDownloadUrl += "&password=" + Uri.EscapeDataString(suppliedPassword);
                var urlUnlockToken = context.Request.QueryString["unlockToken"];
                if (!string.IsNullOrEmpty(urlUnlockToken))
                    taskDownloadUrl += "&unlockToken=" + Uri.EscapeDataString(urlUnlockToken);

                // The file name is HTML-encoded before it goes into the page.
                var safeName = WebUtility.HtmlEncode(fileInfo.Name);
                var taskHtml = TaskHandlers.BuildKanbanHtml(safeName, rawJson, "\"\"", false, taskDownloadUrl);
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.ContentType = "text/html; charset=utf-8";
                var taskHtmlBytes = Encoding.UTF8.GetBytes(taskHtml);
                // The length is the count of UTF-8 bytes, not string characters, so non-ASCII
                // names and text still match Content-Length.
                context.Response.ContentLength64 = taskHtmlBytes.Length;
                await context.Response.OutputStream.WriteAsync(taskHtmlBytes);
                context.Response.Close();
                // Opening Kanban is a read, not a counted download - logged so
                // the record shows what happened, published so the file isn't
                // reported downloaded by a mere view.
                LogAccess(call, "view", "ok", taskHtmlBytes.Length);
                PublishAccessed(call, "view", taskHtmlBytes.Length);
                return;
            }

            if (_encryptedFolderService != null)
            {
                var encryptedAncestorPath = _encryptedFolderService.FindEncryptedAncestor(canonicalPath);
                if (encryptedAncestorPath != null)
                {
                    byte[]? encKey = null;
                    // Only a key obtained from the request's unlock token is used. With no key,
                    // the file is served by the paths below.
                    if (!string.IsNullOrWhiteSpace(unlockToken) && _encryptedFolderService.TryGetKeyFromToken(unlockToken, encryptedAncestorPath, out var tokenKey) && tokenKey != null)
                        encKey = tokenKey;

                    if (encKey != null)
                    {
                        context.Response.ContentType = mimeType;
                        context.Response.Headers.Add("Content-Disposition", HttpHelpers.BuildContentDisposition("attachment", fileInfo.Name));
                        HttpHelpers.ApplyUserContentSafety(context.Response, fileInfo.Name);
                        // No Content-Length is set for decrypted output, so the response is sent
                        // chunked.
                        context.Response.SendChunked = true;
                        // The ciphertext is opened with FileShare.Read, so other readers can still
                        // open the file while it streams.
                        await using var cipherStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                        var counting = new CountingStream(context.Response.OutputStream);
                        var ok = await EncryptedFolderService.DecryptToStreamAsync(cipherStream, encKey, counting);
                        if (ok)
                        {
                            context.Response.Close();
                            LogAccess(call, "download", "ok", counting.Count);
                            PublishAccessed(call, "download", counting.Count);
                            return;
                        }
                        // Decryption failed safely before emitting plaintext: fall through and serve the ciphertext as opaque bytes.
                    }
                }
            }

            // Limited links skip the shared responder and always send the whole file with a
            // Content-Length. Each request is then one full, counted access, and no partial range
            // can be fetched without spending one.
            if (!limitedLink)
            {
                // Unlimited links serve through the shared responder - resume,
                // vault safety headers, IPv6/IDN-safe Content-Disposition - and
                // credit exactly the bytes that left the process.
                var served = await RangeResponder.ServeFileAsync(
                    context, fullPath, fileInfo.Name, mimeType,
                    forceAttachment: false, cacheControl: "private, max-age=0, must-revalidate");
                // Only a transfer the responder reports as a download is logged as "ok" and
                // published. Range chunks and 304 revalidations are logged only, and any other
                // outcome leaves no log entry.
                if (served.CountsAsDownload)
                {
                    LogAccess(call, "download", "ok", served.BytesSent);
                    PublishAccessed(call, "download", served.BytesSent);
                }
                else if (served.StatusCode == 206 || served.StatusCode == 304)
                {
                    // Resume chunk or revalidation - logged, not counted, not notified.
                    LogAccess(call, "download", served.StatusCode == 304 ? "not_modified" : "range", served.BytesSent);
                }
                return;
            }

            using var stream = File.OpenRead(fullPath);
            context.Response.ContentType = mimeType;
            context.Response.ContentLength64 = stream.Length;
            context.Response.Headers.Add("Content-Disposition", HttpHelpers.BuildContentDisposition("attachment", fileInfo.Name));
            HttpHelpers.ApplyUserContentSafety(context.Response, fileInfo.Name);

            // Only bytes that actually left the process credit the access log:
            // an aborted transfer shows "aborted" with the bytes it managed.
            var output = new CountingStream(context.Response.OutputStream);
            var result = "ok";
            // The log entry is written in finally, so it records both finished and broken
            // transfers. The exception is rethrown after logging, which means PublishAccessed
            // below runs only for a completed copy.
            try
            {
                await stream.CopyToAsync(output);
            }
            catch
            {
                result = "aborted";
                throw;
            }
            finally
            {
                LogAccess(call, "download", result, output.Count);
            }

            // The log entry is written before the response is closed, while the event is published
            // only after the close and only when the whole copy succeeded.
            context.Response.Close();
            PublishAccessed(call, "download", output.Count);
        }

        /// <summary>
        /// Runs the per-link password check shared by every link kind (download,
        /// view, upload): lockout first, then the supplied password. Answers the
        /// request itself and reports false whenever the caller must stop.
        /// </summary>
        internal async Task<(bool Authorized, string? Password)> GatePasswordAsync(
            PublicLinkCall call, string subject, string subtitle, string buttonText)
        {
            var link = call.Link;
            if (string.IsNullOrEmpty(link.Password))
            {
                return (true, null);
            }

            var context = call.Context;

            // Wrong guesses are throttled per link and source IP.
            var throttle = LoginThrottle.Shared;
            // This key is built the same way in AuthorizeUploadAsync, so wrong guesses on the
            // upload page and on the XHR upload route share one counter per link and source IP.
            var throttleKey = "pl:" + call.LinkId + ":" + call.ClientIp;
            // The lockout is checked before the body is read or the password verified. A blocked
            // client gets 429 without its guess being tested at all.
            if (throttle.IsBlocked(throttleKey, out var retryAfter))
            {
                await SendTooManyAttemptsAsync(context, retryAfter, wantsJson: false);
                return (false, null);
            }

            var supplied = await ReadSuppliedPasswordAsync(context.Request);
            // When no password was supplied at all, which is the normal first visit, the prompt is
            // shown without recording a failure. Only an actual wrong password counts toward the
            // lockout.
            if (string.IsNullOrEmpty(supplied))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Password(ServerTitle, subject, false, subtitle, buttonText, PreviewTagsFor(call)));
                return (false, null);
            }

            if (!_publicLinkService.VerifyPassword(call.LinkId, supplied))
            {
                throttle.RecordFailure(throttleKey, FreePasswordAttempts);
                LogAccess(call, "password_failed", "wrong_password");
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Password(ServerTitle, subject, true, subtitle, buttonText, PreviewTagsFor(call)));
                return (false, null);
            }

            // A correct password clears this link and IP's failure count.
            throttle.RecordSuccess(throttleKey);
            return (true, supplied);
        }

        /// <summary>
        /// The file an image-preview card of <paramref name="call"/>'s link would
        /// show: a non-encrypted image file within the size cap. Null when the
        /// link has an access rule a stranger or crawler could bypass (password,
        /// download limit, IP rule), when it is no longer valid, or when the
        /// path is not a servable image.
        /// </summary>
        internal string? FindPreviewImage(PublicLinkCall call)
        {
            var link = call.Link;
            // Any of these rules would let a preview reveal a file that a visitor could not fetch
            // through the link itself.
            if (link.IsUpload || link.IsView || !string.IsNullOrEmpty(link.Password)
                || link.MaxAccessCount.HasValue || !string.IsNullOrWhiteSpace(link.AllowedIp) || !link.IsValid())
            {
                return null;
            }
            if (!PreviewImageExtensions.Contains(Path.GetExtension(call.CanonicalPath)))
            {
                return null;
            }
            if (_encryptedFolderService != null && _encryptedFolderService.FindEncryptedAncestor(call.CanonicalPath) != null)
            {
                return null;
            }

            try
            {
                var fullPath = _fileService.GetFullPath(call.CanonicalPath);
                var info = new FileInfo(fullPath);
                // For example, a 9 MB .png exceeds the 8 MB cap and yields no preview image, and a
                // path that is missing or unreadable yields none as well.
                return info.Exists && info.Length <= MaxPreviewImageBytes ? fullPath : null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }

        private PublicLinkPages.LinkPreview BuildPreviewFor(PublicLinkCall call)
        {
            var baseUrl = HttpHelpers.GetBaseUrl(call.Request);
            // The card advertises an image URL only when the preview route would actually serve
            // one, so previewers aren't pointed at a 404.
            var imageUrl = FindPreviewImage(call) != null
                ? $"{baseUrl.TrimEnd('/')}/public/{call.Link.Id}/preview"
                : null;
            return PublicLinkPages.BuildPreview(call.Link, Path.GetFileName(call.CanonicalPath), ServerTitle, baseUrl, imageUrl);
        }

        /// <summary>
        /// Preview (og:) tags for any password prompt, so a messenger that
        /// unfurls the URL shows the same card even on a protected link.
        /// </summary>
        internal string PreviewTagsFor(PublicLinkCall call)
        {
            return PublicLinkPages.PreviewTags(BuildPreviewFor(call), ServerTitle);
        }

        /// <summary>
        /// Answers a link unfurler with the share card's preview metadata: 200,
        /// no password prompt, never counted against a limited link and never
        /// published to the event hub. If the reader opens the same URL in a
        /// browser it gets the normal page.
        /// </summary>
        private async Task ServePreviewPageAsync(PublicLinkCall call)
        {
            var response = call.Response;
            var preview = BuildPreviewFor(call);
            // A preview fetch is not a counted hit, but it is still logged so
            // the record shows the card being unfurled.
            LogAccess(call, "view", "preview");
            PublicLinkPages.NoStore(response);
            response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            response.StatusCode = (int)HttpStatusCode.OK;
            await HttpHelpers.SendHtmlAsync(response, PublicLinkPages.PreviewPage(preview, ServerTitle));
        }

        /// <summary>
        /// Serves the card's thumbnail: the image <see cref="FindPreviewImage"/>
        /// found. Logged as a preview fetch, never counted against the link and
        /// never published as a download.
        /// </summary>
        private async Task HandlePreviewImageAsync(PublicLinkCall call)
        {
            var context = call.Context;
            var method = call.Request.HttpMethod;
            // The method is checked before the file lookup. A non-GET request is answered 405 even
            // when the link has no preview image.
            if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && !method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Headers["Allow"] = "GET, HEAD";
                context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                context.Response.Close();
                return;
            }

            var fullPath = FindPreviewImage(call);
            if (fullPath == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                return;
            }

            var fileName = Path.GetFileName(fullPath);
            LogAccess(call, "view", "preview_image");
            // Thumbnails are still user files: keep search engines from turning
            // the preview endpoint into a public image index.
            context.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            // forceAttachment keeps the thumbnail from being rendered inline when its URL is
            // opened directly.
            await RangeResponder.ServeFileAsync(context, fullPath, fileName,
                MimeTypeService.GetMimeType(Path.GetExtension(fileName)),
                forceAttachment: true,
                cacheControl: "private, max-age=0, must-revalidate");
        }

        /// <summary>
        /// Decides whether an upload request may proceed: either it carries a
        /// session issued after the password was verified, or it supplies the
        /// password itself in the X-Link-Password header.
        /// </summary>
        internal async Task<bool> AuthorizeUploadAsync(PublicLinkCall call)
        {
            var link = call.Link;
            if (string.IsNullOrEmpty(link.Password))
            {
                return true;
            }

            var request = call.Request;
            var token = request.Headers["X-Link-Token"];
            // A valid session is accepted before the lockout check, so an uploader already
            // unlocked through the page keeps working while stray password guesses from the same
            // IP are throttled.
            if (!string.IsNullOrEmpty(token) && _sessions.IsValid(token, call.LinkId, "upload"))
            {
                return true;
            }

            var throttle = LoginThrottle.Shared;
            var throttleKey = "pl:" + call.LinkId + ":" + call.ClientIp;
            if (throttle.IsBlocked(throttleKey, out var retryAfter))
            {
                await SendTooManyAttemptsAsync(call.Context, retryAfter, wantsJson: true);
                return false;
            }
            var supplied = request.Headers["X-Link-Password"];
            if (string.IsNullOrEmpty(supplied))
            {
                // The message and code distinguish a request that never had a session from one
                // whose token is no longer accepted. Both cases answer 401 here.
                await SendJsonErrorAsync(call.Response, (int)HttpStatusCode.Unauthorized,
                    string.IsNullOrEmpty(token)
                        ? "This link needs a password. Open the link page and enter it first."
                        : "Your session has expired. Please reload the page and enter the password again.",
                    string.IsNullOrEmpty(token) ? "password_required" : "session_expired");
                return false;
            }

            if (!_publicLinkService.VerifyPassword(call.LinkId, supplied))
            {
                throttle.RecordFailure(throttleKey, FreePasswordAttempts);
                LogAccess(call, "password_failed", "wrong_password");
                await SendJsonErrorAsync(call.Response, (int)HttpStatusCode.Unauthorized, "Incorrect password.", "wrong_password");
                return false;
            }

            throttle.RecordSuccess(throttleKey);
            return true;
        }

        /// <summary>
        /// Answers 429 with a Retry-After header, as JSON or as an HTML page.
        /// </summary>
        private async Task SendTooManyAttemptsAsync(HttpListenerContext context, int retryAfterSeconds, bool wantsJson)
        {
            context.Response.StatusCode = (int)HttpStatusCode.TooManyRequests;
            // A wait of zero or less is still sent as 1 second, so the header always holds a
            // positive number.
            context.Response.Headers["Retry-After"] = Math.Max(1, retryAfterSeconds).ToString();
            if (wantsJson)
            {
                await SendJsonErrorAsync(context.Response, (int)HttpStatusCode.TooManyRequests,
                    "Too many attempts. Please wait a little while before trying again.", "too_many_attempts");
            }
            else
            {
                await HttpHelpers.SendHtmlAsync(context.Response, PublicLinkPages.Error("Too many attempts",
                    "Please wait a little while before trying again.", "Too many attempts were made from your network."));
            }
        }

        private static async Task SendNotFoundAsync(HttpListenerContext context, bool wantsJson)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            if (wantsJson)
            {
                await SendJsonErrorAsync(context.Response, (int)HttpStatusCode.NotFound, "This link doesn't exist or has expired.", "not_found");
                return;
            }

            var html = PublicLinkPages.Error("Link Not Found", "This link doesn't exist or has expired.", "The link you're trying to access is no longer available.");
            await HttpHelpers.SendHtmlAsync(context.Response, html);
        }

        /// <summary>
        /// The same text goes out under both "message" and "error", so clients reading either field
        /// get it.
        /// </summary>
        internal static async Task SendJsonErrorAsync(HttpListenerResponse response, int status, string message, string code)
        {
            response.StatusCode = status;
            await response.SendJsonAsync(new
            {
                success = false,
                message,
                error = message,
                code
            });
        }

        internal static async Task<string?> ReadSuppliedPasswordAsync(HttpListenerRequest request)
        {
            // The password is looked for in this order: the X-Link-Password header, then a POST
            // body of at most 8 KB (a JSON object's string "password" field, or any other content
            // type parsed as form data), and finally the "password" query value. An empty value at
            // any step falls through to the next.
            var header = request.Headers["X-Link-Password"];
            if (!string.IsNullOrEmpty(header))
            {
                return header;
            }

            if (request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) && request.HasEntityBody)
            {
                try
                {
                    using var reader = new StreamReader(HttpHelpers.OpenBoundedBody(request, 8 * 1024), request.ContentEncoding ?? Encoding.UTF8);
                    var body = await reader.ReadToEndAsync();
                    if ((request.ContentType ?? string.Empty).StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object
                            && doc.RootElement.TryGetProperty("password", out var el)
                            && el.ValueKind == JsonValueKind.String)
                        {
                            var value = el.GetString();
                            if (!string.IsNullOrEmpty(value)) return value;
                        }
                    }
                    else
                    {
                        var form = System.Web.HttpUtility.ParseQueryString(body);
                        var value = form["password"];
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
                catch (RequestRejectedException)
                {
                    throw;
                }
                catch
                {
                    // Unreadable body - fall through to the query string.
                }
            }

            return request.QueryString["password"];
        }

        /// <summary>
        /// Is the user who created <paramref name="link"/> still entitled to
        /// what the link grants?
        ///
        /// download/view links reveal a file, so their owner needs share
        /// permission and still covers the path. Upload links open the
        /// target folder to strangers, so their owner needs upload permission
        /// AND share permission AND folder coverage AND a target that still
        /// exists. A link created by "anonymous" (auth disabled) has no user
        /// to revoke and stays valid.
        /// </summary>
        private bool IsLinkOwnerStillAllowed(PublicLink link)
        {
            if (link.IsUpload)
            {
                return IsUploadTargetStillAllowed(link, out _);
            }

            // With no user manager or no recorded creator there is no one to check, so the link
            // stays usable.
            if (_userManager == null || string.IsNullOrEmpty(link.CreatedBy))
            {
                return true;
            }
            if (link.CreatedBy.Equals("anonymous", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var owner = _userManager.GetUser(link.CreatedBy);
            if (owner == null || !owner.IsActive || !owner.HasPermission(FilePermission.Share))
            {
                return false;
            }

            var normalizedPath = PathGuard.NormalizeRelative(link.FilePath);
            // The path is normalized again here, so a stored path that no longer normalizes fails
            // the owner check.
            return normalizedPath != null && owner.CanAccessPath(normalizedPath);
        }

        /// <summary>
        /// True when the link has no real owner to check: no user manager, no
        /// creator, or the auth-disabled "anonymous" creator.
        /// </summary>
        private static bool IsAnonymousOwner(PublicLink link, UserManager? users)
        {
            return users == null
                || string.IsNullOrEmpty(link.CreatedBy)
                || link.CreatedBy.Equals("anonymous", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the path's first segment is a per-user "__private_" folder
        /// that does not belong to <paramref name="owner"/> (compared without
        /// regard to case).
        /// </summary>
        internal static bool IsForeignPrivateFolder(string canonicalPath, string owner)
        {
            // Examples, with owner "u1": "/__private_other/x" is foreign, "/__PRIVATE_U1/x" is
            // not, and "/docs/x" is not, because only the first segment is inspected.
            var segments = canonicalPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0 || !segments[0].StartsWith("__private_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var name = "__private_" + (owner ?? string.Empty).ToLowerInvariant();
            return !segments[0].Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An upload link grants a stranger write access to a folder, which is
        /// only safe while the creator is allowed to do exactly that: upload
        /// and share permission, the folder still covered by the creator's
        /// path ACL, present, and not inside an encrypted folder. A link
        /// created by auth-disabled "anonymous" stays valid, matching
        /// <see cref="IsLinkOwnerStillAllowed"/>.
        /// </summary>
        internal bool IsUploadTargetStillAllowed(PublicLink link, out User? owner)
        {
            owner = null;
            // The checks run from cheapest to costliest: the path shape, the private-folder rule
            // and the encrypted ancestry are all tested before the disk is touched, and the user
            // lookup comes last.
            var normalizedPath = PathGuard.NormalizeRelative(link.FilePath);
            if (normalizedPath == null || normalizedPath == "/" || PathGuard.IsReserved(normalizedPath))
            {
                return false;
            }
            // Checked before the folder is looked up on disk, so a link can't
            // point into another user's private folder.
            if (IsForeignPrivateFolder(normalizedPath, link.CreatedBy))
            {
                return false;
            }

            if (_encryptedFolderService != null && _encryptedFolderService.FindEncryptedAncestor(normalizedPath) != null)
            {
                return false;
            }

            try
            {
                if (_fileService.IsInsideEncryptedFolder(normalizedPath) || !Directory.Exists(_fileService.GetFullPath(normalizedPath)))
                    return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            // A link without a real owner is checked as the auth-disabled
            // "anonymous" identity; any other creator is looked up.
            User? identity;
            if (IsAnonymousOwner(link, _userManager))
            {
                identity = new User { Username = "anonymous", Password = string.Empty, Permissions = FilePermission.Admin, IsActive = true };
            }
            else
            {
                identity = _userManager!.GetUser(link.CreatedBy);
            }

            // Both Share and Upload are required; either one alone is not enough for an upload
            // link.
            if (identity == null || !identity.IsActive
                || !identity.HasPermission(FilePermission.Share)
                || !identity.HasPermission(FilePermission.Upload))
            {
                return false;
            }
            if (_rbac != null)
            {
                // Begin and End bracket the checks so the owner's identity applies only to them;
                // End sits in finally so the scope is closed on every path, including a rejection.
                RequestAccess.Begin(identity, null, _rbac);
                try
                {
                    RequestAccess.Require(normalizedPath, FilePermission.Share);
                    RequestAccess.Require(normalizedPath, FilePermission.Upload);
                }
                catch (RequestRejectedException)
                {
                    return false;
                }
                finally
                {
                    RequestAccess.End();
                }
            }
            else if (!identity.CanAccessPath(normalizedPath))
            {
                // Without RBAC the user's own path ACL decides.
                return false;
            }

            owner = identity;
            return true;
        }

        private static bool IpMatches(string allowed, string client)
        {
            if (!IPAddress.TryParse(allowed.Trim(), out var allowedIp)
                || !IPAddress.TryParse(client, out var clientIp))
            {
                return false;
            }

            if (allowedIp.IsIPv4MappedToIPv6) allowedIp = allowedIp.MapToIPv4();
            if (clientIp.IsIPv4MappedToIPv6) clientIp = clientIp.MapToIPv4();
            return allowedIp.Equals(clientIp);
        }

        internal void LogAccess(PublicLinkCall call, string action, string result, long bytes = 0,
            string? visitor = null, string? file = null, string? note = null)
        {
            _accessLog?.Append(call.LinkId, action, call.ClientIp, call.UserAgent, bytes, result, visitor, file, note);
        }

        /// <summary>Denied before a PublicLinkCall exists (closed link, owner no longer allowed).</summary>
        private void LogDenied(string linkId, string clientIp, string userAgent, string result)
        {
            _accessLog?.Append(linkId, "denied", clientIp, userAgent, 0, result);
        }

        /// <summary>
        /// Tells the event hub a link just served a file - at most one event per
        /// minute per visitor and link.
        /// </summary>
        internal void PublishAccessed(PublicLinkCall call, string action, long bytes)
        {
            var hub = _events;
            if (hub == null) return;

            var gateKey = call.ClientIp + "|" + call.LinkId;
            var now = DateTime.UtcNow;
            var publish = false;
            // The update factory returns the old timestamp to hold the gate and flags publish only
            // when it stores a new one. For example, after a publish at 12:00:00, a hit at
            // 12:00:40 keeps 12:00:00 and sends nothing, and a hit at 12:01:05 stores the new time
            // and publishes.
            _accessEventGate.AddOrUpdate(gateKey, _ =>
                {
                    publish = true;
                    return now;
                },
                (_, last) =>
                {
                    if (now - last < AccessEventInterval) return last;
                    publish = true;
                    return now;
                });
            // The sweep runs only once the gate holds more than 5000 keys, and it drops only
            // entries older than the interval. Keys touched within the last minute stay, so the
            // map can remain above 5000 until they age out.
            if (_accessEventGate.Count > 5000)
            {
                foreach (var item in _accessEventGate)
                {
                    if (now - item.Value > AccessEventInterval)
                    {
                        _accessEventGate.TryRemove(item.Key, out _);
                    }
                }
            }
            if (!publish)
            {
                return;
            }
            hub.Publish("link.accessed", null, call.CanonicalPath,
                $"{call.Link.Kind} link: {action} by {call.ClientIp}",
                new Dictionary<string, object?>
                {
                    ["ip"] = call.ClientIp,
                    ["kind"] = call.Link.Kind,
                    ["action"] = action,
                    ["bytes"] = bytes,
                    ["createdBy"] = call.Link.CreatedBy,
                });
        }

        /// <summary>An anonymous upload into a drop box - someone else's content landing in yours.</summary>
        internal void PublishDropboxReceived(PublicLinkCall call, string storedName, long bytes, string visitor)
        {
            var hub = _events;
            if (hub == null) return;
            // A visitor's name appears in quotes, and an empty one reads as "a visitor".
            var who = string.IsNullOrEmpty(visitor) ? "a visitor" : $"\"{visitor}\"";
            hub.Publish("dropbox.received", null, call.CanonicalPath,
                $"{who} uploaded \"{storedName}\" ({PublicLinkPages.FormatBytes(bytes)}) from {call.ClientIp}",
                new Dictionary<string, object?>
                {
                    ["ip"] = call.ClientIp,
                    ["file"] = storedName,
                    ["bytes"] = bytes,
                    ["visitor"] = visitor,
                    ["createdBy"] = call.Link.CreatedBy,
                });
        }

        /// <summary>
        /// The JSON shape of a link for the management APIs - one place, so the
        /// three creation/listing endpoints can't drift apart on field names.
        /// </summary>
        private static object Describe(PublicLink link, string baseUrl, string? url = null)
        {
            return new
            {
                id = link.Id,
                url = url ?? link.GetPublicUrl(baseUrl),
                kind = link.Kind,
                filePath = link.FilePath,
                title = link.Title,
                createdAt = link.CreatedAt,
                expiresAt = link.ExpiresAt,
                lastAccessAt = link.LastAccessAt,
                maxAccessCount = link.MaxAccessCount,
                // Upload links count drops, not access attempts; the log keeps the
                // attempts (including rejected ones) where they apply.
                accessCount = link.IsUpload ? link.UploadedFiles : link.AccessCount,
                remainingAccesses = link.MaxAccessCount == null
                    ? null
                    : (int?)Math.Max(0, link.MaxAccessCount.Value - link.AccessCount),
                isValid = link.IsValid(),
                isExpired = link.IsExpired(),
                hasPassword = !string.IsNullOrEmpty(link.Password),
                oneTime = link.MaxAccessCount == 1,
                allowedIp = link.AllowedIp,
                // Upload links report what arrived and what the creator asked for.
                uploadedFiles = link.UploadedFiles,
                uploadedBytes = link.UploadedBytes,
                maxFiles = link.MaxFiles,
                maxFileBytes = link.MaxFileBytes,
                maxTotalBytes = link.MaxTotalBytes,
                allowedExtensions = link.AllowedExtensions,
                blockedExtensions = link.BlockedExtensions,
                requireName = link.RequireName,
                allowMessage = link.AllowMessage,
            };
        }

        private static List<string>? NormalizeExtensions(List<string>? input, out string? error)
        {
            error = null;
            if (input == null || input.Count == 0)
            {
                return null;
            }
            // The entry limit counts raw entries, blanks included, so 51 entries fail here even
            // when some are empty.
            if (input.Count > MaxExtensionEntries)
            {
                error = $"At most {MaxExtensionEntries} file extensions can be listed";
                return null;
            }
            var cleaned = new List<string>();
            foreach (var raw in input)
            {
                // Examples: " .PDF" and "pdf" both become ".pdf", and the second is dropped as a
                // duplicate. A blank entry is skipped. "tar.gz" is rejected because an inner dot
                // isn't allowed, and so is anything longer than 16 characters.
                var ext = (raw ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
                if (ext.Length == 0)
                {
                    continue;
                }
                if (ext.Length > 16 || !ext.All(c => char.IsAsciiLetterOrDigit(c) || c == '+' || c == '-' || c == '_'))
                {
                    error = $"'{LinkAccessLog.CleanText(raw, 20, false)}' is not a valid file extension";
                    return null;
                }
                var dotted = "." + ext;
                if (!cleaned.Contains(dotted))
                {
                    cleaned.Add(dotted);
                }
            }
            // A list that cleans down to nothing is stored as null, the same as no list at all.
            return cleaned.Count == 0 ? null : cleaned;
        }

        public async Task HandleCreatePublicLinkAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }
            var request = await HttpHelpers.ReadJsonAsync<CreatePublicLinkRequest>(context.Request);
            if (request == null || string.IsNullOrEmpty(request.FilePath))
            {
                await context.Response.SendJsonAsync(ApiResponse.Error("File path required"));
                return;
            }

            var kind = PublicLinkKinds.Parse(request.Kind);
            if (kind == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("kind must be 'download', 'view' or 'upload'"));
                return;
            }

            // From here on filePath is the canonical form Require returns. A rejection is not
            // caught in this method, so it ends the request before any link is created.
            var filePath = RequestAccess.Require(request.FilePath, FilePermission.Share);
            if (filePath == "/")
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("Invalid path"));
                return;
            }

            // Zero and negative values are refused; an omitted value leaves expiry to expiresAt or
            // to no expiry at all.
            if (request.ExpirationDays.HasValue && request.ExpirationDays.Value <= 0)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("expirationDays must be positive"));
                return;
            }

            var isUploadLink = kind == "upload";
            // Upload links skip this check because their download cap is discarded later anyway.
            if (!isUploadLink && request.MaxDownloads.HasValue && request.MaxDownloads.Value < 1)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("maxDownloads must be at least 1"));
                return;
            }

            string? allowedIp = string.IsNullOrWhiteSpace(request.AllowedIp) ? null : request.AllowedIp.Trim();
            // Only a single address is accepted here, the same form IpMatches compares against.
            if (allowedIp != null && !IPAddress.TryParse(allowedIp, out _))
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("allowedIp must be a valid IP address"));
                return;
            }

            if (request.Password != null && request.Password.Length > MaxLinkPasswordLength)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error($"The password can be at most {MaxLinkPasswordLength} characters"));
                return;
            }

            // Expiry is optional: unset means the link never expires.
            DateTime? expiresAt = null;
            // An explicit expiresAt wins over expirationDays. A time with no kind is read as UTC,
            // and anything within the next minute is refused. Values more than 3650 days out are
            // cut to 3650 days from now.
            if (request.ExpiresAt.HasValue)
            {
                var parsed = request.ExpiresAt.Value;
                var parsedUtc = parsed.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                    : parsed.ToUniversalTime();
                if (parsedUtc <= DateTime.UtcNow.AddMinutes(1))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await context.Response.SendJsonAsync(ApiResponse.Error("expiresAt must be in the future"));
                    return;
                }
                expiresAt = parsedUtc > DateTime.UtcNow.AddDays(3650) ? DateTime.UtcNow.AddDays(3650) : parsedUtc;
            }
            else if (request.ExpirationDays.HasValue)
            {
                // expirationDays is already known to be positive at this point. For example, a
                // request for 5000 days gives a link that expires 3650 days from now.
                expiresAt = DateTime.UtcNow.AddDays(Math.Min(request.ExpirationDays.Value, 3650));
            }

            var options = new PublicLinkOptions
            {
                Kind = kind,
                ExpiresAt = expiresAt,
                Password = request.Password,
                AllowedIp = allowedIp,
                Title = LinkAccessLog.CleanText(request.Title, MaxTitleLength, keepNewLines: true),
            };

            if (isUploadLink)
            {
                if (await PrepareUploadLinkAsync(context, currentUser, request, filePath, options))
                {
                    return;
                }
            }
            else
            {
                var diskPath = _fileService.GetFullPath(filePath);
                if (!File.Exists(diskPath))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    await context.Response.SendJsonAsync(ApiResponse.Error("File not found"));
                    return;
                }

                // "One time" takes precedence over a download count.
                options.MaxDownloads = request.OneTime
                ? 1
                : request.MaxDownloads;

                if (kind == "view")
                {
                    // Kinds the viewer can't classify are refused before a link is created.
                    var viewable = PublicViewHandlers.Classify(Path.GetFileName(diskPath));
                    if (viewable == null)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        await context.Response.SendJsonAsync(ApiResponse.Error("View-only links work for images, PDFs, text, audio and video files. Use a download link for this file."));
                        return;
                    }
                    if (_encryptedFolderService != null && _encryptedFolderService.FindEncryptedAncestor(filePath) != null)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        await context.Response.SendJsonAsync(ApiResponse.Error("View-only links are not available for files in encrypted folders."));
                        return;
                    }
                }
            }

            var link = _publicLinkService.CreateLink(filePath, currentUser.Username, options);

            var baseUrl = HttpHelpers.GetBaseUrl(context.Request);
            var url = link.GetPublicUrl(baseUrl);
            // The unlock token is appended only when it actually yields a key for the file's
            // encrypted ancestor. Download and view links inside an encrypted folder then carry
            // the token in the URL handed back, and upload links never do.
            if (!isUploadLink && _encryptedFolderService != null)
            {
                var encAncestor = _encryptedFolderService.FindEncryptedAncestor(filePath);
                if (encAncestor != null && !string.IsNullOrWhiteSpace(request.UnlockToken) && _encryptedFolderService.TryGetKeyFromToken(request.UnlockToken, encAncestor, out var encKey) && encKey != null)
                {
                    url += $"?unlockToken={Uri.EscapeDataString(request.UnlockToken)}";
                }
            }
            _events?.Publish("link.created", currentUser.Username, link.FilePath, $"{link.Kind} link created{(link.ExpiresAt is DateTime when ? $" (expires {when:yyyy-MM-dd HH:mm} UTC)" : ", no expiry")}{(string.IsNullOrEmpty(link.Password) ? string.Empty : ", password protected")}",
                new Dictionary<string, object?>
                {
                    ["kind"] = link.Kind,
                    ["expiresAt"] = link.ExpiresAt,
                });
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(Describe(link, baseUrl, url)));
        }

        /// <summary>
        /// Validates an upload-drop link's "what may arrive" options and
        /// fills the defaults. Answers the request and returns true when
        /// the link can't be created; returns false when the caller may go on.
        /// </summary>
        private async Task<bool> PrepareUploadLinkAsync(HttpListenerContext context, User user, CreatePublicLinkRequest data, string filePath, PublicLinkOptions options)
        {
            // Upload permission on the folder is required on top of the Share permission checked
            // by the caller.
            RequestAccess.Require(data.FilePath!, FilePermission.Upload);

            if (IsForeignPrivateFolder(filePath, user.Username))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                await context.Response.SendJsonAsync(ApiResponse.Error("Access denied"));
                return true;
            }

            string diskPath;
            try
            {
                diskPath = _fileService.GetFullPath(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                await context.Response.SendJsonAsync(ApiResponse.Error("Access denied"));
                return true;
            }

            if (!Directory.Exists(diskPath))
            {
                // A file at the folder path gets 400 with its own message, and a missing path gets
                // 404.
                context.Response.StatusCode = File.Exists(diskPath) ? (int)HttpStatusCode.BadRequest : (int)HttpStatusCode.NotFound;
                await context.Response.SendJsonAsync(ApiResponse.Error(File.Exists(diskPath) ? "An upload link needs a folder, not a file" : "Folder not found"));
                return true;
            }
            // A folder is refused if either check finds it inside an encrypted folder.
            if ((_encryptedFolderService != null && _encryptedFolderService.FindEncryptedAncestor(filePath) != null) || _fileService.IsInsideEncryptedFolder(filePath))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                await context.Response.SendJsonAsync(ApiResponse.Error("Upload links cannot point into encrypted folders"));
                return true;
            }

            // A single file can never carry more than the server itself will
            // accept, so the per-file default is capped by that too (no server
            // limit configured - 0 - leaves the 100 MB default standing).
            var serverFileLimit = _fileService.MaxUploadSize;
            // Examples: with a server limit of 50 MB and no maxFileBytes given, the result is 50
            // MB. With a server limit of 0, the default stays at 100 MB. An explicit value is not
            // capped here but is checked against the server limit below.
            var maxFileBytes = data.MaxFileBytes
                ?? Math.Min(DefaultMaxFileBytes, serverFileLimit > 0 ? serverFileLimit : long.MaxValue);
            if (maxFileBytes < 1)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("maxFileBytes must be at least 1"));
                return true;
            }
            if (serverFileLimit > 0 && maxFileBytes > serverFileLimit)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error($"maxFileBytes cannot be more than the server's upload limit ({PublicLinkPages.FormatBytes(serverFileLimit)})"));
                return true;
            }

            // Quotas are mandatory for anonymous drops: the default total is an
            // explicit positive number (not null/unlimited).
            var maxTotalBytes = data.MaxTotalBytes ?? DefaultMaxTotalBytes;
            if (maxTotalBytes < 1 || maxTotalBytes > HardMaxTotalBytes)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error($"maxTotalBytes must be between 1 byte and {PublicLinkPages.FormatBytes(HardMaxTotalBytes)}"));
                return true;
            }
            var maxFiles = data.MaxFiles ?? DefaultMaxFiles;
            if (maxFiles < 1 || maxFiles > HardMaxFiles)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error($"maxFiles must be between 1 and {HardMaxFiles:N0}"));
                return true;
            }

            var allowed = NormalizeExtensions(data.AllowedExtensions, out var allowedError);
            if (allowedError != null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error(allowedError));
                return true;
            }
            var blocked = NormalizeExtensions(data.BlockedExtensions, out var blockedError);
            if (blockedError != null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error(blockedError));
                return true;
            }

            // A drop always expires: an omitted expiresAt defaults a month out,
            // and maxDownloads is ignored.
            if (!options.ExpiresAt.HasValue)
            {
                options.ExpiresAt = DateTime.UtcNow.AddDays(DefaultUploadLinkDays);
            }
            // Upload links count dropped files, not downloads, so any download cap sent for them
            // is dropped.
            options.MaxDownloads = null;

            // A single file may never exceed the whole request's budget. For example, a
            // maxFileBytes of 100 MB with a maxTotalBytes of 10 MB is stored as 10 MB.
            options.MaxFileBytes = Math.Min(maxFileBytes, maxTotalBytes);
            options.MaxTotalBytes = maxTotalBytes;
            options.MaxFiles = maxFiles;
            options.AllowedExtensions = allowed;
            options.BlockedExtensions = blocked;
            options.RequireName = data.RequireName;
            options.AllowMessage = data.AllowMessage;
            return false;
        }

        public async Task HandleListPublicLinksAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }

            // Only links the caller created are listed.
            var links = _publicLinkService.GetUserLinks(currentUser.Username);
            var baseUrl = HttpHelpers.GetBaseUrl(context.Request);

            var result = links.Select(link => Describe(link, baseUrl)).ToList<object>();
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(result));
        }

        public async Task HandleDeletePublicLinkAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }

            var request = await HttpHelpers.ReadJsonAsync<Dictionary<string, string>>(context.Request);
            if (request == null || !request.TryGetValue("linkId", out var linkId))
            {
                await context.Response.SendJsonAsync(ApiResponse.Error("Link ID required"));
                return;
            }

            // The current user's name goes with the id, so the service decides whether this caller
            // may remove the link.
            var success = _publicLinkService.DeleteLink(linkId, currentUser.Username);
            await context.Response.SendJsonAsync(success ? ApiResponse.Ok("Link deleted") : ApiResponse.Error("Failed to delete link or unauthorized"));
        }

        public async Task HandleGetPublicLinkInfoAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }

            var linkId = context.Request.QueryString["linkId"];
            if (string.IsNullOrWhiteSpace(linkId))
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("linkId is required"));
                return;
            }

            var userLinks = _publicLinkService.GetUserLinks(currentUser.Username);
            // Only the caller's own links are searched, so an admin gets 404 for another user's
            // link here too.
            var link = userLinks.FirstOrDefault(x => x.Id == linkId);
            if (link == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await context.Response.SendJsonAsync(ApiResponse.Error("Link not found"));
                return;
            }

            var baseUrl = HttpHelpers.GetBaseUrl(context.Request);
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(Describe(link, baseUrl)));
        }

        public async Task HandleCleanupPublicLinksAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }
            if (!currentUser.HasPermission(FilePermission.Admin))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                await context.Response.SendJsonAsync(ApiResponse.Error("Admin permission required"));
                return;
            }

            // Only administrators may trigger a cleanup of expired links.
            var removed = _publicLinkService.CleanupExpiredLinks();
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(new { removedLinks = removed, cleanedAt = DateTime.UtcNow }, "Expired public links cleaned"));
        }

        public async Task HandleLinkLogAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }

            // "id" is used when both it and "linkId" are present.
            var linkId = context.Request.QueryString["id"] ?? context.Request.QueryString["linkId"];
            if (string.IsNullOrWhiteSpace(linkId))
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                await context.Response.SendJsonAsync(ApiResponse.Error("id is required"));
                return;
            }

            // Owner (or admin) only - the log lists visitor IPs and User-Agents,
            // which must not leak through a link id alone.
            var link = _publicLinkService.GetLinkAnyState(linkId);
            // Someone else's link is answered 404 rather than 403, so a non-owner can't confirm
            // that a link id exists.
            if (link == null || (link.CreatedBy != currentUser.Username && !currentUser.HasPermission(FilePermission.Admin)))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await context.Response.SendJsonAsync(ApiResponse.Error("Link not found"));
                return;
            }

            var limit = 200;
            // The default is 200 entries. A number outside 1..1000 is clamped, so 5000 gives 1000
            // and 0 gives 1; a value that isn't a number keeps the default.
            if (int.TryParse(context.Request.QueryString["limit"], out var requested))
            {
                limit = Math.Clamp(requested, 1, 1000);
            }

            var entries = _accessLog?.Read(linkId, limit) ?? new List<LinkAccessRecord>();
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(new
            {
                linkId = link.Id,
                kind = link.Kind,
                maxEntries = 1000,
                recordingEnabled = _accessLog != null,
                entries = entries.Select(r => new
                {
                    time = DateTime.SpecifyKind(r.TimeUtc, DateTimeKind.Utc),
                    action = r.Action,
                    ip = r.Ip,
                    userAgent = r.UserAgent,
                    bytes = r.Bytes,
                    result = r.Result,
                    visitor = r.Visitor,
                    file = r.File,
                    note = r.Note,
                }).ToList(),
            }));
        }

        public async Task HandleLinkOptionsAsync(HttpListenerContext context, User? currentUser)
        {
            if (currentUser == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                await context.Response.SendJsonAsync(ApiResponse.Error("Authentication required"));
                return;
            }

            var serverFileLimit = _fileService.MaxUploadSize;
            await context.Response.SendJsonAsync(ApiResponse<object>.Ok(new
            {
                kinds = new[] { "download", "view", "upload" },
                serverMaxUploadBytes = serverFileLimit,
                uploadDefaults = new
                {
                    maxFileBytes = Math.Min(DefaultMaxFileBytes, serverFileLimit > 0 ? serverFileLimit : long.MaxValue),
                    maxTotalBytes = DefaultMaxTotalBytes,
                    maxFiles = DefaultMaxFiles,
                    expirationDays = DefaultUploadLinkDays,
                    maxFilesHardLimit = HardMaxFiles,
                    maxTotalBytesHardLimit = HardMaxTotalBytes,
                    blockedExtensions = _config.BlockedExtensions.OrderBy(x => x).ToList(),
                    allowedExtensions = _config.AllowedExtensions.OrderBy(x => x).ToList(),
                },
            }));
        }
    }
}
