using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using FileServerLib.Models;

namespace FileServerLib.Tests.Core;

public class ProxyFrontTests
{
    /// <summary>One HTTP/1.1 request over a fresh connection that opens with a PROXY v1 header.</summary>
    private static async Task<string> SendAsync(int port, string? origin, string method, string path, string? json = null)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", port);
        var stream = tcp.GetStream();
        var body = Encoding.UTF8.GetBytes(json ?? string.Empty);
        var head = (origin == null ? "" : $"PROXY TCP4 {origin} 127.0.0.1 40000 {port}\r\n")
            + $"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nConnection: close\r\n"
            + (json == null ? "" : "Content-Type: application/json\r\n") + $"Content-Length: {body.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await reader.ReadToEndAsync(timeout.Token);
    }

    [Fact]
    public async Task ProxyProtocolFrontRecordsTheVisitorsAddress()
    {
        var root = Directory.CreateTempSubdirectory("fs-proxy-").FullName;
        int port = CoreServer.FreePort();
        var server = new FileServer(new FileServerConfig { RootDirectory = root, Host = "127.0.0.1", Port = port, EnableAuth = false, UseProxyProtocol = true });
        try
        {
            server.Start();
            Assert.Contains("pong", await SendAsync(port, "198.51.100.20", "GET", "/api/ping"));
            Assert.DoesNotContain("pong", await SendAsync(port, null, "GET", "/api/ping"));

            var saved = await SendAsync(port, "198.51.100.20", "POST", "/api/file/save?path=%2Fp.txt", "{\"content\":\"proxied\"}");
            Assert.True(saved.Contains("\"success\":true"), saved);
            var created = await SendAsync(port, "198.51.100.20", "POST", "/api/publiclink/create", "{\"filePath\":\"/p.txt\"}");
            var id = Regex.Match(created, "\"id\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("proxied", await SendAsync(port, "203.0.113.7", "GET", "/public/" + id));
            // The log line is written once the bytes are out, so it may lag the download a moment.
            string log = "";
            for (int i = 0; i < 20 && !log.Contains("203.0.113.7"); i++)
            {
                await Task.Delay(100);
                log = await SendAsync(port, "198.51.100.20", "GET", "/api/publiclink/log?id=" + id);
            }
            Assert.Contains("203.0.113.7", log);
        }
        finally
        {
            server.Dispose();
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
