/*
 * Serves Bitwarden Sends under /api/sends, both for owners managing their own sends and for
 * anonymous recipients opening them. HandleAsync splits the path after the prefix into segments.
 * It tests the three recipient shapes before any authentication, then dispatches owner requests by
 * segment count and method. A v2 file send takes two owner calls: creation records metadata and
 * returns an upload URL, and a later PUT/POST to {sendId}/file/{fileId} delivers the bytes. The v1
 * multipart path does both in one request. A recipient first POSTs to access/file, which checks
 * the password, consumes one access and issues a 15-minute token bound to
 * "send:{accessId}:{fileId}". The recipient then GETs the file with ?t=token. Password attempts
 * share the process-wide LoginThrottle.
 */
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// Bitwarden Sends (text + file) for both authenticated owners and unauthenticated recipients.
/// File access uses short-lived download tokens issued by /access/file/{id}.
/// </summary>
internal sealed class BwSendsHandlers
{
    /// <summary>
    /// This deadline covers reading an upload body. In UploadFileAsync, hitting it is answered with
    /// 408.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This is the validity window of the download token issued in AccessFileUrlAsync.
    /// </summary>
    private static readonly TimeSpan FileLinkLifetime = TimeSpan.FromMinutes(15);
    private const string Prefix = "/api/sends";
    /// <summary>
    /// The cap is 500 MiB, which is 524,288,000 bytes. It is passed to the multipart parser and
    /// body saver, and compared with the declared fileLength of a v2 send.
    /// </summary>
    private const long MaxFileBytes = 500L * 1024 * 1024;
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenSendService _sends;
    /// <summary>
    /// Supplies a configured public base URL for absolute download links. When none is given, it
    /// defaults to a delegate returning null.
    /// </summary>
    private readonly Func<string> _publicBaseUrl;

