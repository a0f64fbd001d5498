using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using static FileServerLib.Http.HttpHelpers;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Handlers for the duplicate file cleaner.
    ///
    /// All endpoints are permission-gated; scans start at the requested folder
    /// or the caller's own root:
    ///   GET  /api/dedupe/scan    — enumerate duplicate groups
    ///   GET  /api/dedupe/similar-images
    ///                            — enumerate near-identical images
    ///                              (perceptual hash, fuzzy)
    ///   POST /api/dedupe/resolve — delete confirmed duplicates, keeping the
    ///                              chosen keeper
    ///   GET  /api/dedupe/status  — catalogue statistics (admin)
    /// </summary>
    public class DedupeHandlers
    {
        /// <summary>
        /// Default size floor for content scans is 1 KiB.
        /// </summary>
        private const int DefaultMinSizeKb = 1;
        /// <summary>
        /// Upper bound for the client-chosen scan budget, in seconds.
        /// </summary>
        private const int MaxBudgetSeconds = 60;

        private readonly DedupeService _service;
        private readonly ContentHashIndex _hashes;
        private readonly PerceptualHashService _images;
        private readonly FileSystemService _files;
        private readonly ShareService _shares;
        private readonly CacheService _cache;
        private readonly EncryptedFolderService _encrypted;

        public ServerEventHub Events { get; set; }

        /// <summary>At most this many heavy dedupe requests run at once.</summary>
        private static readonly SemaphoreSlim ScanSlots = new(2, 2);

        public DedupeHandlers(DedupeService service, ContentHashIndex hashes, PerceptualHashService images,
            FileSystemService files, ShareService shares, CacheService cache, EncryptedFolderService encrypted)
        {
            _service = service;
            _hashes = hashes;
            _images = images;
            _files = files;
            _shares = shares;
            _cache = cache;
            _encrypted = encrypted;
        }

        public void MapRoutes(RouteTableBuilder builder)
        {
            // The route permission is only a coarse gate. Each handler still checks every path it
            // touches.
            builder.Map("GET", "/api/dedupe/scan", FilePermission.View, (ctx, user) => HandleScanAsync(ctx, user));
            builder.Map("GET", "/api/dedupe/similar-images", FilePermission.View, (ctx, user) => HandleSimilarAsync(ctx, user));
            builder.Map("POST", "/api/dedupe/resolve", FilePermission.Delete, (ctx, user) => HandleResolveAsync(ctx, user));
            builder.Map("GET", "/api/dedupe/status", FilePermission.Admin, (ctx, user) => HandleStatusAsync(ctx));
        }

        /// <summary>
        /// Everything a dedupe scan needs: the caller-chosen folder (validated
        /// against the user's root), the size floor, and the paging options.
        /// </summary>
        private static DedupeScanOptions BuildOptions(NameValueCollection query, User? user, string path,
            long minSizeBytes, int threshold = 6)
        {
            // Defaults: budget 20 s within [1, 60], offset 0, limit 100 within [1, 500], threshold
            // 6.
            var budgetSeconds = ParseInt(query["budgetSeconds"], 20, 1, MaxBudgetSeconds);
            return new DedupeScanOptions
            {
                BasePath = path,
                MinSizeBytes = minSizeBytes,
                Offset = ParseInt(query["offset"], 0, 0, int.MaxValue),
                Limit = ParseInt(query["limit"], 100, 1, 500),
                Budget = TimeSpan.FromSeconds(budgetSeconds),
                Threshold = threshold,
                User = user,
                // Scans consult the caller's view right per directory before listing it and per file before hashing it.
                IsVisible = RequestAccess.CanView,
                IsDirectoryVisible = RequestAccess.CanView
            };
        }

        /// <summary>
        /// Parses an integer query value clamped to [min, max]; an absent or
        /// malformed value yields the fallback.
        /// </summary>
        private static int ParseInt(string text, int fallback, int min, int max)
        {
            // An out-of-range number is clamped, but unparsable text falls back: limit=9999 gives
            // 500, while limit=abc or a value beyond int range gives 100.
            return int.TryParse(text, out var value) ? Math.Clamp(value, min, max) : fallback;
        }

        private async Task HandleScanAsync(HttpListenerContext context, User? user)
        {
            var query = context.Request.QueryString;
            var path = ResolveBase(query["path"], user);
            // The multiply is done in long so the 1024^3 KB cap cannot overflow.
            var minSizeKb = ParseInt(query["minSizeKB"], DefaultMinSizeKb, 0, 1024 * 1024 * 1024);
            // minSizeKB=0 becomes a 1-byte floor, and 2 becomes 2048 bytes.
            var options = BuildOptions(query, user, path, Math.Max(1L, minSizeKb * 1024L));

            // Only a bounded number of heavy requests run at once.
            if (!ScanSlots.Wait(0))
            {
                // Wait(0) never queues. With both slots busy, the next scan or similar-image
                // request gets 429 at once.
                await SendErrorResponse(context, 429, "Another scan is running. Try again in a moment.");
                return;
            }
            DuplicateScanResult result;
            // The slot is taken before the try, so the finally only releases a slot this request
            // actually holds.
            try
            {
                // No cancellation token is passed; the slot stays held until the scan returns.
                result = await Task.Run(() => _service.ScanDuplicates(options, CancellationToken.None));
            }
            finally
            {
                // Released even when the scan throws, so a failure cannot leak a slot.
                ScanSlots.Release();
            }
            await SendJsonResponse(context, new { success = true, data = result });
        }

        private async Task HandleSimilarAsync(HttpListenerContext context, User? user)
        {
            var query = context.Request.QueryString;
            var path = ResolveBase(query["path"], user);

            // Images are small and many; default to a 4 KiB floor.
            var minSizeKb = ParseInt(query["minSizeKB"], 4, 0, 1024 * 1024 * 1024);
            // Perceptual distance is clamped to [0, 16], default 6.
            var threshold = ParseInt(query["threshold"], 6, 0, 16);
            var options = BuildOptions(query, user, path, Math.Max(1L, minSizeKb * 1024L), threshold);

            // Similar-image requests share the same two slots as content scans.
            if (!ScanSlots.Wait(0))
            {
                await SendErrorResponse(context, 429, "Another scan is running. Try again in a moment.");
                return;
            }
            SimilarScanResult result;
            try
            {
                result = await Task.Run(() => _service.ScanSimilar(options, CancellationToken.None));
            }
            finally
            {
                ScanSlots.Release();
            }
            await SendJsonResponse(context, new { success = true, data = result });
        }

        /// <summary>
        /// Resolves the folder a scan starts at: the requested path, else the
        /// caller's root, with View permission required on it.
        /// </summary>
        private string ResolveBase(string requested, User? user)
        {
            // With no requested path and no user RootPath, the scan starts at "/".
            var basePath = !string.IsNullOrEmpty(requested) ? requested : (user?.RootPath ?? "/");
            // The permission check runs first, so an unviewable path is rejected before the
            // encrypted-folder lookup.
            var path = RequestAccess.Require(basePath, FilePermission.View);
            // A duplicate inside an encrypted folder is unreadable and already
            // protected; surfacing it gives attackers no benefit and risks removal.
            if (_encrypted != null && _encrypted.FindEncryptedAncestor(path) != null)
            {
                throw new RequestRejectedException(403, "Encrypted folders are not scanned.");
            }
            return path;
        }

        private async Task HandleResolveAsync(HttpListenerContext context, User? user)
        {
            var request = await ReadJsonAsync<DedupeResolveRequest>(context.Request);
            if (request == null || string.IsNullOrWhiteSpace(request.Keep) || request.Delete == null
                || request.Delete.Count == 0)
            {
                await SendErrorResponse(context, 400, "keep and delete are required.");
                return;
            }
            // More than 1000 doomed paths are refused outright rather than trimmed.
            if (request.Delete.Count > 1000)
            {
                await SendErrorResponse(context, 400, "At most 1000 files can be removed at once.");
                return;
            }

            // The keeper needs only View; every doomed path needs Delete.
            var keep = RequestAccess.Require(request.Keep, FilePermission.View);
            // ToList forces every Require now. One rejected path therefore fails the request
            // before anything is deleted.
            var doomed = request.Delete.Select(p => RequestAccess.Require(p, FilePermission.Delete)).ToList();

            // The root folder is never removable, and nothing inside an encrypted
            // folder is touched.
            foreach (var path in doomed.Append(keep))
            {
                // The keeper is checked too; a root or encrypted keeper rejects the whole request.
                if (path == "/")
                    throw new RequestRejectedException(400, "The root folder cannot be deleted.");
                if (_encrypted != null && _encrypted.FindEncryptedAncestor(path) != null)
                    throw new RequestRejectedException(403,
                        "Files in encrypted folders cannot be handled here.");
            }

            // Falls back to the request's current user when the route supplied none.
            var actor = user?.Username ?? RequestAccess.CurrentUser?.Username;
            // Any mode other than "similar" (case-insensitive), including an absent one, resolves
            // as content mode.
            var isSimilarMode = request.Mode != null
                && request.Mode.Equals("similar", StringComparison.OrdinalIgnoreCase);
            var result = await _service.ResolveAsync(keep, doomed, request.ExpectedHash, user,
                path => DeleteOne(path, actor), CancellationToken.None,
                isSimilarMode,
                request.Threshold ?? 6);

            if (result.Aborted)
            {
                // An abort without a status reports 409.
                await SendErrorResponse(context, result.AbortStatus == 0 ? 409 : result.AbortStatus,
                    result.AbortReason ?? "Nothing was deleted.");
                return;
            }

            await SendJsonResponse(context, new
            {
                success = true,
                data = new
                {
                    keep = result.Keep,
                    keepSha256 = result.KeepSha256,
                    deletedCount = result.DeletedCount,
                    freedBytes = result.FreedBytes,
                    items = result.Items.Select(i => new { path = i.Path, deleted = i.Deleted, size = i.Size, reason = i.Reason })
                }
            });
        }

        /// <summary>
        /// Removes one doomed file along with its share and its cached listings.
        /// Returns false when the file could not be removed.
        /// </summary>
        private bool DeleteOne(string path, string? actor)
        {
            // On failure the share and cached listings are left as they are.
            if (!_files.Delete(path))
                return false;

            _shares.DeleteShareByPath(path);
            // The parent's cached listing still names the removed file, so it is invalidated too.
            _cache.InvalidatePath(ParentOf(path));
            _cache.InvalidatePath(path);
            // With no event hub attached, no event is published.
            Events?.Publish("file.deleted", actor, path, "duplicate removed");
            return true;
        }

        private static string ParentOf(string canonicalPath)
        {
            var idx = canonicalPath.LastIndexOf('/');
            // "/a/b.txt" gives "/a". "/b.txt" (index 0) and a path with no slash (index -1) both
            // give "/".
            return idx > 0 ? canonicalPath[..idx] : "/";
        }

        private async Task HandleStatusAsync(HttpListenerContext context)
        {
            await SendJsonResponse(context, new
            {
                success = true,
                data = new
                {
                    catalogSize = _hashes.Count,
                    maxCatalogEntries = _hashes.MaxEntries,
                    pending = _hashes.PendingCount,
                    recoveredFromDamage = _hashes.RecoveredFromDamage,
                    imageCatalogSize = _images.Count
                }
            });
        }
    }
}
