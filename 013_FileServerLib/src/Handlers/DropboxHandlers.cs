using System.IO;
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using static FileServerLib.Handlers.PublicLinkPages;

namespace FileServerLib.Handlers;

/// <summary>
/// The page an external visitor gets when the owner hands them a "receive files" link.
/// Holding the link is the whole of the authority: the visitor can add files to the place the link
/// points at, and can see nothing else. They never get an account, a listing, or a way to act
/// as the owner.
///
/// Every file is written under a name the server picks (client names are never used to overwrite
/// anything already there) and through the same storage accounting the owner's own uploads use.
/// </summary>
internal sealed class DropboxHandlers
{
    private readonly PublicLinkHandlers _host;

    private const string PageCss = @".drop{border:2px dashed var(--border);border-radius:var(--radius);padding:28px 16px;text-align:center;cursor:pointer;background:var(--panel2);margin-bottom:14px;transition:border-color .15s,background .15s;}
.drop:hover,.drop:focus,.drop.over{border-color:var(--accent);outline:none;}
.drop-title{font-weight:600;font-size:15px;}
.limits div{overflow-wrap:anywhere;}
.files{list-style:none;margin:0 0 12px;padding:0;}
.file{border:1px solid var(--border);border-radius:var(--radius);padding:8px 10px;margin-bottom:6px;font-size:13px;background:var(--panel);}
.file .row{display:flex;gap:8px;align-items:center;justify-content:space-between;}
.file .name{flex:1 1 auto;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;font-weight:600;min-width:0;}
.file .size{color:var(--muted);white-space:nowrap;flex-shrink:0;}
.file .state{font-size:12px;margin-top:4px;color:var(--muted);word-break:break-word;}
.file.done .state{color:var(--ok);}
.file.failed .state{color:var(--danger);}
.file .bar{height:4px;border-radius:3px;background:var(--border);margin-top:6px;overflow:hidden;}
.file .bar>div{height:100%;width:0;background:var(--accent);transition:width .1s;}
.file.done .bar>div{background:var(--ok);}
.file.failed .bar>div{background:var(--danger);}
.file button.x{flex-shrink:0;display:inline-flex;align-items:center;justify-content:center;width:28px;height:28px;margin:-6px -6px -6px 0;border:none;border-radius:var(--radius);background:transparent;color:var(--muted);cursor:pointer;font:inherit;font-size:18px;line-height:1;padding:0;}
.file button.x:hover,.file button.x:focus-visible{background:var(--panel2);color:var(--text);}
.limits{font-size:12px;color:var(--muted);line-height:1.6;margin-bottom:12px;}
.actions{display:flex;gap:8px;}
.status{margin-top:12px;font-size:13px;min-height:1em;}
.status.ok{color:var(--ok);} .status.err{color:var(--danger);}";

    /// <summary>
    /// Queued and failed files are sent one at a time; rejected ones are never sent. After each
    /// success, the allowance shown is lowered locally by the size the server reports.
    /// </summary>
    private const string PageScript = @"(function () {
  'use strict';
  var app = document.getElementById('app');
  var cfg = JSON.parse(app.getAttribute('data-cfg'));
  var $ = function (id) { return document.getElementById(id); };
  var drop = $('drop'), picker = $('picker'), list = $('list'), send = $('send'), status = $('status');
  var nameInput = $('visitor'), msgInput = $('message');
  var items = [];
  var busy = false;

  function fmt(n) {
    var u = ['B', 'KB', 'MB', 'GB', 'TB'], i = 0, v = n;
    while (v >= 1024 && i < u.length - 1) { v /= 1024; i++; }
    return (i === 0 ? String(v) : (Math.round(v * 100) / 100)) + ' ' + u[i];
  }
  function extOf(name) {
    var n = name.replace(/[. ]+$/, ''), i = n.lastIndexOf('.');
    return i < 0 ? '' : n.slice(i).toLowerCase();
  }
  function say(text, kind) { status.textContent = text || ''; status.className = 'status' + (kind ? ' ' + kind : ''); }

