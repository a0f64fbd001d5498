using System.Net;
using System.Net.WebSockets;
using System.Text;
using FileServerLib.Models;

namespace FileServerLib.Tests.Core;

[Collection("core")]
public class FeatureTests
{
    private readonly CoreServer _s;
    private HttpClient A => _s.Admin;

    public FeatureTests(CoreServer server) => _s = server;

    [Fact]
    public async Task TagsRatingsAndNotes()
    {
        await _s.UploadAsync("/", ("tagged.txt", "t"));
        var tag = await CoreServer.ReadJson(await A.PostAsync("/api/fs/tags", CoreServer.Json(new { name = "project-x", color = "#ff0000" })));
        var tagId = tag["data"]!["id"]!.GetValue<string>();
        var path = CoreServer.Q("/tagged.txt");
        await CoreServer.ReadJson(await A.PostAsync("/api/metadata/tags?path=" + path, CoreServer.Json(new { tagIds = new[] { tagId } })));
        await CoreServer.ReadJson(await A.PostAsync("/api/metadata/rating?path=" + path + "&rating=4", null));
        await CoreServer.ReadJson(await A.PostAsync("/api/metadata/notes?path=" + path, CoreServer.Json(new { notes = "check" })));

        var meta = await CoreServer.ReadJson(await A.GetAsync("/api/metadata?path=" + path));
        Assert.Equal(4, meta["data"]!["rating"]!.GetValue<int>());
        Assert.Equal("check", meta["data"]!["notes"]!.GetValue<string>());
        var byTag = await CoreServer.ReadJson(await A.GetAsync("/api/search/tags?tagIds=" + tagId));
        Assert.Contains(byTag["data"]!.AsArray(), r => r!["path"]!.GetValue<string>().EndsWith("tagged.txt"));
        var byRating = await CoreServer.ReadJson(await A.GetAsync("/api/search/rating?minRating=4"));
        Assert.Contains(byRating["data"]!.AsArray(), r => r!["path"]!.GetValue<string>().EndsWith("tagged.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, (await A.PostAsync("/api/metadata/rating?path=" + path + "&rating=9", null)).StatusCode);
    }

    [Fact]
    public async Task UnreadableTagFileIsNotOverwritten()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, ".metadata", "tags.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "[{\"id\":\"a\",\"name\":\"A\"},{\"id\":\"a\",\"name\":\"B\"}]");
        var tags = new FileServerLib.Services.TagService(dir);
        await Assert.ThrowsAnyAsync<Exception>(() => tags.CreateOrUpdateTag("new", "#fff"));
        Assert.Contains("\"B\"", File.ReadAllText(file));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task FailedMetadataWriteIsReported()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var tags = new FileServerLib.Services.TagService(dir);
        var name = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("a.txt"))) + ".meta.json";
        Directory.CreateDirectory(Path.Combine(dir, ".metadata", name));
        await Assert.ThrowsAnyAsync<Exception>(() => tags.SetFileRating("a.txt", 3));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task TagReadsRunWhileTagsAreAdded()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var tags = new FileServerLib.Services.TagService(dir);
        tags.LogMessage += (_, _) => { };
        var adding = Task.Run(async () => { for (int i = 0; i < 100; i++) await tags.AddTagsToFile($"f{i}.txt", new() { "work" }); });
        while (!adding.IsCompleted)
        {
            tags.SearchByTags(new() { "work" });
            tags.SearchByRating(0);
        }
        await adding;
        adding = Task.Run(async () => { for (int i = 0; i < 50; i++) await tags.SetFileRating($"g{i}.txt", 1); });
        while (!adding.IsCompleted) tags.GetFileMetadata("missing.txt");
        await adding;
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ArchivesAreCreatedPreviewedAndExtracted()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=zipme", null));
        await _s.UploadAsync("/zipme", ("one.txt", "1"), ("two.txt", "22"));
        await CoreServer.ReadJson(await A.PostAsync("/api/archive/create", CoreServer.Json(new { paths = new[] { "/zipme" }, destination = "/", name = "bundle.zip" })));
        var preview = await CoreServer.ReadJson(await A.GetAsync("/api/archive/preview?path=" + CoreServer.Q("/bundle.zip")));
        Assert.Contains(preview["data"]!["entries"]!.AsArray(), e => e!["name"]!.GetValue<string>() == "zipme/two.txt");
        await CoreServer.ReadJson(await A.PostAsync("/api/archive/extract?path=" + CoreServer.Q("/bundle.zip") + "&destination=" + CoreServer.Q("/unzipped"), null));
        Assert.Equal("22", await A.GetStringAsync("/api/download?path=" + CoreServer.Q("/unzipped/zipme/two.txt")));
    }

