using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace FileServerLib.Tests.Core;

[Collection("core")]
public class SharingTests
{
    private readonly CoreServer _s;
    private HttpClient A => _s.Admin;

    public SharingTests(CoreServer server) => _s = server;

    [Fact]
    public async Task DownloadLinkServesTheFileToAnyoneAndKeepsALog()
    {
        await _s.UploadAsync("/", ("public.txt", "public content"));
        var created = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/public.txt", maxDownloads = 1 })));
        var id = created["data"]!["id"]!.GetValue<string>();
        Assert.EndsWith("/public/" + id, created["data"]!["url"]!.GetValue<string>());

        using var stranger = _s.Client();
        Assert.Equal("public content", await stranger.GetStringAsync("/public/" + id));
        // A used-up link is answered like an unknown one.
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync("/public/" + id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync("/public/doesnotexist")).StatusCode);

        var list = await CoreServer.ReadJson(await A.GetAsync("/api/publiclink/list"));
        Assert.Contains(list["data"]!.AsArray(), l => l!["id"]!.GetValue<string>() == id);
        // The log line is written once the bytes are out, so it may lag the download a moment.
        var entries = 0;
        for (int i = 0; i < 20 && entries == 0; i++)
        {
            await Task.Delay(100);
            var log = await CoreServer.ReadJson(await A.GetAsync("/api/publiclink/log?id=" + id));
            entries = log["data"]!["entries"]!.AsArray().Count(e => e!["action"]!.GetValue<string>() == "download");
        }
        Assert.Equal(1, entries);
        await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/cleanup", null));
    }

    [Fact]
    public async Task PasswordLinkAsksForThePassword()
    {
        await _s.UploadAsync("/", ("secret.txt", "secret content"));
        var created = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/secret.txt", password = "link-pass" })));
        var id = created["data"]!["id"]!.GetValue<string>();
        using var stranger = _s.Client();
        var prompt = await stranger.GetAsync("/public/" + id);
        Assert.Equal(HttpStatusCode.Unauthorized, prompt.StatusCode);
        Assert.Contains("password", await prompt.Content.ReadAsStringAsync());
        var ok = await stranger.PostAsync("/public/" + id, new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "link-pass" }));
        Assert.Equal("secret content", await ok.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UploadLinkReceivesVisitorFiles()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=inbox", null));
        var created = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/inbox", kind = "upload", maxFiles = 2 })));
        var id = created["data"]!["id"]!.GetValue<string>();

        using var stranger = _s.Client();
        Assert.Contains("Drop files here", await stranger.GetStringAsync("/public/" + id));
        var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(Encoding.UTF8.GetBytes("dropped"));
        part.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        form.Add(part, "file", "drop.txt");
        var res = await CoreServer.ReadJson(await stranger.PostAsync($"/public/{id}/upload", form));
        Assert.Equal("drop.txt", res["data"]!["name"]!.GetValue<string>());
        Assert.Equal("dropped", await A.GetStringAsync("/api/download?path=" + CoreServer.Q("/inbox/drop.txt")));
    }

    [Fact]
    public async Task ViewLinkShowsAPageAndServesRawBytesWithItsTicket()
    {
        await _s.UploadAsync("/", ("view.txt", "viewable text"));
        var created = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/view.txt", kind = "view" })));
        var id = created["data"]!["id"]!.GetValue<string>();
        using var stranger = _s.Client();
        var page = await stranger.GetStringAsync("/public/" + id);
        Assert.Contains("viewable text", page);
        Assert.Contains("View only", page);
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync($"/public/{id}/preview")).StatusCode);
    }

    [Fact]
    public async Task ShareLinkServesTheFileUnderItsName()
    {
        await _s.UploadAsync("/", ("shared.txt", "shared content"));
        var share = await CoreServer.ReadJson(await A.PostAsync("/api/share?path=" + CoreServer.Q("/shared.txt"), null));
        var url = new Uri(share["data"]!["url"]!.GetValue<string>());
        using var stranger = _s.Client();
        Assert.Equal("shared content", await stranger.GetStringAsync(url.PathAndQuery));
    }

    [Fact]
    public async Task BulkShareLinksUseTheHostTheRequestNamed()
    {
        await _s.UploadAsync("/", ("bulk.txt", "bulk"));
        var host = "files.example.test:" + new Uri(_s.BaseUrl).Port;
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/bulk/share") { Content = CoreServer.Json(new { paths = new[] { "/bulk.txt" } }) };
        req.Headers.Host = host;
        var res = await CoreServer.ReadJson(await A.SendAsync(req));
        Assert.StartsWith($"http://{host}/", res["data"]!["links"]![0]!["url"]!.GetValue<string>());
    }

    [Fact]
    public async Task LinkIntoAnEncryptedFolderDecryptsOnlyWithItsToken()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/createfolder?path=/&name=linkvault", null));
        await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/create", CoreServer.Json(new { path = "/linkvault", password = "vault-password" })));
        var token = (await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/unlock", CoreServer.Json(new { path = "/linkvault", password = "vault-password" }))))["data"]!["unlockToken"]!.GetValue<string>();
        await CoreServer.ReadJson(await A.PostAsync("/api/encryptedfolder/savefilecontent", CoreServer.Json(new { path = "/linkvault/v.txt", content = "vault text", unlockToken = token })));
        var withToken = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/linkvault/v.txt", unlockToken = token })));
        var plain = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/linkvault/v.txt" })));
        using var stranger = _s.Client();
        Assert.Equal("vault text", await stranger.GetStringAsync(new Uri(withToken["data"]!["url"]!.GetValue<string>()).PathAndQuery));
        Assert.NotEqual("vault text", await stranger.GetStringAsync("/public/" + plain["data"]!["id"]!.GetValue<string>()));
    }

    [Fact]
    public async Task OneTimeTaskLinkShowsTheBoardAndStillDownloads()
    {
        await CoreServer.ReadJson(await A.PostAsync("/api/task/save?path=" + CoreServer.Q("/shared.task"),
            new StringContent("{\"name\":\"s\",\"columns\":[{\"id\":\"a\",\"title\":\"A\",\"cards\":[{\"id\":\"1\",\"title\":\"Card one\"}]}]}", Encoding.UTF8, "application/json")));
        var created = await CoreServer.ReadJson(await A.PostAsync("/api/publiclink/create", CoreServer.Json(new { filePath = "/shared.task", maxDownloads = 1 })));
        var id = created["data"]!["id"]!.GetValue<string>();
        using var stranger = _s.Client();
        Assert.Contains("Card one", await stranger.GetStringAsync("/public/" + id));
        Assert.Contains("Card one", await stranger.GetStringAsync("/public/" + id + "?download=1"));
    }

    [Fact]
    public void UnreadableLinkFileIsNotOverwritten()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, ".publiclinks"), "[{\"Id\":");
        new FileServerLib.Services.PublicLinkService(dir).CreateLink("/a.txt", "admin");
        Assert.Equal("[{\"Id\":", File.ReadAllText(Path.Combine(dir, ".publiclinks")));
        Directory.Delete(dir, true);
    }
}
