/*
 * Serves REST-style JSON routes for a photo library: memories, tags, notifications, sessions,
 * partners, folder views, downloads, system metadata, stacks, duplicates, activities and jobs.
 * Each public handler takes an HttpListenerContext, resolves the caller with GetAuthenticatedUser,
 * splits the path with GetRouteTail or substring checks, and branches on the upper-cased HTTP
 * method. HandleSystemMetadataAsync looks at the caller only for its onboarding POST. Mutable
 * per-user data lives in the shared ImmichCompatState from the base class. Dictionaries guarded by
 * CompatStateLock or StackStateLock are read and written under that lock, with snapshots copied
 * out before filtering. Handlers that persist call the matching Ensure...Loaded method first and
 * the matching Persist method after a change.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FileServerLib;
using FileServerLib.Handlers.Immich;
using FileServerLib.Models;
using FileServerLib.Services;
using SkiaSharp;

namespace FileServerLib.Handlers;

/// <summary>
/// Groups the activity-style route handlers on top of ImmichCompatHandlerBase. The base receives
/// every service (_assetService, _tagService, _userManager) and the shared _state, and supplies the
/// JSON, auth and route helpers these methods call.
/// </summary>
public sealed class ImmichActivityHandlers : ImmichCompatHandlerBase
{
    /// <summary>
    /// Hands every dependency straight to the base constructor; this class declares no fields of
    /// its own, so all state it touches lives in the shared ImmichCompatState passed in.
    /// </summary>
    public ImmichActivityHandlers(
        MobileAssetService assetService,
        UserManager userManager,
        string rootDirectory,
        StorageRouter router,
        FfmpegService ffmpegService,
        MemoryPressureService memoryPressureService,
        TagService tagService,
        ImmichCompatState state)
        : base(assetService, userManager, rootDirectory, router, ffmpegService, memoryPressureService, tagService, state)
    {
    }

    /// <summary>
    /// Answers memory routes from views rebuilt on every request by BuildMemoryViewsAsync, so ids
    /// are looked up in that fresh list rather than in stored state. GET serves statistics, one
    /// memory's assets, one memory or the whole list. PATCH or PUT merge flags and timestamps into
    /// a per-user MemoryState, and DELETE stamps DeletedAtUtc. Any other method, or PATCH, PUT or
    /// DELETE without an id, falls through to a bare 204.
    /// </summary>
    public async Task HandleMemoriesAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        
        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
        // As used here, GetRouteTail yields the segment after "memories" and the sub-route after
        // that, so /memories/abc/assets gives ("abc", "assets").
        var (memoryId, memoryRoute, _) = GetRouteTail(ctx.Request, "memories");
        var memories = await BuildMemoryViewsAsync(user.Username);
        
        if (method == "GET")
        {
            // Checked first, so a path containing "/statistics" never reaches the id lookups
            // below. The count is the size of the freshly built view list.
            if (path.Contains("/statistics", StringComparison.OrdinalIgnoreCase))
            {
                await SendJson(ctx.Response, new { total = memories.Count });
                return;
            }
            // The assets sub-route must be tested before the plain id branch. Otherwise
            // /memories/{id}/assets would match that branch too and return the memory instead of
            // its asset list.
            if (!string.IsNullOrWhiteSpace(memoryId) && string.Equals(memoryRoute, "assets", StringComparison.OrdinalIgnoreCase))
            {
                var memory = memories.FirstOrDefault(item => string.Equals(item.Id, memoryId, StringComparison.OrdinalIgnoreCase));
                if (memory == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Memory not found" });
                    return;
                }

                await SendJson(ctx.Response, memory.Assets.Select(BuildAssetDto).ToList());
                return;
            }
            if (!string.IsNullOrWhiteSpace(memoryId))
            {
                var memory = memories.FirstOrDefault(item => string.Equals(item.Id, memoryId, StringComparison.OrdinalIgnoreCase));
                if (memory == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Memory not found" });
                    return;
                }

                await SendJson(ctx.Response, BuildMemoryDto(user, memory));
                return;
            }
            await SendJson(ctx.Response, memories.Select(memory => BuildMemoryDto(user, memory)).ToList());
            return;
        }
        if ((method == "PATCH" || method == "PUT") && !string.IsNullOrWhiteSpace(memoryId))
        {
            var memory = memories.FirstOrDefault(item => string.Equals(item.Id, memoryId, StringComparison.OrdinalIgnoreCase));
            if (memory == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Memory not found" });
                return;
            }

            // Per-memory flags are kept apart from the generated views, keyed by
            // GetMemoryStateKey(username, memory id), so the same memory id under two users gets
            // two states. GetOrAdd creates an empty state the first time a memory is edited.
            var state = _state.MemoryStates.GetOrAdd(GetMemoryStateKey(user.Username, memory.Id), _ => new ImmichCompatModels.MemoryState());
            // A failure while reading the body leaves it empty; it is then parsed as "{}" and
            // changes nothing.
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            // Each field is applied only if present and valid: isSaved must read as a boolean, and
            // the date fields must parse as ISO date-times. So {"isSaved":true,"seenAt":"bad"}
            // sets IsSaved and leaves SeenAtUtc as it was. Malformed JSON is swallowed and no
            // field changes.
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadBoolean(doc.RootElement, out var isSaved, "isSaved"))
                    state.IsSaved = isSaved;
                if (TryReadString(doc.RootElement, out var seenAtIso, "seenAt") && TryParseIsoDateTime(seenAtIso, out var seenAt))
                    state.SeenAtUtc = seenAt;
                if (TryReadString(doc.RootElement, out var showAtIso, "showAt") && TryParseIsoDateTime(showAtIso, out var showAt))
                    state.ShowAtUtc = showAt;
                if (TryReadString(doc.RootElement, out var hideAtIso, "hideAt") && TryParseIsoDateTime(hideAtIso, out var hideAt))
                    state.HideAtUtc = hideAt;
                if (TryReadString(doc.RootElement, out var deletedAtIso, "deletedAt") && TryParseIsoDateTime(deletedAtIso, out var deletedAt))
                    state.DeletedAtUtc = deletedAt;
            }
            catch
            {
            }

            // UpdatedAtUtc is stamped even when the body changed nothing. The reply is built by
            // BuildMemoryDto for the same view.
            state.UpdatedAtUtc = DateTime.UtcNow;
            await SendJson(ctx.Response, BuildMemoryDto(user, memory));
            return;
        }
        if (method == "DELETE" && !string.IsNullOrWhiteSpace(memoryId))
        {
            var memory = memories.FirstOrDefault(item => string.Equals(item.Id, memoryId, StringComparison.OrdinalIgnoreCase));
            if (memory == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Memory not found" });
                return;
            }

            // Deletion records DeletedAtUtc and UpdatedAtUtc on the state object; nothing is
            // removed from the view list itself.
            var state = _state.MemoryStates.GetOrAdd(GetMemoryStateKey(user.Username, memory.Id), _ => new ImmichCompatModels.MemoryState());
            state.DeletedAtUtc = DateTime.UtcNow;
            state.UpdatedAtUtc = DateTime.UtcNow;
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // Fallback for every other method and for PATCH, PUT or DELETE without a memory id:
        // replies 204 with no body.
        ctx.Response.StatusCode = 204;
        ctx.Response.Close();
    }

    /// <summary>
    /// Routes tag requests in a fixed order. The /assets bulk-tagging route comes first. Next come
    /// single-tag GET, DELETE and PATCH/PUT when the path carries a tag id. Last come collection
    /// GET, POST and a bulk PUT upsert. The order matters because PUT appears twice: with a tag id
    /// it edits that tag's color, and without one it creates or refreshes tags by name. Any other
    /// combination gets 405.
    /// </summary>
    public async Task HandleTagsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
        // TryExtractTagId receives this lower-cased path, so a tag id taken from the URL is
        // already lower-case when it reaches the tag service.
        var lowerPath = path.ToLowerInvariant();
        var httpMethod = ctx.Request.HttpMethod.ToUpperInvariant();
        // Without a tag service, every tag route replies with an empty JSON array, whatever the
        // method.
        if (_tagService == null)
        {
            await SendJson(ctx.Response, new List<object>());
            return;
        }
        // Any path ending in /assets lands here, including /tags/{id}/assets. The id in such a
        // path is not read; the tags to apply come only from the body.
        if (lowerPath.EndsWith("/assets", StringComparison.OrdinalIgnoreCase))
        {
            if (httpMethod != "PUT")
            {
                ctx.Response.StatusCode = 405;
                ctx.Response.Close();
                return;
            }
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }
            var assetIds = new List<string>();
            var tagIds = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                assetIds = ReadStringArray(doc.RootElement, "assetIds", "ids");
                tagIds = ReadStringArray(doc.RootElement, "tagIds", "tags");
            }
            catch
            {
            }

            // Both lists are required. Either key name is accepted ("assetIds" or "ids", "tagIds"
            // or "tags"). A body that fails to parse leaves both lists empty and yields 400.
            if (assetIds.Count == 0 || tagIds.Count == 0)
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "assetIds and tagIds are required" });
                return;
            }

            // updated counts the assets that were tagged. Asset ids are de-duplicated ignoring
            // case. An asset is skipped when it has no metadata or its OwnerId is not exactly the
            // caller's username (ordinal compare). All tagIds go to AddTagsToFile on the asset's
            // RelativePath. Example: ["a","A","b"] with b owned by someone else makes one
            // AddTagsToFile call and replies {"updated":1}.
            var updated = 0;
            foreach (var assetId in assetIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var meta = await _assetService.GetAssetMetaAsync(assetId);
                if (meta == null || meta.OwnerId != user.Username)
                    continue;

                await _tagService.AddTagsToFile(meta.RelativePath, tagIds, user.Username);
                updated++;
            }

            await SendJson(ctx.Response, new { updated });
            return;
        }

        // TryExtractTagId returns null for collection paths, so a non-empty tagPath is what sends
        // a request to the single-tag branches below instead of the collection ones.
        var tagPath = TryExtractTagId(lowerPath);
        if (httpMethod == "GET" && !string.IsNullOrEmpty(tagPath))
        {
            var existing = _tagService.GetTag(tagPath);
            if (existing == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Tag not found" });
                return;
            }

            await SendJson(ctx.Response, BuildTagDto(existing));
            return;
        }
        if (httpMethod == "DELETE" && !string.IsNullOrEmpty(tagPath))
        {
            // DeleteTag's boolean selects the status: 204 when a tag was removed, 404 otherwise.
            // Neither reply has a body.
            var deleted = await _tagService.DeleteTag(tagPath);
            ctx.Response.StatusCode = deleted ? 204 : 404;
            ctx.Response.Close();
            return;
        }
        // Only the color can change here. Name, description and creator are passed back unchanged
        // from the stored tag, and a missing or unreadable color keeps the old one.
        if ((httpMethod == "PATCH" || httpMethod == "PUT") && !string.IsNullOrEmpty(tagPath))
        {
            var existing = _tagService.GetTag(tagPath);
            if (existing == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Tag not found" });
                return;
            }

            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            string? color = null;
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var colorValue, "color"))
                    color = colorValue;
            }
            catch
            {
            }

            var updated = await _tagService.CreateOrUpdateTag(existing.Name, color ?? existing.Color, existing.Description, existing.CreatedBy);
            await SendJson(ctx.Response, BuildTagDto(updated));
            return;
        }
        if (httpMethod == "GET")
        {
            // Lists every tag the service holds for any authenticated caller; the list is not
            // filtered by creator.
            var list = _tagService.GetAllTags().Select(tag => BuildTagDto(tag)).ToList<object>();
            await SendJson(ctx.Response, list);
            return;
        }
        if (httpMethod == "POST")
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            // name is required and is trimmed before use. color falls back to "#808080" when it is
            // missing or blank. A body that fails to parse leaves name null and gives 400. Because
            // CreateOrUpdateTag is used, posting an existing name passes the new color, a null
            // description and the caller as creator. The reply is still 201.
            string? name = null;
            var color = "#808080";
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var nameValue, "name"))
                    name = nameValue;
                if (TryReadString(doc.RootElement, out var colorValue, "color"))
                    color = string.IsNullOrWhiteSpace(colorValue) ? "#808080" : colorValue;
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "Tag name is required" });
                return;
            }

            var created = await _tagService.CreateOrUpdateTag(name.Trim(), color, null, user.Username);
            ctx.Response.StatusCode = 201;
            await SendJson(ctx.Response, BuildTagDto(created));
            return;
        }
        if (httpMethod == "PUT")
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            // Bulk upsert by name: each entry in "tags" goes to CreateOrUpdateTag. An existing tag
            // matched ignoring case keeps its color, description and creator. A new one gets
            // "#808080" and the caller as creator. Example: {"tags":["Trip"]} with a stored "trip"
            // of color "#f00" passes ("Trip", "#f00", its description, its creator). A missing or
            // empty list returns [].
            List<string> tagNames = new();
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                tagNames = ReadStringArray(doc.RootElement, "tags");
            }
            catch
            {
            }

            // existingTags is read once before the loop, so a name repeated in the request is
            // matched against the tag set as it stood before the request each time.
            var existingTags = _tagService.GetAllTags();
            var createdTags = new List<object>();
            foreach (var tagName in tagNames)
            {
                var existing = existingTags.FirstOrDefault(t => t.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase));
                var created = await _tagService.CreateOrUpdateTag(tagName, existing?.Color ?? "#808080", existing?.Description, existing?.CreatedBy ?? user.Username);
                createdTags.Add(BuildTagDto(created));
            }
            await SendJson(ctx.Response, createdTags);
            return;
        }

        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Pulls the tag id out of /tags/{id} or /api/tags/{id}, testing the longer /api/ prefix first.
    /// Surrounding slashes are trimmed and the rest is URL-unescaped, so "/api/tags/my%20tag/"
    /// gives "my tag". An empty remainder, the literal "assets", or a path with neither prefix
    /// gives null.
    /// </summary>
    private static string? TryExtractTagId(string pathLower)
    {
        const string prefix = "/tags/";
        const string apiPrefix = "/api/tags/";
        var start = pathLower.StartsWith(apiPrefix, StringComparison.OrdinalIgnoreCase) ? apiPrefix : pathLower.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? prefix : null;
        if (start == null)
            return null;
        var rest = pathLower[start.Length..].Trim('/');
        if (string.IsNullOrWhiteSpace(rest) || rest.Equals("assets", StringComparison.OrdinalIgnoreCase))
            return null;
        return Uri.UnescapeDataString(rest);
    }

    /// <summary>
    /// Serves notifications stored in _state.NotificationStates, each tagged with its owner's
    /// Username. GET returns one by id or a filtered list, PUT sets ReadAtUtc on one notification
    /// or a list of ids, and DELETE removes one or many. Each write compares the owner with the
    /// caller ignoring case, so another user's ids are treated as not found or skipped. Changes are
    /// saved through PersistCompatStateAsync.
    /// </summary>
    public async Task HandleNotificationsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await EnsureCompatStateLoadedAsync();
        
        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var (notificationId, _, _) = GetRouteTail(ctx.Request, "notifications");
        if (method == "GET")
        {
            List<ImmichCompatModels.NotificationState> notifications;
            // The caller's notifications are copied out under CompatStateLock, so the id lookup,
            // filtering and DTO building below run without holding the lock.
            lock (_state.CompatStateLock)
            {
                notifications = _state.NotificationStates.Values
                    .Where(notification => string.Equals(notification.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (!string.IsNullOrWhiteSpace(notificationId))
            {
                var notification = notifications.FirstOrDefault(item => string.Equals(item.Id, notificationId, StringComparison.OrdinalIgnoreCase));
                if (notification == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Notification not found" });
                    return;
                }

                await SendJson(ctx.Response, BuildNotificationDto(notification));
                return;
            }

            // Query filters combine with AND, and each is skipped when blank. unread applies only
            // when it parses as a boolean: unread=true keeps notifications with no ReadAtUtc,
            // unread=false keeps read ones, and unread=maybe is ignored. Results come newest first
            // by CreatedAtUtc.
            var queryId = ctx.Request.QueryString["id"];
            var unreadRaw = ctx.Request.QueryString["unread"];
            var hasUnreadFilter = bool.TryParse(unreadRaw, out var unreadFilter);
            var level = ctx.Request.QueryString["level"];
            var type = ctx.Request.QueryString["type"];

            var filtered = notifications
                .Where(notification => string.IsNullOrWhiteSpace(queryId) || string.Equals(notification.Id, queryId, StringComparison.OrdinalIgnoreCase))
                .Where(notification => string.IsNullOrWhiteSpace(level) || string.Equals(notification.Level, level, StringComparison.OrdinalIgnoreCase))
                .Where(notification => string.IsNullOrWhiteSpace(type) || string.Equals(notification.Type, type, StringComparison.OrdinalIgnoreCase))
                .Where(notification => !hasUnreadFilter || unreadFilter == (notification.ReadAtUtc == null))
                .OrderByDescending(notification => notification.CreatedAtUtc)
                .Select(BuildNotificationDto)
                .ToList<object>();

            await SendJson(ctx.Response, filtered);
            return;
        }
        if (method == "PUT")
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            // An empty body is parsed as "{}", which carries no ids and no readAt.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (!string.IsNullOrWhiteSpace(notificationId))
            {
                ImmichCompatModels.NotificationState? updated = null;
                // A readAt that is present but cannot be read as a nullable ISO date-time gives
                // 400. When readAt is absent, the request goes on with whatever value
                // TryReadNullableIsoDateTime left in readAt.
                if (!TryReadNullableIsoDateTime(doc.RootElement, "readAt", out _, out var readAt))
                {
                    if (doc.RootElement.TryGetProperty("readAt", out _))
                    {
                        ctx.Response.StatusCode = 400;
                        await SendJson(ctx.Response, new { error = "Invalid readAt value" });
                        return;
                    }
                }

                // The existence check, the owner check and the assignment happen in one locked
                // block, so a delete from this handler cannot run between them. updated stays null
                // for a missing id or another user's notification, which the next step turns into
                // 404.
                lock (_state.CompatStateLock)
                {
                    if (_state.NotificationStates.TryGetValue(notificationId, out var existing)
                        && string.Equals(existing.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.ReadAtUtc = readAt;
                        updated = existing;
                    }
                }

                if (updated == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Notification not found" });
                    return;
                }

                await PersistCompatStateAsync();
                await SendJson(ctx.Response, BuildNotificationDto(updated));
                return;
            }

            // Bulk form: "ids" must be non-empty, and the same readAt rule applies. Ids are
            // de-duplicated ignoring case. Unknown ids and ids owned by others are skipped
            // silently, and the state is persisted and 204 returned once this point is reached.
            var ids = ReadStringArray(doc.RootElement, "ids");
            if (ids.Count == 0)
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "ids is required" });
                return;
            }
            if (!TryReadNullableIsoDateTime(doc.RootElement, "readAt", out _, out var sharedReadAt))
            {
                if (doc.RootElement.TryGetProperty("readAt", out _))
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "Invalid readAt value" });
                    return;
                }
            }

            lock (_state.CompatStateLock)
            {
                foreach (var notificationIdValue in ids.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (_state.NotificationStates.TryGetValue(notificationIdValue, out var existing)
                        && string.Equals(existing.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.ReadAtUtc = sharedReadAt;
                    }
                }
            }

            await PersistCompatStateAsync();
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // DELETE with an id removes that notification if the caller owns it. Without an id, it
        // reads a non-empty "ids" array from the body (400 if empty) and removes each owned entry.
        // changed records whether anything was removed, so persistence only follows a removal; the
        // reply is 204 either way.
        if (method == "DELETE")
        {
            var changed = false;
            if (!string.IsNullOrWhiteSpace(notificationId))
            {
                lock (_state.CompatStateLock)
                {
                    if (_state.NotificationStates.TryGetValue(notificationId, out var existing)
                        && string.Equals(existing.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        changed = _state.NotificationStates.Remove(notificationId);
                    }
                }
            }
            else
            {
                var body = string.Empty;
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                catch
                {
                }

                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var ids = ReadStringArray(doc.RootElement, "ids");
                if (ids.Count == 0)
                {
                    ctx.Response.StatusCode = 400;
                    await SendJson(ctx.Response, new { error = "ids is required" });
                    return;
                }

                lock (_state.CompatStateLock)
                {
                    foreach (var idValue in ids.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (_state.NotificationStates.TryGetValue(idValue, out var existing)
                            && string.Equals(existing.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                        {
                            changed |= _state.NotificationStates.Remove(idValue);
                        }
                    }
                }
            }

            if (changed)
                await PersistCompatStateAsync();
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // Methods other than GET, PUT and DELETE get 405 with no body.
        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Serves the caller's login sessions from _userManager. Sessions are addressed by the id
    /// BuildStableUuid("session:" + token), so each lookup recomputes that id for every session of
    /// the user and compares it with the path segment. The request's bearer token marks the current
    /// session and must resolve through GetSessionInfo, or the call is answered as unauthorized.
    /// </summary>
    public async Task HandleSessionsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        
        // Get the current token directly from the request
        var token = GetBearerToken(ctx.Request);
        if (string.IsNullOrWhiteSpace(token))
        {
            await Unauthorized(ctx);
            return;
        }
        
        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var (sessionId, sessionRoute, _) = GetRouteTail(ctx.Request, "sessions");

        var currentSession = _userManager.GetSessionInfo(token);
        if (currentSession == null)
        {
            await Unauthorized(ctx);
            return;
        }

        var currentSessionId = BuildStableUuid("session:" + token);
        var sessions = _userManager.GetSessions(user.Username);

        if (method == "GET")
        {
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                var selected = sessions.FirstOrDefault(session => string.Equals(BuildStableUuid("session:" + session.Token), sessionId, StringComparison.OrdinalIgnoreCase));
                if (selected == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Session not found" });
                    return;
                }

                await SendJson(ctx.Response, BuildSessionDto(ctx.Request, user, selected, token));
                return;
            }

            // The current session sorts first because OrderByDescending puts true ahead of false
            // for the token-equality key; the rest follow, newest CreatedAt first.
            var sessionsList = sessions
                .OrderByDescending(session => string.Equals(session.Token, token, StringComparison.Ordinal))
                .ThenByDescending(session => session.CreatedAt)
                .Select(session => BuildSessionDto(ctx.Request, user, session, token))
                .ToList<object>();
            await SendJson(ctx.Response, sessionsList);
            return;
        }
        // Creating a session: device OS and type default to what ParseSessionClientInfo reads from
        // the request, and the body fields deviceOS and deviceType override them. duration, in
        // seconds, is used only when it is a positive integral JSON number. So 3600 gives a
        // one-hour TimeSpan, while 0, -5, 1.5 or "3600" leave it null.
        if (method == "POST" && string.IsNullOrWhiteSpace(sessionId))
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            var (deviceOs, deviceType, appVersion) = ParseSessionClientInfo(ctx.Request);
            string? requestedDeviceOs = null;
            string? requestedDeviceType = null;
            TimeSpan? requestedDuration = null;

            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var deviceOsValue, "deviceOS"))
                    requestedDeviceOs = deviceOsValue;
                if (TryReadString(doc.RootElement, out var deviceTypeValue, "deviceType"))
                    requestedDeviceType = deviceTypeValue;
                if (doc.RootElement.TryGetProperty("duration", out var durationElement)
                    && durationElement.ValueKind == JsonValueKind.Number
                    && durationElement.TryGetInt64(out var durationSeconds)
                    && durationSeconds > 0)
                {
                    requestedDuration = TimeSpan.FromSeconds(durationSeconds);
                }
            }
            catch
            {
            }

            // The new session reuses the caller's session encryption key when there is one, and
            // the owner's key from the user manager otherwise.
            var encryptionKey = _userManager.GetSessionEncryptionKey(token) ?? _userManager.GetOwnerEncryptionKey(user.Username);
            var createdToken = _userManager.CreateSession(
                user.Username,
                encryptionKey,
                requestedDeviceOs ?? deviceOs,
                requestedDeviceType ?? deviceType,
                appVersion,
                requestedDuration);

            // A blank token from CreateSession, or a token that GetSessionInfo then cannot
            // resolve, counts as failure and gives 500.
            if (string.IsNullOrWhiteSpace(createdToken))
            {
                ctx.Response.StatusCode = 500;
                await SendJson(ctx.Response, new { error = "Unable to create session" });
                return;
            }

            var createdSession = _userManager.GetSessionInfo(createdToken);
            if (createdSession == null)
            {
                ctx.Response.StatusCode = 500;
                await SendJson(ctx.Response, new { error = "Unable to create session" });
                return;
            }

            // The DTO is built with the caller's token as the comparison token. The new session's
            // token is added under "token" only in this creation reply.
            var dto = BuildSessionDto(ctx.Request, user, createdSession, token);
            dto["token"] = createdToken;
            ctx.Response.StatusCode = 201;
            await SendJson(ctx.Response, dto);
            return;
        }
        // lock and unlock look up the addressed session among the caller's own sessions, answering
        // 404 when it is not found and 204 when it is.
        if (method == "POST" && (string.Equals(sessionRoute, "lock", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sessionRoute, "unlock", StringComparison.OrdinalIgnoreCase)))
        {
            var targetSession = string.IsNullOrWhiteSpace(sessionId)
                ? null
                : sessions.FirstOrDefault(session => string.Equals(BuildStableUuid("session:" + session.Token), sessionId, StringComparison.OrdinalIgnoreCase));
            if (targetSession == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Session not found" });
                return;
            }

            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // Only isPendingSyncReset is read from the body. When it is a boolean, it is stored in
        // SessionPendingSyncReset under the session id from the path. The reply is the session
        // DTO.
        if (method == "PUT" && !string.IsNullOrWhiteSpace(sessionId))
        {
            var targetSession = sessions.FirstOrDefault(session => string.Equals(BuildStableUuid("session:" + session.Token), sessionId, StringComparison.OrdinalIgnoreCase));
            if (targetSession == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Session not found" });
                return;
            }

            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadBoolean(doc.RootElement, out var pendingSyncReset, "isPendingSyncReset"))
                    _state.SessionPendingSyncReset[sessionId] = pendingSyncReset;
            }
            catch
            {
            }

            await SendJson(ctx.Response, BuildSessionDto(ctx.Request, user, targetSession, token));
            return;
        }
        // DELETE without an id calls LogoutAll with the username and the current token. With an
        // id, it logs out that one session and drops its pending-sync-reset entry, so the
        // dictionary keeps nothing for a session that is gone.
        if (method == "DELETE")
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                _userManager.LogoutAll(user.Username, token);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            var targetSession = sessions.FirstOrDefault(session => string.Equals(BuildStableUuid("session:" + session.Token), sessionId, StringComparison.OrdinalIgnoreCase));
            if (targetSession == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Session not found" });
                return;
            }

            _userManager.Logout(targetSession.Token);
            _state.SessionPendingSyncReset.TryRemove(sessionId, out _);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // Any other method, or POST on another sub-route with an id, gets 405.
        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Keeps partner links in _state.PartnerRelations, a map from username to a
    /// ConcurrentDictionary whose keys are partner usernames. POST and DELETE edit both directions
    /// and persist. GET lists the caller's partners, and PUT replies with the partner's profile.
    /// The target comes from the lower-cased path and may be either computed UUID of a username or
    /// the username itself.
    /// </summary>
    public async Task HandlePartnersAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null)
        {
            await Unauthorized(ctx);
            return;
        }
        await EnsurePartnersLoadedAsync();

        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        // The target is taken by position: the third segment for /api/... paths and the second for
        // /partners/{x}. Example: "/api/partners/ab12" splits to [api, partners, ab12], giving
        // "ab12". Because the path is lower-cased first, the target is always lower case.
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? string.Empty;
        var segments = path.TrimStart('/').Split('/');
        var partnerPrefix = "partners";
        var targetUuid = "";
        if (segments.Length >= 3 && segments[0] == "api")
        {
            targetUuid = segments[2];
        }
        else if (segments.Length >= 2 && segments[0] == partnerPrefix)
        {
            targetUuid = segments[1];
        }

        var allUsers = _userManager.GetAllUsers();

        if (method == "GET")
        {
            // The list comes from the caller's own map, with each entry shaped as a user profile.
            // The id is UsernameToUuid of the partner name. A name without '@' gets "@localhost"
            // appended for the email, so "bob" becomes "bob@localhost". GetOrAdd creates an empty
            // map for a user with no partners yet, and the reply is then [].
            var direction = ctx.Request.QueryString["direction"] ?? "shared-by";
            var outgoing = _state.PartnerRelations.GetOrAdd(user.Username, _ => new ConcurrentDictionary<string, bool>());
            var list = outgoing.Keys.Select(pName =>
            {
                var other = allUsers.FirstOrDefault(u => u.Username == pName);
                var uuid = UsernameToUuid(pName);
                return new Dictionary<string, object>
                {
                    ["id"] = uuid,
                    ["name"] = pName,
                    ["email"] = pName.Contains('@') ? pName : pName + "@localhost",
                    ["avatarColor"] = "primary",
                    ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
                    ["profileImagePath"] = "",
                    ["inTimeline"] = true
                };
            }).ToList<object>();
            await SendJson(ctx.Response, list);
            return;
        }

        if (method == "POST" && !string.IsNullOrEmpty(targetUuid))
        {
            // A user matches when the target equals either UUID form of the username, or equals
            // the username ignoring case.
            var targetUser = allUsers.FirstOrDefault(u => UsernameToUuid(u.Username) == targetUuid || UsernameToUuidStatic(u.Username) == targetUuid || u.Username.Equals(targetUuid, StringComparison.OrdinalIgnoreCase));
            if (targetUser == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "User not found" });
                return;
            }
            // The link is stored both ways so each user sees the other in their own list. TryAdd
            // makes a repeated POST harmless, and the map is persisted before the 201 reply.
            _state.PartnerRelations.GetOrAdd(user.Username, _ => new ConcurrentDictionary<string, bool>()).TryAdd(targetUser.Username, true);
            _state.PartnerRelations.GetOrAdd(targetUser.Username, _ => new ConcurrentDictionary<string, bool>()).TryAdd(user.Username, true);
            await PersistPartnersAsync();
            ctx.Response.StatusCode = 201;
            await SendJson(ctx.Response, new Dictionary<string, object>
            {
                ["id"] = UsernameToUuid(targetUser.Username),
                ["name"] = targetUser.Username,
                ["email"] = targetUser.Username.Contains('@') ? targetUser.Username : targetUser.Username + "@localhost",
                ["avatarColor"] = "primary",
                ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
                ["profileImagePath"] = "",
                ["inTimeline"] = true
            });
            return;
        }

        // PUT resolves the target the same way and returns the same profile shape as POST, after
        // consuming the request body.
        if (method == "PUT" && !string.IsNullOrEmpty(targetUuid))
        {
            var targetUser = allUsers.FirstOrDefault(u => UsernameToUuid(u.Username) == targetUuid || UsernameToUuidStatic(u.Username) == targetUuid || u.Username.Equals(targetUuid, StringComparison.OrdinalIgnoreCase));
            if (targetUser == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "User not found" });
                return;
            }
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                await reader.ReadToEndAsync();
            }
            catch
            {
            }
            await SendJson(ctx.Response, new Dictionary<string, object>
            {
                ["id"] = UsernameToUuid(targetUser.Username),
                ["name"] = targetUser.Username,
                ["email"] = targetUser.Username.Contains('@') ? targetUser.Username : targetUser.Username + "@localhost",
                ["avatarColor"] = "primary",
                ["profileChangedAt"] = "2024-01-01T00:00:00.000Z",
                ["profileImagePath"] = "",
                ["inTimeline"] = true
            });
            return;
        }

        // Removes the link in both directions when the target resolves. An unknown target still
        // gets 204, and persistence happens only when the user was found.
        if (method == "DELETE" && !string.IsNullOrEmpty(targetUuid))
        {
            var targetUser = allUsers.FirstOrDefault(u => UsernameToUuid(u.Username) == targetUuid || UsernameToUuidStatic(u.Username) == targetUuid || u.Username.Equals(targetUuid, StringComparison.OrdinalIgnoreCase));
            if (targetUser != null)
            {
                if (_state.PartnerRelations.TryGetValue(user.Username, out var m1)) m1.TryRemove(targetUser.Username, out _);
                if (_state.PartnerRelations.TryGetValue(targetUser.Username, out var m2)) m2.TryRemove(user.Username, out _);
                await PersistPartnersAsync();
            }
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // Methods other than GET, and POST, PUT or DELETE without a target, end here with 400.
        ctx.Response.StatusCode = 400;
        await SendJson(ctx.Response, new { error = "Bad request" });
    }

    /// <summary>
    /// Derives a folder tree from the caller's visible assets. A unique-paths route returns every
    /// distinct folder path, sorted ignoring case. Otherwise the folder named by the path,
    /// folderPath or id query value (first non-null wins) is normalized. The reply holds that
    /// folder's assets, newest first, and its immediate child folders.
    /// </summary>
    public async Task HandleViewFolderAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? string.Empty;
        
        var visibleAssets = await GetVisibleAssetsAsync(user.Username);
        var folderPaths = visibleAssets
            .Select(GetAssetFolderPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (path.Contains("unique-paths", StringComparison.OrdinalIgnoreCase))
        {
            await SendJson(ctx.Response, folderPaths);
            return;
        }

        var requestedPath = NormalizeFolderPath(ctx.Request.QueryString["path"] ?? ctx.Request.QueryString["folderPath"] ?? ctx.Request.QueryString["id"]);
        var assetsInFolder = visibleAssets
            .Where(asset => string.Equals(GetAssetFolderPath(asset), requestedPath, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(asset => asset.FileCreatedAt)
            .Select(BuildAssetDto)
            .ToList<object>();

        // Child folders are found by prefix. With requestedPath "/a" and folders "/a", "/a/b/c",
        // "/a/d" and "/x": "/a" is dropped as itself, and "/x" lacks the "/a/" prefix. "/a/b/c"
        // leaves "b/c" and yields "/a/b", and "/a/d" yields "/a/d". At the root every folder but
        // "/" qualifies, so "/a/b" gives "/a". Children are de-duplicated and sorted ignoring
        // case.
        var folders = folderPaths
            .Where(folder => !string.Equals(folder, requestedPath, StringComparison.OrdinalIgnoreCase))
            .Where(folder => requestedPath == "/" ? folder != "/" : folder.StartsWith(requestedPath + "/", StringComparison.OrdinalIgnoreCase))
            .Select(folder =>
            {
                var relative = requestedPath == "/" ? folder.TrimStart('/') : folder[(requestedPath.Length + 1)..];
                var child = relative.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(child))
                    return null;

                return requestedPath == "/" ? NormalizeFolderPath("/" + child) : NormalizeFolderPath($"{requestedPath}/{child}");
            })
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .ToList();

        await SendJson(ctx.Response, new Dictionary<string, object>
        {
            ["assets"] = assetsInFolder,
            ["folders"] = folders
        });
    }

    /// <summary>
    /// Handles both download endpoints from one JSON body, which ResolveDownloadAssetsAsync first
    /// turns into the caller's assets. An info path returns a chunk plan, and an archive path
    /// streams a zip. The info test runs first, so a path containing both words is answered as
    /// info; any other path gets 400.
    /// </summary>
    public async Task HandleDownloadAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? string.Empty;
        var body = string.Empty;
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            body = await reader.ReadToEndAsync();
        }
        catch
        {
        }
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var resolvedAssets = await ResolveDownloadAssetsAsync(user, doc.RootElement);

        if (path.Contains("info", StringComparison.OrdinalIgnoreCase))
        {
            // archiveSize is the per-archive limit handed to ChunkDownloadAssets. The body can
            // replace the default only with a positive integral number. Each asset counts as at
            // least one byte, so assets sized 0, 10 and 20 give a totalSize of 31, and chunk sizes
            // are summed the same way.
            var archiveSize = 4294967296L;
            if (doc.RootElement.TryGetProperty("archiveSize", out var archiveSizeElement)
                && archiveSizeElement.ValueKind == JsonValueKind.Number
                && archiveSizeElement.TryGetInt64(out var parsedArchiveSize)
                && parsedArchiveSize > 0)
            {
                archiveSize = parsedArchiveSize;
            }

            var chunks = ChunkDownloadAssets(resolvedAssets, archiveSize)
                .Select(chunk => new Dictionary<string, object>
                {
                    ["assetIds"] = chunk.Select(asset => asset.Id).ToList(),
                    ["size"] = chunk.Sum(asset => Math.Max(1L, asset.FileSize))
                })
                .ToList<object>();

            var totalSize = resolvedAssets.Sum(asset => Math.Max(1L, asset.FileSize));
            await SendJson(ctx.Response, new { archives = chunks, totalSize = totalSize });
            return;
        }

        if (path.Contains("archive", StringComparison.OrdinalIgnoreCase))
        {
            // An empty selection gets a JSON 404 before any archive headers are set, because after
            // that point the response is committed to a chunked binary stream.
            if (resolvedAssets.Count == 0)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "No downloadable assets found" });
                return;
            }

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.SendChunked = true;
            // The file name carries the UTC time to the second and is percent-encoded in the
            // filename*=UTF-8'' form of Content-Disposition.
            ctx.Response.Headers["Content-Disposition"] = $"attachment; filename*=UTF-8''{Uri.EscapeDataString($"immich-download-{DateTime.UtcNow:yyyyMMddHHmmss}.zip")}";

            // usedNames is shared across all WriteAssetToArchiveAsync calls and ignores case, so
            // the helper can see every entry name already written to this archive. The request's
            // encryption key is looked up once and passed to each call.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var requestEncryptionKey = GetUserEncryptionKey(ctx.Request);
            try
            {
                // The zip is written straight into the response stream with leaveOpen, so
                // disposing the archive does not close that stream. The finally block closes the
                // response even when writing an asset throws, so a partly sent download ends
                // instead of leaving the connection open.
                using var archive = new ZipArchive(ctx.Response.OutputStream, ZipArchiveMode.Create, leaveOpen: true);
                foreach (var asset in resolvedAssets)
                {
                    await WriteAssetToArchiveAsync(archive, asset, requestEncryptionKey, usedNames);
                }

                await ctx.Response.OutputStream.FlushAsync();
            }
            finally
            {
                ctx.Response.Close();
            }
            return;
        }

        ctx.Response.StatusCode = 400;
        await SendJson(ctx.Response, new { error = "Unsupported download endpoint" });
    }

    /// <summary>
    /// Returns small pieces of server metadata kept in the shared state, chosen by a substring of
    /// the lower-cased path: admin onboarding, reverse-geocoding state and version-check state.
    /// Only the onboarding POST looks at the caller; the other reads need no user. Unknown paths
    /// get an empty JSON object.
    /// </summary>
    public async Task HandleSystemMetadataAsync(HttpListenerContext ctx)
    {
        await EnsureCompatStateLoadedAsync();
        
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? string.Empty;
        if (path.Contains("admin-onboarding", StringComparison.OrdinalIgnoreCase))
        {
            if (ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                var user = GetAuthenticatedUser(ctx.Request);
                if (user == null) { await Unauthorized(ctx); return; }
                // Admin means Permissions equal to FilePermission.Admin exactly; any other value
                // gets 403.
                if (user.Permissions != FilePermission.Admin)
                {
                    ctx.Response.StatusCode = 403;
                    await SendJson(ctx.Response, new { error = "Forbidden" });
                    return;
                }

                var body = string.Empty;
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                catch
                {
                }

                // The flag changes only when isOnboarded reads as a boolean. The state is
                // persisted and 204 returned even when the body changed nothing.
                try
                {
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    if (TryReadBoolean(doc.RootElement, out var isOnboarded, "isOnboarded"))
                        _state.AdminOnboardingComplete = isOnboarded;
                }
                catch
                {
                }

                await PersistCompatStateAsync();
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            // Any method other than POST on the onboarding path reads the flag.
            await SendJson(ctx.Response, new { isOnboarded = _state.AdminOnboardingComplete });
            return;
        }

        if (path.Contains("reverse-geocoding-state", StringComparison.OrdinalIgnoreCase))
        {
            await SendJson(ctx.Response, new
            {
                lastImportFileName = _state.ReverseGeocodingLastImportFileName,
                lastUpdate = ToIsoUtc(_state.ReverseGeocodingLastUpdateUtc)
            });
            return;
        }

        // When no release version has been recorded, a fixed fallback version string is reported
        // instead.
        if (path.Contains("version-check-state", StringComparison.OrdinalIgnoreCase))
        {
            await SendJson(ctx.Response, new
            {
                checkedAt = ToIsoUtc(_state.VersionCheckCheckedAtUtc),
                releaseVersion = string.IsNullOrWhiteSpace(_state.VersionCheckReleaseVersion) ? "2.7.5" : _state.VersionCheckReleaseVersion
            });
            return;
        }

        await SendJson(ctx.Response, new Dictionary<string, object>());
    }

    /// <summary>
    /// Accepts the metadata-job request from an authenticated caller and replies 204 without
    /// reading the body.
    /// </summary>
    public async Task HandleAssetsMetadataJobAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        ctx.Response.StatusCode = 204;
        ctx.Response.Close();
    }

    /// <summary>
    /// Manages stacks: owner-scoped groups of at least two asset ids with one primary asset, stored
    /// in _state.StackStates. GET lists or fetches the caller's stacks. POST creates one and pulls
    /// its assets out of the caller's other stacks. PUT changes the primary asset, and DELETE
    /// removes an asset from a stack, a whole stack, or a list of stacks. Changes are saved through
    /// PersistStackStatesAsync.
    /// </summary>
    public async Task HandleStacksAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await EnsureStackStatesLoadedAsync();

        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        // For /stacks/{id}/assets/{assetId}, the three parts are the stack id, "assets" and the
        // asset id; the DELETE branch uses all three.
        var (stackId, stackRoute, stackTailId) = GetRouteTail(ctx.Request, "stacks");

        // stackStates is only the lock object. The data itself is _state.StackStates, which this
        // handler reads and writes only inside lock (stackStates).
        var stackStates = _state.StackStateLock;
        if (method == "GET")
        {
            List<ImmichCompatModels.StackState> userStacks;
            lock (stackStates)
            {
                userStacks = _state.StackStates.Values.Where(stack => string.Equals(stack.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // primaryAssetId narrows the list before the id lookup, so GET
            // /stacks/{id}?primaryAssetId=x returns 404 when that stack's primary is not x.
            var requestedPrimaryAssetId = ctx.Request.QueryString["primaryAssetId"];
            if (!string.IsNullOrWhiteSpace(requestedPrimaryAssetId))
                userStacks = userStacks.Where(stack => string.Equals(stack.PrimaryAssetId, requestedPrimaryAssetId, StringComparison.OrdinalIgnoreCase)).ToList();

            if (!string.IsNullOrWhiteSpace(stackId))
            {
                var stack = userStacks.FirstOrDefault(item => string.Equals(item.Id, stackId, StringComparison.OrdinalIgnoreCase));
                if (stack == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Stack not found" });
                    return;
                }

                // BuildStackDtoAsync can return null for a stored stack. That gives 404 for a
                // single lookup and leaves the stack out of lists.
                var payload0 = await BuildStackDtoAsync(stack);
                if (payload0 == null)
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Stack not found" });
                    return;
                }

                await SendJson(ctx.Response, payload0);
                return;
            }

            var payload = new List<object>();
            foreach (var stack in userStacks)
            {
                var dto = await BuildStackDtoAsync(stack);
                if (dto != null)
                    payload.Add(dto);
            }

            await SendJson(ctx.Response, payload);
            return;
        }

        if (method == "POST" && string.IsNullOrWhiteSpace(stackId))
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            var assetIds = new List<string>();
            string? requestedPrimaryAssetId = null;
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                assetIds = ReadStringArray(doc.RootElement, "assetIds", "ids");
                if (TryReadString(doc.RootElement, out var rawPrimary, "primaryAssetId"))
                    requestedPrimaryAssetId = rawPrimary;
            }
            catch
            {
            }

            // Only ids that resolve to untrashed assets owned by the caller (ignoring case) are
            // kept, in request order after case-insensitive de-duplication. Fewer than two such
            // assets gives 400.
            var resolvedAssetIds = new List<string>();
            foreach (var assetId in assetIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var asset = await _assetService.GetAssetMetaAsync(assetId);
                if (asset != null && !asset.IsTrashed
                    && string.Equals(asset.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedAssetIds.Add(asset.Id);
                }
            }

            if (resolvedAssetIds.Count < 2)
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "At least two assets are required to create a stack" });
                return;
            }

            // A primaryAssetId that is missing or not among the kept assets falls back to the
            // first kept id.
            if (string.IsNullOrWhiteSpace(requestedPrimaryAssetId) || !resolvedAssetIds.Contains(requestedPrimaryAssetId, StringComparer.OrdinalIgnoreCase))
                requestedPrimaryAssetId = resolvedAssetIds[0];

            ImmichCompatModels.StackState createdStack;
            // Under the lock, each kept asset is first taken out of the caller's other stacks, so
            // an asset sits in at most one of the caller's stacks. existingStacks is a ToList
            // copy, which lets stacks be removed from the dictionary during the loop. Example:
            // stack [A,B,C] with primary A and a new stack [A,D] leaves [B,C] with primary B. A
            // stack [A,B] would shrink to [B] and be deleted.
            lock (stackStates)
            {
                var now = DateTime.UtcNow;
                var existingStacks = _state.StackStates.Values.Where(stack => string.Equals(stack.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var existingStack in existingStacks)
                {
                    existingStack.AssetIds.RemoveAll(id => resolvedAssetIds.Contains(id, StringComparer.OrdinalIgnoreCase));
                    if (existingStack.AssetIds.Count < 2)
                    {
                        _state.StackStates.Remove(existingStack.Id);
                        continue;
                    }

                    if (!existingStack.AssetIds.Contains(existingStack.PrimaryAssetId, StringComparer.OrdinalIgnoreCase))
                        existingStack.PrimaryAssetId = existingStack.AssetIds[0];
                    existingStack.UpdatedAtUtc = now;
                }

                createdStack = new ImmichCompatModels.StackState
                {
                    Id = Guid.NewGuid().ToString(),
                    OwnerId = user.Username,
                    AssetIds = resolvedAssetIds,
                    PrimaryAssetId = requestedPrimaryAssetId,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now
                };
                _state.StackStates[createdStack.Id] = createdStack;
            }

            // Persisting runs after the lock is released because it is awaited. If building the
            // DTO returns null, the 201 still carries an empty object.
            await PersistStackStatesAsync();
            ctx.Response.StatusCode = 201;
            var createdPayload = await BuildStackDtoAsync(createdStack) ?? new Dictionary<string, object>();
            await SendJson(ctx.Response, createdPayload);
            return;
        }

        if (method == "PUT" && !string.IsNullOrWhiteSpace(stackId))
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            string? primaryAssetId = null;
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var rawPrimaryAssetId, "primaryAssetId"))
                    primaryAssetId = rawPrimaryAssetId;
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(primaryAssetId))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "primaryAssetId is required" });
                return;
            }

            // The lock block reports three outcomes through updatedStack: null for a missing or
            // foreign stack (404), and an empty-id StackState as a marker for a primary not in the
            // stack (400). On success it holds the edited stack.
            ImmichCompatModels.StackState? updatedStack;
            lock (stackStates)
            {
                if (!_state.StackStates.TryGetValue(stackId, out var existing)
                    || !string.Equals(existing.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                {
                    updatedStack = null;
                }
                else if (!existing.AssetIds.Contains(primaryAssetId, StringComparer.OrdinalIgnoreCase))
                {
                    updatedStack = new ImmichCompatModels.StackState { Id = string.Empty, OwnerId = string.Empty, AssetIds = new(), PrimaryAssetId = string.Empty };
                }
                else
                {
                    existing.PrimaryAssetId = primaryAssetId;
                    existing.UpdatedAtUtc = DateTime.UtcNow;
                    updatedStack = existing;
                }
            }

            if (updatedStack == null)
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Stack not found" });
                return;
            }
            if (string.IsNullOrEmpty(updatedStack.Id))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "primaryAssetId must be one of the stack assets" });
                return;
            }

            await PersistStackStatesAsync();
            var payload = await BuildStackDtoAsync(updatedStack) ?? new Dictionary<string, object>();
            await SendJson(ctx.Response, payload);
            return;
        }

        // DELETE has three shapes: /stacks/{id}/assets/{assetId} removes one asset, /stacks/{id}
        // removes the stack, and a bare /stacks reads "ids" or "stackIds" from the body. Only the
        // caller's stacks are touched, and the reply is 204 in every case.
        if (method == "DELETE")
        {
            var changed = false;
            if (!string.IsNullOrWhiteSpace(stackId)
                && string.Equals(stackRoute, "assets", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(stackTailId))
            {
                lock (stackStates)
                {
                    if (_state.StackStates.TryGetValue(stackId, out var stack) && string.Equals(stack.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        // Removing an asset that leaves fewer than two deletes the whole stack.
                        // Otherwise a removed primary is replaced by the first remaining asset.
                        // Example: [A,B] minus B deletes the stack, while [A,B,C] minus A keeps
                        // [B,C] with primary B. changed records only whether an asset was removed.
                        changed = stack.AssetIds.RemoveAll(id => string.Equals(id, stackTailId, StringComparison.OrdinalIgnoreCase)) > 0;
                        if (stack.AssetIds.Count < 2)
                        {
                            _state.StackStates.Remove(stackId);
                        }
                        else if (!stack.AssetIds.Contains(stack.PrimaryAssetId, StringComparer.OrdinalIgnoreCase))
                        {
                            stack.PrimaryAssetId = stack.AssetIds[0];
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(stackId))
            {
                lock (stackStates)
                {
                    if (_state.StackStates.TryGetValue(stackId, out var stack) && string.Equals(stack.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                        changed = _state.StackStates.Remove(stackId);
                }
            }
            else
            {
                var body = string.Empty;
                try
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    body = await reader.ReadToEndAsync();
                }
                catch
                {
                }

                var stackIds = new List<string>();
                try
                {
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    stackIds = ReadStringArray(doc.RootElement, "ids", "stackIds");
                }
                catch
                {
                }

                if (stackIds.Count > 0)
                {
                    lock (stackStates)
                    {
                        foreach (var id in stackIds)
                        {
                            if (_state.StackStates.TryGetValue(id, out var stack) && string.Equals(stack.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                                changed |= _state.StackStates.Remove(id);
                        }
                    }
                }
            }

            if (changed)
                await PersistStackStatesAsync();
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // Other methods, and POST or PUT that miss their required id shape, get 405.
        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Exposes duplicate groups among the caller's assets. GET lists each group with its assets and
    /// one suggested asset to keep. DELETE /duplicates/{id} records the group as dismissed, and
    /// DELETE without an id deletes owned assets listed in the body. POST on a resolve path trashes
    /// the chosen assets per group. Other methods get 405.
    /// </summary>
    public async Task HandleDuplicatesAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
        var (duplicateId, _, _) = GetRouteTail(ctx.Request, "duplicates");
        if (method == "GET")
        {
            // GetDuplicateGroupsAsync supplies (groupId, assets) pairs. suggestedKeepAssetIds
            // holds exactly the one id GetSuggestedDuplicateAssetId picks for the group.
            var duplicates = await GetDuplicateGroupsAsync(user.Username);
            var result = duplicates.Select(group => new Dictionary<string, object>
            {
                ["duplicateId"] = group.groupId,
                ["assets"] = group.assets.Select(BuildAssetDto).ToList<object>(),
                ["suggestedKeepAssetIds"] = new List<string> { GetSuggestedDuplicateAssetId(group.assets) }
            }).ToList<object>();
            await SendJson(ctx.Response, result);
            return;
        }
        // The dismissal branch runs before the body is read and excludes the id "resolve".
        // Dismissals go into _state.DismissedDuplicateGroups, keyed by the duplicate id.
        if (method == "DELETE" && !string.IsNullOrWhiteSpace(duplicateId) && !string.Equals(duplicateId, "resolve", StringComparison.OrdinalIgnoreCase))
        {
            _state.DismissedDuplicateGroups[duplicateId] = true;
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        var body = string.Empty;
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            body = await reader.ReadToEndAsync();
        }
        catch
        {
        }
        if (method == "DELETE")
        {
            var ids = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                ids = ReadStringArray(doc.RootElement, "ids", "assetIds");
            }
            catch
            {
            }
            // Each listed id goes to DeleteAssetAsync only when its metadata exists and its owner
            // matches the caller ignoring case. Others are skipped, and the reply is 204 either
            // way.
            foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var asset = await _assetService.GetAssetMetaAsync(id);
                if (asset != null && string.Equals(asset.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                    await _assetService.DeleteAssetAsync(id);
            }
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        // Resolve marks each owned id in a group's trashAssetIds as trashed and saves its
        // metadata, then clears any dismissal stored under that group's duplicateId. Exceptions
        // while parsing or processing are swallowed. Groups handled before an error keep their
        // changes, later ones stay as they were, and the reply is 204.
        if (method == "POST" && path.Contains("/resolve", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (doc.RootElement.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array)
                {
                    foreach (var group in groups.EnumerateArray())
                    {
                        var id = group.TryGetProperty("duplicateId", out var duplicateProp) ? duplicateProp.GetString() : null;
                        var trashIds = ReadStringArray(group, "trashAssetIds");
                        foreach (var trashId in trashIds.Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            var asset = await _assetService.GetAssetMetaAsync(trashId);
                            if (asset != null && string.Equals(asset.OwnerId, user.Username, StringComparison.OrdinalIgnoreCase))
                            {
                                asset.IsTrashed = true;
                                await _assetService.SaveAssetMetaAsync(asset);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(id))
                            _state.DismissedDuplicateGroups.TryRemove(id, out _);
                    }
                }
            }
            catch
            {
            }
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }
        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Stores album comments and likes in _state.ActivityStates under CompatStateLock. Statistics
    /// and GET are scoped by album, and optionally asset, not by user. POST adds an activity for
    /// the caller, and DELETE lets its author or an admin remove it.
    /// </summary>
    public async Task HandleActivitiesAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await EnsureCompatStateLoadedAsync();

        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? string.Empty;
        var (activityId, _, _) = GetRouteTail(ctx.Request, "activities");
        var albumId = ctx.Request.QueryString["albumId"];
        var assetId = ctx.Request.QueryString["assetId"];

        // The statistics branch is tested before the method, so any method on a statistics path
        // returns counts. It needs albumId. With an assetId, only that asset's activities count.
        // Types are compared to "comment" and "like" ignoring case.
        if (path.Contains("statistics", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(albumId))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "albumId is required" });
                return;
            }

            List<ImmichCompatModels.ActivityState> filtered;
            lock (_state.CompatStateLock)
            {
                filtered = _state.ActivityStates.Values
                    .Where(activity => string.Equals(activity.AlbumId, albumId, StringComparison.OrdinalIgnoreCase))
                    .Where(activity => string.IsNullOrWhiteSpace(assetId) || string.Equals(activity.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            var comments = filtered.Count(activity => string.Equals(activity.Type, "comment", StringComparison.OrdinalIgnoreCase));
            var likes = filtered.Count(activity => string.Equals(activity.Type, "like", StringComparison.OrdinalIgnoreCase));
            await SendJson(ctx.Response, new { comments, likes });
            return;
        }

        if (method == "GET")
        {
            if (string.IsNullOrWhiteSpace(albumId))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "albumId is required" });
                return;
            }

            var level = ctx.Request.QueryString["level"];
            var type = ctx.Request.QueryString["type"];
            var userId = ctx.Request.QueryString["userId"];

            List<ImmichCompatModels.ActivityState> filtered;
            lock (_state.CompatStateLock)
            {
                filtered = _state.ActivityStates.Values
                    .Where(activity => string.Equals(activity.AlbumId, albumId, StringComparison.OrdinalIgnoreCase))
                    .Where(activity => string.IsNullOrWhiteSpace(assetId) || string.Equals(activity.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
                    .Where(activity => string.IsNullOrWhiteSpace(type) || string.Equals(activity.Type, type, StringComparison.OrdinalIgnoreCase))
                    .Where(activity => string.IsNullOrWhiteSpace(userId) || string.Equals(UsernameToUuid(activity.Username), userId, StringComparison.OrdinalIgnoreCase))
                    .Where(activity =>
                    {
                        // level=asset keeps activities tied to an asset, and level=album keeps
                        // those with no asset. Any other non-blank level matches nothing, so
                        // level=foo returns []. userId is compared with UsernameToUuid of the
                        // author, not with the username. Results are ordered oldest first.
                        if (!string.IsNullOrWhiteSpace(level))
                        {
                            if (string.Equals(level, "asset", StringComparison.OrdinalIgnoreCase))
                                return !string.IsNullOrWhiteSpace(activity.AssetId);
                            return string.Equals(level, "album", StringComparison.OrdinalIgnoreCase)
                                && string.IsNullOrWhiteSpace(activity.AssetId);
                        }

                        return true;
                    })
                    .OrderBy(activity => activity.CreatedAtUtc)
                    .ToList();
            }

            await SendJson(ctx.Response, filtered.Select(BuildActivityDto).ToList<object>());
            return;
        }

        if (method == "POST")
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            string? postedAlbumId = null;
            string? postedAssetId = null;
            string? type = null;
            string? comment = null;

            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var postedAlbumIdValue, "albumId"))
                    postedAlbumId = postedAlbumIdValue;
                if (TryReadString(doc.RootElement, out var postedAssetIdValue, "assetId"))
                    postedAssetId = postedAssetIdValue;
                if (TryReadString(doc.RootElement, out var typeValue, "type"))
                    type = typeValue;
                if (TryReadString(doc.RootElement, out var commentValue, "comment"))
                    comment = commentValue;
            }
            catch
            {
            }

            // albumId and type are required. type must be comment or like, ignoring case, and a
            // comment needs non-blank text. A blank assetId is stored as null, which makes the
            // activity album-level. Comment text is dropped for likes.
            if (string.IsNullOrWhiteSpace(postedAlbumId) || string.IsNullOrWhiteSpace(type))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "albumId and type are required" });
                return;
            }

            if (!string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(type, "like", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "Unsupported activity type" });
                return;
            }

            if (string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(comment))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "comment is required for comment activities" });
                return;
            }

            var createdActivity = new ImmichCompatModels.ActivityState
            {
                Id = Guid.NewGuid().ToString(),
                Username = user.Username,
                AlbumId = postedAlbumId,
                AssetId = string.IsNullOrWhiteSpace(postedAssetId) ? null : postedAssetId,
                Type = type,
                Comment = string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase) ? comment : null,
                CreatedAtUtc = DateTime.UtcNow
            };
            // The new activity is inserted under the lock and persisted after the lock is
            // released, before the 201 reply with its DTO.
            lock (_state.CompatStateLock)
            {
                _state.ActivityStates[createdActivity.Id] = createdActivity;
            }
            await PersistCompatStateAsync();

            ctx.Response.StatusCode = 201;
            await SendJson(ctx.Response, BuildActivityDto(createdActivity));
            return;
        }

        // Deletion is allowed to the author (ignoring case) or an admin. A missing id or someone
        // else's activity is left alone. The reply is 204 regardless, and persistence happens only
        // when an entry was removed.
        if (method == "DELETE" && !string.IsNullOrWhiteSpace(activityId))
        {
            var changed = false;
            lock (_state.CompatStateLock)
            {
                if (_state.ActivityStates.TryGetValue(activityId, out var existing)
                    && (string.Equals(existing.Username, user.Username, StringComparison.OrdinalIgnoreCase)
                        || user.Permissions == FilePermission.Admin))
                {
                    changed = _state.ActivityStates.Remove(activityId);
                }
            }
            if (changed)
                await PersistCompatStateAsync();
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }

    /// <summary>
    /// Tracks job requests per user in _state.JobStates. GET with a queue name returns that queue's
    /// view of the caller's jobs, and GET without one returns all queues. POST records a job by
    /// name in the queue that GetQueueNameForManualJob picks. PUT on a queue records a job named
    /// after the queue and returns that queue's view. Queue names outside LegacyQueueNames get 404.
    /// </summary>
    public async Task HandleJobsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await EnsureCompatStateLoadedAsync();

        var method = ctx.Request.HttpMethod.ToUpperInvariant();
        var (queueName, _, _) = GetRouteTail(ctx.Request, "jobs");
        if (method == "GET")
        {
            if (!string.IsNullOrWhiteSpace(queueName))
            {
                if (!LegacyQueueNames.Contains(queueName, StringComparer.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = 404;
                    await SendJson(ctx.Response, new { error = "Queue not found" });
                    return;
                }

                List<ImmichCompatModels.JobState> jobs;
                lock (_state.CompatStateLock)
                {
                    jobs = _state.JobStates.Values
                        .Where(job => string.Equals(job.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                        .Where(job => string.Equals(job.QueueName, queueName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                await SendJson(ctx.Response, BuildLegacyQueueResponse(jobs));
                return;
            }

            await SendJson(ctx.Response, BuildLegacyQueuesResponse(user.Username));
            return;
        }

        if (method == "POST")
        {
            var body = string.Empty;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync();
            }
            catch
            {
            }

            string? jobName = null;
            try
            {
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (TryReadString(doc.RootElement, out var jobNameValue, "name"))
                    jobName = jobNameValue;
            }
            catch
            {
            }

            // A missing name, or a body that fails to parse, gives 400 before any job is recorded.
            if (string.IsNullOrWhiteSpace(jobName))
            {
                ctx.Response.StatusCode = 400;
                await SendJson(ctx.Response, new { error = "name is required" });
                return;
            }

            var queueNameForJob = GetQueueNameForManualJob(jobName);
            await RecordJobAsync(user.Username, queueNameForJob, jobName);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        if (method == "PUT" && !string.IsNullOrWhiteSpace(queueName))
        {
            if (!LegacyQueueNames.Contains(queueName, StringComparer.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 404;
                await SendJson(ctx.Response, new { error = "Queue not found" });
                return;
            }

            // The job is recorded first, and the caller's jobs for this queue are read afterwards
            // under the lock for the reply.
            await RecordJobAsync(user.Username, queueName, queueName);
            List<ImmichCompatModels.JobState> jobs;
            lock (_state.CompatStateLock)
            {
                jobs = _state.JobStates.Values
                    .Where(job => string.Equals(job.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                    .Where(job => string.Equals(job.QueueName, queueName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            await SendJson(ctx.Response, BuildLegacyQueueResponse(jobs));
            return;
        }

        // Any other method, or PUT without a queue name, gets 405.
        ctx.Response.StatusCode = 405;
        ctx.Response.Close();
    }
}
