using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>Saved text versions of a file (?path=) and line diffs between them or against the current text.</summary>
    public class DiffHandlers
    {
        private readonly VersionService _versionService;
        private readonly FileSystemService _fileService;
        private readonly EncryptedFolderService _encryptedFolderService;

        public DiffHandlers(VersionService versionService, FileSystemService fileService, EncryptedFolderService encryptedFolderService)
        {
            _versionService = versionService;
            _fileService = fileService;
            _encryptedFolderService = encryptedFolderService;
        }

        private string RequireTextFile(HttpListenerContext context)
        {
            var path = RequestAccess.Require(context.Request.QueryString["path"]);
            if (_encryptedFolderService.FindEncryptedAncestor(path) != null)
                throw new RequestRejectedException(400, "Versions are not kept for files inside encrypted folders");
            return path;
        }

        public async Task HandleGetVersionsAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            var versions = _versionService.GetVersions(path).Select(v => new
            {
                id = v.Id,
                filePath = v.FilePath,
                size = v.Size,
                createdAt = v.CreatedAt,
                createdBy = v.CreatedBy,
                comment = v.Comment
            }).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(versions));
        }

        public async Task HandleGetVersionAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            var id = context.Request.QueryString["id"] ?? context.Request.QueryString["versionId"];
            try
            {
                var version = string.IsNullOrEmpty(id) ? null : _versionService.GetVersion(path, id);
                if (version == null)
                {
                    await HttpHelpers.SendApiErrorAsync(context, 404, "Version not found");
                    return;
                }
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileVersion>.Ok(version));
            }
            catch (VersionContentUnavailableException ex)
            {
                await HttpHelpers.SendApiErrorAsync(context, 410, ex.Message);
            }
        }

        /// <summary>Keeps the file's current text as a new version (?comment= optional).</summary>
        public async Task HandleSaveVersionAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            var text = _fileService.GetTextContent(path);
            if (text == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "File not found");
                return;
            }
            var version = _versionService.SaveVersion(path, text, RequestAccess.CurrentUser?.Username, context.Request.QueryString["comment"]);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { id = version.Id, createdAt = version.CreatedAt }, "Version saved"));
        }

        public async Task HandleDeleteVersionsAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            _versionService.DeleteVersions(path);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
        }

        /// <summary>Diff between two versions (?oldId=, ?newId=; the newest pair when left out).</summary>
        public async Task HandleGetDiffAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            try
            {
                var diff = _versionService.GenerateDiff(path, context.Request.QueryString["oldId"], context.Request.QueryString["newId"]);
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileDiff>.Ok(diff));
            }
            catch (VersionContentUnavailableException ex)
            {
                await HttpHelpers.SendApiErrorAsync(context, 410, ex.Message);
            }
        }

        /// <summary>Diff from a version (?versionId=, default the newest) to the file's current text.</summary>
        public async Task HandleCompareCurrentAsync(HttpListenerContext context)
        {
            var path = RequireTextFile(context);
            var current = _fileService.GetTextContent(path);
            if (current == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "File not found");
                return;
            }
            try
            {
                var diff = _versionService.CompareWithCurrent(path, current, context.Request.QueryString["versionId"]);
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileDiff>.Ok(diff));
            }
            catch (VersionContentUnavailableException ex)
            {
                await HttpHelpers.SendApiErrorAsync(context, 410, ex.Message);
            }
        }
    }
}