    [Fact]
    public async Task EncryptedFolderNeedsItsUnlockToken()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=vault", null));
        await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/create", CoreServer.Json(new { path = "/vault", password = "vault-password" })));
        Assert.Equal(HttpStatusCode.Unauthorized, (await A.PostAsync("/api/encryptedfolder/unlock", CoreServer.Json(new { path = "/vault", password = "wrong-password" }))).StatusCode);
        var unlock = await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/unlock", CoreServer.Json(new { path = "/vault", password = "vault-password" })));
        var token = unlock["data"]!["unlockToken"]!.GetValue<string>();

        await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/savefilecontent", CoreServer.Json(new { path = "/vault/s.txt", content = "hidden", unlockToken = token })));
        Assert.NotEqual("hidden", File.ReadAllText(Path.Combine(_s.Root, "vault", "s.txt")));
        var plain = await CoreServer.ReadJson(await A.GetAsync("/api/encryptedfolder/filecontent?path=" + CoreServer.Q("/vault/s.txt") + "&unlockToken=" + CoreServer.Q(token)));
        Assert.Equal("hidden", plain["data"]!["content"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.Forbidden, (await A.GetAsync("/api/encryptedfolder/filecontent?path=" + CoreServer.Q("/vault/s.txt"))).StatusCode);
    }

    [Fact]
    public async Task TaskBoardIsSavedAndShown()
    {
        var path = CoreServer.Q("/plan.task");
        Assert.Equal(HttpStatusCode.BadRequest, (await A.PostAsync("/api/task/save?path=" + path, new StringContent("[]"))).StatusCode);
        await CoreServer.ReadJson(await A.PostAsync("/api/task/save?path=" + path,
            new StringContent("{\"name\":\"plan\",\"columns\":[{\"id\":\"todo\",\"title\":\"To do\",\"cards\":[{\"id\":\"1\",\"title\":\"Write tests\"}]}]}", Encoding.UTF8, "application/json")));
        var page = await A.GetStringAsync("/api/task/view?path=" + path);
        Assert.Contains("Write tests", page);
        var users = await CoreServer.ReadJson(await A.GetAsync("/api/task/users"));
        Assert.Contains(users["data"]!.AsArray(), u => u!.GetValue<string>() == CoreServer.AdminName);
    }

    [Fact]
    public async Task RealtimeUpdatesArriveOverTheWebSocket()
    {
        var cookies = await LogInAsync(CoreServer.AdminName, CoreServer.AdminPassword);
        var text = await FeedUntilAsync(cookies, "live-upload", attempt => _s.UploadAsync("/", ("live-upload-" + attempt + ".txt", "x")));
        Assert.Contains("\"type\":\"fs\",\"change\":\"created\",\"path\":\"/live-upload-", text);
        Assert.DoesNotContain(".fsupload_", text);
    }

