/*
 * Serves the recycle bin: one handler renders a full HTML page listing binned items, and three
 * JSON handlers restore one item, delete one item permanently, or empty the whole bin, each by
 * delegating to FileSystemService. The page's embedded script posts to /api/recycle/restore,
 * /api/recycle/delete and /api/recycle/empty, sending each item's stored name back as fileName.
 * After a success it reloads, so the listing is always rebuilt from the service. Stored names may
 * carry a timestamp prefix: DisplayName strips it for display, and DeletedAt turns it into the
 * deletion time or falls back to the item's modification time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using System.Web;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Holds no per-request state: both fields are set once in the constructor and only read
    /// afterwards, so one instance can serve every request.
    /// </summary>
    public class RecycleBinHandlers
    {
        /// <summary>
        /// Supplies the bin listing and performs restore, permanent delete and empty; each of the
        /// four Handle methods calls into it.
        /// </summary>
        private readonly FileSystemService _fileService;
        /// <summary>
        /// Read only for its Title, which is HTML-encoded into the page's title element.
        /// </summary>
        private readonly FileServerConfig _config;

        /// <summary>
        /// Stores both dependencies as given, with no checks.
        /// </summary>
        public RecycleBinHandlers(FileSystemService fileService, FileServerConfig config)
        {
            _fileService = fileService;
            _config = config;
        }

        /// <summary>
        /// Builds the listing from GetRecycleBin and sends it as a complete HTML page. Each item's
        /// visible name and tooltip come from DisplayName with the timestamp discarded, while both
        /// buttons carry the full stored name in data-name. HtmlEncode keeps quotes and angle
        /// brackets from breaking the attribute, and the browser's dataset decodes the entities
        /// again, so the script posts back exactly the stored name the service listed, prefix
        /// included.
        /// </summary>
        public async Task HandleRecycleBinAsync(HttpListenerContext context)
        {
            // The page shows whatever the service returns at this moment; the script reloads after
            // each change instead of editing the page in place.
            var items = _fileService.GetRecycleBin();

            // An empty list yields a single empty-state block instead of rows; otherwise the rows
            // are concatenated with no separator. Folders show the word Folder in place of a size.
            // Extension is coalesced to an empty string so GetFileIconSvg can lowercase it without
            // a null.
            string itemsHtml = items.Count == 0 ?
               @"<div class='empty-state'>
                  <svg class='empty-icon' width='64' height='64' viewBox='0 0 16 16' fill='currentColor'>
                    <path d='M11 1.75V3h2.25a.75.75 0 010 1.5H2.75a.75.75 0 010-1.5H5V1.75C5 .784 5.784 0 6.75 0h2.5C10.216 0 11 .784 11 1.75zM4.496 6.675l.66 6.6a.25.25 0 00.249.225h5.19a.25.25 0 00.249-.225l.66-6.6a.75.75 0 011.492.149l-.66 6.6A1.748 1.748 0 0110.595 15h-5.19a1.75 1.75 0 01-1.741-1.575l-.66-6.6a.75.75 0 111.492-.15zM6.5 1.75V3h3V1.75a.25.25 0 00-.25-.25h-2.5a.25.25 0 00-.25.25z'></path>
                  </svg>
                  <h3>Recycle Bin is Empty</h3>
                  <p>Deleted files will appear here</p>
               </div>" :
               string.Join("", items.Select(item => $@"
                <div class='recycle-item'>
                    <div class='item-icon-wrapper'>
                      {GetFileIconSvg(item.IsDirectory, item.Extension ?? "")}
                    </div>
                    <div class='item-info'>
                        <div class='item-name' title='{System.Web.HttpUtility.HtmlEncode(DisplayName(item.Name, out _))}'>{System.Web.HttpUtility.HtmlEncode(DisplayName(item.Name, out _))}</div>
                        <div class='item-meta'>
                            <span>{(item.IsDirectory ? "Folder" : item.FormattedSize)}</span>
                            <span class='separator' aria-hidden='true'>&middot;</span>
                            <span>Deleted: {DeletedAt(item).ToString("MMM dd, yyyy HH:mm", CultureInfo.InvariantCulture)}</span>
                        </div>
                    </div>
                    <div class='item-actions'>
                        <button class='btn btn-restore' data-name='{System.Web.HttpUtility.HtmlEncode(item.Name)}' onclick='restore(this.dataset.name)'>
                            <svg width='14' height='14' viewBox='0 0 16 16' fill='currentColor'>
                              <path d='M1.705 8.005a.75.75 0 01.834.656 5.5 5.5 0 009.592 2.97l-1.204-1.204a.25.25 0 01.177-.427h3.646a.25.25 0 01.25.25v3.646a.25.25 0 01-.427.177l-1.38-1.38A7.001 7.001 0 011.05 8.84a.75.75 0 01.656-.834z'></path>
                            </svg>
                            <span>Restore</span>
                        </button>
                        <button class='btn btn-delete' data-name='{System.Web.HttpUtility.HtmlEncode(item.Name)}' onclick='deletePermanently(this.dataset.name)'>
                            <svg width='14' height='14' viewBox='0 0 16 16' fill='currentColor'>
                              <path d='M11 1.75V3h2.25a.75.75 0 010 1.5H2.75a.75.75 0 010-1.5H5V1.75C5 .784 5.784 0 6.75 0h2.5C10.216 0 11 .784 11 1.75zM4.496 6.675l.66 6.6a.25.25 0 00.249.225h5.19a.25.25 0 00.249-.225l.66-6.6a.75.75 0 011.492.149l-.66 6.6A1.748 1.748 0 0110.595 15h-5.19a1.75 1.75 0 01-1.741-1.575l-.66-6.6a.75.75 0 111.492-.15z'></path>
                            </svg>
                            <span>Delete Forever</span>
                        </button>
                    </div>
                </div>"));

            // itemsHtml was already encoded field by field above, so GetRecycleBinHtml inserts it
            // without further escaping.
            string html = GetRecycleBinHtml(itemsHtml);
            await HttpHelpers.SendHtmlAsync(context.Response, html);
        }

        /// <summary>
        /// Expects a JSON object with a fileName string. A body that reads as null, or that lacks
        /// that key, gets an error JSON reply, and the method returns before the bin is touched.
        /// </summary>
        public async Task HandleRestoreFromRecycleBinAsync(HttpListenerContext context)
        {
            var data = await HttpHelpers.ReadJsonAsync<Dictionary<string, string>>(context.Request);

            if (data == null || !data.TryGetValue("fileName", out string? fileName))
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request data"));
                return;
            }

            // RequireName runs on the client-supplied name before the service call, so whatever it
            // enforces applies ahead of the restore. The restore always gets "/" as its second
            // argument, because the request carries no destination.
            RequestAccess.RequireName(fileName);
            bool success = _fileService.RestoreFromRecycleBin(fileName, "/");

            // The service's boolean is the only outcome signal; a false becomes a generic message,
            // and no detail of why the restore failed reaches the client.
            if (success)
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Restored successfully"));
            }
            else
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Failed to restore"));
            }
        }

        /// <summary>
        /// Takes the same request shape and runs the same checks as the restore handler, but
        /// removes the named item from the bin through PermanentDelete. The page's confirm dialog
        /// is the only prompt before this request is sent.
        /// </summary>
        public async Task HandlePermanentDeleteAsync(HttpListenerContext context)
        {
            var data = await HttpHelpers.ReadJsonAsync<Dictionary<string, string>>(context.Request);

            if (data == null || !data.TryGetValue("fileName", out string? fileName))
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid request data"));
                return;
            }

            // Called on the client-supplied name ahead of PermanentDelete, so whatever it enforces
            // is applied before anything is removed.
            RequestAccess.RequireName(fileName);
            bool success = _fileService.PermanentDelete(fileName);

            if (success)
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Permanently deleted"));
            }
            else
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Failed to delete"));
            }
        }

        /// <summary>
        /// Reads no request body; the page script posts with no payload after its own confirm
        /// prompt. The whole bin is cleared in one service call, and that single boolean decides
        /// the reply.
        /// </summary>
        public async Task HandleEmptyRecycleBinAsync(HttpListenerContext context)
        {
            bool success = _fileService.EmptyRecycleBin();

            if (success)
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Recycle bin emptied"));
            }
            else
            {
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Failed to empty recycle bin"));
            }
        }

        // Binned items may be stored as "yyyyMMdd_HHmmssfff_Name" or "yyyyMMdd_HHmmss_Name".
        // The display name is recovered for the listing, and the embedded timestamp is
        // returned as the deletion time.
        internal static string DisplayName(string storedName, out DateTime? deletedAt)
        {
            // deletedAt stays null whenever no prefix matches; DeletedAt relies on that null to
            // fall back to the modification time.
            deletedAt = null;
            // The longer format with milliseconds is tried first. A name in the shorter form
            // either fails the underscore test at index 18 or fails the exact parse of its first
            // 18 characters, which contain its own separator, and then matches on the second pass.
            foreach (var format in new[] { "yyyyMMdd_HHmmssfff", "yyyyMMdd_HHmmss" })
            {
                // Requires at least one character after the separator. With the 18-character
                // format, a name must be 20 characters or longer and have '_' at index 18. A name
                // that is only a timestamp plus an underscore is shown unchanged. This check also
                // keeps the index and slices below in range.
                if (storedName.Length <= format.Length + 1 || storedName[format.Length] != '_') continue;
                // Only a prefix that parses as a real date and time is stripped. For example,
                // "99999999_999999_x" passes the length and underscore checks for the short format
                // but fails the parse, because month 99 is invalid, so it is returned whole.
                // AssumeLocal makes the parsed time local.
                if (DateTime.TryParseExact(storedName[..format.Length], format,
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var ts))
                {
                    deletedAt = ts;
                    // For the millisecond form the display name starts at index 19, and for the
                    // seconds form at index 16.
                    return storedName[(format.Length + 1)..];
                }
            }
            return storedName;
        }

        /// <summary>
        /// Feeds only the Deleted: column. Items without a recognised prefix show their ModifiedAt
        /// there, so the column is a real deletion time only for prefixed names.
        /// </summary>
        private static DateTime DeletedAt(FileItem item)
        {
            // DisplayName is called only for its out value; the returned name is discarded.
            DisplayName(item.Name, out var deletedAt);
            return deletedAt ?? item.ModifiedAt;
        }

        /// <summary>
        /// Folders get a blue folder icon whatever their extension. Files get one document shape
        /// whose fill is chosen from the lowercased extension, so ".PNG" and ".png" land in the
        /// same case. The cases include the leading dot, so an extension without it, an empty one
        /// or an unlisted one gets the grey default.
        /// </summary>
        private static string GetFileIconSvg(bool isDirectory, string extension)
        {
            if (isDirectory)
            {
                return @"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 16' fill='#54aeff'>
                <path d='M1.75 1A1.75 1.75 0 000 2.75v10.5C0 14.216.784 15 1.75 15h12.5A1.75 1.75 0 0016 13.25v-8.5A1.75 1.75 0 0014.25 3H7.5a.25.25 0 01-.2-.1l-.9-1.2C6.07 1.26 5.55 1 5 1H1.75z'></path>
            </svg>";
            }

            // Several groups share a fill: images and audio use one value, and video, PDF and
            // presentation files use another.
            string color = extension.ToLowerInvariant() switch
            {
                ".txt" or ".log" or ".md" => "#0969da",
                ".jpg" or ".png" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp" => "#bf4b8a",
                ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm" => "#c93c37",
                ".mp3" or ".aac" or ".wav" or ".ogg" or ".flac" => "#bf4b8a",
                ".pdf" => "#c93c37",
                ".doc" or ".docx" => "#2188ff",
                ".xls" or ".xlsx" => "#1a7f37",
                ".ppt" or ".pptx" => "#c93c37",
                ".tar" or ".zip" or ".rar" or ".7z" or ".gz" => "#953800",
                ".msi" or ".dll" or ".exe" => "#59636e",
                ".xml" or ".css" or ".cs" or ".py" or ".js" or ".ts" or ".java" or ".html" or ".json" => "#59636e",
                _ => "#959da5"
            };

            return $@"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 16' fill='{color}'>
            <path d='M2 1.75C2 .784 2.784 0 3.75 0h6.586c.464 0 .909.184 1.237.513l2.914 2.914c.329.328.513.773.513 1.237v9.586A1.75 1.75 0 0113.25 16h-9.5A1.75 1.75 0 012 14.25V1.75zm1.75-.25a.25.25 0 00-.25.25v12.5c0 .138.112.25.25.25h9.5a.25.25 0 00.25-.25V6h-2.75A1.75 1.75 0 019 4.25V1.5H3.75a.25.25 0 00-.25.25zM10.5 4.25c0 .138.112.25.25.25h2.688a.252.252 0 00-.011-.013l-2.914-2.914a.272.272 0 00-.013-.011V4.25z'></path>
        </svg>";
        }

        /// <summary>
        /// Wraps the item markup in a self-contained page. It has inline CSS with light and dark
        /// palettes, a header with a link back to / and an Empty Recycle Bin button, the item
        /// panel, a toast element, and the script that drives the buttons.
        /// </summary>
        private string GetRecycleBinHtml(string itemsHtml)
        {
            // The page is an interpolated verbatim string, so every literal brace in the CSS and
            // script is doubled, and so are the quotes around the font name. A single brace added
            // here starts an interpolation hole and breaks compilation. In the script, showToast
            // keeps its timer on the function itself, so a new toast cancels the previous hide.
            // Each action reloads the page one second after a success. A theme saved in
            // localStorage under 'theme' overrides the default auto attribute, which otherwise
            // follows the system colour scheme.
            return $@"<!DOCTYPE html>
<html lang='en' data-theme='auto'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Recycle Bin - {HttpUtility.HtmlEncode(_config.Title)}</title>
    <style>
        :root{{--bg:#f8f9fa;--panel:#ffffff;--border:#e1e4e8;--text:#24292e;--muted:#586069;--accent:#0366d6;--success:#28a745;--danger:#d73a49;--hover:#f6f8fa;--hover-border:#d1d5da;--shadow:0 1px 3px rgba(27,31,35,.12),0 8px 24px rgba(66,74,83,.12);--radius:6px;color-scheme:light;}}
        [data-theme='dark']{{--bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;--muted:#8b949e;--accent:#58a6ff;--success:#3fb950;--danger:#f85149;--hover:#21262d;--hover-border:#444c56;--shadow:0 0 transparent;color-scheme:dark;}}
        @media(prefers-color-scheme:dark){{:root[data-theme='auto']{{--bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;--muted:#8b949e;--accent:#58a6ff;--success:#3fb950;--danger:#f85149;--hover:#21262d;--hover-border:#444c56;--shadow:0 0 transparent;color-scheme:dark;}}}}
        *{{box-sizing:border-box;}}
        body{{margin:0;font-family:-apple-system,BlinkMacSystemFont,""Segoe UI"",Helvetica,Arial,sans-serif;background:var(--bg);color:var(--text);font-size:14px;line-height:1.5;padding:20px;}}
        button{{font-family:inherit;}}
        .container{{max-width:1200px;margin:0 auto;}}
        .header{{background:var(--panel);border:1px solid var(--border);border-radius:var(--radius);padding:20px;box-shadow:var(--shadow);margin-bottom:16px;display:flex;align-items:center;justify-content:space-between;flex-wrap:wrap;gap:12px;}}
        .header-title{{display:flex;align-items:center;gap:12px;flex:1;}}
        .header-icon{{width:40px;height:40px;background:var(--danger);border-radius:8px;display:flex;align-items:center;justify-content:center;padding:8px;flex-shrink:0;}}
        .header-icon svg{{width:100%;height:100%;fill:#fff;}}
        h1{{font-size:20px;font-weight:600;margin:0;}}
        .header-actions{{display:flex;gap:8px;flex-wrap:wrap;}}
        .btn{{padding:8px 16px;border:1px solid var(--border);border-radius:var(--radius);background:var(--panel);color:var(--text);cursor:pointer;font-weight:500;font-size:14px;display:inline-flex;align-items:center;gap:6px;transition:all .2s ease;text-decoration:none;}}
        .btn:hover{{background:var(--hover);border-color:var(--hover-border);transform:translateY(-1px);}}
        .btn-primary{{background:linear-gradient(180deg,#0969da,#0860ca);border-color:#0969da;color:#fff;}}
        .btn-primary:hover{{background:linear-gradient(180deg,#0860ca,#0757ba);border-color:#0757ba;}}
        .btn-danger-main{{background:linear-gradient(180deg,#cf222e,#c4192b);border-color:#cf222e;color:#fff;}}
        .btn-danger-main:hover{{background:linear-gradient(180deg,#c4192b,#b71c26);border-color:#b71c26;}}
        .panel{{background:var(--panel);border:1px solid var(--border);border-radius:var(--radius);overflow:hidden;box-shadow:0 1px 3px rgba(27,31,36,.04);}}
        .recycle-item{{display:flex;align-items:center;gap:16px;padding:16px;border-bottom:1px solid var(--border);transition:background .15s ease;}}
        .recycle-item:last-child{{border-bottom:none;}}
        .recycle-item:hover{{background:var(--hover);}}
        .item-icon-wrapper{{width:40px;height:40px;display:flex;align-items:center;justify-content:center;flex-shrink:0;}}
        .item-icon-wrapper svg{{width:32px;height:32px;}}
        .item-info{{flex:1;min-width:0;}}
        .item-name{{font-weight:600;font-size:14px;margin-bottom:4px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}}
        .item-meta{{font-size:12px;color:var(--muted);display:flex;gap:6px;align-items:center;}}
        .item-meta .separator{{opacity:0.6;}}
        .item-actions{{display:flex;gap:8px;flex-shrink:0;flex-wrap:wrap;}}
        .btn-restore{{background:linear-gradient(180deg,#1a7f37,#18772f);border-color:#1a7f37;color:#fff;font-size:12px;padding:6px 12px;}}
        .btn-restore:hover{{background:linear-gradient(180deg,#18772f,#166d2a);border-color:#166d2a;}}
        .btn-delete{{background:linear-gradient(180deg,#cf222e,#c4192b);border-color:#cf222e;color:#fff;font-size:12px;padding:6px 12px;}}
        .btn-delete:hover{{background:linear-gradient(180deg,#c4192b,#b71c26);border-color:#b71c26;}}
        .empty-state{{padding:80px 20px;text-align:center;color:var(--muted);}}
        .empty-icon{{width:64px;height:64px;margin:0 auto 16px;opacity:0.5;color:var(--muted);}}
        .empty-state h3{{font-size:18px;font-weight:600;margin-bottom:8px;color:var(--text);}}
        .empty-state p{{font-size:14px;}}
        .toast{{position:fixed;top:20px;right:20px;display:none;gap:8px;align-items:flex-start;padding:16px;border-radius:var(--radius);border:1px solid var(--border);background:var(--panel);box-shadow:0 8px 24px rgba(140,149,159,.2);z-index:10001;max-width:min(400px,calc(100vw - 40px));overflow-wrap:anywhere;animation:slideIn 0.3s ease;}}
        @keyframes slideIn{{from{{transform:translateX(400px);opacity:0}}to{{transform:translateX(0);opacity:1}}}}
        .toast.active{{display:flex}}
        .toast .dot{{width:8px;height:8px;border-radius:50%;background:var(--accent);flex-shrink:0;margin-top:4px}}
        .toast.error .dot{{background:var(--danger)}}
        .toast.success .dot{{background:var(--success)}}
        @media(max-width:768px){{.header{{padding:16px;}}.header-title{{width:100%;}}.header-actions{{width:100%;justify-content:stretch;}}.header-actions .btn{{flex:1;justify-content:center;}}.recycle-item{{flex-wrap:wrap;padding:12px;gap:8px 12px;}}.item-info{{flex:1 1 0;}}.item-name{{white-space:normal;overflow-wrap:anywhere;}}.item-meta{{flex-wrap:wrap;}}.item-actions{{width:100%;justify-content:stretch;}}.item-actions .btn{{flex:1;justify-content:center;}}}}
    </style>
</head>
<body>
    <div class='container'>
        <div class='header'>
            <div class='header-title'>
                <div class='header-icon'>
                    <svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 16 16'>
                        <path d='M11 1.75V3h2.25a.75.75 0 010 1.5H2.75a.75.75 0 010-1.5H5V1.75C5 .784 5.784 0 6.75 0h2.5C10.216 0 11 .784 11 1.75zM4.496 6.675l.66 6.6a.25.25 0 00.249.225h5.19a.25.25 0 00.249-.225l.66-6.6a.75.75 0 011.492.149l-.66 6.6A1.748 1.748 0 0110.595 15h-5.19a1.75 1.75 0 01-1.741-1.575l-.66-6.6a.75.75 0 111.492-.15zM6.5 1.75V3h3V1.75a.25.25 0 00-.25-.25h-2.5a.25.25 0 00-.25.25z'></path>
                    </svg>
                </div>
                <h1>Recycle Bin</h1>
            </div>
            <div class='header-actions'>
                <a href='/' class='btn btn-primary'>
                    <svg width='14' height='14' viewBox='0 0 16 16' fill='currentColor'>
                        <path d='M7.78 12.53a.75.75 0 01-1.06 0L2.47 8.28a.75.75 0 010-1.06l4.25-4.25a.75.75 0 011.06 1.06L4.81 7h7.44a.75.75 0 010 1.5H4.81l2.97 2.97a.75.75 0 010 1.06z'></path>
                    </svg>
                    Back to Files
                </a>
                <button class='btn btn-danger-main' onclick='emptyRecycleBin()'>
                    <svg width='14' height='14' viewBox='0 0 16 16' fill='currentColor'>
                        <path d='M6.5 1.75a.25.25 0 01.25-.25h2.5a.25.25 0 01.25.25V3h-3V1.75zm4.5 0V3h2.25a.75.75 0 010 1.5H2.75a.75.75 0 010-1.5H5V1.75C5 .784 5.784 0 6.75 0h2.5C10.216 0 11 .784 11 1.75zM4.496 6.675a.75.75 0 10-1.492.15l.66 6.6A1.75 1.75 0 005.405 15h5.19a1.75 1.75 0 001.741-1.575l.66-6.6a.75.75 0 00-1.492-.15l-.66 6.6a.25.25 0 01-.249.225h-5.19a.25.25 0 01-.25-.225l-.66-6.6z'></path>
                    </svg>
                    Empty Recycle Bin
                </button>
            </div>
        </div>
        <div class='panel'>
            {itemsHtml}
        </div>
    </div>
    <div class='toast' id='toast'><div class='dot'></div><div id='toastMessage'></div></div>
    <script>
        function showToast(message,type='success',duration=3000){{
            const toast=document.getElementById('toast');
            const toastMsg=document.getElementById('toastMessage');
            if(!toast||!toastMsg)return;
            toastMsg.textContent=message;
            toast.className='toast '+type+' active';
            clearTimeout(showToast._t);
            showToast._t=setTimeout(()=>toast.classList.remove('active'),duration);
        }}
        async function restore(fileName){{
            try{{
                const response=await fetch('/api/recycle/restore',{{method:'POST',headers:{{'Content-Type':'application/json'}},body:JSON.stringify({{fileName}})}});
                const data=await response.json();
                if(response.ok){{showToast('Item restored successfully!','success');setTimeout(()=>location.reload(),1000);}}
                else{{showToast('Failed to restore: '+(data.message||data.Message||'Unknown error'),'error');}}
            }}catch(e){{showToast('Error: '+e.message,'error');}}
        }}
        async function deletePermanently(fileName){{
            if(!confirm('Delete this item permanently? This cannot be undone!'))return;
            try{{
                const response=await fetch('/api/recycle/delete',{{method:'POST',headers:{{'Content-Type':'application/json'}},body:JSON.stringify({{fileName}})}});
                const data=await response.json();
                if(response.ok){{showToast('Item deleted permanently!','success');setTimeout(()=>location.reload(),1000);}}
                else{{showToast('Failed to delete: '+(data.message||data.Message||'Unknown error'),'error');}}
            }}catch(e){{showToast('Error: '+e.message,'error');}}
        }}
        async function emptyRecycleBin(){{
            if(!confirm('Empty entire recycle bin? This cannot be undone!'))return;
            try{{
                const response=await fetch('/api/recycle/empty',{{method:'POST'}});
                const data=await response.json();
                if(response.ok){{showToast('Recycle bin emptied!','success');setTimeout(()=>location.reload(),1000);}}
                else{{showToast('Failed to empty: '+(data.message||data.Message||'Unknown error'),'error');}}
            }}catch(e){{showToast('Error: '+e.message,'error');}}
        }}
        const saved=localStorage.getItem('theme');if(saved)document.documentElement.setAttribute('data-theme',saved);
    </script>
</body>
</html>";
        }
    }
}
