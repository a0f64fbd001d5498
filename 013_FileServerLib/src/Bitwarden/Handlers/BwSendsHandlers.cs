/*
 * Routes every request under /api/sends, serving anonymous recipients who open a send and download
 * its file, and authenticated senders who list, create, update, delete and upload sends. The three
 * anonymous routes are matched before BwAuth.Resolve runs, so they need no bearer token;
 * everything after that point does. A file download takes two calls: AccessFileUrlAsync checks the
 * password, counts the access and issues a random token, and DownloadFileAsync accepts only that
 * token. Tokens live in a static dictionary shared by all handler instances, last five minutes and
 * are bound to one access id. V2 file creation stores metadata and returns an upload URL, and the
 * client then sends the bytes to UploadFileAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwSendsHandlers
{
    /// <summary>
    /// Stripped from the incoming path before splitting, so the path is assumed to start with it.
    /// </summary>
    private const string Prefix = "/api/sends";
    /// <summary>
    /// 500 MiB, which is 524,288,000 bytes. V2 creation checks it against the declared fileLength,
    /// while V1 creation and UploadFileAsync check it against the bytes actually received.
    /// </summary>
    private const long MaxFileBytes = 500 * 1024 * 1024;
    private static readonly TimeSpan DownloadTokenLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Maps a hex token to the access id it was issued for and its UTC expiry. Expired entries are
    /// removed only when a new token is issued.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string AccessId, DateTime Expires)> DownloadTokens = new();

    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenSendService _sends;
    private readonly Func<string> _publicBaseUrl;

    public BwSendsHandlers(
        BitwardenAccountService accounts,
        BitwardenTokenService tokens,
        BitwardenSendService sends,
        Func<string>? publicBaseUrl = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _sends = sends;
        // With no configured URL, the delegate returns null, and ResolveBaseUrl is then left to
        // build the base from the request alone.
        _publicBaseUrl = publicBaseUrl ?? (() => null);
    }

    public async Task HandleAsync(HttpListenerContext ctx, string path, string method)
    {
        // For "/api/sends/abc/file/f1", sub is "abc/file/f1" and parts is ["abc","file","f1"]. A
        // path no longer than the prefix gives no parts.
        var sub = path.Length > Prefix.Length ? path.Substring(Prefix.Length).Trim('/') : "";
        var parts = sub.Length == 0 ? Array.Empty<string>() : sub.Split('/');

        // Anonymous Send Access endpoints.
        if (parts.Length == 2 && parts[0] == "access" && method == "POST")
        {
            await AccessAsync(ctx, parts[1]);
            return;
        }

        // Matches the anonymous file-URL route, {accessId}/access/file/{fileId}, which issues a
        // download token.
        if (parts.Length == 4 && parts[1] == "access" && parts[2] == "file" && method == "POST")
        {
            await AccessFileUrlAsync(ctx, parts[0], parts[3]);
            return;
        }

        // Only GET reaches this anonymous download. The authenticated upload has the same
        // three-part shape but uses POST or PUT, so the method is what tells them apart.
        if (parts.Length == 3 && parts[1] == "file" && method == "GET")
        {
            await DownloadFileAsync(ctx, parts[0], parts[2]);
            return;
        }

        // A missing or invalid token gives an empty 401 for every route below.
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account == null)
        {
            await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.Unauthorized);
            return;
        }

        if (parts.Length == 0)
        {
            switch (method)
            {
                case "GET":
                    await ListAsync(ctx, account.Id);
                    return;
                case "POST":
                    await CreateTextAsync(ctx, account.Id);
                    return;
            }
        }
        else if (parts.Length == 1)
        {
            var id = parts[0];
            // This check runs before the switch, so POST /api/sends/file creates a V1 file send
            // rather than updating a send whose id is "file".
            if (id == "file" && method == "POST")
            {
                await CreateFileV1Async(ctx, account.Id);
                return;
            }

            switch (method)
            {
                case "GET":
                    await GetAsync(ctx, account.Id, id);
                    return;
                case "PUT":
                case "POST":
                    await UpdateAsync(ctx, account.Id, id);
                    return;
                case "DELETE":
                    await DeleteAsync(ctx, account.Id, id);
                    return;
            }
        }
        else if (parts.Length == 2)
        {
            var id = parts[0];
            // Matches the path file/v2. In this branch id is not used.
            if (parts[1] == "v2" && parts[0] == "file" && method == "POST")
            {
                await CreateFileV2Async(ctx, account.Id);
                return;
            }

            if (parts[1] == "remove-password" && (method == "PUT" || method == "POST"))
            {
                await RemovePasswordAsync(ctx, account.Id, id);
                return;
            }
        }
        else if (parts.Length == 3 && parts[1] == "file")
        {
            if (method == "POST" || method == "PUT")
            {
                await UploadFileAsync(ctx, account.Id, parts[0], parts[2]);
                return;
            }
        }

        // Any method or path shape not matched above, including unknown methods on valid shapes,
        // ends here with a 404.
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown send endpoint.", HttpStatusCode.NotFound);
    }

    // ---- Sender (authenticated) ----

    private async Task ListAsync(HttpListenerContext ctx, string accountId)
    {
        // All sends are returned in one list object, and the null continuation token means there
        // is no further page.
        var list = new System.Text.Json.Nodes.JsonObject
        {
            ["data"] = _sends.GetSends(accountId),
            ["continuationToken"] = null,
            ["object"] = "list",
        };
        await BwHttp.WriteNodeAsync(ctx, list);
    }

    private async Task GetAsync(HttpListenerContext ctx, string accountId, string id)
    {
        var send = _sends.GetSend(accountId, id);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", HttpStatusCode.NotFound);
            return;
        }

        await BwHttp.WriteNodeAsync(ctx, send);
    }

    private async Task CreateTextAsync(HttpListenerContext ctx, string accountId)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload.", HttpStatusCode.BadRequest);
            return;
        }

        // The id outputs are discarded because a text send needs no follow-up file step.
        var send = _sends.CreateSend(accountId, body, out _, out _);
        await BwHttp.WriteNodeAsync(ctx, send);
    }

    private async Task UpdateAsync(HttpListenerContext ctx, string accountId, string id)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload.", HttpStatusCode.BadRequest);
            return;
        }

        var send = _sends.UpdateSend(accountId, id, body);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", HttpStatusCode.NotFound);
            return;
        }

        await BwHttp.WriteNodeAsync(ctx, send);
    }

    private async Task DeleteAsync(HttpListenerContext ctx, string accountId, string id)
    {
        if (!_sends.DeleteSend(accountId, id))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", HttpStatusCode.NotFound);
            return;
        }

        await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.OK);
    }

    private async Task RemovePasswordAsync(HttpListenerContext ctx, string accountId, string id)
    {
        var send = _sends.GetSend(accountId, id);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", HttpStatusCode.NotFound);
            return;
        }

        // Sets the password to null on the stored node and feeds the whole node back through
        // UpdateSend. If the update returns null, the response falls back to the locally changed
        // node.
        send["password"] = null;
        var updated = _sends.UpdateSend(accountId, id, send);
        await BwHttp.WriteNodeAsync(ctx, updated ?? send);
    }

    // Two-step V2 file upload: returns the upload URL metadata.
    // The client uploads bytes to /api/sends/{id}/file/{fileId} afterwards.
    private async Task CreateFileV2Async(HttpListenerContext ctx, string accountId)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload.", HttpStatusCode.BadRequest);
            return;
        }

        // A missing fileLength counts as 0. Only the upper bound is checked here, and the real
        // size is checked again when the bytes arrive.
        var fileLength = body["fileLength"]?.GetValue<long>() ?? 0;
        if (fileLength > MaxFileBytes)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "File too large.", HttpStatusCode.BadRequest);
            return;
        }

        var send = _sends.CreateSend(accountId, body, out var sendId, out _);
        var fileName = body["file"]?["fileName"]?.GetValue<string>() ?? "file";
        // Returns the fileId that the client must use in the upload URL below.
        var fileId = _sends.SetFileMetadata(accountId, sendId, fileName, fileLength);

        // The send is read again so the response includes the file metadata that was just set.
        var sendResponse = _sends.GetSend(accountId, sendId) ?? send;
        // Unlike the download URL, this upload URL is relative and has no token, because the
        // upload route requires authentication.
        var response = new System.Text.Json.Nodes.JsonObject
        {
            ["fileUploadType"] = 0, // direct
            ["url"] = $"/api/sends/{sendId}/file/{fileId}",
            ["sendResponse"] = sendResponse,
            ["object"] = "send-fileUpload",
        };

        await BwHttp.WriteNodeAsync(ctx, response);
    }

    // Legacy V1: single multipart request with model + file.
    private async Task CreateFileV1Async(HttpListenerContext ctx, string accountId)
    {
        var parts = await BwMultipart.ParseAsync(ctx);
        if (parts == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid multipart payload.", HttpStatusCode.BadRequest);
            return;
        }

        // The model part is matched by name, ignoring case. For the file, any part with a filename
        // wins, and a part named "data" is used only if none has one.
        var model = parts.FirstOrDefault(p => p.Name.Equals("model", StringComparison.OrdinalIgnoreCase));
        var file = parts.FirstOrDefault(p => p.FileName != null) ??
                   parts.FirstOrDefault(p => p.Name.Equals("data", StringComparison.OrdinalIgnoreCase));

        if (model == null || file == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Missing model or data.", HttpStatusCode.BadRequest);
            return;
        }

        var body = System.Text.Json.Nodes.JsonNode.Parse(model.Text) as System.Text.Json.Nodes.JsonObject;
        if (body == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Invalid send model.", HttpStatusCode.BadRequest);
            return;
        }

        // The size is checked before CreateSend, so an oversized file leaves no send record
        // behind.
        if (file.Content.Length > MaxFileBytes)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "File too large.", HttpStatusCode.BadRequest);
            return;
        }

        var send = _sends.CreateSend(accountId, body, out var sendId, out _);
        // The file name comes from the model's file.fileName first, then from the multipart part's
        // filename, then defaults to "file".
        var fileName = body["file"]?["fileName"]?.GetValue<string>() ?? file.FileName ?? "file";
        _sends.SetFileMetadata(accountId, sendId, fileName, file.Content.Length);
        // The storage path comes only from the account and send ids, so each send holds one file.
        await File.WriteAllBytesAsync(_sends.FilePath(accountId, sendId), file.Content);

        await BwHttp.WriteNodeAsync(ctx, _sends.GetSend(accountId, sendId) ?? send);
    }

    private async Task UploadFileAsync(HttpListenerContext ctx, string accountId, string sendId, string fileId)
    {
        var send = _sends.GetSend(accountId, sendId);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", HttpStatusCode.NotFound);
            return;
        }

        byte[]? data;
        // A multipart body takes the same file part that V1 does, while any other content type is
        // read whole as raw bytes. In both cases the whole body is buffered in memory before the
        // size check.
        if ((ctx.Request.ContentType ?? "").Contains("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            var parts = await BwMultipart.ParseAsync(ctx);
            var filePart = parts?.FirstOrDefault(p => p.FileName != null) ??
                           parts?.FirstOrDefault(p => p.Name.Equals("data", StringComparison.OrdinalIgnoreCase));
            data = filePart?.Content;
        }
        else
        {
            using var ms = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(ms);
            data = ms.ToArray();
        }

        // Only the multipart branch can give null, when parsing fails or no matching part exists.
        // A raw body that is empty gives a zero-length array, which is accepted.
        if (data == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Missing file data.", HttpStatusCode.BadRequest);
            return;
        }

        if (data.Length > MaxFileBytes)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "File too large.", HttpStatusCode.BadRequest);
            return;
        }

        // Overwrites any file already stored for the send at the path built from the account and
        // send ids.
        await File.WriteAllBytesAsync(_sends.FilePath(accountId, sendId), data);
        await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.OK);
    }

    // ---- Anonymous access (no auth) ----

    private async Task AccessAsync(HttpListenerContext ctx, string accessId)
    {
        // ownerId is set whenever a send is found, which is why later uses can apply the
        // null-forgiving operator.
        var send = _sends.ResolveByAccessId(accessId, out var ownerId);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found or expired.", HttpStatusCode.NotFound);
            return;
        }

        // The body is optional. Without it the password is null, and VerifyPassword decides
        // whether that is enough.
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        var password = body?["password"]?.GetValue<string>();
        if (!BitwardenSendService.VerifyPassword(send, password))
        {
            await WritePasswordRequiredAsync(ctx);
            return;
        }

        var sendId = send["id"]?.GetValue<string>() ?? "";
        // Type 1 marks a file send. For file sends, access is counted in AccessFileUrlAsync when
        // the download URL is requested, so opening a file send here adds nothing to the count.
        var isFile = (send["type"]?.GetValue<int>() ?? 0) == 1;
        if (!isFile && !_sends.TryRecordAccess(ownerId!, sendId))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not available.", HttpStatusCode.NotFound);
            return;
        }

        await BwHttp.WriteNodeAsync(ctx, BitwardenSendService.ToAccessView(send));
    }

    private async Task AccessFileUrlAsync(HttpListenerContext ctx, string accessId, string fileId)
    {
        var send = _sends.ResolveByAccessId(accessId, out var ownerId);
        if (send == null)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found or expired.", HttpStatusCode.NotFound);
            return;
        }

        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        var password = body?["password"]?.GetValue<string>();
        if (!BitwardenSendService.VerifyPassword(send, password))
        {
            await WritePasswordRequiredAsync(ctx);
            return;
        }

        var sendId = send["id"]?.GetValue<string>() ?? "";
        // Every request for a download URL counts as one access, and a false result, such as when
        // the send is no longer available, blocks the URL.
        if (!_sends.TryRecordAccess(ownerId!, sendId))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not available.", HttpStatusCode.NotFound);
            return;
        }

        var baseUrl = FileServerLib.Http.HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());
        // Each call issues a new token. Validation does not remove it, so it can be reused until
        // it expires.
        var token = IssueDownloadToken(accessId);
        var response = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = fileId,
            ["url"] = $"{baseUrl}/api/sends/{accessId}/file/{fileId}?t={token}",
            ["object"] = "send-fileDownload",
        };
        await BwHttp.WriteNodeAsync(ctx, response);
    }

    private async Task DownloadFileAsync(HttpListenerContext ctx, string accessId, string fileId)
    {
        // A token that is missing, unknown, expired or issued for another access id gives the same
        // empty 404 as a missing send.
        if (!IsValidDownloadToken(ctx.Request.QueryString["t"], accessId))
        {
            await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.NotFound);
            return;
        }

        // The send is resolved again, so a send that expired or was deleted after the token was
        // issued still returns 404.
        var send = _sends.ResolveByAccessId(accessId, out var ownerId);
        if (send == null)
        {
            await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.NotFound);
            return;
        }

        var sendId = send["id"]?.GetValue<string>() ?? "";
        var path = _sends.FilePath(ownerId!, sendId);
        if (!System.IO.File.Exists(path))
        {
            await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.NotFound);
            return;
        }

        // Status, type and length are set before any body bytes are written, with the length taken
        // from the file on disk.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/octet-stream";
        var info = new FileInfo(path);
        ctx.Response.ContentLength64 = info.Length;
        using (var fs = System.IO.File.OpenRead(path))
        {
            await fs.CopyToAsync(ctx.Response.OutputStream);
        }
        ctx.Response.Close();
    }

    private static string IssueDownloadToken(string accessId)
    {
        var now = DateTime.UtcNow;
        // Prunes expired tokens. ConcurrentDictionary enumeration allows removal while iterating.
        foreach (var entry in DownloadTokens)
        {
            if (entry.Value.Expires <= now)
            {
                DownloadTokens.TryRemove(entry.Key, out _);
            }
        }

        // 32 random bytes become a 64-character uppercase hex string.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        DownloadTokens[token] = (accessId, now + DownloadTokenLifetime);
        return token;
    }

    private static bool IsValidDownloadToken(string? token, string accessId)
    {
        // The match is exact and case-sensitive, the token must not be expired and its stored
        // access id must equal the one in the URL.
        return !string.IsNullOrEmpty(token)
               && DownloadTokens.TryGetValue(token, out var entry)
               && entry.Expires > DateTime.UtcNow
               && entry.AccessId == accessId;
    }

    /// <summary>
    /// Sends a 401 whose JSON body includes passwordRequired set to true, writing the length and
    /// bytes directly and then closing the response.
    /// </summary>
    private static async Task WritePasswordRequiredAsync(HttpListenerContext ctx)
    {
        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        var data = new System.Text.Json.Nodes.JsonObject
        {
            ["object"] = "error",
            ["message"] = "Password required.",
            ["passwordRequired"] = true,
        };
        var bytes = System.Text.Encoding.UTF8.GetBytes(data.ToJsonString());
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}
