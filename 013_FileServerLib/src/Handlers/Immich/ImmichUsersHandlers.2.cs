/*
 * Serves the Immich user endpoints, checking the caller through GetAuthenticatedUser and shaping
 * every user reply from BuildUserDto. Admin rights are read back from that DTO's serialized
 * isAdmin field. Callers who are neither admin nor the user in question get only a whitelisted
 * subset of public fields. Preference and onboarding replies are fixed values.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Handlers.Immich;

/// <summary>
/// Handlers for Immich user endpoints:
/// GET /api/users/me, /api/users/preferences, etc.
/// </summary>
public class ImmichUsersHandlers : ImmichHandlerBase
{
    /// <summary>
    /// No StorageRouter is passed to the base; these handlers only read users from the UserManager.
    /// </summary>
    public ImmichUsersHandlers(FileServerLib.Services.UserManager userManager)
        : base(userManager, null) { }

    // GET /api/users/me/preferences
    public async Task HandleGetMePreferencesAsync(HttpListenerContext ctx)
        => await SendJson(ctx.Response, new
        {
            albums = new { color = true, reactions = false, defaultAssetOrder = "desc" },
            cast = new { gCastEnabled = false },
            download = new { archiveSize = 4294967296L, includeEmbeddedVideos = false },
            emailNotifications = new { enabled = false, albumInvite = false, albumUpdate = false },
            folders = new { enabled = true, sidebarWeb = true },
            memories = new { enabled = true, duration = 30 },
            people = new { enabled = false, sidebarWeb = false },
            purchase = new { showSupportBadge = false, hideBuyButtonUntil = "1970-01-01T00:00:00.000Z" },
            ratings = new { enabled = true },
            sharedLinks = new { enabled = true, sidebarWeb = false },
            tags = new { enabled = true, sidebarWeb = true },
        });

    // GET /api/users/me
    public async Task HandleGetMeAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        // An unauthenticated caller gets 401 with a JSON error body instead of the user.
        if (user == null)
        {
            ctx.Response.StatusCode = 401;
            await SendJson(ctx.Response, new { message = "Unauthorized", statusCode = 401, error = "Unauthorized" });
            return;
        }
        var dto = BuildUserDto(user);
        // Serialized here rather than through SendJson, so the exact JSON can be logged before it
        // is written with its length and the stream is closed.
        var json = JsonSerializer.Serialize(dto, _jsonOptions);
        OnLog("[USERS/ME] response=" + json);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    // GET /api/users
    public async Task HandleUsersAsync(HttpListenerContext ctx)
    {
        var current = GetAuthenticatedUser(ctx.Request);
        if (current == null) { await Unauthorized(ctx); return; }

        var users = _userManager.GetAllUsers();
        // Admin status is worked out once for the caller and reused for every user in the list.
        var isAdmin = IsAdminDto(BuildUserDto(current));
        // Admins see full DTOs for everyone. Others see their own full DTO and only public fields
        // for the rest.
        var list = users.Select(u => isAdmin || u.Username == current.Username
            ? (object)BuildUserDto(u)
            : PublicUserDto(BuildUserDto(u))).ToList();
        await SendJson(ctx.Response, list);
    }

    // GET /api/admin/users
    public async Task HandleAdminUsersAsync(HttpListenerContext ctx)
    {
        var current = GetAuthenticatedUser(ctx.Request);
        if (current == null) { await Unauthorized(ctx); return; }
        // Only admins pass; a signed-in non-admin gets 403 and a JSON error body.
        if (!IsAdminDto(BuildUserDto(current)))
        {
            ctx.Response.StatusCode = 403;
            await SendJson(ctx.Response, new { message = "Forbidden", statusCode = 403, error = "Forbidden" });
            return;
        }

        var users = _userManager.GetAllUsers();
        var list = users.Select(u => (object)BuildUserDto(u)).ToList();
        await SendJson(ctx.Response, list);
    }

    // GET /api/users/{id}
    public async Task HandleGetUserByIdAsync(HttpListenerContext ctx)
    {
        var current = GetAuthenticatedUser(ctx.Request);
        if (current == null) { await Unauthorized(ctx); return; }

        // Example: /api/users/abc splits into api, users and abc, and takes abc. A two-segment
        // path takes the second segment, and anything shorter is compared as an empty id.
        var parts = (ctx.Request.Url?.AbsolutePath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        var targetUuid = parts.Length >= 3 ? parts[2] : (parts.Length >= 2 ? parts[1] : "");

        // The id is never parsed. Each user's username is turned into a UUID and compared as a
        // string; the first match wins, and no match gives 404.
        var users = _userManager.GetAllUsers();
        var user = users.FirstOrDefault(u =>
            UsernameToUuidStatic(u.Username) == targetUuid);

        if (user == null)
        {
            ctx.Response.StatusCode = 404;
            await SendJson(ctx.Response, new { message = "User not found" });
            return;
        }
        var isSelf = user.Username == current.Username;
        // Looking up someone else without admin rights still succeeds, but returns the public
        // subset only.
        if (!isSelf && !IsAdminDto(BuildUserDto(current)))
        {
            await SendJson(ctx.Response, PublicUserDto(BuildUserDto(user)));
            return;
        }
        await SendJson(ctx.Response, BuildUserDto(user));
    }

    // PUT /api/users/me
    public async Task HandleUpdateMeAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        try
        {
            using var reader = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            await reader.ReadToEndAsync();
        }
        catch { }
        await SendJson(ctx.Response, BuildUserDto(user));
    }

    // GET /api/users/me/onboarding (GET and POST)
    public async Task HandleUserOnboardingAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // The method is compared case-insensitively. POST answers 204 with no body, and any other
        // method reports isOnboarded true.
        if (ctx.Request.HttpMethod.ToUpperInvariant() == "POST")
        {
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }
        else
        {
            await SendJson(ctx.Response, new { isOnboarded = true });
        }
    }

    // PUT /api/users/preferences
    public async Task HandleUserPreferencesPutAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // After the authentication check, the reply is the same fixed preferences the GET handler
        // sends, which itself checks no user.
        await HandleGetMePreferencesAsync(ctx);
    }

    /// <summary>
    /// Serializes the DTO with _jsonOptions and returns true only when the result is an object
    /// whose isAdmin property is the JSON literal true. A missing property or any other value
    /// counts as not admin.
    /// </summary>
    private bool IsAdminDto(object dto)
    {
        var el = JsonSerializer.SerializeToElement(dto, _jsonOptions);
        return el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty("isAdmin", out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Keeps at most six fields from the serialized DTO. Keys absent from it are left out, and a
    /// DTO that does not serialize to an object yields an empty dictionary.
    /// </summary>
    private object PublicUserDto(object dto)
    {
        var el = JsonSerializer.SerializeToElement(dto, _jsonOptions);
        var result = new Dictionary<string, JsonElement>();
        if (el.ValueKind != JsonValueKind.Object) return result;
        // Each kept value is cloned, so the dictionary holds its own copy apart from the
        // serialized element.
        foreach (var key in new[] { "id", "name", "email", "profileImagePath", "avatarColor", "profileChangedAt" })
            if (el.TryGetProperty(key, out var v)) result[key] = v.Clone();
        return result;
    }
}
