using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>Zip endpoints: create from selected items, extract in place, list contents, clean up.</summary>
    public class ArchiveHandlers
    {
        private readonly ArchiveService _archiveService;
        private readonly FileSystemService _fileService;
        private readonly UserManager _userManager;
        private readonly CacheService _cacheService;
        private readonly MemoryPressureService _memoryPressureService;

        public ArchiveHandlers(ArchiveService archiveService, FileSystemService fileService, UserManager userManager,
            CacheService cacheService, MemoryPressureService memoryPressureService)
        {
            _archiveService = archiveService;
            _fileService = fileService;
            _userManager = userManager;
            _cacheService = cacheService;
            _memoryPressureService = memoryPressureService;
        }

        private sealed class CreateRequest
        {
            public List<string>? Paths { get; set; }
            public string? Destination { get; set; }
            public string? Name { get; set; }
        }

        private static string ParentOf(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash > 0 ? path[..slash] : "/";
        }

        /// <summary>POST {paths, destination?, name?}: zips the items into a new file in the destination (default: the first item's folder).</summary>
        public async Task HandleCreateArchive(HttpListenerContext context, User? user)
        {
            var body = await HttpHelpers.ReadJsonAsync<CreateRequest>(context.Request);
            var paths = body?.Paths ?? new List<string>();
            if (paths.Count == 0 && context.Request.QueryString["path"] is { Length: > 0 } single) paths.Add(single);
            if (paths.Count == 0 || paths.Count > 10000)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "paths are required");
                return;
            }
            var sources = paths.Select(p => RequestAccess.Require(p, FilePermission.Download)).ToList();
            if (sources.Any(p => p == "/" || _fileService.IsInsideEncryptedFolder(p)))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "These items cannot be archived");
                return;
            }
            var destination = RequestAccess.Require(string.IsNullOrEmpty(body?.Destination) ? ParentOf(sources[0]) : body!.Destination, FilePermission.Upload);
            var name = string.IsNullOrWhiteSpace(body?.Name)
                ? (sources.Count == 1 ? Path.GetFileName(sources[0]) : "archive") + ".zip"
                : body!.Name!.Trim();
            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name += ".zip";
            if (!PathGuard.IsSafeFileName(name))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Invalid archive name");
                return;
            }
            if (_memoryPressureService.ShouldDeferHeavyOperation(64L * 1024 * 1024))
            {
                await HttpHelpers.SendApiErrorAsync(context, 503, "The server is short on memory. Please try again later.");
                return;
            }
            var target = PathGuard.Combine(destination, name)!;
            var fullSources = sources.Select(_fileService.GetFullPath).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            if (fullSources.Count == 0)
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Nothing to archive");
                return;
            }
            var zipPath = Path.Combine(_fileService.GetWriteDirectory(destination), name);
            var count = await _archiveService.CreateZipAsync(fullSources, zipPath);
            _cacheService.InvalidatePath(destination);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path = target, files = count }, "Archive created"));
        }

        /// <summary>?path=zip[&amp;destination=folder][&amp;overwrite=true]: unpacks into a folder named after the zip by default.</summary>
        public async Task HandleExtractArchive(HttpListenerContext context, User? user)
        {
            var zip = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.Download);
            var full = _fileService.GetFullPath(zip);
            if (!File.Exists(full) || !zip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Zip file not found");
                return;
            }
            var destinationRaw = context.Request.QueryString["destination"];
            var destination = RequestAccess.Require(string.IsNullOrEmpty(destinationRaw)
                ? PathGuard.Combine(ParentOf(zip), Path.GetFileNameWithoutExtension(zip))
                : destinationRaw, FilePermission.Upload);
            if (_fileService.IsInsideEncryptedFolder(destination))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Cannot extract into an encrypted folder");
                return;
            }
            int count;
            try
            {
                count = await _archiveService.ExtractZipAsync(full, _fileService.GetFullPath(destination),
                    context.Request.QueryString["overwrite"] is "1" or "true");
            }
            catch (InvalidDataException)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Not a valid zip archive");
                return;
            }
            catch (InvalidOperationException ex)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, ex.Message);
                return;
            }
            _cacheService.InvalidatePath(ParentOf(destination));
            _cacheService.InvalidatePath(destination);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path = destination, files = count }, "Archive extracted"));
        }

        public async Task HandlePreviewArchive(HttpListenerContext context, User? user)
        {
            var zip = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.View);
            var full = _fileService.GetFullPath(zip);
            if (!File.Exists(full))
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Zip file not found");
                return;
            }
            try
            {
                var entries = _archiveService.PreviewZip(full);
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path = zip, entries, count = entries.Count }));
            }
            catch (InvalidDataException)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Not a valid zip archive");
            }
        }

        public async Task HandleCleanupArchives(HttpListenerContext context, User? user)
        {
            var removed = _archiveService.CleanupTempArchives(TimeSpan.FromHours(1));
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { removed }, $"Removed {removed} unfinished archive(s)"));
        }

        public async Task HandleStatusAsync(HttpListenerContext context)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(_archiveService.GetStatus()));
        }
    }
}
