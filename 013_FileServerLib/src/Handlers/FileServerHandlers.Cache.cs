using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using static FileServerLib.Http.HttpHelpers;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Admin-only cache clearing; the statistics endpoint itself checks no user.
    /// </summary>
    public class CacheHandlers
    {
        private readonly CacheService _cacheService;

        public CacheHandlers(CacheService cacheService)
        {
            _cacheService = cacheService;
        }

        /// <summary>
        /// Handles archive cache statistics.
        /// GET /api/cache/stats - Get cache statistics
        /// </summary>
        public async Task HandleCacheStatsAsync(HttpListenerContext context)
        {
            var stats = _cacheService.GetStatistics();
            await SendJsonAsync(context.Response, ApiResponse<CacheStatistics>.Ok(stats));
        }

        /// <summary>
        /// Handles cache clear requests.
        /// POST /api/cache/clear - Clear all caches (admin only)
        /// POST /api/cache/clear?path=/folder - Invalidate specific path
        /// </summary>
        public async Task HandleCacheClearAsync(HttpListenerContext context, User? currentUser)
        {
            // Admin permission required
            if (currentUser == null || !currentUser.HasPermission(FilePermission.Admin))
            {
                // An anonymous caller and a non-admin caller both get 403.
                context.Response.StatusCode = 403;
                await SendJsonAsync(context.Response, ApiResponse.Error("Admin permission required"));
                return;
            }

            var path = context.Request.QueryString["path"];

            // An absent or empty path parameter clears every cache, not just one path.
            if (string.IsNullOrEmpty(path))
            {
                // Clear all caches
                _cacheService.InvalidateAll();
                await SendJsonAsync(context.Response, ApiResponse.Ok("All caches cleared"));
            }
            else
            {
                // Invalidate a specific path
                var canonicalPath = RequestAccess.Require(path);
                // A rejected path throws from Require before anything is invalidated. Invalidation
                // and the reply both use the canonical form.
                _cacheService.InvalidatePath(canonicalPath);
                await SendJsonAsync(context.Response, ApiResponse.Ok($"Cache cleared for: {canonicalPath}"));
            }
        }
    }
}
