using System.Net;
using System.Text.RegularExpressions;
using FileServerLib.Models;

namespace FileServerLib.Tests.Core;

[Collection("core")]
public class AuthTests
{
    private readonly CoreServer _s;

    public AuthTests(CoreServer server) => _s = server;

    [Fact]
    public async Task FirstRunCreatesAdminThatMustChangePasswordAndStopEndsListening()
    {
        var root = Directory.CreateTempSubdirectory("fs-first-").FullName;
        int port = CoreServer.FreePort();
        var lines = new List<string>();
        var server = new FileServer(new FileServerConfig { RootDirectory = root, Host = "127.0.0.1", Port = port });
        server.LogMessage += (_, line) => { lock (lines) lines.Add(line); };
        try
        {
            server.Start();
            Assert.True(server.IsRunning);
            string setup;
            lock (lines) setup = lines.Single(l => l.StartsWith("[SETUP]"));
            var password = Regex.Match(setup, "password '([^']+)'").Groups[1].Value;

            using var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
            var login = await CoreServer.ReadJson(await client.PostAsync("/api/login", CoreServer.Json(new { username = "admin", password })));
            Assert.True(login["data"]!["mustChangePassword"]!.GetValue<bool>());

            // Until the password is changed only the change itself (and a few pages) are reachable.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/list?path=/")).StatusCode);
            await CoreServer.ReadJson(await client.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = password, newPassword = "Changed-pass-789" })));
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/list?path=/")).StatusCode);

            server.Stop();
            Assert.False(server.IsRunning);
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetAsync("/api/ping"));
        }
        finally
        {
            server.Dispose();
            try { Directory.Delete(root, true); } catch { }
        }
    }

    [Fact]
    public async Task LoginSetsSessionCookieAndLogoutEndsIt()
    {
        using var anonymous = _s.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/user/current")).StatusCode);
        var page = await anonymous.GetAsync("/");
        Assert.Equal(HttpStatusCode.Found, page.StatusCode);
        Assert.StartsWith("/login", page.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/login", CoreServer.Json(new { username = CoreServer.AdminName, password = "wrong-password" }))).StatusCode);

        using var client = await _s.SignInAsync(CoreServer.AdminName, CoreServer.AdminPassword);
        var me = await CoreServer.ReadJson(await client.GetAsync("/api/user/current"));
        Assert.Equal(CoreServer.AdminName, me["data"]!["username"]!.GetValue<string>());
        Assert.True(me["data"]!["isAdmin"]!.GetValue<bool>());
        var loginPage = await (await client.GetAsync("/login")).Content.ReadAsStringAsync();
        Assert.Contains("loginForm", loginPage);
        Assert.Contains("/js/app.js", await client.GetStringAsync("/"));
        Assert.Contains("/api/list", await client.GetStringAsync("/js/app.js"));

        await CoreServer.ReadJson(await client.PostAsync("/api/logout", null));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/user/current")).StatusCode);
    }

    [Fact]
    public async Task AdminManagesUsersAndPermissionsLimitThem()
    {
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/fs/users", CoreServer.Json(new { username = "viewer", password = "Viewer-pass-1", permissions = (int)FilePermission.ReadOnly })));
        var users = await CoreServer.ReadJson(await _s.Admin.GetAsync("/api/fs/users"));
        Assert.Contains(users["data"]!.AsArray(), u => u!["username"]!.GetValue<string>() == "viewer");

        using var viewer = await _s.SignInAsync("viewer", "Viewer-pass-1");
        await CoreServer.ReadJson(await viewer.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = "Viewer-pass-1", newPassword = "Viewer-pass-2" })));
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/list?path=/")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsync("/api/upload?path=/", CoreServer.Files(("v.txt", "x")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/fs/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/ops/details")).StatusCode);

        await CoreServer.ReadJson(await _s.Admin.DeleteAsync("/api/fs/users?username=viewer"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await viewer.GetAsync("/api/list?path=/")).StatusCode);
    }

    [Fact]
    public async Task ChangePasswordNeedsTheCurrentOne()
    {
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/fs/users", CoreServer.Json(new { username = "changer", password = "Changer-pass-1", permissions = (int)FilePermission.ReadOnly })));
        using var client = await _s.SignInAsync("changer", "Changer-pass-1");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = "nope", newPassword = "Changer-pass-2" }))).StatusCode);
        await CoreServer.ReadJson(await client.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = "Changer-pass-1", newPassword = "Changer-pass-2" })));
        using var again = await _s.SignInAsync("changer", "Changer-pass-2");
        var me = await CoreServer.ReadJson(await again.GetAsync("/api/user/current"));
        Assert.False(me["data"]!["mustChangePassword"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TwoFactorLoginNeedsTheSecondStep()
    {
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/fs/users", CoreServer.Json(new { username = "twofa", password = "Twofa-pass-1", permissions = (int)FilePermission.ReadOnly })));
        using var client = await _s.SignInAsync("twofa", "Twofa-pass-1");
        await CoreServer.ReadJson(await client.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = "Twofa-pass-1", newPassword = "Twofa-pass-2" })));
        var setup = await CoreServer.ReadJson(await client.PostAsync("/api/security/2fa/setup", CoreServer.Json(new { })));
        var secret = setup["data"]!["secret"]!.GetValue<string>();
        var enabled = await CoreServer.ReadJson(await client.PostAsync("/api/security/2fa/enable", CoreServer.Json(new { code = FileServerLib.Services.TotpService.ComputeCode(secret) })));
        var recovery = enabled["data"]!["recoveryCodes"]![0]!.GetValue<string>();

        using var second = _s.Client();
        var first = await CoreServer.ReadJson(await second.PostAsync("/api/login", CoreServer.Json(new { username = "twofa", password = "Twofa-pass-2" })));
        Assert.True(first["twoFactorRequired"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("/api/user/current")).StatusCode);
        var challenge = first["challenge"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.PostAsync("/api/login/2fa", CoreServer.Json(new { challenge, code = "000000" }))).StatusCode);
        await CoreServer.ReadJson(await second.PostAsync("/api/login/2fa", CoreServer.Json(new { challenge, recoveryCode = recovery })));
        var me = await CoreServer.ReadJson(await second.GetAsync("/api/user/current"));
        Assert.True(me["data"]!["twoFactorEnabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task PathRulesDenyWritesBelowAFolder()
    {
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/createfolder?path=/&name=locked", null));
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/createfolder?path=/&name=open", null));
        var writer = FilePermission.ReadOnly | FilePermission.Upload;
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/fs/users", CoreServer.Json(new { username = "writer", password = "Writer-pass-1", permissions = (int)writer })));
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/rbac/set", CoreServer.Json(new { username = "writer", path = "/locked", allow = 0, deny = (int)FilePermission.Upload })));
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/createfolder?path=/&name=hidden", null));
        await CoreServer.ReadJson(await _s.Admin.PostAsync("/api/rbac/set", CoreServer.Json(new { username = "writer", path = "/hidden", allow = 0, deny = (int)FilePermission.View })));

        using var client = await _s.SignInAsync("writer", "Writer-pass-1");
        await CoreServer.ReadJson(await client.PostAsync("/api/user/change-password", CoreServer.Json(new { currentPassword = "Writer-pass-1", newPassword = "Writer-pass-2" })));
        await CoreServer.ReadJson(await client.PostAsync("/api/upload?path=/open", CoreServer.Files(("w.txt", "w"))));
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/upload?path=/locked", CoreServer.Files(("w.txt", "w")))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/list?path=/locked")).StatusCode);
        var root = await CoreServer.ReadJson(await client.GetAsync("/api/list?path=/"));
        Assert.DoesNotContain(root["data"]!.AsArray(), i => i!["name"]!.GetValue<string>() == "hidden");
        Assert.Contains(root["data"]!.AsArray(), i => i!["name"]!.GetValue<string>() == "open");
    }

    [Fact]
    public async Task StoppedServerStartsAgain()
    {
        var root = Directory.CreateTempSubdirectory("fs-restart-").FullName;
        int port = CoreServer.FreePort();
        var server = new FileServer(new FileServerConfig { RootDirectory = root, Host = "127.0.0.1", Port = port });
        try
        {
            server.Start();
            server.Stop();
            server.Start();
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/login")).StatusCode);
        }
        finally
        {
            server.Dispose();
            try { Directory.Delete(root, true); } catch { }
        }
    }

    [Fact]
    public void UnreadablePathRuleFileIsNotOverwritten()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var rules = new FileServerLib.Services.PathPermissionService(dir);
        var file = Path.Combine(dir, ".fsdata", "path-permissions.json");
        File.WriteAllText(file, "[{\"username\":");
        Assert.ThrowsAny<Exception>(() => rules.Set(new FileServerLib.Services.SetPathPermissionRequest { Username = "bob", Path = "/x" }));
        Assert.Equal("[{\"username\":", File.ReadAllText(file));
        Directory.Delete(dir, true);
    }
}
