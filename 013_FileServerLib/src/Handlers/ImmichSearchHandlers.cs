using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using FileServerLib.Handlers.Immich;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Search, people, trash, system-config, map, libraries, faces and license endpoints. Search runs
/// over the disk-backed search index of the base class; there is no machine learning, so "smart"
/// search is a word search over the same index.
/// </summary>
public sealed class ImmichSearchHandlers : ImmichCompatHandlerBase
{
    public ImmichSearchHandlers(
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

    public async Task HandleEmptyListAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await SendJson(ctx.Response, Array.Empty<object>());
    }

    public async Task HandleEmptyObjectAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        await SendJson(ctx.Response, new Dictionary<string, object>());
    }

    /// <summary>Faces are never detected, so the people list is always empty.</summary>
    public async Task HandlePeopleAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var (personId, _, _) = GetRouteTail(ctx.Request, "people");
        if (!string.IsNullOrWhiteSpace(personId))
        {
            ctx.Response.StatusCode = 404;
            await SendJson(ctx.Response, new { error = "Person not found" });
            return;
        }
        await SendJson(ctx.Response, new { people = Array.Empty<object>(), total = 0, hidden = 0, hasNextPage = false });
    }

    /// <summary>Every /api/search/* route.</summary>
    public async Task HandleSearchMetadataAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }

        var (route, _, _) = GetRouteTail(ctx.Request, "search");
        route = (route ?? "metadata").ToLowerInvariant();
        var query = ctx.Request.QueryString;
        var root = await ReadBodyAsync(ctx.Request);
        var assets = await GetVisibleAssetsAsync(user.Username);

        switch (route)
        {
            case "person":
                await SendJson(ctx.Response, Array.Empty<object>());
                return;
            case "cities":
                await SendJson(ctx.Response, assets.Where(a => !string.IsNullOrWhiteSpace(a.City))
                    .GroupBy(a => a.City!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => BuildAssetDto(g.OrderByDescending(a => a.FileCreatedAt).First())).ToList());
                return;
            case "explore":
                var cityItems = assets.Where(a => !string.IsNullOrWhiteSpace(a.City))
                    .GroupBy(a => a.City!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => (object)new { value = g.Key, data = BuildAssetDto(g.OrderByDescending(a => a.FileCreatedAt).First()) })
                    .ToList();
                await SendJson(ctx.Response, new[] { new { fieldName = "exifInfo.city", items = cityItems } });
                return;
            case "places":
                var name = NormalizeSearchText(query["name"]);
                await SendJson(ctx.Response, assets.Where(HasLocation)
                    .Where(a => name.Length == 0 || NormalizeSearchText(BuildPlaceDisplayName(a)).Contains(name, StringComparison.Ordinal))
                    .GroupBy(BuildPlaceKey)
                    .Select(g => g.First())
                    .Select(a => new { name = string.IsNullOrWhiteSpace(a.City) ? BuildPlaceDisplayName(a) : a.City, latitude = a.Latitude, longitude = a.Longitude, admin1name = a.Country, admin2name = (string)null })
                    .ToList());
                return;
            case "suggestions":
                await SendJson(ctx.Response, BuildSuggestions(assets, query["type"], query["country"], query["make"]));
                return;
            case "random":
                var count = Math.Clamp(GetInt(root, "size") ?? 250, 1, 1000);
                await SendJson(ctx.Response, Filter(assets, root).OrderBy(_ => Random.Shared.Next()).Take(count).Select(BuildAssetDto).ToList());
                return;
            case "large-assets":
                var minSize = GetLong(root, "minFileSize") ?? (long.TryParse(query["minFileSize"], out var m) ? m : 0);
                var largeCount = Math.Clamp(GetInt(root, "size") ?? (int.TryParse(query["size"], out var s) ? s : 250), 1, 1000);
                await SendJson(ctx.Response, Filter(assets, root).Where(a => a.FileSize >= minSize)
                    .OrderByDescending(a => a.FileSize).Take(largeCount).Select(BuildAssetDto).ToList());
                return;
        }

        // metadata, smart and statistics share the filter and the free-text match.
        var matched = Filter(assets, root);
        var text = NormalizeSearchText(GetString(root, "query") ?? GetString(root, "originalFileName") ?? GetString(root, "description") ?? query["q"]);
        if (text.Length > 0)
        {
            var all = await _assetService.ListAssetsAsync(null);
            var index = await GetSearchIndexEntriesAsync(all.Where(a => !a.IsTrashed).ToList());
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            matched = matched.Where(a => index.TryGetValue(a.Id, out var entry)
                && words.All(w => entry.SearchBlob.Contains(w, StringComparison.Ordinal))).ToList();
        }

        if (route == "statistics")
        {
            await SendJson(ctx.Response, new { total = matched.Count });
            return;
        }

        var page = Math.Max(1, GetInt(root, "page") ?? 1);
        var size = Math.Clamp(GetInt(root, "size") ?? 250, 1, 1000);
        var ordered = string.Equals(GetString(root, "order"), "asc", StringComparison.OrdinalIgnoreCase)
            ? matched.OrderBy(a => a.FileCreatedAt)
            : matched.OrderByDescending(a => a.FileCreatedAt);
        var items = ordered.Skip((page - 1) * size).Take(size).Select(BuildAssetDto).ToList();
        var hasMore = (long)page * size < matched.Count;
        await SendJson(ctx.Response, new
        {
            albums = new { total = 0, count = 0, items = Array.Empty<object>(), facets = Array.Empty<object>() },
            assets = new { total = matched.Count, count = items.Count, items, facets = Array.Empty<object>(), nextPage = hasMore ? (page + 1).ToString(CultureInfo.InvariantCulture) : null }
        });
    }

    /// <summary>
    /// /api/trash/empty deletes the caller's trashed assets for good; /api/trash/restore and
    /// /api/trash/restore/assets (with ids) put them back on the timeline.
    /// </summary>
    public async Task HandleTrashAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        if (!ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            await SendJson(ctx.Response, new { error = "Method not allowed" });
            return;
        }

        var path = (ctx.Request.Url?.AbsolutePath ?? string.Empty).TrimEnd('/').ToLowerInvariant();
        var trashed = (await _assetService.ListAssetsAsync(user.Username)).Where(a => a.IsTrashed).ToList();
        var count = 0;
        if (path.EndsWith("/empty"))
        {
            foreach (var asset in trashed)
                if (await _assetService.DeleteAssetAsync(asset.Id)) count++;
        }
        else if (path.EndsWith("/restore") || path.EndsWith("/restore/assets"))
        {
            if (path.EndsWith("/assets"))
            {
                var root = await ReadBodyAsync(ctx.Request);
                var ids = root.ValueKind == JsonValueKind.Object ? ReadStringArray(root, "ids").ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
                trashed = trashed.Where(a => ids.Contains(a.Id)).ToList();
            }
            foreach (var asset in trashed)
            {
                asset.IsTrashed = false;
                await _assetService.SaveAssetMetaAsync(asset);
                count++;
            }
        }
        else
        {
            ctx.Response.StatusCode = 404;
            await SendJson(ctx.Response, new { error = "Not found" });
            return;
        }
        await SendJson(ctx.Response, new { count });
    }

    /// <summary>
    /// The server has no configurable jobs or machine learning; GET reports fixed defaults and an
    /// administrator's PUT is answered with what was sent.
    /// </summary>
    public async Task HandleSystemConfigAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
        if (path.EndsWith("/storage-template-options", StringComparison.OrdinalIgnoreCase))
        {
            await SendJson(ctx.Response, new
            {
                yearOptions = new[] { "y", "yy" },
                monthOptions = new[] { "M", "MM", "MMM", "MMMM" },
                weekOptions = new[] { "W", "WW" },
                dayOptions = new[] { "d", "dd" },
                hourOptions = new[] { "h", "hh", "H", "HH" },
                minuteOptions = new[] { "m", "mm" },
                secondOptions = new[] { "s", "ss", "SSS" },
                presetOptions = new[] { "{{y}}/{{MM}}/{{filename}}" }
            });
            return;
        }

        if (ctx.Request.HttpMethod.Equals("PUT", StringComparison.OrdinalIgnoreCase))
        {
            if (!user.HasPermission(FilePermission.Admin))
            {
                ctx.Response.StatusCode = 403;
                await SendJson(ctx.Response, new { error = "Forbidden" });
                return;
            }
            var body = await ReadBodyAsync(ctx.Request);
            await SendJson(ctx.Response, body.ValueKind == JsonValueKind.Object ? body : BuildDefaultSystemConfig());
            return;
        }

        await SendJson(ctx.Response, BuildDefaultSystemConfig());
    }

    /// <summary>GET /api/map/markers: one marker per visible asset with coordinates.</summary>
    public async Task HandleMapMarkersAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var q = ctx.Request.QueryString;
        var assets = (await GetVisibleAssetsAsync(user.Username)).Where(HasLocation);
        if (TryParseBoolean(q["isFavorite"], out var favorite)) assets = assets.Where(a => a.IsFavorite == favorite);
        if (TryParseBoolean(q["isArchived"], out var archived) && !archived) assets = assets.Where(a => !a.IsArchived);
        if (DateTime.TryParse(q["fileCreatedAfter"], null, DateTimeStyles.RoundtripKind, out var after)) assets = assets.Where(a => a.FileCreatedAt >= after.ToUniversalTime());
        if (DateTime.TryParse(q["fileCreatedBefore"], null, DateTimeStyles.RoundtripKind, out var before)) assets = assets.Where(a => a.FileCreatedAt <= before.ToUniversalTime());
        await SendJson(ctx.Response, assets.Select(a => new { id = a.Id, lat = a.Latitude, lon = a.Longitude, city = a.City, state = (string)null, country = a.Country }).ToList());
    }

    /// <summary>
    /// GET /api/map/reverse-geocode?lat=&amp;lon=: the place names of the caller's nearest located
    /// asset that has them, within about 25 km; an empty list otherwise.
    /// </summary>
    public async Task HandleMapReverseGeocodeAsync(HttpListenerContext ctx)
    {
        var user = GetAuthenticatedUser(ctx.Request);
        if (user == null) { await Unauthorized(ctx); return; }
        var q = ctx.Request.QueryString;
        if (!double.TryParse(q["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
            !double.TryParse(q["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
        {
            ctx.Response.StatusCode = 400;
            await SendJson(ctx.Response, new { error = "lat and lon are required" });
            return;
        }

        var nearest = (await GetVisibleAssetsAsync(user.Username))
            .Where(a => HasLocation(a) && (!string.IsNullOrWhiteSpace(a.City) || !string.IsNullOrWhiteSpace(a.Country)))
            .Select(a => (Asset: a, Km: DistanceKm(lat, lon, a.Latitude!.Value, a.Longitude!.Value)))
            .Where(x => x.Km <= 25)
            .OrderBy(x => x.Km)
            .Select(x => x.Asset)
            .FirstOrDefault();
        await SendJson(ctx.Response, nearest == null
            ? Array.Empty<object>()
            : new object[] { new { city = nearest.City, state = (string)null, country = nearest.Country } });
    }

    private static List<AssetMeta> Filter(List<AssetMeta> assets, JsonElement root)
    {
        IEnumerable<AssetMeta> result = assets;
        if (root.ValueKind != JsonValueKind.Object) return result.ToList();

        var type = NormalizeAssetType(GetString(root, "type"));
        if (type.Length > 0) result = result.Where(a => string.Equals(a.Type, type, StringComparison.OrdinalIgnoreCase));
        if (GetBool(root, "isFavorite") is bool fav) result = result.Where(a => a.IsFavorite == fav);
        var visibility = GetString(root, "visibility");
        if (GetBool(root, "isArchived") is bool arch) result = result.Where(a => a.IsArchived == arch);
        else if (string.Equals(visibility, "archive", StringComparison.OrdinalIgnoreCase)) result = result.Where(a => a.IsArchived);
        else if (string.Equals(visibility, "timeline", StringComparison.OrdinalIgnoreCase)) result = result.Where(a => !a.IsArchived);
        if (GetString(root, "id") is { Length: > 0 } id) result = result.Where(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        if (GetString(root, "checksum") is { Length: > 0 } checksum) result = result.Where(a => a.Checksum == checksum);
        if (GetString(root, "deviceId") is { Length: > 0 } deviceId) result = result.Where(a => a.DeviceId == deviceId);
        if (GetString(root, "city") is { Length: > 0 } city) result = result.Where(a => string.Equals(a.City, city, StringComparison.OrdinalIgnoreCase));
        if (GetString(root, "country") is { Length: > 0 } country) result = result.Where(a => string.Equals(a.Country, country, StringComparison.OrdinalIgnoreCase));
        if (GetString(root, "make") is { Length: > 0 } make) result = result.Where(a => string.Equals(a.ExifMake, make, StringComparison.OrdinalIgnoreCase));
        if (GetString(root, "model") is { Length: > 0 } model) result = result.Where(a => string.Equals(a.ExifModel, model, StringComparison.OrdinalIgnoreCase));
        if (GetDate(root, "takenAfter") is DateTime after) result = result.Where(a => a.FileCreatedAt.ToUniversalTime() >= after);
        if (GetDate(root, "takenBefore") is DateTime before) result = result.Where(a => a.FileCreatedAt.ToUniversalTime() <= before);
        return result.ToList();
    }

    private static List<string> BuildSuggestions(List<AssetMeta> assets, string type, string country, string make)
    {
        IEnumerable<string> values = (type ?? string.Empty).ToLowerInvariant() switch
        {
            "country" => assets.Select(a => a.Country),
            "city" => assets.Where(a => string.IsNullOrEmpty(country) || string.Equals(a.Country, country, StringComparison.OrdinalIgnoreCase)).Select(a => a.City),
            "camera-make" => assets.Select(a => a.ExifMake),
            "camera-model" => assets.Where(a => string.IsNullOrEmpty(make) || string.Equals(a.ExifMake, make, StringComparison.OrdinalIgnoreCase)).Select(a => a.ExifModel),
            _ => Enumerable.Empty<string>()
        };
        return values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static object BuildDefaultSystemConfig() => new
    {
        ffmpeg = new { crf = 23, threads = 0, preset = "ultrafast", targetVideoCodec = "h264", targetAudioCodec = "aac", targetResolution = "720", transcode = "required" },
        job = new { },
        library = new { scan = new { enabled = false }, watch = new { enabled = false } },
        logging = new { enabled = true, level = "log" },
        machineLearning = new { enabled = false },
        map = new { enabled = true },
        reverseGeocoding = new { enabled = true },
        oauth = new { enabled = false, autoLaunch = false },
        passwordLogin = new { enabled = true },
        storageTemplate = new { enabled = false, hashVerificationEnabled = true, template = "{{y}}/{{MM}}/{{filename}}" },
        image = new { thumbnail = new { format = "jpeg", size = 250, quality = 80 }, preview = new { format = "jpeg", size = 1440, quality = 80 } },
        newVersionCheck = new { enabled = false },
        trash = new { enabled = true, days = 30 },
        theme = new { customCss = "" },
        user = new { deleteDelay = 7 },
        server = new { externalDomain = "", loginPageMessage = "" },
        notifications = new { smtp = new { enabled = false } }
    };

    private static async Task<JsonElement> ReadBodyAsync(HttpListenerRequest request)
    {
        if (!request.HasEntityBody) return default;
        try
        {
            using var reader = new StreamReader(request.OpenBoundedBody(), Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(body)) return default;
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (RequestRejectedException)
        {
            throw;
        }
        catch
        {
            return default;
        }
    }

    private static string GetString(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? GetBool(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    private static int? GetInt(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private static long? GetLong(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;

    private static DateTime? GetDate(JsonElement root, string name)
        => GetString(root, name) is { } s && DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;

    private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371.0;
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * R * Math.Asin(Math.Sqrt(a));
    }
}
