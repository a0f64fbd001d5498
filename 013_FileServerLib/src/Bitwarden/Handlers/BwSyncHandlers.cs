/*
 * Serves the vault sync and server config responses. Sync first resolves the account, giving an
 * empty 401 if there is none. It then rewrites cipher attachment URLs against the resolved base
 * URL and returns profile, folders, ciphers, domains and sends in one object, with collections and
 * policies always empty. Config needs no authentication and is built from the base URL alone.
 */
using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;
using FileServerLib.Http;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwSyncHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenVaultService _vault;
    private readonly BitwardenSendService _sends;
    private readonly Func<string> _publicBaseUrl;

    public BwSyncHandlers(
        BitwardenAccountService accounts,
        BitwardenTokenService tokens,
        BitwardenVaultService vault,
        BitwardenSendService sends,
        Func<string>? publicBaseUrl = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _vault = vault;
        _sends = sends;
        // A missing URL provider becomes one that returns null, so ResolveBaseUrl falls back to
        // the request.
        _publicBaseUrl = publicBaseUrl ?? (() => null);
    }

    public async Task HandleSyncAsync(HttpListenerContext ctx)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account == null)
        {
            await BwHttp.WriteEmptyAsync(ctx, HttpStatusCode.Unauthorized);
            return;
        }

        var ciphers = _vault.GetCiphers(account.Id);
        // URLs are refreshed on the cipher nodes before they are placed in the sync object, so the
        // returned attachment links point at this server's base URL.
        BwCiphersHandlers.RefreshAttachmentUrls(ciphers, HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl()));

        var sync = new JsonObject
        {
            ["profile"] = BwObjects.Profile(account),
            ["folders"] = _vault.GetFolders(account.Id),
            ["collections"] = new JsonArray(),
            ["ciphers"] = ciphers,
            ["domains"] = BwObjects.Domains(),
            ["policies"] = new JsonArray(),
            ["sends"] = _sends.GetSends(account.Id),
            ["object"] = "sync",
        };

        await BwHttp.WriteNodeAsync(ctx, sync);
    }

    public async Task HandleConfigAsync(HttpListenerContext ctx)
    {
        var baseUrl = HttpHelpers.ResolveBaseUrl(ctx.Request, _publicBaseUrl());
        await BwHttp.WriteNodeAsync(ctx, BwObjects.Config(baseUrl));
    }
}
