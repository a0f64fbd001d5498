/*
 * Serves a view-only browser page for a public link, plus the raw bytes that page embeds.
 * ServePageAsync refuses download queries and passes the host's password gate. It then checks that
 * the file has a viewable extension, exists and has no encrypted ancestor folder, consumes one
 * link access, and issues a 30-minute "view" session ticket that it puts into a /raw URL.
 * HandleRawAsync accepts only a GET carrying a valid ticket for the same link, repeats the
 * download, kind and existence checks, and streams either the whole file or one byte range inline.
 * Text files are rendered into the page itself, so the raw endpoint refuses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Browser viewing of a PUBLIC link for non-text files - images, videos, audio and PDFs.
/// This is a CONVENIENCE, never a security control: a browser will happily reassemble
/// anything it renders, and none of this is copy protection. The actual control is that
/// the page offers no download - no disposition:attachment, no download link, download=""
/// or ?download=1, and raw answers are session-only.
/// </summary>
internal sealed class PublicViewHandlers
{
    /// <summary>
    /// One ticket is issued per page load; once it lapses, raw requests fail with view_expired and
    /// the visitor must open the link again, which spends another access.
    /// </summary>
    private static readonly TimeSpan ViewTicketLifetime = TimeSpan.FromMinutes(30);

    // Classification is by extension alone.
    private static Dictionary<string, ViewKind> BuildKinds()
    {
        // Case-insensitive, so ".PNG" and ".png" find the same entry; no extension appears in more
        // than one group, so the assignment order does not matter.
        var kinds = new Dictionary<string, ViewKind>(StringComparer.OrdinalIgnoreCase);

        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", ".avif", ".ico" })
            kinds[ext] = ViewKind.Image;

        kinds[".pdf"] = ViewKind.Pdf;

        foreach (var ext in new[] { ".mp4", ".webm", ".ogv", ".m4v", ".mov" })
            kinds[ext] = ViewKind.Video;

        foreach (var ext in new[] { ".mp3", ".wav", ".ogg", ".oga", ".m4a", ".flac", ".aac", ".opus" })
            kinds[ext] = ViewKind.Audio;

        // These kinds are read and escaped into the page by BuildTextAsync and are never served
        // through HandleRawAsync.
        foreach (var ext in new[]
         {
             ".txt", ".md", ".log", ".csv", ".json", ".xml", ".yaml", ".yml", ".ini", ".conf",
             ".cfg", ".toml", ".js", ".ts", ".css", ".cs", ".py", ".java", ".c", ".cpp", ".h",
             ".sql", ".sh", ".bat", ".ps1",
         })
            kinds[ext] = ViewKind.Text;

        return kinds;
    }

    /// <summary>
    /// Built once when the type is initialised and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, ViewKind> Kinds = BuildKinds();

    // Larger text files are shown truncated to this size.
    private const long MaxTextBytes = 1024 * 1024;

    /// <summary>
    /// Supplies the password gate, link counters, sessions, file service, logging and
    /// encrypted-folder lookup that both handlers rely on.
    /// </summary>
    private readonly PublicLinkHandlers _host;

    public PublicViewHandlers(PublicLinkHandlers host)
    {
        _host = host;
    }

    /// <summary>The viewer kind for a file name, or null if this server cannot view it.</summary>
    public static ViewKind? Classify(string fileName)
    {
        // Trailing dots and spaces are trimmed first, so "photo.jpg." and "photo.jpg " classify as
        // images; a null name becomes empty, has no extension and yields null, as does "a.tar.gz",
        // whose ".gz" is not in the table.
        var ext = Path.GetExtension((fileName ?? string.Empty).TrimEnd('.', ' '));
        return Kinds.TryGetValue(ext, out var kind) ? kind : (ViewKind?)null;
    }

    /// <summary>
    /// True when the query asks for a download (any download value other than "0" or "false");
    /// such requests are refused.
    /// </summary>
    private static bool AsksForDownload(HttpListenerRequest request)
    {
        var value = request.QueryString["download"];
        // For example download=1 or download=yes is refused, while download=0, download=FALSE, an
        // empty value or no parameter at all is allowed.
        return !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task ServePageAsync(PublicLinkCall call)
    {
        var request = call.Request;
        var response = call.Response;

        // Applied before any branch, so each outcome of this method carries it.
        PublicLinkPages.NoStore(response);

        // Checked before the password gate: once someone has the password they must not be
        // able to use it to make the page download anyway.
        if (AsksForDownload(request))
        {
            _host.LogAccess(call, "denied", "download_disabled", 0);
            response.StatusCode = 403;

            await HttpHelpers.SendHtmlAsync(response, PublicLinkPages.Error(
                "Download Disabled",
                "This link can only be viewed in the browser.",
                "The owner did not allow downloading through this link."));
            return;
        }

        // When Item1 is false this method writes nothing more and returns.
        var gate = await _host.GatePasswordAsync(call, Path.GetFileName(call.CanonicalPath), "This file is protected with a password", "Unlock & View");
        if (!gate.Item1)
            return;

        var fullPath = _host.FileService.GetFullPath(call.CanonicalPath);

        // An unviewable type, a missing file and a file under an encrypted folder all produce the
        // same 404 page; this check comes before TryConsumeAccess, so none of them spends an
        // access.
        if (Classify(Path.GetFileName(fullPath)) is not { } kind || !File.Exists(fullPath)
            || _host.EncryptedFolders?.FindEncryptedAncestor(call.CanonicalPath) is not null)
        {
            _host.LogAccess(call, "denied", "not_found", 0);
            response.StatusCode = 404;

            await HttpHelpers.SendHtmlAsync(response, PublicLinkPages.Error(
                "File Not Found",
                "The requested file could not be found.",
                "The file may have been moved or deleted."));
            return;
        }

        // One ACCESS per page load, counted once here, before any resource request - a page
        // that pulls in N resources must not spend N of a limited link's accesses as it opens.
        if (!_host.Links.TryConsumeAccess(call.LinkId))
        {
            // 410 is used both for an expired link and for one whose access limit is used up.
            _host.LogAccess(call, "denied", "limit_reached", 0);
            response.StatusCode = 410;

            await HttpHelpers.SendHtmlAsync(response, PublicLinkPages.Error(
                "Link Expired",
                "This link has expired or reached its view limit.",
                "Ask the owner of the file for a new link."));
            return;
        }

        var info = new FileInfo(fullPath);
        // The ticket is bound to this link id and the purpose "view", the same pair HandleRawAsync
        // validates.
        var ticket = _host.Sessions.Issue(call.LinkId, "view", ViewTicketLifetime);
        var rawUrl = "/public/" + call.LinkId + "/raw?t=" + ticket;

        // For text kinds this call reads the file now, and the file content ends up inside the
        // returned HTML.
        var html = await BuildPageAsync(info, kind, rawUrl, _host.PreviewTagsFor(call));

        // The logged and published length is the full file size, even when a text view is
        // truncated.
        _host.LogAccess(call, "view", "ok", info.Length);
        _host.PublishAccessed(call, "view", info.Length);

        response.StatusCode = 200;
        await HttpHelpers.SendHtmlAsync(response, html);
    }

    private async Task<string> BuildPageAsync(FileInfo file, ViewKind kind, string rawUrl, string previewTags)
    {
        // Each branch passes the raw URL and the file name through H before placing them in
        // attributes; the PDF fragment is appended after escaping, so its "&amp;" is written
        // already escaped.
        string viewer = kind switch
        {
            ViewKind.Image => "<img src=\"" + PublicLinkPages.H(rawUrl) + "\" alt=\"" + PublicLinkPages.H(file.Name) + "\" draggable=\"false\" />",

            ViewKind.Video => "<video src=\"" + PublicLinkPages.H(rawUrl) + "\" controls controlsList=\"nodownload noremoteplayback\" disablePictureInPicture playsinline preload=\"metadata\"></video>",
            ViewKind.Audio => "<audio src=\"" + PublicLinkPages.H(rawUrl) + "\" controls controlsList=\"nodownload\" preload=\"metadata\"></audio>",

            // #toolbar=0 is only a hint that some PDF viewers honour.
            ViewKind.Pdf => "<iframe src=\"" + PublicLinkPages.H(rawUrl) + "#toolbar=0&amp;navpanes=0\" title=\"" + PublicLinkPages.H(file.Name) + "\"></iframe>",

            _ => await BuildTextAsync(file),
        };

        // The name appears twice, as the tooltip and as the visible text, and is escaped in both
        // places.
        var body = "<div class=\"viewer\">\r\n"
            + "  <header><span class=\"name\" title=\"" + PublicLinkPages.H(file.Name) + "\">" + PublicLinkPages.H(file.Name) + "</span>"
            + "<span class=\"size\">" + PublicLinkPages.H(PublicLinkPages.FormatBytes(file.Length)) + "</span></header>\r\n"
            + "  <main>" + viewer + "</main>\r\n"
            + "  <footer>View only. This page does not offer a download, but a browser can still save what it shows - this is a convenience, not copy protection.</footer>\r\n"
            + "</div>";

        return PublicLinkPages.Shell(file.Name + " - " + _host.ServerTitle, ViewerCss, body, string.Empty, previewTags);
    }

    private static async Task<string> BuildTextAsync(FileInfo file)
    {
        // The share flags let other writers or deleters keep working on the file while it is read.
        await using var stream = new FileStream(
            file.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920,
            useAsync: true);

        // The cap keeps the int cast in range: a 300 KB file gets a 300 KB buffer, and a 5 MB file
        // gets 1,048,576 bytes.
        var buffer = new byte[(int)Math.Min(stream.Length, MaxTextBytes)];
        var read = 0;
        // ReadAsync may return fewer bytes than requested, so reads repeat until the buffer is
        // full or the stream ends, which leaves read smaller than the buffer.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0)
                break;
            read += n;
        }

        // UTF-8 with replacement characters rather than a byte-order sniff. Text is HTML-escaped
        // so the file's content cannot inject markup.
        var text = Encoding.UTF8.GetString(buffer, 0, read);
        // The notice depends on the length at open time; a cut at exactly 1 MiB can split a
        // multi-byte UTF-8 character, which then decodes as a replacement character.
        var more = stream.Length > MaxTextBytes ? "<div class=\"hint\">Only the first " + PublicLinkPages.FormatBytes(MaxTextBytes) + " of this file are shown.</div>" : string.Empty;

        return "<pre class=\"text\">" + PublicLinkPages.H(text) + "</pre>" + more;
    }

    public async Task HandleRawAsync(PublicLinkCall call)
    {
        var request = call.Request;
        var response = call.Response;

        PublicLinkPages.NoStore(response);

        // Any other method, HEAD included, gets 405 with Allow: GET and an empty body.
        if (!request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Allow"] = "GET";
            response.StatusCode = 405;
            response.Close();
            return;
        }

        // The download refusal comes before the ticket check, so it applies even with a valid
        // ticket.
        if (AsksForDownload(request))
        {
            _host.LogAccess(call, "denied", "download_disabled", 0);
            await PublicLinkHandlers.SendJsonErrorAsync(response, 403, "This link can only be viewed in the browser.", "download_disabled");
            return;
        }

        // The ticket comes from the t parameter. No link access is consumed here, so a player
        // issuing many range requests spends nothing beyond the page load.
        if (!_host.Sessions.IsValid(request.QueryString["t"], call.LinkId, "view"))
        {
            _host.LogAccess(call, "denied", "bad_ticket", 0);
            await PublicLinkHandlers.SendJsonErrorAsync(response, 403, "This view has expired. Open the link again.", "view_expired");
            return;
        }

        var fullPath = _host.FileService.GetFullPath(call.CanonicalPath);

        // Text is refused because the page already contains it; these failures are answered
        // without an access-log entry.
        if (Classify(Path.GetFileName(fullPath)) is not { } kind || kind == ViewKind.Text || !File.Exists(fullPath)
            || _host.EncryptedFolders?.FindEncryptedAncestor(call.CanonicalPath) is not null)
        {
            await PublicLinkHandlers.SendJsonErrorAsync(response, 404, "The requested file could not be found.", "not_found");
            return;
        }

        var info = new FileInfo(fullPath);
        var fileLength = info.Length;

        response.ContentType = MimeTypeService.GetMimeType(info.Extension);
        // Content-Disposition is set to inline and never to attachment, so the browser renders the
        // content rather than offering it as a download.
        response.Headers["Content-Disposition"] = "inline";
        response.Headers["Accept-Ranges"] = "bytes";

        // Called before the PDF branch; assigning the header through the indexer replaces any
        // Content-Security-Policy value present at that point.
        HttpHelpers.ApplyUserContentSafety(response, info.Name);

        // PDFs are shown in a frame of the view page, so same-origin framing is allowed for them.
        if (kind == ViewKind.Pdf)
            response.Headers["Content-Security-Policy"] = "frame-ancestors 'self'";

        // A single byte range is served so that players can seek.
        long start = 0;
        // The default covers the whole file, 0 to length-1, and is used when there is no usable
        // Range header.
        var end = fileLength - 1;
        var isPartial = false;

        var rangeHeader = request.Headers["Range"];
        // A Range header in another unit or with several ranges is ignored, and the whole file is
        // sent with 200.
        if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && !rangeHeader.Contains(','))
        {
            var spec = rangeHeader["bytes=".Length..].Trim();
            var dash = spec.IndexOf('-');
            bool valid;

            // A spec without a dash, such as "bytes=100", is treated as invalid and answered with
            // 416.
            if (dash < 0)
            {
                valid = false;
            }
            else
            {
                var startText = spec[..dash];
                var endText = spec[(dash + 1)..];

                if (startText.Length == 0)
                {
                    // Suffix form: "bytes=-500" on a 2000-byte file gives 1500-1999, and
                    // "bytes=-5000" clamps the start to 0; "bytes=-0" is invalid.
                    valid = long.TryParse(endText, out var suffix) && suffix > 0;
                    if (valid)
                    {
                        start = Math.Max(0, fileLength - suffix);
                        end = fileLength - 1;
                    }
                }
                else
                {
                    // "bytes=100-" runs to the end of the file, and "bytes=100-50" is invalid
                    // because the end is below the start.
                    valid = long.TryParse(startText, out start) && start >= 0;
                    if (valid && endText.Length > 0)
                        valid = long.TryParse(endText, out end) && end >= start;
                    else if (valid)
                        end = fileLength - 1;
                }
            }

            // An empty file cannot satisfy any range, because start >= 0 >= fileLength, so any
            // valid Range header on it gets 416.
            if (!valid || start >= fileLength)
            {
                response.StatusCode = 416;
                response.Headers["Content-Range"] = "bytes */" + fileLength;
                response.Close();
                return;
            }

            // An end past the file is clamped, so "bytes=0-999999" on a 2000-byte file becomes
            // 0-1999.
            end = Math.Min(end, fileLength - 1);
            isPartial = true;
        }

        // For an empty file the end is -1, so the count is forced to 0 and the response is a 200
        // with no body.
        var count = fileLength == 0 ? 0 : end - start + 1;

        // For example the suffix case above sends 206 with "bytes 1500-1999/2000" and a
        // Content-Length of 500.
        response.StatusCode = isPartial ? 206 : 200;
        if (isPartial)
            response.Headers["Content-Range"] = $"bytes {start}-{end}/{fileLength}";
        response.ContentLength64 = count;

        try
        {
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 81920,
                useAsync: true);

            if (start > 0)
                stream.Seek(start, SeekOrigin.Begin);

            var buffer = new byte[81920];
            var remaining = count;

            while (remaining > 0)
            {
                // Each chunk is at most 81920 bytes and never more than what remains, so the int
                // cast cannot overflow.
                var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                if (read == 0)
                    break;

                await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                remaining -= read;
            }

            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The viewer gave up (scrolled away, stopped playback) - nothing is wrong.
        }
    }

    /// <summary>
    /// Overrides the shell's centred body layout and uses the page's --border, --panel, --muted and
    /// --radius variables; images and videos leave 130px of height for the header and footer.
    /// </summary>
    private const string ViewerCss =
        "body{display:block;padding:0;min-height:100vh;align-items:initial;justify-content:initial;}\r\n"
        + ".viewer{display:flex;flex-direction:column;min-height:100vh;}\r\n"
        + ".viewer header{display:flex;justify-content:space-between;gap:12px;padding:10px 16px;border-bottom:1px solid var(--border);background:var(--panel);font-size:14px;}\r\n"
        + ".viewer header .name{font-weight:600;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;}\r\n"
        + ".viewer header .size{color:var(--muted);white-space:nowrap;}\r\n"
        + ".viewer main{flex:1;display:flex;flex-direction:column;align-items:center;justify-content:center;padding:16px;min-height:0;}\r\n"
        + ".viewer img,.viewer video{max-width:100%;max-height:calc(100vh - 130px);}\r\n"
        + ".viewer audio{width:min(560px,100%);}\r\n"
        + ".viewer iframe{width:100%;flex:1 1 auto;height:auto;min-height:240px;border:1px solid var(--border);background:#fff;}\r\n"
        + ".viewer pre.text{width:100%;max-width:1100px;margin:0;padding:14px;overflow:auto;background:var(--panel);border:1px solid var(--border);border-radius:var(--radius);font:13px/1.5 ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;white-space:pre-wrap;word-break:break-word;}\r\n"
        + ".viewer footer{padding:8px 16px;font-size:12px;color:var(--muted);border-top:1px solid var(--border);text-align:center;}\r\n"
        + "@media(max-width:600px){.viewer main{padding:8px;}.viewer header{padding:10px 12px;}.viewer footer{padding:6px 12px;font-size:11px;}}";
}
