/*
 * Routes Immich-style HTTP requests to the matching handler groups, and provides small helpers for
 * local API paths, JSON body values, per-client rate limiting and timed upkeep.
 * HandleImmichRequestAsync first stores the client capabilities for the request and logs the auth
 * style. It then tries, in order: fixed asset paths, user lookups, socket.io, asset ID paths, the
 * exact route table, and finally HandleImmichPrefixFallbackAsync, which answers 404 when nothing
 * matches. Most routes are accepted both with and without the "/api" prefix. IsRateLimited and
 * PruneTransientState share _rateLimits under _rateLimitLock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace FileServerLib;

public partial class FileServer : IDisposable
{
    /// <summary>
    /// Rewrites the "/api/fs/" prefix to "/api/" and keeps the remainder as it is, so
    /// "/API/FS/Files" becomes "/api/Files". Blank input gives an empty string, and any other path
    /// is returned unchanged.
    /// </summary>
    private static string NormalizeLocalApiPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        if (path.StartsWith("/api/fs/", StringComparison.OrdinalIgnoreCase))
        {
            return "/api/" + path["/api/fs/".Length..];
        }

        return path;
    }

    /// <summary>
    /// Returns true for any path under "/api/fs/" and for four exact auth paths, ignoring case. A
    /// trailing slash does not match, so "/api/me/" gives false, as does a blank path.
    /// </summary>
    private static bool IsLocalApiRoute(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return path.StartsWith("/api/fs/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/logout", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/change-password", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/me", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a JSON number that fits in an int, or a string that int.TryParse accepts. For
    /// example, {"size":"250"} yields 250, while 3.5, 1e10, null, a missing key or a null body all
    /// yield fallback.
    /// </summary>
    private static int GetIntValue(Dictionary<string, JsonElement>? body, string propertyName, int fallback)
    {
        if (body == null || !body.TryGetValue(propertyName, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed)) return parsed;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var fromString)) return fromString;
        return fallback;
    }

    /// <summary>
    /// Accepts JSON true/false literals or a string that bool.TryParse accepts, such as "True" or
    /// "false". A number such as 1 or any other kind gives fallback.
    /// </summary>
    private static bool GetBoolValue(Dictionary<string, JsonElement>? body, string propertyName, bool fallback)
    {
        if (body == null || !body.TryGetValue(propertyName, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.False) return false;
        if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed)) return parsed;
        return fallback;
    }

    /// <summary>
    /// Fixed one-minute window per bucket and client IP. The out value starts at 60 and is only
    /// meaningful when the method returns true. A non-positive limit turns limiting off.
    /// </summary>
    private bool IsRateLimited(HttpListenerRequest request, string bucket, int maxRequestsPerMinute, out int retryAfterSeconds)
    {
        var now = DateTime.UtcNow;
        retryAfterSeconds = 60;

        if (maxRequestsPerMinute <= 0)
        {
            return false;
        }

        // Combining the bucket with the IP keeps separate counters for different endpoint groups
        // used by the same client.
        var key = $"{bucket}|{Http.ClientIp.Get(request)}";
        lock (_rateLimitLock)
        {
            // Caps growth: once more than 4096 keys exist, entries whose window began over two
            // minutes ago are dropped before the lookup. ToList materializes the keys first, so
            // removal does not disturb the enumeration.
            if (_rateLimits.Count > 4096)
            {
                foreach (var staleKey in _rateLimits.Where(x => now - x.Value.WindowStartUtc > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToList())
                {
                    _rateLimits.TryRemove(staleKey, out _);
                }
            }

            // An unseen key, or a window at least one minute old, starts a fresh window that
            // counts this request as the first.
            if (!_rateLimits.TryGetValue(key, out var state) || (now - state.WindowStartUtc) >= TimeSpan.FromMinutes(1))
            {
                _rateLimits[key] = (1, now);
                return false;
            }

            // Worked example: with a limit of 5, a sixth request 20.4 s into the window gives
            // elapsed 20 s and retryAfterSeconds 40. Math.Max keeps the value at least 1.
            if (state.Count >= maxRequestsPerMinute)
            {
                var elapsed = now - state.WindowStartUtc;
                retryAfterSeconds = Math.Max(1, 60 - (int)elapsed.TotalSeconds);
                return true;
            }

            // Keeps the original window start, so the window does not slide forward with each
            // allowed request.
            _rateLimits[key] = (state.Count + 1, state.WindowStartUtc);
            return false;
        }
    }

    private async Task HandleImmichRequestAsync(HttpListenerContext context)
    {
        // Read capability hints from the request and expose them to downstream
        // handlers via the ambient request context before anything else runs.
        Handlers.Immich.ImmichRequestContext.Set(
            Handlers.Immich.ImmichClientCapabilities.ResolveFromRequest(context.Request));

        // A missing Url is treated as an empty path. That empty path matches no early branch and
        // trims to "/" for the route table.
        var path = context.Request.Url?.AbsolutePath ?? "";
        // Matching uses the lowercased copy, while asset IDs are cut from the original path so
        // their case is kept.
        var pathLower = path.ToLowerInvariant();

        var authHeader = context.Request.Headers["Authorization"];
        // Logs only the scheme word of Authorization (e.g. "Bearer"). Otherwise it logs
        // "x-immich-token" when that header is non-empty, or "none". Token values are never
        // written to the log.
        var authMethod = authHeader != null && authHeader.Length > 0
            ? authHeader.Split(' ', 2)[0]
            : (context.Request.Headers["x-immich-token"] != null && context.Request.Headers["x-immich-token"]!.Length > 0 ? "x-immich-token" : "none");
        var cookieHeader = context.Request.Headers["Cookie"] ?? "";
        // Only the presence of the cookie name is logged, not its value.
        var hasImmichCookie = cookieHeader.Contains("immich_access_token", StringComparison.OrdinalIgnoreCase);
        OnLog($"[IMMICH] {context.Request.HttpMethod} {path} | Auth: {authMethod} | Cookie[immich]={hasImmichCookie}");

        // Restricted to POST; other methods continue down the chain. The same method gating
        // applies to the progress and index-status checks below.
        if (pathLower == "/api/assets/thumbnails/generate" || pathLower == "/assets/thumbnails/generate")
        {
            if (context.Request.HttpMethod == "POST")
            {
                await _immichAssetsHandlers.HandleGenerateMyBackupThumbnailsAsync(context);
                return;
            }
        }

        if (pathLower == "/api/assets/thumbnails/progress" || pathLower == "/assets/thumbnails/progress")
        {
            if (context.Request.HttpMethod == "GET")
            {
                await _immichAssetsHandlers.HandleMyBackupThumbnailProgressAsync(context);
                return;
            }
        }

        if (pathLower == "/api/assets/index/status" || pathLower == "/assets/index/status")
        {
            if (context.Request.HttpMethod == "GET")
            {
                await _immichAssetsHandlers.HandleAssetIndexStatusAsync(context);
                return;
            }
        }

        // These three fixed paths accept any method and must precede the asset prefix block.
        // Otherwise, "/api/assets/statistics" would be read as an asset whose ID is "statistics".
        if (pathLower == "/api/assets/statistics" || pathLower == "/assets/statistics")
        {
            await _immichAssetsHandlers.HandleAssetStatisticsAsync(context);
            return;
        }

        if (pathLower == "/api/assets/random" || pathLower == "/assets/random")
        {
            await _immichAssetsHandlers.HandleRandomAssetsAsync(context);
            return;
        }

        if (pathLower == "/api/assets/bulk-upload-check" || pathLower == "/assets/bulk-upload-check")
        {
            await _immichAssetsHandlers.HandleBulkUploadCheckAsync(context);
            return;
        }

        // Public user lookup — must come before the /me/ block so that
        // /api/users/{uuid} doesn't collide with the /me checks.
        if ((pathLower.StartsWith("/api/users/") && !pathLower.StartsWith("/api/users/me"))
            || (pathLower.StartsWith("/users/") && !pathLower.StartsWith("/users/me")))
        {
            await _immichUsersHandlers.HandleGetUserByIdAsync(context);
            return;
        }

        // Dispatch /socket.io/* (long-poll loop, WebSocket upgrade, and
        // WS-upgraded session) to the socket handler.
        if (pathLower.StartsWith("/socket.io"))
        {
            await _immichSyncHandlers.HandleSocketIoAsync(context);
            return;
        }

        // Prefix-match Immich asset paths BEFORE the route table. The catch-all
        // serving handlers treat `{uuid}/thumbnail/...` etc. as dynamic path
        // segments, so they need to run before the resolver sees everything as
        // a literal.
        var assetsPrefix = pathLower.StartsWith("/api/assets/")
            ? "/api/assets/"
            : pathLower.StartsWith("/assets/") ? "/assets/" : null;

        if (assetsPrefix != null)
        {
            // Taken from the original-case path so IDs keep their case; the prefix length is the
            // same in both strings.
            var assetPath = path.Substring(assetsPrefix.Length);
            var slashIdx = assetPath.IndexOf('/');

            // A slash after the first segment means ID plus sub-resource. For example,
            // "/api/assets/AbC/thumbnail" gives ID "AbC" and sub-path "thumbnail".
            if (slashIdx > 0)
            {
                var assetIdOrPath = assetPath.Substring(0, slashIdx);
                var subPath = assetPath.Substring(slashIdx + 1).ToLowerInvariant();

                var qIdx = subPath.IndexOf('?');
                if (qIdx >= 0) subPath = subPath.Substring(0, qIdx);

                if (subPath.StartsWith("thumbnail"))
                {
                    await _immichAssetsHandlers.HandleGetThumbnailAsync(context, assetIdOrPath);
                }
                else if (subPath.StartsWith("original"))
                {
                    await _immichAssetsHandlers.HandleGetOriginalAsync(context, assetIdOrPath);
                }
                else if (subPath == "video/playback")
                {
                    await _immichAssetsHandlers.HandleTranscodeVideoAsync(context, assetIdOrPath);
                }
                else if (subPath.StartsWith("video"))
                {
                    await _immichAssetsHandlers.HandleGetOriginalAsync(context, assetIdOrPath);
                }
                else
                {
                    // Any other sub-path falls back to returning the asset itself.
                    await _immichAssetsHandlers.HandleGetAssetAsync(context, assetIdOrPath);
                }

                return;
            }

            // An empty remainder (exactly "/api/assets/") skips this block and reaches the route
            // table as "/api/assets" after trimming.
            if (!string.IsNullOrEmpty(assetPath))
            {
                // Query string isn't carried in `path` by HttpListener's
                // AbsolutePath, but strip defensively in case some caller
                // hands us a raw URL fragment.
                var qIdx = assetPath.IndexOf('?');
                var bareId = qIdx >= 0 ? assetPath.Substring(0, qIdx) : assetPath;

                var method = context.Request.HttpMethod.ToUpperInvariant();
                // PUT and PATCH update the asset; every other method, including DELETE and POST,
                // is answered by HandleGetAssetAsync.
                if (method == "PUT" || method == "PATCH")
                {
                    await _immichAssetsHandlers.HandleUpdateSingleAssetAsync(context, bareId);
                }
                else
                {
                    await _immichAssetsHandlers.HandleGetAssetAsync(context, bareId);
                }

                return;
            }
        }

        // Table-driven dispatch. Normalize by stripping any trailing slash so
        // `/api/sync/ack/` still hits the `/api/sync/ack` route.
        var normalizedPath = pathLower.TrimEnd('/');
        // TrimEnd turns "/" into an empty string, so the root is restored before lookup.
        if (normalizedPath.Length == 0) normalizedPath = "/";

        // The table only ever sees the lowercased, slash-trimmed path, and the handler receives
        // null as its second argument.
        var resolution = _immichRoutes.Resolve(context.Request.HttpMethod, normalizedPath);
        // Any resolution other than Found, whatever its kind, goes on to the prefix fallback
        // rather than returning an error here.
        if (resolution.Kind == Http.RouteMatchKind.Found)
        {
            await resolution.Route!.Handler(context, null);
            return;
        }

        // Fallback: path-prefix dispatch for dynamic sub-resources (e.g.
        // `/api/albums/{id}`, `/api/shared-links/{id}`). These can't live in
        // the route table because the resource ID is embedded in the path.
        await HandleImmichPrefixFallbackAsync(context, pathLower);
    }

    /// <summary>
    /// Second-level dispatch for dynamic sub-resources whose IDs are embedded in
    /// the path (e.g. /api/albums/{id}, /api/shared-links/{id}). These can't
    /// live in the route table because the table's matching is exact.
    /// </summary>
    private async Task HandleImmichPrefixFallbackAsync(HttpListenerContext context, string pathLower)
    {
        // Checked top to bottom and the first prefix wins; each group receives the whole context
        // and parses the rest of the path itself.
        if (pathLower.StartsWith("/api/shared-links/") || pathLower.StartsWith("/shared-links/"))
        {
            await _immichSharedLinksHandlers.HandleSharedLinksAsync(context);
        }
        else if (pathLower.StartsWith("/api/search/") || pathLower.StartsWith("/search/"))
        {
            await _immichSearchHandlers.HandleSearchMetadataAsync(context);
        }
        else if (pathLower.StartsWith("/api/partners/") || pathLower.StartsWith("/partners/"))
        {
            await _immichActivityHandlers.HandlePartnersAsync(context);
        }
        else if (pathLower.StartsWith("/api/albums/") || pathLower.StartsWith("/albums/"))
        {
            // Cuts out the first segment after the albums prefix. For example,
            // "/api/albums/abc/assets" gives "abc"; the ID comes from the lowercased path.
            var albumId = pathLower.Replace("/api/albums/", "").Replace("/albums/", "").Split('/')[0];
            await _immichAlbumsHandlers.HandleGetAlbumAsync(context, albumId);
        }
        else if (pathLower.StartsWith("/api/people/") || pathLower.StartsWith("/people/"))
        {
            await _immichSearchHandlers.HandlePeopleAsync(context);
        }
        else if (pathLower.StartsWith("/api/memories/") || pathLower.StartsWith("/memories/"))
        {
            await _immichActivityHandlers.HandleMemoriesAsync(context);
        }
        else if (pathLower.StartsWith("/api/tags/") || pathLower.StartsWith("/tags/"))
        {
            await _immichActivityHandlers.HandleTagsAsync(context);
        }
        else if (pathLower.StartsWith("/api/trash/") || pathLower.StartsWith("/trash/"))
        {
            await _immichSearchHandlers.HandleTrashAsync(context);
        }
        else if (pathLower.StartsWith("/api/stacks/") || pathLower.StartsWith("/stacks/"))
        {
            await _immichActivityHandlers.HandleStacksAsync(context);
        }
        else if (pathLower.StartsWith("/api/duplicates/") || pathLower.StartsWith("/duplicates/"))
        {
            await _immichActivityHandlers.HandleDuplicatesAsync(context);
        }
        else if (pathLower.StartsWith("/api/activities/") || pathLower.StartsWith("/activities/"))
        {
            await _immichActivityHandlers.HandleActivitiesAsync(context);
        }
        else if (pathLower.StartsWith("/api/sessions/") || pathLower.StartsWith("/sessions/"))
        {
            await _immichActivityHandlers.HandleSessionsAsync(context);
        }
        else if (pathLower.StartsWith("/api/notifications/") || pathLower.StartsWith("/notifications/"))
        {
            await _immichActivityHandlers.HandleNotificationsAsync(context);
        }
        else if (pathLower.StartsWith("/api/libraries/") || pathLower.StartsWith("/libraries/"))
        {
            // Library and face paths both receive the same empty-list answer.
            await _immichSearchHandlers.HandleEmptyListAsync(context);
        }
        else if (pathLower.StartsWith("/api/faces/") || pathLower.StartsWith("/faces/"))
        {
            await _immichSearchHandlers.HandleEmptyListAsync(context);
        }
        else if (pathLower.StartsWith("/api/jobs/") || pathLower.StartsWith("/jobs/"))
        {
            await _immichActivityHandlers.HandleJobsAsync(context);
        }
        else
        {
            // Unmatched paths are closed with 404 and no body.
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Applies the same two-minute staleness rule as IsRateLimited, but regardless of how many keys
    /// exist, and under the same lock.
    /// </summary>
    private void PruneTransientState()
    {
        var now = DateTime.UtcNow;

        lock (_rateLimitLock)
        {
            foreach (var staleKey in _rateLimits.Where(x => now - x.Value.WindowStartUtc > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToList())
            {
                _rateLimits.TryRemove(staleKey, out _);
            }
        }
    }

    private void ApplyMemoryTelemetrySchedule()
    {
        // Limits the interval to the range 15 to 300 seconds. For example, a configured 0 gives
        // 15, and 600 gives 300.
        var intervalSeconds = Math.Clamp(Math.Max(_config.MemoryMonitorIntervalSeconds, 15), 15, 300);
        var interval = TimeSpan.FromSeconds(intervalSeconds);
        // Sets both the due time and the period, so the first tick comes one interval from now and
        // then repeats.
        _memoryTelemetryTimer.Change(interval, interval);
    }

    private void OnMemoryTelemetryTick(object? state)
    {
        // Ticks that arrive while the server is stopped do nothing; the timer itself stays
        // scheduled.
        if (!_isRunning) return;

        try
        {
            AppendMemoryTelemetrySample();
        }
        catch (Exception ex)
        {
            // The exception is caught and only its message is logged, so a failed sample does not
            // escape the timer callback.
            OnLog($"[WARNING] Memory telemetry sample failed: {ex.Message}");
        }
    }
}
