using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace FileServerLib.Tests.BitwardenImmich;

/// <summary>The Immich front end, called the way the Immich mobile and web apps call it.</summary>
[Collection("bwim")]
public sealed class ImmichTests
{
    private readonly BwImServer _srv;
    public ImmichTests(BwImServer srv) => _srv = srv;

    private async Task<HttpClient> LoginAsync(string name = BwImServer.AdminName, string password = BwImServer.AdminPassword)
    {
        using var anon = _srv.Client();
        var login = await BwImServer.ReadJson(await anon.PostAsync("/api/auth/login",
            BwImServer.Json(new { email = name + "@localhost", password })));
        return _srv.Client(login["accessToken"]!.GetValue<string>());
    }

    /// <summary>A small JPEG whose pixels (and so checksum) depend on the seed.</summary>
    private static byte[] Jpeg(int seed)
    {
        using var bitmap = new SKBitmap(32, 24);
        bitmap.Erase(new SKColor((byte)(seed * 40), (byte)(255 - seed * 30), (byte)(seed * 7)));
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    private static async Task<HttpResponseMessage> UploadAsync(HttpClient c, byte[] bytes, string name, DateTime created)
    {
        // Field names quoted, as the apps send them.
        static HttpContent Part(HttpContent content, string field, string? fileName = null)
        {
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"{field}\"", FileName = fileName == null ? null : $"\"{fileName}\"" };
            return content;
        }
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(Part(file, "assetData", name));
        form.Add(Part(new StringContent(name), "deviceAssetId"));
        form.Add(Part(new StringContent("test-device"), "deviceId"));
        form.Add(Part(new StringContent(created.ToString("o")), "fileCreatedAt"));
        form.Add(Part(new StringContent(created.ToString("o")), "fileModifiedAt"));
        return await c.PostAsync("/api/assets", form);
    }

    private static async Task<string> UploadIdAsync(HttpClient c, int seed, string name, DateTime created)
        => (await BwImServer.ReadJson(await UploadAsync(c, Jpeg(seed), name, created), HttpStatusCode.Created))["id"]!.GetValue<string>();

