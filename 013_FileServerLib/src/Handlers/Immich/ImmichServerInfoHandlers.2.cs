/*
 * Answers the server-level Immich endpoints with JSON built in place, most of it fixed values and
 * flags. Only the storage and statistics handlers read live state. Storage asks the StorageRouter
 * for aggregate space when one was given, and otherwise measures the drive holding the root
 * directory. Statistics lists the signed-in user's assets through MobileAssetService. Each handler
 * writes one complete response, either through SendJson or directly to the output stream.
 */
using System.Net;
using FileServerLib.Services;

namespace FileServerLib.Handlers.Immich;

/// <summary>
/// Handlers for server-level Immich endpoints:
/// /api/server/version, features, storage, about, media-types, ping, etc.
/// </summary>
public class ImmichServerInfoHandlers : ImmichHandlerBase
{
    /// <summary>
    /// Source of the asset list for the statistics endpoint.
    /// </summary>
    private readonly MobileAssetService _assetService;
    /// <summary>
    /// Directory whose drive is measured when no router was given.
    /// </summary>
    private readonly string _rootDirectory;

    public ImmichServerInfoHandlers(MobileAssetService assetService, UserManager userManager, string rootDirectory, StorageRouter? router)
        : base(userManager, router)
    {
        _assetService = assetService;
        _rootDirectory = rootDirectory;
    }

