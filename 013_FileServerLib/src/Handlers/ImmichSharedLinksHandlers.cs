/*
 * Serves the shared-link API and a standalone HTML viewer page for shared links. One entry method
 * routes by HTTP method and path. Password login, keyed public reads and album uploads are handled
 * before any user check. Create, update, delete and list need an authenticated user and act on
 * that user's links. Password access comes from a password in the query string or from a session
 * cookie issued at login and kept in a static in-memory map. Asset lists in responses come from
 * the linked album when it exists, otherwise from the link's own ids, and one builder turns them
 * into dictionary-shaped DTOs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Services;
using FileServerLib.Handlers.Immich;
using FileServerLib.Models;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Inherited helpers are called directly for JSON output, user authentication, multipart
    /// parsing, upload gating and asset DTOs. Thumbnail warming of newly uploaded assets is handed
    /// to the separate assets handler.
    /// </summary>
    public sealed class ImmichSharedLinksHandlers : ImmichCompatHandlerBase
    {
        /// <summary>
        /// Used only after a shared-link upload creates a new asset, to start thumbnail warming for
        /// it.
        /// </summary>
        private readonly ImmichAssetsHandlers _assetsHandlers;
        /// <summary>
        /// Maps a session token to the share key it unlocks and its UTC expiry. Being static,
        /// tokens issued through any instance are seen by all of them. They live only in process
        /// memory, so a restart drops every session and visitors must log in again. Expired entries
        /// are pruned only when a new login succeeds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string key, DateTime expiresAt)> _sharedLinkSessions = new();
        /// <summary>
        /// Written into the Set-Cookie header at login and searched for in the Cookie header during
        /// authorization; both places use this one constant, so renaming it here keeps them in
        /// step.
        /// </summary>
        private const string SharedLinkCookieName = "immich_shared_link_token";

        /// <summary>
        /// The base class receives the shared services; only the assets handler is kept locally,
        /// for post-upload thumbnail work.
        /// </summary>
        public ImmichSharedLinksHandlers(
            MobileAssetService assetService,
            UserManager userManager,
            string rootDirectory,
            StorageRouter router,
            FfmpegService ffmpegService,
            MemoryPressureService memoryPressureService,
            TagService tagService,
            ImmichCompatState state,
            ImmichAssetsHandlers assetsHandlers)
            : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state)
        {
            _assetsHandlers = assetsHandlers;
        }

        /// <summary>
        /// Order of the branches matters. Login and the keyed GET and upload routes run before the
        /// authentication check so anonymous visitors can reach them; every request that falls
        /// through needs a logged-in user. A POST to the login path returns before the upload
        /// check, and a GET on a key path never reaches the management code below.
        /// </summary>
        public async Task HandleSharedLinksAsync(HttpListenerContext ctx)
        {
            var httpMethod = ctx.Request.HttpMethod.ToUpperInvariant();
            // The path is lower-cased once so every route comparison ignores case. This also
            // lower-cases any key or id taken from the path; keys created here come from Guid
            // text, which is lowercase hex, so they still match.
            var fullPath = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "";

            // Public endpoint: GET /api/shared-links/me (no auth needed — key in query param)
            var isMeRoute = fullPath == "/api/shared-links/me" ||
                              fullPath == "/shared-links/me";
            // True for any path with at least one character after a prefix, which also covers /me,
            // /login and /{key}/upload. Login is therefore tested first, and this flag is only
            // used together with GET. For example GET /api/shared-links/abc123 is a key route,
            // while GET /api/shared-links/ is not, because nothing follows the prefix.
            var isKeyRoute = (fullPath.StartsWith("/api/shared-links/") && fullPath.Length > "/api/shared-links/".Length) ||
                               (fullPath.StartsWith("/shared-links/") && fullPath.Length > "/shared-links/".Length);

            // POST /api/shared-links/login — Authenticate access using password
            if (httpMethod == "POST")
            {
                // Matched exactly, with or without the /api prefix, so
                // /api/shared-links/login?key=x reaches the login handler and nothing else does.
                var isLogin = fullPath == "/api/shared-links/login" || fullPath == "/shared-links/login";
                if (isLogin)
                {
                    await HandleSharedLinkLoginAsync(ctx);
                    return;
                }
            }

            // Public read of one link by key, used by the viewer page both for the first load and
            // for password checks.
            if ((httpMethod == "GET") && (isMeRoute || isKeyRoute))
            {
                // A key in the query string wins over one in the path, which lets /me?key=...
                // work.
                var key = ctx.Request.QueryString["key"];
                if (string.IsNullOrEmpty(key))
                {
                    // The /me forms are removed before the bare prefixes. Reversing them would
                    // turn /api/shared-links/me into "me" and look that up as a key. Traces:
                    // /api/shared-links/abc gives "abc"; /api/shared-links/me without a query
                    // gives "", which skips the lookup and ends in 404.
                    key = fullPath
                        .Replace("/api/shared-links/me", "")
                        .Replace("/shared-links/me", "")
                        .Replace("/api/shared-links/", "")
                        .Replace("/shared-links/", "")
                        .Trim('/');
                }

                // Stays null for an empty key, so a missing key and an unknown key give the same
                // 404.
                SharedLinkMeta? record = null;
                if (!string.IsNullOrEmpty(key))
                {
                    record = await _assetService.FindSharedLinkByKeyAsync(key);
                }

                if (record == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Shared link not found" });
                    return;
                }

                // Expiry is compared against UTC now, and a link whose expiry equals now already
                // counts as expired. 410 tells an expired link apart from a missing one.
                if (record.ExpiresAt.HasValue && record.ExpiresAt.Value <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 410; // Gone
                    await SendJson(ctx.Response, new { error = "Shared link expired" });
                    return;
                }

                // Authenticate password (query param or session token fallback check)
                var isAuthorized = IsSharedLinkAuthorized(ctx, record, key);
                // Authorization comes after the existence and expiry checks. A wrong password on
                // an expired link therefore yields 410, not 401.
                if (!isAuthorized)
                {
                    ctx.Response.StatusCode = 401;
                    await SendJson(ctx.Response, new { message = "Password required", error = "Unauthorized", statusCode = 401 });
                    return;
                }

                // No user object is passed, so the builder derives the owner fields from the link
                // itself.
                var assets = await GetSharedLinkAssetsAsync(record);
                var metaDto = BuildSharedLinkDto(record, null, assets);
                await SendJson(ctx.Response, metaDto);
                return;
            }

            // POST /api/shared-links/{key}/upload — multipart upload from shared link page
            if (httpMethod == "POST" && fullPath.Contains("/upload"))
            {
                var key = ctx.Request.QueryString["key"];
                if (string.IsNullOrEmpty(key))
                {
                    // After the prefixes and "/upload" are removed, only the first remaining
                    // segment is kept. Example: /api/shared-links/abc/upload becomes "abc/" after
                    // the removals, then "abc" after Trim and Split.
                    key = fullPath
                        .Replace("/api/shared-links/", "")
                        .Replace("/shared-links/", "")
                        .Replace("/upload", "")
                        .Trim('/')
                        .Split('/')[0];
                }

                if (string.IsNullOrEmpty(key))
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "Shared link key is required" });
                    return;
                }

                var record = await _assetService.FindSharedLinkByKeyAsync(key);
                if (record == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Shared link not found" });
                    return;
                }

                if (record.ExpiresAt.HasValue && record.ExpiresAt.Value <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 410;
                    await SendJson(ctx.Response, new { error = "Shared link expired" });
                    return;
                }

                // The upload flag is checked before the password, so a link with uploads disabled
                // answers 403 even to a caller without the password.
                if (!record.AllowUpload)
                {
                    ctx.Response.StatusCode = 403;
                    await SendJson(ctx.Response, new { error = "Uploads are disabled for this shared link" });
                    return;
                }

                if (!IsSharedLinkAuthorized(ctx, record, key))
                {
                    ctx.Response.StatusCode = 401;
                    await SendJson(ctx.Response, new { message = "Password required", error = "Unauthorized", statusCode = 401 });
                    return;
                }

                // Receives the record just loaded; the upload handler adds the new asset id to it
                // and saves it again.
                await HandleSharedLinkUploadAsync(ctx, record);
                return;
            }

            // Authenticated shared-link management endpoints
            var user = GetAuthenticatedUser(ctx.Request);
            // Everything below manages the caller's own links and needs a valid user.
            if (user == null)
            {
                await Unauthorized(ctx);
                return;
            }

            // Create. If reading the body fails it stays empty and is parsed as "{}", producing a
            // link with default options and no assets.
            if (httpMethod == "POST")
            {
                // Parse request body from HttpListenerRequest's InputStream
                var body = "";
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                catch { }

                // Album and asset ids are parsed in their own try block. A failure here, such as a
                // non-string albumId or a non-array assets value, is logged and keeps the ids
                // collected so far, and it does not stop the option parsing below.
                string? albumId = null;
                var assetIds = new List<string>();
                try
                {
                    using var parsedPost = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                    OnLog($"[SHARED-LINKS POST] body length={body.Length}");
                    if (parsedPost.RootElement.TryGetProperty("albumId", out var albumIdEl))
                        albumId = albumIdEl.GetString();
                    // Accepts either "assetIds" or "assets", as an array of id strings or of
                    // objects with an "id" property; elements of any other kind are skipped.
                    if (parsedPost.RootElement.TryGetProperty("assetIds", out var assetsArrayEl)
                        || parsedPost.RootElement.TryGetProperty("assets", out assetsArrayEl))
                    {
                        foreach (var item in assetsArrayEl.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                var val = item.GetString();
                                if (val != null) assetIds.Add(val);
                            }
                            else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var idEl))
                            {
                                var val = idEl.GetString();
                                if (val != null) assetIds.Add(val);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnLog($"[SHARED-LINKS POST] parse error: {ex.Message}");
                }

                // Defaults when the body omits a field: downloads allowed, uploads off, metadata
                // shown, no password and no expiry.
                var description = (string?)null;
                var password = (string?)null;
                var allowDownload = true;
                var allowUpload = false;
                var showMetadata = true;
                DateTime? expiresAt = null;
                // All options share one try block. A field of the wrong JSON kind, for example
                // "allowDownload": "yes", makes GetBoolean throw, and every option after it keeps
                // its default.
                try
                {
                    using var opts = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                    if (opts.RootElement.TryGetProperty("description", out var dEl) && dEl.ValueKind != JsonValueKind.Null)
                        description = dEl.GetString();
                    if (opts.RootElement.TryGetProperty("password", out var pEl) && pEl.ValueKind != JsonValueKind.Null)
                        password = pEl.GetString();
                    if (opts.RootElement.TryGetProperty("allowDownload", out var adEl))
                        allowDownload = adEl.GetBoolean();
                    if (opts.RootElement.TryGetProperty("allowUpload", out var auEl))
                        allowUpload = auEl.GetBoolean();
                    if (opts.RootElement.TryGetProperty("showMetadata", out var smEl))
                        showMetadata = smEl.GetBoolean();
                    // RoundtripKind keeps the zone marker, so a value ending in "Z" parses as UTC.
                    // An unparsable string leaves the link without expiry instead of failing the
                    // request.
                    if (opts.RootElement.TryGetProperty("expiresAt", out var eaEl) && eaEl.ValueKind != JsonValueKind.Null && DateTime.TryParse(eaEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAtParsed))
                        expiresAt = expiresAtParsed;
                }
                catch { }

                // Only the owner may share an album or assets through a link: someone else's album is
                // refused and someone else's assets are skipped.
                if (!string.IsNullOrWhiteSpace(albumId) && (await _assetService.GetAlbumAsync(albumId))?.OwnerId != user.Username)
                {
                    ctx.Response.StatusCode = 403;
                    await SendJson(ctx.Response, new { error = "Only the album owner can share it" });
                    return;
                }
                // Runs backwards so RemoveAt does not shift entries not yet visited. Ids with no
                // stored metadata are removed too, because their owner reads as null. Example: [a
                // (own), b (other's)] removes index 1 and leaves [a].
                for (var i = assetIds.Count - 1; i >= 0; i--)
                    if ((await _assetService.GetAssetMetaAsync(assetIds[i]))?.OwnerId != user.Username) assetIds.RemoveAt(i);

                var hasAlbum = !string.IsNullOrWhiteSpace(albumId);
                var linkId = Guid.NewGuid().ToString();
                // Hyphens are removed from the 36-character id, leaving 32 hex characters; the
                // first 16 become the public key. Key and id differ, so public reads use the key
                // while update and delete address the link by its id.
                var key = linkId.Replace("-", "").Substring(0, 16);
                var newRecord = new SharedLinkMeta
                {
                    Id = linkId,
                    Key = key,
                    OwnerId = user.Username,
                    AlbumId = albumId,
                    AssetIds = assetIds,
                    Description = description,
                    Password = password,
                    AllowDownload = allowDownload,
                    AllowUpload = hasAlbum && allowUpload,
                    ShowMetadata = showMetadata,
                    ExpiresAt = expiresAt
                };
                // A save failure ends the request with 500 and the exception message, before any
                // asset lookup.
                try
                {
                    await _assetService.SaveSharedLinkAsync(newRecord);
                    OnLog($"[SHARED-LINKS POST] saved id={linkId} key={key} assetIds={assetIds.Count}");
                }
                catch (Exception ex)
                {
                    OnLog($"[SHARED-LINKS POST] SAVE ERROR: {ex}");
                    ctx.Response.StatusCode = 500;
                    await SendJson(ctx.Response, new { error = "Save failed: " + ex.Message });
                    return;
                }

                // Built from the saved record, so for album links the response lists the album's
                // current assets rather than the ids sent in the body.
                var newAssets = await GetSharedLinkAssetsAsync(newRecord);
                var assets = newAssets ?? new List<object>();
                OnLog($"[SHARED-LINKS POST] responding 201, assetDtos={assets.Count}");
                // The status is set before the body is written; the create response is 201 with
                // the new link and the caller as owner.
                ctx.Response.StatusCode = 201;
                try
                {
                    var dto = BuildSharedLinkDto(newRecord, BuildUserDto(user), assets);
                    string json;
                    // Serialized here only so the payload length can be logged. A serialization
                    // failure becomes a marker string instead of stopping the response.
                    try { json = JsonSerializer.Serialize(dto, ImmichHandlerBase._jsonOptions); }
                    catch (Exception ex) { json = "SERIALIZE_ERROR: " + ex.Message; }
                    OnLog($"[SHARED-LINKS POST] JSON length={json.Length}");
                    await SendJson(ctx.Response, dto);
                }
                catch (Exception ex)
                {
                    OnLog($"[SHARED-LINKS POST] SendJson EXCEPTION: {ex}");
                }
                return;
            }

            // Update, accepted as PATCH or PUT. The link id is whatever follows the prefix in the
            // lower-cased path.
            if (httpMethod == "PATCH" || httpMethod == "PUT")
            {
                var linkId = fullPath
                    .Replace("/api/shared-links/", "")
                    .Replace("/shared-links/", "")
                    .Trim('/');

                var body = "";
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                catch { }

                var existing = await _assetService.GetSharedLinkAsync(linkId);
                // A link owned by someone else gets the same 404 as a missing one, so the answer
                // does not reveal that it exists.
                if (existing != null && !string.Equals(existing.OwnerId, user.Username, StringComparison.Ordinal))
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Shared link not found" });
                    return;
                }
                // If no record has this id, a new one is built with the key equal to the id and
                // the caller as owner, and the save below stores it.
                var record = existing ?? new SharedLinkMeta { Id = linkId, Key = linkId, OwnerId = user.Username };

                // Field rules differ: a null description is ignored, while an explicit null
                // password or expiresAt clears it. allowUpload is honoured only on album links and
                // is forced off otherwise. An unparsable expiresAt keeps the previous value. If
                // parsing throws partway, fields already applied stay on the record and are still
                // saved.
                try
                {
                    using var opts = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                    if (opts.RootElement.TryGetProperty("description", out var dEl) && dEl.ValueKind != JsonValueKind.Null)
                        record.Description = dEl.GetString();
                    if (opts.RootElement.TryGetProperty("password", out var pEl))
                        record.Password = pEl.ValueKind == JsonValueKind.Null ? null : pEl.GetString();
                    if (opts.RootElement.TryGetProperty("allowDownload", out var adEl))
                        record.AllowDownload = adEl.GetBoolean();
                    if (opts.RootElement.TryGetProperty("allowUpload", out var auEl) && !string.IsNullOrWhiteSpace(record.AlbumId))
                        record.AllowUpload = auEl.GetBoolean();
                    if (string.IsNullOrWhiteSpace(record.AlbumId))
                        record.AllowUpload = false;
                    if (opts.RootElement.TryGetProperty("showMetadata", out var smEl))
                        record.ShowMetadata = smEl.GetBoolean();
                    if (opts.RootElement.TryGetProperty("expiresAt", out var eaEl))
                        record.ExpiresAt = eaEl.ValueKind == JsonValueKind.Null
                            ? null
                            : (DateTime.TryParse(eaEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAtParsed) ? expiresAtParsed : record.ExpiresAt);

                    // Assets can only be added here, never removed. Duplicates are skipped and
                    // each new id costs one metadata lookup to confirm the caller owns it.
                    // Example: existing [a], body ["a","b","c"] where c belongs to someone else
                    // gives [a, b].
                    if (opts.RootElement.TryGetProperty("assetIds", out var assetsArrayEl)
                        || opts.RootElement.TryGetProperty("assets", out assetsArrayEl))
                    {
                        foreach (var item in assetsArrayEl.EnumerateArray())
                        {
                            var val = item.ValueKind == JsonValueKind.String
                                ? item.GetString()
                                : (item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null);
                            // As at creation, only the caller's own assets are added.
                            if (val != null && !record.AssetIds.Contains(val)
                                && (await _assetService.GetAssetMetaAsync(val))?.OwnerId == user.Username)
                                record.AssetIds.Add(val);
                        }
                    }
                }
                catch { }

                // Runs even when the body was empty or invalid, so an update with no usable fields
                // still saves the record.
                await _assetService.SaveSharedLinkAsync(record);

                var assets = await GetSharedLinkAssetsAsync(record);

                await SendJson(ctx.Response, BuildSharedLinkDto(record, BuildUserDto(user), assets ?? new List<object>()));
                return;
            }

            if (httpMethod == "DELETE")
            {
                // The id is the last path segment, e.g. /api/shared-links/xyz gives "xyz".
                var linkId = fullPath.Split('/').Last();
                var existing = await _assetService.GetSharedLinkAsync(linkId);
                if (existing != null && !string.Equals(existing.OwnerId, user.Username, StringComparison.Ordinal))
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Shared link not found" });
                    return;
                }
                // Deletion runs whether or not a record was found. The reply echoes the deleted
                // link's DTO when one existed; otherwise it returns only the id.
                await _assetService.DeleteSharedLinkAsync(linkId);
                ctx.Response.StatusCode = 200;
                if (existing != null)
                {
                    var assets = await GetSharedLinkAssetsAsync(existing);
                    await SendJson(ctx.Response, BuildSharedLinkDto(existing, BuildUserDto(user), assets ?? new List<object>()));
                }
                else
                {
                    await SendJson(ctx.Response, new Dictionary<string, object?> { ["id"] = linkId });
                }
                return;
            }

            // Reached by any other method, typically GET /api/shared-links; lists only links owned
            // by the caller. Each link costs one metadata lookup per asset, plus one album lookup
            // for album links.
            var links = await _assetService.ListSharedLinksAsync(user.Username);
            OnLog($"[SHARED-LINKS GET] user={user.Username} found={links.Count} links");
            var listDtos = new List<object>();
            foreach (var link in links)
            {
                var assets = await GetSharedLinkAssetsAsync(link);
                listDtos.Add(BuildSharedLinkDto(link, BuildUserDto(user), assets ?? new List<object>()));
            }
            await SendJson(ctx.Response, listDtos);
        }

        private bool IsSharedLinkAuthorized(HttpListenerContext ctx, SharedLinkMeta record, string key)
        {
            // Links without a password are open to anyone holding the key.
            if (string.IsNullOrEmpty(record.Password)) return true;

            // Check query string
            var qPassword = ctx.Request.QueryString["password"];
            // The plain query-string password is how the generated viewer page authenticates its
            // reads and uploads.
            if (!string.IsNullOrEmpty(qPassword) && qPassword == record.Password) return true;

            // Check cookie
            var cookieHeader = ctx.Request.Headers["Cookie"];
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                // The Cookie header is parsed by hand. Each pair is split at its first '=' only,
                // so a value containing '=' stays whole, and the cookie name is matched ignoring
                // case.
                var cookies = cookieHeader.Split(';');
                foreach (var c in cookies)
                {
                    var parts = c.Trim().Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals(SharedLinkCookieName, StringComparison.OrdinalIgnoreCase))
                    {
                        var token = parts[1].Trim();
                        // A token must exist, be unexpired and have been issued for this exact
                        // key. A session from one link therefore does not open another.
                        if (_sharedLinkSessions.TryGetValue(token, out var session) && session.expiresAt > DateTime.UtcNow && session.key.Equals(key, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Validates the link, checks the posted password and issues a 24-hour session cookie. The
        /// key is read only from the query string; a key in the path is not used here.
        /// </summary>
        private async Task HandleSharedLinkLoginAsync(HttpListenerContext ctx)
        {
            var key = ctx.Request.QueryString["key"];
            if (string.IsNullOrEmpty(key))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "Shared link key is required" });
                return;
            }

            var record = await _assetService.FindSharedLinkByKeyAsync(key);
            if (record == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Shared link not found" });
                return;
            }

            // Expired links cannot start a session, so a valid cookie issued earlier keeps working
            // only until its own expiry or the link's, whichever is checked first.
            if (record.ExpiresAt.HasValue && record.ExpiresAt.Value <= DateTime.UtcNow)
            {
                ctx.Response.StatusCode = 410;
                await SendJson(ctx.Response, new { error = "Shared link expired" });
                return;
            }

            var body = "";
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch { }

            // Only a JSON string counts as a password. A number, null or unparsable body leaves
            // this null, which passes only when the link has no password.
            string? providedPassword = null;
            try
            {
                using var opts = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                if (opts.RootElement.TryGetProperty("password", out var pEl) && pEl.ValueKind == JsonValueKind.String)
                    providedPassword = pEl.GetString();
            }
            catch { }

            // Links without a password skip the check, so their visitors also receive a session
            // cookie.
            if (!string.IsNullOrEmpty(record.Password) && providedPassword != record.Password)
            {
                ctx.Response.StatusCode = 401;
                await SendJson(ctx.Response, new { message = "Password required", error = "Unauthorized", statusCode = 401 });
                return;
            }

            // Password valid or not required -> generate session token and set cookie
            var sessionToken = Guid.NewGuid().ToString("N");
            _sharedLinkSessions[sessionToken] = (key, DateTime.UtcNow.AddHours(24));

            // Cleanup expired sessions
            foreach (var oldKey in _sharedLinkSessions.Where(kv => kv.Value.expiresAt <= DateTime.UtcNow).Select(kv => kv.Key).ToList())
            {
                _sharedLinkSessions.TryRemove(oldKey, out _);
            }

            // Path=/ sends the cookie with every request to this server. HttpOnly keeps it from
            // page scripts, and SameSite=Lax withholds it from most cross-site subrequests.
            ctx.Response.Headers.Add("Set-Cookie", $"{SharedLinkCookieName}={sessionToken}; Path=/; HttpOnly; SameSite=Lax");
            ctx.Response.StatusCode = 201;
            var assets = await GetSharedLinkAssetsAsync(record);
            await SendJson(ctx.Response, BuildSharedLinkDto(record, null, assets));
        }

        /// <summary>
        /// Stores one uploaded file under the link owner, or reuses an existing asset with the same
        /// checksum. It then attaches the asset to the link and its album and answers with the
        /// refreshed link.
        /// </summary>
        private async Task HandleSharedLinkUploadAsync(HttpListenerContext ctx, SharedLinkMeta record)
        {
            // Declared outside the try so the finally block can release it. It stays null when an
            // early return or exception happens before acquisition.
            SemaphoreSlim? uploadGate = null;
            try
            {
                if (string.IsNullOrWhiteSpace(record.AlbumId))
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "Uploads are only supported for album shared links" });
                    return;
                }

                var contentType = ctx.Request.ContentType ?? "";
                if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "Expected multipart/form-data" });
                    return;
                }

                // Acquired only after the cheap checks pass. Every later return or exception still
                // reaches the finally block, which releases it.
                uploadGate = await AcquireUploadPipelineGateAsync(ctx.Request, "shared-upload");
                using var parsed = await ParseMultipartAsync(ctx.Request);

                if (!parsed.Files.Any())
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "No file found in upload" });
                    return;
                }

                // Only the first file part is processed and any others are ignored. The viewer
                // page sends one file per request.
                var fileEntry = parsed.Files.Values.First();
                // Name precedence: the "filename" form field, then the part's own file name, then
                // a generated "asset_" name.
                var originalFileName = parsed.Fields.GetValueOrDefault("filename") ?? fileEntry.FileName ?? $"asset_{Guid.NewGuid()}";

                var fileCreatedAt = DateTime.UtcNow;
                // Defaults to now when the field is absent. If the field is present but
                // unparsable, TryParse writes DateTime.MinValue into the variable, replacing that
                // default.
                if (parsed.Fields.TryGetValue("fileCreatedAt", out var cAt))
                    DateTime.TryParse(cAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out fileCreatedAt);
                var fileModifiedAt = DateTime.UtcNow;
                if (parsed.Fields.TryGetValue("fileModifiedAt", out var mAt))
                    DateTime.TryParse(mAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out fileModifiedAt);

                var mimeType = fileEntry.ContentType ?? "application/octet-stream";
                // The extension is consulted only when the client sent no type or the generic
                // binary type. Example: "clip.mp4" sent as octet-stream is stored under whatever
                // the MIME service maps ".mp4" to, if that is not the generic type again.
                if (mimeType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                {
                    var ext = Path.GetExtension(originalFileName);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        var guessed = MimeTypeService.GetMimeType(ext);
                        if (!guessed.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                            mimeType = guessed;
                    }
                }

                var assetType = mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "VIDEO" : "IMAGE";
                // The storage path uses the link owner and the file's creation date, so uploads by
                // visitors land in the owner's tree.
                var relativePath = MobileAssetService.BuildRelativePath(record.OwnerId, fileCreatedAt, originalFileName);

                string fullPath;
                if (_router != null)
                {
                    // The directory part of the relative path becomes a rooted virtual directory.
                    // Example: "u/2023/a.jpg" gives "/u/2023", which the router maps to a physical
                    // write directory.
                    var virtualDir = "/" + (Path.GetDirectoryName(relativePath)?.TrimStart('/') ?? string.Empty);
                    var targetDir = _router.ResolveWriteDirectory(virtualDir);
                    fullPath = EnsureUniqueFilePath(Path.Combine(targetDir, Path.GetFileName(relativePath)));
                    // Recomputed from the final path so the stored relative path matches the file
                    // actually written, including any rename made to keep the name unique.
                    relativePath = _router.GetRelativePath(fullPath);
                }
                else
                {
                    fullPath = Path.Combine(_rootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
                    fullPath = EnsureUniqueFilePath(fullPath);
                    // Same result without a router: the path is taken relative to the root
                    // directory, with forward slashes and a leading slash.
                    relativePath = "/" + Path.GetRelativePath(_rootDirectory, fullPath).Replace(Path.DirectorySeparatorChar, '/');
                }

                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                // The file is written and its checksum computed in one pass; the checksum drives
                // the duplicate check below.
                var checksum = await fileEntry.CopyToFileAndComputeChecksumAsync(fullPath);

                var existing = await _assetService.CheckExistingAsync(new List<string> { checksum });
                // Content already stored is not kept twice. The new copy is deleted, with delete
                // errors ignored, the existing asset is attached instead, and the reply is 200
                // rather than 201.
                if (existing.TryGetValue(checksum, out var existingId))
                {
                    try { if (File.Exists(fullPath)) File.Delete(fullPath); } catch { }
                    await AttachUploadToSharedLinkAsync(record, existingId);
                    ctx.Response.StatusCode = 200;
                    await SendSharedLinkResponseAsync(ctx, record);
                    return;
                }

                // The asset belongs to the link owner, is unencrypted, and uses the creation time
                // as its local time. A missing device asset id falls back to the original file
                // name.
                var meta = new AssetMeta
                {
                    Id = Guid.NewGuid().ToString(),
                    OwnerId = record.OwnerId,
                    OriginalFileName = originalFileName,
                    RelativePath = relativePath,
                    Checksum = checksum,
                    Type = assetType,
                    FileSize = fileEntry.Length,
                    IsEncrypted = false,
                    FileCreatedAt = fileCreatedAt,
                    FileModifiedAt = fileModifiedAt,
                    LocalDateTime = fileCreatedAt,
                    MimeType = mimeType,
                    IsFavorite = false,
                    DeviceId = parsed.Fields.GetValueOrDefault("deviceId") ?? "",
                    DeviceAssetId = parsed.Fields.GetValueOrDefault("deviceAssetId") ?? originalFileName
                };

                // EXIF is read from a fresh stream over the upload part before the metadata is
                // saved, so extracted values are stored with it.
                using (var src = fileEntry.OpenRead())
                    ExtractExifFromStream(src, meta);

                // The metadata is saved before it is attached, so the link and album never
                // reference an asset without metadata. Thumbnail warming is then started without
                // awaiting, so the response does not wait for it.
                await _assetService.SaveAssetMetaAsync(meta);
                await AttachUploadToSharedLinkAsync(record, meta.Id);
                _assetsHandlers.TryStartUploadThumbnailWarmAsync(meta, null, null);

                ctx.Response.StatusCode = 201;
                await SendSharedLinkResponseAsync(ctx, record);
            }
            catch (Exception ex)
            {
                // Any failure after validation, such as parsing, disk or save errors, is logged
                // and reported as 500 with the exception message.
                OnLog($"[SHARED-LINKS UPLOAD] error: {ex}");
                ctx.Response.StatusCode = 500;
                await SendJson(ctx.Response, new { error = "Upload failed", message = ex.Message });
            }
            finally
            {
                uploadGate?.Release();
            }
        }

        /// <summary>
        /// Adds the asset to the link's own id list and, when the album exists, to the album with a
        /// new UpdatedAt. Both adds skip duplicates. The album is saved before the link. A missing
        /// album is skipped and the link is still saved.
        /// </summary>
        private async Task AttachUploadToSharedLinkAsync(SharedLinkMeta record, string assetId)
        {
            if (!record.AssetIds.Contains(assetId))
                record.AssetIds.Add(assetId);

            if (!string.IsNullOrWhiteSpace(record.AlbumId))
            {
                var album = await _assetService.GetAlbumAsync(record.AlbumId);
                if (album != null)
                {
                    if (!album.AssetIds.Contains(assetId))
                        album.AssetIds.Add(assetId);
                    album.UpdatedAt = DateTime.UtcNow;
                    await _assetService.SaveAlbumAsync(album);
                }
            }

            await _assetService.SaveSharedLinkAsync(record);
        }

        private async Task SendSharedLinkResponseAsync(HttpListenerContext ctx, SharedLinkMeta record)
        {
            var assets = await GetSharedLinkAssetsAsync(record);
            await SendJson(ctx.Response, BuildSharedLinkDto(record, null, assets ?? new List<object>()));
        }

        /// <summary>
        /// The album's list replaces the link's own ids when the album can be loaded; if it is
        /// missing, the link's ids are used. Ids without metadata are dropped, and the stored order
        /// is kept.
        /// </summary>
        private async Task<List<object>> GetSharedLinkAssetsAsync(SharedLinkMeta record)
        {
            IEnumerable<string> assetIds = record.AssetIds;
            if (!string.IsNullOrWhiteSpace(record.AlbumId))
            {
                var album = await _assetService.GetAlbumAsync(record.AlbumId);
                if (album != null)
                    assetIds = album.AssetIds;
            }

            var dtos = new List<object>();
            foreach (var assetId in assetIds)
            {
                var meta = await _assetService.GetAssetMetaAsync(assetId);
                if (meta != null) dtos.Add(BuildAssetDto(meta));
            }
            return dtos;
        }

        /// <summary>
        /// Builds the wire shape of a link as a dictionary. Type is ALBUM whenever albumId is
        /// non-null, and the nested album block is built from the arguments only, with its asset
        /// count equal to the number of assets passed in. The owner and the single album user reuse
        /// the given user object or a synthesized one built from the owner id.
        /// </summary>
        private static Dictionary<string, object?> BuildSharedLinkDto(
            string id,
            string key,
            string? albumId,
            string? assetId,
            object? user = null,
            List<object>? assets = null,
            string? description = null,
            string? password = null,
            bool allowDownload = true,
            bool allowUpload = false,
            bool showMetadata = true,
            DateTime? expiresAt = null,
            DateTime? createdAt = null)
        {
            // With no user dictionary carrying a string "id", the owner id falls back to the link
            // id. On the public endpoints, which pass no user, userId therefore equals the link
            // id.
            var ownerId = id;
            if (user is Dictionary<string, object?> userDict && userDict.TryGetValue("id", out var ownerIdObj))
            {
                if (ownerIdObj is string ownerStr)
                {
                    ownerId = ownerStr;
                }
            }
            return new Dictionary<string, object?>
            {
                ["id"] = id,
                ["type"] = albumId != null ? "ALBUM" : "INDIVIDUAL",
                ["key"] = key,
                ["slug"] = (object?)null,
                ["description"] = description,
                ["password"] = password,
                ["userId"] = ownerId,
                ["assets"] = assets ?? new List<object>(),
                ["album"] = albumId != null ? new Dictionary<string, object?>
                {
                    ["id"] = albumId,
                    ["albumName"] = "Album",
                    ["description"] = "",
                    ["albumThumbnailAssetId"] = (object?)null,
                    ["createdAt"] = "2024-01-01T00:00:00.000Z",
                    ["updatedAt"] = "2024-01-01T00:00:00.000Z",
                    ["shared"] = false,
                    ["hasSharedLink"] = true,
                    ["isActivityEnabled"] = false,
                    ["assetCount"] = assets?.Count ?? 0,
                    ["owner"] = user ?? new Dictionary<string, object?>
                    {
                        ["id"] = ownerId,
                        ["name"] = "owner",
                        ["email"] = ownerId + "@localhost",
                        ["profileImagePath"] = "",
                        ["avatarColor"] = "primary",
                        ["profileChangedAt"] = "2024-01-01T00:00:00.000Z"
                    },
                    ["ownerId"] = ownerId,
                    ["albumUsers"] = new List<object>
                    {
                        new Dictionary<string, object?>
                        {
                            ["role"] = "editor",
                            ["user"] = user ?? new Dictionary<string, object?>
                            {
                                ["id"] = ownerId,
                                ["name"] = "owner",
                                ["email"] = ownerId + "@localhost",
                                ["profileImagePath"] = "",
                                ["avatarColor"] = "primary",
                                ["profileChangedAt"] = "2024-01-01T00:00:00.000Z"
                            }
                        }
                    }
                } : null,
                ["expiresAt"] = expiresAt?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["createdAt"] = (createdAt ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["allowUpload"] = allowUpload,
                ["allowDownload"] = allowDownload,
                ["showMetadata"] = showMetadata
            };
        }

        /// <summary>
        /// Maps a stored record onto the field-level builder; no single asset id is passed.
        /// </summary>
        private static Dictionary<string, object?> BuildSharedLinkDto(
            SharedLinkMeta record,
            object? user,
            List<object>? assets = null)
        {
            return BuildSharedLinkDto(
                record.Id,
                record.Key,
                record.AlbumId,
                null,
                user,
                assets,
                record.Description,
                record.Password,
                record.AllowDownload,
                record.AllowUpload,
                record.ShowMetadata,
                record.ExpiresAt,
                record.CreatedAt);
        }

        /// <summary>
        /// Serves the viewer page for a key, even when no link matches. In that case the page
        /// renders with defaults and its script reports the link as not found or expired once its
        /// fetch fails.
        /// </summary>
        public async Task HandleSharedLinkPageAsync(HttpListenerContext ctx, string key)
        {
            var record = await _assetService.FindSharedLinkByKeyAsync(key);

            var resolvedAssets = new List<object>();
            if (record != null)
            {
                foreach (var assetId in record.AssetIds)
                {
                    var meta = await _assetService.GetAssetMetaAsync(assetId);
                    if (meta != null) resolvedAssets.Add(BuildAssetDto(meta));
                }
            }

            var assetPayload = record != null
                ? BuildSharedLinkDto(record.Id, record.Key, record.AlbumId, null, null, resolvedAssets)
                : BuildSharedLinkDto(key, key, null, null, null, resolvedAssets);
            var assetJson = JsonSerializer.Serialize(assetPayload, ImmichHandlerBase._jsonOptions);

            // The server URL is embedded in a meta tag of the page.
            var rawBaseUrl = ImmichHandlerBase.GetPublicServerUrl(ctx.Request);

            // The key and description are HTML-encoded before being placed in markup. Inside the
            // script the key is emitted through JsonSerializer, so it becomes a quoted JavaScript
            // string.
            var safeKey = WebUtility.HtmlEncode(key);
            var descHtml = !string.IsNullOrEmpty(record?.Description) ? "<p class=\"desc\">" + WebUtility.HtmlEncode(record.Description) + "</p>" : "";

            // Decides which panel is visible first and whether the script loads assets at once or
            // waits for the password form.
            var hasPassword = !string.IsNullOrEmpty(record?.Password);
            // Download links and metadata footers default to shown when no record matched the key.
            var allowDownload = record?.AllowDownload ?? true;
            var showMetadata = record?.ShowMetadata ?? true;
            // Verbatim interpolated template: doubled quotes are literal quotes and doubled braces
            // are literal CSS or JS braces. The script fetches the link at once when no password
            // is needed. Otherwise submitPassword sends the password to /me, treats 401 or 403 as
            // wrong, and renders on success. Uploads go one file per request in sequence, with
            // progress equal to finished bytes plus current loaded bytes over total: files of 100
            // and 300 bytes with half the second sent show round(250*100/400) = 63%. Afterwards
            // the link is fetched and rendered again.
            var html = $@"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"">
  <meta name=""immich-server-url"" content=""{rawBaseUrl}"">
  <meta name=""immich-api-key"" content="""">
  <title>Shared Content</title>
  <style>
        :root {{
            --bg0:#0e1420;
            --bg1:#162339;
            --card:#0f1b2d;
            --line:#2a3f5f;
            --text:#e8f0ff;
            --muted:#9ab0cf;
            --accent:#4cb5ff;
            --accent2:#3de0c8;
            --danger:#ff7d7d;
        }}
        body {{
            margin:0;
            color:var(--text);
            background:
                radial-gradient(1200px 600px at -10% -20%, #274b7a 0%, transparent 55%),
                radial-gradient(800px 500px at 110% -30%, #1f6f68 0%, transparent 52%),
                linear-gradient(180deg, var(--bg1) 0%, var(--bg0) 100%);
            font-family: Segoe UI, Tahoma, sans-serif;
            min-height:100vh;
        }}
        .container {{ max-width: 1120px; margin: 0 auto; padding: 26px 16px 34px; }}
        .hero {{ border:1px solid rgba(255,255,255,.14); background:linear-gradient(180deg, rgba(255,255,255,.08), rgba(255,255,255,.03)); border-radius:16px; padding:16px 18px; margin-bottom:16px; backdrop-filter: blur(8px); }}
        .hero h2 {{ margin:0 0 8px; font-size:20px; }}
        .desc {{ color: var(--muted); margin: 0; line-height:1.45; }}
        .meta {{ display:flex; gap:8px; margin-top:10px; flex-wrap:wrap; }}
        .badge {{ border:1px solid var(--line); background:rgba(10,24,44,.55); color:var(--muted); border-radius:999px; font-size:12px; padding:4px 10px; }}
        .grid {{ display:grid; grid-template-columns:repeat(auto-fill,minmax(240px,1fr)); gap:12px; }}
        .asset {{ position:relative; border:1px solid rgba(255,255,255,.12); border-radius:14px; overflow:hidden; background:var(--card); box-shadow:0 8px 26px rgba(0,0,0,.25); }}
        .asset-media {{ position:relative; aspect-ratio:1/1; background:#0b1320; }}
        .asset img,.asset video {{ width:100%; height:100%; object-fit:cover; display:block; }}
        .asset .type {{ position:absolute; left:8px; top:8px; font-size:11px; font-weight:700; border-radius:999px; padding:4px 8px; color:#d9f1ff; background:rgba(8,16,30,.72); border:1px solid rgba(255,255,255,.22); }}
        .asset .dl {{ position:absolute; right:8px; top:8px; color:#fff; text-decoration:none; font-size:11px; border:1px solid rgba(255,255,255,.3); background:rgba(6,14,28,.75); border-radius:999px; padding:4px 9px; }}
        .asset .video-fallback {{ position:absolute; inset:auto 10px 10px 10px; background:rgba(0,0,0,.55); border:1px solid rgba(255,255,255,.22); color:#f3f7ff; padding:8px; border-radius:10px; font-size:12px; display:none; }}
        .asset .video-fallback a {{ color:var(--accent); }}
        .asset-footer {{ padding:9px 10px 10px; border-top:1px solid rgba(255,255,255,.08); }}
        .asset-title {{ font-size:12px; color:#eef5ff; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }}
        .asset-sub {{ font-size:11px; color:var(--muted); margin-top:4px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; }}
        .upload-box {{ margin: 0 0 18px; border:1px solid rgba(255,255,255,.18); border-radius:14px; padding:14px; background:linear-gradient(180deg, rgba(255,255,255,.06), rgba(255,255,255,.02)); display:none; }}
        .upload-title {{ font-size:14px; font-weight:700; margin-bottom:10px; }}
        .upload-row {{ display:flex; gap:10px; flex-wrap:wrap; align-items:center; }}
        .upload-row input[type=file] {{ flex:1; min-width:240px; color:var(--muted); padding:8px; border:1px dashed rgba(255,255,255,.2); border-radius:10px; background:rgba(8,16,30,.45); }}
        .upload-row button {{ padding:10px 14px; border:none; border-radius:10px; background:linear-gradient(90deg, var(--accent), var(--accent2)); color:#07223f; font-weight:700; cursor:pointer; }}
        .upload-row button[disabled] {{ opacity:.65; cursor:not-allowed; }}
        .upload-help {{ margin-top:8px; font-size:12px; color:var(--muted); line-height:1.45; }}
        .upload-progress-wrap {{ margin-top:10px; height:10px; border-radius:999px; background:rgba(255,255,255,.12); overflow:hidden; }}
        .upload-progress-fill {{ height:100%; width:0%; background:linear-gradient(90deg,var(--accent),var(--accent2)); transition:width .15s linear; }}
        .upload-status {{ margin-top:8px; font-size:12px; color:#d6e7ff; min-height:16px; }}
        .loading {{ text-align:center; padding:60px 20px; color:var(--muted); }}
        #pw-screen {{ max-width: 380px; margin: 78px auto; border:1px solid rgba(255,255,255,.18); background:linear-gradient(180deg, rgba(255,255,255,.08), rgba(255,255,255,.02)); padding: 28px; border-radius: 16px; text-align: center; backdrop-filter:blur(8px); }}
        #pw-screen input {{ width:100%; padding:11px; margin:14px 0 8px; border-radius:9px; border:1px solid rgba(255,255,255,.25); background:rgba(8,14,24,.7); color:#fff; font-size:14px; }}
        #pw-screen button {{ width:100%; padding:10px; border:none; border-radius:10px; background:linear-gradient(90deg, var(--accent), var(--accent2)); color:#07223f; font-weight:700; font-size:14px; cursor:pointer; }}
        #pw-err {{ color: var(--danger); font-size:13px; min-height:18px; }}
  </style>
</head>
<body>
<div id=""pw-screen"" style=""display:{(hasPassword ? "block" : "none")}"">
  <h2>🔒 Password Protected</h2>
  <p>Enter the password to view this shared content.</p>
  <input type=""password"" id=""pw-input"" placeholder=""Password"" />
  <div id=""pw-err""></div>
  <button onclick=""submitPassword()"">Unlock</button>
</div>
<div class=""container"" id=""content"" style=""display:{(hasPassword ? "none" : "block")}"">
    <div class=""hero"">
        <h2>Shared Content</h2>
        {descHtml}
        <div class=""meta"">
            <span class=""badge"">{(allowDownload ? "Downloads enabled" : "View only")}</span>
            {(record?.AllowUpload == true ? "<span class=\"badge\">Album upload enabled</span>" : "")}
            <span class=""badge"">Share key: {safeKey}</span>
        </div>
    </div>
  <div id=""grid"" class=""grid""><div class=""loading"">Loading...</div></div>
</div>
<script>
(async function() {{
  var key = {JsonSerializer.Serialize(key)};
  var allowDownload = {(allowDownload ? "true" : "false")};
    var showMetadata = {(showMetadata ? "true" : "false")};
  var hasPassword = {(hasPassword ? "true" : "false")};
    var currentLink = null;
    var currentPassword = '';

    function ensureUploadBox() {{
        var content = document.getElementById('content');
        if (!content || document.getElementById('upload-box')) return;

        var box = document.createElement('div');
        box.id = 'upload-box';
        box.className = 'upload-box';
        box.style.display = 'none';

        var title = document.createElement('div');
        title.className = 'upload-title';
        title.textContent = 'Upload to shared album';

        var row = document.createElement('div');
        row.className = 'upload-row';

        var input = document.createElement('input');
        input.id = 'upload-input';
        input.type = 'file';
        input.multiple = true;

        var button = document.createElement('button');
        button.id = 'upload-btn';
        button.type = 'button';
        button.textContent = 'Start upload';

        var help = document.createElement('div');
        help.className = 'upload-help';
        help.textContent = 'You can select multiple files. Progress is shown as overall percentage.';

        var progWrap = document.createElement('div');
        progWrap.className = 'upload-progress-wrap';
        var progFill = document.createElement('div');
        progFill.id = 'upload-progress-fill';
        progFill.className = 'upload-progress-fill';
        progWrap.appendChild(progFill);

        var status = document.createElement('div');
        status.id = 'upload-status';
        status.className = 'upload-status';

        row.appendChild(input);
        row.appendChild(button);
        box.appendChild(title);
        box.appendChild(row);
        box.appendChild(help);
        box.appendChild(progWrap);
        box.appendChild(status);

        content.insertBefore(box, document.getElementById('grid'));
        button.addEventListener('click', uploadSharedFiles);
    }}

    function setUploadProgress(percent, text) {{
        var fill = document.getElementById('upload-progress-fill');
        var status = document.getElementById('upload-status');
        if (fill) fill.style.width = Math.max(0, Math.min(100, percent)) + '%';
        if (status && text) status.textContent = text;
    }}

    function uploadOneFile(url, form, file, index, total, uploadedBytes, totalBytes) {{
        return new Promise(function(resolve, reject) {{
            var xhr = new XMLHttpRequest();
            xhr.open('POST', url, true);

            xhr.upload.onprogress = function(e) {{
                if (!e.lengthComputable || totalBytes <= 0) return;
                var done = uploadedBytes + e.loaded;
                var pct = Math.round((done * 100) / totalBytes);
                setUploadProgress(pct, 'Uploading ' + (index + 1) + '/' + total + ' (' + pct + '%): ' + file.name);
            }};

            xhr.onload = function() {{
                if (xhr.status >= 200 && xhr.status < 300) resolve();
                else reject(new Error('HTTP ' + xhr.status));
            }};
            xhr.onerror = function() {{ reject(new Error('Network error')); }};
            xhr.send(form);
        }});
    }}

  window.submitPassword = async function() {{
    var pw = document.getElementById('pw-input').value;
    var r = await fetch('/api/shared-links/me?key=' + encodeURIComponent(key) + '&password=' + encodeURIComponent(pw));
    if (r.status === 401 || r.status === 403) {{
      document.getElementById('pw-err').textContent = 'Incorrect password.';
      return;
    }}
    var link = await r.json();
    if (link && link.id) {{
            currentLink = link;
            currentPassword = pw;
      document.getElementById('pw-screen').style.display = 'none';
      document.getElementById('content').style.display = 'block';
      renderAssets(link, pw);
    }} else {{
      document.getElementById('pw-err').textContent = 'Incorrect password.';
    }}
  }};

  document.getElementById('pw-input') && document.getElementById('pw-input').addEventListener('keydown', function(e) {{
    if (e.key === 'Enter') window.submitPassword();
  }});

  function renderAssets(link, pw) {{
        currentLink = link;
        currentPassword = pw || '';
        ensureUploadBox();

        var uploadBox = document.getElementById('upload-box');
        var uploadStatus = document.getElementById('upload-status');
        var canUpload = !!link.allowUpload;
        if (uploadBox) uploadBox.style.display = canUpload ? 'block' : 'none';
        if (uploadStatus) uploadStatus.textContent = canUpload ? 'You can upload files to this album.' : '';

        var assets = (link.album && link.album.assets) ? link.album.assets : (link.assets || []);
    var grid = document.getElementById('grid');
    if (assets.length === 0) {{ grid.innerHTML = '<p>No assets in this shared link.</p>'; return; }}
    grid.innerHTML = '';
    assets.forEach(function(a) {{
      var div = document.createElement('div');
      div.className = 'asset';
      var q = '?key=' + encodeURIComponent(key) + (pw ? '&password=' + encodeURIComponent(pw) : '');

            var media = document.createElement('div');
            media.className = 'asset-media';

            var type = document.createElement('div');
            type.className = 'type';
            type.textContent = a.type === 'VIDEO' ? 'VIDEO' : 'PHOTO';
            media.appendChild(type);

      if (a.type === 'VIDEO') {{
        var vid = document.createElement('video');
        vid.controls = true;
                vid.playsInline = true;
                vid.preload = 'metadata';
                vid.poster = '/api/assets/' + a.id + '/thumbnail' + q;
        vid.src = '/api/assets/' + a.id + '/original' + q;
                media.appendChild(vid);

                var fallback = document.createElement('div');
                fallback.className = 'video-fallback';
                fallback.innerHTML = 'Video could not start in this browser. <a href=\'' + '/api/assets/' + a.id + '/original' + q + '\' target=_blank>Open/Download</a>';
                media.appendChild(fallback);

                var ready = false;
                var timeoutId = setTimeout(function() {{
                    if (!ready) fallback.style.display = 'block';
                }}, 8000);

                vid.addEventListener('loadeddata', function() {{ ready = true; clearTimeout(timeoutId); fallback.style.display = 'none'; }});
                vid.addEventListener('canplay', function() {{ ready = true; clearTimeout(timeoutId); fallback.style.display = 'none'; }});
                vid.addEventListener('error', function() {{ clearTimeout(timeoutId); fallback.style.display = 'block'; }});
                vid.addEventListener('stalled', function() {{ fallback.style.display = 'block'; }});
      }} else {{
        var img = document.createElement('img');
        img.src = '/api/assets/' + a.id + '/thumbnail' + q;
        img.alt = a.originalFileName || '';
        img.onclick = function() {{ window.open('/api/assets/' + a.id + '/original' + q, '_blank'); }};
                media.appendChild(img);
      }}

            div.appendChild(media);

      if (allowDownload) {{
        var dl = document.createElement('a');
        dl.className = 'dl';
                dl.textContent = 'Download';
        dl.title = 'Download';
        dl.href = '/api/assets/' + a.id + '/original' + q;
        dl.download = a.originalFileName || 'download';
                media.appendChild(dl);
      }}

            if (showMetadata) {{
                var footer = document.createElement('div');
                footer.className = 'asset-footer';

                var title = document.createElement('div');
                title.className = 'asset-title';
                title.textContent = a.originalFileName || a.id;
                footer.appendChild(title);

                var sub = document.createElement('div');
                sub.className = 'asset-sub';
                sub.textContent = a.fileCreatedAt ? new Date(a.fileCreatedAt).toLocaleString() : (a.type === 'VIDEO' ? 'Video file' : 'Image file');
                footer.appendChild(sub);

                div.appendChild(footer);
            }}

      grid.appendChild(div);
    }});
  }}

    async function uploadSharedFiles() {{
        if (!currentLink || !currentLink.allowUpload) return;
        var input = document.getElementById('upload-input');
        var button = document.getElementById('upload-btn');
        if (!input || !input.files || input.files.length === 0) {{
            setUploadProgress(0, 'Choose one or more files first.');
            return;
        }}

        var files = Array.from(input.files);
        var totalBytes = files.reduce(function(sum, f) {{ return sum + (f.size || 0); }}, 0);
        var uploadedBytes = 0;
        var uploaded = 0;
        var failed = 0;

        input.disabled = true;
        if (button) button.disabled = true;
        setUploadProgress(0, 'Preparing upload...');

        for (var i = 0; i < files.length; i++) {{
            var file = files[i];
            var form = new FormData();
            form.append('assetData', file, file.name);
            form.append('filename', file.name);
            form.append('fileCreatedAt', new Date().toISOString());
            form.append('fileModifiedAt', new Date().toISOString());

            var url = '/api/shared-links/' + encodeURIComponent(key) + '/upload' + (currentPassword ? '?password=' + encodeURIComponent(currentPassword) : '');
            try {{
                await uploadOneFile(url, form, file, i, files.length, uploadedBytes, totalBytes);
                uploaded++;
            }} catch (e) {{
                failed++;
            }}
            uploadedBytes += file.size || 0;
            var finalPct = totalBytes > 0 ? Math.round((uploadedBytes * 100) / totalBytes) : Math.round(((i + 1) * 100) / files.length);
            setUploadProgress(finalPct, 'Processed ' + (i + 1) + '/' + files.length + ' (' + finalPct + '%)');
        }}

        input.value = '';
        input.disabled = false;
        if (button) button.disabled = false;
        setUploadProgress(100, 'Upload complete: ' + uploaded + ' success' + (failed ? ', ' + failed + ' failed' : '') + '.');

        try {{
            var refresh = await fetch('/api/shared-links/me?key=' + encodeURIComponent(key) + (currentPassword ? '&password=' + encodeURIComponent(currentPassword) : ''));
            if (refresh.ok) {{
                var freshLink = await refresh.json();
                currentLink = freshLink;
                renderAssets(freshLink, currentPassword);
            }}
        }} catch (e) {{}}
    }}

  if (!hasPassword) {{
    try {{
      var r = await fetch('/api/shared-links/me?key=' + encodeURIComponent(key));
      if (!r.ok) {{ document.getElementById('grid').innerHTML = '<p>Shared link not found or expired.</p>'; return; }}
      var link = await r.json();
      renderAssets(link, '');
    }} catch(e) {{
      document.getElementById('grid').innerHTML = '<p>Error loading: ' + e + '</p>';
    }}
  }}
}})();
</script>
</body>
</html>";

            // The length header uses the UTF-8 byte count rather than the string length, since the
            // page contains multi-byte characters such as the lock symbol.
            var bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Closing the response ends the request here, so nothing may be written to this
            // context afterwards.
            ctx.Response.Close();
        }
    }
}
