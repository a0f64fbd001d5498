using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using FileServerLib.Models;
using FileServerLib.Tests.Core;

namespace FileServerLib.Tests.Services;

/// <summary>
/// A FileServer on 127.0.0.1 over a temporary root with the back-end features switched on that
/// the service tests need (backup keys, passkeys, loopback webhooks), signed in as administrator.
/// </summary>
public sealed class SvcServer : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin-pass-456";

    public FileServer Server { get; }
    public FileServerConfig Config { get; }
    public string Root { get; }
    public string BaseUrl { get; }
    public HttpClient Admin { get; }

    public SvcServer()
    {
        Root = Directory.CreateTempSubdirectory("fs-svc-").FullName;
        int port = CoreServer.FreePort();
        Config = new FileServerConfig
        {
            RootDirectory = Root,
            Host = "127.0.0.1",
            Port = port,
            Username = AdminName,
            Password = "Seed-pass-123",
            BackupMasterKey = "test-master-key-0123456789",
            BackupDataEncryptionKey = "test-data-key-0123456789",
            WebhookAllowPrivateNetworks = true,
            PasskeysEnabled = true,
            RansomwareGuardEnabled = false,
            AuditEnabled = true,
            S3GatewayEnabled = true,
        };
        Server = new FileServer(Config);
        Server.Start();
        BaseUrl = $"http://127.0.0.1:{port}";
        Admin = Client();
        Admin.PostAsync("/api/login", Json(new { username = AdminName, password = "Seed-pass-123" })).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        Admin.PostAsync("/api/user/change-password", Json(new { currentPassword = "Seed-pass-123", newPassword = AdminPassword })).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    public HttpClient Client() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = TimeSpan.FromSeconds(60)
    };

    public static StringContent Json(object body) => CoreServer.Json(body);

    public static Task<JsonNode> ReadJson(HttpResponseMessage r, HttpStatusCode expected = HttpStatusCode.OK) => CoreServer.ReadJson(r, expected);

    public async Task<JsonNode> PostJson(string url, object body, HttpStatusCode expected = HttpStatusCode.OK)
        => await ReadJson(await Admin.PostAsync(url, Json(body)), expected);

    public async Task<JsonNode> Get(string url, HttpStatusCode expected = HttpStatusCode.OK)
        => await ReadJson(await Admin.GetAsync(url), expected);

    /// <summary>Writes a file under the root directly (as another program would) and returns its full path.</summary>
    public string Put(string relative, byte[] content)
    {
        var full = Path.Combine(Root, relative.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        return full;
    }

    public string Put(string relative, string text) => Put(relative, Encoding.UTF8.GetBytes(text));

    public async Task UploadAsync(string folder, string name, byte[] content)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "files", name } };
        await ReadJson(await Admin.PostAsync("/api/upload?path=" + Uri.EscapeDataString(folder), form));
    }

    /// <summary>Polls until <paramref name="done"/> holds, at most <paramref name="seconds"/>.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> probe, Func<T, bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await probe();
            if (done(value) || DateTime.UtcNow > until) return value;
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        Admin.Dispose();
        Server.Stop();
        Server.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("svc")]
public sealed class SvcCollection : ICollectionFixture<SvcServer>
{
}
