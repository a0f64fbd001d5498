/*
 * Serves the authenticated folder endpoints under /api/folders for one account at a time.
 * HandleAsync resolves the caller's account, splits off any path segment after the prefix as a
 * folder id, and picks a private method by HTTP method. Each private method calls the vault
 * service with that account's id and writes either the resulting JSON or an API error. A request
 * that matches no route gets a 404 API error.
 */
using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

internal sealed class BwFoldersHandlers
{
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;
    private readonly BitwardenVaultService _vault;

    public BwFoldersHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens, BitwardenVaultService vault)
    {
        _accounts = accounts;
        _tokens = tokens;
        _vault = vault;
    }

    public async Task HandleAsync(HttpListenerContext ctx, string path, string method)
    {
        // Authentication runs before any routing, so an unauthenticated request gets an empty 401
        // even on a path that no route matches.
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        // The sub-path is everything after the prefix with slashes trimmed: "/api/folders" and
        // "/api/folders/" give "", and "/api/folders/abc/" gives "abc".
        var sub = path.Length > "/api/folders".Length ? path[("/api/folders".Length)..].Trim('/') : "";
        if (sub.Length == 0)
        {
            if (method == "GET") { await ListAsync(ctx, account.Id); return; }
            if (method == "POST") { await CreateAsync(ctx, account.Id); return; }
        }
        else
        {
            // Only the first segment is the id, so "abc/delete" targets folder "abc" and any
            // further segments are ignored.
            var id = sub.Split('/', StringSplitOptions.RemoveEmptyEntries)[0];
            switch (method)
            {
                case "GET": await GetAsync(ctx, account.Id, id); return;
                // PUT and POST on a folder id both update that folder.
                case "PUT":
                case "POST": await UpdateAsync(ctx, account.Id, id); return;
                case "DELETE": await DeleteAsync(ctx, account.Id, id); return;
            }
        }

        // Reached by any method not handled above, such as DELETE on the collection or PATCH on an
        // id.
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown folder endpoint.", 404);
    }

    private async Task ListAsync(HttpListenerContext ctx, string accountId)
    {
        // Wraps the folders in the list envelope with a null continuation token, so the whole set
        // is sent as one page.
        var body = new JsonObject
        {
            ["data"] = _vault.GetFolders(accountId),
            ["object"] = "list",
            ["continuationToken"] = null
        };
        await BwHttp.WriteNodeAsync(ctx, body);
    }

    private async Task GetAsync(HttpListenerContext ctx, string accountId, string id)
    {
        // Scans the account's folders in order, skipping entries that are not JSON objects; the
        // first entry whose id matches is returned.
        foreach (var node in _vault.GetFolders(accountId))
        {
            if (node is not JsonObject folder) continue;
            if (folder["id"]?.GetValue<string>() == id)
            {
                // Writes a deep copy rather than the node obtained from GetFolders.
                await BwHttp.WriteNodeAsync(ctx, folder.DeepClone());
                return;
            }
        }
        await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404);
    }

    private async Task CreateAsync(HttpListenerContext ctx, string accountId)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        // A missing body or a missing "name" field passes null to CreateFolder.
        var name = body?["name"]?.GetValue<string>();
        var folder = _vault.CreateFolder(accountId, name);
        await BwHttp.WriteNodeAsync(ctx, folder);
    }

    private async Task UpdateAsync(HttpListenerContext ctx, string accountId, string id)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        var name = body?["name"]?.GetValue<string>();
        var folder = _vault.UpdateFolder(accountId, id, name);
        // A null result from UpdateFolder is treated as an unknown id for this account.
        if (folder is null) { await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404); return; }
        await BwHttp.WriteNodeAsync(ctx, folder);
    }

    private async Task DeleteAsync(HttpListenerContext ctx, string accountId, string id)
    {
        if (!_vault.DeleteFolder(accountId, id))
        {
            await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404);
            return;
        }
        // Success is an empty response written without an explicit status argument.
        await BwHttp.WriteEmptyAsync(ctx);
    }
}
