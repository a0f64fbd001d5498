/*
 * Serves the authenticated account endpoints of the Bitwarden-compatible API: profile, password
 * and KDF changes, key rotation, password checks, deletion, the key pair and the revision date.
 * Each handler first resolves the caller's account through BwAuth with the token and account
 * services, and answers 401 with an empty body when that yields null. Handlers that change
 * credentials or delete the account check the supplied masterPasswordHash with the account service
 * before changing anything. Afterwards they revoke the account's refresh-token families when a
 * store was supplied. Responses go through BwHttp helpers, except the revision date, which writes
 * a bare number itself.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwAccountsHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenVaultService _vault;
    /// <summary>
    /// Optional; when null, every RevokeAccount call below is skipped, so password, KDF and key
    /// changes and deletion leave existing refresh families in place.
    /// </summary>
    private readonly BwRefreshTokenStore? _refreshTokens;
    /// <summary>May be null. Key rotation then leaves the sends as they are.</summary>
    private readonly BitwardenSendService? _sends;

    public BwAccountsHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens, BitwardenVaultService vault, BwRefreshTokenStore? refreshTokens = null, BitwardenSendService? sends = null)
        { _accounts = accounts; _tokens = tokens; _vault = vault; _refreshTokens = refreshTokens; _sends = sends; }

    /// <summary>
    /// Any method other than GET is treated as an update. UpdateProfile is called only if name or
    /// masterPasswordHint is present, and the absent one is passed as null. Either way the reply is
    /// the profile built from the account object.
    /// </summary>
    public async Task HandleProfileAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        if (!string.Equals(ctx.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            var root = await BwHttp.ReadJsonObjectAsync(ctx);
            var name = root?["name"]?.GetValue<string>();
            var hint = root?["masterPasswordHint"]?.GetValue<string>();
            if (name is not null || hint is not null)
                _accounts.UpdateProfile(account, name, hint);
        }
        await BwHttp.WriteNodeAsync(ctx, BwObjects.Profile(account));
    }

    /// <summary>
    /// The current hash is checked before the required fields, so a wrong password gets "Invalid
    /// master password." even when the new values are missing. The private key comes from
    /// privateKey or, failing that, keys.encryptedPrivateKey, and may be null.
    /// </summary>
    public async Task HandlePasswordAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        var root = await BwHttp.ReadJsonObjectAsync(ctx);
        var currentHash = root?["masterPasswordHash"]?.GetValue<string>();
        var newHash = root?["newMasterPasswordHash"]?.GetValue<string>();
        var key = root?["key"]?.GetValue<string>();
        if (!_accounts.VerifyMasterPassword(account, currentHash)) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }
        if (string.IsNullOrWhiteSpace(newHash) || string.IsNullOrWhiteSpace(key))
        { await BwHttp.WriteApiErrorAsync(ctx, "New password and key are required.", 400); return; }
        var privateKey = root?["privateKey"]?.GetValue<string>() ?? root?["keys"]?["encryptedPrivateKey"]?.GetValue<string>();
        var hint = root?["masterPasswordHint"]?.GetValue<string>();
        _accounts.UpdatePassword(account, newHash, key, privateKey, hint);
        // Revoking after the update drops all of the account's families, so a later TryRotate on
        // any of them returns Unknown.
        _refreshTokens?.RevokeAccount(account.Id);
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// Uses the same checks as the password change. The KDF defaults, type 0 and 600000 iterations
    /// when absent, match BwAccount's own defaults, while memory and parallelism stay null unless
    /// sent.
    /// </summary>
    public async Task HandleKdfAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        var root = await BwHttp.ReadJsonObjectAsync(ctx);
        var currentHash = root?["masterPasswordHash"]?.GetValue<string>();
        var newHash = root?["newMasterPasswordHash"]?.GetValue<string>();
        var key = root?["key"]?.GetValue<string>();
        if (!_accounts.VerifyMasterPassword(account, currentHash)) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }
        if (string.IsNullOrWhiteSpace(newHash) || string.IsNullOrWhiteSpace(key))
        { await BwHttp.WriteApiErrorAsync(ctx, "New password and key are required.", 400); return; }
        int kdf = root?["kdf"]?.GetValue<int>() ?? 0;
        int kdfIterations = root?["kdfIterations"]?.GetValue<int>() ?? 600000;
        int? kdfMemory = root?["kdfMemory"]?.GetValue<int?>();
        int? kdfParallelism = root?["kdfParallelism"]?.GetValue<int?>();
        _accounts.UpdateKdf(account, kdf, kdfIterations, kdfMemory, kdfParallelism, newHash, key);
        _refreshTokens?.RevokeAccount(account.Id);
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// Needs only the current hash and the new wrapped key; RotateKey stores them before any item
    /// is rewritten. Ciphers, folders and sends from the body then replace stored copies by id.
    /// Entries without an id, and ciphers or sends that are not JSON objects, are skipped, and a
    /// missing array counts as empty.
    /// </summary>
    public async Task HandleKeyRotateAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        var root = await BwHttp.ReadJsonObjectAsync(ctx);
        var currentHash = root?["masterPasswordHash"]?.GetValue<string>();
        var key = root?["key"]?.GetValue<string>();
        if (!_accounts.VerifyMasterPassword(account, currentHash)) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }
        if (string.IsNullOrWhiteSpace(key)) { await BwHttp.WriteApiErrorAsync(ctx, "Key is required.", 400); return; }
        var privateKey = root?["privateKey"]?.GetValue<string>();
        _accounts.RotateKey(account, key, privateKey);
        // The request carries the vault items re-encrypted under the new key; each replaces its stored copy.
        foreach (var c in root?["ciphers"] as JsonArray ?? new JsonArray())
            if (c is JsonObject cipher && cipher["id"]?.GetValue<string>() is { } cipherId) _vault.UpdateCipher(account.Id, cipherId, cipher);
        foreach (var f in root?["folders"] as JsonArray ?? new JsonArray())
            if (f?["id"]?.GetValue<string>() is { } folderId) _vault.UpdateFolder(account.Id, folderId, f["name"]?.GetValue<string>());
        foreach (var s in root?["sends"] as JsonArray ?? new JsonArray())
            if (s is JsonObject send && send["id"]?.GetValue<string>() is { } sendId) _sends?.UpdateSend(account.Id, sendId, send);
        _refreshTokens?.RevokeAccount(account.Id);
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// Only checks the hash: 200 with an empty body on a match, 400 with an API error otherwise.
    /// Nothing is changed.
    /// </summary>
    public async Task HandleVerifyPasswordAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        var root = await BwHttp.ReadJsonObjectAsync(ctx);
        var hash = root?["masterPasswordHash"]?.GetValue<string>();
        if (!_accounts.VerifyMasterPassword(account, hash)) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// After the password check, the account is deleted, then its refresh families are revoked,
    /// then its vault data is removed. The local account object still supplies Id after Delete.
    /// </summary>
    public async Task HandleDeleteAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        var root = await BwHttp.ReadJsonObjectAsync(ctx);
        var hash = root?["masterPasswordHash"]?.GetValue<string>();
        if (!_accounts.VerifyMasterPassword(account, hash)) { await BwHttp.WriteApiErrorAsync(ctx, "Invalid master password.", 400); return; }
        _accounts.Delete(account);
        _refreshTokens?.RevokeAccount(account.Id);
        _vault.DeleteAccountData(account.Id);
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }

    /// <summary>
    /// A POST passes publicKey and encryptedPrivateKey from the body, either possibly null, to
    /// UpdateKeys. Every method then returns the keys read from the same account object, so the
    /// reply shows whatever UpdateKeys left on it.
    /// </summary>
    public async Task HandleKeysAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        if (string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            var body = await BwHttp.ReadJsonBodyAsync<BwKeysRequest>(ctx);
            _accounts.UpdateKeys(account, body?.PublicKey, body?.EncryptedPrivateKey);
        }
        var resp = new Dictionary<string, object?>
        {
            ["publicKey"] = account.PublicKey,
            ["privateKey"] = account.PrivateKey,
            ["object"] = "keys",
        };
        await BwHttp.WriteDictAsync(ctx, resp);
    }

    /// <summary>Returns the account's revision date as Unix milliseconds (plain integer, no quotes).</summary>
    public async Task HandleRevisionDateAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }
        // Takes the later of the vault's date and the account's own RevisionDate, so a change
        // recorded on either side moves the returned value.
        var rev = _vault.GetRevisionDate(account.Id);
        if (account.RevisionDate > rev) rev = account.RevisionDate;
        // SpecifyKind labels the value as UTC without shifting it. For example, one second after
        // the Unix epoch gives 1000.
        long ms = new DateTimeOffset(DateTime.SpecifyKind(rev, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        ctx.Response.StatusCode = (int)HttpStatusCode.OK;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // The body is the number alone, such as 1000, with an exact Content-Length, written and
        // closed directly.
        var bytes = System.Text.Encoding.UTF8.GetBytes(ms.ToString());
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}
