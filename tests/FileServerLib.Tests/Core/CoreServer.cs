using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FileServerLib.Models;

namespace FileServerLib.Tests.Core;

/// <summary>
/// A FileServer on 127.0.0.1 over a temporary root, seeded with an administrator whose first
/// password change is done, shared by the core tests.
/// </summary>
public sealed class CoreServer : IDisposable
{
    public const string AdminName = "admin";
    public const string SeedPassword = "Seed-pass-123";
    public const string AdminPassword = "Admin-pass-456";

    public FileServer Server { get; }
    public string Root { get; }
    public string BaseUrl { get; }
    public HttpClient Admin { get; }

    public CoreServer()
    {
        Root = Directory.CreateTempSubdirectory("fs-core-").FullName;
        int port = FreePort();
        Server = new FileServer(new FileServerConfig
        {
            RootDirectory = Root,
            Host = "127.0.0.1",
            Port = port,
            Username = AdminName,
            Password = SeedPassword,
            S3GatewayEnabled = true,
            RansomwareGuardEnabled = false,
        });
        Server.Start();
        BaseUrl = $"http://127.0.0.1:{port}";
        Admin = Client();
        var login = Admin.PostAsync("/api/login", Json(new { username = AdminName, password = SeedPassword })).GetAwaiter().GetResult();
        login.EnsureSuccessStatusCode();
        var change = Admin.PostAsync("/api/user/change-password", Json(new { currentPassword = SeedPassword, newPassword = AdminPassword })).GetAwaiter().GetResult();
        change.EnsureSuccessStatusCode();
    }

    /// <summary>A client with its own cookie jar.</summary>
    public HttpClient Client() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>Signs a new client in; fails the test when that does not work.</summary>
    public async Task<HttpClient> SignInAsync(string user, string password)
    {
        var client = Client();
        var res = await client.PostAsync("/api/login", Json(new { username = user, password }));
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        return client;
    }

    public static StringContent Json(object body)
        => new(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    public static async Task<JsonNode> ReadJson(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        return JsonNode.Parse(text)!;
    }

    public static MultipartFormDataContent Files(params (string Name, string Content)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, content) in files)
        {
            var part = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, "files", name);
        }
        return form;
    }

    /// <summary>Uploads text files into <paramref name="folder"/> as the administrator.</summary>
    public async Task UploadAsync(string folder, params (string Name, string Content)[] files)
    {
        var res = await Admin.PostAsync("/api/upload?path=" + Uri.EscapeDataString(folder), Files(files));
        await ReadJson(res);
    }

    public static string Q(string path) => Uri.EscapeDataString(path);

    // A free port below the ephemeral range (32768+) and apart from the edge tests' (20000-32000),
    // so connections other test processes open meanwhile cannot take it before the server binds it.
    private static readonly HashSet<int> Taken = new();

    public static int FreePort()
    {
        while (true)
        {
            int port = Random.Shared.Next(10000, 20000);
            lock (Taken)
            {
                if (!Taken.Add(port)) continue;
            }
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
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

[CollectionDefinition("core")]
public sealed class CoreCollection : ICollectionFixture<CoreServer>
{
}
