/*
 * Answers a handful of lower-priority Bitwarden API paths with fixed responses instead of real
 * data. TryHandleAsync checks four route shapes in order and returns false when none match, so the
 * caller can keep routing. Only the emergency-access family resolves an account first. The breach,
 * known-device and plans routes answer without looking at credentials.
 */
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// Lower-priority Bitwarden endpoints: emergency access, breach reports, device trust, plans.
/// Each either returns a safe empty payload or a clean "not available" rather than 404.
/// </summary>
internal sealed class BwMiscHandlers
{
    /// <summary>
    /// Used only to authenticate emergency-access requests, through BwAuth.Resolve.
    /// </summary>
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;

    public BwMiscHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens)
    {
        _accounts = accounts;
        _tokens = tokens;
    }

    /// <summary>Returns true when a /api route family was handled.</summary>
    public async Task<bool> TryHandleAsync(System.Net.HttpListenerContext ctx, string path, string method)
    {
        // This is a case-insensitive prefix match with no method check, so every subpath and verb
        // under emergency-access is claimed here. It returns true even when the answer is an
        // error.
        if (path.StartsWith("/api/emergency-access", StringComparison.OrdinalIgnoreCase))
        {
            await EmergencyAccessAsync(ctx, path, method);
            return true;
        }
        // This is a prefix match limited to GET. Any other method falls through and can end in
        // false.
        if (path.StartsWith("/api/hibp/breach", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await HibpBreachAsync(ctx);
            return true;
        }
        if (path.Equals("/api/devices/knowndevice", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await KnownDeviceAsync(ctx);
            return true;
        }
        // This needs an exact path and GET. "/api/plans/x" or a POST is not handled here.
        if (path.Equals("/api/plans", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await EmptyListAsync(ctx);
            return true;
        }

        // False means none of the four shapes matched, and the request has not been answered.
        return false;
    }

    private async Task EmergencyAccessAsync(System.Net.HttpListenerContext ctx, string path, string method)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        // An unresolved account gets a bodiless 401 before the path or method is examined.
        if (account == null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        // Reads return empty lists; everything else is a clean "not available".
        if (method == "GET" && (path.EndsWith("/trusted", StringComparison.OrdinalIgnoreCase)
                                || path.EndsWith("/granted", StringComparison.OrdinalIgnoreCase)))
        {
            // Only GET paths ending in /trusted or /granted get this empty list envelope. Every
            // other emergency-access request falls to the error below.
            await BwHttp.WriteNodeAsync(ctx, new JsonObject { ["data"] = new JsonArray(), ["continuationToken"] = null, ["object"] = "list" });
            return;
        }
        await BwHttp.WriteApiErrorAsync(ctx, "Emergency access is not available on this server.");
    }

    private static async Task HibpBreachAsync(System.Net.HttpListenerContext ctx)
    {
        // The server never consults a breach catalogue; report none.
        await BwHttp.WriteNodeAsync(ctx, new JsonArray());
    }

    private static async Task KnownDeviceAsync(System.Net.HttpListenerContext ctx)
    {
        // This is written by hand rather than through BwHttp because the body is the bare JSON
        // literal false, not an object. Content length is the 5 bytes of "false", and Close ends
        // the response.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        byte[] buffer = "false"u8.ToArray();
        ctx.Response.ContentLength64 = buffer.Length;
        await ctx.Response.OutputStream.WriteAsync(buffer);
        ctx.Response.Close();
    }

    private static async Task EmptyListAsync(System.Net.HttpListenerContext ctx)
    {
        // This is the same empty list envelope the emergency-access reads return: an empty data
        // array, a null continuationToken and object "list".
        await BwHttp.WriteNodeAsync(ctx, new JsonObject { ["data"] = new JsonArray(), ["continuationToken"] = null, ["object"] = "list" });
    }
}
