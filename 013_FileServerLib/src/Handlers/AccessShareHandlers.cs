using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Per-folder user sharing: "share this folder with user X".
///
/// These endpoints decide nothing about who may read. They manage grants, and
/// grants are read back at access time by PathPermissionService.
///
/// Granting and listing the grants on a folder need Share on that folder.
/// Revoking is allowed to the user a folder was shared with, the user who
/// granted it, or anyone who holds Share on that folder. The grant request
/// itself needs no name - the caller's own session is the granter.
/// </summary>
public class AccessShareHandlers
{
    private readonly SharedAccessService _shares;
    private readonly UserManager _users;
    private readonly FileSystemService _files;
    private readonly PathPermissionService _rbac;
    /// <summary>
    /// Optional, so activity recording is skipped when no FileHandlers is supplied.
    /// </summary>
    private readonly FileHandlers? _fileHandlers;

    public event EventHandler<string>? LogMessage;

    public AccessShareHandlers(SharedAccessService shares, UserManager users, FileSystemService files,
        PathPermissionService rbac, FileHandlers? fileHandlers = null)
    {
        _shares = shares;
        _users = users;
        _files = files;
        _rbac = rbac;
        _fileHandlers = fileHandlers;
    }

    private void Log(string message) => LogMessage?.Invoke(this, message);

    private static string Safe(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var clean = new string(value.Where(c => !char.IsControl(c)).ToArray());
        // Control characters are stripped so a value containing a newline cannot start a new log
        // line. The result is then cut to 64 characters.
        return clean.Length <= 64 ? clean : clean[..64];
    }

    private static async Task FailAsync(HttpListenerContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
    }

