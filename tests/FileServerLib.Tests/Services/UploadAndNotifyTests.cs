using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FileServerLib.Tests.Services;

[Collection("svc")]
public class UploadAndNotifyTests
{
    private readonly SvcServer _s;
    public UploadAndNotifyTests(SvcServer s) => _s = s;

    [Fact]
    public async Task ResumableUploadPublishesOnTheLastChunk()
    {
        var content = RandomNumberGenerator.GetBytes(300_000);
        var start = new HttpRequestMessage(HttpMethod.Post, "/api/upload/resumable?path=/&fileName=big.bin");
        start.Headers.Add("Upload-Length", content.Length.ToString());
        start.Headers.Add("Upload-Checksum", Convert.ToHexString(SHA256.HashData(content)));
        var id = (await SvcServer.ReadJson(await _s.Admin.SendAsync(start), HttpStatusCode.Created))["data"]!["id"]!.GetValue<string>();

        async Task<HttpResponseMessage> Chunk(int offset, int length)
        {
            var req = new HttpRequestMessage(HttpMethod.Patch, "/api/upload/resumable?id=" + id) { Content = new ByteArrayContent(content, offset, length) };
            req.Headers.Add("Upload-Offset", offset.ToString());
            return await _s.Admin.SendAsync(req);
        }
        Assert.True((await Chunk(0, 100_000)).IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(_s.Root, "big.bin")));
        Assert.Equal(HttpStatusCode.Conflict, (await Chunk(50_000, 10)).StatusCode);
        var offset = (await _s.Get("/api/upload/resumable?id=" + id))["data"]!["offset"]!.GetValue<long>();
        Assert.Equal(100_000, offset);
        Assert.True((await Chunk(100_000, 200_000)).IsSuccessStatusCode);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_s.Root, "big.bin")));
    }

    [Fact]
    public async Task WebhookDeliversSignedEventsToALoopbackReceiver()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var http = new HttpListener();
        listener.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        try
        {
            await _s.PostJson("/api/webhooks/create", new { url = $"http://127.0.0.1:{port}/hook", secret = "s3cret", events = new[] { "*" } });
            var received = http.GetContextAsync();
            await _s.UploadAsync("/", "hooked.txt", Encoding.UTF8.GetBytes("hi"));
            var ctx = await received.WaitAsync(TimeSpan.FromSeconds(20));
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var timestamp = ctx.Request.Headers["X-Webhook-Timestamp"];
            var signature = ctx.Request.Headers["X-Webhook-Signature"];
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            Assert.Contains("hooked.txt", body);
            Assert.NotNull(timestamp);
            Assert.StartsWith("sha256=", signature);
        }
        finally
        {
            http.Stop();
        }
    }

    [Fact]
    public async Task AuditLogAndMetricsRecordActivity()
    {
        using var stranger = _s.Client();
        await stranger.PostAsync("/api/login", SvcServer.Json(new { username = "admin", password = "wrong-password" }));
        var audit = await SvcServer.Until(async () => (await _s.Get("/api/ops/audit")).ToJsonString(), t => t.Contains("login_failed"));
        Assert.Contains("login_failed", audit);
        var metrics = await _s.Admin.GetStringAsync("/api/ops/metrics");
        Assert.Contains("fileserver_", metrics);
        Assert.Contains("# TYPE", metrics);
    }
}
