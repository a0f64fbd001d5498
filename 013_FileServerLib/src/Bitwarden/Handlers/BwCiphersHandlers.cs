/*
 * Serves the cipher endpoints of a vault API over HttpListener, routing each request by its path
 * segments and method to create, read, update, delete, restore and bulk handlers that call the
 * vault service and write JSON or empty responses. Attachments have their own route table. A
 * two-call flow reserves metadata and then receives the bytes, a single-call flow takes one
 * multipart body, and downloads stream the stored file. Download links carry a token issued for
 * the account and a resource string naming the cipher and attachment. Read, update, restore and
 * reserve responses rewrite attachment urls with newly minted links before writing. Except for
 * download-by-link, a request must first resolve to an account from its headers, and that account
 * id scopes every vault call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Http;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// /api/ciphers: CRUD, soft delete/restore, attachments (reserve + upload, download by link
/// with a query token).
/// </summary>
internal sealed class BwCiphersHandlers
{
    /// <summary>
    /// The account and token services resolve the caller from the request. The token service also
    /// issues and validates the per-attachment download tokens.
    /// </summary>
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    /// <summary>
    /// Holds the ciphers and maps each attachment to a file path. Every call is scoped by the
    /// caller's account id.
    /// </summary>
    private readonly BitwardenVaultService _vault;
    /// <summary>
    /// Invoked on each request, so whatever the supplied delegate returns at that moment is used.
    /// Without a delegate it always yields null.
    /// </summary>
    private readonly Func<string?> _publicBaseUrl;
    /// <summary>
    /// 500 × 1024 × 1024 bytes. It is checked against the declared size at reserve and passed as
    /// the read limit to every body parse or save.
    /// </summary>
    private const long MaxAttachmentBytes = 524288000L;

    /// <summary>
    /// Carries one-line progress messages for the attachment reserve, upload and download stages.
    /// With no subscriber, the null-conditional invoke does nothing.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    public BwCiphersHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens, BitwardenVaultService vault, Func<string?>? publicBaseUrl = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _vault = vault;
        _publicBaseUrl = publicBaseUrl ?? (() => null);
    }

    /// <summary>The server the client reached us at, in whatever shape the stored URLs use.</summary>
    private string ResolveBaseUrl(HttpListenerContext ctx)
        => HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());

    /// <summary>
    /// The same string is passed when issuing a token in BuildDownloadUrl and when validating one
    /// in DownloadAttachmentByLinkAsync, so both sides must build it identically. For example,
    /// cipher "c1" and attachment "a1" give "att:c1:a1".
    /// </summary>
    internal static string AttachmentResource(string cipherId, string attachmentId)
        => "att:" + cipherId + ":" + attachmentId;

    /// <summary>
    /// Attachment links carry a download token, so a client that follows the url without an
    /// Authorization header can still fetch the file.
    /// </summary>
    internal static string BuildDownloadUrl(string baseUrl, string accountId, string cipherId, string attachmentId, BitwardenTokenService tokens)
    {
        // Each call issues a new token lasting DownloadLinkLifetime (two hours), so returned urls
        // expire and are minted again on the next read.
        var token = tokens.IssueDownloadToken(accountId, AttachmentResource(cipherId, attachmentId), DownloadLinkLifetime);
        // Escaping keeps the token a single query value whatever characters it contains. The link
        // handler reads it back from the "t" parameter.
        return $"{baseUrl}/api/ciphers/{cipherId}/attachment/{attachmentId}/download?t={Uri.EscapeDataString(token)}";
    }

    /// <summary>Rewrites every attachment url of a cipher to a fresh link.</summary>
    internal static void RefreshAttachmentUrls(JsonObject? cipher, string baseUrl, BitwardenTokenService tokens, string accountId)
    {
        var cipherId = cipher?["id"]?.GetValue<string>();
        if (cipherId is null) return;
        // A cipher with no attachments array, or whose attachments node is not an array, is left
        // unchanged.
        if (cipher!["attachments"] is not JsonArray attachments) return;
        foreach (var att in attachments.OfType<JsonObject>())
        {
            var id = att["id"]?.GetValue<string>();
            // Attachments whose ids fail BwIds.IsSafe keep the url they already had, so no link is
            // built from an id the download route would reject.
            if (id is not null && BwIds.IsSafe(cipherId) && BwIds.IsSafe(id))
                att["url"] = BuildDownloadUrl(baseUrl, accountId, cipherId, id, tokens);
        }
    }

    /// <summary>Rewrites the urls of every cipher in a list response.</summary>
    internal static void RefreshAttachmentUrls(JsonArray? ciphers, string baseUrl, BitwardenTokenService tokens, string accountId)
    {
        if (ciphers is null) return;
        foreach (var cipher in ciphers.OfType<JsonObject>())
            RefreshAttachmentUrls(cipher, baseUrl, tokens, accountId);
    }

    /// <summary>
    /// Routes on the segments after /api/ciphers. For example,
    /// "/api/ciphers/abc/attachment/def/download" trims to "abc/attachment/def/download" and splits
    /// into four segments, while "/api/ciphers" and "/api/ciphers/" both give none.
    /// </summary>
    public async Task HandleAsync(HttpListenerContext ctx, string path, string method)
    {
        // path: /api/ciphers[/...]
        var resource = path.Length > "/api/ciphers".Length ? path.Substring("/api/ciphers".Length).Trim('/') : "";
        var segments = resource.Length == 0 ? Array.Empty<string>() : resource.Split('/');

        // download by link — token authenticated
        if (method == "GET" && segments.Length == 4 &&
            string.Equals(segments[1], "attachment", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[3], "download", StringComparison.OrdinalIgnoreCase))
        {
            await DownloadAttachmentByLinkAsync(ctx, segments[0], segments[2]);
            return;
        }

        // Failure answers an empty 401 before any route is matched. Unknown paths from
        // unauthenticated callers therefore get 401 rather than 404.
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null)
        {
            await BwHttp.WriteEmptyAsync(ctx, 401);
            return;
        }

        // attachments: /api/ciphers/{id}/attachment(/...)
        if (segments.Length >= 2 && string.Equals(segments[1], "attachment", StringComparison.OrdinalIgnoreCase))
        {
            await HandleAttachmentAsync(ctx, account.Id, segments, method);
            return;
        }

        switch (segments.Length)
        {
            // /api/ciphers
            case 0:
                switch (method)
                {
                    case "POST": await CreateAsync(ctx, account.Id); return;
                    // DELETE on the collection root is the hard bulk delete, whereas /delete with
                    // PUT or DELETE is the soft variant.
                    case "DELETE": await BulkAsync(ctx, account.Id, soft: false); return;
                }
                break;
            // /api/ciphers/create, /api/ciphers/{id}
            case 1:
                switch (segments[0])
                {
                    // Word routes match case-sensitively and only with their listed methods.
                    // Otherwise the word falls through and is treated as a cipher id: GET
                    // /api/ciphers/create looks up a cipher whose id is "create".
                    case "create" when method == "POST": await CreateAsync(ctx, account.Id); return;
                    case "delete" when method is "PUT" or "DELETE": await BulkAsync(ctx, account.Id, soft: true); return;
                    case "restore" when method == "PUT": await BulkRestoreAsync(ctx, account); return;
                }
                switch (method)
                {
                    case "GET": await GetAsync(ctx, account, segments[0]); return;
                    // PUT and POST on a single id both update the cipher.
                    case "PUT":
                    case "POST": await UpdateAsync(ctx, account, segments[0]); return;
                    case "DELETE": await DeleteAsync(ctx, account.Id, segments[0], soft: false); return;
                }
                break;
            // /api/ciphers/{id}/delete, /api/ciphers/{id}/restore
            case 2:
                // Soft delete and restore accept PUT or POST. Other methods fall through to the
                // 404 below.
                switch (segments[1])
                {
                    case "delete" when method is "PUT" or "POST": await DeleteAsync(ctx, account.Id, segments[0], soft: true); return;
                    case "restore" when method is "PUT" or "POST": await RestoreAsync(ctx, account, segments[0]); return;
                }
                break;
        }

        // Reached by a method no case accepts, or by three or more segments not under attachment.
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown cipher endpoint.", 404);
    }

    // ---- CRUD -------------------------------------------------------------------------------

    private async Task CreateAsync(HttpListenerContext ctx, string accountId)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body is null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid cipher payload.", 400); return; }
        // Accepts the cipher wrapped as {"cipher": {...}} or as the bare object. A "cipher" value
        // that is not an object falls back to the whole body.
        var cipherBody = body["cipher"] as JsonObject ?? body;
        // The created cipher is written without refreshing its attachment urls.
        var created = _vault.CreateCipher(accountId, cipherBody);
        await BwHttp.WriteNodeAsync(ctx, created);
    }

    private async Task GetAsync(HttpListenerContext ctx, BwAccount account, string id)
    {
        var cipher = _vault.GetCipher(account.Id, id);
        if (cipher is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }
        RefreshAttachmentUrls(cipher, ResolveBaseUrl(ctx), _tokens, account.Id);
        await BwHttp.WriteNodeAsync(ctx, cipher);
    }

    private async Task UpdateAsync(HttpListenerContext ctx, BwAccount account, string id)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body is null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid cipher payload.", 400); return; }
        var cipherBody = body["cipher"] as JsonObject ?? body;
        // Null from the vault means no cipher with that id exists for this account, reported as
        // 404.
        var updated = _vault.UpdateCipher(account.Id, id, cipherBody);
        if (updated is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }
        RefreshAttachmentUrls(updated, ResolveBaseUrl(ctx), _tokens, account.Id);
        await BwHttp.WriteNodeAsync(ctx, updated);
    }

    private async Task DeleteAsync(HttpListenerContext ctx, string accountId, string id, bool soft)
    {
        // The soft flag is passed straight through to the vault. A false result becomes 404.
        var ok = _vault.DeleteCipher(accountId, id, soft);
        if (!ok) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    private async Task RestoreAsync(HttpListenerContext ctx, BwAccount account, string id)
    {
        var restored = _vault.RestoreCipher(account.Id, id);
        if (restored is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }
        RefreshAttachmentUrls(restored, ResolveBaseUrl(ctx), _tokens, account.Id);
        await BwHttp.WriteNodeAsync(ctx, restored);
    }

    private async Task BulkAsync(HttpListenerContext ctx, string accountId, bool soft)
    {
        // Per-id results are ignored, so unknown ids, or a body with no ids array, still answer
        // 200.
        foreach (var id in await ReadIdsAsync(ctx)) _vault.DeleteCipher(accountId, id, soft);
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    private async Task BulkRestoreAsync(HttpListenerContext ctx, BwAccount account)
    {
        var restored = new JsonArray();
        // Resolved once and reused for every restored cipher.
        var baseUrl = ResolveBaseUrl(ctx);
        foreach (var id in await ReadIdsAsync(ctx))
        {
            // Ids the vault cannot restore are skipped silently, so the list holds only ciphers
            // that came back.
            var cipher = _vault.RestoreCipher(account.Id, id);
            if (cipher is not null)
            {
                RefreshAttachmentUrls(cipher, baseUrl, _tokens, account.Id);
                restored.Add(cipher);
            }
        }
        // Wrapped in the list envelope with no continuation token, so all restored ciphers are
        // returned at once.
        var list = new JsonObject
        {
            ["data"] = restored,
            ["object"] = "list",
            ["continuationToken"] = null
        };
        await BwHttp.WriteNodeAsync(ctx, list);
    }

    private static async Task<System.Collections.Generic.List<string>> ReadIdsAsync(HttpListenerContext ctx)
    {
        var ids = new System.Collections.Generic.List<string>();
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        if (body?["ids"] is JsonArray arr)
            foreach (var node in arr)
            {
                // Null and blank entries are dropped. Duplicates are kept, so a bulk call may act
                // on the same id twice.
                var id = node?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
            }
        return ids;
    }

    // ---- attachments ------------------------------------------------------------------------

    private async Task HandleAttachmentAsync(HttpListenerContext ctx, string accountId, string[] segments, string method)
    {
        // /api/ciphers/{cipherId}/attachment[/...]
        var cipherId = segments[0];
        // v2 is the literal route word on the reserve endpoint; it is exempt from the id check.
        if (!BwIds.IsSafe(cipherId) || (segments.Length >= 3 && segments[2] != "v2" && !BwIds.IsSafe(segments[2])))
        {
            // Ids that fail the check get the same 404 as an unknown route.
            await BwHttp.WriteApiErrorAsync(ctx, "Unknown attachment endpoint.", 404);
            return;
        }
        // reserve: POST /attachment/v2
        if (segments.Length == 3 && string.Equals(segments[2], "v2", StringComparison.OrdinalIgnoreCase) && method == "POST")
        {
            // Tested before the three-segment switch below. Otherwise POST .../attachment/v2 would
            // be taken as a data upload for an attachment id "v2".
            await ReserveAttachmentAsync(ctx, accountId, cipherId);
            return;
        }
        // legacy single-call upload: POST /attachment
        if (segments.Length == 2 && method == "POST")
        {
            // Only POST on the bare attachment path takes this route. Any other method there ends
            // at the final 404.
            await UploadAttachmentLegacyAsync(ctx, accountId, cipherId);
            return;
        }
        // download: GET /attachment/{attId}/download
        if (segments.Length == 4 && string.Equals(segments[3], "download", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            // This header-authenticated path goes straight to the file and does not check that the
            // cipher lists the attachment, unlike the by-link route.
            await DownloadAttachmentAsync(ctx, accountId, cipherId, segments[2]);
            return;
        }
        // upload data / info / delete with attachment id
        if (segments.Length == 3)
        {
            // The third segment is the attachment id. For example, GET
            // /api/ciphers/c1/attachment/a1 returns the metadata of a1 with a newly minted link.
            var attachmentId = segments[2];
            switch (method)
            {
                case "POST":
                case "PUT":
                    await UploadAttachmentDataAsync(ctx, accountId, cipherId, attachmentId);
                    return;
                case "GET":
                    await GetAttachmentInfoAsync(ctx, accountId, cipherId, attachmentId);
                    return;
                case "DELETE":
                    await DeleteAttachmentAsync(ctx, accountId, cipherId, attachmentId);
                    return;
            }
        }
        if (segments.Length == 4 && string.Equals(segments[3], "delete", StringComparison.OrdinalIgnoreCase) &&
            (method == "POST" || method == "DELETE"))
        {
            // Alternative delete form with a trailing /delete word, accepting POST or DELETE.
            await DeleteAttachmentAsync(ctx, accountId, cipherId, segments[2]);
            return;
        }
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown attachment endpoint.", 404);
    }

    /* Two-call upload: 1) reserve the attachment metadata, get back the attachment
       id, 2) send the actual file bytes to /attachment/{id}. */
    private async Task ReserveAttachmentAsync(HttpListenerContext ctx, string accountId, string cipherId)
    {
        // The cipher must exist before anything is read from the body.
        var cipher = _vault.GetCipher(accountId, cipherId);
        if (cipher is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }

        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        // Missing fields default to the name "file", no key and size 0. This limit only checks the
        // declared size; the read limit applied at upload bounds the real bytes.
        var fileName = body?["fileName"]?.GetValue<string>() ?? "file";
        var key = body?["key"]?.GetValue<string>();
        var fileSize = body?["fileSize"]?.GetValue<long>() ?? 0;
        if (fileSize > MaxAttachmentBytes) { await BwHttp.WriteApiErrorAsync(ctx, "File too large.", 400); return; }

        // A GUID in "N" format, 32 hex digits with no hyphens. The client sends it back in the
        // upload url.
        var attachmentId = Guid.NewGuid().ToString("N");
        var baseUrl = ResolveBaseUrl(ctx);
        var attachment = BuildAttachment(attachmentId, fileName, key, fileSize, baseUrl, cipherId);
        LogMessage?.Invoke(this, $"[Bitwarden] attach RESERVE cipher={cipherId} attachment={attachmentId} size={fileSize}");
        // The attachment is recorded before any bytes arrive, so UploadAttachmentDataAsync can
        // find it with HasAttachment. A null result is tolerated by RefreshAttachmentUrls.
        var updated = _vault.AddAttachment(accountId, cipherId, attachment);
        RefreshAttachmentUrls(updated, baseUrl, _tokens, accountId);
        var response = new JsonObject
        {
            ["attachmentId"] = attachmentId,
            ["url"] = $"/api/ciphers/{cipherId}/attachment/{attachmentId}",
            ["fileUploadType"] = 0, // Direct — body posted straight to the url
            ["cipherResponse"] = updated,
            ["object"] = "attachment-fileUpload"
        };
        await BwHttp.WriteNodeAsync(ctx, response);
    }

    /// <summary>
    /// Matches by exact, case-sensitive equality against the id of each attachment object.
    /// </summary>
    private static bool HasAttachment(JsonObject cipher, string attachmentId)
        => cipher?["attachments"] is JsonArray arr &&
           arr.OfType<JsonObject>().Any(a => a["id"]?.GetValue<string>() == attachmentId);

    private async Task UploadAttachmentDataAsync(HttpListenerContext ctx, string accountId, string cipherId, string attachmentId)
    {
        var cipher = _vault.GetCipher(accountId, cipherId);
        if (cipher is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }
        // Only an attachment the cipher already lists can receive data, so a reserve call must
        // come first.
        if (!HasAttachment(cipher, attachmentId)) { await BwHttp.WriteApiErrorAsync(ctx, "Attachment not found.", 404); return; }

        // The upload is staged in the final file's own directory and then moved to finalPath
        // through BwMultipart.Commit.
        var finalPath = _vault.AttachmentPath(accountId, cipherId, attachmentId);
        var dir = Path.GetDirectoryName(finalPath)!;
        LogMessage?.Invoke(this, $"[Bitwarden] attach READ-BEGIN cipher={cipherId} attachment={attachmentId} contentLength={ctx.Request.ContentLength64}");
        try
        {
            // One deadline covers the whole read. The source cancels itself after
            // AttachmentReadTimeout (five minutes), and the resulting OperationCanceledException
            // becomes a 408.
            using var bounded = new CancellationTokenSource(AttachmentReadTimeout);
            var contentType = ctx.Request.ContentType ?? "";
            long bytes;
            // For a multipart body the file part is extracted. Any other content type is saved as
            // raw file bytes.
            if (contentType.Contains("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                using var parsed = await BwMultipart.ParseAsync(ctx, dir, MaxAttachmentBytes, bounded.Token);
                var part = parsed?.File;
                // A null parse result also lands here, because parsed?.File is then null.
                if (part is null) { await BwHttp.WriteApiErrorAsync(ctx, "Missing file data.", 400); return; }
                bytes = part.Length;
                BwMultipart.Commit(part, finalPath);
            }
            else
            {
                var (tempPath, length) = await BwMultipart.SaveBodyAsync(ctx, dir, MaxAttachmentBytes, bounded.Token);
                bytes = length;
                BwMultipart.Commit(tempPath, finalPath);
            }
            // The byte count is only logged. The stored size stays the value declared at reserve.
            LogMessage?.Invoke(this, $"[Bitwarden] attach WRITE-DONE cipher={cipherId} attachment={attachmentId} bytes={bytes}");
        }
        catch (OperationCanceledException)
        {
            LogMessage?.Invoke(this, $"[Bitwarden] attach READ-TIMEOUT cipher={cipherId} attachment={attachmentId} after={AttachmentReadTimeout}");
            await BwHttp.WriteApiErrorAsync(ctx, "Upload timed out.", 408);
            return;
        }
        // Success answers an empty JSON object.
        await BwHttp.WriteNodeAsync(ctx, new JsonObject());
    }

    /* Single-call upload: POST /api/ciphers/{cipherId}/attachment with a multipart body
       holding the file part and an optional "key" field. */
    private async Task UploadAttachmentLegacyAsync(HttpListenerContext ctx, string accountId, string cipherId)
    {
        // There is no reserve step: the id is created here and the metadata comes from the
        // uploaded part.
        var cipher = _vault.GetCipher(accountId, cipherId);
        if (cipher is null) { await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404); return; }

        var attachmentId = Guid.NewGuid().ToString("N");
        var finalPath = _vault.AttachmentPath(accountId, cipherId, attachmentId);
        var dir = Path.GetDirectoryName(finalPath)!;
        JsonObject? updated;
        try
        {
            using var bounded = new CancellationTokenSource(AttachmentReadTimeout);
            using var parsed = await BwMultipart.ParseAsync(ctx, dir, MaxAttachmentBytes, bounded.Token);
            // Unlike the two-call upload, a null parse result gets its own message.
            if (parsed is null) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid multipart payload.", 400); return; }
            var part = parsed.File;
            if (part is null) { await BwHttp.WriteApiErrorAsync(ctx, "Missing file data.", 400); return; }
            var key = parsed.Field("key")?.Text;
            var baseUrl = ResolveBaseUrl(ctx);
            // The size is the part's actual length, and the file name falls back to "file" when
            // the part has none.
            var attachment = BuildAttachment(attachmentId, part.FileName ?? "file", key, part.Length, baseUrl, cipherId);
            // The file is committed before the metadata is added. If the cipher is gone by then,
            // the committed file is deleted again and any delete error is ignored.
            BwMultipart.Commit(part, finalPath);
            updated = _vault.AddAttachment(accountId, cipherId, attachment);
            if (updated is null)
            {
                try { File.Delete(finalPath); } catch { /* best effort */ }
                await BwHttp.WriteApiErrorAsync(ctx, "Cipher not found.", 404);
                return;
            }
            RefreshAttachmentUrls(updated, baseUrl, _tokens, accountId);
        }
        catch (OperationCanceledException)
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Upload timed out.", 408);
            return;
        }
        // updated is non-null here, because every path that leaves it null returns early.
        await BwHttp.WriteNodeAsync(ctx, updated!);
    }

    private async Task GetAttachmentInfoAsync(HttpListenerContext ctx, string accountId, string cipherId, string attachmentId)
    {
        var cipher = _vault.GetCipher(accountId, cipherId);
        // A missing cipher and a missing attachment both end as 404.
        var att = (cipher?["attachments"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(a => a["id"]?.GetValue<string>() == attachmentId);
        if (att is null) { await BwHttp.WriteApiErrorAsync(ctx, "Attachment not found.", 404); return; }
        // The new url is written into a clone rather than into the node the vault returned.
        var copy = att.DeepClone().AsObject();
        copy["url"] = BuildDownloadUrl(ResolveBaseUrl(ctx), accountId, cipherId, attachmentId, _tokens);
        await BwHttp.WriteNodeAsync(ctx, copy);
    }

    // download (by link): authenticated by the query token, falling back to header auth.
    private async Task DownloadAttachmentByLinkAsync(HttpListenerContext ctx, string cipherId, string attachmentId)
    {
        // Ids are checked before any token or vault lookup, and a failure gets an empty 404.
        if (!BwIds.IsSafe(cipherId) || !BwIds.IsSafe(attachmentId))
        {
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }

        string? accountId = null;
        var q = ctx.Request.QueryString["t"];
        // A valid query token yields the account id it was issued for. An absent or invalid token
        // falls through to header auth, so both must fail for a 401.
        if (!string.IsNullOrEmpty(q) &&
            _tokens.TryValidateDownloadToken(q, AttachmentResource(cipherId, attachmentId), out var resolved))
            accountId = resolved;

        accountId ??= BwAuth.Resolve(ctx, _tokens, _accounts)?.Id;
        if (accountId is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        // The cipher must exist and list the attachment, otherwise 404.
        var cipher = _vault.GetCipher(accountId, cipherId);
        if (cipher is null || !HasAttachment(cipher, attachmentId))
        {
            LogMessage?.Invoke(this, $"[Bitwarden] attach DOWNLOAD-404 cipher={cipherId} attachment={attachmentId}");
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }
        await DownloadAttachmentAsync(ctx, accountId, cipherId, attachmentId);
    }

    private async Task DownloadAttachmentAsync(HttpListenerContext ctx, string accountId, string cipherId, string attachmentId)
    {
        var path = _vault.AttachmentPath(accountId, cipherId, attachmentId);
        // An attachment with no file on disk, such as one reserved but never sent, answers 404 and
        // is logged with reason no-data.
        if (!File.Exists(path))
        {
            LogMessage?.Invoke(this, $"[Bitwarden] attach DOWNLOAD-404 cipher={cipherId} attachment={attachmentId} reason=no-data");
            await BwHttp.WriteEmptyAsync(ctx, 404);
            return;
        }
        var fileLength = new FileInfo(path).Length;
        LogMessage?.Invoke(this, $"[Bitwarden] attach DOWNLOAD-BEGIN cipher={cipherId} attachment={attachmentId} fileBytes={fileLength}");
        try
        {
            // Status and headers are set before the first body byte is written, because
            // HttpListener sends them with that first write.
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Cache-Control"] = "private, no-store";
            // Content-Length comes from the size read above, and the copy then streams the file as
            // it is on disk.
            ctx.Response.ContentLength64 = fileLength;
            using (var fs = File.OpenRead(path))
            {
                await fs.CopyToAsync(ctx.Response.OutputStream);
            }
            ctx.Response.Close();
            LogMessage?.Invoke(this, $"[Bitwarden] attach DOWNLOAD-DONE cipher={cipherId} attachment={attachmentId} bytesSent={fileLength}");
        }
        catch (Exception ex)
        {
            // Errors are logged with the exception type name only, then rethrown for the caller to
            // handle.
            LogMessage?.Invoke(this, $"[Bitwarden] attach DOWNLOAD-ERROR cipher={cipherId} attachment={attachmentId} error={ex.GetType().Name}");
            throw;
        }
    }

    private async Task DeleteAttachmentAsync(HttpListenerContext ctx, string accountId, string cipherId, string attachmentId)
    {
        // Metadata is removed first, and the file is deleted only when that succeeds. File errors
        // are swallowed, so the response is still 200.
        var removed = _vault.RemoveAttachment(accountId, cipherId, attachmentId);
        if (!removed) { await BwHttp.WriteApiErrorAsync(ctx, "Attachment not found.", 404); return; }
        try { var path = _vault.AttachmentPath(accountId, cipherId, attachmentId); if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// The stored url has no token; readers get one with a token from RefreshAttachmentUrls. The
    /// size is stored as a string beside its readable form.
    /// </summary>
    private static JsonObject BuildAttachment(string id, string fileName, string? key, long size, string baseUrl, string cipherId) => new()
    {
        ["id"] = id,
        ["url"] = $"{baseUrl}/api/ciphers/{cipherId}/attachment/{id}/download",
        ["fileName"] = fileName,
        ["key"] = key,
        ["size"] = size.ToString(),
        ["sizeName"] = HumanSize(size),
        ["object"] = "attachment"
    };

    /// <summary>
    /// Divides by 1024 until under 1024 or at TB, printing up to two decimals. 1536 gives "1.5 KB",
    /// 1000000 gives "976.56 KB", 500 stays "500 Bytes", and the current culture sets the decimal
    /// separator.
    /// </summary>
    private static string HumanSize(long bytes)
    {
        string[] units = { "Bytes", "KB", "MB", "GB", "TB" };
        double v = bytes;
        var i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {units[i]}";
    }

    /// <summary>
    /// Lifetime of each download token minted by BuildDownloadUrl.
    /// </summary>
    private static readonly TimeSpan DownloadLinkLifetime = TimeSpan.FromHours(2);
    /// <summary>
    /// Deadline for reading one upload body, in both upload flows.
    /// </summary>
    private static readonly TimeSpan AttachmentReadTimeout = TimeSpan.FromMinutes(5);
}
