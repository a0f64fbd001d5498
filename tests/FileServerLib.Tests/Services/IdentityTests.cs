using System.Net;
using System.Text;
using FileServerLib.Models;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class IdentityTests
{
    private readonly SvcServer _s;
    public IdentityTests(SvcServer s) => _s = s;

    private static MultipartFormDataContent File(string name, int bytes)
        => new() { { new ByteArrayContent(new byte[bytes]), "files", name } };

    [Fact]
    public async Task InviteMakesAnAccountInItsGroupWithItsQuota()
    {
        var group = (await _s.PostJson("/api/identity/groups", new { name = "team", description = "the team" }))["data"]!;
        var created = (await _s.PostJson("/api/identity/invites", new
        {
            maxUses = 1,
            permissions = (int)(FilePermission.View | FilePermission.Download | FilePermission.Upload | FilePermission.CreateFolder),
            rootPath = "/home/ivy",
            quotaBytes = 3000L,
            groups = new[] { "team" }
        }))["data"]!;
        var link = created["link"]!.GetValue<string>();
        Directory.CreateDirectory(Path.Combine(_s.Root, "home", "ivy"));

        using var visitor = _s.Client();
        var accept = await visitor.PostAsync(link, SvcServer.Json(new { username = "ivy", password = "Ivy-pass-12345", passwordConfirm = "Ivy-pass-12345" }));
        Assert.True(accept.IsSuccessStatusCode, await accept.Content.ReadAsStringAsync());
        // The link is used up.
        Assert.Equal(HttpStatusCode.Gone, (await visitor.PostAsync(link, SvcServer.Json(new { username = "ivy2", password = "Ivy-pass-12345", passwordConfirm = "Ivy-pass-12345" }))).StatusCode);

        var groups = (await _s.Get("/api/identity/groups"))["data"]!.ToJsonString();
        Assert.Contains("\"ivy\"", groups);

        using var ivy = _s.Client();
        await SvcServer.ReadJson(await ivy.PostAsync("/api/login", SvcServer.Json(new { username = "ivy", password = "Ivy-pass-12345" })));
        var quota = (await SvcServer.ReadJson(await ivy.GetAsync("/api/quota/me")))["data"]!;
        Assert.Equal(3000, quota["quotaBytes"]!.GetValue<long>());

        await SvcServer.ReadJson(await ivy.PostAsync("/api/upload?path=" + Uri.EscapeDataString("/home/ivy"), File("a.bin", 2000)));
        var over = new HttpRequestMessage(HttpMethod.Post, "/api/upload/resumable?path=/home/ivy&fileName=b.bin");
        over.Headers.Add("Upload-Length", "2000");
        Assert.Equal((HttpStatusCode)507, (await ivy.SendAsync(over)).StatusCode);

        // A group rule denying uploads below a folder applies to the member.
        Directory.CreateDirectory(Path.Combine(_s.Root, "home", "ivy", "ro"));
        var rule = (await _s.PostJson("/api/identity/groups/permissions", new
        {
            groupId = group["id"]!.GetValue<string>(), path = "/home/ivy/ro", allow = 0, deny = (int)FilePermission.Upload
        }))["data"]!;
        var denied = await ivy.PostAsync("/api/upload?path=" + Uri.EscapeDataString("/home/ivy/ro"), File("c.bin", 10));
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        await SvcServer.ReadJson(await _s.Admin.DeleteAsync("/api/identity/groups/permissions?id=" + rule["id"]!.GetValue<string>()));
        await SvcServer.ReadJson(await ivy.PostAsync("/api/upload?path=" + Uri.EscapeDataString("/home/ivy/ro"), File("c.bin", 10)));
    }
}
