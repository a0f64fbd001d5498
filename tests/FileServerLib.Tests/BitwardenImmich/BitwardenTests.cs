using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FileServerLib.Tests.BitwardenImmich;

/// <summary>The Bitwarden front end, called the way the Bitwarden clients call it.</summary>
[Collection("bwim")]
public sealed class BitwardenTests
{
    private readonly BwImServer _srv;
    public BitwardenTests(BwImServer srv) => _srv = srv;

    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.test";

    private async Task RegisterAsync(string email, string hash = "client-hash")
    {
        using var c = _srv.Client();
        var r = await c.PostAsync("/identity/accounts/register", BwImServer.Json(new
        {
            email, masterPasswordHash = hash, key = "2.enc|key|mac", kdf = 0, kdfIterations = 600000,
            keys = new { publicKey = "pub", encryptedPrivateKey = "2.priv|x|y" }
        }));
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
    }

    private async Task<HttpResponseMessage> TokenAsync(string email, string hash = "client-hash", string? twoFactor = null)
    {
        using var c = _srv.Client();
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = email, ["password"] = hash, ["scope"] = "api offline_access",
            ["client_id"] = "web", ["deviceIdentifier"] = "dev-1", ["deviceName"] = "test", ["deviceType"] = "9"
        };
        if (twoFactor != null) { form["twoFactorToken"] = twoFactor; form["twoFactorProvider"] = "0"; }
        return await c.PostAsync("/identity/connect/token", new FormUrlEncodedContent(form));
    }

    private async Task<(string Access, string Refresh)> LoginAsync(string email)
    {
        var tokens = await BwImServer.ReadJson(await TokenAsync(email));
        return (tokens["access_token"]!.GetValue<string>(), tokens["refresh_token"]!.GetValue<string>());
    }

    [Fact]
    public async Task Prelogin_register_login_and_refresh()
    {
        var email = NewEmail();
        using var anon = _srv.Client();
        await RegisterAsync(email);
        var pre = await BwImServer.ReadJson(await anon.PostAsync("/identity/accounts/prelogin", BwImServer.Json(new { email })));
        Assert.Equal(600000, pre["kdfIterations"]!.GetValue<int>());

        Assert.Equal(HttpStatusCode.BadRequest, (await TokenAsync(email, "wrong-hash")).StatusCode);
        var (access, refresh) = await LoginAsync(email);
        using var authed = _srv.Client(access);
        var profile = await BwImServer.ReadJson(await authed.GetAsync("/api/accounts/profile"));
        Assert.Equal(email, profile["email"]!.GetValue<string>());

        var refreshForm = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh, ["client_id"] = "web" };
        var renewed = await BwImServer.ReadJson(await anon.PostAsync("/identity/connect/token", new FormUrlEncodedContent(refreshForm)));
        var next = renewed["refresh_token"]!.GetValue<string>();
        Assert.NotEqual(refresh, next);
        using (var renewedClient = _srv.Client(renewed["access_token"]!.GetValue<string>()))
            Assert.Equal(HttpStatusCode.OK, (await renewedClient.GetAsync("/api/sync")).StatusCode);
        // An access token is no refresh token.
        refreshForm["refresh_token"] = access;
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsync("/identity/connect/token", new FormUrlEncodedContent(refreshForm))).StatusCode);
    }

    [Fact]
    public async Task Restricted_registration_takes_a_user_email_only_when_signed_in_as_that_user()
    {
        var body = new { email = BwImServer.AdminName, masterPasswordHash = "client-hash", userSymmetricKey = "2.enc|key|mac", kdf = 0, kdfIterations = 600000 };
        _srv.Config.BitwardenAllowRegistration = false;
        try
        {
            using var anon = _srv.Client();
            Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsync("/identity/accounts/register/finish", BwImServer.Json(body))).StatusCode);
            using var user = _srv.Client();   // keeps the file server's session cookie
            (await user.PostAsync("/api/login", BwImServer.Json(new { username = BwImServer.AdminName, password = BwImServer.AdminPassword }))).EnsureSuccessStatusCode();
            Assert.True((await user.PostAsync("/identity/accounts/register/finish", BwImServer.Json(body))).IsSuccessStatusCode);
        }
        finally { _srv.Config.BitwardenAllowRegistration = true; }
    }

    [Fact]
    public async Task Two_factor_setup_then_login_needs_a_fresh_code()
    {
        var email = NewEmail();
        await RegisterAsync(email);
        var (access, _) = await LoginAsync(email);
        using var c = _srv.Client(access);

        var offer = await BwImServer.ReadJson(await c.PostAsync("/api/two-factor/get-authenticator", BwImServer.Json(new { masterPasswordHash = "client-hash" })));
        Assert.False(offer["enabled"]!.GetValue<bool>());
        var key = offer["key"]!.GetValue<string>();
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var bad = await c.PutAsync("/api/two-factor/authenticator", BwImServer.Json(new { key, token = "000000x", masterPasswordHash = "client-hash" }));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        var on = await BwImServer.ReadJson(await c.PutAsync("/api/two-factor/authenticator", BwImServer.Json(new { key, token = Totp(key, step), masterPasswordHash = "client-hash" })));
        Assert.True(on["enabled"]!.GetValue<bool>());
        var list = await BwImServer.ReadJson(await c.GetAsync("/api/two-factor"));
        Assert.Single(list["data"]!.AsArray());

        var challenge = await BwImServer.ReadJson(await TokenAsync(email), HttpStatusCode.BadRequest);
        Assert.NotNull(challenge["TwoFactorProviders2"]);
        // The code that enabled the factor is spent; the next step's code logs in once.
        Assert.Equal(HttpStatusCode.BadRequest, (await TokenAsync(email, twoFactor: Totp(key, step))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await TokenAsync(email, twoFactor: Totp(key, step + 1))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await TokenAsync(email, twoFactor: Totp(key, step + 1))).StatusCode);

        var recover = await BwImServer.ReadJson(await c.PostAsync("/api/two-factor/get-recover", BwImServer.Json(new { masterPasswordHash = "client-hash" })));
        Assert.False(string.IsNullOrEmpty(recover["code"]?.GetValue<string>()));
        await BwImServer.ReadJson(await c.PutAsync("/api/two-factor/disable", BwImServer.Json(new { type = 0, masterPasswordHash = "client-hash" })));
        Assert.Equal(HttpStatusCode.OK, (await TokenAsync(email)).StatusCode);
    }

    [Fact]
    public async Task Folders_ciphers_with_attachment_and_sync()
    {
        var email = NewEmail();
        await RegisterAsync(email);
        var (access, _) = await LoginAsync(email);
        using var c = _srv.Client(access);

        var folder = await BwImServer.ReadJson(await c.PostAsync("/api/folders", BwImServer.Json(new { name = "2.folder|a|b" })));
        var folderId = folder["id"]!.GetValue<string>();
        await BwImServer.ReadJson(await c.PutAsync($"/api/folders/{folderId}", BwImServer.Json(new { name = "2.renamed|a|b" })));

        var cipher = await BwImServer.ReadJson(await c.PostAsync("/api/ciphers", BwImServer.Json(new
        {
            type = 1, name = "2.name|a|b", folderId, login = new { username = "2.u|a|b", password = "2.p|a|b" }
        })));
        var cipherId = cipher["id"]!.GetValue<string>();
        await BwImServer.ReadJson(await c.PutAsync($"/api/ciphers/{cipherId}", BwImServer.Json(new
        {
            type = 1, name = "2.name2|a|b", folderId, login = new { username = "2.u|a|b", password = "2.p2|a|b" }
        })));

        var payload = Encoding.UTF8.GetBytes("encrypted attachment bytes");
        var reserve = await BwImServer.ReadJson(await c.PostAsync($"/api/ciphers/{cipherId}/attachment/v2",
            BwImServer.Json(new { fileName = "2.file|a|b", key = "2.k|a|b", fileSize = payload.Length })));
        var attachmentId = reserve["attachmentId"]!.GetValue<string>();
        using (var form = new MultipartFormDataContent())
        {
            form.Add(new ByteArrayContent(payload), "data", "2.file|a|b");
            await BwImServer.ReadJson(await c.PostAsync(reserve["url"]!.GetValue<string>(), form));
        }

        var sync = await BwImServer.ReadJson(await c.GetAsync("/api/sync"));
        Assert.Equal(email, sync["profile"]!["email"]!.GetValue<string>());
        Assert.Contains(sync["folders"]!.AsArray(), f => f!["name"]!.GetValue<string>() == "2.renamed|a|b");
        var synced = sync["ciphers"]!.AsArray().Single(x => x!["id"]!.GetValue<string>() == cipherId)!;
        Assert.Equal("2.name2|a|b", synced["name"]!.GetValue<string>());
        var url = synced["attachments"]![0]!["url"]!.GetValue<string>();
        using (var anon = _srv.Client())
            Assert.Equal(payload, await anon.GetByteArrayAsync(url));

        Assert.True((await c.DeleteAsync($"/api/ciphers/{cipherId}")).IsSuccessStatusCode);
        Assert.True((await c.DeleteAsync($"/api/folders/{folderId}")).IsSuccessStatusCode);
        var after = await BwImServer.ReadJson(await c.GetAsync("/api/sync"));
        Assert.DoesNotContain(after["ciphers"]!.AsArray(), x => x!["id"]!.GetValue<string>() == cipherId);
        Assert.Empty(after["folders"]!.AsArray());
    }

    [Fact]
    public async Task Key_rotation_stores_the_re_encrypted_items()
    {
        var email = NewEmail();
        await RegisterAsync(email);
        var (access, _) = await LoginAsync(email);
        using var c = _srv.Client(access);
        var deletionDate = DateTime.UtcNow.AddDays(1).ToString("o");
        var folderId = (await BwImServer.ReadJson(await c.PostAsync("/api/folders", BwImServer.Json(new { name = "2.old|a|b" }))))["id"]!.GetValue<string>();
        var cipherId = (await BwImServer.ReadJson(await c.PostAsync("/api/ciphers", BwImServer.Json(new { type = 2, name = "2.old|a|b", secureNote = new { type = 0 } }))))["id"]!.GetValue<string>();
        var sendId = (await BwImServer.ReadJson(await c.PostAsync("/api/sends", BwImServer.Json(new { type = 0, name = "2.old|a|b", key = "2.k|a|b", text = new { text = "2.t|a|b", hidden = false }, deletionDate }))))["id"]!.GetValue<string>();

        var rotate = await c.PostAsync("/api/accounts/key", BwImServer.Json(new
        {
            masterPasswordHash = "client-hash", key = "2.newkey|a|b", privateKey = "2.newpriv|a|b",
            ciphers = new[] { new { id = cipherId, type = 2, name = "2.new|a|b", secureNote = new { type = 0 } } },
            folders = new[] { new { id = folderId, name = "2.new|a|b" } },
            sends = new[] { new { id = sendId, type = 0, name = "2.new|a|b", key = "2.k2|a|b", text = new { text = "2.t2|a|b", hidden = false }, deletionDate } }
        }));
        Assert.Equal(HttpStatusCode.OK, rotate.StatusCode);
        using var renewed = _srv.Client((await LoginAsync(email)).Access);   // rotation ends the old tokens
        var sync = await BwImServer.ReadJson(await renewed.GetAsync("/api/sync"));
        Assert.Equal("2.newkey|a|b", sync["profile"]!["key"]!.GetValue<string>());
        Assert.Equal("2.new|a|b", sync["folders"]![0]!["name"]!.GetValue<string>());
        Assert.Equal("2.new|a|b", sync["ciphers"]![0]!["name"]!.GetValue<string>());
        Assert.Equal("2.k2|a|b", sync["sends"]![0]!["key"]!.GetValue<string>());
    }

    [Fact]
    public async Task Text_send_is_readable_once_by_anyone_with_the_link()
    {
        var email = NewEmail();
        await RegisterAsync(email);
        var (access, _) = await LoginAsync(email);
        using var c = _srv.Client(access);
        var send = await BwImServer.ReadJson(await c.PostAsync("/api/sends", BwImServer.Json(new
        {
            type = 0, name = "2.n|a|b", key = "2.k|a|b", maxAccessCount = 1,
            text = new { text = "2.secret|a|b", hidden = false },
            deletionDate = DateTime.UtcNow.AddDays(1).ToString("o")
        })));
        var accessId = send["accessId"]!.GetValue<string>();

        using var anon = _srv.Client();
        var seen = await BwImServer.ReadJson(await anon.PostAsync($"/api/sends/access/{accessId}", BwImServer.Json(new { })));
        Assert.Equal("2.secret|a|b", seen["text"]!["text"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await anon.PostAsync($"/api/sends/access/{accessId}", BwImServer.Json(new { }))).StatusCode);
    }

    [Fact]
    public async Task Hub_pushes_a_sync_notice_after_a_change()
    {
        var email = NewEmail();
        await RegisterAsync(email);
        var (access, _) = await LoginAsync(email);
        using var c = _srv.Client(access);
        await BwImServer.ReadJson(await c.PostAsync("/notifications/hub/negotiate?negotiateVersion=1", null));

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(_srv.BaseUrl.Replace("http", "ws") + "/notifications/hub?access_token=" + access), cts.Token);
        await ws.SendAsync(Encoding.UTF8.GetBytes("{\"protocol\":\"messagepack\",\"version\":1}\u001e"), WebSocketMessageType.Text, true, cts.Token);
        var buffer = new byte[4096];
        var hello = await ws.ReceiveAsync(buffer, cts.Token);
        Assert.Equal("{}\u001e", Encoding.UTF8.GetString(buffer, 0, hello.Count));

        var notice = Task.Run(async () =>
        {
            while (true)
            {
                var frame = await ws.ReceiveAsync(buffer, cts.Token);
                var text = Encoding.ASCII.GetString(buffer, 0, frame.Count);
                if (text.Contains("ReceiveMessage")) return;   // pings are skipped
            }
        });
        // The hub lists the socket just after its handshake reply, so a change made in that instant
        // goes unannounced: the change is repeated until a notice comes.
        while (!notice.IsCompleted)
        {
            await BwImServer.ReadJson(await c.PostAsync("/api/folders", BwImServer.Json(new { name = "2.f|a|b" })));
            await Task.WhenAny(notice, Task.Delay(1000, cts.Token));
        }
        await notice;
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token);
    }

    /// <summary>RFC 6238 code (SHA-1, 6 digits) of a base32 secret at a 30-second step.</summary>
    private static string Totp(string base32, long step)
    {
        var bits = new List<byte>();
        int buffer = 0, count = 0;
        foreach (var ch in base32.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch);
            count += 5;
            if (count >= 8) { bits.Add((byte)(buffer >> (count - 8))); count -= 8; }
        }
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(bits.ToArray(), counter);
        int offset = hash[^1] & 0x0f;
        int code = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (code % 1_000_000).ToString("D6");
    }
}