    [Fact]
    public async Task Login_server_info_and_users()
    {
        using var anon = _srv.Client();
        var bad = await anon.PostAsync("/api/auth/login", BwImServer.Json(new { email = "admin@localhost", password = "nope" }));
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/users/me")).StatusCode);

        Assert.Equal("pong", (await BwImServer.ReadJson(await anon.GetAsync("/api/server/ping")))["res"]!.GetValue<string>());
        Assert.NotNull((await BwImServer.ReadJson(await anon.GetAsync("/api/server/version")))["major"]);
        Assert.NotNull((await BwImServer.ReadJson(await anon.GetAsync("/.well-known/immich")))["serverUrl"]);

        using var c = await LoginAsync();
        Assert.True((await BwImServer.ReadJson(await c.GetAsync("/api/server/features")))["passwordLogin"]!.GetValue<bool>());
        var me = await BwImServer.ReadJson(await c.GetAsync("/api/users/me"));
        Assert.Equal("admin@localhost", me["email"]!.GetValue<string>());
        var users = await BwImServer.ReadJson(await c.GetAsync("/api/users"));
        Assert.Contains(users.AsArray(), u => u!["id"]!.GetValue<string>() == me["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task Upload_thumbnail_original_timeline_search_sync_and_memories()
    {
        using var c = await LoginAsync();
        var bytes = Jpeg(1);
        var created = new DateTime(2020, 6, 15, 10, 0, 0, DateTimeKind.Utc);
        var id = (await BwImServer.ReadJson(await UploadAsync(c, bytes, "beach-day.jpg", created), HttpStatusCode.Created))["id"]!.GetValue<string>();
        var again = await BwImServer.ReadJson(await UploadAsync(c, bytes, "beach-day.jpg", created));
        Assert.Equal("duplicate", again["status"]!.GetValue<string>());
        Assert.Equal(id, again["id"]!.GetValue<string>());

        var thumb = await c.GetAsync($"/api/assets/{id}/thumbnail?size=thumbnail");
        Assert.Equal(HttpStatusCode.OK, thumb.StatusCode);
        Assert.StartsWith("image/", thumb.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await c.GetByteArrayAsync($"/api/assets/{id}/original"));
        Assert.Equal(id, (await BwImServer.ReadJson(await c.GetAsync($"/api/assets/{id}")))["id"]!.GetValue<string>());

        var buckets = await BwImServer.ReadJson(await c.GetAsync("/api/timeline/buckets?size=MONTH"));
        Assert.Contains(buckets.AsArray(), b => b!["timeBucket"]!.GetValue<string>().StartsWith("2020-06"));

        var found = await BwImServer.ReadJson(await c.PostAsync("/api/search/metadata", BwImServer.Json(new { originalFileName = "beach" })));
        Assert.Contains(found["assets"]!["items"]!.AsArray(), a => a!["id"]!.GetValue<string>() == id);
        var none = await BwImServer.ReadJson(await c.PostAsync("/api/search/smart", BwImServer.Json(new { query = "mountain" })));
        Assert.DoesNotContain(none["assets"]!["items"]!.AsArray(), a => a!["id"]!.GetValue<string>() == id);

        var stream = await c.PostAsync("/api/sync/stream", BwImServer.Json(new { types = new[] { "AuthUsersV1", "AssetsV1" } }));
        Assert.Equal(HttpStatusCode.OK, stream.StatusCode);
        var lines = (await stream.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains(lines, l => l.Contains("\"AssetV1\"") && l.Contains(id));

        var memories = await BwImServer.ReadJson(await c.GetAsync("/api/memories"));
        Assert.Contains(memories.AsArray(), m => m!["assets"]!.AsArray().Any(a => a!["id"]!.GetValue<string>() == id));
    }

    [Fact]
    public async Task Album_shared_link_public_page_and_activities()
    {
        using var c = await LoginAsync();
        var id = await UploadIdAsync(c, 2, "album-photo.jpg", DateTime.UtcNow.AddDays(-3));
        var album = await BwImServer.ReadJson(await c.PostAsync("/api/albums", BwImServer.Json(new { albumName = "Trip", assetIds = new[] { id, "not-an-asset" } })), HttpStatusCode.Created);
        var albumId = album["id"]!.GetValue<string>();
        Assert.Equal(1, album["assetCount"]!.GetValue<int>());
        var albums = await BwImServer.ReadJson(await c.GetAsync("/api/albums"));
        Assert.Contains(albums.AsArray(), a => a!["id"]!.GetValue<string>() == albumId);

        var link = await BwImServer.ReadJson(await c.PostAsync("/api/shared-links", BwImServer.Json(new { type = "ALBUM", albumId })), HttpStatusCode.Created);
        var key = link["key"]!.GetValue<string>();
        using var anon = _srv.Client();
        var page = await anon.GetAsync($"/share/{key}");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("<html", await page.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
        var viewed = await BwImServer.ReadJson(await anon.GetAsync($"/api/shared-links/me?key={key}"));
        Assert.Contains(viewed["assets"]!.AsArray(), x => x!["id"]!.GetValue<string>() == id);
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/api/shared-links/me?key=nope")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync($"/api/assets/{id}/thumbnail?key=nope")).StatusCode);

        await BwImServer.ReadJson(await c.PostAsync("/api/activities", BwImServer.Json(new { albumId, assetId = id, type = "comment", comment = "nice" })), HttpStatusCode.Created);
        var activities = await BwImServer.ReadJson(await c.GetAsync($"/api/activities?albumId={albumId}"));
        Assert.Equal("nice", activities[0]!["comment"]!.GetValue<string>());
    }

    [Fact]
    public async Task Shared_link_takes_only_the_callers_own_album_and_assets()
    {
        using var owner = await LoginAsync();
        var id = await UploadIdAsync(owner, 7, "private.jpg", DateTime.UtcNow.AddDays(-1));
        var album = await BwImServer.ReadJson(await owner.PostAsync("/api/albums", BwImServer.Json(new { albumName = "Private", assetIds = new[] { id } })), HttpStatusCode.Created);
        _srv.Server.UserManager.AddOrUpdateUser("linker", "Linker-pass-123", FileServerLib.Models.FilePermission.View);
        using var other = await LoginAsync("linker", "Linker-pass-123");

        var albumLink = await other.PostAsync("/api/shared-links", BwImServer.Json(new { type = "ALBUM", albumId = album["id"]!.GetValue<string>() }));
        Assert.Equal(HttpStatusCode.Forbidden, albumLink.StatusCode);
        var link = await BwImServer.ReadJson(await other.PostAsync("/api/shared-links", BwImServer.Json(new { type = "INDIVIDUAL", assetIds = new[] { id } })), HttpStatusCode.Created);
        using var anon = _srv.Client();
        var viewed = await BwImServer.ReadJson(await anon.GetAsync($"/api/shared-links/me?key={link["key"]!.GetValue<string>()}"));
        Assert.Empty(viewed["assets"]!.AsArray());
    }

    [Fact]
    public async Task Tags_stacks_duplicates_and_trash()
    {
        using var c = await LoginAsync();
        var a = await UploadIdAsync(c, 3, "stack-a.jpg", DateTime.UtcNow.AddDays(-2));
        var b = await UploadIdAsync(c, 4, "stack-b.jpg", DateTime.UtcNow.AddDays(-2));

        var tag = await BwImServer.ReadJson(await c.PostAsync("/api/tags", BwImServer.Json(new { name = "holiday" })), HttpStatusCode.Created);
        var tagId = tag["id"]!.GetValue<string>();
        await BwImServer.ReadJson(await c.PutAsync("/api/tags/assets", BwImServer.Json(new { assetIds = new[] { a }, tagIds = new[] { tagId } })));
        var tagged = await BwImServer.ReadJson(await c.GetAsync($"/api/assets/{a}"));
        Assert.Contains(tagged["tags"]!.AsArray(), t => t!["name"]!.GetValue<string>() == "holiday");

        var stack = await BwImServer.ReadJson(await c.PostAsync("/api/stacks", BwImServer.Json(new { assetIds = new[] { a, b } })), HttpStatusCode.Created);
        var stacks = await BwImServer.ReadJson(await c.GetAsync("/api/stacks"));
        Assert.Contains(stacks.AsArray(), s => s!["id"]!.GetValue<string>() == stack["id"]!.GetValue<string>());

        Assert.Empty((await BwImServer.ReadJson(await c.GetAsync("/api/duplicates"))).AsArray());
        // Resolving a duplicate group moves the dropped copy to the trash; restore brings it back.
        Assert.True((await c.PostAsync("/api/duplicates/resolve", BwImServer.Json(new { groups = new[] { new { duplicateId = "g", keepAssetIds = new[] { a }, trashAssetIds = new[] { b } } } }))).IsSuccessStatusCode);
        Assert.True((await BwImServer.ReadJson(await c.GetAsync($"/api/assets/{b}")))["isTrashed"]!.GetValue<bool>());
        var restored = await BwImServer.ReadJson(await c.PostAsync("/api/trash/restore/assets", BwImServer.Json(new { ids = new[] { b } })));
        Assert.Equal(1, restored["count"]!.GetValue<int>());
        Assert.False((await BwImServer.ReadJson(await c.GetAsync($"/api/assets/{b}")))["isTrashed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Upload_rules_refuse_blocked_types_and_oversized_files()
    {
        using var c = await LoginAsync();
        _srv.Config.BlockedExtensions.Add(".exe");
        try
        {
            var blocked = await UploadAsync(c, Jpeg(5), "tool.exe", DateTime.UtcNow);
            Assert.Equal(HttpStatusCode.BadRequest, blocked.StatusCode);
        }
        finally { _srv.Config.BlockedExtensions.Remove(".exe"); }

        var limit = _srv.Config.MaxUploadSize;
        _srv.Config.MaxUploadSize = 100;
        try
        {
            var big = await UploadAsync(c, Jpeg(6), "big.jpg", DateTime.UtcNow);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, big.StatusCode);
        }
        finally { _srv.Config.MaxUploadSize = limit; }
        Assert.Equal(HttpStatusCode.Created, (await UploadAsync(c, Jpeg(6), "big.jpg", DateTime.UtcNow)).StatusCode);
    }

    [Fact]
    public async Task A_session_created_with_a_duration_keeps_it_when_used()
    {
        using var c = await LoginAsync();
        var created = await BwImServer.ReadJson(await c.PostAsync("/api/sessions", BwImServer.Json(new { duration = 3600 })), HttpStatusCode.Created);
        using var s = _srv.Client(created["token"]!.GetValue<string>());
        var own = (await BwImServer.ReadJson(await s.GetAsync("/api/sessions"))).AsArray().First(x => x!["current"]!.GetValue<bool>())!;
        Assert.True(DateTime.Parse(own["expiresAt"]!.GetValue<string>()).ToUniversalTime() < DateTime.UtcNow.AddHours(2));
    }

    [Fact]
    public async Task Socket_io_polling_handshake()
    {
        using var c = await LoginAsync();
        var open = await c.GetStringAsync("/socket.io/?EIO=4&transport=polling");
        Assert.StartsWith("0{", open);
        var sid = JsonNode.Parse(open[1..])!["sid"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsync($"/socket.io/?EIO=4&transport=polling&sid={sid}", new StringContent("40"))).StatusCode);
        Assert.Equal("40", await c.GetStringAsync($"/socket.io/?EIO=4&transport=polling&sid={sid}"));
    }

    [Fact]
    public async Task Admin_onboarding_state_changes_only_for_an_admin()
    {
        using var anon = _srv.Client();
        var post = await anon.PostAsync("/api/system-metadata/admin-onboarding", BwImServer.Json(new { isOnboarded = false }));
        Assert.Equal(HttpStatusCode.Unauthorized, post.StatusCode);
        using var c = await LoginAsync();
        var state = await BwImServer.ReadJson(await c.GetAsync("/api/system-metadata/admin-onboarding"));
        Assert.True(state["isOnboarded"]!.GetValue<bool>());
    }
}
