/*
 * Serves files through shareable public links, and gives signed-in users endpoints to create,
 * list, inspect, delete and purge those links. An anonymous request to a link goes through these
 * steps in order: lookup, optional IP match, optional password check, access counting, then
 * delivery of the file. Task boards are rendered as HTML unless a download is asked for. Files
 * under an encrypted folder are decrypted as they stream when a valid unlock token comes with the
 * request. The management endpoints return JSON envelopes and leave storage and ownership checks
 * to the link service.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Handler set shared by the routes for public links; it keeps no per-request state, so one
/// instance can serve concurrent requests as long as the injected services allow it.
/// </summary>
public class PublicLinkHandlers
{
    /// <summary>
    /// Maps the relative paths stored on links to full disk paths, both when serving a link and
    /// when checking that a file exists at creation time.
    /// </summary>
    private readonly FileSystemService _fileService;
    /// <summary>
    /// Owns link records: lookup, password verification, access counting, creation, per-user
    /// listing, deletion and expiry cleanup.
    /// </summary>
    private readonly PublicLinkService _publicLinkService;
    /// <summary>
    /// Only its Title is read here, for the footer of the password page.
    /// </summary>
    private readonly FileServerConfig _config;
    /// <summary>
    /// Tested for null before each use, so the handlers also run when no encrypted-folder support
    /// is supplied.
    /// </summary>
    private readonly EncryptedFolderService _encryptedFolderService;

    /// <summary>
    /// All four dependencies are stored as given; no argument is checked here.
    /// </summary>
    public PublicLinkHandlers(FileSystemService fileService, PublicLinkService publicLinkService, FileServerConfig config, EncryptedFolderService encryptedFolderService)
    {
        _fileService = fileService;
        _publicLinkService = publicLinkService;
        _config = config;
        _encryptedFolderService = encryptedFolderService;
    }

    // Public link access without authentication: /public/{linkId}
    public async Task HandlePublicLinkAccessAsync(HttpListenerContext context)
    {
        // A missing Url gives an empty path, which turns into an empty link id that the service
        // lookup then has to reject.
        var path = context.Request.Url?.AbsolutePath ?? "";
        // Removes every occurrence of "/public/", so "/public/abc123" gives the id "abc123".
        var linkId = path.Replace("/public/", "");
        // The query string wins over the X-Unlock-Token header when both are present. The token is
        // only used later, for decrypting files under an encrypted folder.
        var unlockToken = context.Request.QueryString["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];

        // A null result is the only case answered with the "Link Not Found" page; any further
        // validity rules live in the service.
        var link = _publicLinkService.GetLink(linkId);
        
        if (link == null)
        {
            // The status is set before sending because the HTML helper writes the response using
            // the status already on it.
            context.Response.StatusCode = 404;
            var notFoundPage = CreatePublicLinkErrorPage("Link Not Found", "This link doesn't exist or has expired.", 
                "The link you're trying to access is no longer available.");
            await HttpHelpers.SendHtmlAsync(context.Response, notFoundPage);
            return;
        }

        // Enforce IP Restriction
        if (!string.IsNullOrWhiteSpace(link.AllowedIp))
        {
            var clientIp = ClientIp.Get(context.Request);

            // Runs only when the link has a non-blank AllowedIp; links with none accept any
            // client.
            if (!string.Equals(clientIp, link.AllowedIp, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 403;
                var ipForbiddenPage = CreatePublicLinkErrorPage("Access Denied", "This share link is restricted to a specific IP address.", 
                    "Your current network is not authorized for this link.");
                await HttpHelpers.SendHtmlAsync(context.Response, ipForbiddenPage);
                return;
            }
        }

        // Password protection check ALWAYS comes before counting access attempts
        if (!string.IsNullOrEmpty(link.Password))
        {
            // The password travels as a query parameter because the password form below submits
            // with GET back to the same URL.
            var providedPassword = context.Request.QueryString["password"];
            // isError is true only when a password was actually sent and did not verify, so a
            // first visit shows the prompt without the error banner.
            var isError = !string.IsNullOrEmpty(providedPassword) && !_publicLinkService.VerifyPassword(linkId, providedPassword);
            
            // Three cases: no password gives a plain prompt, a wrong password gives a prompt with
            // the error banner, and a correct one continues to counting and delivery. The prompt
            // is answered with 401.
            if (string.IsNullOrEmpty(providedPassword) || isError)
            {
                context.Response.StatusCode = 401;
                // FileInfo only parses the path here, so the file name can be shown even if the
                // file itself is gone.
                var fileInfo = new System.IO.FileInfo(_fileService.GetFullPath(link.FilePath));
                // Passing linkId satisfies the page builder's signature; the page body does not
                // use it.
                var passwordPage = CreatePasswordPage(linkId, fileInfo.Name, isError);
                await HttpHelpers.SendHtmlAsync(context.Response, passwordPage);
                return;
            }
        }
        
        // Only increment access count after password validation passes; a .task board view is not counted
        if (!Path.GetExtension(link.FilePath).Equals(".task", StringComparison.OrdinalIgnoreCase) || context.Request.QueryString["download"] == "1")
            _publicLinkService.IncrementAccessCount(linkId);

        // Serve the file
        var fullPath = _fileService.GetFullPath(link.FilePath);
        // Checked against the resolved full path. A link can outlive its file, so this 404 differs
        // from the missing-link one above.
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            var notFoundPage = CreatePublicLinkErrorPage("File Not Found", "The requested file could not be found.", 
                "The file may have been moved or deleted.");
            await HttpHelpers.SendHtmlAsync(context.Response, notFoundPage);
            return;
        }

        // Gives both the extension, used to choose the MIME type and the task-board branch, and
        // the name used in Content-Disposition.
        var fileInfo2 = new FileInfo(fullPath);
        var mimeType = MimeTypeService.GetMimeType(fileInfo2.Extension);

        // Special handling for .task: render Kanban board via HTML (empty state if invalid)
        if (fileInfo2.Extension.Equals(".task", StringComparison.OrdinalIgnoreCase)
            && context.Request.QueryString["download"] != "1")
        {
            // json always ends up holding valid board data: the file text if it parses, otherwise
            // a default board.
            string json;
            // The outer try covers read failures such as a locked or unreadable file; the inner
            // one covers text that is not valid JSON. Both fall back to the same default board.
            try
            {
                var raw = await File.ReadAllTextAsync(fullPath);
                // Validate JSON; if invalid, fall back to default board
                try
                {
                    // Parsed only to validate; the parsed document is thrown away and the raw text
                    // is passed on unchanged.
                    JsonDocument.Parse(raw);
                    json = raw;
                }
                catch
                {
                    // The default board is named after the file without its extension, so
                    // "sprint.task" gives a board called "sprint".
                    json = TaskHandlers.CreateDefaultBoard(Path.GetFileNameWithoutExtension(fullPath));
                }
            }
            catch
            {
                json = TaskHandlers.CreateDefaultBoard(Path.GetFileNameWithoutExtension(fullPath));
            }

            // Reuses the requested path so the download link points back to this same public URL.
            var pagePath = context.Request.Url?.AbsolutePath ?? ("/public/" + linkId);
            // The password and unlock token are added again so the download request passes the
            // same password check. For example, "/public/abc" with password "p@ss" gives
            // "/public/abc?download=1&password=p%40ss".
            var downloadQuery = pagePath + "?download=1";
            var providedPassword = context.Request.QueryString["password"];
            if (!string.IsNullOrEmpty(providedPassword))
                downloadQuery += "&password=" + Uri.EscapeDataString(providedPassword);
            // Only the query-string form of the unlock token is carried into the download link; a
            // token sent in the header is not added.
            var unlockTokenParam = context.Request.QueryString["unlockToken"];
            if (!string.IsNullOrEmpty(unlockTokenParam))
                downloadQuery += "&unlockToken=" + Uri.EscapeDataString(unlockTokenParam);

            // The file name is HTML-encoded before it reaches the board builder. The remaining
            // arguments are passed exactly as written.
            var html = TaskHandlers.BuildKanbanHtml(WebUtility.HtmlEncode(fileInfo2.Name), json, "\"\"", false, downloadQuery);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            // Content length is taken from the UTF-8 byte count, not the string length, because
            // non-ASCII characters take several bytes.
            var htmlBytes = System.Text.Encoding.UTF8.GetBytes(html);
            context.Response.ContentLength64 = htmlBytes.Length;
            await context.Response.OutputStream.WriteAsync(htmlBytes);
            // Closing the response ends the request here, so the encrypted and plain delivery
            // paths below are skipped for boards.
            context.Response.Close();
            return;
        }

        // Check for encrypted folder ancestor and attempt transparent decryption
        if (_encryptedFolderService != null)
        {
            // Looks up an encrypted folder above the link's stored relative path; null means the
            // file is served as stored.
            var encAncestor = _encryptedFolderService.FindEncryptedAncestor(link.FilePath);
            if (encAncestor != null)
            {
                // The key stays null unless a token is present and the service accepts it for this
                // exact folder. Without a key the encrypted bytes are sent as they are.
                byte[]? folderKey = null;
                // Try explicit unlock token
                if (!string.IsNullOrWhiteSpace(unlockToken) &&
                    _encryptedFolderService.TryGetKeyFromToken(unlockToken, encAncestor, out var vk) && vk != null)
                {
                    folderKey = vk;
                }

                // Decryption is tried only when a key was obtained from the token.
                if (folderKey != null)
                {
                    context.Response.ContentType = mimeType;
                    context.Response.Headers.Add("Content-Disposition", HttpHelpers.BuildContentDisposition("attachment", fileInfo2.Name));
                    // No ContentLength64 is set on this path, so the decrypted body goes out in
                    // chunks as it is produced.
                    context.Response.SendChunked = true;
                    // An 81920-byte buffer with asynchronous I/O; FileShare.Read still lets other
                    // readers open the file at the same time.
                    await using var cipherStream2 = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                    // The static helper reads the ciphertext, writes plaintext straight into the
                    // response and reports success as a boolean.
                    var ok = await EncryptedFolderService.DecryptToStreamAsync(cipherStream2, folderKey, context.Response.OutputStream);
                    if (ok)
                    {
                        context.Response.Close();
                        return;
                    }
                    // else fall through to serving original stream
                }
            }
        }

        // Unencrypted delivery: the file's own length becomes Content-Length, and the attachment
        // disposition makes browsers download instead of displaying.
        using var stream = File.OpenRead(fullPath);
        context.Response.ContentType = mimeType;
        context.Response.ContentLength64 = stream.Length;
        context.Response.Headers.Add("Content-Disposition", HttpHelpers.BuildContentDisposition("attachment", fileInfo2.Name));

        await stream.CopyToAsync(context.Response.OutputStream);
        context.Response.Close();
    }

    // Create public link management API
    public async Task HandleCreatePublicLinkAsync(HttpListenerContext context, User? currentUser)
    {
        // Every management endpoint begins with this same 401 check against the user resolved by
        // the caller.
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        // A body that fails to parse, or that has an empty FilePath, gets an error envelope
        // without a status code being set.
        var request = await HttpHelpers.ReadJsonAsync<CreatePublicLinkRequest>(context.Request);
        if (request == null || string.IsNullOrEmpty(request.FilePath))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("File path required"));
            return;
        }

        // Existence is checked before a link is created, so links are never made for missing files
        // through this endpoint.
        var fullPath = _fileService.GetFullPath(request.FilePath);
        if (!File.Exists(fullPath))
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("File not found"));
            return;
        }

        // OneTime overrides MaxDownloads with a limit of 1. The creator's username is stored so
        // that list, info and delete can later filter by owner.
        var link = _publicLinkService.CreateLink(
            request.FilePath, 
            currentUser.Username, 
            request.ExpirationDays,
            request.Password,
            request.OneTime ? 1 : request.MaxDownloads,
            request.AllowedIp);
        // The base URL comes from the incoming request, so the returned link uses whatever host
        // the creator reached the server on.
        var baseUrl = HttpHelpers.GetBaseUrl(context.Request);
        var publicUrl = link.GetPublicUrl(baseUrl);
        // If the file is inside an encrypted folder and unlockToken was provided, bind link
        if (_encryptedFolderService != null)
        {
            // The token is validated against the file's encrypted folder before it is added. It is
            // not passed to CreateLink, so it exists only in the returned URL.
            var encAncestor = _encryptedFolderService.FindEncryptedAncestor(request.FilePath);
            if (encAncestor != null && !string.IsNullOrWhiteSpace(request.UnlockToken) &&
                _encryptedFolderService.TryGetKeyFromToken(request.UnlockToken!, encAncestor, out var valid) && valid != null)
            {
                // Append unlockToken to the public URL so it can be copied/shared
                publicUrl += $"?unlockToken={Uri.EscapeDataString(request.UnlockToken!)}";
            }
        }

        // oneTime is derived from MaxAccessCount, so a link created with MaxDownloads 1 and
        // OneTime false is still reported as one-time.
        var response = new
        {
            id = link.Id,
            publicUrl,
            filePath = link.FilePath,
            expiresAt = link.ExpiresAt,
            maxDownloads = link.MaxAccessCount,
            accessCount = link.AccessCount,
            passwordProtected = !string.IsNullOrEmpty(link.Password),
            oneTime = link.MaxAccessCount == 1,
            allowedIp = link.AllowedIp
        };

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(response));
    }

    // List user's public links
    public async Task HandleListPublicLinksAsync(HttpListenerContext context, User? currentUser)
    {
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        // Only links created by the current user are returned; an admin sees their own links here,
        // not everyone's.
        var readData = _publicLinkService.GetUserLinks(currentUser.Username);
        var baseUrl = HttpHelpers.GetBaseUrl(context.Request);

        // remainingDownloads is clamped at zero: a limit of 5 with 7 recorded accesses gives 0,
        // and a link with no limit gives null.
        var links = readData.Select(link => new
        {
            id = link.Id,
            publicUrl = link.GetPublicUrl(baseUrl),
            filePath = link.FilePath,
            createdAt = link.CreatedAt,
            expiresAt = link.ExpiresAt,
            maxDownloads = link.MaxAccessCount,
            accessCount = link.AccessCount,
            remainingDownloads = link.MaxAccessCount.HasValue 
                ? Math.Max(0, link.MaxAccessCount.Value - link.AccessCount)
                : (int?)null,
            isValid = link.IsValid(),
            passwordProtected = !string.IsNullOrEmpty(link.Password),
            oneTime = link.MaxAccessCount == 1,
            allowedIp = link.AllowedIp
        }).ToList();

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(links));
    }

    // Delete public link
    public async Task HandleDeletePublicLinkAsync(HttpListenerContext context, User? currentUser)
    {
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        // The body must be a JSON object of string values with a "linkId" key, for example
        // {"linkId":"abc123"}.
        var request = await HttpHelpers.ReadJsonAsync<Dictionary<string, string>>(context.Request);
        if (request == null || !request.TryGetValue("linkId", out var linkId))
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Link ID required"));
            return;
        }

        // The username is passed so the service can refuse links the caller does not own. A false
        // result is answered with an error envelope and the default status.
        var success = _publicLinkService.DeleteLink(linkId, currentUser.Username);
        await HttpHelpers.SendJsonAsync(context.Response, 
            success ? ApiResponse.Ok("Link deleted") : ApiResponse.Error("Failed to delete link or unauthorized"));
    }

    // Get details for specific public link: ?linkId={id}
    public async Task HandleGetPublicLinkInfoAsync(HttpListenerContext context, User? currentUser)
    {
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        // Unlike delete, the id comes from the query string, and a blank value is rejected with
        // 400.
        var linkId = context.Request.QueryString["linkId"];
        if (string.IsNullOrWhiteSpace(linkId))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("linkId is required"));
            return;
        }

        // Searching only the caller's own links means another user's link id gives 404 rather than
        // its details.
        var links = _publicLinkService.GetUserLinks(currentUser.Username);
        var link = links.FirstOrDefault(x => x.Id == linkId);
        
        if (link == null)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Link not found"));
            return;
        }

        var baseUrl = HttpHelpers.GetBaseUrl(context.Request);
        var response = new
        {
            id = link.Id,
            publicUrl = link.GetPublicUrl(baseUrl),
            filePath = link.FilePath,
            createdAt = link.CreatedAt,
            expiresAt = link.ExpiresAt,
            maxDownloads = link.MaxAccessCount,
            accessCount = link.AccessCount,
            remainingDownloads = link.MaxAccessCount.HasValue 
                ? Math.Max(0, link.MaxAccessCount.Value - link.AccessCount)
                : (int?)null,
            isValid = link.IsValid(),
            passwordProtected = !string.IsNullOrEmpty(link.Password),
            oneTime = link.MaxAccessCount == 1,
            allowedIp = link.AllowedIp
        };

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(response));
    }

    // Cleanup expired public links (admin only)
    public async Task HandleCleanupPublicLinksAsync(HttpListenerContext context, User? currentUser)
    {
        if (currentUser == null)
        {
            context.Response.StatusCode = 401;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Authentication required"));
            return;
        }

        // The purge affects links of all users, so it also needs the Admin permission on top of
        // being signed in.
        if (!currentUser.HasPermission(FilePermission.Admin))
        {
            context.Response.StatusCode = 403;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Admin permission required"));
            return;
        }

        // The count of removed records is returned along with the UTC time of the purge.
        var removed = _publicLinkService.CleanupExpiredLinks();
        await HttpHelpers.SendJsonAsync(context.Response, 
            ApiResponse<object>.Ok(new { removedCount = removed, timestamp = DateTime.UtcNow }, 
            "Expired public links cleaned"));
    }

    /// <summary>
    /// Builds the prompt page. The form submits with GET to the current URL, so the entered
    /// password comes back as the "password" query parameter that the access handler reads. The
    /// hidden unlockToken field stays disabled, and so is left out of the submission, unless the
    /// inline script finds a token in the page URL.
    /// </summary>
    private string CreatePasswordPage(string linkId, string fileName, bool isError)
    {
        // The banner is added only after a wrong password, never on the first visit.
        var errorBlock = isError ? @"
            <div style='padding:12px;background:rgba(248,81,73,.1);border:1px solid rgba(248,81,73,.3);border-radius:6px;margin-bottom:20px;color:#f85149;display:flex;align-items:center;gap:10px'>
                <svg width='18' height='18' viewBox='0 0 16 16' fill='currentColor'>
                    <path d='M8 0a8 8 0 110 16A8 8 0 018 0zM3.72 3.72a.75.75 0 011.06 0L8 6.94l3.22-3.22a.749.749 0 111.275.326.749.749 0 01-.215.734L9.06 8l3.22 3.22a.749.749 0 01-.326 1.275.749.749 0 01-.734-.215L8 9.06l-3.22 3.22a.751.751 0 01-1.042-.018.751.751 0 01-.018-1.042L6.94 8 3.72 4.78a.75.75 0 010-1.06z'></path>
                </svg>
                <span style='font-weight:600'>Incorrect password. Please try again.</span>
            </div>" : "";

        // Doubled braces in this interpolated verbatim string produce literal braces for the CSS
        // rules and the inline script; single braces insert the encoded file name, the banner and
        // the configured title.
        return $@"<!DOCTYPE html>
<html lang='en' data-theme='auto'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Password Protected - {System.Web.HttpUtility.HtmlEncode(fileName)}</title>
    <style>
        :root{{
            --bg:#f8f9fa;
            --panel:#ffffff;
            --border:#e1e4e8;
            --text:#24292e;
            --muted:#586069;
            --accent:#0366d6;
            --danger:#f85149;
            --shadow:0 1px 3px rgba(27,31,35,.12),0 8px 24px rgba(66,74,83,.12);
            --radius:6px;
        }}
        [data-theme='dark']{{
            --bg:#0d1117;
            --panel:#161b22;
            --border:#30363d;
            --text:#c9d1d9;
            --muted:#8b949e;
            --accent:#58a6ff;
            --danger:#f85149;
            --shadow:0 0 transparent;
        }}
        @media(prefers-color-scheme:dark){{
            :root[data-theme='auto']{{
                --bg:#0d1117;
                --panel:#161b22;
                --border:#30363d;
                --text:#c9d1d9;
                --muted:#8b949e;
                --accent:#58a6ff;
                --danger:#f85149;
                --shadow:0 0 transparent;
            }}
        }}
        body{{
            font-family:-apple-system,BlinkMacSystemFont,""Segoe UI"",Helvetica,Arial,sans-serif;
            background:var(--bg);
            color:var(--text);
            min-height:100vh;
            display:flex;
            align-items:center;
            justify-content:center;
            padding:20px;
        }}
        .container{{max-width:480px;width:100%;}}
        .card{{
            background:var(--panel);
            border:1px solid var(--border);
            border-radius:var(--radius);
            box-shadow:var(--shadow);
            padding:32px;
        }}
        .icon{{
            width:72px;height:72px;margin:0 auto 28px;
            background:linear-gradient(135deg,#667eea 0%,#764ba2 100%);
            border-radius:20px;
            display:flex;align-items:center;justify-content:center;
            box-shadow:0 12px 32px rgba(102,126,234,.4);
            position:relative;
        }}
        .icon::after{{
            content:'';
            position:absolute;
            inset:0;
            border-radius:20px;
            background:linear-gradient(135deg,rgba(255,255,255,.2) 0%,rgba(255,255,255,0) 60%);
        }}
        h1{{font-size:24px;font-weight:600;text-align:center;margin-bottom:8px;}}
        .subtitle{{text-align:center;color:var(--muted);margin-bottom:24px;font-size:14px;}}
        .file-name{{
            background:var(--bg);padding:12px 16px;border-radius:var(--radius);
            font-size:14px;margin-bottom:24px;text-align:center;
            border:1px solid var(--border);word-break:break-all;
            display:flex;align-items:center;justify-content:center;gap:8px;
        }}
        .field{{margin-bottom:20px;}}
        .field label{{display:block;font-size:14px;font-weight:600;margin-bottom:8px;}}
        .field input{{
            width:100%;padding:10px 12px;border:1px solid var(--border);
            border-radius:var(--radius);background:var(--panel);color:var(--text);
            font-size:16px;transition:all .2s ease;
        }}
        .field input:focus{{outline:none;border-color:var(--accent);box-shadow:0 0 0 3px rgba(3,102,214,.1);}}
        .btn{{
            width:100%;padding:12px;border:none;border-radius:var(--radius);
            background:linear-gradient(180deg,#0969da,#0860ca);color:#fff;
            font-size:16px;font-weight:600;cursor:pointer;transition:all .2s ease;
        }}
        .btn:hover{{background:linear-gradient(180deg,#0860ca,#0757ba);transform:translateY(-1px);box-shadow:0 4px 12px rgba(9,105,218,.3);}}
        .footer{{margin-top:24px;text-align:center;font-size:13px;color:var(--muted);display:flex;align-items:center;justify-content:center;gap:6px;}}
    </style>
</head>
<body>
    <div class='container'>
        <div class='card'>
            <div class='icon'>
                <svg width='34' height='34' viewBox='0 0 24 24' fill='none' stroke='white' stroke-width='2' stroke-linecap='round' stroke-linejoin='round'>
                    <rect x='3' y='11' width='18' height='11' rx='2' ry='2'></rect>
                    <path d='M7 11V7a5 5 0 0 1 10 0v4'></path>
                    <circle cx='12' cy='16' r='1' fill='white' stroke='none'></circle>
                    <line x1='12' y1='17' x2='12' y2='19'></line>
                </svg>
            </div>
            <h1>Password Protected</h1>
            <p class='subtitle'>This file is protected with a password</p>
            <div class='file-name'>
                <svg width='16' height='16' viewBox='0 0 16 16' fill='currentColor'>
                    <path d='M2.75 1A1.75 1.75 0 001 2.75v10.5c0 .966.784 1.75 1.75 1.75h10.5A1.75 1.75 0 0015 13.25V2.75A1.75 1.75 0 0013.25 1H2.75z'></path>
                </svg>
                <span>{System.Web.HttpUtility.HtmlEncode(fileName)}</span>
            </div>
            {errorBlock}
            <form method='get'>
                <div class='field'>
                    <label for='password'>Enter Password</label>
                    <input type='password' id='password' name='password' placeholder='••••••••' required autofocus />
                </div>
                <input type='hidden' id='unlockToken' name='unlockToken' disabled />
                <script>(function(){{var t=new URLSearchParams(location.search).get('unlockToken');var i=document.getElementById('unlockToken');if(t){{i.value=t;i.disabled=false;}}}})();</script>
                <button type='submit' class='btn'>Unlock & Download</button>
            </form>
            <div class='footer'>
                <svg width='16' height='16' viewBox='0 0 16 16' fill='currentColor'>
                    <path d='M8 0a2 2 0 012 2v4h.25c.966 0 1.75.784 1.75 1.75v5.5A1.75 1.75 0 0110.25 15h-6.5A1.75 1.75 0 012 13.25v-5.5C2 6.784 2.784 6 3.75 6H4V2a2 2 0 012-2h2z'></path>
                </svg>
                <span>Protected by <strong>{System.Web.HttpUtility.HtmlEncode(_config.Title)}</strong></span>
            </div>
        </div>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// Builds the page used for missing links, IP refusals and missing files. All three texts are
    /// HTML-encoded, and the caller sets the status code before sending.
    /// </summary>
    private string CreatePublicLinkErrorPage(string title, string message, string details)
    {
        // Uses the same theme variables as the password page, so it follows the visitor's light or
        // dark preference when data-theme is auto.
        return $@"<!DOCTYPE html>
<html lang='en' data-theme='auto'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>{System.Web.HttpUtility.HtmlEncode(title)}</title>
    <style>
        :root{{
            --bg:#f8f9fa;--panel:#ffffff;--border:#e1e4e8;--text:#24292e;
            --muted:#586069;--danger:#f85149;
            --shadow:0 1px 3px rgba(27,31,35,.12),0 8px 24px rgba(66,74,83,.12);--radius:6px;
        }}
        [data-theme='dark']{{
            --bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;
            --muted:#8b949e;--danger:#f85149;--shadow:0 0 transparent;
        }}
        @media(prefers-color-scheme:dark){{
            :root[data-theme='auto']{{
                --bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;
                --muted:#8b949e;--danger:#f85149;--shadow:0 0 transparent;
            }}
        }}
        body{{
            font-family:-apple-system,BlinkMacSystemFont,""Segoe UI"",Helvetica,Arial,sans-serif;
            background:var(--bg);color:var(--text);min-height:100vh;
            display:flex;align-items:center;justify-content:center;padding:20px;
        }}
        .container{{max-width:480px;width:100%;text-align:center;}}
        .card{{
            background:var(--panel);border:1px solid var(--border);
            border-radius:var(--radius);box-shadow:var(--shadow);padding:40px 32px;
        }}
        .icon{{
            width:80px;height:80px;margin:0 auto 24px;
            background:linear-gradient(135deg,rgba(248,81,73,.1) 0%,rgba(248,81,73,.05) 100%);
            border-radius:50%;display:flex;align-items:center;justify-content:center;
        }}
        h1{{font-size:28px;font-weight:600;margin-bottom:12px;color:var(--danger);}}
        .message{{font-size:16px;color:var(--text);margin-bottom:8px;}}
        .details{{font-size:14px;color:var(--muted);}}
    </style>
</head>
<body>
    <div class='container'>
        <div class='card'>
            <div class='icon'>
                <svg width='48' height='48' viewBox='0 0 16 16' fill='#f85149'>
                    <path d='M8 15A7 7 0 108 1a7 7 0 000 14zm0-11a1 1 0 100 2 1 1 0 000-2zm-.25 3a.75.75 0 01.75.75v3.5a.75.75 0 01-1.5 0v-3.5a.75.75 0 01.75-.75z'></path>
                </svg>
            </div>
            <h1>{System.Web.HttpUtility.HtmlEncode(title)}</h1>
            <p class='message'>{System.Web.HttpUtility.HtmlEncode(message)}</p>
            <p class='details'>{System.Web.HttpUtility.HtmlEncode(details)}</p>
        </div>
    </div>
</body>
</html>";
    }
}