    /// <summary>
    /// Reports version 2.7.5. The about endpoint builds its version string from the same three
    /// numbers, so both must change together.
    /// </summary>
    public async Task HandleServerVersionAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new
        {
            major = 2,
            minor = 7,
            patch = 5
        });
    }

    public async Task HandleServerFeaturesAsync(HttpListenerContext ctx)
    {
        // A fixed set of feature flags; none of them is read from configuration.
        await SendJson(ctx.Response, new
        {
            smartSearch = false,
            facialRecognition = false,
            duplicateDetection = true,
            map = true,
            trash = true,
            reverseGeocoding = false,
            importFaces = false,
            sidecar = true,
            search = true,
            email = true,
            oauth = false,
            oauthAutoLaunch = false,
            ocr = false,
            passwordLogin = false,
            configFile = false
        });
    }

    public async Task HandleCustomCssAsync(HttpListenerContext ctx)
    {
        // The body is always empty, sent with a zero length and the CSS content type, and the
        // response is closed here instead of by SendJson.
        var css = Array.Empty<byte>();
        ctx.Response.ContentType = "text/css; charset=utf-8";
        ctx.Response.ContentLength64 = css.Length;
        await ctx.Response.OutputStream.WriteAsync(css);
        ctx.Response.Close();
    }

    public async Task HandleWellKnownAsync(HttpListenerContext ctx)
    {
        // Both URLs are the same public server URL, derived from the incoming request.
        var serverUrl = GetPublicServerUrl(ctx.Request);
        await SendJson(ctx.Response, new
        {
            imageUrl = serverUrl,
            contentUrl = serverUrl
        });
    }

    public async Task HandlePingAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new { res = "pong" });
    }

    public async Task HandleServerConfigAsync(HttpListenerContext ctx)
    {
        // Only externalDomain varies per request; every other field is a constant.
        var serverUrl = GetPublicServerUrl(ctx.Request);
        await SendJson(ctx.Response, new
        {
            loginPageMessage = "",
            trashDays = 30,
            userDeleteDelay = 7,
            oauthButtonText = "",
            isInitialized = true,
            isOnboarded = true,
            externalDomain = serverUrl,
            publicUsers = false,
            mapDarkStyleUrl = "",
            mapLightStyleUrl = "",
            maintenanceMode = false
        });
    }

    public async Task HandleServerStorageAsync(HttpListenerContext ctx)
    {
        try
        {
            long totalSize, freeSpace;
            // With a router, space is summed across its storage, and the middle value of the tuple
            // is not used.
            if (_router != null)
            {
                var (totalBytes, _, freeBytes) = _router.GetAggregateSpace();
                totalSize = totalBytes;
                freeSpace = freeBytes;
            }
            else
            {
                var fullPath = Path.GetFullPath(_rootDirectory);
                // GetPathRoot can return null, in which case the full path itself is handed to
                // DriveInfo.
                var rootPath = Path.GetPathRoot(fullPath) ?? fullPath;
                var drive = new DriveInfo(rootPath);
                totalSize = drive.TotalSize;
                freeSpace = drive.AvailableFreeSpace;
            }

            // Example: 500 GB total and 200 GB free give 300 GB used and a diskUsagePercentage of
            // 60.
            var usedSpaceBytes = totalSize - freeSpace;

            // Each figure is sent both as text from FormatBytes and raw in bytes. A zero total
            // yields 0 percent instead of dividing by zero.
            await SendJson(ctx.Response, new
            {
                diskAvailable = FormatBytes(freeSpace),
                diskAvailableRaw = freeSpace,
                diskSize = FormatBytes(totalSize),
                diskSizeRaw = totalSize,
                diskUse = FormatBytes(usedSpaceBytes),
                diskUseRaw = usedSpaceBytes,
                diskUsagePercentage = totalSize > 0 ? Math.Round((double)usedSpaceBytes / totalSize * 100, 2) : 0
            });
        }
        catch
        {
            // Any failure, such as a drive that cannot be read, still answers with the same shape
            // of object, all zeros.
            await SendJson(ctx.Response, new
            {
                diskAvailable = "0 B",
                diskAvailableRaw = 0L,
                diskSize = "0 B",
                diskSizeRaw = 0L,
                diskUse = "0 B",
                diskUseRaw = 0L,
                diskUsagePercentage = 0d
            });
        }
    }

    public async Task HandleServerAboutAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new
        {
            version = $"{2}.{7}.{5}",
            thirdPartyUrl = "https://git.example/fileserver/FileServerLib",
            licensed = false,
            sourceRef = "FileServerLib",
            sourceUrl = "https://git.example/fileserver/FileServerLib",
        });
    }

    /// <summary>
    /// Counts come from the caller's own assets only. An unauthenticated request gets zeros and an
    /// empty usageByUser list rather than an error.
    /// </summary>
    public async Task HandleServerStatisticsAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        long photos = 0, videos = 0, usage = 0;
        var usageByUser = new List<object>();

        if (user != null)
        {
            // The list is walked three times: once for images, once for videos and once to sum
            // FileSize.
            var assets = await _assetService.ListAssetsAsync(user.Username);
            photos = assets.Count(a => a.Type == "IMAGE");
            videos = assets.Count(a => a.Type == "VIDEO");
            usage = assets.Sum(a => a.FileSize);
            usageByUser = new List<object>
            {
                new Dictionary<string, object?>
                {
                    // quotaSizeInBytes is null and quotaUsageInBytes repeats the usage total.
                    ["userId"] = UsernameToUuid(user.Username),
                    ["userName"] = user.Username,
                    ["photos"] = photos,
                    ["videos"] = videos,
                    ["usage"] = usage,
                    ["quotaSizeInBytes"] = null,
                    ["quotaUsageInBytes"] = usage
                }
            };
        }

        await SendJson(ctx.Response, new
        {
            photos,
            videos,
            usage,
            usageByUser
        });
    }

    public async Task HandleServerMediaTypesAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new
        {
            image = new[] {
                "image/jpeg", "image/png", "image/gif", "image/webp",
                "image/heic", "image/heif", "image/tiff", "image/bmp",
                "image/avif", "image/jxl"
            },
            video = new[] {
                "video/mp4", "video/quicktime", "video/x-msvideo",
                "video/3gpp", "video/x-matroska", "video/webm", "video/mpeg"
            },
            sidecar = new[] {
                "application/xml", "text/xml"
            }
        });
    }

    /// <summary>
    /// Picks the largest binary unit the value reaches and prints one decimal place. Values below
    /// 1024 stay whole with a B suffix.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Example: 1536 is below 1024 squared, so the KB branch gives 1536 / 1024 = 1.5 KB.
        // Negative values fall through to the B case.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
