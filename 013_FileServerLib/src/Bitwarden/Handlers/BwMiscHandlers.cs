/*
 * Answers a fixed set of client probes with canned empty or negative results in place of errors.
 * TryHandleAsync tests the path in a fixed order. It returns true once it has written a response.
 * Otherwise it returns false without touching the response, so the caller can route the request
 * elsewhere. Only the emergency-access route resolves the caller's account; the breach,
 * known-device and plans answers are sent without it.
 */
using System.Net;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Services;

namespace FileServerLib.Bitwarden.Handlers;

/// <summary>
/// Endpoints probed by the clients that are answered with empty results
/// instead of errors.
/// </summary>
internal sealed class BwMiscHandlers
{
    /// <summary>
    /// Used only by the emergency-access route to resolve the caller.
    /// </summary>
    private readonly BitwardenAccountService _accounts;
    private readonly BitwardenTokenService _tokens;

    public BwMiscHandlers(BitwardenAccountService accounts, BitwardenTokenService tokens)
    {
        _accounts = accounts;
        _tokens = tokens;
    }

    public async Task<bool> TryHandleAsync(HttpListenerContext ctx, string path, string method)
    {
        // /api/emergency-access — empty list (no emergency access contacts)
        if (path.StartsWith("/api/emergency-access", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix test accepts every method and sub-path, and EmergencyAccessAsync sorts
            // them out.
            await EmergencyAccessAsync(ctx, path, method);
            return true;
        }

        // /api/hibp/breach — return empty array (no breaches)
        if (path.StartsWith("/api/hibp/breach", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            // Only GET matches here; other methods on this path fall through and the method
            // returns false.
            await HibpBreachAsync(ctx);
            return true;
        }

        // /api/devices/knowndevice — client asks whether a device is known
        if (path.Equals("/api/devices/knowndevice", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await KnownDeviceAsync(ctx);
            return true;
        }

        // /api/plans — empty list of premium plans
        if (path.Equals("/api/plans", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            await EmptyListAsync(ctx);
            return true;
        }

        return false;
    }

    private async Task EmergencyAccessAsync(HttpListenerContext ctx, string path, string method)
    {
        var account = BwAuth.Resolve(ctx, _tokens, _accounts);
        // Unlike the other probes, this route requires an account and answers an empty 401 without
        // one.
        if (account is null) { await BwHttp.WriteEmptyAsync(ctx, 401); return; }

        if (method == "GET")
        {
            // Only GET on a path ending in /trusted or /granted, such as
            // /api/emergency-access/trusted, gets the empty list.
            if (path.EndsWith("/trusted", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith("/granted", StringComparison.OrdinalIgnoreCase))
            {
                await BwHttp.WriteNodeAsync(ctx, new JsonObject
                {
                    ["data"] = new JsonArray(),
                    ["continuationToken"] = null,
                    ["object"] = "list"
                });
                return;
            }
        }

        // Every other method or sub-path under the prefix gets an API error, and TryHandleAsync
        // still returns true.
        await BwHttp.WriteApiErrorAsync(ctx, "Emergency access is not available on this server.");
    }

    private static async Task HibpBreachAsync(HttpListenerContext ctx)
    {
        await BwHttp.WriteNodeAsync(ctx, new JsonArray());
    }

    private static async Task KnownDeviceAsync(HttpListenerContext ctx)
    {
        // Plain JSON bool — the device is never reported as known
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // The body is the five bytes of the JSON literal false. Its length is set before writing,
        // and Close ends the response.
        var bytes = "false"u8.ToArray();
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length));
        ctx.Response.Close();
    }

    private static async Task EmptyListAsync(HttpListenerContext ctx)
    {
        // Uses the same empty list envelope as the emergency-access lists, with a null
        // continuation token.
        await BwHttp.WriteNodeAsync(ctx, new JsonObject
        {
            ["data"] = new JsonArray(),
            ["continuationToken"] = null,
            ["object"] = "list"
        });
    }
}
