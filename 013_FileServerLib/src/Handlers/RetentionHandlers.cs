/*
 * Handles HTTP requests for the retention policy: reading it, replacing its three numeric settings
 * from a JSON body, and running enforcement on demand. Each request is passed to RetentionService
 * and answered with an ApiResponse. HandleSetPolicyAsync applies the values and then returns a
 * fresh GetPolicy result, so the reply shows what the service now holds.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

public class RetentionHandlers
{
    private readonly RetentionService _svc;
    public RetentionHandlers(RetentionService svc) { _svc = svc; }

    /// <summary>
    /// These options are shared by all instances. Because the body is read into a dictionary, the
    /// case-insensitive option does not apply to its keys.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public async Task HandleGetPolicyAsync(HttpListenerContext context)
    {
        var policy = _svc.GetPolicy();
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<Dictionary<string, object>>.Ok(policy));
    }

    public async Task HandleSetPolicyAsync(HttpListenerContext context)
    {
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Request body required"));
            return;
        }
        Dictionary<string, JsonElement>? body;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream);
            var json = await reader.ReadToEndAsync();
            body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }

        // A body of literal null deserializes to null rather than throwing, so it is caught here
        // instead of in the catch above.
        if (body == null) { context.Response.StatusCode = 400; await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Empty body")); return; }

        // Dictionary keys are matched exactly, so only these camelCase names are read. An absent
        // key or a number that is not a whole 32-bit integer becomes 0 through GetInt, and
        // ApplyPolicy receives that 0 like any other value.
        int recycleBin  = GetInt(body, "recycleBinRetentionDays");
        int linkDays    = GetInt(body, "publicLinkRetentionDays");
        int maxPerUser  = GetInt(body, "maxPublicLinksPerUser");

        _svc.ApplyPolicy(recycleBin, linkDays, maxPerUser);
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<Dictionary<string, object>>.Ok(_svc.GetPolicy()));
    }

    /// <summary>
    /// Runs enforcement immediately and reports only the two counts from its result.
    /// </summary>
    public async Task HandleApplyAsync(HttpListenerContext context)
    {
        var result = await _svc.EnforceAsync();
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            recycleBinDeleted   = result.RecycleBinDeleted,
            publicLinksExpired  = result.PublicLinksExpired,
        }));
    }

    /// <summary>
    /// For {"maxPublicLinksPerUser": 5} this returns 5. For 2.5, 3000000000 or a missing key it
    /// returns 0, because TryGetInt32 fails on fractions and on values outside the int range.
    /// </summary>
    internal static int GetInt(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.TryGetInt32(out var n) ? n : 0;
}
