/*
 * Serves the user endpoints: the caller's profile and preferences, user lists, lookup by id, and
 * update and onboarding calls that store nothing. Most handlers first resolve the caller with
 * GetAuthenticatedUser and answer 401 when there is none. What comes back then depends on IsAdmin
 * and on whether the target is the caller. Admins and the user themselves get the full
 * BuildUserDto. Anyone else gets BuildPublicUserDto, which holds only the id, name, email and
 * fixed avatar fields. Preferences are a constant set returned without looking at the caller.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers.Immich;

public class ImmichUsersHandlers : ImmichHandlerBase
{
    /// <summary>
    /// No storage router is passed, because none of these handlers uses one.
    /// </summary>
    public ImmichUsersHandlers(UserManager userManager) : base(userManager, null) { }

    /// <summary>
    /// Returns the same constant preference set for every request, without an authentication check;
    /// the PUT handler reuses it as its reply.
    /// </summary>
    public async Task HandleGetMePreferencesAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new
        {
            albums = new { enabled = true, sidebarWeb = false, defaultAssetOrder = "desc" },
            cast = new { gCastEnabled = false },
            download = new { archiveSize = 4294967296L, includeEmbeddedVideos = false },
            emailNotifications = new { enabled = false, albumInvite = false, albumUpdate = false },
            folders = new { enabled = true, sidebarWeb = true },
            memories = new { enabled = true, duration = 30 },
            people = new { enabled = false, sidebarWeb = false },
            purchase = new { showSupportBadge = false, hideBuyButtonUntil = "1970-01-01T00:00:00.000Z" },
            ratings = new { enabled = true },
            sharedLinks = new { enabled = true, sidebarWeb = false },
            tags = new { enabled = true, sidebarWeb = true }
        });
    }
    public async Task HandleGetMeAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { ctx.Response.StatusCode = 401; await SendJson(ctx.Response, new { message = "Unauthorized", statusCode = 401, error = "Unauthorized" }); return; }
        var dto = BuildUserDto(user);
        // The DTO is serialized by hand with the shared _jsonOptions so the exact body can be
        // logged; the bytes written are those of the logged string.
        var rawBody = JsonSerializer.Serialize(dto, _jsonOptions);
        OnLog($"[USERS/ME] response={rawBody}");
        var rawBytes = System.Text.Encoding.UTF8.GetBytes(rawBody);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = rawBytes.Length;
        await ctx.Response.OutputStream.WriteAsync(rawBytes);
        ctx.Response.Close();
    }
    /// <summary>
    /// Only a Permissions value exactly equal to Admin counts.
    /// </summary>
    private static bool IsAdmin(User user) => user.Permissions == FilePermission.Admin;

    /// <summary>
    /// An admin gets full DTOs for all users. Anyone else gets a full DTO only for their own entry,
    /// matched case-insensitively by username, and public DTOs for the rest.
    /// </summary>
    private List<object> BuildVisibleUserDtos(User caller)
    {
        var allUsers = _userManager.GetAllUsers();
        if (IsAdmin(caller))
            return allUsers.Select(u => BuildUserDto(u)).ToList();
        return allUsers.Select(u =>
            u.Username.Equals(caller.Username, StringComparison.OrdinalIgnoreCase)
                ? BuildUserDto(u)
                : BuildPublicUserDto(u)).ToList();
    }
    private static object BuildPublicUserDto(User user)
    {
        // A username without '@' gets "@localhost" appended, so "user1" becomes "user1@localhost".
        // profileChangedAt is a fixed timestamp.
        var email = user.Username.Contains('@') ? user.Username : user.Username + "@localhost";
        return new Dictionary<string, object?>
        {
            ["id"]               = UsernameToUuid(user.Username),
            ["name"]             = user.Username,
            ["email"]            = email,
            ["profileImagePath"] = "",
            ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
            ["avatarColor"]      = "primary"
        };
    }

    public async Task HandleUsersAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await SendJson(ctx.Response, BuildVisibleUserDtos(user));
    }
    public async Task HandleAdminUsersAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // Authentication is checked before the admin check, so an anonymous caller gets 401 while
        // a non-admin gets 403. Admins receive the same list as HandleUsersAsync.
        if (!IsAdmin(user))
        {
            ctx.Response.StatusCode = 403;
            await SendJson(ctx.Response, new { message = "Forbidden", statusCode = 403, error = "Forbidden" });
            return;
        }
        await SendJson(ctx.Response, BuildVisibleUserDtos(user));
    }
    public async Task HandleGetUserByIdAsync(HttpListenerContext ctx)
    {
        var auth = GetAuthenticatedUser(ctx.Request);
        if (auth == null) { await Unauthorized(ctx); return; }
        var path = ctx.Request.Url?.AbsolutePath ?? "";
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The id is the third path segment when there are at least three, otherwise the second.
        // For example, "/api/users/abc" and "/users/abc" both give "abc", and a one-segment path
        // gives "".
        var targetUuid = parts.Length >= 3 ? parts[2] : parts.Length >= 2 ? parts[1] : "";
        // Each username is compared in both its UsernameToUuidStatic and UsernameToUuid forms, and
        // the first match wins.
        var target = _userManager.GetAllUsers()
            .FirstOrDefault(u => UsernameToUuidStatic(u.Username) == targetUuid || UsernameToUuid(u.Username) == targetUuid);
        if (target == null)
        {
            ctx.Response.StatusCode = 404;
            await SendJson(ctx.Response, new { error = "User not found" });
            return;
        }
        var isAdmin = IsAdmin(auth);
        var isSelf  = target.Username.Equals(auth.Username, StringComparison.OrdinalIgnoreCase);
        await SendJson(ctx.Response, (isAdmin || isSelf) ? BuildUserDto(target) : BuildPublicUserDto(target));
    }

    public async Task HandleUpdateMeAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // The body is read up to 64 KB and thrown away, and any read error is ignored. The reply
        // is the caller's current DTO, with nothing from the body applied.
        try { using var sr = new System.IO.StreamReader(HttpHelpers.OpenBoundedBody(ctx.Request, 64*1024), System.Text.Encoding.UTF8); await sr.ReadToEndAsync(); } catch { }
        await SendJson(ctx.Response, BuildUserDto(user));
    }
    public async Task HandleUserOnboardingAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // POST gets 204 with an empty body; any other method gets isOnboarded true.
        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        if (method == "POST")
        {
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }
        else
        {
            await SendJson(ctx.Response, new { isOnboarded = true });
        }
    }
    public async Task HandleUserPreferencesPutAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        // The request body is never read, so the reply is always the constant preference set.
        await HandleGetMePreferencesAsync(ctx);
    }
}