    public BwSendsHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens, BitwardenSendService sends,
        Func<string>? publicBaseUrl = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _sends = sends;
        _publicBaseUrl = publicBaseUrl ?? (() => null);
    }

    /// <summary>
    /// Issuer and validator both build this string from the ids, so a token only opens the exact
    /// access id and file id it was issued for. For example, access "abc" with file "f1" gives
    /// "send:abc:f1".
    /// </summary>
    private static string FileResource(string accessId, string fileId) => $"send:{accessId}:{fileId}";

    public async Task HandleAsync(System.Net.HttpListenerContext ctx, string path, string method)
    {
        // For example, "/api/sends/abc/file/f1" gives rest "abc/file/f1" and segments
        // ["abc","file","f1"]. Both "/api/sends" and "/api/sends/" give an empty rest and no
        // segments.
        string rest = path.Length > Prefix.Length ? path[Prefix.Length..].Trim('/') : "";
        string[] seg = rest.Length == 0 ? [] : rest.Split('/');

        // Anonymous recipient endpoints.
        if (seg.Length == 2 && seg[0] == "access" && method == "POST")
        {
            await AccessAsync(ctx, seg[1]);
            return;
        }
        // Shape {accessId}/access/file/{fileId}: a recipient asks for a download link.
        if (seg.Length == 4 && seg[1] == "access" && seg[2] == "file" && method == "POST")
        {
            await AccessFileUrlAsync(ctx, seg[0], seg[3]);
            return;
        }
        // Shape {accessId}/file/{fileId} with GET: the link itself, whose only credential is the
        // query token. Because it is matched here, owner GETs of this shape never reach case 3.
        if (seg.Length == 3 && seg[1] == "file" && method == "GET")
        {
            await DownloadFileAsync(ctx, seg[0], seg[2]);
            return;
        }

        // Every shape below needs a bearer-authenticated account. Without one, the answer is a
        // bodiless 401.
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account == null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        switch (seg.Length)
        {
            case 0:
                switch (method)
                {
                    case "GET": await ListAsync(ctx, account.Id); return;
                    case "POST": await CreateTextAsync(ctx, account.Id); return;
                }
                break;

            case 1:
                // The literal segment "file" with POST means v1 multipart creation. Any other
                // single segment is treated as a send id.
                if (seg[0] == "file" && method == "POST")
                {
                    await CreateFileV1Async(ctx, account.Id);
                    return;
                }
                string id = seg[0];
                switch (method)
                {
                    case "GET": await GetAsync(ctx, account.Id, id); return;
                    case "PUT":
                    // PUT and POST both update.
                    case "POST": await UpdateAsync(ctx, account.Id, id); return;
                    case "DELETE": await DeleteAsync(ctx, account.Id, id); return;
                }
                break;

            case 2:
                string actionId = seg[0];
                switch (seg[1])
                {
                    // Shape file/v2 with POST creates the metadata for a v2 file send.
                    case "v2" when seg[0] == "file" && method == "POST":
                        await CreateFileV2Async(ctx, account.Id);
                        return;
                    // Shape {id}/remove-password accepts PUT or POST.
                    case "remove-password" when method is "PUT" or "POST":
                        await RemovePasswordAsync(ctx, account.Id, actionId);
                        return;
                }
                break;

            // Shape {sendId}/file/{fileId} with POST or PUT uploads the owner's file bytes.
            case 3 when seg[1] == "file":
                if (method == "POST" || method == "PUT")
                {
                    await UploadFileAsync(ctx, account.Id, seg[0], seg[2]);
                    return;
                }
                break;
        }

        // Any unmatched shape or method for an authenticated caller ends here with 404.
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown send endpoint.", 404);
    }

    private async Task ListAsync(System.Net.HttpListenerContext ctx, string accountId)
    {
        var body = new JsonObject
        {
            ["data"] = _sends.GetSends(accountId),
            ["continuationToken"] = null,
            ["object"] = "list"
        };
        await BwHttp.WriteNodeAsync(ctx, body);
    }

    private async Task GetAsync(System.Net.HttpListenerContext ctx, string accountId, string id)
    {
        var send = _sends.GetSend(accountId, id);
        if (send == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        await BwHttp.WriteNodeAsync(ctx, send);
    }

    private async Task CreateTextAsync(System.Net.HttpListenerContext ctx, string accountId)
    {
        var model = await BwHttp.ReadJsonObjectAsync(ctx);
        if (model == null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload."); return; }
        // Both out values are ignored, and the client gets whatever CreateSend returns.
        var created = _sends.CreateSend(accountId, model, out _, out _);
        await BwHttp.WriteNodeAsync(ctx, created);
    }

    private async Task UpdateAsync(System.Net.HttpListenerContext ctx, string accountId, string id)
    {
        var model = await BwHttp.ReadJsonObjectAsync(ctx);
        if (model == null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload."); return; }
        var updated = _sends.UpdateSend(accountId, id, model);
        if (updated == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        await BwHttp.WriteNodeAsync(ctx, updated);
    }

    private async Task DeleteAsync(System.Net.HttpListenerContext ctx, string accountId, string id)
    {
        // The id goes through BwIds.IsSafe before DeleteSend. An invalid id and a missing send
        // give the same 404.
        if (!BwIds.IsSafe(id) || !_sends.DeleteSend(accountId, id)) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        await BwHttp.WriteEmptyAsync(ctx);
    }

    private async Task RemovePasswordAsync(System.Net.HttpListenerContext ctx, string accountId, string id)
    {
        var updated = _sends.RemovePassword(accountId, id);
        if (updated == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        await BwHttp.WriteNodeAsync(ctx, updated);
    }

    private async Task CreateFileV2Async(System.Net.HttpListenerContext ctx, string accountId)
    {
        var model = await BwHttp.ReadJsonObjectAsync(ctx);
        if (model == null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid send payload."); return; }
        // This is the size the client declares, with 0 when absent. Only this number is compared
        // with MaxFileBytes here. The later upload is capped again by the parser or body saver.
        long fileLength = model["fileLength"]?.GetValue<long>() ?? 0;
        if (fileLength > MaxFileBytes) { await BwHttp.WriteApiErrorAsync(ctx, "File too large."); return; }

        // The send record is created first, so SetFileMetadata has a send id to attach to. The
        // file id it returns goes into the upload URL.
        var summary = _sends.CreateSend(accountId, model, out string sendId, out _);
        string fileName = model["file"]?["fileName"]?.GetValue<string>() ?? "file";
        string fileId = _sends.SetFileMetadata(accountId, sendId, fileName, fileLength);

        // The send is re-read so the response includes the file metadata just attached. If the
        // read yields null, the creation summary is used instead.
        var fresh = _sends.GetSend(accountId, sendId) ?? summary;
        // The relative url matches the owner upload route (case 3), so the client's next PUT/POST
        // carries the bytes.
        var resp = new JsonObject
        {
            ["fileUploadType"] = 0, // Direct
            ["url"] = $"/api/sends/{sendId}/file/{fileId}",
            ["sendResponse"] = fresh,
            ["object"] = "send-fileUpload"
        };
        await BwHttp.WriteNodeAsync(ctx, resp);
    }

    private async Task CreateFileV1Async(System.Net.HttpListenerContext ctx, string accountId)
    {
        // The upload is parsed into temporary files in the account's send-file directory. Parsing
        // is bounded by MaxFileBytes and the 30-minute token. The using disposes the parse result
        // when the method ends.
        string tempDir = _sends.SendFilesDirectory(accountId);
        using var cts = new CancellationTokenSource(UploadTimeout);
        using var parsed = await BwMultipart.ParseAsync(ctx, tempDir, MaxFileBytes, cts.Token);
        if (parsed == null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid multipart payload."); return; }
        var modelPart = parsed.Field("model");
        var filePart = parsed.File;
        if (modelPart == null || filePart == null) { await BwHttp.WriteApiErrorAsync(ctx, "Missing model or data."); return; }

        JsonObject? model;
        // Malformed JSON and JSON that is not an object are both answered as an invalid model.
        try { model = JsonNode.Parse(modelPart.Text) as JsonObject; } catch (System.Text.Json.JsonException) { model = null; }
        if (model == null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid send model."); return; }

        var summary = _sends.CreateSend(accountId, model, out string sendId, out _);
        // The name comes from the model's file.fileName, then the multipart part's filename, then
        // "file".
        string fileName = model["file"]?["fileName"]?.GetValue<string>() ?? filePart.FileName ?? "file";
        // The size recorded is the received part's length, not a declared value. The part is then
        // committed to the send's file path.
        _sends.SetFileMetadata(accountId, sendId, fileName, filePart.Length);
        BwMultipart.Commit(filePart, _sends.FilePath(accountId, sendId));

        var fresh = _sends.GetSend(accountId, sendId) ?? summary;
        await BwHttp.WriteNodeAsync(ctx, fresh);
    }

    private async Task UploadFileAsync(System.Net.HttpListenerContext ctx, string accountId, string sendId, string fileId)
    {
        // Both ids are checked before either is used to look up or build a path. Rejection looks
        // like a missing send.
        if (!BwIds.IsSafe(sendId) || !BwIds.IsSafe(fileId)) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        var send = _sends.GetSend(accountId, sendId);
        if (send == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }
        // The file id in the URL must equal the one recorded at creation, so an upload cannot
        // target a different file slot.
        if (send["file"]?["id"]?.GetValue<string>() != fileId) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found.", 404); return; }

        string tempDir = _sends.SendFilesDirectory(accountId);
        string finalPath = _sends.FilePath(accountId, sendId);
        try
        {
            using var cts = new CancellationTokenSource(UploadTimeout);
            // Two body forms are accepted: a multipart request whose file part is committed, or a
            // raw body saved to a temp file and committed. Both end at the same final path.
            if ((ctx.Request.ContentType ?? "").Contains("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                using var parsed = await BwMultipart.ParseAsync(ctx, tempDir, MaxFileBytes, cts.Token);
                var part = parsed?.File;
                if (part == null) { await BwHttp.WriteApiErrorAsync(ctx, "Missing file data."); return; }
                BwMultipart.Commit(part, finalPath);
            }
            else
            {
                var (tempPath, _) = await BwMultipart.SaveBodyAsync(ctx, tempDir, MaxFileBytes, cts.Token);
                BwMultipart.Commit(tempPath, finalPath);
            }
        }
        catch (OperationCanceledException)
        {
            // The cancellation from the 30-minute token surfaces here and is answered with 408.
            await BwHttp.WriteApiErrorAsync(ctx, "Upload timed out.", 408);
            return;
        }
        await BwHttp.WriteEmptyAsync(ctx);
    }

    /// <summary>
    /// Key 0 is per send access id and key 1 is per client IP. PasswordAcceptedAsync relies on this
    /// order: key 0 gets the limit of 10 and the success reset, key 1 gets 40.
    /// </summary>
    private static string[] PasswordThrottleKeys(System.Net.HttpListenerContext ctx, string accessId) =>
    [
        FileServerLib.Services.LoginThrottle.UserKey("bwsend:" + accessId),
        FileServerLib.Services.LoginThrottle.IpKey(FileServerLib.Http.ClientIp.Get(ctx.Request))
    ];

    /// <summary>
    /// Returns true when the recipient may proceed. For password-protected sends a missing
    /// password gets the classic passwordRequired challenge, while a wrong password counts
    /// towards the per-IP/per-access brute-force throttle (10/40). Throttled callers are
    /// rejected before the password is checked; an empty password never counts as a failure.
    /// </summary>
    private async Task<bool> PasswordAcceptedAsync(System.Net.HttpListenerContext ctx, string accessId, JsonObject send, string? password)
    {
        // A send with no stored password skips both the throttle and verification.
        if (string.IsNullOrEmpty(send["password"]?.GetValue<string>())) return true;
        var keys = PasswordThrottleKeys(ctx, accessId);
        // If either key is blocked, the caller is answered with the retry value before the
        // password is checked, so blocked callers cannot keep testing guesses.
        if (FileServerLib.Services.LoginThrottle.Shared.IsBlocked(keys, out int retry))
        {
            await BwHttp.WriteThrottledAsync(ctx, retry);
            return false;
        }
        if (BitwardenSendService.VerifyPassword(send, password))
        {
            // Only the per-access key is reset on success, and the per-IP failures remain.
            FileServerLib.Services.LoginThrottle.Shared.RecordSuccess(keys[0]);
            return true;
        }
        // A missing or empty password only draws the passwordRequired challenge. A wrong non-empty
        // one adds a failure to both keys before the same 401.
        if (!string.IsNullOrEmpty(password))
        {
            FileServerLib.Services.LoginThrottle.Shared.RecordFailure(keys[0], 10);
            FileServerLib.Services.LoginThrottle.Shared.RecordFailure(keys[1], 40);
        }
        await WritePasswordRequiredAsync(ctx);
        return false;
    }

    private async Task AccessAsync(System.Net.HttpListenerContext ctx, string accessId)
    {
        // A null send means no send resolved for this access id, and the answer is 404 before the
        // body is read.
        var send = _sends.ResolveByAccessId(accessId, out string ownerId);
        if (send == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found or expired.", 404); return; }

        // The body is capped at 256 KiB, which is 262,144 bytes. With no body or no password
        // field, password is null, so a protected send answers passwordRequired.
        var body = await BwHttp.ReadJsonObjectAsync(ctx, 256 * 1024);
        string? password = body?["password"]?.GetValue<string>();
        if (!await PasswordAcceptedAsync(ctx, accessId, send, password)) return;

        string sendId = send["id"]?.GetValue<string>() ?? "";
        // Type 1 marks a file send, and a missing type counts as 0.
        bool isFile = (send["type"]?.GetValue<int>() ?? 0) == 1;

        // Text sends are consumed on first access; file sends are consumed when the
        // file download link is requested.
        if (!isFile && !_sends.TryRecordAccess(ownerId, sendId))
        {
            // A text send is consumed here, so a refused TryRecordAccess yields 404 and the
            // recipient never sees the content.
            await BwHttp.WriteApiErrorAsync(ctx, "Send not available.", 404);
            return;
        }
        // Recipients get the ToAccessView projection of the send rather than the stored object.
        await BwHttp.WriteNodeAsync(ctx, BitwardenSendService.ToAccessView(send));
    }

    private async Task AccessFileUrlAsync(System.Net.HttpListenerContext ctx, string accessId, string fileId)
    {
        var send = _sends.ResolveByAccessId(accessId, out string ownerId);
        if (send == null) { await BwHttp.WriteApiErrorAsync(ctx, "Send not found or expired.", 404); return; }

        var body = await BwHttp.ReadJsonObjectAsync(ctx, 256 * 1024);
        string? password = body?["password"]?.GetValue<string>();
        if (!await PasswordAcceptedAsync(ctx, accessId, send, password)) return;

        // The file id is compared only after the password is accepted, so a protected send reveals
        // nothing about its file ids without one.
        if (!BwIds.IsSafe(fileId) || send["file"]?["id"]?.GetValue<string>() != fileId)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not found or expired.", 404);
            return;
        }

        // Consume the send access now, then issue a short-lived download token bound to
        // this exact send and file.
        string sendId = send["id"]?.GetValue<string>() ?? "";
        // The access is consumed before any token exists. A refusal means no download link is
        // issued.
        if (!_sends.TryRecordAccess(ownerId, sendId))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Send not available.", 404);
            return;
        }
        // The token binds the owner id to the exact access id and file id for 15 minutes.
        string token = _tokens.IssueDownloadToken(ownerId, FileResource(accessId, fileId), FileLinkLifetime);
        // The link is absolute because the recipient follows it directly. The token is escaped so
        // it survives as a query value.
        string baseUrl = FileServerLib.Http.HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());
        var resp = new JsonObject
        {
            ["id"] = fileId,
            ["url"] = $"{baseUrl}/api/sends/{accessId}/file/{fileId}?t={Uri.EscapeDataString(token)}",
            ["object"] = "send-fileDownload"
        };
        await BwHttp.WriteNodeAsync(ctx, resp);
    }

    private async Task DownloadFileAsync(System.Net.HttpListenerContext ctx, string accessId, string fileId)
    {
        // No account is resolved on this route. The ids are checked first, and every rejection
        // below is the same bodiless 404.
        if (!BwIds.IsSafe(accessId) || !BwIds.IsSafe(fileId))
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }
        string? token = ctx.Request.QueryString["t"];
        // The resource string is rebuilt from the URL ids, so it must match exactly the one used
        // at issue. On success, validation yields the owner id the token was issued for.
        if (!_tokens.TryValidateDownloadToken(token, FileResource(accessId, fileId), out string ownerId))
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        var send = _sends.ResolveForDownload(accessId, out string owner);
        // The send is resolved again for download. Its owner must equal the token's owner and its
        // recorded file id must still match the URL.
        if (send == null || owner != ownerId || send["file"]?["id"]?.GetValue<string>() != fileId)
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        string sendId = send["id"]?.GetValue<string>() ?? "";
        string path = _sends.FilePath(owner, sendId);
        // The send can exist with metadata before any bytes were uploaded. In that case the
        // download is a 404.
        if (!File.Exists(path))
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        ctx.Response.StatusCode = 200;
        // The bytes go out as opaque binary with nosniff, so browsers do not guess a content type
        // from the data.
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        var fi = new FileInfo(path);
        // The length comes from the file on disk and is set before the stream is copied into the
        // response.
        ctx.Response.ContentLength64 = fi.Length;
        using (var fs = File.OpenRead(path))
            await fs.CopyToAsync(ctx.Response.OutputStream);
        ctx.Response.Close();
    }

    private static async Task WritePasswordRequiredAsync(System.Net.HttpListenerContext ctx)
    {
        // This is written directly because the error object needs the extra passwordRequired flag,
        // which the client uses to prompt for a password.
        ctx.Response.StatusCode = 401;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        var obj = new JsonObject
        {
            ["object"] = "error",
            ["message"] = "Password required.",
            ["passwordRequired"] = true
        };
        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(obj.ToJsonString());
        ctx.Response.ContentLength64 = buffer.Length;
        await ctx.Response.OutputStream.WriteAsync(buffer);
        ctx.Response.Close();
    }
}