    [Fact]
    public async Task RealtimeUpdatesLeaveOutAnotherUsersPrivateFolder()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/fs/users", CoreServer.Json(new { username = "watcher", password = "Watcher-pass-1", permissions = (int)FilePermission.ReadOnly })));
        var cookies = await LogInAsync("watcher", "Watcher-pass-1", "Watcher-pass-2");
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=__private_admin", null));
        var text = await FeedUntilAsync(cookies, "open-folder", async attempt =>
        {
            await _s.UploadAsync("/__private_admin", ("secret-" + attempt + ".txt", "x"));
            await _s.UploadAsync("/", ("open-folder-" + attempt + ".txt", "x"));
        });
        Assert.DoesNotContain("secret-", text);
    }

    private async Task<CookieContainer> LogInAsync(string user, string password, string? newPassword = null)
    {
        var cookies = new CookieContainer();
        var login = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(_s.BaseUrl) };
        await CoreServer.ReadJson(await login.PostAsync("/api/login", CoreServer.Json(new { username = user, password })));
        if (newPassword != null)
        {
            await CoreServer.ReadJson(await login.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = password, newPassword })));
        }
        return cookies;
    }

    // The socket joins the feed just after the handshake, so a change made at that moment can be
    // missed: changes are repeated until the marker arrives.
    private async Task<string> FeedUntilAsync(CookieContainer cookies, string marker, Func<int, Task> change)
    {
        using var socket = new ClientWebSocket();
        socket.Options.Cookies = cookies;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await socket.ConnectAsync(new Uri(_s.BaseUrl.Replace("http", "ws") + "/ws/updates"), CancellationToken.None);
        var buffer = new byte[16384];
        string text = "";
        var receive = socket.ReceiveAsync(buffer, timeout.Token);
        for (int attempt = 0; attempt < 10 && !text.Contains(marker); attempt++)
        {
            await change(attempt);
            var deadline = Task.Delay(TimeSpan.FromSeconds(2));
            while (!text.Contains(marker) && await Task.WhenAny(receive, deadline) == receive)
            {
                text += Encoding.UTF8.GetString(buffer, 0, (await receive).Count);
                receive = socket.ReceiveAsync(buffer, timeout.Token);
            }
        }
        Assert.Contains(marker, text);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        return text;
    }

    [Fact]
    public async Task ResumableUploadAssemblesChunks()
    {
        var start = new HttpRequestMessage(HttpMethod.Post, "/api/upload/resumable?path=/&fileName=big.bin");
        start.Headers.Add("Upload-Length", "10");
        var session = await CoreServer.ReadJson(await A.SendAsync(start), HttpStatusCode.Created);
        var id = session["data"]!["id"]!.GetValue<string>();
        foreach (var (offset, chunk) in new[] { (0, "01234"), (5, "56789") })
        {
            var patch = new HttpRequestMessage(HttpMethod.Patch, "/api/upload/resumable?id=" + id) { Content = new StringContent(chunk) };
            patch.Headers.Add("Upload-Offset", offset.ToString());
            await CoreServer.ReadJson(await A.SendAsync(patch));
        }
        Assert.Equal("0123456789", await A.GetStringAsync("/api/download?path=/big.bin"));
    }

    [Fact]
    public async Task BulkDeleteAndDocumentPreview()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=bulk", null));
        await _s.UploadAsync("/bulk", ("x1.txt", "a"), ("x2.txt", "b"), ("doc.csv", "name,value\nalpha,1\n"));
        var preview = await CoreServer.ReadJson(await A.GetAsync("/api/document/preview?path=" + CoreServer.Q("/bulk/doc.csv")));
        Assert.Contains("alpha", preview.ToJsonString());
        var result = await CoreServer.ReadJson(await A.PostAsync("/api/bulk/delete", CoreServer.Json(new { paths = new[] { "/bulk/x1.txt", "/bulk/x2.txt" } })));
        Assert.Equal(2, result["data"]!["successCount"]!.GetValue<int>());
        var list = await CoreServer.ReadJson(await A.GetAsync("/api/list?path=/bulk"));
        Assert.Single(list["data"]!.AsArray());
    }

    /// <summary>One request into each other route group reaches its handler and gets its answer.</summary>
    [Theory]
    [InlineData("/api/ping")]
    [InlineData("/api/cache/stats")]
    [InlineData("/api/ffmpeg/status")]
    [InlineData("/api/search/advanced?q=x")]
    [InlineData("/api/collections/list")]
    [InlineData("/api/retention/policy")]
    [InlineData("/api/bitwarden/settings")]
    [InlineData("/api/rbac/list")]
    [InlineData("/api/webhooks/list")]
    [InlineData("/api/backup/providers/list")]
    [InlineData("/api/fulltext/supported")]
    [InlineData("/api/storage/disks")]
    [InlineData("/api/storage/memory")]
    [InlineData("/api/security/status")]
    [InlineData("/api/ops/health")]
    [InlineData("/api/quota/me")]
    [InlineData("/api/access/shared-with-me")]
    [InlineData("/api/dedupe/status")]
    [InlineData("/api/safety/summary")]
    [InlineData("/api/identity/groups")]
    [InlineData("/api/s3/status")]
    [InlineData("/api/archive/status")]
    [InlineData("/api/analytics/storage?path=/")]
    [InlineData("/api/publiclink/options")]
    [InlineData("/manifest.webmanifest")]
    [InlineData("/api/login/options")]
    [InlineData("/api/passkeys")]
    [InlineData("/api/ops/details")]
    public async Task RouteGroupAnswers(string url)
    {
        var res = await A.GetAsync(url);
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == HttpStatusCode.OK, $"{url}: {(int)res.StatusCode} {body}");
        Assert.DoesNotContain("\"success\":false", body);
    }

    [Fact]
    public async Task SharedTextIsSavedBesideAnEmptyFilePart()
    {
        var body = new StringContent("--b\r\nContent-Disposition: form-data; name=\"text\"\r\n\r\nshared note\r\n"
            + "--b\r\nContent-Disposition: form-data; name=\"files\"; filename=\"\"\r\nContent-Type: application/octet-stream\r\n\r\n\r\n--b--\r\n");
        body.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=b");
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/pwa/share-target") { Content = body };
        req.Headers.Add("Accept", "application/json");
        var res = await CoreServer.ReadJson(await A.SendAsync(req));
        Assert.Single(res["result"]!["files"]!.AsArray());
    }
}
