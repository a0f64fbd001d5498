/*
 * Routes authenticated folder requests to the vault service. It resolves the caller's account from
 * the request, then dispatches on the text after "/api/folders" and on the HTTP method to list,
 * get, create, update or delete folders, always passing that account's id. Unauthenticated
 * requests get an empty 401. Unknown path and method combinations get a 404 API error.
 */
using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// Obsługa /api/folders. Lista zwracana jest jako {"data":[...],"object":"list","continuationToken":null}.
/// </summary>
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
        // Authentication runs before the path is inspected, so every branch below has a resolved
        // account id.
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        if (account == null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        // Only the prefix length is cut off and slashes trimmed: "/api/folders/abc/" gives "abc",
        // while "/api/folders" or "/api/folders/" gives "".
        var sub = path.Length > "/api/folders".Length ? path["/api/folders".Length..].Trim('/') : "";
        if (sub.Length == 0)
        {
            switch (method)
            {
                case "GET": await ListAsync(ctx, account.Id); return;
                case "POST": await CreateAsync(ctx, account.Id); return;
            }
        }
        else
        {
            // Only the first segment counts as the id, so "/api/folders/abc/extra" targets folder
            // "abc".
            var id = sub.Split('/')[0];
            switch (method)
            {
                case "GET": await GetAsync(ctx, account.Id, id); return;
                // PUT and POST on a folder id both update it.
                case "PUT":
                case "POST": await UpdateAsync(ctx, account.Id, id); return;
                case "DELETE": await DeleteAsync(ctx, account.Id, id); return;
            }
        }
        // Reached by any unmatched method, such as DELETE on the collection or PATCH on an item.
        await BwHttp.WriteApiErrorAsync(ctx, "Unknown folder endpoint.", 404);
    }

    private async Task ListAsync(HttpListenerContext ctx, string accountId)
    {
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
        // Linear scan of the account's folders by their string "id"; elements that are not objects
        // or have no id are skipped.
        foreach (var n in _vault.GetFolders(accountId))
        {
            if (n is JsonObject o && o["id"]?.GetValue<string>() == id)
            {
                // A detached deep copy is written, not the element that still sits inside the list
                // returned by GetFolders.
                await BwHttp.WriteNodeAsync(ctx, o.DeepClone());
                return;
            }
        }
        await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404);
    }

    private async Task CreateAsync(HttpListenerContext ctx, string accountId)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        // The name is null when the body or its "name" field is missing, and it is passed on to
        // CreateFolder as is.
        string? name = body?["name"]?.GetValue<string>();
        var folder = _vault.CreateFolder(accountId, name);
        await BwHttp.WriteNodeAsync(ctx, folder);
    }

    private async Task UpdateAsync(HttpListenerContext ctx, string accountId, string id)
    {
        var body = await BwHttp.ReadJsonObjectAsync(ctx);
        string? name = body?["name"]?.GetValue<string>();
        var folder = _vault.UpdateFolder(accountId, id, name);
        // A null from UpdateFolder is reported as a missing folder.
        if (folder == null) { await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404); return; }
        await BwHttp.WriteNodeAsync(ctx, folder);
    }

    private async Task DeleteAsync(HttpListenerContext ctx, string accountId, string id)
    {
        if (!_vault.DeleteFolder(accountId, id)) { await BwHttp.WriteApiErrorAsync(ctx, "Folder not found.", 404); return; }
        // A successful delete answers 200 with no body.
        await BwHttp.WriteEmptyAsync(ctx, 200);
    }
}
