/*
 * Serves two document-viewing endpoints on top of HttpListener: one returns a JSON summary of a
 * document, the other renders a full standalone HTML viewer page around converted document markup.
 * Both read the same inputs: a required "path" query value and an optional unlock token from the
 * query string or the X-Unlock-Token header. Both hand these inputs to DocumentViewerService. Both
 * handlers map a missing View permission, a blank path, an UnauthorizedAccessException, a null
 * service result and any other exception to 403, 400, 401, 404 and 500. The preview endpoint
 * answers those errors in JSON and the viewer endpoint answers them as small HTML pages. Every
 * path returns true, so the caller treats the request as handled.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Thin HTTP layer: all document reading and conversion is delegated to the injected service, and
/// these methods only validate input, choose status codes and shape the response body.
/// </summary>
public class DocumentViewerHandlers
{
    /// <summary>
    /// Source of both the preview data and the HTML conversion; each handler makes exactly one call
    /// to it per request.
    /// </summary>
    private readonly DocumentViewerService _viewerService;
    private readonly UserManager _userManager;

    public DocumentViewerHandlers(DocumentViewerService viewerService, UserManager userManager)
    {
        _viewerService = viewerService;
        _userManager = userManager;
    }

    /// <summary>
    /// Answers with JSON through HttpHelpers, so the error bodies share the same format as the
    /// success body.
    /// </summary>
    public async Task<bool> HandleGetDocumentPreviewAsync(HttpListenerContext context, User user)
    {
        try
        {
            // Authorisation comes before any parameter parsing, so a user without View permission
            // gets 403 even when the path is missing.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to view documents");
                return true;
            }

            var queryParams = context.Request.QueryString;
            var path = queryParams["path"];
            // The query-string token takes precedence; the header is read only when the query has
            // no unlockToken entry.
            var unlockToken = queryParams["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];

            // Whitespace-only paths are rejected here, so the service is never called with one.
            if (string.IsNullOrWhiteSpace(path))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Path parameter is required");
                return true;
            }

            DocumentPreview? preview;
            // This inner try catches only UnauthorizedAccessException and turns it into 401 with
            // the service's message. Without it, a locked document would fall through to the outer
            // catch and be reported as a 500.
            try
            {
                preview = await _viewerService.GetDocumentPreviewAsync(path, unlockToken);
            }
            catch (UnauthorizedAccessException uae)
            {
                await HttpHelpers.SendErrorResponse(context, 401, uae.Message);
                return true;
            }

            // The service signals both "no such file" and "type not supported" with null, so one
            // 404 message covers both cases.
            if (preview == null)
            {
                await HttpHelpers.SendErrorResponse(context, 404, "Document not found or unsupported type");
                return true;
            }

            // fileName is derived from the stored FilePath rather than the request path, e.g.
            // "docs/q1/report.docx" gives "report.docx". The service's error field is passed
            // through, so a preview can succeed with status 200 and still carry an error text.
            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                preview = new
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
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Failed to get document preview: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Renders a complete HTML page for a browser, so every outcome, errors included, is written
    /// directly to the response as HTML and the response is closed before returning.
    /// </summary>
    public async Task<bool> HandleViewDocumentAsync(HttpListenerContext context, User? user)
    {
        try
        {
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                context.Response.StatusCode = 403;
                context.Response.ContentType = "text/html; charset=utf-8";
                var bodyBytes = System.Text.Encoding.UTF8.GetBytes("<html><body><h1>403 Forbidden</h1></body></html>");
                // The length is taken from the encoded byte array, not the string, so multi-byte
                // UTF-8 characters are counted correctly.
                context.Response.ContentLength64 = bodyBytes.Length;
                await context.Response.OutputStream.WriteAsync(bodyBytes);
                context.Response.Close();
                return true;
            }

            var queryParams = context.Request.QueryString;
            var path = queryParams["path"];
            // Same precedence as the preview endpoint: the query value wins over the header.
            var unlockToken = queryParams["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"];

            if (string.IsNullOrWhiteSpace(path))
            {
                context.Response.StatusCode = 400;
                context.Response.ContentType = "text/html; charset=utf-8";
                var bodyBytes = System.Text.Encoding.UTF8.GetBytes("<html><body><h1>400 Bad Request</h1><p>Path parameter is required</p></body></html>");
                context.Response.ContentLength64 = bodyBytes.Length;
                await context.Response.OutputStream.WriteAsync(bodyBytes);
                context.Response.Close();
                return true;
            }

            string? htmlContent;
            try
            {
                // The returned string is an HTML fragment that is later embedded verbatim inside
                // the mainContent div; null means not found or not convertible.
                htmlContent = await _viewerService.ConvertToHtmlAsync(path, unlockToken);
            }
            catch (UnauthorizedAccessException uae)
            {
                context.Response.StatusCode = 401;
                context.Response.ContentType = "text/html; charset=utf-8";
                // The exception message is HTML-encoded before it goes into the error page, so
                // markup characters in it are shown as text.
                var bodyBytes = System.Text.Encoding.UTF8.GetBytes("<html><body><h1>401 Unauthorized</h1><p>" + System.Net.WebUtility.HtmlEncode(uae.Message) + "</p></body></html>");
                context.Response.ContentLength64 = bodyBytes.Length;
                await context.Response.OutputStream.WriteAsync(bodyBytes);
                context.Response.Close();
                return true;
            }

            if (htmlContent == null)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "text/html; charset=utf-8";
                var bodyBytes = System.Text.Encoding.UTF8.GetBytes("<html><body><h1>404 Not Found</h1><p>Document not found or conversion not supported</p></body></html>");
                context.Response.ContentLength64 = bodyBytes.Length;
                await context.Response.OutputStream.WriteAsync(bodyBytes);
                context.Response.Close();
                return true;
            }

            // Each form of the path is prepared for a different context. The HTML-encoded name and
            // path go into the title and attributes. The JSON-serialized strings become JavaScript
            // literals with quotes and escaping included; a null token serializes to the bare
            // literal null.
            var fileName = Path.GetFileName(path);
            // Lower-casing makes ".CSV" and ".csv" behave the same. It also matters for the
            // content div's data-type attribute, which the CSS attribute selectors compare against
            // lower-case values such as '.xlsx'.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var htmlFileName = System.Net.WebUtility.HtmlEncode(fileName);
            var htmlPath = System.Net.WebUtility.HtmlEncode(path);
            var jsPath = JsonSerializer.Serialize(path);
            var jsUnlockToken = JsonSerializer.Serialize(unlockToken);

            // Only CSV files are editable in the browser. The viewer saves
            // the whole document as CSV, so it should not offer to save other types.
            var editable = ext == ".csv";

            // ── file-type colour ───────────────────────────────────────────────────
            var (extColor, extLabel) = ext switch
            {
                ".xlsx" => ("#1a7431", "XLS"),
                ".csv"  => ("#155724", "CSV"),
                ".pptx" => ("#c2410c", "PPT"),
                ".docx" => ("#1d4ed8", "DOC"),
                _       => ("#475569", "FILE"),
            };

            // ── Save button (CSV only) ───────────────────────────────────
            string saveButtonHtml = editable
                ? @"<button id='saveBtn' class='tbtn save-btn' onclick='saveDoc()' title='Save (Ctrl+S)'>" +
                  @"<svg width='13' height='13' viewBox='0 0 16 16' fill='currentColor'><path d='M2.75 14A1.75 1.75 0 011 12.25v-10.5C1 .784 1.784 0 2.75 0h8.5c.414 0 .811.162 1.103.453l1.194 1.194c.292.292.453.69.453 1.103v10.5A1.75 1.75 0 0112.25 14h-9.5zm0-1.5h9.5a.25.25 0 00.25-.25V2.75a.25.25 0 00-.25-.25H11.5v2.5A1.75 1.75 0 019.75 6.75h-3.5A1.75 1.75 0 014.5 5V2.5H2.75a.25.25 0 00-.25.25v9.5c0 .138.112.25.25.25zm5.5-9.5v2.75a.25.25 0 01-.25.25h-3.5a.25.25 0 01-.25-.25V3h4z'></path></svg> Save</button>" +
                  @"<span id='savedBadge' class='sbadge' style='display:none'>&#x2713; Saved</span>" +
                  @"<span class='tsep'></span>"
                : "";

            // The page is assembled in a fixed order: head and styles, then toolbar and content,
            // then the shared script, then the path and token variables, and finally the save
            // script that reads those variables.
            var sb = new System.Text.StringBuilder();
            // The title uses the encoded file name, so a name containing "<" or "&" displays
            // literally.
            sb.Append($@"<!DOCTYPE html><html lang='en'><head><meta charset='UTF-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>{htmlFileName}</title><style>");
            // Layout depends on the data-type attribute set below: spreadsheets and CSV use a
            // column flex layout with their own scrolling sheets area, and slides hide overflow
            // for the side panel. The print media rule hides the toolbar and lifts overflow limits
            // so the whole document prints rather than just the visible viewport.
            sb.Append(@":root{--accent:#4f6ef7;--accent2:#7b93ff;--tb:#1a1d2e;--tb2:#13162b;--border:#e2e8f0;--muted:#6b7280;--ok:#16a34a;}
.toolbar{background:var(--tb);height:52px;display:flex;align-items:center;gap:8px;padding:0 14px;flex-shrink:0;box-shadow:0 2px 8px rgba(0,0,0,.35);}
.tbrand{display:flex;align-items:center;gap:9px;flex:1;min-width:0;}.ext-badge{color:#fff;font-size:10px;font-weight:800;letter-spacing:.5px;padding:3px 7px;border-radius:4px;flex-shrink:0;}.fname{font-size:14px;font-weight:600;color:#e2e8f0;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.tsep{width:1px;height:24px;background:rgba(255,255,255,.12);flex-shrink:0;}.search-wrap{display:flex;align-items:center;gap:6px;background:rgba(255,255,255,.08);border:1px solid rgba(255,255,255,.1);border-radius:6px;padding:5px 10px;flex-shrink:0;}.search-wrap input{background:transparent;border:none;outline:none;color:#e2e8f0;font-size:13px;width:160px;}.search-wrap input::placeholder{color:#6b7280;}
.tbtn{display:flex;align-items:center;gap:5px;padding:6px 13px;border-radius:5px;border:none;cursor:pointer;font-size:13px;font-weight:500;transition:all .15s;flex-shrink:0;white-space:nowrap;}.save-btn{background:var(--accent);color:#fff;}.save-btn:hover{background:var(--accent2);}.save-btn.dirty{background:var(--ok);}.save-btn.saving{opacity:.6;pointer-events:none;}.outline-btn{background:rgba(255,255,255,.1);color:#d1d5db;border:1px solid rgba(255,255,255,.12);}.outline-btn:hover{background:rgba(255,255,255,.18);}
.sbadge{font-size:12px;color:#4ade80;background:rgba(74,222,128,.12);padding:4px 10px;border-radius:20px;}mark{background:#fef08a;color:inherit;border-radius:2px;padding:0 1px;}mark.cur{background:#f59e0b;}
.content{flex:1;overflow:auto;}.content[data-type='.xlsx'],.content[data-type='.csv']{overflow:hidden;display:flex;flex-direction:column;}.content[data-type='.pptx']{overflow:hidden;}
.spreadsheet-container{display:flex;flex-direction:column;height:100%;}.sheet-tabs-bar{background:var(--tb2);display:flex;gap:1px;padding:0 12px;border-top:1px solid rgba(255,255,255,.06);flex-shrink:0;}.stab{padding:8px 18px;background:rgba(255,255,255,.06);color:#9ca3af;border:none;cursor:pointer;font-size:13px;border-radius:4px 4px 0 0;border-top:2px solid transparent;transition:all .15s;}.stab.active{background:#fff;color:#1e293b;font-weight:600;border-top-color:var(--accent);}.stab:not(.active):hover{background:rgba(255,255,255,.14);color:#e2e8f0;}
.sheets-area{flex:1;overflow:auto;}.sheet-wrapper{display:none;}.sheet-wrapper.active{display:block;}
.sheet-table{border-collapse:collapse;font-size:13px;white-space:nowrap;}.sheet-table th,.sheet-table td{border:1px solid var(--border);height:28px;padding:0;}.sheet-table th{background:#eef2ff;color:#374151;font-weight:600;text-align:center;padding:4px 10px;position:sticky;top:0;z-index:2;user-select:none;min-width:80px;}.sheet-table th.rn-head{min-width:44px;width:44px;position:sticky;left:0;z-index:3;background:#eef2ff;}.sheet-table td.rn{background:#f8fafc;color:var(--muted);text-align:center;font-size:11px;padding:0 8px;position:sticky;left:0;z-index:1;width:44px;user-select:none;border-right:2px solid var(--border);}.sheet-table td.dc{padding:3px 7px;color:#1e293b;max-width:260px;overflow:hidden;text-overflow:ellipsis;}.sheet-table td.dc[contenteditable='true']:focus{outline:2px solid var(--accent);outline-offset:-1px;background:#fff;overflow:visible;white-space:normal;max-width:none;z-index:5;position:relative;}.sheet-table tbody tr:nth-child(even) td:not(.rn){background:#fafbff;}.sheet-table tbody tr:hover td:not(.rn){background:#e8eeff;}.sheet-table tbody tr:hover td.rn{background:#dde3f0;}.sheet-table thead tr.data-head td{background:#eef2ff;font-weight:600;color:#374151;padding:4px 7px;border-bottom:2px solid #c7d2fe;}.more-rows{padding:10px 16px;font-size:12px;color:var(--muted);background:#eef2ff;border-top:1px solid var(--border);}
.doc-bg{background:#e2e8f0;padding:32px 20px;min-height:100%;}.doc-page{max-width:820px;margin:0 auto;background:#fff;padding:64px 80px;box-shadow:0 1px 3px rgba(0,0,0,.08),0 8px 32px rgba(0,0,0,.06);border-radius:2px;font-size:14px;line-height:1.85;}.doc-page h1{font-size:26px;color:#1e3a8a;margin:28px 0 12px;}.doc-page h2{font-size:20px;color:#1d4ed8;margin:22px 0 10px;}.doc-page h3{font-size:16px;color:#2563eb;margin:16px 0 8px;}.doc-page p{color:#374151;margin-bottom:10px;}
.ppt-layout{display:flex;height:100%;}.slides-panel{width:200px;flex-shrink:0;background:#1e2230;overflow-y:auto;border-right:1px solid rgba(255,255,255,.08);}.slide-thumb{padding:10px 12px;display:flex;gap:8px;align-items:flex-start;cursor:pointer;border-left:3px solid transparent;transition:all .15s;border-bottom:1px solid rgba(255,255,255,.05);}.slide-thumb:hover{background:rgba(255,255,255,.07);}.slide-thumb.active{background:rgba(79,110,247,.18);border-left-color:var(--accent);}.snum{flex-shrink:0;width:24px;height:24px;background:rgba(255,255,255,.1);border-radius:4px;font-size:11px;font-weight:700;color:#9ca3af;display:flex;align-items:center;justify-content:center;}.slide-thumb.active .snum{background:var(--accent);color:#fff;}.stitle{font-size:12px;color:#9ca3af;line-height:1.4;padding-top:3px;word-break:break-word;}.slide-thumb.active .stitle{color:#e2e8f0;}.ppt-main{flex:1;overflow-y:auto;background:#2d3147;padding:32px;display:flex;align-items:flex-start;justify-content:center;}.slide-view{display:none;width:100%;max-width:820px;}.slide-view.active{display:block;}.slide-card{background:#fff;border-radius:6px;padding:56px 64px;box-shadow:0 8px 32px rgba(0,0,0,.35);min-height:380px;}.slide-card h2{font-size:26px;color:#1e3a8a;margin-bottom:20px;padding-bottom:14px;border-bottom:2px solid #e0e7ff;line-height:1.3;}.slide-card .sbody{font-size:14px;color:#374151;line-height:1.9;white-space:pre-wrap;}.slide-card .sbody:empty::after{content:'(No text content)';color:#9ca3af;font-style:italic;}.slide-counter{text-align:center;margin-top:14px;font-size:12px;color:#9ca3af;}
@media print{.toolbar{display:none;}.content{overflow:visible;height:auto;}html,body{overflow:visible!important;height:auto!important;}}");
            // The toolbar's search box drives doSearch in the script that follows. doSearch first
            // clears earlier marks, escapes regex metacharacters in the query and matches
            // case-insensitively. It wraps every match in text nodes under mainContent in a mark
            // element, skipping text inside script, style or the toolbar. F3 or Ctrl/Cmd+G steps
            // through matches and Shift steps back, wrapping with modular arithmetic: with 3 marks
            // at index 0, Shift+F3 gives (0-1+3)%3 = 2. clearSearch swaps each mark back to plain
            // text and calls normalize, which rejoins the split text nodes.
            sb.Append($@"</style></head><body>
<div class='toolbar'>
  <div class='tbrand'><span class='ext-badge' style='background:{extColor}'>{extLabel}</span><span class='fname' title='{htmlPath}'>{htmlFileName}</span></div>
  <div class='tsep'></div>
  <div class='search-wrap'><svg width='13' height='13' viewBox='0 0 16 16' fill='#6b7280'><path d='M10.68 11.74a6 6 0 01-7.922-8.982 6 6 0 018.982 7.922l3.04 3.04a.75.75 0 11-1.06 1.06l-3.04-3.04zm-5.43-1.799a4.5 4.5 0 100-9 4.5 4.5 0 000 9z'></path></svg><input type='text' id='searchInput' placeholder='Search...' oninput='doSearch(this.value)'></div>
  <div class='tsep'></div>
  {saveButtonHtml}<button class='tbtn outline-btn' onclick='window.print()'>Print</button><button class='tbtn outline-btn' onclick='window.close()'>&#x2715;</button>
</div>
<div class='content' data-type='{ext}' id='mainContent'>{htmlContent}</div>");

            // ── scripts ────────────────────────────────────────────────────────────
            sb.Append(@"<script>
var searchMarks=[],searchIdx=0;
function doSearch(q){
  clearSearch();if(!q.trim())return;
  const root=document.getElementById('mainContent');
  const walker=document.createTreeWalker(root,NodeFilter.SHOW_TEXT);const nodes=[];
  while(walker.nextNode())nodes.push(walker.currentNode);
  const re=new RegExp(q.replace(/[.*+?^${}()|[\]\\]/g,'\\$&'),'gi');
  nodes.forEach(n=>{
    const par=n.parentNode;if(!par||par.closest('script,style,.toolbar'))return;
    const parts=n.textContent.split(re);if(parts.length<2)return;
    const matches=n.textContent.match(re)||[];
    const frag=document.createDocumentFragment();
    parts.forEach((p,i)=>{frag.appendChild(document.createTextNode(p));if(i<matches.length){const m=document.createElement('mark');m.textContent=matches[i];searchMarks.push(m);frag.appendChild(m);}});
    par.replaceChild(frag,n);
  });
  if(searchMarks.length){searchIdx=0;searchMarks[0].classList.add('cur');searchMarks[0].scrollIntoView({block:'center',inline:'nearest'});}
}
function clearSearch(){searchMarks.forEach(m=>{if(m.parentNode)m.parentNode.replaceChild(document.createTextNode(m.textContent),m);});document.getElementById('mainContent')?.normalize();searchMarks=[];searchIdx=0;}
document.addEventListener('keydown',e=>{
  if((e.ctrlKey||e.metaKey)&&e.key==='f'){e.preventDefault();document.getElementById('searchInput')?.focus();}
  if(e.key==='F3'||((e.ctrlKey||e.metaKey)&&e.key==='g')){e.preventDefault();if(!searchMarks.length)return;searchMarks[searchIdx].classList.remove('cur');searchIdx=(searchIdx+(e.shiftKey?-1:1)+searchMarks.length)%searchMarks.length;searchMarks[searchIdx].classList.add('cur');searchMarks[searchIdx].scrollIntoView({block:'center',inline:'nearest'});}
});
function switchSheet(idx){document.querySelectorAll('.stab').forEach((t,i)=>t.classList.toggle('active',i===idx));document.querySelectorAll('.sheet-wrapper').forEach((s,i)=>s.classList.toggle('active',i===idx));}
function switchSlide(idx){document.querySelectorAll('.slide-thumb').forEach((t,i)=>t.classList.toggle('active',i===idx));document.querySelectorAll('.slide-view').forEach((s,i)=>s.classList.toggle('active',i===idx));const ctr=document.getElementById('slideCounter');if(ctr)ctr.textContent='Slide '+(idx+1)+' of '+document.querySelectorAll('.slide-view').length;}
var isDirty=false;
function markDirty(){if(!isDirty){isDirty=true;document.getElementById('saveBtn')?.classList.add('dirty');}}
function tableToCSV(){const rows=[];const hdr=[...document.querySelectorAll('#csvTable thead tr.data-head td.dc')].map(td=>{const v=td.innerText.trim();return v.includes(',')||v.includes('""')?'""'+v.replace(/""/g,'""""')+'""':v;});rows.push(hdr.join(','));document.querySelectorAll('#csvTable tbody tr').forEach(tr=>{const cells=[...tr.querySelectorAll('td.dc')].map(td=>{const v=td.innerText.replace(/\r?\n/g,' ').trim();return v.includes(',')||v.includes('""')?'""'+v.replace(/""/g,'""""')+'""':v;});rows.push(cells.join(','));});return rows.join('\r\n');}
");
            // The shared script also holds tableToCSV. It expects the converted CSV markup to
            // contain #csvTable with a thead row of class data-head and td.dc cells. Values
            // containing a comma or a double quote are wrapped in quotes with inner quotes
            // doubled, so a"b becomes "a""b". In the C# verbatim string each "" is a single quote
            // character. Line breaks inside body cells become spaces, and rows are joined with
            // CRLF.
            sb.Append($@"var __docPath__={jsPath};
");
            // When no token was supplied this emits null. saveDoc then sees a falsy value and
            // leaves unlockToken out of the payload.
            sb.Append($@"var __docUnlockToken__={jsUnlockToken};
");
            // saveDoc ignores clicks while the button carries the 'saving' class, preventing
            // overlapping POSTs. It sends the path, the CSV text and an optional token to
            // /api/file/save. It accepts either success or Success in the reply, and on any
            // failure puts the 'dirty' class back so unsaved edits stay flagged. For non-CSV files
            // there is no saveBtn, so Ctrl+S is intercepted but saveDoc returns at once. Editable
            // cells call markDirty on input, which sets the flag only once until a save clears it.
            sb.Append(@"async function saveDoc(){const btn=document.getElementById('saveBtn');if(!btn||btn.classList.contains('saving'))return;btn.classList.remove('dirty');btn.classList.add('saving');const orig=btn.innerHTML;btn.innerHTML='Saving…';try{const payload={path:__docPath__,content:tableToCSV()};if(__docUnlockToken__)payload.unlockToken=__docUnlockToken__;const res=await fetch('/api/file/save',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(payload)});const j=await res.json();if(j.success||j.Success){isDirty=false;const badge=document.getElementById('savedBadge');if(badge){badge.style.display='inline-block';setTimeout(()=>badge.style.display='none',2500);}}else{alert('Save failed: '+(j.message||j.Message||'Unknown'));btn.classList.add('dirty');}}catch(ex){alert('Save error: '+ex.message);btn.classList.add('dirty');}btn.classList.remove('saving');btn.innerHTML=orig;}
document.addEventListener('keydown',e=>{if((e.ctrlKey||e.metaKey)&&e.key==='s'){e.preventDefault();saveDoc();}});
document.querySelectorAll('td.dc[contenteditable]').forEach(td=>td.addEventListener('input',markDirty));
</script></body></html>");

            var finalHtml = sb.ToString();
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.StatusCode = 200;
            // Encoding happens once on the finished page, and ContentLength64 is set from that
            // byte count before the body is written.
            var bytes = System.Text.Encoding.UTF8.GetBytes(finalHtml);
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return true;
        }
        catch (Exception ex)
        {
            // Catches any failure during conversion or page building and reports it as an HTML 500
            // page, with the exception message HTML-encoded.
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/html; charset=utf-8";
            var bodyBytes = System.Text.Encoding.UTF8.GetBytes($"<html><body><h1>500 Internal Server Error</h1><p>{System.Net.WebUtility.HtmlEncode(ex.Message)}</p></body></html>");
            context.Response.ContentLength64 = bodyBytes.Length;
            await context.Response.OutputStream.WriteAsync(bodyBytes);
            context.Response.Close();
            return true;
        }
    }
}
