/*
 * Serves the Immich-compatible album endpoints: it lists and creates albums, adds assets in bulk,
 * and reads, edits, shares and deletes a single album, all on the AlbumMeta records kept by the
 * asset service. Each public handler first resolves the caller with GetAuthenticatedUser and stops
 * with Unauthorized if there is none. It then reads the JSON body, checks ownership or the
 * caller's AlbumShare flags, mutates the AlbumMeta and saves it through SaveAlbumAsync.
 * ParseStringArray and AddMissingAlbumAssetIds hold the parsing and dedup rules shared by creation
 * and both add-asset paths. Single-album reads are answered from a cached snapshot behind a
 * per-user ETag.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Services;
using ImmichCompatModels;
using FileServerLib.Handlers.Immich;
using FileServerLib.Models;

namespace FileServerLib.Handlers;

/// <summary>
/// Album handlers built on the shared compat base; the constructor only forwards its services and
/// state to that base.
/// </summary>
public sealed class ImmichAlbumsHandlers : ImmichCompatHandlerBase
{
    public ImmichAlbumsHandlers(MobileAssetService assetService, UserManager userManager,
        string rootDirectory, StorageRouter router, FfmpegService ffmpegService,
        MemoryPressureService memoryPressureService, TagService tagService,
        ImmichCompatState state)
        : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state) { }

    /// <summary>
    /// Collects ids from one or more array properties in the order given, with no duplicates. Each
    /// element may be a plain string or an object carrying "id" (checked first) or "assetId"; blank
    /// values and other kinds are skipped. For example,
    /// {"assetIds":["a","b"],"assets":[{"id":"b"},{"assetId":"c"}]} with names
    /// ("assetIds","assets") yields [a,b,c]. A missing or non-array property adds nothing, so the
    /// result may be empty.
    /// </summary>
    private static List<string> ParseStringArray(JsonElement root, params string[] propertyNames)
    {
        var ordered = new List<string>();
        // Ordinal comparison, so ids that differ only by case are kept as separate entries.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (string propertyName in propertyNames)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
                continue;

            foreach (JsonElement item in array.EnumerateArray())
            {
                // For an object element, "id" wins over "assetId"; GetString would throw on a
                // non-string id, and callers catch that as a parse failure.
                string? value = item.ValueKind == JsonValueKind.Object
                    ? item.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString()
                    : item.TryGetProperty("assetId", out JsonElement aidEl) ? aidEl.GetString()
                    : null
                    : item.ValueKind == JsonValueKind.String ? item.GetString() : null;

                if (!string.IsNullOrWhiteSpace(value) && seen.Add(value))
                    ordered.Add(value);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Appends to album.AssetIds only ids that are non-blank and not already present, comparing
    /// ordinally, and returns how many it appended. With AssetIds [a] and input [a,b,b," "], only b
    /// is added and the result is 1. Existing order is kept and new ids go to the end.
    /// </summary>
    private static int AddMissingAlbumAssetIds(AlbumMeta album, IEnumerable<string> assetIds)
    {
        // Seeding the set with the current ids also catches duplicates inside assetIds itself,
        // because each added id enters the set.
        var existing = new HashSet<string>(album.AssetIds, StringComparer.Ordinal);
        int added = 0;
        foreach (string assetId in assetIds)
        {
            if (string.IsNullOrWhiteSpace(assetId) || !existing.Add(assetId))
                continue;
            album.AssetIds.Add(assetId);
            added++;
        }

        return added;
    }

    // ── LIST + CREATE albums ──────────────────────────────────────────────────

    public async Task HandleListAlbumsAsync(HttpListenerContext ctx)
    {
        User? user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        // Create path: a body that cannot be read or parsed is ignored, so the album is still
        // created with the defaults below.
        if (ctx.Request.HttpMethod.ToUpperInvariant() == "POST")
        {
            string body = "";
            try
            {
                using var reader = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch { }

            // Defaults used when the body lacks the field or holds JSON null.
            string albumName = "New Album";
            string? description = "";
            List<string> initialAssetIds = new();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("albumName", out var anEl))
                    albumName = anEl.GetString() ?? albumName;
                if (doc.RootElement.TryGetProperty("description", out var descEl))
                    description = descEl.GetString() ?? "";
                // Initial assets may come under "assetIds" or "assets"; ids in both are merged in
                // that order without repeats.
                initialAssetIds = ParseStringArray(doc.RootElement, "assetIds", "assets");
            }
            catch { }

            // A fresh GUID id; the owner is stored as the plain username, not a UUID.
            var album = new AlbumMeta
            {
                Id          = Guid.NewGuid().ToString(),
                OwnerId     = user.Username,
                AlbumName   = albumName,
                Description = description,
            };
            // The return count is not needed here, since the album starts empty.
            AddMissingAlbumAssetIds(album, initialAssetIds);
            if (album.AssetIds.Count > 0)
            {
                // With initial assets, the first one becomes the cover.
                album.ThumbnailAssetId = album.AssetIds[0];
                album.UpdatedAt = DateTime.UtcNow;
            }
            await _assetService.SaveAlbumAsync(album);

            string ownerId = ImmichHandlerBase.UsernameToUuid(user.Username);
            ctx.Response.StatusCode = 201;
            OnLog($"[ALBUMS] POST createAlbum name={albumName} id={album.Id} assets={album.AssetIds.Count}");
            // The create response carries full asset DTOs, while the list response below passes
            // null for assets.
            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(
                album,
                ownerId,
                (await BuildAlbumAssetDtosAsync(album.AssetIds)),
                user.Username,
                album.AssetIds.Count));
            return;
        }

        // GET /api/albums — filter by query params
        string? sharedParam   = ctx.Request.QueryString["shared"];
        string? isSharedParam = ctx.Request.QueryString["isShared"];
        string? isOwnedParam  = ctx.Request.QueryString["isOwned"];
        // ?assetId= filter: return only albums containing that asset.
        string? assetIdParam = ctx.Request.QueryString["assetId"];
        string userUuid       = ImmichHandlerBase.UsernameToUuid(user.Username);
        string userUuidStatic = ImmichHandlerBase.UsernameToUuidStatic(user.Username);

        // Loads every album and filters in memory; an album is visible if the caller owns it or
        // appears in SharedWith under the username or either UUID form.
        var all      = await _assetService.ListAlbumsAsync(null);
        var filtered = all.Where(a =>
            a.OwnerId == user.Username ||
            a.SharedWith.Any(s => s.UserId == user.Username || s.UserId == userUuid || s.UserId == userUuidStatic)
        ).ToList();

        if (!string.IsNullOrEmpty(assetIdParam))
        {
            filtered = filtered.Where(a => a.AssetIds.Contains(assetIdParam)).ToList();
        }
        else if (!string.IsNullOrEmpty(isSharedParam) || !string.IsNullOrEmpty(isOwnedParam))
        {
            // Explicit isOwned/isShared filtering (camelCase API style)
            if (isOwnedParam == "true")
                filtered = filtered.Where(a => a.OwnerId == user.Username).ToList();
            else if (isOwnedParam == "false")
                filtered = filtered.Where(a => a.OwnerId != user.Username).ToList();

            // isShared=true keeps albums the caller shares out or that others share with the
            // caller. isShared=false keeps only owned, unshared albums. Combined with
            // isOwned=true, isShared=false the result is the caller's private albums.
            if (isSharedParam == "true")
                filtered = filtered.Where(a => a.SharedWith.Count > 0 || a.OwnerId != user.Username).ToList();
            else if (isSharedParam == "false")
                filtered = filtered.Where(a => a.OwnerId == user.Username && a.SharedWith.Count == 0).ToList();
        }
        else if (sharedParam == "true")
        {
            filtered = filtered.Where(a => a.SharedWith.Count > 0 || a.OwnerId != user.Username).ToList();
        }
        else if (sharedParam == "false")
        {
            filtered = filtered.Where(a => a.OwnerId == user.Username && a.SharedWith.Count == 0).ToList();
        }

        // Each album's owner is turned into a UUID for the DTO; asset lists are omitted and only
        // the count is sent.
        var dtos = new List<object>();
        foreach (var a in filtered)
        {
            string ownerUuid = ImmichHandlerBase.UsernameToUuid(a.OwnerId);
            dtos.Add(BuildAlbumDto(a, ownerUuid, null, user.Username, a.AssetIds.Count));
        }
        OnLog($"[ALBUMS] GET user={user.Username} total={all.Count} filtered={filtered.Count} shared={sharedParam ?? "null"} isShared={isSharedParam ?? "null"} isOwned={isOwnedParam ?? "null"}");
        await ImmichHandlerBase.SendJson(ctx.Response, dtos);
    }

    /// <summary>
    /// Bulk add: puts every listed asset into every listed album the caller may upload to. Only PUT
    /// is accepted; other methods get 405 with no body.
    /// </summary>
    public async Task HandleAddAssetsToAlbumsAsync(HttpListenerContext ctx)
    {
        User? user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        if (!string.Equals(ctx.Request.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        string body = "";
        try
        {
            using var reader = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
            body = await reader.ReadToEndAsync();
        }
        catch { }

        // Body read or parse failures leave both lists empty, which leads to the 400 below.
        var albumIds = new List<string>();
        var assetIds = new List<string>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            albumIds = ParseStringArray(doc.RootElement, "albumIds");
            assetIds = ParseStringArray(doc.RootElement, "assetIds", "assets");
        }
        catch { }

        // Both lists must be non-empty after dedup and blank removal.
        if (albumIds.Count == 0 || assetIds.Count == 0)
        {
            ctx.Response.StatusCode = 400;
            await ImmichHandlerBase.SendJson(ctx.Response, new { success = false, error = "albumIds and assetIds are required" });
            return;
        }

        // Share entries may hold the username or either UUID form, so all three are tried when
        // locating the caller's share.
        string uuid = ImmichHandlerBase.UsernameToUuid(user.Username);
        string uuidStatic = ImmichHandlerBase.UsernameToUuidStatic(user.Username);

        // Albums that are missing or not writable by the caller are skipped silently; the response
        // is still success=true.
        foreach (string albumId in albumIds)
        {
            AlbumMeta? album = await _assetService.GetAlbumAsync(albumId);
            if (album == null) continue;

            var share = album.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == uuidStatic);
            // Owners can always add; other users need a share with CanUpload set.
            bool canUpload = album.OwnerId == user.Username || share?.CanUpload == true;
            if (!canUpload) continue;

            int added = AddMissingAlbumAssetIds(album, assetIds);
            bool metadataChanged = false;
            // Sets a cover when the album has assets but none is chosen, even if no new asset was
            // added.
            if (album.AssetIds.Count > 0 && string.IsNullOrWhiteSpace(album.ThumbnailAssetId))
            {
                album.ThumbnailAssetId = album.AssetIds[0];
                metadataChanged = true;
            }
            // Saves only when something changed, so repeating the request does not touch
            // UpdatedAt.
            if (added <= 0 && !metadataChanged)
                continue;

            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);
        }

        await ImmichHandlerBase.SendJson(ctx.Response, new { success = true, error = (object?)null });
    }

    // ── GET single album ──────────────────────────────────────────────────────

    public async Task HandleGetAlbumAsync(HttpListenerContext ctx, string id)
    {
        User? user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        string uuid = ImmichHandlerBase.UsernameToUuid(user.Username);

        string reqMethod = ctx.Request.HttpMethod.ToUpperInvariant();
        // Lowercased so the substring checks match regardless of case; this also lowercases any id
        // segment taken from the path.
        string reqPath   = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "";

        // PUT /api/albums/{id}/users  (bulk share)
        if (reqMethod == "PUT" && reqPath.Contains("/users"))
        {
            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            if (album.OwnerId != user.Username) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Only the album owner can share it" }); return; }

            string body = "";
            try
            {
                using var rdr = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                body = await rdr.ReadToEndAsync();
            }
            catch { }
            // Any exception in parsing, lookup or saving ends in a 400 with "Invalid request
            // body", including a non-boolean canUpload.
            try
            {
                using var doc  = System.Text.Json.JsonDocument.Parse(body);
                var allUsers   = _userManager.GetAllUsers();

                // Two body formats: an "albumUsers" array of {userId, role}, or one {userId,
                // canUpload, canEdit, canDelete} object.
                if (doc.RootElement.TryGetProperty("albumUsers", out var albumUsersEl))
                {
                    foreach (var au in albumUsersEl.EnumerateArray())
                    {
                        var targetUuid = au.TryGetProperty("userId", out var uidEl) ? uidEl.GetString() ?? "" : "";
                        // A missing role defaults to "editor", and only "editor" grants upload and
                        // edit rights.
                        var role       = au.TryGetProperty("role",   out var roleEl) ? roleEl.GetString() ?? "editor" : "editor";
                        // The target is resolved by matching either UUID form of a known user,
                        // then a case-insensitive username, and otherwise the raw value is used as
                        // the username.
                        string targetUsername = allUsers.FirstOrDefault(u =>
                            ImmichHandlerBase.UsernameToUuid(u.Username) == targetUuid ||
                            ImmichHandlerBase.UsernameToUuidStatic(u.Username) == targetUuid)?.Username
                            ?? allUsers.FirstOrDefault(u => u.Username.Equals(targetUuid, StringComparison.OrdinalIgnoreCase))?.Username
                            ?? targetUuid;
                        // Blank targets and the caller themselves are skipped, so the owner never
                        // appears in SharedWith.
                        if (string.IsNullOrWhiteSpace(targetUsername) || targetUsername == user.Username) continue;
                        // An existing entry is updated in place, then removed and re-added, which
                        // leaves exactly one entry for the user and moves it to the end of the
                        // list.
                        var existingShare = album.SharedWith.FirstOrDefault(s => s.UserId == targetUsername) ?? new AlbumShare { UserId = targetUsername };
                        existingShare.Role      = role;
                        existingShare.CanUpload = role == "editor";
                        existingShare.CanEdit   = role == "editor";
                        // Shares made in this format never grant delete rights.
                        existingShare.CanDelete = false;
                        album.SharedWith.RemoveAll(s => s.UserId == targetUsername);
                        album.SharedWith.Add(existingShare);
                    }
                }
                else
                {
                    // Single-user format: { userId, canUpload, canEdit, canDelete }
                    string targetUser2 = doc.RootElement.TryGetProperty("userId", out var uid2El) ? uid2El.GetString() ?? "" : "";
                    string targetUsername2 = allUsers.FirstOrDefault(u =>
                        ImmichHandlerBase.UsernameToUuid(u.Username) == targetUser2 ||
                        ImmichHandlerBase.UsernameToUuidStatic(u.Username) == targetUser2)?.Username
                        ?? allUsers.FirstOrDefault(u => u.Username.Equals(targetUser2, StringComparison.OrdinalIgnoreCase))?.Username
                        ?? targetUser2;
                    if (!string.IsNullOrWhiteSpace(targetUsername2) && targetUsername2 != user.Username)
                    {
                        var existingShare = album.SharedWith.FirstOrDefault(s => s.UserId == targetUsername2) ?? new AlbumShare { UserId = targetUsername2 };
                        // Only flags present in the body are changed; missing ones keep their
                        // current value, or the default for a new share.
                        if (doc.RootElement.TryGetProperty("canUpload", out var cuEl)) existingShare.CanUpload = cuEl.GetBoolean();
                        if (doc.RootElement.TryGetProperty("canEdit",   out var ceEl)) existingShare.CanEdit   = ceEl.GetBoolean();
                        if (doc.RootElement.TryGetProperty("canDelete", out var cdEl)) existingShare.CanDelete = cdEl.GetBoolean();
                        // The role follows the flags: upload or edit makes an "editor", otherwise
                        // a "viewer".
                        existingShare.Role = existingShare.CanUpload || existingShare.CanEdit ? "editor" : "viewer";
                        album.SharedWith.RemoveAll(s => s.UserId == targetUsername2);
                        album.SharedWith.Add(existingShare);
                    }
                }
                album.UpdatedAt = DateTime.UtcNow;
                await _assetService.SaveAlbumAsync(album);
            }
            catch { ctx.Response.StatusCode = 400; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Invalid request body" }); return; }

            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(album,
                ImmichHandlerBase.UsernameToUuid(album.OwnerId),
                await BuildAlbumAssetDtosAsync(album.AssetIds), user.Username, album.AssetIds.Count));
            return;
        }

        // PATCH /api/albums/{id}/user/{uuid}
        if (reqMethod == "PATCH" && (reqPath.Contains("/user/") || reqPath.Contains("/users/")))
        {
            var album = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            if (album.OwnerId != user.Username) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Forbidden" }); return; }

            // For "/api/albums/x/user/abc" the parts are ["", "api", "albums", "x", "user",
            // "abc"], so uIdx is 4 and the target is "abc". A path that ends at "user" gives an
            // empty target.
            string[] parts      = reqPath.Split('/');
            int      uIdx       = Array.FindIndex(parts, p => p == "user" || p == "users");
            string   targetUuidPatch = uIdx >= 0 && uIdx + 1 < parts.Length ? parts[uIdx + 1] : "";
            var allUsers         = _userManager.GetAllUsers();
            string targetUsernamePatch = allUsers.FirstOrDefault(u => ImmichHandlerBase.UsernameToUuid(u.Username) == targetUuidPatch || ImmichHandlerBase.UsernameToUuidStatic(u.Username) == targetUuidPatch)?.Username
                ?? allUsers.FirstOrDefault(u => u.Username.Equals(targetUuidPatch, StringComparison.OrdinalIgnoreCase))?.Username
                ?? targetUuidPatch;
            var share = album.SharedWith.FirstOrDefault(s => s.UserId == targetUsernamePatch);
            // The member must already be in SharedWith; this route does not create shares.
            if (share == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "User not in album" }); return; }

            string body2 = "";
            try
            {
                using var rdr = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                body2 = await rdr.ReadToEndAsync();
            }
            catch { }
            // An unreadable body or missing "role" leaves the share as it was, yet the album is
            // still saved below with a new UpdatedAt.
            try
            {
                using var doc  = System.Text.Json.JsonDocument.Parse(body2);
                if (doc.RootElement.TryGetProperty("role", out var rEl))
                {
                    string newRole = rEl.GetString() ?? "viewer";
                    share.Role      = newRole;
                    // Any role other than "editor" clears upload and edit, but CanDelete is left
                    // as it was.
                    share.CanUpload = newRole == "editor";
                    share.CanEdit   = newRole == "editor";
                }
            }
            catch { }
            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);

            // If the target is not a known user, the response falls back to an object holding only
            // the raw id from the path.
            var updatedUser = allUsers.FirstOrDefault(u => u.Username == targetUsernamePatch);
            await ImmichHandlerBase.SendJson(ctx.Response, new
            {
                role = share.Role,
                user = updatedUser != null ? ImmichHandlerBase.BuildUserDto(updatedUser) : (object)new { id = targetUuidPatch },
            });
            return;
        }

        // DELETE /api/albums/{id}/user/{uuid} or /users/{uuid}
        if (reqMethod == "DELETE" && (reqPath.Contains("/user/") || reqPath.Contains("/users/")))
        {
            string[] parts     = reqPath.Split('/');
            int      uIdx      = Array.FindIndex(parts, p => p == "user" || p == "users");
            string   targetUuidOrName = uIdx >= 0 && uIdx + 1 < parts.Length ? parts[uIdx + 1] : "";
            var allUsers       = _userManager.GetAllUsers();
            string targetUserDel = allUsers.FirstOrDefault(u => ImmichHandlerBase.UsernameToUuid(u.Username) == targetUuidOrName || ImmichHandlerBase.UsernameToUuidStatic(u.Username) == targetUuidOrName)?.Username
                ?? allUsers.FirstOrDefault(u => u.Username.Equals(targetUuidOrName, StringComparison.OrdinalIgnoreCase))?.Username
                ?? targetUuidOrName;
            var album          = await _assetService.GetAlbumAsync(id);
            if (album == null) { ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return; }
            // The target is resolved before the album check, so a member is recognised as removing
            // themselves whichever form the path uses.
            if (album.OwnerId != user.Username && user.Username != targetUserDel) { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Forbidden" }); return; }

            // Removing a user who is not in the list still saves and returns 204.
            album.SharedWith.RemoveAll(s => s.UserId == targetUserDel);
            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // PUT /api/albums/{id}/assets  — add assets (ownership/share validated)
        if (reqMethod == "PUT" && reqPath.Contains("/assets"))
        {
            string putBody = "";
            try
            {
                using var rdr = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                putBody = await rdr.ReadToEndAsync();
            }
            catch { }
            List<string> putAssetIds = new();
            try
            {
                using var putDoc = System.Text.Json.JsonDocument.Parse(putBody);
                putAssetIds = ParseStringArray(putDoc.RootElement, "ids", "assetIds", "assets");
            }
            catch { }

            var putAlbum = await _assetService.GetAlbumAsync(id);
            var putShare = putAlbum?.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == ImmichHandlerBase.UsernameToUuidStatic(user.Username));
            // Upload is allowed for the owner or a member whose share has CanUpload; a missing
            // album counts as not allowed.
            bool putAllowed = putAlbum != null && (putAlbum.OwnerId == user.Username || putShare?.CanUpload == true);
            if (putAlbum != null && putAllowed)
            {
                int added = AddMissingAlbumAssetIds(putAlbum, putAssetIds);
                bool metadataChanged = false;
                // Same cover rule as the bulk add: pick the first asset when none is set.
                if (putAlbum.AssetIds.Count > 0 && string.IsNullOrWhiteSpace(putAlbum.ThumbnailAssetId))
                {
                    putAlbum.ThumbnailAssetId = putAlbum.AssetIds[0];
                    metadataChanged = true;
                }
                if (added > 0 || metadataChanged)
                {
                    putAlbum.UpdatedAt = DateTime.UtcNow;
                    await _assetService.SaveAlbumAsync(putAlbum);
                }
            }

            // One result per requested id, all sharing the same outcome. Ids already in the album
            // are still reported as success with action "added". Failures carry "not_found" or
            // "no_permission".
            await ImmichHandlerBase.SendJson(ctx.Response, putAssetIds.Select(aid => new
            {
                id = aid,
                success = putAllowed,
                error = putAllowed ? (object?)null : (putAlbum == null ? "not_found" : "no_permission"),
                action = "added"
            }).ToList());
            return;
        }

        // DELETE /api/albums/{id}/assets
        if (reqMethod == "DELETE" && reqPath.Contains("/assets"))
        {
            string delBody = "";
            try
            {
                using var rdr = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                delBody = await rdr.ReadToEndAsync();
            }
            catch { }

            List<string> idsToRemove = new();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(delBody);
                if (doc.RootElement.TryGetProperty("ids", out var idsEl))
                    foreach (var el in idsEl.EnumerateArray())
                    { var s2 = el.GetString(); if (s2 != null) idsToRemove.Add(s2); }
            }
            catch { }

            var delAlbum = await _assetService.GetAlbumAsync(id);
            var delShare = delAlbum?.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == ImmichHandlerBase.UsernameToUuidStatic(user.Username));
            // Needs ownership or a share with CanDelete. A missing album or a refused caller gets
            // the same empty 200 reply as a success.
            if (delAlbum != null && (delAlbum.OwnerId == user.Username || delShare?.CanDelete == true))
            {
                // Removes every occurrence of each listed id, matching ordinally.
                delAlbum.AssetIds.RemoveAll(idsToRemove.Contains);
                // If the cover was removed, the first remaining asset becomes the cover, or null
                // when the album is now empty.
                if (delAlbum.ThumbnailAssetId != null && !delAlbum.AssetIds.Contains(delAlbum.ThumbnailAssetId))
                    delAlbum.ThumbnailAssetId = delAlbum.AssetIds.FirstOrDefault();
                delAlbum.UpdatedAt = DateTime.UtcNow;
                await _assetService.SaveAlbumAsync(delAlbum);
            }

            await ImmichHandlerBase.SendJson(ctx.Response, new List<object>());
            return;
        }

        // DELETE album
        if (reqMethod == "DELETE")
        {
            var existing = await _assetService.GetAlbumAsync(id);
            if (existing != null && existing.OwnerId != user.Username)
            { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Only the album owner can delete it" }); return; }
            await _assetService.DeleteAlbumAsync(id);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // PATCH album metadata
        if (reqMethod == "PATCH" || reqMethod == "PUT")
        {
            string patchBody = "";
            try
            {
                using var rdr = new System.IO.StreamReader(ctx.Request.InputStream, System.Text.Encoding.UTF8);
                patchBody = await rdr.ReadToEndAsync();
            }
            catch { }

            // If no album has this id, a new AlbumMeta with that id and the caller as owner is
            // built, so the edit check passes and the save below stores it.
            var album = await _assetService.GetAlbumAsync(id) ?? new AlbumMeta { Id = id, OwnerId = user.Username };
            var patchShare = album.SharedWith.FirstOrDefault(s => s.UserId == user.Username || s.UserId == uuid || s.UserId == ImmichHandlerBase.UsernameToUuidStatic(user.Username));
            // Non-owners need a share with CanEdit.
            if (album.OwnerId != user.Username && patchShare?.CanEdit != true)
            { ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "No edit permission" }); return; }

            // Fields are applied one at a time; a parse or type error stops at that field, keeps
            // earlier changes and is then ignored.
            try
            {
                using var doc2 = System.Text.Json.JsonDocument.Parse(patchBody);
                if (doc2.RootElement.TryGetProperty("albumName", out var nameEl))
                    album.AlbumName = nameEl.GetString() ?? album.AlbumName;
                if (doc2.RootElement.TryGetProperty("description", out var descEl))
                    album.Description = descEl.GetString() ?? album.Description;
                if (doc2.RootElement.TryGetProperty("isActivityEnabled", out var actEl))
                    album.IsActivityEnabled = actEl.GetBoolean();
                if (doc2.RootElement.TryGetProperty("order", out var orderEl))
                    album.Order = orderEl.GetString() ?? album.Order;
                // An explicit JSON null clears the cover, while a missing field leaves it
                // unchanged.
                if (doc2.RootElement.TryGetProperty("albumThumbnailAssetId", out var thumbEl))
                    album.ThumbnailAssetId = thumbEl.ValueKind == JsonValueKind.Null ? null : thumbEl.GetString();
            }
            catch { }

            // Saved and timestamped even when nothing in the body applied.
            album.UpdatedAt = DateTime.UtcNow;
            await _assetService.SaveAlbumAsync(album);

            await ImmichHandlerBase.SendJson(ctx.Response, BuildAlbumDto(album,
                ImmichHandlerBase.UsernameToUuid(album.OwnerId),
                await BuildAlbumAssetDtosAsync(album.AssetIds), user.Username, album.AssetIds.Count));
            return;
        }

        // Read path: waits for snapshot prewarming before looking up the album.
        await WaitForSnapshotPrewarmAsync();
        AlbumMeta? found = await _assetService.GetAlbumAsync(id);
        if (found == null)
        {
            ctx.Response.StatusCode = 404; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Album not found" }); return;
        }
        if (!UserCanAccessAlbum(found, user.Username))
        {
            ctx.Response.StatusCode = 403; await ImmichHandlerBase.SendJson(ctx.Response, new { error = "Access denied" }); return;
        }

        // The ETag depends on the album and the requesting user, so the same album may carry a
        // different tag per user. Only an exact string match of If-None-Match gives 304.
        string etag = BuildAlbumEtag(found, user.Username);
        string? ifNoneMatch = ctx.Request.Headers["If-None-Match"];
        if (ifNoneMatch != null && ifNoneMatch == etag)
        {
            ctx.Response.StatusCode = 304;
            ctx.Response.Close();
            return;
        }

        // The body comes from a snapshot cached per album and user rather than being rebuilt from
        // asset metadata on each request.
        SnapshotPayload snapshot = await GetOrCreateAlbumSnapshotAsync(found, user.Username);
        ctx.Response.Headers["ETag"] = etag;
        await ImmichCompatHandlerBase.SendJson(ctx, snapshot);
    }

    /// <summary>
    /// Builds full asset DTOs in order of first appearance, skipping blank ids. Duplicates are
    /// removed case-insensitively, unlike the ordinal checks used when adding assets. Ids whose
    /// metadata is not found are left out, so the list can be shorter than the album's count.
    /// </summary>
    private async Task<List<object>> BuildAlbumAssetDtosAsync(IEnumerable<string> assetIds)
    {
        var result = new List<object>();
        foreach (string assetId in assetIds.Where(assetId => !string.IsNullOrWhiteSpace(assetId)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // One awaited metadata lookup per id, one after another.
            AssetMeta? a = await _assetService.GetAssetMetaAsync(assetId);
            if (a != null) result.Add(BuildAssetDto(a));
        }
        return result;
    }

    /// <summary>
    /// Builds light {"id": ...} entries with the same blank filtering and case-insensitive dedup as
    /// BuildAlbumAssetDtosAsync, but without any metadata lookup, so unknown ids are kept.
    /// </summary>
    private static List<object> BuildAlbumAssetRefs(IEnumerable<string> assetIds)
    {
        return assetIds
            .Where(assetId => !string.IsNullOrWhiteSpace(assetId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(assetId => (object)new Dictionary<string, object?>
            {
                ["id"] = assetId,
            })
            .ToList();
    }
}
