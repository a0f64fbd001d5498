using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Kanban boards kept as JSON ".task" files: a board page, saving the board, and the user
    /// names cards can be assigned to.
    /// </summary>
    public class TaskHandlers
    {
        private const int MaxBoardBytes = 4 * 1024 * 1024;

        private readonly string _rootDirectory;
        private readonly UserManager _userManager;

        public TaskHandlers(string rootDirectory, UserManager userManager)
        {
            _rootDirectory = rootDirectory;
            _userManager = userManager;
        }

        /// <summary>A new board with the three usual columns.</summary>
        public static string CreateDefaultBoard(string name)
        {
            return JsonSerializer.Serialize(new
            {
                name,
                columns = new[]
                {
                    new { id = "todo", title = "To do", cards = Array.Empty<object>() },
                    new { id = "doing", title = "In progress", cards = Array.Empty<object>() },
                    new { id = "done", title = "Done", cards = Array.Empty<object>() }
                }
            });
        }

        /// <summary>
        /// The board page. <paramref name="name"/> is already HTML-encoded, <paramref name="json"/>
        /// is the board, <paramref name="savePathJs"/> a JavaScript string literal with the path
        /// saves go to (empty for read-only pages).
        /// </summary>
        public static string BuildKanbanHtml(string name, string json, string savePathJs, bool editable, string downloadUrl)
        {
            var safeJson = json.Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026");
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            sb.Append("<title>").Append(name).Append("</title><style>");
            sb.Append("body{font-family:system-ui,sans-serif;margin:0;background:#1e1e2e;color:#ddd}header{padding:12px 16px;display:flex;gap:12px;align-items:center}");
            sb.Append("header a{color:#8ab4f8}.board{display:flex;gap:12px;padding:12px;overflow-x:auto}.col{background:#2a2a3c;border-radius:8px;min-width:240px;padding:8px}");
            sb.Append(".card{background:#3a3a50;border-radius:6px;padding:8px;margin:6px 0}.card small{color:#aaa}button{margin-top:4px}</style></head><body>");
            sb.Append("<header><strong>").Append(name).Append("</strong><a href=\"").Append(WebUtility.HtmlEncode(downloadUrl)).Append("\">Download</a>");
            if (editable) sb.Append("<span id=\"status\"></span>");
            sb.Append("</header><div class=\"board\" id=\"board\"></div><script>");
            sb.Append("const board=").Append(safeJson).Append(";const savePath=").Append(savePathJs).Append(";const editable=").Append(editable ? "true" : "false").Append(';');
            sb.Append(@"
function esc(s){const d=document.createElement('div');d.textContent=s==null?'':String(s);return d.innerHTML;}
function render(){const root=document.getElementById('board');root.innerHTML='';
(board.columns||[]).forEach((col,ci)=>{const c=document.createElement('div');c.className='col';
c.innerHTML='<h3>'+esc(col.title)+'</h3>'+(col.cards||[]).map((card,i)=>'<div class=""card""><div>'+esc(card.title)+'</div>'+(card.assignee?'<small>'+esc(card.assignee)+'</small>':'')+
(editable?'<div>'+(ci>0?'<button data-a=""l"" data-c=""'+ci+'"" data-i=""'+i+'"">&larr;</button>':'')+(ci<board.columns.length-1?'<button data-a=""r"" data-c=""'+ci+'"" data-i=""'+i+'"">&rarr;</button>':'')+'<button data-a=""d"" data-c=""'+ci+'"" data-i=""'+i+'"">x</button></div>':'')+'</div>').join('')+
(editable?'<button data-a=""n"" data-c=""'+ci+'"">+ Card</button>':'');root.appendChild(c);});}
document.addEventListener('click',async e=>{const b=e.target.closest('button');if(!b||!editable)return;const ci=+b.dataset.c,i=+b.dataset.i,cols=board.columns;
if(b.dataset.a==='n'){const t=prompt('Card title');if(!t)return;(cols[ci].cards=cols[ci].cards||[]).push({id:Date.now().toString(36),title:t});}
else{const card=cols[ci].cards.splice(i,1)[0];if(b.dataset.a==='l')cols[ci-1].cards.push(card);if(b.dataset.a==='r')cols[ci+1].cards.push(card);}
render();const r=await fetch('/api/task/save?path='+encodeURIComponent(savePath),{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(board)});
document.getElementById('status').textContent=r.ok?'Saved':'Save failed';});
render();");
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        private string RequireTaskFile(HttpListenerContext context, FilePermission permission)
        {
            var path = RequestAccess.Require(context.Request.QueryString["path"], permission);
            if (!path.EndsWith(".task", StringComparison.OrdinalIgnoreCase))
                throw new RequestRejectedException(400, "Task boards are .task files");
            return path;
        }

        private string FullPath(string path)
            => PathGuard.ResolveUnderRoot(_rootDirectory, path) ?? throw new RequestRejectedException(400, "Invalid path");

        /// <summary>The editable board page for ?path= (a missing file shows an empty board).</summary>
        public async Task HandleViewTaskBoardAsync(HttpListenerContext context, User? user)
        {
            var path = RequireTaskFile(context, FilePermission.View);
            var full = FullPath(path);
            var name = Path.GetFileNameWithoutExtension(full);
            string json;
            try
            {
                json = File.Exists(full) ? await File.ReadAllTextAsync(full, Encoding.UTF8) : CreateDefaultBoard(name);
                using var _ = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                json = CreateDefaultBoard(name);
            }
            var editable = user != null && user.HasPermission(FilePermission.Upload);
            var html = BuildKanbanHtml(WebUtility.HtmlEncode(Path.GetFileName(full)), json, JsonSerializer.Serialize(path), editable,
                "/api/download?path=" + Uri.EscapeDataString(path));
            await HttpHelpers.SendHtmlAsync(context.Response, html);
        }

        /// <summary>POST the board JSON to ?path=.</summary>
        public async Task HandleSaveTaskBoardAsync(HttpListenerContext context, User? user)
        {
            if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "PUT")
            {
                await HttpHelpers.SendApiErrorAsync(context, 405, "Method not allowed");
                return;
            }
            var path = RequireTaskFile(context, FilePermission.Upload);
            using var reader = new StreamReader(HttpHelpers.OpenBoundedBody(context.Request, MaxBoardBytes), Encoding.UTF8);
            var json = await reader.ReadToEndAsync();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("columns", out var cols) || cols.ValueKind != JsonValueKind.Array)
                    throw new JsonException();
            }
            catch (JsonException)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "The board must be a JSON object with a columns array");
                return;
            }
            var full = FullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(temp, json, Encoding.UTF8);
            File.Move(temp, full, overwrite: true);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Saved"));
        }

        /// <summary>Active user names, for assigning cards.</summary>
        public async Task HandleGetUsersAsync(HttpListenerContext context, User? user)
        {
            var names = _userManager.GetAllUsers().Where(u => u.IsActive).Select(u => u.Username).OrderBy(n => n).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(names));
        }
    }
}