  function limitsText() {
    var parts = [];
    if (cfg.maxFileBytes > 0) parts.push('Up to ' + fmt(cfg.maxFileBytes) + ' per file');
    if (cfg.filesLeft !== null && cfg.filesLeft !== undefined) parts.push(cfg.filesLeft + ' file' + (cfg.filesLeft === 1 ? '' : 's') + ' left');
    if (cfg.bytesLeft !== null && cfg.bytesLeft !== undefined) parts.push(fmt(cfg.bytesLeft) + ' left in total');
    var t = parts.join(' · ');
    var lines = [];
    if (t) lines.push(t);
    if (cfg.allowed && cfg.allowed.length) lines.push('Accepted types: ' + cfg.allowed.join(', '));
    else if (cfg.blocked && cfg.blocked.length) lines.push('Not accepted: ' + cfg.blocked.join(', '));
    if (cfg.expiresAt) lines.push('This link works until ' + new Date(cfg.expiresAt).toLocaleString());
    return lines;
  }
  function renderLimits() {
    var box = $('limits');
    box.textContent = '';
    limitsText().forEach(function (line) { var d = document.createElement('div'); d.textContent = line; box.appendChild(d); });
  }
  renderLimits();

  function problem(file) {
    if (file.size === 0) return 'This file is empty.';
    if (cfg.maxFileBytes > 0 && file.size > cfg.maxFileBytes) return 'Larger than the limit of ' + fmt(cfg.maxFileBytes) + '.';
    var ext = extOf(file.name);
    if (cfg.allowed && cfg.allowed.length && cfg.allowed.indexOf(ext) < 0) return 'This type of file is not accepted.';
    if (cfg.blocked && cfg.blocked.indexOf(ext) >= 0) return 'This type of file is not accepted.';
    return '';
  }

  function refresh() {
    var queued = items.filter(function (i) { return i.state === 'queued' || i.state === 'failed'; }).length;
    var nameOk = !cfg.requireName || (nameInput && nameInput.value.trim().length > 0);
    send.disabled = busy || queued === 0 || !nameOk;
    send.textContent = busy ? 'Sending…' : (queued > 1 ? 'Send ' + queued + ' files' : 'Send files');
  }

  function addFiles(fileList) {
    for (var k = 0; k < fileList.length; k++) {
      var file = fileList[k];
      var li = document.createElement('li'); li.className = 'file';
      var row = document.createElement('div'); row.className = 'row';
      var nm = document.createElement('span'); nm.className = 'name'; nm.textContent = file.name; nm.title = file.name;
      var sz = document.createElement('span'); sz.className = 'size'; sz.textContent = fmt(file.size);
      var rm = document.createElement('button'); rm.type = 'button'; rm.className = 'x'; rm.textContent = '×'; rm.setAttribute('aria-label', 'Remove ' + file.name);
      row.appendChild(nm); row.appendChild(sz); row.appendChild(rm);
      var bar = document.createElement('div'); bar.className = 'bar'; var fill = document.createElement('div'); bar.appendChild(fill);
      var st = document.createElement('div'); st.className = 'state';
      li.appendChild(row); li.appendChild(bar); li.appendChild(st);
      list.appendChild(li);

      var item = { file: file, li: li, fill: fill, st: st, state: 'queued' };
      var why = problem(file);
      if (why) { item.state = 'rejected'; li.className = 'file failed'; st.textContent = why; }
      else st.textContent = 'Ready to send';
      (function (it) { rm.addEventListener('click', function () { if (busy && it.state === 'sending') return; it.li.remove(); items.splice(items.indexOf(it), 1); refresh(); }); })(item);
      items.push(item);
    }
    say('');
    refresh();
  }

