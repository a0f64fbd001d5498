/*
 * Serves the album endpoints of an Immich-style API over HttpListener: creating and listing
 * albums, adding assets to several albums at once, and, for a single album id, sharing, member
 * role changes, member removal, adding and removing assets, deletion, metadata updates and the
 * cached read. Each public handler authenticates first and answers unauthorized when no user is
 * found. It then reads a JSON body, and read or parse failures are swallowed so missing fields
 * fall back to defaults. Albums are AlbumMeta objects loaded and saved through the asset service.
 * Each mutation edits the loaded object, and most stamp UpdatedAt before saving it back. Incoming
 * asset ids are narrowed by FilterShareableAssetIdsAsync, and ParseStringArray with
 * AddMissingAlbumAssetIds keeps album asset lists free of duplicates.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileServerLib.Services;
using FileServerLib.Models;
using FileServerLib.Handlers.Immich;
using FileServerLib.Http;

namespace FileServerLib.Handlers;

/// <summary>
/// Album endpoints: /api/albums
/// </summary>
public sealed class ImmichAlbumsHandlers : ImmichCompatHandlerBase
{
    /// <summary>
    /// Passes every dependency straight to the shared base; the _assetService, _userManager and
    /// _state members used below are inherited from it.
    /// </summary>
    public ImmichAlbumsHandlers(
        MobileAssetService assetService,
        UserManager userManager,
        string rootDirectory,
        StorageRouter router,
        FfmpegService ffmpegService,
        MemoryPressureService memoryPressureService,
        TagService tagService,
        ImmichCompatState state)
        : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state)
    { }

    /// <summary>
    /// Merges the ids from each named array property, in the order the names are given, into one
    /// list that keeps first-seen order and has no ordinal duplicates. Elements may be plain
    /// strings or objects carrying "id" (tried first) or "assetId"; other kinds and blank values
    /// are skipped. Example: {assetIds:["a","b"], assets:[{id:"b"},{assetId:"c"}]} yields a, b, c.
    /// A non-string id makes GetString throw, and every caller's catch then keeps its own empty
    /// list.
    /// </summary>
    private static List<string> ParseStringArray(JsonElement root, params string[] propertyNames)
    {
        var ids = new List<string>();
        // Ordinal comparison means ids that differ only by case are kept as separate entries.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var propertyName in propertyNames)
        {
            // Missing or non-array properties are skipped rather than failing the parse, so
            // callers can offer alternative property names.
            if (!root.TryGetProperty(propertyName, out var arr) || arr.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var item in arr.EnumerateArray())
            {
                var value = item.ValueKind switch
                {
                    JsonValueKind.Object => item.TryGetProperty("id", out var idProp)
                        ? idProp.GetString()
                        : item.TryGetProperty("assetId", out var assetIdProp)
                            ? assetIdProp.GetString()
                            : null,
                    JsonValueKind.String => item.GetString(),
                    _ => null
                };

                // seen.Add returns false for a repeat, so this one check both drops the duplicate
                // and records the new value.
                if (!string.IsNullOrWhiteSpace(value) && seen.Add(value))
                    ids.Add(value);
            }
        }

        return ids;
    }

    /// <summary>
    /// Appends each non-blank id that is not already in the album, keeping the incoming order, and
    /// returns how many were appended. Callers use a zero count to skip saving. The set is seeded
    /// from the existing list and grows as ids are added, so repeats inside assetIds are caught
    /// too. Example: album [a,b] plus [b,c,c] appends only c and returns 1.
    /// </summary>
    private static int AddMissingAlbumAssetIds(AlbumMeta album, IEnumerable<string> assetIds)
    {
        var existing = new HashSet<string>(album.AssetIds, StringComparer.Ordinal);
        var addedCount = 0;
        foreach (var assetId in assetIds)
        {
            if (string.IsNullOrWhiteSpace(assetId) || !existing.Add(assetId))
                continue;

            album.AssetIds.Add(assetId);
            addedCount++;
        }

        return addedCount;
    }

    /// <summary>
    /// Handles POST (create) and GET (list) on the album collection; any method other than POST
    /// falls through to listing.
    /// </summary>
    public async Task HandleListAlbumsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // POST /api/albums — create album
        if (ctx.Request.HttpMethod.ToUpperInvariant() == "POST")
        {
            // An unreadable body leaves the empty string, which JsonDocument.Parse rejects. The
            // album is then created with the default name, an empty description and no assets.
            string body = "";
            try { using var reader = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); body = await reader.ReadToEndAsync(); }
            catch { }

            string albumName = "New Album";
            string description = "";
            var assetIds = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("albumName", out var anProp)) albumName = anProp.GetString() ?? albumName;
                if (doc.RootElement.TryGetProperty("description", out var descProp)) description = descProp.GetString() ?? "";
                assetIds = ParseStringArray(doc.RootElement, "assetIds", "assets");
            }
            catch { }

            // The id is a fresh GUID, and the owner is stored as the internal username rather than
            // the UUID form used in DTOs.
            var album = new AlbumMeta
            {
                Id = Guid.NewGuid().ToString(),
                OwnerId = user.Username,
                AlbumName = albumName,
                Description = description
            };
            // createdAlbum refers to the same object as album, so the ids added below are visible
            // through both names.
            var createdAlbum = album;

            // Only ids the caller may share are kept; the others are dropped silently instead of
            // failing the request.
            var shareableAssetIds = await FilterShareableAssetIdsAsync(user, assetIds);
            AddMissingAlbumAssetIds(createdAlbum, shareableAssetIds);
            // The first kept asset becomes the cover. With no assets, neither the thumbnail nor
            // UpdatedAt is set here.
            if (album.AssetIds.Count > 0)
            {
                album.ThumbnailAssetId = album.AssetIds[0];
                album.UpdatedAt = DateTime.UtcNow;
            }

            await _assetService.SaveAlbumAsync(album);
            var createOwnerDtoId = UsernameToUuid(user.Username);

            // The status is set before SendJson writes the body, because HttpListener headers
            // cannot change once output has started.
            ctx.Response.StatusCode = 201;
            OnLog($"[ALBUMS] POST createAlbum name={albumName} id={album.Id} assets={album.AssetIds.Count}");
            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(
                createdAlbum,
                createOwnerDtoId,
                await BuildAlbumAssetDtosAsync(album.AssetIds),
                user.Username,
                assetCountOverride: album.AssetIds.Count));
            return;
        }

        // GET /api/albums — list albums
        var sharedParam = ctx.Request.QueryString["shared"];
        var isSharedParam = ctx.Request.QueryString["isShared"];
        var isOwnedParam = ctx.Request.QueryString["isOwned"];
        var assetIdParam = ctx.Request.QueryString["assetId"];

        // A share entry may store the caller as a username or as either UUID form, so all three
        // are compared.
        string userUuid = UsernameToUuid(user.Username);
        string userUuidStatic = UsernameToUuidStatic(user.Username);
        var allAlbums = await _assetService.ListAlbumsAsync();
        // Visible albums are those the caller owns or that are shared with them; the query filters
        // below only narrow this set.
        var albums = allAlbums.Where(a =>
            a.OwnerId == user.Username ||
            a.SharedWith.Any(s => s.UserId == user.Username || s.UserId == userUuid || s.UserId == userUuidStatic)
        ).ToList();

        // Filters follow a fixed precedence: assetId overrides isShared and isOwned, and those
        // override the legacy shared flag. Values other than "true" or "false" apply no filter.
        if (!string.IsNullOrEmpty(assetIdParam))
        {
            // Only albums containing this specific asset
            albums = albums.Where(a => a.AssetIds.Contains(assetIdParam)).ToList();
        }
        else if (!string.IsNullOrEmpty(isSharedParam) || !string.IsNullOrEmpty(isOwnedParam))
        {
            // isOwned and isShared combine when both are given. For example,
            // isOwned=true&isShared=true keeps owned albums that have at least one share entry.
            if (isOwnedParam == "true")
            {
                // Only albums owned by user
                albums = albums.Where(a => a.OwnerId == user.Username).ToList();
            }
            else if (isOwnedParam == "false")
            {
                // Only albums not owned by user
                albums = albums.Where(a => a.OwnerId != user.Username).ToList();
            }

            if (isSharedParam == "true")
            {
                // Only albums shared with this user
                albums = albums.Where(a => a.SharedWith.Count > 0 || a.OwnerId != user.Username).ToList();
            }
            else if (isSharedParam == "false")
            {
                // Only albums NOT shared (owned by user, no shared-with)
                albums = albums.Where(a => a.OwnerId == user.Username && a.SharedWith.Count == 0).ToList();
            }
        }
        else if (sharedParam == "true")
        {
            // Same rule as isShared=true: an album counts as shared when it has any share entry or
            // belongs to someone else.
            albums = albums.Where(a => a.SharedWith.Count > 0 || a.OwnerId != user.Username).ToList();
        }
        else if (sharedParam == "false")
        {
            albums = albums.Where(a => a.OwnerId == user.Username && a.SharedWith.Count == 0).ToList();
        }

        // List entries pass null for assets, so no per-asset lookup happens; the count comes from
        // the stored id list.
        var dtos = new List<object>();
        foreach (var a in albums)
        {
            var dtoOwnerId = UsernameToUuid(a.OwnerId);
            dtos.Add(BuildAlbumDto(a, dtoOwnerId, null, user.Username, assetCountOverride: a.AssetIds.Count));
        }
        OnLog($"[ALBUMS] GET user={user.Username} total={allAlbums.Count} filtered={albums.Count} shared={sharedParam ?? "null"} isShared={isSharedParam ?? "null"} isOwned={isOwnedParam ?? "null"}");
        await ImmichHandlerBase.SendJson(ctx.Response, dtos);
    }

    /// <summary>
    /// Adds the same asset set to several albums. Albums that are missing, or where the caller has
    /// no upload right, are skipped without error, and the reply reports success either way.
    /// </summary>
    public async Task HandleAddAssetsToAlbumsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        if (!string.Equals(ctx.Request.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        string body = "";
        try { using var reader = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); body = await reader.ReadToEndAsync(); }
        catch { }

        var albumIds = new List<string>();
        var assetIds = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            albumIds = ParseStringArray(doc.RootElement, "albumIds");
            assetIds = ParseStringArray(doc.RootElement, "assetIds", "assets");
        }
        catch { }

        // Both lists must be non-empty. A malformed body also ends up here, because a parse error
        // leaves both lists empty.
        if (albumIds.Count == 0 || assetIds.Count == 0)
        {
            ctx.Response.StatusCode = 400;
            await ImmichHandlerBase.SendJson(ctx.Response, new { success = false, error = "albumIds and assetIds are required" });
            return;
        }

        var uuid = UsernameToUuid(user.Username);
        var uuidStatic = UsernameToUuidStatic(user.Username);

        // Filtering happens once, before the loop, so every album receives the same checked ids.
        var shareableAssetIds = await FilterShareableAssetIdsAsync(user, assetIds);
        foreach (var albumId in albumIds)
        {
            var album = await _assetService.GetAlbumAsync(albumId);
            if (album == null) continue;

            // Looks up the caller's share under any of the three identity forms; a null share
            // blocks non-owners through the CanUpload check.
            var share = album.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == uuidStatic);

            // Album owner can always add. Shared members need editor/upload permission.
            if (album.OwnerId != user.Username && share?.CanUpload != true)
                continue;

            var added = AddMissingAlbumAssetIds(album, shareableAssetIds);
            var changed = false;
            // A thumbnail is assigned only when none is set, so an existing cover choice survives
            // new additions.
            if (album.AssetIds.Count > 0 && string.IsNullOrWhiteSpace(album.ThumbnailAssetId))
            {
                album.ThumbnailAssetId = album.AssetIds[0];
                changed = true;
            }

            // The album is saved only when something changed, so re-adding assets already present
            // does not move UpdatedAt.
            if (added > 0 || changed)
            {
                album.UpdatedAt = DateTime.UtcNow;
                await _assetService.SaveAlbumAsync(album);
            }
        }

        await ImmichHandlerBase.SendJson(ctx.Response, new { success = true, error = (object?)null });
    }

    /// <summary>
    /// Dispatches every request under /api/albums/{id} by method and lowercased path, checking
    /// branches in a fixed order. Sub-resource routes (users, user/{id}, assets) are matched before
    /// the bare PUT, PATCH and DELETE branches, so those general branches only see requests without
    /// those segments. Whatever reaches the end is handled as a read.
    /// </summary>
    public async Task HandleGetAlbumAsync(HttpListenerContext ctx, string id)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        // The path is lowercased for matching, so any user id taken from it below is lowercase as
        // well.
        var rawUrl = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "";
        var uuid = UsernameToUuid(user.Username);

        // ─── Album Permissions: PUT /api/albums/{id}/users ───────────────────────
        if (method == "PUT" && rawUrl.Contains("/users"))
        {
            // Only the owner may change sharing. A missing album gets 404 and a non-owner gets
            // 403.
            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            if (album.OwnerId != user.Username) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Only the album owner can share it" }); return; }

            string putBody = "";
            try { using var r = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); putBody = await r.ReadToEndAsync(); } catch { }
            // Any parse or type error in this block, such as albumUsers not being an array or a
            // non-boolean flag, skips the save and returns 400.
            try
            {
                // In the albumUsers form, each entry names a user by UUID or username and gives a
                // role that defaults to editor.
                var allUsersForPut = _userManager.GetAllUsers();
                using var pdoc = JsonDocument.Parse(putBody);
                if (pdoc.RootElement.TryGetProperty("albumUsers", out var albumUsers))
                {
                    foreach (var au in albumUsers.EnumerateArray())
                    {
                        var targetUuid = au.TryGetProperty("userId", out var uidProp) ? uidProp.GetString() ?? "" : "";
                        var role = au.TryGetProperty("role", out var rp) ? rp.GetString() ?? "editor" : "editor";
                        // Resolve UUID to internal username
                        var resolvedUsername = allUsersForPut.FirstOrDefault(u =>
                            UsernameToUuid(u.Username) == targetUuid ||
                            UsernameToUuidStatic(u.Username) == targetUuid
                        )?.Username ?? allUsersForPut.FirstOrDefault(u =>
                            u.Username.Equals(targetUuid, StringComparison.OrdinalIgnoreCase)
                        )?.Username ?? targetUuid;
                        // The owner is never added as a member. An id that matches no user falls
                        // back to its raw value, so a share can be stored for it as given.
                        if (!string.IsNullOrWhiteSpace(resolvedUsername) && resolvedUsername != user.Username)
                        {
                            // An existing entry is reused, removed and re-added, so one member
                            // never has two entries and the updated one moves to the end of the
                            // list. Editor grants upload and edit; this form always clears delete.
                            var existing = album.SharedWith.FirstOrDefault(s => s.UserId == resolvedUsername) ?? new AlbumShare { UserId = resolvedUsername };
                            existing.Role = role;
                            existing.CanUpload = role == "editor";
                            existing.CanEdit = role == "editor";
                            existing.CanDelete = false;
                            album.SharedWith.RemoveAll(s => s.UserId == resolvedUsername);
                            album.SharedWith.Add(existing);
                        }
                    }
                }
                else
                {
                    // Single user share legacy format: { userId: ..., canUpload: ..., canEdit: ..., canDelete: ... }
                    var targetUser2 = pdoc.RootElement.TryGetProperty("userId", out var sp) ? sp.GetString() ?? "" : "";
                    // Legacy form: only the flags present in the body are changed, so a partial
                    // update keeps the others. The role is then derived from the flags, e.g.
                    // canUpload=false and canEdit=true gives editor, while all false gives viewer.
                    var resolvedUsername2 = allUsersForPut.FirstOrDefault(u =>
                        UsernameToUuid(u.Username) == targetUser2 ||
                        UsernameToUuidStatic(u.Username) == targetUser2
                    )?.Username ?? allUsersForPut.FirstOrDefault(u =>
                        u.Username.Equals(targetUser2, StringComparison.OrdinalIgnoreCase)
                    )?.Username ?? targetUser2;
                    if (!string.IsNullOrWhiteSpace(resolvedUsername2) && resolvedUsername2 != user.Username)
                    {
                        var existing = album.SharedWith.FirstOrDefault(s => s.UserId == resolvedUsername2) ?? new AlbumShare { UserId = resolvedUsername2 };
                        if (pdoc.RootElement.TryGetProperty("canUpload", out var cu)) existing.CanUpload = cu.GetBoolean();
                        if (pdoc.RootElement.TryGetProperty("canEdit", out var ce)) existing.CanEdit = ce.GetBoolean();
                        if (pdoc.RootElement.TryGetProperty("canDelete", out var cd)) existing.CanDelete = cd.GetBoolean();
                        existing.Role = existing.CanUpload || existing.CanEdit ? "editor" : "viewer";
                        album.SharedWith.RemoveAll(s => s.UserId == resolvedUsername2);
                        album.SharedWith.Add(existing);
                    }
                }
                // The album is saved even when no entry changed, so UpdatedAt moves on every
                // request that parses.
                album.UpdatedAt = DateTime.UtcNow;
                await _assetService.SaveAlbumAsync(album);
            }
            catch (Exception) { ctx.Response.StatusCode = 400; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Invalid request body" }); return; }

            // The owner's UUID form goes into the DTO, and the reply carries full asset DTOs so
            // the client sees the updated sharing state.
            var ownerDtoIdPut = UsernameToUuid(album.OwnerId);
            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(
                album,
                ownerDtoIdPut,
                await BuildAlbumAssetDtosAsync(album.AssetIds),
                user.Username,
                assetCountOverride: album.AssetIds.Count));
            return;
        }

        // ─── Album Permissions: PATCH /api/albums/{id}/user/{userId} ────────────
        if (method == "PATCH" && (rawUrl.Contains("/user/") || rawUrl.Contains("/users/")))
        {
            // Only the owner may change a member's role. A missing album gets 404 and a non-owner
            // gets 403.
            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            if (album.OwnerId != user.Username) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Forbidden" }); return; }

            // The target is the segment right after the first "user" or "users" segment, e.g.
            // /api/albums/x/user/abc gives abc. A path that ends at that segment gives an empty
            // target.
            var patchParts = rawUrl.Split('/');
            int patchUserIdx = -1;
            for (int pi = 0; pi < patchParts.Length; pi++) if (patchParts[pi] == "user" || patchParts[pi] == "users") { patchUserIdx = pi; break; }
            var targetUuidPatch = patchUserIdx >= 0 && patchUserIdx + 1 < patchParts.Length ? patchParts[patchUserIdx + 1] : "";
            var allUsersForPatch = _userManager.GetAllUsers();
            // Either UUID form resolves first, then a case-insensitive username match; any other
            // value is used as the username directly.
            var targetUsernamePatch = allUsersForPatch.FirstOrDefault(u => UsernameToUuid(u.Username) == targetUuidPatch || UsernameToUuidStatic(u.Username) == targetUuidPatch)?.Username
                ?? allUsersForPatch.FirstOrDefault(u => u.Username.Equals(targetUuidPatch, StringComparison.OrdinalIgnoreCase))?.Username
                ?? targetUuidPatch;
            // Only an existing member can be patched. The lookup uses the resolved username, so an
            // unresolved id must equal a stored UserId exactly.
            var targetShare = album.SharedWith.FirstOrDefault(s => s.UserId == targetUsernamePatch);
            if (targetShare == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "User not in album" }); return; }

            string patchBody = "";
            try { using var r = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); patchBody = await r.ReadToEndAsync(); } catch { }
            try
            {
                using var pdoc = JsonDocument.Parse(patchBody);
                // Only role is read. Editor grants upload and edit, any other value clears both,
                // and CanDelete is left as it was. A body that fails to parse changes nothing, yet
                // the album is still saved.
                if (pdoc.RootElement.TryGetProperty("role", out var roleProp))
                {
                    var newRole = roleProp.GetString() ?? "viewer";
                    targetShare.Role = newRole;
                    targetShare.CanUpload = newRole == "editor";
                    targetShare.CanEdit = newRole == "editor";
                }
            }
            catch { }

            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);
            // When the target is not a known user, the reply falls back to an object holding only
            // the id taken from the path.
            var targetUserObjPatch = allUsersForPatch.FirstOrDefault(u => u.Username == targetUsernamePatch);
            await ImmichHandlerBase.SendJson(ctx.Response, new Dictionary<string, object?>
            {
                ["role"] = targetShare.Role,
                ["user"] = targetUserObjPatch != null ? ImmichHandlerBase.BuildUserDto(targetUserObjPatch) : (object)new { id = targetUuidPatch }
            });
            return;
        }

        // ─── Album Permissions: DELETE /api/albums/{id}/user/{userId} ───────────
        if (method == "DELETE" && (rawUrl.Contains("/user/") || rawUrl.Contains("/users/")))
        {
            // The target user comes from the segment after "user" or "users", using the same
            // parsing as the PATCH branch.
            var parts = rawUrl.Split('/');
            int userIdx = -1;
            for (int pi = 0; pi < parts.Length; pi++) if (parts[pi] == "user" || parts[pi] == "users") { userIdx = pi; break; }
            var targetUuidOrName = userIdx >= 0 && userIdx + 1 < parts.Length ? parts[userIdx + 1] : "";
            var allUsersForDelete = _userManager.GetAllUsers();
            // Either UUID form resolves first, then a case-insensitive username match; any other
            // value is used as the username directly.
            var targetUserDel = allUsersForDelete.FirstOrDefault(u => UsernameToUuid(u.Username) == targetUuidOrName || UsernameToUuidStatic(u.Username) == targetUuidOrName)?.Username
                ?? allUsersForDelete.FirstOrDefault(u => u.Username.Equals(targetUuidOrName, StringComparison.OrdinalIgnoreCase))?.Username
                ?? targetUuidOrName;

            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            // The owner may remove anyone, and a member may remove themselves. For example, a
            // member leaving passes their own UUID, which resolves to their username and passes
            // this check.
            if (album.OwnerId != user.Username && user.Username != targetUserDel)
            { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Forbidden" }); return; }

            // Removing a user who has no entry still saves the album and returns 204.
            album.SharedWith.RemoveAll(s => s.UserId == targetUserDel);
            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // ─── Add Assets to Album via body: PUT /api/albums/{id}/assets ────────────
        if (method == "PUT" && rawUrl.Contains("/assets"))
        {
            // The asset ids come from the ids, assetIds or assets property, merged by
            // ParseStringArray.
            string body = "";
            try { using var reader = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); body = await reader.ReadToEndAsync(); } catch { }

            // Body: { "ids": ["assetId", ...] } (also accepts "assetIds" / "assets")
            var addIds = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                addIds = ParseStringArray(doc.RootElement, "ids", "assetIds", "assets");
            }
            catch { }

            // A missing album, or a caller without ownership or upload rights, leaves
            // shareableForAlbum empty. Every requested id is then reported as no_permission, and
            // no 404 is returned.
            var album = await _assetService.GetAlbumAsync(id);
            var share = album?.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == UsernameToUuidStatic(user.Username));
            var shareableForAlbum = new List<string>();
            if (album != null && (album.OwnerId == user.Username || share?.CanUpload == true))
            {
                shareableForAlbum = await FilterShareableAssetIdsAsync(user, addIds);
                var added = AddMissingAlbumAssetIds(album, shareableForAlbum);
                var changed = false;
                if (album.AssetIds.Count > 0 && string.IsNullOrWhiteSpace(album.ThumbnailAssetId))
                {
                    album.ThumbnailAssetId = album.AssetIds[0];
                    changed = true;
                }

                if (added > 0 || changed)
                {
                    album.UpdatedAt = DateTime.UtcNow;
                    await _assetService.SaveAlbumAsync(album);
                }
            }

            // Response: array of { id, success, error, action }
            var results = addIds.Select(aid => (object)new
            {
                // success means the id passed the permission filter, not that it was newly added,
                // so an id already in the album still reports added. This check compares
                // case-insensitively, while the filter and the album keep ids as given.
                id = aid,
                success = shareableForAlbum.Contains(aid, StringComparer.OrdinalIgnoreCase),
                error = shareableForAlbum.Contains(aid, StringComparer.OrdinalIgnoreCase) ? null : "no_permission",
                action = shareableForAlbum.Contains(aid, StringComparer.OrdinalIgnoreCase) ? "added" : null
            }).ToList();
            await ImmichHandlerBase.SendJson(ctx.Response, results);
            return;
        }

        // ─── Remove Assets from Album via body: DELETE /api/albums/{id}/assets ─────
        if (method == "DELETE" && rawUrl.Contains("/assets"))
        {
            // The asset ids to remove come only from the body's "ids" array.
            string body = "";
            try { using var reader = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); body = await reader.ReadToEndAsync(); } catch { }

            // Body: { "ids": ["assetId", ...] }
            var removeIds = new List<string>();
            try
            {
                // Only the "ids" property is read here, and null elements are skipped. A
                // non-string element stops reading at that point, but the ids collected before it
                // are still removed.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("ids", out var idsArr))
                    foreach (var idEl in idsArr.EnumerateArray())
                    { var v = idEl.GetString(); if (v != null) removeIds.Add(v); }
            }
            catch { }

            var album = await _assetService.GetAlbumAsync(id);
            var share = album?.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == UsernameToUuidStatic(user.Username));
            // Removal needs ownership or the member's CanDelete flag. Otherwise nothing changes,
            // but the reply is still an empty array.
            if (album != null && (album.OwnerId == user.Username || share?.CanDelete == true))
            {
                album.AssetIds.RemoveAll(aid => removeIds.Contains(aid));
                // If the cover was removed, the first remaining asset becomes the cover, or null
                // when the album is now empty.
                if (album.ThumbnailAssetId != null && !album.AssetIds.Contains(album.ThumbnailAssetId))
                    album.ThumbnailAssetId = album.AssetIds.FirstOrDefault();
                album.UpdatedAt = DateTime.UtcNow;
                await _assetService.SaveAlbumAsync(album);
            }
            await ImmichHandlerBase.SendJson(ctx.Response, new List<object>());
            return;
        }

        // ─── DELETE /api/albums/{id} ────────────────────────────────────────────
        if (method == "DELETE")
        {
            // A missing album also gets 403 here, not 404.
            var album = await _assetService.GetAlbumAsync(id);
            if (album == null || album.OwnerId != user.Username)
            { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Only the album owner can delete it" }); return; }
            await _assetService.DeleteAlbumAsync(id);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // ─── PATCH/PUT /api/albums/{id} — update album metadata ─────────────────
        if (method == "PATCH" || method == "PUT")
        {
            // The body is read before the album lookup, so it is consumed even when the request is
            // then rejected.
            string body = "";
            try { using var reader = new StreamReader(ctx.Request.OpenBoundedBody(), Encoding.UTF8); body = await reader.ReadToEndAsync(); } catch { }

            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            var share = album.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == UsernameToUuidStatic(user.Username));
            // The owner or a member with CanEdit may update metadata.
            if (album.OwnerId != user.Username && share?.CanEdit != true)
            { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "No edit permission" }); return; }

            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("albumName", out var an)) album.AlbumName = an.GetString() ?? album.AlbumName;
                if (doc.RootElement.TryGetProperty("description", out var desc)) album.Description = desc.GetString() ?? album.Description;
                // Fields are applied in order. A type error, such as a non-boolean
                // isActivityEnabled, stops the rest, but fields already set stay and the album is
                // still saved.
                if (doc.RootElement.TryGetProperty("isActivityEnabled", out var ia)) album.IsActivityEnabled = ia.GetBoolean();
                if (doc.RootElement.TryGetProperty("order", out var ord)) album.Order = ord.GetString() ?? album.Order;
                if (doc.RootElement.TryGetProperty("albumThumbnailAssetId", out var thumb))
                {
                    // An explicit JSON null clears the cover. A non-null id is accepted only if it
                    // is already in the album and is otherwise ignored.
                    var thumbId = thumb.ValueKind == JsonValueKind.Null ? (string?)null : thumb.GetString();
                    if (thumbId == null || album.AssetIds.Contains(thumbId)) album.ThumbnailAssetId = thumbId;
                }
            }
            catch { }

            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);
            var ownerDtoId3 = UsernameToUuid(album.OwnerId);
            var assetDtos3 = await BuildAlbumAssetDtosAsync(album.AssetIds);
            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(
                a: album,
                ownerUuid: ownerDtoId3,
                assets: assetDtos3,
                currentUser: user.Username,
                assetCountOverride: album.AssetIds.Count));
            return;
        }

        // ─── GET /api/albums/{id} ───────────────────────────────────────────────
        await WaitForSnapshotPrewarmAsync();

        // Reached by GET and by any method not matched above, after the snapshot prewarm has been
        // awaited.
        var foundAlbum = await _assetService.GetAlbumAsync(id);
        if (foundAlbum == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
        if (!UserCanAccessAlbum(foundAlbum, user.Username)) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Access denied" }); return; }

        // Build an etag for the album as seen by this user
        var etag = BuildAlbumEtag(foundAlbum, user.Username);

        // Check If-None-Match header
        var ifNoneMatch = ctx.Request.Headers["If-None-Match"];
        // The etag depends on both album and user. A 304 is sent only when If-None-Match equals it
        // exactly; neither the weak form nor a list of tags is parsed.
        if (ifNoneMatch != null && ifNoneMatch == etag)
        {
            ctx.Response.StatusCode = 304;
            ctx.Response.Close();
            return;
        }

        // The body is a snapshot obtained for this album and user, not asset DTOs built here.
        var albumSnapshot = await GetOrCreateAlbumSnapshotAsync(foundAlbum, user.Username);

        // The ETag header is set before the body is written, so a later request can send it back
        // as If-None-Match.
        ctx.Response.Headers["ETag"] = etag;
        await ImmichCompatHandlerBase.SendJson(ctx, albumSnapshot);
    }

    /// <summary>
    /// Looks up each distinct non-blank id once, comparing case-insensitively, and keeps only ids
    /// with stored metadata, in input order. For example, [a, A, x] with x unknown gives a single
    /// DTO for a.
    /// </summary>
    private async Task<List<object>> BuildAlbumAssetDtosAsync(IEnumerable<string> assetIds)
    {
        var result = new List<object>();
        foreach (var assetId in assetIds.Where(assetId => !string.IsNullOrWhiteSpace(assetId)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var meta = await _assetService.GetAssetMetaAsync(assetId);
            if (meta != null)
                result.Add(BuildAssetDto(meta));
        }

        return result;
    }

    private static List<object> BuildAlbumAssetRefs(IEnumerable<string> assetIds)
    {
        return assetIds
            .Where(assetId => !string.IsNullOrWhiteSpace(assetId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(assetId => (object)new Dictionary<string, object> { ["id"] = assetId })
            .ToList();
    }

    /// <summary>
    /// Keeps, in order, the ids of assets the user may put into an album: their own, ones shared
    /// with them through an album, and their partners' assets. Unknown ids are dropped.
    /// </summary>
    private async Task<List<string>> FilterShareableAssetIdsAsync(User user, List<string> assetIds)
    {
        var result = new List<string>(assetIds.Count);
        foreach (var assetId in assetIds)
        {
            var meta = await _assetService.GetAssetMetaAsync(assetId);
            if (meta == null) continue;
            // An asset passes if the caller owns it or it reaches them through a shared album.
            // Partner relations are checked only when both of those fail.
            if (meta.OwnerId != user.Username
                && await _assetService.GetAlbumOwnerForSharedAssetAsync(assetId, user.Username) == null)
            {
                // Partner data is loaded only when a non-owned asset is not covered by an album
                // share.
                await EnsurePartnersLoadedAsync();
                // The partner map is keyed by the caller's username, and the asset's owner must be
                // a key in that inner map.
                if (!_state.PartnerRelations.TryGetValue(user.Username, out var partners) || !partners.ContainsKey(meta.OwnerId))
                    continue;
            }
            // No set is used here, so duplicates in assetIds are kept; every caller gets its list
            // from ParseStringArray, which has already removed them.
            result.Add(assetId);
        }
        return result;
    }
}
