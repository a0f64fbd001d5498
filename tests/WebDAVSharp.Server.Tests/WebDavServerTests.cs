using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Jalvolor.ProxyProtocol;
using Newtonsoft.Json;
using WebDAVSharp.Server;
using WebDAVSharp.Server.Configuration;
using WebDAVSharp.Server.Stores.DiskStore;
using Xunit;

namespace WebDAVSharp.Server.Tests;

/// <summary>
/// Drives a WebDavServer, built the way the file-server backend builds it, over HTTP on
/// 127.0.0.1 against a temporary folder.
/// </summary>
public sealed class WebDavServerTests : IDisposable
{
    private const string Settings = """
        { "Title": "t", "CanEveryoneReadAccess": false, "CanEveryoneWriteAccess": false, "CanEveryoneDeleteAccess": false,
          "UserRoleFileServer": {
            "rw": { "Password": "pw", "CanReadAccess": true, "CanWriteAccess": true, "CanDeleteAccess": true },
            "ro": { "Password": "pw", "CanReadAccess": true } } }
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("webdav-test-").FullName;
    private readonly CancellationTokenSource _cts = new();
    private readonly WebDavServer _server;
    private readonly HttpClient _client;
    private readonly int _port = FreePort();

    public WebDavServerTests()
    {
        // The options the file-server backend passes, with a small per-client budget for the
        // PROXY-origin test.
        _server = new WebDavServer(new WebDavDiskStore(_root), _cts.Token, new WebDavServerOptions
        {
            HostAddress = "127.0.0.1",
            MaxConcurrentRequests = 200,
            RequestTimeout = TimeSpan.FromMinutes(10),
            EnablePathTraversalProtection = true,
            EnableRateLimiting = true,
            MaxRequestsPerMinutePerIp = 1000,
            Cors = new CorsOptions { Enabled = true, AllowedOrigins = "*", AllowCredentials = true },
            Compression = new CompressionOptions { Enabled = true, Level = 5, MinimumSize = 1024 }
        });
        _server.UpdateSettingFileServer(JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(Settings)!);
        _server.Start(_port);
        _client = Client("rw");
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Stop();
        _cts.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Options_AdvertisesDavAndTheDispatchedMethods()
    {
        // Requests through the tunnel carry the public host name.
        using var response = await _client.SendAsync(Request("OPTIONS", "/", headers: ("Host", "files.example.com")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("2", response.Headers.GetValues("DAV").Single());
        var allow = response.Content.Headers.Allow;
        foreach (var method in new[] { "PROPFIND", "PUT", "LOCK", "COPY", "PATCH", "CHECKIN" })
            Assert.Contains(method, allow);
    }

    [Fact]
    public async Task Propfind_ListsFolderMembersAndFileProperties()
    {
        File.WriteAllText(Path.Combine(_root, "a b.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(_root, "sub"));

        using var folder = await Send("PROPFIND", "/", depth: "1");
        string listing = await folder.Content.ReadAsStringAsync();
        Assert.Equal(207, (int)folder.StatusCode);
        Assert.Contains("<D:href>/a%20b.txt</D:href>", listing);
        Assert.Contains("/sub/</", listing);
        Assert.Contains("collection", listing);

        using var file = await Send("PROPFIND", "/a%20b.txt", depth: "0",
            body: "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontentlength/><D:nope/></D:prop></D:propfind>");
        string props = await file.Content.ReadAsStringAsync();
        Assert.Equal(207, (int)file.StatusCode);
        Assert.Contains(">5</", props);
        Assert.Contains("404 Not Found", props);

        using var missing = await Send("PROPFIND", "/none", depth: "0");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Put_ThenGetAndHead_ReturnTheContent()
    {
        using (var put = await Send("PUT", "/doc.txt", body: "first"))
            Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        using (var again = await Send("PUT", "/doc.txt", body: "0123456789"))
            Assert.Equal(HttpStatusCode.NoContent, again.StatusCode);
        Assert.Equal("0123456789", File.ReadAllText(Path.Combine(_root, "doc.txt")));

        Assert.Equal("0123456789", await _client.GetStringAsync(Url("/doc.txt")));
        using var head = await Send("HEAD", "/doc.txt");
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Equal(10, head.Content.Headers.ContentLength);

        using var range = new HttpRequestMessage(HttpMethod.Get, Url("/doc.txt"));
        range.Headers.Range = new RangeHeaderValue(2, 4);
        using var partial = await _client.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("234", await partial.Content.ReadAsStringAsync());

        using (var noParent = await Send("PUT", "/missing/doc.txt", body: "x"))
            Assert.Equal(HttpStatusCode.Conflict, noParent.StatusCode);
    }

    [Fact]
    public async Task Mkcol_CreatesAFolderOnce()
    {
        using (var created = await Send("MKCOL", "/new"))
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.True(Directory.Exists(Path.Combine(_root, "new")));
        using (var again = await Send("MKCOL", "/new"))
            Assert.Equal(HttpStatusCode.MethodNotAllowed, again.StatusCode);
        using (var orphan = await Send("MKCOL", "/x/y"))
            Assert.Equal(HttpStatusCode.Conflict, orphan.StatusCode);
    }

    [Fact]
    public async Task CopyAndMove_HonourTheOverwriteHeader()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "A");
        File.WriteAllText(Path.Combine(_root, "b.txt"), "B");
        Directory.CreateDirectory(Path.Combine(_root, "dir"));
        File.WriteAllText(Path.Combine(_root, "dir", "in.txt"), "I");

        using (var refused = await Send("COPY", "/a.txt", destination: "/b.txt", overwrite: "F"))
            Assert.Equal(HttpStatusCode.PreconditionFailed, refused.StatusCode);
        using (var replaced = await Send("COPY", "/a.txt", destination: "/b.txt", overwrite: "T"))
            Assert.Equal(HttpStatusCode.NoContent, replaced.StatusCode);
        Assert.Equal("A", File.ReadAllText(Path.Combine(_root, "b.txt")));
        using (var tree = await Send("COPY", "/dir/", destination: "/dir2/"))
            Assert.Equal(HttpStatusCode.Created, tree.StatusCode);
        Assert.Equal("I", File.ReadAllText(Path.Combine(_root, "dir2", "in.txt")));
        using (var intoItself = await Send("COPY", "/dir/", destination: "/dir/inner/"))
            Assert.Equal(HttpStatusCode.Forbidden, intoItself.StatusCode);

        using (var moveRefused = await Send("MOVE", "/a.txt", destination: "/b.txt", overwrite: "F"))
            Assert.Equal(HttpStatusCode.PreconditionFailed, moveRefused.StatusCode);
        using (var moved = await Send("MOVE", "/dir2/", destination: $"http://127.0.0.1:{_port}/dir3/"))
            Assert.Equal(HttpStatusCode.Created, moved.StatusCode);
        Assert.False(Directory.Exists(Path.Combine(_root, "dir2")));
        using (var overwritten = await Send("MOVE", "/a.txt", destination: "/b.txt", overwrite: "T"))
            Assert.Equal(HttpStatusCode.NoContent, overwritten.StatusCode);
        Assert.False(File.Exists(Path.Combine(_root, "a.txt")));
        Assert.Equal("A", File.ReadAllText(Path.Combine(_root, "b.txt")));
        Assert.Equal(new[] { "b.txt", "dir", "dir3" }, Directory.GetFileSystemEntries(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Delete_RemovesFilesAndFolders()
    {
        File.WriteAllText(Path.Combine(_root, "gone.txt"), "x");
        Directory.CreateDirectory(Path.Combine(_root, "tree", "leaf"));
        using (var file = await Send("DELETE", "/gone.txt"))
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        using (var folder = await Send("DELETE", "/tree/"))
            Assert.Equal(HttpStatusCode.OK, folder.StatusCode);
        Assert.Empty(Directory.GetFileSystemEntries(_root));
        using (var missing = await Send("DELETE", "/gone.txt"))
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Patch_ReplacesADocumentsContent()
    {
        File.WriteAllText(Path.Combine(_root, "p.txt"), "old content");
        using (var patched = await Send("PATCH", "/p.txt", body: "new"))
            Assert.Equal(HttpStatusCode.NoContent, patched.StatusCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "p.txt")));
        Directory.CreateDirectory(Path.Combine(_root, "f"));
        using (var folder = await Send("PATCH", "/f", body: "x"))
            Assert.Equal(HttpStatusCode.MethodNotAllowed, folder.StatusCode);
    }

    [Fact]
    public async Task CheckoutAndCheckin_AnswerForDocumentsOnly()
    {
        File.WriteAllText(Path.Combine(_root, "v.txt"), "v");
        using (var checkout = await Send("CHECKOUT", "/v.txt"))
        {
            Assert.Equal(HttpStatusCode.OK, checkout.StatusCode);
            Assert.True(checkout.Headers.Contains("Checkout-Date"));
            Assert.Contains("checkout-response", await checkout.Content.ReadAsStringAsync());
        }
        using (var checkin = await Send("CHECKIN", "/v.txt"))
        {
            Assert.Equal(HttpStatusCode.OK, checkin.StatusCode);
            Assert.Contains("checkin-response", await checkin.Content.ReadAsStringAsync());
        }
        using (var noVersioning = await Send("CHECKOUT", "/v.txt", headers: ("DAV", "1")))
            Assert.Equal(HttpStatusCode.PreconditionFailed, noVersioning.StatusCode);
        Directory.CreateDirectory(Path.Combine(_root, "c"));
        using (var collection = await Send("CHECKIN", "/c"))
            Assert.Equal(HttpStatusCode.Conflict, collection.StatusCode);
    }

    [Fact]
    public async Task LockAndUnlock_GuardWritesByToken()
    {
        const string lockInfo = "<D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner>me</D:owner></D:lockinfo>";
        using var locked = await Send("LOCK", "/l.txt", body: lockInfo, depth: "0");
        Assert.Equal(HttpStatusCode.Created, locked.StatusCode);
        string token = locked.Headers.GetValues("Lock-Token").Single();
        Assert.Contains("opaquelocktoken:", token);
        Assert.Contains("lockdiscovery", await locked.Content.ReadAsStringAsync());

        using (var second = await Send("LOCK", "/l.txt", body: lockInfo, depth: "0"))
            Assert.Equal(HttpStatusCode.Locked, second.StatusCode);
        using (var blocked = await Send("PUT", "/l.txt", body: "x"))
            Assert.Equal(HttpStatusCode.Locked, blocked.StatusCode);
        using (var checkin = await Send("CHECKIN", "/l.txt", headers: ("If", $"({token})")))
            Assert.Equal(HttpStatusCode.Locked, checkin.StatusCode);
        using (var withToken = await Send("PUT", "/l.txt", body: "x", headers: ("If", $"({token})")))
            Assert.Equal(HttpStatusCode.NoContent, withToken.StatusCode);
        using (var otherUser = await Client("ro2").SendAsync(Request("UNLOCK", "/l.txt", headers: ("Lock-Token", token))))
            Assert.Equal(HttpStatusCode.Unauthorized, otherUser.StatusCode);
        using (var wrongToken = await Send("UNLOCK", "/l.txt", headers: ("Lock-Token", "<opaquelocktoken:nope>")))
            Assert.Equal(HttpStatusCode.Conflict, wrongToken.StatusCode);
        using (var unlocked = await Send("UNLOCK", "/l.txt", headers: ("Lock-Token", token)))
            Assert.Equal(HttpStatusCode.NoContent, unlocked.StatusCode);
        using (var free = await Send("PUT", "/l.txt", body: "y"))
            Assert.Equal(HttpStatusCode.NoContent, free.StatusCode);
    }

    [Fact]
    public async Task UsersAndRoles_FromTheSettings()
    {
        File.WriteAllText(Path.Combine(_root, "r.txt"), "r");
        using var readOnly = Client("ro");
        Assert.Equal("r", await readOnly.GetStringAsync(Url("/r.txt")));
        using (var put = await readOnly.SendAsync(Request("PUT", "/r.txt", body: "w")))
            Assert.Equal(HttpStatusCode.Forbidden, put.StatusCode);
        Assert.Equal("r", File.ReadAllText(Path.Combine(_root, "r.txt")));

        using var wrong = Client("rw", "bad");
        using (var refused = await wrong.GetAsync(Url("/r.txt")))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        using var anonymous = new HttpClient();
        using (var challenge = await anonymous.GetAsync(Url("/r.txt")))
        {
            Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
            Assert.Equal("Basic", challenge.Headers.WwwAuthenticate.Single().Scheme);
        }

        // New settings replace the old: everyone may read, the read-only user is gone.
        _server.UpdateSettingFileServer(JsonConvert.DeserializeObject<WebDAVServer.Models.SettingFileServer>(
            """{ "CanEveryoneReadAccess": true, "UserRoleFileServer": {} }""")!);
        Assert.Equal("r", await anonymous.GetStringAsync(Url("/r.txt")));
        using (var gone = await readOnly.GetAsync(Url("/r.txt")))
            Assert.Equal(HttpStatusCode.Unauthorized, gone.StatusCode);
    }

    [Fact]
    public async Task RateLimit_KeysOnTheProxyProtocolOrigin()
    {
        var options = new WebDavServerOptions { HostAddress = "127.0.0.1", EnableRateLimiting = true, MaxRequestsPerMinutePerIp = 2 };
        using var cts = new CancellationTokenSource();
        var server = new WebDavServer(new WebDavDiskStore(_root), cts.Token, options);
        int inner = FreePort(), outer = FreePort();
        server.Start(inner);
        using var frontend = new LoopbackProxyFrontend(new IPEndPoint(IPAddress.Loopback, outer), inner);
        try
        {
            Assert.Equal(200, await ProxiedOptions(outer, "203.0.113.7"));
            Assert.Equal(200, await ProxiedOptions(outer, "203.0.113.7"));
            Assert.Equal(429, await ProxiedOptions(outer, "203.0.113.7"));
            // Another origin behind the same loopback frontend has its own budget.
            Assert.Equal(200, await ProxiedOptions(outer, "198.51.100.9"));
            // So does a direct loopback client, keyed on its own address.
            using var client = new HttpClient();
            using var direct = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, $"http://127.0.0.1:{inner}/"));
            Assert.Equal(HttpStatusCode.OK, direct.StatusCode);
        }
        finally
        {
            server.Stop();
        }
    }

    private static async Task<int> ProxiedOptions(int port, string origin)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
        var stream = tcp.GetStream();
        string request = $"PROXY TCP4 {origin} 127.0.0.1 40000 {port}\r\nOPTIONS / HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request), cts.Token);
        string reply = await new StreamReader(stream).ReadLineAsync(cts.Token) ?? "";
        return int.Parse(reply.Split(' ')[1]);
    }

    private HttpClient Client(string user, string password = "pw")
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        return client;
    }

    private string Url(string path) => $"http://127.0.0.1:{_port}{path}";

    private HttpRequestMessage Request(string method, string path, string? body = null, string? depth = null,
        string? destination = null, string? overwrite = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), Url(path));
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
        if (depth != null) request.Headers.Add("Depth", depth);
        if (destination != null) request.Headers.Add("Destination", destination);
        if (overwrite != null) request.Headers.Add("Overwrite", overwrite);
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return request;
    }

    private Task<HttpResponseMessage> Send(string method, string path, string? body = null, string? depth = null,
        string? destination = null, string? overwrite = null, params (string Name, string Value)[] headers)
        => _client.SendAsync(Request(method, path, body, depth, destination, overwrite, headers));

    // A free port below the ephemeral range (32768+) and apart from the other suites' ranges, so
    // connections other test processes open meanwhile cannot take it before the server binds it.
    private static int FreePort()
    {
        while (true)
        {
            int port = Random.Shared.Next(5000, 10000);
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}
