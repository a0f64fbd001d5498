/*
 * Answers server-info requests from a mobile or web photo client with JSON built mostly from fixed
 * values: version, feature flags, configuration, supported media types, a ping reply and the
 * well-known URLs. Only the storage and statistics handlers read live data. Storage asks the
 * storage router for aggregate space when one was supplied, and otherwise asks the drive holding
 * the root directory. Statistics lists the authenticated user's assets through the asset service
 * and counts them. Every handler replies through the base class's SendJson except the CSS handler,
 * which writes its empty body itself.
 */
using FileServerLib.Services;
using System.Net;
using System.Text.Json;

namespace FileServerLib.Handlers.Immich;

public class ImmichServerInfoHandlers : ImmichHandlerBase
{
    /// <summary>
    /// Used only by the statistics handler, to list one user's assets.
    /// </summary>
    private readonly MobileAssetService _assetService;
    /// <summary>
    /// Used only when no router was supplied, to find the drive whose space is reported.
    /// </summary>
    private readonly string _rootDirectory;
    public ImmichServerInfoHandlers(MobileAssetService assetService, UserManager userManager, string rootDirectory, StorageRouter? router) : base(userManager, router)
    {
        _assetService = assetService;
        _rootDirectory = rootDirectory;
    }

    public async Task HandleServerVersionAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new { major = MajorVersion, minor = MinorVersion, patch = PatchVersion });
    }
    public async Task HandleServerFeaturesAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new { smartSearch = false, facialRecognition = false, duplicateDetection = true, map = true, reverseGeocoding = true, importFaces = false, sidecar = false, search = true, trash = true, passwordLogin = true, oauth = false, oauthAutoLaunch = false, ocr = false, configFile = false, email = false });
    }
    /// <summary>
    /// Sends a zero-length text/css body and closes the response, so a request for custom styling
    /// gets an empty stylesheet instead of an error.
    /// </summary>
    public async Task HandleCustomCssAsync(HttpListenerContext ctx) { var empty = Array.Empty<byte>(); ctx.Response.ContentType = "text/css; charset=utf-8"; ctx.Response.ContentLength64 = empty.Length; await ctx.Response.OutputStream.WriteAsync(empty); ctx.Response.Close(); }
    public async Task HandleWellKnownAsync(HttpListenerContext ctx)
    {
        // The same URL derived from the request is reported as both the client URL and the server
        // URL.
        var baseUrl = GetPublicServerUrl(ctx.Request);
        await SendJson(ctx.Response, new { clientUrl = baseUrl, serverUrl = baseUrl });
    }
    public async Task HandlePingAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new { res = "pong" });
    }
    public async Task HandleServerConfigAsync(HttpListenerContext ctx)
    {
        // Only externalDomain depends on the request; every other field is a constant.
        var baseUrl = GetPublicServerUrl(ctx.Request);
        await SendJson(ctx.Response, new
        {
            loginPageMessage = "",
            trashDays = 30,
            userDeleteDelay = 7,
            oauthButtonText = "",
            isInitialized = true,
            isOnboarded = true,
            externalDomain = baseUrl,
            publicUsers = false,
            mapDarkStyleUrl = "",
            mapLightStyleUrl = "",
            maintenanceMode = false
        });
    }
    public async Task HandleServerStorageAsync(HttpListenerContext ctx)
    {
        // Any exception from the router, GetFullPath or DriveInfo is caught and answered with an
        // all-zero payload of the same shape.
        try
        {
            long total, free;
            if (_router != null)
            {
                // The middle tuple element is discarded; only total and free space are used.
                var (t, _, f) = _router.GetAggregateSpace();
                total = t;
                free = f;
            }
            else
            {
                var rootFull = Path.GetFullPath(_rootDirectory);
                // The space reported is for the whole volume holding the root, not for the
                // directory itself; if GetPathRoot returns null, the full path is used.
                var driveRoot = Path.GetPathRoot(rootFull) ?? rootFull;
                var drive = new DriveInfo(driveRoot);
                total = drive.TotalSize;
                free = drive.AvailableFreeSpace;
            }
            // For example, total 500 GB and free 200 GB give used 300 GB and a percentage of 60.
            // The percentage is rounded to two decimals, and a total of 0 yields 0.0 instead of
            // dividing by zero.
            var used = total - free;
            await SendJson(ctx.Response, new
            {
                diskAvailable = FormatBytes(free),
                diskAvailableRaw = free,
                diskSize = FormatBytes(total),
                diskSizeRaw = total,
                diskUse = FormatBytes(used),
                diskUseRaw = used,
                diskUsagePercentage = total > 0 ? Math.Round((double)used / total * 100, 2) : 0.0
            });
        }
        catch
        {
            await SendJson(ctx.Response, new { diskAvailable = "0 B", diskAvailableRaw = 0L, diskSize = "0 B", diskSizeRaw = 0L, diskUse = "0 B", diskUseRaw = 0L, diskUsagePercentage = 0.0 });
        }
    }
    public async Task HandleServerAboutAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new { version = "2.7.5", repository = "https://github.com/SelroRix/FileServerLib", isTrial = false, publicUrl = "FileServerLib", sourceUrl = "https://github.com/SelroRix/FileServerLib" });
    }
    public async Task HandleServerStatisticsAsync(HttpListenerContext ctx)
    {
        // An anonymous caller is not rejected; it gets zero counts and an empty usageByUser list.
        var user = GetAuthenticatedUser(ctx.Request);
        long photos = 0, videos = 0, usage = 0;
        var userList = new List<object>();
        if (user != null)
        {
            // Only Type values of exactly "IMAGE" and "VIDEO" are counted, but every asset's
            // FileSize adds to usage.
            var assets = await _assetService.ListAssetsAsync(user.Username);
            photos = assets.Count(a => a.Type == "IMAGE");
            videos = assets.Count(a => a.Type == "VIDEO");
            usage = assets.Sum(a => a.FileSize);
            // A single entry for the caller is sent, with quotaSizeInBytes as null and
            // quotaUsageInBytes repeating usage.
            userList = new List<object> { new Dictionary<string, object?> { ["userId"] = UsernameToUuid(user.Username), ["userName"] = user.Username, ["photos"] = photos, ["videos"] = videos, ["usage"] = usage, ["quotaSizeInBytes"] = null, ["quotaUsageInBytes"] = usage } };
        }
        await SendJson(ctx.Response, new { photos, videos, usage, usageByUser = userList });
    }
    public async Task HandleServerMediaTypesAsync(HttpListenerContext ctx)
    {
        await SendJson(ctx.Response, new
        {
            image = new[] { "image/jpeg", "image/png", "image/gif", "image/webp", "image/heic", "image/heif", "image/tiff", "image/bmp", "image/avif", "image/jxl" },
            video = new[] { "video/mp4", "video/quicktime", "video/x-msvideo", "video/3gpp", "video/x-matroska", "video/webm", "video/mpeg" },
            sidecar = new[] { "application/xml", "text/xml" }
        });
    }
    /// <summary>
    /// Uses 1024-based thresholds and one decimal place. For example, 1,610,612,736 becomes "1.5
    /// GB", 1536 becomes "1.5 KB", and 1023 stays "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
