/*
 * Serves two document endpoints over HttpListener. One returns extracted preview text and metadata
 * as JSON. The other streams the file itself or, for PDFs, returns an HTML previewer page with the
 * stored comments embedded. Both handlers check for View permission, require a non-blank path
 * query value and pass it through RequestAccess.Require before calling DocumentViewerService.
 * Every outcome, errors included, is written to the response and reported as handled by returning
 * true, except RequestRejectedException, which the catch filters let escape to the caller.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Document viewer HTTP endpoint handlers
/// </summary>
public class DocumentViewerHandlers
{
    private readonly DocumentViewerService _viewerService;
    private readonly UserManager _userManager;

    public DocumentViewerHandlers(DocumentViewerService viewerService, UserManager userManager)
    {
        _viewerService = viewerService;
        _userManager = userManager;
    }

    // ==================== GET DOCUMENT PREVIEW ====================

    /// <summary>
    /// Get document preview (text extraction and metadata)
    /// GET /api/document/preview?path=...
    /// </summary>
    public async Task<bool> HandleGetDocumentPreviewAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // A missing user is refused with the same 403 as a user without View permission,
            // before the query is read.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to view documents");
                return true;
            }

            var query = context.Request.QueryString;
            var path = query["path"];
            // The query value wins over the X-Unlock-Token header; when both are absent the token
            // is null and is passed on unchanged.
            var unlockToken = query["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];

            if (string.IsNullOrWhiteSpace(path))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Path parameter is required");
                return true;
            }

            // From here on the handler uses the path returned by RequestAccess.Require, not the
            // raw query value.
            path = RequestAccess.Require(path, FilePermission.View);

            DocumentPreview? preview;
            // An UnauthorizedAccessException from the service becomes a 401 here, so the outer
            // catch does not turn it into a 500.
            try
            {
                preview = await _viewerService.GetDocumentPreviewAsync(path, unlockToken);
            }
            catch (System.UnauthorizedAccessException uex)
            {
                await HttpHelpers.SendErrorResponse(context, 401, uex.Message);
                return true;
            }
            if (preview == null)
            {
                await HttpHelpers.SendErrorResponse(context, 404, "Document not found or unsupported type");
                return true;
            }

            // The file name comes from preview.FilePath rather than the request path, and
            // preview.Error is sent even though success is true.
            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                data = new
                {
                    filePath = preview.FilePath,
                    fileName = Path.GetFileName(preview.FilePath),
                    fileType = preview.FileType,
                    fileSize = preview.FileSize,
                    lastModified = preview.LastModified,
                    pageCount = preview.PageCount,
                    previewText = preview.PreviewText,
                    metadata = preview.Metadata,
                    error = preview.Error
                }
            });
            return true;
        }
        catch (Exception ex) when (ex is not RequestRejectedException)
        {
            // Any other failure becomes a 500 that includes the exception message.
            await HttpHelpers.SendErrorResponse(context, 500, $"Failed to get document preview: {ex.Message}");
            return true;
        }
    }

    // ==================== VIEW DOCUMENT ====================

    /// <summary>
    /// Serve document file for viewing (PDF, DOCX, TXT, etc.)
    /// GET /api/document/view?path=...&download=false
    /// </summary>
    public async Task<bool> HandleViewDocumentAsync(HttpListenerContext context, User? user)
    {
        try
        {
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to view documents");
                return true;
            }

            var query = context.Request.QueryString;
            var path = query["path"];
            // Download is chosen by either download=true or inline=false, case-insensitively; for
            // example ?inline=FALSE gives true, and with neither value present it is false.
            var download = query["download"]?.ToLower() == "true" || query["inline"]?.ToLower() == "false";
            // Both flags default to true and only the exact value "false" in any case turns them
            // off, so allowLink=no leaves the flag set.
            var allowLink = query["allowLink"]?.ToLower() != "false";
            var allowComments = query["allowComments"]?.ToLower() != "false";

            if (string.IsNullOrWhiteSpace(path))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Path parameter is required");
                return true;
            }

            path = RequestAccess.Require(path, FilePermission.View);

            // ── PDF with annotation support ───────────────────────────────────
            if (Path.GetExtension(path).ToLower() == ".pdf")
            {
                // The extension check lowercases, so ".PDF" also matches. PDFs are never streamed
                // here, and the download flag is ignored for them.
                var previewerHtml = await BuildPdfPreviewerHtmlAsync(path, allowLink, allowComments);
                await HttpHelpers.SendHtmlResponse(context, previewerHtml);
                return true;
            }

            // A failed result is reported as 404 with the service's error text whatever the cause.
            var result = _viewerService.CreateDocumentStream(path, download);

            if (!result.Success)
            {
                await HttpHelpers.SendErrorResponse(context, 404, result.Error);
                return true;
            }

            // Status, type, length and headers must all be set before the first write to
            // OutputStream, because HttpListener sends them with the body. ContentLength64 has to
            // equal the bytes copied.
            context.Response.StatusCode = 200;
            context.Response.ContentType = result.MimeType;
            context.Response.ContentLength64 = result.ContentLength;
            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            context.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
            context.Response.Headers.Add("Accept-Ranges", "bytes");

            if (download)
            {
                // The name is taken from the resolved path and placed inside double quotes.
                context.Response.Headers.Add("Content-Disposition", $"attachment; filename=\"{Path.GetFileName(path)}\"");
            }

            if (result.Stream != null)
            {
                // The using block disposes the source stream once the copy finishes or fails.
                using (result.Stream)
                {
                    await result.Stream.CopyToAsync(context.Response.OutputStream);
                }
            }

            // Closing the output stream completes the response sent to the client.
            context.Response.OutputStream.Close();
            return true;
        }
        catch (Exception ex) when (ex is not RequestRejectedException)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Failed to serve document: {ex.Message}");
            return true;
        }
    }

    // ── PDF previewer builder ─────────────────────────────────────────────────

    private async Task<string> BuildPdfPreviewerHtmlAsync(string filePath, bool allowLink, bool allowComments)
    {
        // Only the file name, not the full path, reaches the HTML page.
        var fileName = Path.GetFileName(filePath);

        // Load existing comments/highlights from DB
        var commentDb = new FileServerLib.Services.CommentDatabase();
        // Comments are read through a new CommentDatabase on every call, looked up by the resolved
        // path.
        var comments = await commentDb.GetCommentsAsync(filePath);
        // Map to JS-friendly shape
        var allComments = comments.Select(c => new {
            id          = c.Id,
            username    = c.Username,
            text        = c.CommentText,
            page        = c.PageNumber,
            type        = c.IsHighlight ? "highlight" : "comment",
            x           = c.SelectionLeft   ?? 0,
            y           = c.SelectionTop    ?? 0,
            w           = (c.SelectionRight  ?? 0) - (c.SelectionLeft   ?? 0),
            h           = (c.SelectionBottom ?? 0) - (c.SelectionTop    ?? 0),
            color       = c.HighlightColor,
            tags        = c.Tags ?? "[]",
            priority    = c.Priority ?? "normal",
            status      = c.Status ?? "open",
            resolved    = c.IsResolved,
            replyCount  = 0,
            createdAt   = c.CreatedAt,
            permission  = c.Permission.ToString()
        }).ToList();

        // Width and height above come from the selection edges, with a missing edge counted as 0.
        // For example, left 10 and right 60 give w 50. Tags default to the string "[]", priority
        // to "normal", status to "open", and replyCount is always 0.
        var commentsJson = System.Text.Json.JsonSerializer.Serialize(allComments);

        // Feature flags → JS
        var canShareLink     = allowLink;
        var canAnnotate      = allowComments;

        // The two query flags are passed through unchanged as the share-link and annotation
        // switches.
        return PdfPreviewerHtml.Build(fileName, commentsJson, canShareLink, canAnnotate);
    }
}
