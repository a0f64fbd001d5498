/*
 * Handles HTTP requests that list, create or update, delete and resolve per-path permission
 * overrides, passing each one to the injected PathPermissionService and answering with JSON
 * wrapped in ApiResponse. Each handler reads its inputs from the query string, or from a JSON body
 * in the case of HandleSetAsync. When a check fails, it writes a 400 or 404 with a message and
 * returns early. HandleResolveAsync also takes a UserManager on each call, which turns a username
 * into a User before the service works out the effective permission at a path.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Utilities;

namespace FileServerLib.Handlers;

public class RbacHandlers
{
    private readonly PathPermissionService _svc;
    public RbacHandlers(PathPermissionService svc) { _svc = svc; }

    /// <summary>
    /// A missing, empty or whitespace-only username returns every stored override. Any other value
    /// is passed to GetForUser exactly as given.
    /// </summary>
    public async Task HandleListAsync(HttpListenerContext context)
    {
        var username = context.Request.QueryString["username"];
        var list = string.IsNullOrWhiteSpace(username)
            ? _svc.GetAll()
            : _svc.GetForUser(username);
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<PathPermission>>.Ok(list));
    }

    public async Task HandleSetAsync(HttpListenerContext context)
    {
        // A request that declares no body is rejected before the input stream is touched.
        if (!context.Request.HasEntityBody)
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
            return;
        }
        SetPathPermissionRequest? req;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream);
            var json = await reader.ReadToEndAsync();
            // The shared camelCase, case-insensitive options let "username" bind to the Username
            // property. A body of literal null gives a null req rather than an exception. Syntax
            // errors and read failures fall into the catch and become 400 Invalid JSON.
            req = JsonSerializer.Deserialize<SetPathPermissionRequest>(json, _json);
        }
        catch
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
            return;
        }
        // Only the username is checked here. Whatever Set returns is sent back as the created or
        // updated override.
        if (req == null || string.IsNullOrWhiteSpace(req.Username))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("username is required"));
            return;
        }

        var result = _svc.Set(req);
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<PathPermission>.Ok(result));
    }

    public async Task HandleDeleteAsync(HttpListenerContext context)
    {
        var id = context.Request.QueryString["id"];
        if (string.IsNullOrWhiteSpace(id))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
            return;
        }
        // Delete reports false when no override has this id, which becomes a 404 rather than a
        // 400.
        var removed = _svc.Delete(id);
        if (!removed)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Override not found"));
            return;
        }
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
    }

    public async Task HandleResolveAsync(HttpListenerContext context, UserManager userManager)
    {
        var username = context.Request.QueryString["username"];
        // Only an absent path falls back to "/". An empty path= value stays empty and reaches
        // Resolve unchanged.
        var path = context.Request.QueryString["path"] ?? "/";
        if (string.IsNullOrWhiteSpace(username))
        {
            context.Response.StatusCode = 400;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("username required"));
            return;
        }
        var user = userManager.GetUser(username);
        if (user == null)
        {
            context.Response.StatusCode = 404;
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("User not found"));
            return;
        }

        var effective = _svc.Resolve(user, path);
        // flags lists every defined FilePermission value except None. Each value is marked present
        // by HasFlag, which needs all of that value's bits. For example, with effective = 3, a
        // value of 1 is present and a value of 4 is not.
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            username,
            path,
            accountRole = user.Permissions.ToString(),
            effective = effective.ToString(),
            flags = Enum.GetValues<FilePermission>()
                .Where(f => f != FilePermission.None && !f.ToString().Contains(','))
                .Select(f => new { flag = f.ToString(), present = effective.HasFlag(f) })
                .ToList()
        }));
    }

    /// <summary>
    /// This static field is shared by all instances and is used only by the Deserialize call in
    /// HandleSetAsync.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
