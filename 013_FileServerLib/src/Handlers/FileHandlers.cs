using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// The file manager's JSON API: listing, transfer, folder and clipboard operations, share
    /// links, search, statistics, the activity log and text editing. Paths come in the query
    /// string ("path", plus "newName", "name", "q" ...), so the dispatcher checks each one
    /// against the caller's permissions before a handler runs.
    /// </summary>
    public class FileHandlers
    {
        private const int MaxActivityEntries = 2000;
        private const long MaxTextSaveBytes = 16L * 1024 * 1024;

        private readonly FileSystemService _fileService;
        private readonly CacheService _cacheService;
        private readonly ShareService _shareService;
        private readonly VersionService _versionService;
        private readonly EncryptedFolderService _encryptedFolderService;
        private readonly MemoryPressureService _memoryPressureService;
        private readonly WebhookService _webhookService;
        private readonly FileServerConfig _config;
        private readonly AsyncLocal<string?> _actor = new();
        private readonly LinkedList<ActivityEntry> _activity = new();
        private readonly object _activityLock = new();

        /// <summary>Server event hub for file.* events; set by the server after construction.</summary>
        public ServerEventHub? Events { get; set; }

        public FileHandlers(FileSystemService fileService, CacheService cacheService, ShareService shareService,
            VersionService versionService, EncryptedFolderService encryptedFolderService,
            MemoryPressureService memoryPressureService, WebhookService webhookService, FileServerConfig config)
        {
            _fileService = fileService;
            _cacheService = cacheService;
            _shareService = shareService;
            _versionService = versionService;
            _encryptedFolderService = encryptedFolderService;
            _memoryPressureService = memoryPressureService;
            _webhookService = webhookService;
            _config = config;
        }

        public sealed class ActivityEntry
        {
            public DateTime Timestamp { get; init; }
            public string Action { get; init; } = string.Empty;
            public string Path { get; init; } = string.Empty;
            public string? Detail { get; init; }
            public string? User { get; init; }
        }

        /// <summary>Names the user the following file operations of this request are recorded under.</summary>
        public void SetRequestActor(string? username) => _actor.Value = username;

        /// <summary>Adds an entry made by another handler (bulk, access shares, PWA) to the activity log.</summary>
        public void RecordExternalActivity(string action, string path, string? detail, string? actor = null)
            => Record(action, path, detail, actor ?? _actor.Value);

        private void Record(string action, string path, string? detail, string? actor = null)
        {
            lock (_activityLock)
            {
                _activity.AddFirst(new ActivityEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Action = action,
                    Path = path,
                    Detail = detail,
                    User = actor ?? _actor.Value
                });
                while (_activity.Count > MaxActivityEntries) _activity.RemoveLast();
            }
        }

        private void Notify(string action, string eventType, string path, string? detail = null)
        {
            var actor = _actor.Value;
            Record(action, path, detail, actor);
            try { Events?.Publish(eventType, actor, path, detail); } catch { }
            try
            {
                _webhookService.FireAsync(action, path, new Dictionary<string, object>
                {
                    ["user"] = actor ?? "anonymous",
                    ["detail"] = detail ?? string.Empty
                });
            }
            catch { }
        }

        private static string Query(HttpListenerContext context, string key) => context.Request.QueryString[key] ?? string.Empty;

        private static string ParentOf(string normalized)
        {
            var slash = normalized.LastIndexOf('/');
            return slash > 0 ? normalized[..slash] : "/";
        }

        private static Task SendError(HttpListenerContext context, int status, string message)
        {
            context.Response.StatusCode = status;
            return HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
        }

        private async Task<bool> RejectEncryptedAsync(HttpListenerContext context, string path)
        {
            if (!_fileService.IsInsideEncryptedFolder(path)) return false;
            await SendError(context, 403, "This item is inside an encrypted folder. Use the encrypted folder endpoints.");
            return true;
        }

        // ---- listing and transfer -----------------------------------------------------------

        public async Task HandleListAsync(HttpListenerContext context, User? user)
        {
            var path = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            var items = _cacheService.GetFileList(path);
            if (items == null)
            {
                if (_fileService.GetFileInfo(path) is { IsDirectory: false })
                {
                    await SendError(context, 400, "Not a folder");
                    return;
                }
                items = _fileService.ListDirectory(path);
                _cacheService.SetFileList(path, items);
            }
            items = items.Where(i => RequestAccess.CanView(i.RelativePath)).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<FileItem>>.Ok(items));
        }

        /// <summary>
        /// POST multipart/form-data (any number of file parts) into ?path=, or a raw body with
        /// ?fileName=. An existing file is replaced and its previous text kept as a version.
        /// </summary>
        public async Task HandleUploadAsync(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.HttpMethod != "POST" && request.HttpMethod != "PUT")
            {
                await SendError(context, 405, "Method not allowed");
                return;
            }
            if (!_config.AllowUpload)
            {
                await SendError(context, 403, "Uploads are disabled on this server");
                return;
            }
            var folder = RequestAccess.Require(string.IsNullOrEmpty(request.QueryString["path"]) ? "/" : Query(context, "path"));
            if (await RejectEncryptedAsync(context, folder)) return;
            if (_fileService.GetFileInfo(folder) is not { IsDirectory: true } && folder != "/")
            {
                await SendError(context, 404, "Folder not found");
                return;
            }

            long max = _config.MaxUploadSize;
            var saved = new List<string>();
            var failed = new List<object>();
            var contentType = request.ContentType ?? string.Empty;
            var boundary = HttpHelpers.GetBoundary(contentType);
            if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && boundary != null)
            {
                long ceiling = max > 0 ? Math.Min(max, long.MaxValue / 8) * 4 + 1024 * 1024 : long.MaxValue;
                using var body = await PwaMultipartBody.ReadAsync(request.InputStream, request.ContentLength64, boundary, ceiling);
                foreach (var part in body.Parts.Where(p => p.FileName != null))
                {
                    var name = Path.GetFileName(part.FileName!.Replace('\\', '/'));
                    if (string.IsNullOrEmpty(name) && part.Length == 0) continue;
                    await using var stream = body.Open(part);
                    var error = await SaveOneAsync(folder, name, part.Length, stream);
                    if (error == null) saved.Add(name); else failed.Add(new { name, error });
                }
            }
            else
            {
                var name = request.QueryString["fileName"] ?? request.Headers["X-File-Name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    await SendError(context, 400, "fileName is required");
                    return;
                }
                name = Uri.UnescapeDataString(name);
                var error = await SaveOneAsync(folder, name, request.ContentLength64, request.InputStream);
                if (error == null) saved.Add(name); else failed.Add(new { name, error });
            }

            if (saved.Count == 0 && failed.Count == 0)
            {
                await SendError(context, 400, "No file received");
                return;
            }
            _cacheService.InvalidatePath(folder);
            if (saved.Count == 0) context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, new
            {
                success = saved.Count > 0,
                message = saved.Count > 0 ? $"Uploaded {saved.Count} file(s)" : "Upload failed",
                data = new { uploaded = saved, failed }
            });
        }

        private async Task<string?> SaveOneAsync(string folder, string name, long length, Stream content)
        {
            if (!PathGuard.IsSafeFileName(name)) return "Invalid file name";
            if (!_fileService.IsFileNameAllowed(name, out var rejection)) return rejection ?? "This file type is not allowed";
            if (_config.MaxUploadSize > 0 && length > _config.MaxUploadSize) return "File is larger than the upload limit";
            var target = PathGuard.Combine(folder, name)!;
            RequestAccess.Require(target, FilePermission.Upload);
            SaveTextVersion(target, "before upload");
            try
            {
                if (!await _fileService.SaveUploadedFileAsync(folder, name, content)) return "Upload failed";
            }
            catch (RequestRejectedException ex)
            {
                return ex.Message;
            }
            catch (InvalidOperationException ex)
            {
                return ex.Message;
            }
            Notify("upload", ServerEventTypes.FileUploaded, target, name);
            return null;
        }

        /// <summary>Keeps the current text of an existing file as a version before it is overwritten.</summary>
        private void SaveTextVersion(string path, string comment)
        {
            try
            {
                var info = _fileService.GetFileInfo(path);
                if (info == null || info.IsDirectory || info.Size > 1024 * 1024) return;
                var text = _fileService.GetTextContent(path);
                if (text != null && !text.Contains('\0'))
                    _versionService.SaveVersion(path, text, _actor.Value, comment);
            }
            catch { }
        }

        public async Task HandleDownloadAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(Query(context, "path"));
            if (await RejectEncryptedAsync(context, path)) return;
            var info = _fileService.GetFileInfo(path);
            if (info == null || info.IsDirectory)
            {
                await SendError(context, 404, "File not found");
                return;
            }
            var inline = context.Request.QueryString["inline"] is "1" or "true";
            var fullPath = _fileService.GetFullPath(path);
            if (!RangeResponder.IsContinuationRequest(context.Request))
                Notify("download", ServerEventTypes.FileDownloaded, path);
            await RangeResponder.ServeFileAsync(context, fullPath, info.Name, MimeTypeService.GetMimeType(info.Name),
                forceAttachment: !inline, cacheControl: "private, max-age=0, must-revalidate");
        }

        // ---- folder operations ----------------------------------------------------------------

        public async Task HandleCreateFolderAsync(HttpListenerContext context)
        {
            var parent = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            var name = Query(context, "name").Trim();
            if (!PathGuard.IsSafeFileName(name))
            {
                await SendError(context, 400, "Invalid folder name");
                return;
            }
            if (await RejectEncryptedAsync(context, parent)) return;
            var target = PathGuard.Combine(parent, name)!;
            RequestAccess.Require(target, FilePermission.CreateFolder);
            if (_fileService.GetFileInfo(target) != null)
            {
                await SendError(context, 409, "An item with this name already exists");
                return;
            }
            if (!_fileService.CreateFolder(parent, name))
            {
                await SendError(context, 400, "Could not create the folder");
                return;
            }
            _cacheService.InvalidatePath(parent);
            Notify("createfolder", ServerEventTypes.FileUploaded, target, "folder created");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Folder created"));
        }

        public async Task HandleDeleteAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(Query(context, "path"));
            if (path == "/")
            {
                await SendError(context, 400, "The root folder cannot be deleted");
                return;
            }
            if (_fileService.GetFileInfo(path) == null)
            {
                await SendError(context, 404, "Item not found");
                return;
            }
            if (!_fileService.Delete(path))
            {
                await SendError(context, 400, "Delete failed");
                return;
            }
            _cacheService.InvalidatePath(ParentOf(path));
            _shareService.DeleteShareByPath(path);
            Notify("delete", ServerEventTypes.FileDeleted, path);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok(_config.UseRecycleBin ? "Moved to recycle bin" : "Deleted"));
        }

        public async Task HandleRenameAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(Query(context, "path"));
            var newName = Query(context, "newName").Trim();
            if (!PathGuard.IsSafeFileName(newName))
            {
                await SendError(context, 400, "Invalid name");
                return;
            }
            var parent = ParentOf(path);
            var target = PathGuard.Combine(parent, newName)!;
            RequestAccess.Require(target, FilePermission.Rename);
            if (_fileService.GetFileInfo(path) == null)
            {
                await SendError(context, 404, "Item not found");
                return;
            }
            if (_fileService.GetFileInfo(target) != null)
            {
                await SendError(context, 409, "An item with this name already exists");
                return;
            }
            if (!_fileService.Rename(path, newName))
            {
                await SendError(context, 400, "Rename failed");
                return;
            }
            _cacheService.InvalidatePath(parent);
            Notify("rename", ServerEventTypes.FileRenamed, path, target);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Renamed"));
        }

        public Task HandleCopyAsync(HttpListenerContext context) => SetClipboardAsync(context, isCut: false);

        public Task HandleCutAsync(HttpListenerContext context) => SetClipboardAsync(context, isCut: true);

        private async Task SetClipboardAsync(HttpListenerContext context, bool isCut)
        {
            var path = RequestAccess.Require(Query(context, "path"));
            if (_fileService.GetFileInfo(path) == null)
            {
                await SendError(context, 404, "Item not found");
                return;
            }
            _fileService.SetClipboard(path, isCut);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok(isCut ? "Cut to clipboard" : "Copied to clipboard"));
        }

        public async Task HandlePasteAsync(HttpListenerContext context)
        {
            var destination = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            var clipboard = _fileService.GetClipboard();
            if (clipboard == null)
            {
                await SendError(context, 400, "Clipboard is empty");
                return;
            }
            if (!_fileService.Paste(destination))
            {
                await SendError(context, 400, "Paste failed");
                return;
            }
            _cacheService.InvalidatePath(destination);
            _cacheService.InvalidatePath(ParentOf(clipboard.SourcePath));
            Notify(clipboard.IsCut ? "move" : "copy", ServerEventTypes.FileModified, destination, clipboard.SourcePath);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok(clipboard.IsCut ? "Moved" : "Copied"));
        }

        // ---- share links ----------------------------------------------------------------------

        /// <summary>Creates a /share/{id}/{name} link (?path=, optional expiresDays, password, maxDownloads).</summary>
        public async Task HandleShareAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(Query(context, "path"));
            var info = _fileService.GetFileInfo(path);
            if (info == null || info.IsDirectory)
            {
                await SendError(context, 404, "File not found");
                return;
            }
            if (await RejectEncryptedAsync(context, path)) return;
            DateTime? expires = int.TryParse(context.Request.QueryString["expiresDays"], out var days) && days > 0
                ? DateTime.UtcNow.AddDays(Math.Min(days, 3650)) : null;
            int? maxDownloads = int.TryParse(context.Request.QueryString["maxDownloads"], out var m) && m > 0 ? m : null;
            var share = _shareService.CreateShare(path, info.Name, expires, context.Request.QueryString["password"], maxDownloads, _actor.Value);
            var url = $"{HttpHelpers.GetBaseUrl(context.Request)}/share/{share.Id}/{Uri.EscapeDataString(info.Name)}";
            Notify("share", "link.created", path, "share link created");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                id = share.Id,
                url,
                expiresAt = share.ExpiresAt,
                hasPassword = share.Password != null
            }, "Share link created"));
        }

        /// <summary>Serves /share/{id}/{name} to anyone holding the link (?password= when it has one).</summary>
        public async Task HandleShareRequestAsync(HttpListenerContext context)
        {
            var rest = (context.Request.Url?.AbsolutePath ?? string.Empty)["/share/".Length..].Trim('/');
            var id = rest.Split('/')[0];
            var share = _shareService.GetShare(id);
            if (share == null || !share.IsActive || (share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTime.UtcNow))
            {
                await SendError(context, 404, "Share link not found or expired");
                return;
            }
            if (!_shareService.VerifyPassword(share.Id, context.Request.QueryString["password"]))
            {
                await SendError(context, 401, "Password required");
                return;
            }
            var fullPath = _fileService.GetFullPath(share.FilePath);
            if (!File.Exists(fullPath))
            {
                await SendError(context, 404, "File not found");
                return;
            }
            if (!RangeResponder.IsContinuationRequest(context.Request) && !_shareService.TryConsumeDownload(share.Id))
            {
                await SendError(context, 410, "This link has reached its download limit");
                return;
            }
            Record("share-download", share.FilePath, null, "share:" + share.Id);
            await RangeResponder.ServeFileAsync(context, fullPath, share.FileName, MimeTypeService.GetMimeType(share.FileName),
                forceAttachment: true, cacheControl: "private, no-store");
        }

        // ---- search, statistics, activity ------------------------------------------------------

        public async Task HandleSearchAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString["q"] ?? context.Request.QueryString["query"] ?? string.Empty;
            var start = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            if (string.IsNullOrWhiteSpace(query))
            {
                await SendError(context, 400, "Search query is required");
                return;
            }
            var results = _fileService.Search(query.Trim(), start)
                .Where(r => RequestAccess.CanView(r.RelativePath))
                .Take(500)
                .ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<FileItem>>.Ok(results));
        }

        public async Task HandleStatsAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            var (total, files, folders) = _fileService.GetDirectoryStats(path);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                path,
                totalSize = total,
                formattedSize = FormatBytes(total),
                fileCount = files,
                folderCount = folders
            }));
        }

        /// <summary>Bytes and file counts per kind (image, video, document ...) and the largest files under ?path=.</summary>
        public async Task HandleStorageAnalyticsAsync(HttpListenerContext context)
        {
            var path = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? "/" : Query(context, "path"));
            var root = _fileService.GetFullPath(path);
            if (!Directory.Exists(root))
            {
                await SendError(context, 404, "Folder not found");
                return;
            }
            var byKind = new Dictionary<string, (long Bytes, int Count)>();
            var largest = new List<(string Path, long Size)>();
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden }))
            {
                var relative = _fileService.GetRelativePath(file);
                if (PathGuard.IsReserved(relative) || relative.Split('/').Any(s => s.StartsWith('.'))) continue;
                long size;
                try { size = new FileInfo(file).Length; } catch { continue; }
                var kind = MimeTypeService.GetIcon(Path.GetExtension(file), false);
                byKind.TryGetValue(kind, out var agg);
                byKind[kind] = (agg.Bytes + size, agg.Count + 1);
                largest.Add((relative, size));
                if (largest.Count > 200)
                {
                    largest = largest.OrderByDescending(x => x.Size).Take(20).ToList();
                }
            }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                path,
                totalBytes = byKind.Values.Sum(v => v.Bytes),
                totalFiles = byKind.Values.Sum(v => v.Count),
                byType = byKind.OrderByDescending(k => k.Value.Bytes)
                    .Select(k => new { type = k.Key, bytes = k.Value.Bytes, count = k.Value.Count, formattedSize = FormatBytes(k.Value.Bytes) }),
                largestFiles = largest.OrderByDescending(x => x.Size).Take(20)
                    .Select(x => new { path = x.Path, size = x.Size, formattedSize = FormatBytes(x.Size) })
            }));
        }

        private List<ActivityEntry> VisibleActivity()
        {
            var user = RequestAccess.CurrentUser;
            lock (_activityLock)
            {
                return _activity
                    .Where(a => user == null || user.HasPermission(FilePermission.Admin)
                        || string.Equals(a.User, user.Username, StringComparison.OrdinalIgnoreCase)
                        || user.CanAccessPath(a.Path))
                    .ToList();
            }
        }

        public async Task HandleRecentActivityAsync(HttpListenerContext context)
        {
            int limit = int.TryParse(context.Request.QueryString["limit"], out var l) ? Math.Clamp(l, 1, 500) : 50;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<ActivityEntry>>.Ok(VisibleActivity().Take(limit).ToList()));
        }

        public async Task HandleExportActivityAsync(HttpListenerContext context)
        {
            var sb = new StringBuilder("timestamp,user,action,path,detail\n");
            foreach (var a in VisibleActivity())
            {
                sb.Append(a.Timestamp.ToString("o", CultureInfo.InvariantCulture)).Append(',')
                  .Append(Csv(a.User)).Append(',').Append(Csv(a.Action)).Append(',')
                  .Append(Csv(a.Path)).Append(',').Append(Csv(a.Detail)).Append('\n');
            }
            context.Response.ContentType = "text/csv; charset=utf-8";
            context.Response.Headers["Content-Disposition"] = HttpHelpers.BuildContentDisposition("attachment", "activity.csv");
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        private static string Csv(string? value)
        {
            value ??= string.Empty;
            if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        public async Task HandleActivitySummaryAsync(HttpListenerContext context)
        {
            var entries = VisibleActivity();
            var since = DateTime.UtcNow.AddHours(-24);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                total = entries.Count,
                last24Hours = entries.Count(e => e.Timestamp >= since),
                byAction = entries.GroupBy(e => e.Action).ToDictionary(g => g.Key, g => g.Count()),
                byUser = entries.GroupBy(e => e.User ?? "anonymous").ToDictionary(g => g.Key, g => g.Count())
            }));
        }

        // ---- text content ---------------------------------------------------------------------

        /// <summary>The text of ?path= (a recycle-bin item too); ?raw=1 streams the bytes instead.</summary>
        public async Task HandleGetFileContentAsync(HttpListenerContext context)
        {
            var raw = Query(context, "path");
            var normalized = PathGuard.NormalizeRelative(raw) ?? throw new RequestRejectedException(400, "Invalid path");
            var recycled = normalized.StartsWith("/.recycle/", StringComparison.OrdinalIgnoreCase);
            if (!recycled && await RejectEncryptedAsync(context, normalized)) return;
            var fullPath = _fileService.GetFullPath(normalized);
            if (!File.Exists(fullPath))
            {
                await SendError(context, 404, "File not found");
                return;
            }
            if (context.Request.QueryString["raw"] is "1" or "true")
            {
                await RangeResponder.ServeFileAsync(context, fullPath, null, MimeTypeService.GetMimeType(fullPath),
                    cacheControl: "private, max-age=0, must-revalidate");
                return;
            }
            var size = new FileInfo(fullPath).Length;
            if (size > MaxTextSaveBytes)
            {
                await SendError(context, 413, "File is too large to open as text");
                return;
            }
            var content = await File.ReadAllTextAsync(fullPath);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                path = normalized,
                content,
                size,
                modifiedAt = File.GetLastWriteTimeUtc(fullPath)
            }));
        }

        private sealed class SaveContentRequest
        {
            public string? Path { get; set; }
            public string? Content { get; set; }
        }

        /// <summary>Writes text to ?path= (body {content} or raw text), keeping the old text as a version.</summary>
        public async Task HandleSaveFileContentAsync(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" && context.Request.HttpMethod != "PUT")
            {
                await SendError(context, 405, "Method not allowed");
                return;
            }
            string? content;
            string? bodyPath = null;
            if ((context.Request.ContentType ?? string.Empty).StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                var body = await HttpHelpers.ReadJsonAsync<SaveContentRequest>(context.Request);
                content = body?.Content;
                bodyPath = body?.Path;
            }
            else
            {
                using var reader = new StreamReader(HttpHelpers.OpenBoundedBody(context.Request, MaxTextSaveBytes), Encoding.UTF8);
                content = await reader.ReadToEndAsync();
            }
            var path = RequestAccess.Require(string.IsNullOrEmpty(context.Request.QueryString["path"]) ? bodyPath : Query(context, "path"), FilePermission.Upload);
            if (await RejectEncryptedAsync(context, path)) return;
            var existed = _fileService.GetFileInfo(path) != null;
            if (existed) SaveTextVersion(path, "before edit");
            if (!_fileService.SaveTextContent(path, content))
            {
                await SendError(context, 400, "Save failed");
                return;
            }
            _cacheService.InvalidatePath(ParentOf(path));
            Notify("edit", ServerEventTypes.FileModified, path, existed ? "saved" : "created");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Saved"));
        }

        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes} B" : $"{size:0.##} {units[unit]}";
        }
    }
}
