using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Password-protected folders: create, unlock (an unlock token carries the folder key for a
    /// while), and read or write files through that token. The caller's private folder
    /// /__private_&lt;user&gt; is unlocked with the key of the session.
    /// </summary>
    public class EncryptedFolderHandlers
    {
        private const long MaxTextBytes = 16L * 1024 * 1024;

        private readonly EncryptedFolderService _encryptedFolderService;
        private readonly FileSystemService _fileService;
        private readonly CacheService _cacheService;
        private readonly UserManager _userManager;
        private readonly MemoryPressureService _memoryPressureService;

        public EncryptedFolderHandlers(EncryptedFolderService encryptedFolderService, FileSystemService fileService,
            CacheService cacheService, UserManager userManager, MemoryPressureService memoryPressureService)
        {
            _encryptedFolderService = encryptedFolderService;
            _fileService = fileService;
            _cacheService = cacheService;
            _userManager = userManager;
            _memoryPressureService = memoryPressureService;
        }

        private sealed class FolderRequest
        {
            public string? Path { get; set; }
            public string? Password { get; set; }
            public string? Content { get; set; }
            public string? UnlockToken { get; set; }
        }

        private static string ParentOf(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash > 0 ? path[..slash] : "/";
        }

        private static string? Token(HttpListenerContext context, FolderRequest? body = null)
            => context.Request.QueryString["unlockToken"] ?? context.Request.Headers["X-Unlock-Token"] ?? body?.UnlockToken;

        /// <summary>The key for a file inside an unlocked folder, or a 403 when the token does not open it.</summary>
        private byte[] RequireKey(string path, string? token)
        {
            var ancestor = _encryptedFolderService.FindEncryptedAncestor(path)
                ?? throw new RequestRejectedException(400, "The path is not inside an encrypted folder");
            if (!_encryptedFolderService.TryGetKeyFromToken(token, ancestor, out var key) || key == null)
                throw new RequestRejectedException(403, "Encrypted folder is locked. Provide unlockToken first.");
            return key;
        }

        /// <summary>Creates (first time) and unlocks the caller's private folder with the session's key.</summary>
        public async Task HandleAutoUnlockPrivateAsync(HttpListenerContext context, User? user)
        {
            if (user == null || user.Username.Equals("anonymous", StringComparison.OrdinalIgnoreCase))
            {
                await HttpHelpers.SendApiErrorAsync(context, 401, "Sign in first");
                return;
            }
            var encKey = _userManager.GetSessionEncryptionKey(HttpHelpers.GetSessionToken(context.Request) ?? string.Empty);
            if (string.IsNullOrEmpty(encKey))
            {
                await HttpHelpers.SendApiErrorAsync(context, 403, "This session carries no key. Sign in again.");
                return;
            }
            var folder = "/__private_" + user.Username.ToLowerInvariant();
            await _encryptedFolderService.EnsurePrivateFolderAsync(folder, encKey);
            var token = await _encryptedFolderService.UnlockWithKeyAsync(folder, encKey);
            if (token == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 403, "The private folder could not be unlocked");
                return;
            }
            _cacheService.InvalidatePath("/");
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path = folder, unlockToken = token }));
        }

        /// <summary>POST {path, password}: encrypts an existing folder (its files included).</summary>
        public async Task HandleCreateEncryptedFolderAsync(HttpListenerContext context, User? user)
        {
            var body = await HttpHelpers.ReadJsonAsync<FolderRequest>(context.Request);
            var path = RequestAccess.Require(context.Request.QueryString["path"] ?? body?.Path, FilePermission.CreateFolder);
            if (string.IsNullOrEmpty(body?.Password) || body.Password.Length < 8)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "A password of at least 8 characters is required");
                return;
            }
            if (_fileService.GetFileInfo(path) is not { IsDirectory: true })
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Folder not found");
                return;
            }
            if (!await _encryptedFolderService.EncryptFolderAsync(path, body.Password))
            {
                await HttpHelpers.SendApiErrorAsync(context, 409, "The folder is already encrypted");
                return;
            }
            _cacheService.InvalidatePath(ParentOf(path));
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Folder encrypted"));
        }

        /// <summary>POST {path, password}: returns an unlock token for the folder.</summary>
        public async Task HandleUnlockAsync(HttpListenerContext context, User? user)
        {
            var body = await HttpHelpers.ReadJsonAsync<FolderRequest>(context.Request);
            var path = RequestAccess.Require(context.Request.QueryString["path"] ?? body?.Path, FilePermission.View);
            if (!_encryptedFolderService.IsEncryptedFolder(path))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Not an encrypted folder");
                return;
            }
            var token = string.IsNullOrEmpty(body?.Password) ? null : await _encryptedFolderService.UnlockWithKeyAsync(path, body.Password);
            if (token == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 401, "Wrong password");
                return;
            }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { unlockToken = token }, "Unlocked"));
        }

        public async Task HandleDecryptedDownloadAsync(HttpListenerContext context, User? user)
        {
            var path = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.Download);
            var key = RequireKey(path, Token(context));
            var full = _fileService.GetFullPath(path);
            if (!File.Exists(full))
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "File not found");
                return;
            }
            var name = Path.GetFileName(full);
            context.Response.ContentType = MimeTypeService.GetMimeType(name);
            context.Response.Headers["Content-Disposition"] = HttpHelpers.BuildContentDisposition("attachment", name);
            context.Response.Headers["Cache-Control"] = "no-store";
            HttpHelpers.ApplyUserContentSafety(context.Response, name);
            context.Response.SendChunked = true;
            await using var cipher = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            if (!await EncryptedFolderService.DecryptToStreamAsync(cipher, key, context.Response.OutputStream))
            {
                context.Response.Abort();
                return;
            }
            context.Response.Close();
        }

        /// <summary>POST raw body to ?path=folder&amp;fileName=name: stores the file encrypted with the folder key.</summary>
        public async Task HandleEncryptedUploadAsync(HttpListenerContext context, User? user)
        {
            var folder = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.Upload);
            var name = context.Request.QueryString["fileName"] ?? context.Request.Headers["X-File-Name"];
            if (!PathGuard.IsSafeFileName(name) || !_fileService.IsFileNameAllowed(name!, out _))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Invalid file name");
                return;
            }
            var key = RequireKey(PathGuard.Combine(folder, name!)!, Token(context));
            await StoreEncryptedAsync(folder, name!, key, context.Request.InputStream);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Uploaded"));
        }

        private async Task StoreEncryptedAsync(string folder, string name, byte[] key, Stream plain)
        {
            var directory = _fileService.GetFullPath(folder);
            if (!Directory.Exists(directory)) throw new RequestRejectedException(404, "Folder not found");
            var target = Path.Combine(directory, name);
            var temp = Path.Combine(directory, ".fsvault_encrypt_" + Guid.NewGuid().ToString("N"));
            try
            {
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    if (!await EncryptedFolderService.EncryptToStreamAsync(plain, key, output))
                        throw new RequestRejectedException(500, "Encryption failed");
                }
                File.Move(temp, target, overwrite: true);
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
            _cacheService.InvalidatePath(folder);
        }

        public async Task HandleGetDecryptedContentAsync(HttpListenerContext context, User? user)
        {
            var path = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.View);
            var key = RequireKey(path, Token(context));
            var full = _fileService.GetFullPath(path);
            if (!File.Exists(full))
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "File not found");
                return;
            }
            if (new FileInfo(full).Length > MaxTextBytes)
            {
                await HttpHelpers.SendApiErrorAsync(context, 413, "File is too large to open as text");
                return;
            }
            using var plain = new MemoryStream();
            await using (var cipher = File.OpenRead(full))
            {
                if (!await EncryptedFolderService.DecryptToStreamAsync(cipher, key, plain))
                {
                    await HttpHelpers.SendApiErrorAsync(context, 422, "The file could not be decrypted");
                    return;
                }
            }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path, content = Encoding.UTF8.GetString(plain.ToArray()) }));
        }

        /// <summary>POST {path, content, unlockToken}: writes text into an encrypted folder.</summary>
        public async Task HandleSaveEncryptedContentAsync(HttpListenerContext context, User? user)
        {
            var body = await HttpHelpers.ReadJsonAsync<FolderRequest>(context.Request);
            var path = RequestAccess.Require(context.Request.QueryString["path"] ?? body?.Path, FilePermission.Upload);
            var key = RequireKey(path, Token(context, body));
            var name = path[(path.LastIndexOf('/') + 1)..];
            if (!PathGuard.IsSafeFileName(name))
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Invalid file name");
                return;
            }
            await using var plain = new MemoryStream(Encoding.UTF8.GetBytes(body?.Content ?? string.Empty));
            await StoreEncryptedAsync(ParentOf(path), name, key, plain);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Saved"));
        }
    }
}