    /// <summary>The account behind the session. Anonymous gets nothing: a
    /// shared folder is reached as its grantee, never as "whoever is logged in".</summary>
    private User? RealUser(User? currentUser)
    {
        // Compared ignoring case, so "Anonymous" is refused as well.
        if (currentUser == null || string.Equals(currentUser.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
            return null;
        // Take the current record rather than the one on the session.
        return _users.GetUser(currentUser.Username);
    }

    private static readonly FilePermission[] ListedFlags =
    {
        FilePermission.View, FilePermission.Download, FilePermission.Upload,
        FilePermission.CreateFolder, FilePermission.Rename, FilePermission.Delete
    };

    private static List<string> Names(FilePermission flags)
    {
        // Output follows ListedFlags order, and any other bit (Share, for one) is silently left
        // out of the names.
        return ListedFlags.Where(f => flags.HasFlag(f)).Select(f => f.ToString()).ToList();
    }

    private static string NameOf(string path)
    {
        var slash = path.LastIndexOf('/');
        // "/a/b" gives "b". A trailing slash or no slash returns the path unchanged, e.g. "/a/"
        // stays "/a/".
        return slash >= 0 && slash < path.Length - 1 ? path[(slash + 1)..] : path;
    }

    private object Project(SharedAccessGrant grant, string? viewedPath = null)
    {
        var active = _shares.IsEffective(grant, out _);
        return new
        {
            id = grant.Id,
            path = grant.Path,
            name = NameOf(grant.Path),
            username = grant.Username,
            grantedBy = grant.GrantedBy,
            permissions = Names(grant.Permissions),
            createdUtc = grant.CreatedUtc,
            expiresUtc = grant.ExpiresUtc,
            // Only present when asking about one folder: a grant made on a
            // parent still reaches this one, so the UI has to say so.
            inherited = viewedPath != null
                        && !string.Equals(grant.Path, viewedPath, StringComparison.OrdinalIgnoreCase),
            active,
            expired = grant.ExpiresUtc.HasValue && grant.ExpiresUtc.Value <= DateTime.UtcNow
        };
    }

    // --- parsing ---------------------------------------------------------

    /// <summary>Accepts either an array of flag names ["View","Download"] or a
    /// comma-separated string. A number is taken as the raw bit mask, for API
    /// callers that prefer it. Null means nothing usable was given.</summary>
    private static FilePermission? ParsePermissions(JsonElement? element)
    {
        if (element is not { } el) return null;
        var flags = FilePermission.None;
        switch (el.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                {
                    // One non-string or unknown entry rejects the whole array rather than skipping
                    // it. An empty array returns None, which the caller refuses.
                    if (item.ValueKind != JsonValueKind.String) return null;
                    if (!TryParseNames(item.GetString(), out var one)) return null;
                    flags |= one;
                }
                return flags;
            case JsonValueKind.String:
                return TryParseNames(el.GetString(), out flags) ? flags : (FilePermission?)null;
            case JsonValueKind.Number:
                // Not range-checked here. Stray bits are caught by the mask check in
                // HandleGrantAsync, and a non-integer such as 1.5 gives null.
                return el.TryGetInt32(out var raw) ? (FilePermission)raw : (FilePermission?)null;
            default:
                return null;
        }
    }

    private static bool TryParseNames(string? text, out FilePermission flags)
    {
        flags = FilePermission.None;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // "View,,Download" drops the empty entry. " , " yields no entries and returns true with
        // None, which the caller then refuses.
        foreach (var name in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Enum.TryParse also accepts numeric text such as "3", and any member name, so this is
            // not limited to the listed flags.
            if (!Enum.TryParse<FilePermission>(name, ignoreCase: true, out var one)) return false;
            flags |= one;
        }
        return true;
    }

    // --- endpoints -------------------------------------------------------

    public sealed class GrantRequest
    {
        public string? Path { get; set; }
        public string? Username { get; set; }
        public JsonElement? Permissions { get; set; }
        public int? ExpiresInDays { get; set; }
    }

    public async Task HandleGrantAsync(HttpListenerContext context, User? currentUser)
    {
        // The caller's session is the granter.
        var granter = RealUser(currentUser);
        if (granter == null)
        {
            await FailAsync(context, 403, "Sharing with users needs a signed-in account");
            return;
        }

        GrantRequest? request;
        try { request = await HttpHelpers.ReadJsonAsync<GrantRequest>(context.Request); }
        catch (JsonException) { await FailAsync(context, 400, "Invalid JSON"); return; }

        if (request == null || string.IsNullOrWhiteSpace(request.Path) || string.IsNullOrWhiteSpace(request.Username))
        {
            await FailAsync(context, 400, "path and username are required");
            return;
        }

        // Granting needs Share on the folder.
        var canonicalPath = RequestAccess.Require(request.Path, FilePermission.Share);

        // Must run before the split below: "/" splits into no segments, so taking [0] would throw.
        if (canonicalPath == "/")
        {
            await FailAsync(context, 400, "The root folder cannot be shared with a user");
            return;
        }
        // Private folders are personal and are not shared out.
        var firstSegment = canonicalPath.Split('/', StringSplitOptions.RemoveEmptyEntries)[0];
        // Only the first segment is tested, so anything beneath a private folder is refused too,
        // e.g. "/__private_x/docs" gives "__private_x".
        if (firstSegment.StartsWith("__private_", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(context, 400, "Private folders cannot be shared");
            return;
        }

        var item = _files.GetFileInfo(canonicalPath);
        if (item == null) { await FailAsync(context, 404, "Folder not found"); return; }
        if (!item.IsDirectory)
        {
            await FailAsync(context, 400, "Only folders can be shared with a user");
            return;
        }

        var grantee = _users.GetUser(request.Username.Trim());
        if (grantee == null || !grantee.IsActive
                            || string.Equals(grantee.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(context, 404, "User not found or cannot receive shares");
            return;
        }
        // Ordinal, unlike the case-insensitive anonymous check, so it relies on GetUser returning
        // the stored spelling of the name.
        if (string.Equals(grantee.Username, granter.Username, StringComparison.Ordinal))
        {
            await FailAsync(context, 400, "You cannot share a folder with yourself");
            return;
        }

        var requested = ParsePermissions(request.Permissions);
        // Omitted, unreadable or empty permissions are refused.
        if (requested == null || requested == FilePermission.None)
        {
            await FailAsync(context, 400, "permissions must name at least one of View, Download, Upload, CreateFolder, Rename, Delete");
            return;
        }

        // Sharing is not a way to hand over what cannot be shared at all:
        // any bit outside the six shareable ones is refused.
        var forbidden = requested.Value & ~(FilePermission)0x3F;
        // A raw number or a name such as Share parses without complaint, so this mask check is
        // what holds a grant to the six listed flags.
        if (forbidden != FilePermission.None)
        {
            await FailAsync(context, 400, "These permissions cannot be shared: " + forbidden);
            return;
        }
        // Everything else is checked against what the granter may already do here.
        var granterHas = _rbac.Resolve(granter, canonicalPath);
        // Example: the granter resolves to View|Download and asks for View|Upload, which leaves
        // Upload and gets a 403.
        var beyondGranter = requested.Value & ~granterHas;
        if (beyondGranter != FilePermission.None)
        {
            await FailAsync(context, 403, "You cannot grant permissions you do not have: " + beyondGranter);
            return;
        }

        SharedAccessGrant grant;
        try
        {
            // ArgumentException is treated as bad input (400) and InvalidOperationException as a
            // server failure (500). Nothing is logged or recorded when either is thrown.
            grant = _shares.Grant(granter, canonicalPath, grantee, requested.Value, request.ExpiresInDays);
        }
        catch (ArgumentException ex) { await FailAsync(context, 400, ex.Message); return; }
        catch (InvalidOperationException ex) { await FailAsync(context, 500, ex.Message); return; }

        Log($"[Sharing] folder shared path={Safe(canonicalPath)} with={Safe(grantee.Username)} permissions={grant.Permissions} by={Safe(granter.Username)}");
        // Both this line and the log use grant.Permissions, the value the service stored, rather
        // than the parsed request.
        _fileHandlers?.RecordExternalActivity("share-user", canonicalPath, $"{grantee.Username}: {string.Join(", ", Names(grant.Permissions))}", granter.Username);
        var resolved = _rbac.Resolve(grantee, canonicalPath);
        // Reports only the rights the grantee actually ends up with here. A right in the grant
        // that Resolve does not return for the grantee is left out of the list.
        var effective = resolved & grant.Permissions;
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            grant = Project(grant),
            permissions = Names(effective)
        }, "Folder shared"));
    }

    public sealed class RevokeRequest
    {
        public string? Id { get; set; }
        public string? Path { get; set; }
        public string? Username { get; set; }
    }

    public async Task HandleRevokeAsync(HttpListenerContext context, User? currentUser)
    {
        // The caller's account, from the session.
        var me = RealUser(currentUser);
        if (me == null)
        {
            await FailAsync(context, 403, "Sharing with users needs a signed-in account");
            return;
        }

        RevokeRequest? request;
        try { request = await HttpHelpers.ReadJsonAsync<RevokeRequest>(context.Request); }
        catch (JsonException) { await FailAsync(context, 400, "Invalid JSON"); return; }

        if (request == null || (string.IsNullOrWhiteSpace(request.Id)
            && (string.IsNullOrWhiteSpace(request.Path) || string.IsNullOrWhiteSpace(request.Username))))
        {
            await FailAsync(context, 400, "id, or path and username, is required");
            return;
        }

        // The grants to remove. By id, which is what the UI has in hand,
        // or by path and user.
        List<SharedAccessGrant> targets;
        if (!string.IsNullOrWhiteSpace(request.Id))
        {
            // A trimmed id that matches nothing leaves the list empty and leads to the 404 below.
            targets = _shares.Get(request.Id.Trim()) is { } found ? new List<SharedAccessGrant> { found } : new List<SharedAccessGrant>();
        }
        else
        {
            // A path that does not normalise gives no targets and so a 404. No Share check here,
            // because each grant is checked in MayRevoke.
            var canonical = PathGuard.NormalizeRelative(request.Path);
            var username = request.Username!.Trim();
            // Only grants made on exactly this folder for this user.
            targets = canonical == null
                ? new List<SharedAccessGrant>()
                : _shares.ForPath(canonical).Where(g =>
                    string.Equals(g.Path, canonical, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(g.Username, username, StringComparison.Ordinal)).ToList();
        }

        // 404 only when nothing matched. A match that is refused, or that Revoke reports as not
        // removed, falls through to the 403 below.
        if (targets.Count == 0)
        {
            await FailAsync(context, 404, "Share not found");
            return;
        }

        var revoked = 0;
        foreach (var grant in targets)
        {
            if (!MayRevoke(me, grant)) continue;
            if (_shares.Revoke(grant.Id))
            {
                revoked++;
                Log($"[Sharing] share revoked path={Safe(grant.Path)} from={Safe(grant.Username)} by={Safe(me.Username)}");
                _fileHandlers?.RecordExternalActivity("unshare-user", grant.Path, grant.Username, me.Username);
            }
        }

        if (revoked == 0)
        {
            await FailAsync(context, 403, "You are not allowed to revoke this share");
            return;
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { revoked }, "Share revoked"));
    }

    /// <summary>Who may take a grant back: the person it was shared with, the
    /// person who made it, or anyone who holds Share on that folder.</summary>
    private static bool MayRevoke(User me, SharedAccessGrant grant)
    {
        if (string.Equals(grant.Username, me.Username, StringComparison.Ordinal)) return true;
        if (string.Equals(grant.GrantedBy, me.Username, StringComparison.Ordinal)) return true;

        // Require signals refusal by throwing, so it is turned into false here. That way one grant
        // the caller may not touch does not abort the others in the loop.
        try
        {
            RequestAccess.Require(grant.Path, FilePermission.Share);
            return true;
        }
        catch (RequestRejectedException)
        {
            return false;
        }
    }

    /// <summary>The grants on one folder, effective and expired ones included,
    /// so the Files view can show who a folder has been shared with. Needs
    /// Share on that folder.</summary>
    public async Task HandleForPathAsync(HttpListenerContext context, User? currentUser)
    {
        if (RealUser(currentUser) == null)
        {
            await FailAsync(context, 403, "Sharing with users needs a signed-in account");
            return;
        }

        // Returns the canonical path. It is used both for the lookup and for the inherited flag,
        // so the comparison is made against the same spelling the grants use.
        var path = RequestAccess.Require(context.Request.QueryString["path"], FilePermission.Share);

        // Every grant whose tree contains this folder: one made on it, and
        // ones made on an ancestor, which equally reach it.
        var grants = _shares.ForPath(path).OrderBy(g => g.Path.Length)
            .ThenBy(g => g.Username, StringComparer.OrdinalIgnoreCase)
            .Select(g => Project(g, path)).ToList();

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { path, grants }));
    }

    /// <summary>Folders shared with the current account and still effective.
    /// Drives its own section of the Files view.</summary>
    public async Task HandleSharedWithMeAsync(HttpListenerContext context, User? currentUser)
    {
        var me = RealUser(currentUser);
        if (me == null)
        {
            // Nothing is shared with an anonymous caller.
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { grants = new List<object>() }));
            return;
        }

        var grants = new List<object>();
        foreach (var grant in _shares.SharedWith(me.Username).OrderBy(g => g.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Expired grants are dropped, and so are grants whose folder no longer exists or is no
            // longer a directory.
            if (!_shares.IsEffective(grant, out _)) continue;
            var item = _files.GetFileInfo(grant.Path);
            if (item == null || !item.IsDirectory) continue;
            grants.Add(Project(grant));
        }

        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new { grants }));
    }
}