  function sendOne(item) {
    return new Promise(function (resolve) {
      var xhr = new XMLHttpRequest();
      xhr.open('POST', cfg.uploadUrl);
      if (cfg.token) xhr.setRequestHeader('X-Link-Token', cfg.token);
      if (nameInput && nameInput.value.trim()) xhr.setRequestHeader('X-Visitor-Name', encodeURIComponent(nameInput.value.trim()));
      if (msgInput && msgInput.value.trim()) xhr.setRequestHeader('X-Visitor-Message', encodeURIComponent(msgInput.value.trim()));
      xhr.upload.onprogress = function (e) { if (e.lengthComputable) item.fill.style.width = Math.round(e.loaded * 100 / e.total) + '%'; };
      xhr.onload = function () {
        var json = null; try { json = JSON.parse(xhr.responseText); } catch (e) { }
        if (xhr.status === 200 && json && json.success) {
          item.state = 'done'; item.li.className = 'file done'; item.fill.style.width = '100%';
          var data = json.data || {};
          item.st.textContent = data.renamed ? 'Sent (saved as ' + data.name + ')' : 'Sent';
          if (cfg.filesLeft !== null && cfg.filesLeft !== undefined) cfg.filesLeft = Math.max(0, cfg.filesLeft - 1);
          if (cfg.bytesLeft !== null && cfg.bytesLeft !== undefined && data.size) cfg.bytesLeft = Math.max(0, cfg.bytesLeft - data.size);
          renderLimits();
        } else {
          item.state = 'failed'; item.li.className = 'file failed';
          item.st.textContent = (json && json.message) ? json.message : ('The upload failed (HTTP ' + xhr.status + ').');
        }
        resolve();
      };
      xhr.onerror = function () { item.state = 'failed'; item.li.className = 'file failed'; item.st.textContent = 'The connection was interrupted. Try again.'; resolve(); };
      item.state = 'sending'; item.li.className = 'file'; item.fill.style.width = '0%'; item.st.textContent = 'Sending…';
      var fd = new FormData(); fd.append('file', item.file, item.file.name);
      xhr.send(fd);
    });
  }

  async function run() {
    if (busy) return;
    busy = true; refresh(); say('');
    var todo = items.filter(function (i) { return i.state === 'queued' || i.state === 'failed'; });
    for (var i = 0; i < todo.length; i++) { if (items.indexOf(todo[i]) < 0) continue; await sendOne(todo[i]); }
    busy = false; refresh();
    var failed = items.filter(function (i) { return i.state === 'failed' || i.state === 'rejected'; }).length;
    var done = items.filter(function (i) { return i.state === 'done'; }).length;
    if (failed === 0 && done > 0) say('All files were sent. You can close this page.', 'ok');
    else if (failed > 0) say((done > 0 ? done + ' sent. ' : '') + failed + ' file' + (failed === 1 ? '' : 's') + ' could not be sent. Remove ' + (failed === 1 ? 'it' : 'them') + ' or fix the problem and try again.', 'err');
  }

