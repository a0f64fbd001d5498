using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FileServerLib;
using FileServerLib.Models;

namespace FileServerLib.Tests.BitwardenImmich;

/// <summary>
/// One FileServer on 127.0.0.1 over a temporary root, with the Bitwarden module switched on,
/// shared by the Bitwarden and Immich tests.
/// </summary>
public sealed class BwImServer : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin-pass-123";

    private readonly FileServer _server;

    public string Root { get; }
    public FileServerConfig Config { get; }
    public string BaseUrl { get; }
    public FileServer Server => _server;

    public BwImServer()
    {
        Root = Directory.CreateTempSubdirectory("fs-bwim-").FullName;
        int port = Core.CoreServer.FreePort();
        _server = new FileServer(Config = new FileServerConfig
        {
            RootDirectory = Root,
            Host = "127.0.0.1",
            Port = port,
            Username = AdminName,
            Password = AdminPassword,
            BitwardenCompatibilityEnabled = true,
            BitwardenAllowRegistration = true,
            BitwardenJwtSigningKey = "bwim-test-signing-key-0123456789abcdef",
        });
        _server.Start();
        BaseUrl = $"http://127.0.0.1:{port}";
    }

    public HttpClient Client(string? bearer = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(30) };
        if (bearer != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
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

    public void Dispose()
    {
        try { _server.Stop(); } catch { }
        try { _server.Dispose(); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("bwim")]
public sealed class BwImCollection : ICollectionFixture<BwImServer> { }
