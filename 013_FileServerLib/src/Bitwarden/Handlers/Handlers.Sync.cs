/*
 * Builds the full sync document for an authenticated account and the config document for any
 * caller. HandleSyncAsync gathers the account's ciphers, folders and sends. It rebuilds attachment
 * URLs against this request's base URL before the ciphers enter the body. Collections and policies
 * are always sent as empty arrays. HandleConfigAsync needs only the base URL and resolves no
 * account.
 */
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Http;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>Handles /api/sync and /api/config.</summary>
internal sealed class BwSyncHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenVaultService _vault;
    private readonly BitwardenSendService _sends;
    private readonly Func<string> _publicBaseUrl;

    public BwSyncHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens,
        BitwardenVaultService vault, BitwardenSendService sends, Func<string>? publicBaseUrl = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _vault = vault;
        _sends = sends;
        // When no supplier is given, the delegate returns null and the base URL comes from
        // ResolveBaseUrl with the request alone.
        _publicBaseUrl = publicBaseUrl ?? (() => null);
    }

    public async Task HandleSyncAsync(System.Net.HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account == null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        var ciphers = _vault.GetCiphers(account.Id);
        string baseUrl = HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());
        // This must run before the ciphers go into the body. Attachment links are rebuilt for this
        // request's base URL and issued through the token service for this account.
        BwCiphersHandlers.RefreshAttachmentUrls(ciphers, baseUrl, _tokens, account.Id);
        var body = new JsonObject
        {
            ["profile"] = BwObjects.Profile(account),
            ["folders"] = _vault.GetFolders(account.Id),
            ["collections"] = new JsonArray(),
            ["ciphers"] = ciphers,
            ["domains"] = BwObjects.Domains(),
            ["policies"] = new JsonArray(),
            ["sends"] = _sends.GetSends(account.Id),
            ["object"] = "sync"
        };
        await BwHttp.WriteNodeAsync(ctx, body);
    }

    public async Task HandleConfigAsync(System.Net.HttpListenerContext ctx)
    {
        // Config requires no authentication, and only the base URL varies per request.
        string baseUrl = HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());
        await BwHttp.WriteNodeAsync(ctx, BwObjects.Config(baseUrl));
    }
}