  drop.addEventListener('click', function () { picker.click(); });
  drop.addEventListener('keydown', function (e) { if (e.key === 'Enter' || e.key === ' ') { e.preventDefault(); picker.click(); } });
  picker.addEventListener('change', function () { addFiles(picker.files); picker.value = ''; });
  ['dragenter', 'dragover'].forEach(function (n) { drop.addEventListener(n, function (e) { e.preventDefault(); drop.classList.add('over'); }); });
  ['dragleave', 'drop'].forEach(function (n) { drop.addEventListener(n, function (e) { e.preventDefault(); drop.classList.remove('over'); }); });
  drop.addEventListener('drop', function (e) { if (e.dataTransfer && e.dataTransfer.files) addFiles(e.dataTransfer.files); });
  send.addEventListener('click', run);
  if (nameInput) nameInput.addEventListener('input', refresh);
  if (msgInput) msgInput.addEventListener('input', function () { var c = $('messageCount'); if (c) c.textContent = msgInput.value.length + ' / ' + cfg.maxMessage; });
  refresh();
})();";

    public DropboxHandlers(PublicLinkHandlers host) => _host = host;

    public string BuildPage(PublicLinkCall call, string token)
    {
        var link = call.Link;
        // A null count leaves that limit off the page, because the script shows nothing for it.
        var (filesLeft, bytesLeft) = _host.Links.GetUploadAllowanceLeft(link);

        // The most one file may be: the link's own limit, clipped to what is left of its allowance
        // and to the server-wide per-file limit.
        var maxFile = link.MaxFileBytes ?? long.MaxValue;
        // A server limit of zero or less means there is no server-wide limit.
        if (_host.FileService.MaxUploadSize > 0) maxFile = Math.Min(maxFile, _host.FileService.MaxUploadSize);
        // The allowance left caps a single file too. With 5 MB left on the link and a 100 MB link
        // limit, the page offers at most 5 MB per file.
        if (bytesLeft.HasValue) maxFile = Math.Min(maxFile, bytesLeft.Value);

        // The server's extension rules apply as well as the link's: a visitor should not be invited
        // to send a file that the upload will then reject.
        var allowed = link.AllowedExtensions ?? new List<string>();
        // Server entries may be written as "pdf", ".PDF" or " .pdf ". All of them become ".pdf",
        // the form the page script's extOf produces, and blank entries are dropped.
        var serverAllowed = _host.Config.AllowedExtensions.Select(NormalizeListedExtension)
                                                          .Where(e => e.Length > 0).ToList();
        // An empty link list takes the server's list as it is. When both lists have entries, only
        // extensions found in both remain, compared without regard to case.
        if (allowed.Count == 0) allowed = serverAllowed;
        else if (serverAllowed.Count > 0)
            allowed = allowed.Intersect(serverAllowed, StringComparer.OrdinalIgnoreCase).ToList();
        // Blocked types are the union of the link's and the server's lists, with duplicates
        // removed ignoring case.
        var blocked = (link.BlockedExtensions ?? new List<string>())
            .Concat(_host.Config.BlockedExtensions.Select(NormalizeListedExtension)
                                                  .Where(e => e.Length > 0))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // These settings are all the page script knows about the link. The script reads a
        // maxFileBytes of 0 as no per-file limit, so long.MaxValue, meaning no limit from any
        // side, is sent as 0. expiresAt is marked UTC and written in round-trip form, so the
        // browser can show it in the visitor's local time.
        var settings = new
        {
            uploadUrl = "/public/" + call.LinkId + "/upload",
            maxFileBytes = maxFile == long.MaxValue ? 0L : maxFile,
            filesLeft, bytesLeft,
            allowed, blocked,
            requireName = link.RequireName, allowMessage = link.AllowMessage,
            token,
            expiresAt = link.ExpiresAt.HasValue
                ? DateTime.SpecifyKind(link.ExpiresAt.Value, DateTimeKind.Utc).ToString("o") : null,
            maxName = 60, maxMessage = 500
        };

        var title = string.IsNullOrWhiteSpace(link.Title) ? "Send files" : link.Title;
        // The 60 here must stay equal to the length check in TryReadVisitor and to maxName in the
        // settings.
        var nameField = link.RequireName ? "<div class=\"field\">\r\n  <label for=\"visitor\">Your name</label>\r\n  <input id=\"visitor\" type=\"text\" maxlength=\"60\" autocomplete=\"name\" placeholder=\"Who is sending these files?\" />\r\n</div>" : string.Empty;
        // Likewise, 500 must match maxMessage and the message check in TryReadVisitor. The counter
        // text starts at the same value.
        var messageField = link.AllowMessage
            ? "<div class=\"field\">\r\n  <label for=\"message\">Message (optional)</label>\r\n  <textarea id=\"message\" maxlength=\"500\" placeholder=\"Anything the owner should know?\"></textarea>\r\n  <div class=\"hint\" id=\"messageCount\">0 / 500</div>\r\n</div>" : string.Empty;

        // The settings JSON sits in the data-cfg attribute, and the script parses it when the page
        // loads.
        var body = $@"<div class=""container"">
  <div class=""card"" id=""app"" data-cfg=""{H(JsonSerializer.Serialize(settings))}"">
    <h1>{H(title)}</h1>
    <p class=""subtitle"">The files you send here go straight to the person who shared this link. You will not be able to see or download anything that is stored there.</p>
    {nameField}
    {messageField}
    <div id=""drop"" class=""drop"" tabindex=""0"" role=""button"" aria-label=""Choose files to send"">
      <div class=""drop-title"">Drop files here</div>
      <div class=""hint"">or click to choose files</div>
      <input id=""picker"" type=""file"" multiple hidden />
    </div>
    <ul id=""list"" class=""files"" aria-live=""polite""></ul>
    <div id=""limits"" class=""limits""></div>
    <div class=""actions""><button id=""send"" class=""btn primary"" type=""button"" disabled>Send files</button></div>
    <div id=""status"" class=""status"" role=""status"" aria-live=""polite""></div>
    <p class=""note"">Powered by {H(_host.ServerTitle)}</p>
  </div>
</div>";

        return Shell(title + " - " + _host.ServerTitle, PageCss, body, PageScript, _host.PreviewTagsFor(call));
    }

    /// <summary>
    /// Every leading dot is removed before one is put back, so "..pdf" also gives ".pdf". Null or
    /// blank input gives "", which callers filter out.
    /// </summary>
    private static string NormalizeListedExtension(string raw)
    {
        var e = (raw ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        return e.Length == 0 ? string.Empty : "." + e;
    }

    /// <summary>
    /// POST /public/{id}/upload: one file (multipart part "file") from a visitor. The link's
    /// password or page session, its file and byte allowance, its type lists and the owner's
    /// storage plan are all checked before the file is stored under a name of its own.
    /// </summary>
    public async Task HandleUploadAsync(PublicLinkCall call)
    {
        var request = call.Request;
        var response = call.Response;
        var link = call.Link;
        NoStore(response);
        if (!request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            await PublicLinkHandlers.SendJsonErrorAsync(response, 405, "Uploads are sent with POST.", "method_not_allowed");
            return;
        }
        if (!await _host.AuthorizeUploadAsync(call)) return;

        if (!_host.IsUploadTargetStillAllowed(link, out var owner))
        {
            _host.LogAccess(call, "denied", "owner_not_allowed");
            await PublicLinkHandlers.SendJsonErrorAsync(response, 410, "This upload link is no longer active.", "closed");
            return;
        }
        if (!TryReadVisitor(request, link, out var visitor, out var message, out var visitorError))
        {
            await PublicLinkHandlers.SendJsonErrorAsync(response, 400, visitorError!, "invalid_visitor");
            return;
        }
        var contentType = request.ContentType ?? string.Empty;
        var boundary = HttpHelpers.GetBoundary(contentType);
        if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || boundary == null)
        {
            await PublicLinkHandlers.SendJsonErrorAsync(response, 415, "Expected a multipart/form-data upload.", "bad_request");
            return;
        }

        var reserve = _host.Links.TryReserveUpload(link.Id, request.ContentLength64, _host.FileService.MaxUploadSize);
        if (!reserve.Ok || reserve.Reservation == null)
        {
            var status = reserve.Status == UploadReserveStatus.NotFound ? 404 : reserve.Status == UploadReserveStatus.TooManyAtOnce ? 429 : 413;
            await PublicLinkHandlers.SendJsonErrorAsync(response, status, reserve.Message ?? "The file cannot be received.", reserve.Status.ToString().ToLowerInvariant());
            return;
        }

        using var reservation = reserve.Reservation;
        var folder = PathGuard.NormalizeRelative(link.FilePath)!;
        var ceiling = reservation.MaxFileBytes == long.MaxValue ? long.MaxValue : reservation.MaxFileBytes + 1024 * 1024;
        PwaMultipartBody body;
        try
        {
            body = await PwaMultipartBody.ReadAsync(request.InputStream, request.ContentLength64, boundary, ceiling);
        }
        catch (RequestRejectedException ex) when (ex.StatusCode == 413)
        {
            await PublicLinkHandlers.SendJsonErrorAsync(response, 413, reservation.TooLargeMessage(long.MaxValue), "too_large");
            return;
        }
        using (body)
        {
            var part = body.Parts.FirstOrDefault(p => p.FileName != null && p.Name.Equals("file", StringComparison.OrdinalIgnoreCase))
                       ?? body.Parts.FirstOrDefault(p => p.FileName != null);
            if (part == null || part.Length == 0)
            {
                await PublicLinkHandlers.SendJsonErrorAsync(response, 400, "No file was received.", "no_file");
                return;
            }
            if (part.Length > reservation.MaxFileBytes)
            {
                await PublicLinkHandlers.SendJsonErrorAsync(response, 413, reservation.TooLargeMessage(part.Length), "too_large");
                return;
            }
            var name = CleanFileName(part.FileName);
            if (name == null)
            {
                await PublicLinkHandlers.SendJsonErrorAsync(response, 400, "The file name cannot be used.", "bad_name");
                return;
            }
            var extensionProblem = CheckExtension(link, ExtensionOf(name));
            if (extensionProblem == null && !_host.FileService.IsFileNameAllowed(name, out var rejection))
                extensionProblem = rejection ?? "This type of file is not accepted.";
            if (extensionProblem != null)
            {
                await PublicLinkHandlers.SendJsonErrorAsync(response, 415, extensionProblem, "type_not_allowed");
                return;
            }

            QuotaReservation? hold = null;
            string? quotaProblem = null;
            if (owner != null && (!TryCheckQuota(owner, folder, part.Length, out quotaProblem)
                || !TryReserveQuota(owner, folder, name, part.Length, out hold, out quotaProblem)))
            {
                await PublicLinkHandlers.SendJsonErrorAsync(response, 507, quotaProblem!, "storage_full");
                return;
            }
            using (hold)
            {
                (string Name, string Path) stored;
                await using (var stream = body.Open(part))
                {
                    stored = await StoreWithoutOverwritingAsync(stream, folder, _host.FileService.GetWriteDirectory(folder), name);
                }
                reservation.Commit(part.Length);
                _host.Cache?.InvalidatePath(folder);
                _host.LogAccess(call, "upload", "ok", part.Length, visitor, stored.Name, message);
                _host.PublishDropboxReceived(call, stored.Name, part.Length, visitor ?? string.Empty);
                await response.SendJsonAsync(new
                {
                    success = true,
                    data = new { name = stored.Name, size = part.Length, renamed = stored.Name != name }
                });
            }
        }
    }

    // --- the visitor, as far as the owner can tell ----------------------------------------------

    private static string? ReadTextHeader(HttpListenerRequest request, string name)
    {
        // The script percent-encodes the name and message with encodeURIComponent, since a header
        // value cannot carry arbitrary Unicode. An empty header counts as absent.
        var raw = request.Headers[name];
        if (string.IsNullOrEmpty(raw)) return null;
        // If unescaping fails, the raw header text is kept and still goes through the character
        // checks.
        try { return Uri.UnescapeDataString(raw); }
        catch (UriFormatException) { return raw; }
    }

    /// <summary>
    /// Characters a visitor may not put in their own name or message. A control character written
    /// into a name would let one short tag in an alert read as several lines, so this is checked
    /// rather than only capped in length.
    /// </summary>
    private static bool IsForbiddenTextChar(char c, bool allowNewLines)
    {
        // Line breaks and tabs are control characters, so for a message they have to be let
        // through before the IsControl test.
        if (allowNewLines && (c == '\n' || c == '\r' || c == '\t')) return false;
        if (char.IsControl(c)) return true;
        // Bidirectional-control characters a person could use to make a name display back to front.
        if (c >= '\u202a' && c <= '\u202e') return true;
        // Isolate controls, U+2066 to U+2069.
        if (c >= '\u2066' && c <= '\u2069') return true;
        // Left-to-right mark, right-to-left mark and the Arabic letter mark.
        if (c == '\u200e' || c == '\u200f' || c == '\u061c') return true;
        return false;
    }

    /// <summary>
    /// Reads and checks the name and the message a visitor sends along with their files.
    /// Returns false, with a reason the visitor will be able to act on, when one of them is
    /// not acceptable or was left out where the link asks for it.
    /// </summary>
    private static bool TryReadVisitor(HttpListenerRequest request, PublicLink link,
        out string? visitor, out string? message, out string? error)
    {
        visitor = null; message = null; error = null;

        // The name is trimmed first, so a name made only of spaces counts as no name and fails a
        // link that requires one.
        var name = ReadTextHeader(request, "X-Visitor-Name")?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            // The limit is counted in UTF-16 characters, matching the input's maxlength.
            if (name.Length > 60)
            { error = "Your name can be at most 60 characters."; return false; }
            if (name.Any(c => IsForbiddenTextChar(c, false)))
            { error = "Your name contains characters that cannot be used."; return false; }
            visitor = name;
        }
        if (link.RequireName && visitor == null)
        { error = "Please enter your name before sending files."; return false; }

        // When the link takes no message, a message that is sent anyway is ignored, not refused.
        if (link.AllowMessage)
        {
            // CRLF becomes LF before the length check, so a line break counts once against the
            // 500, as it does in the page's counter.
            var text = ReadTextHeader(request, "X-Visitor-Message")?.Replace("\r\n", "\n").Trim();
            if (!string.IsNullOrEmpty(text))
            {
                if (text.Length > 500)
                { error = "Your message can be at most 500 characters."; return false; }
                if (text.Any(c => IsForbiddenTextChar(c, true)))
                { error = "Your message contains characters that cannot be used."; return false; }
                message = text;
            }
        }
        return true;
    }

    // The longest name a stored file may have, in UTF-8 bytes.
    private const int MaxPageFileNameBytes = 200;

    /// <summary>
    /// The name a visitor's file is stored under, made safe for the file system. Client names are
    /// never used as a path: only their base name, with anything that could escape the folder
    /// or is not legal on Windows removed. Returns null when there is no usable name left.
    /// A name that is too long is shortened rather than refused, keeping its start and its extension.
    /// </summary>
    internal static string? CleanFileName(string? clientName)
    {
        var safe = LinkAccessLog.CleanText(clientName, 255, false);
        if (safe == null) return null;

        // The client bytes are never trusted as a path - the answer is always a single,
        // safe base name. Characters Windows would not accept in a name are removed.
        var leaf = string.Join("_", safe.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        // The split drops empty pieces, so path separators and runs of invalid characters become
        // one underscore and a leading one vanishes: on Windows "../x:y.txt" becomes ".._x_y.txt".
        // Trailing dots and spaces are removed because Windows drops them, which would make
        // "a.txt." land on "a.txt".
        leaf = leaf.TrimEnd('.', ' ');
        if (!PathGuard.IsSafeFileName(leaf)) return null;

        return FitName(leaf);
    }

    /// <summary>
    /// The name made to fit <see cref="MaxPageFileNameBytes"/> in UTF-8, keeping the extension.
    /// </summary>
    private static string FitName(string name)
    {
        // The limit is in bytes, not characters. 200 bytes holds only 66 characters of a script
        // that takes three bytes each in UTF-8.
        if (System.Text.Encoding.UTF8.GetByteCount(name) <= MaxPageFileNameBytes) return name;

        var extension = Path.GetExtension(name);
        // Keeping an extension over 40 bytes could shrink the stem to one character. Instead the
        // extension is dropped and the whole name is cut from the end.
        if (System.Text.Encoding.UTF8.GetByteCount(extension) > 40) extension = string.Empty;  // a pathological "extension"
        // With no extension, this is the whole name.
        var stem = name[..^extension.Length];

        // Cutting one UTF-16 unit at a time can split a surrogate pair; the check below removes
        // the orphaned high half. The stem never drops below one character.
        while (stem.Length > 1 && System.Text.Encoding.UTF8.GetByteCount(stem + extension) > MaxPageFileNameBytes)
        {
            stem = stem[..^1];
        }
        // Never leave a stray half of a character behind.
        if (stem.Length > 0 && char.IsHighSurrogate(stem[^1])) stem = stem[..^1];

        return stem + extension;
    }

    /// <summary>The type of a file: its last extension, lower-cased, or "" when it has none.</summary>
    private static string ExtensionOf(string fileName) =>
        Path.GetExtension(fileName.TrimEnd('.', ' ')).ToLowerInvariant();

    /// <summary>
    /// A message saying why a file of this type may not go to this link, or null when it is acceptable.
    /// </summary>
    private static string? CheckExtension(PublicLink link, string extension)
    {
        // The blocked list is checked first, so a type on both lists is refused. A file with no
        // extension never matches the blocked list.
        if (link.BlockedExtensions != null && extension.Length > 0
            && link.BlockedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return "Files of type '" + extension + "' are not accepted by this link.";

        // When there is an allow list, a file with no extension is refused, since "" is compared
        // like any other entry.
        if (link.AllowedExtensions is { Count: > 0 } allowed
            && !link.AllowedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return "This link only accepts: " + string.Join(", ", link.AllowedExtensions) + ".";

        return null;
    }

    /// <summary>
    /// Writes the upload without ever replacing something that is already in the folder. Another
    /// person may be using that name at the same time: the file that is already there is theirs,
    /// and the new file is stored under a name of its own instead.
    /// </summary>
    private async Task<(string Name, string Path)> StoreWithoutOverwritingAsync(
        Stream upload, string folder, string targetDirectory, string wantedName)
    {
        // Write the whole upload to a temporary name first. The real name only ever appears once it is
        // complete, so somebody else opening that name meanwhile is never handed a half-written file.
        var temp = Path.Combine(targetDirectory, ".fsupload_" + Guid.NewGuid().ToString("N") + ".tmp");
        // Every way out of this block leaves no temporary file behind: a failed copy, a reserved
        // name, or all 10000 names taken. After a successful move the temp name no longer exists,
        // so the finally does nothing.
        try
        {
            // CreateNew makes the open fail rather than truncate if the GUID name already exists.
            // FileShare.None keeps anyone else from opening the file while it is being written.
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await upload.CopyToAsync(output);
                await output.FlushAsync();
            }

            // "report.pdf" gives "report" and ".pdf", so later tries are "report (2).pdf", "report
            // (3).pdf", and so on.
            var stem = Path.GetFileNameWithoutExtension(wantedName);
            var extension = Path.GetExtension(wantedName);
            const int maxAttempts = 10000;

            for (int n = 1; n <= maxAttempts; n++)
            {
                var candidate = n == 1 ? wantedName : Numbered(stem, extension, n);
                // The root is "/" itself, so it must not gain a second slash.
                var virtualPath = folder == "/" ? "/" + candidate : folder + "/" + candidate;
                // A reserved name ends the upload with an exception. The finally block still
                // removes the temporary file.
                if (PathGuard.IsReserved(virtualPath)) throw new InvalidOperationException("Uploads to this name are not allowed");

                // A name the router already resolves is skipped. This check and the move are not
                // one step, so a name can still be taken in between.
                if (_host.FileService.Router.ResolveExisting(virtualPath) != null) continue;

                var target = Path.Combine(targetDirectory, candidate);
                try
                {
                    // Move, not copy: the file appears at its name in one step and nobody can open it half way.
                    File.Move(temp, target, false);
                    return (candidate, target);
                }
                catch (IOException) when (File.Exists(target) || Directory.Exists(target))
                {
                    // Beaten to it by another upload between the check and the move. Look for the next name.
                }
            }
            throw new IOException("No free file name was found");
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// "name (2).ext", "name (3).ext" ... cut back when that would be too long for the file system.
    /// </summary>
    private static string Numbered(string stem, string extension, int n)
    {
        // The cap here is 240 bytes, not 200, so a numbered name may be longer than a first-try
        // name.
        var suffix = " (" + n + ")";
        var name = stem + suffix + extension;
        while (stem.Length > 1 && System.Text.Encoding.UTF8.GetByteCount(name) > 240)
        {
            stem = stem[..^1];
            // This is the same surrogate rule as in FitName. It is checked on each step because
            // the cut happens inside the loop.
            if (stem.Length > 0 && char.IsHighSurrogate(stem[^1])) stem = stem[..^1];
            name = stem + suffix + extension;
        }
        return name;
    }

    // --- storage accounting ----------------------------------------------------------------------

    private bool CanUseQuota => _host.Quota != null && _host.Rbac != null;

    /// <summary>
    /// Runs <paramref name="action"/> as if the owner were the acting user, so the upload is the
    /// person's own doing: it is accounted to them and cannot go where their own rules forbid it.
    /// </summary>
    private T WithOwner<T>(User owner, Func<T> action)
    {
        // End runs in the finally, so the owner's access is dropped even when the action throws.
        RequestAccess.Begin(owner, FilePermission.Upload, _host.Rbac!);
        try { return action(); }
        finally { RequestAccess.End(); }
    }

    /// <summary>Whether storing another upload into the folder would put the person's storage plan over its limit.</summary>
    private bool TryCheckQuota(User owner, string folder, long bytes, out string? problem)
    {
        problem = null;
        // Without quota or access services there is nothing to check against, and every upload
        // passes.
        if (!CanUseQuota) return true;
        try
        {
            WithOwner(owner, () =>
            {
                // Combine may return null, and then the folder itself is used. Only a 507
                // rejection becomes a message for the visitor; any other exception goes on to the
                // caller.
                _host.Quota!.EnsureCapacity(PathGuard.Combine(folder, "upload.tmp") ?? folder, bytes, 1L);
                // This value only satisfies WithOwner's generic result and is discarded.
                return 0;
            });
            return true;
        }
        catch (RequestRejectedException ex) when (ex.StatusCode == 507)
        {
            problem = "The storage space of the person who shared this link is full, so the file cannot be received. Please let them know.";
            return false;
        }
    }

    /// <summary>
    /// Holds room for the file in the person's storage plan, so that two uploads written at the
    /// same time cannot both be accepted into space that only has room for one.
    /// </summary>
    private bool TryReserveQuota(User owner, string folder, string fileName, long bytes,
        out QuotaReservation? hold, out string? problem)
    {
        hold = null;
        problem = null;
        // Here too, without quota services the upload passes and hold stays null, so callers must
        // allow for there being no reservation.
        if (!CanUseQuota) return true;
        try
        {
            hold = WithOwner(owner, () => _host.Quota!.Reserve(
                PathGuard.Combine(folder, fileName) ?? folder, bytes, 1L));
            return true;
        }
        catch (RequestRejectedException ex) when (ex.StatusCode == 507)
        {
            // This is the same text as in TryCheckQuota; keep the two alike.
            problem = "The storage space of the person who shared this link is full, so the file cannot be received. Please let them know.";
            return false;
        }
    }
}
