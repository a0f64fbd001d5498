using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

/// <summary>Proxy tunnels: visitors speak a proxy protocol to the client through the relay.</summary>
[Collection("client")]
public class ProxyTests(ClientSession session)
{
    private static async Task<(NetworkStream stream, string head)> ConnectThroughHttpProxyAsync(int proxyPort, int target, string? credentials, CancellationToken token)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, proxyPort, token);
        var stream = tcp.GetStream();
        var auth = credentials is null ? "" : $"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))}\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{target} HTTP/1.1\r\nHost: 127.0.0.1:{target}\r\n{auth}\r\n"), token);
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, token) == 1) head.Append((char)one[0]);
        return (stream, head.ToString());
    }

    [Fact(Timeout = 60000)]
    public async Task Http_proxy_connect_checks_credentials_and_the_access_list()
    {
        var relay = session.Relay("http");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var (stream, head) = await ConnectThroughHttpProxyAsync(relay.PublicPort, session.Echo, "u:p", timeout.Token);
        Assert.StartsWith("HTTP/1.1 200", head);
        await stream.WriteAsync("through"u8.ToArray(), timeout.Token);
        var buffer = new byte[7];
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        Assert.Equal("through", Encoding.ASCII.GetString(buffer));
        stream.Dispose();

        (stream, head) = await ConnectThroughHttpProxyAsync(relay.PublicPort, session.Echo, "u:wrong", timeout.Token);
        Assert.StartsWith("HTTP/1.1 407", head);
        stream.Dispose();

        // A plain request is forwarded with its absolute URI rewritten to a path.
        var web = new TcpListener(IPAddress.Loopback, 0);
        web.Start();
        var seen = Task.Run(async () =>
        {
            using var accepted = await web.AcceptTcpClientAsync(timeout.Token);
            var s = accepted.GetStream();
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n") && await s.ReadAsync(one, timeout.Token) == 1) request.Append((char)one[0]);
            await s.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"u8.ToArray(), timeout.Token);
            return request.ToString();
        });
        using (var plain = new TcpClient())
        {
            await plain.ConnectAsync(IPAddress.Loopback, relay.PublicPort, timeout.Token);
            var port = ((IPEndPoint)web.LocalEndpoint).Port;
            await plain.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"GET http://127.0.0.1:{port}/page?q=1 HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nProxy-Authorization: Basic {Convert.ToBase64String("u:p"u8.ToArray())}\r\n\r\n"), timeout.Token);
            var response = new byte[64];
            int got = 0, n;
            while ((n = await plain.GetStream().ReadAsync(response.AsMemory(got), timeout.Token)) > 0 && !Encoding.ASCII.GetString(response, 0, got + n).EndsWith("ok")) got += n;
            Assert.StartsWith("GET /page?q=1 HTTP/1.1", await seen);
            Assert.DoesNotContain("Proxy-Authorization", await seen);
        }
        web.Stop();

        // A block list for the tunnel refuses the destination; deleting it lets it through again.
        var id = relay.Options.TunnelId;
        await session.Server.SendCommandAsync("AddAccessControlList", JsonConvert.SerializeObject((id, false, new List<string> { "127.0.0.1" })));
        await Loopback.WaitAsync(() => StaticValues.accessControlListDic.ContainsKey(id + "-false"), TimeSpan.FromSeconds(10));
        (stream, head) = await ConnectThroughHttpProxyAsync(relay.PublicPort, session.Echo, "u:p", timeout.Token);
        Assert.StartsWith("HTTP/1.1 403", head);
        stream.Dispose();
        await session.Server.SendCommandAsync("DeleteAccessControlList", JsonConvert.SerializeObject(id));
        await Loopback.WaitAsync(() => !StaticValues.accessControlListDic.ContainsKey(id + "-false"), TimeSpan.FromSeconds(10));
    }

    [Fact(Timeout = 60000)]
    public async Task Socks5_connect_reaches_the_destination()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, session.Relay("socks").PublicPort, timeout.Token);
        var stream = tcp.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, timeout.Token);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, timeout.Token);
        Assert.Equal(new byte[] { 5, 0 }, choice);
        int echo = session.Echo;
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo }, timeout.Token);
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply, timeout.Token);
        Assert.Equal(0, reply[1]);
        await stream.WriteAsync("socks"u8.ToArray(), timeout.Token);
        var buffer = new byte[5];
        await stream.ReadExactlyAsync(buffer, timeout.Token);
        Assert.Equal("socks", Encoding.ASCII.GetString(buffer));
    }

    [Fact(Timeout = 60000)]
    public async Task Server_ip_restriction_refuses_visitors_outside_the_allow_list()
    {
        var relay = session.Relay("restricted");
        Assert.Equal("ok", await Loopback.RoundTripAsync(relay.PublicPort, "ok", TimeSpan.FromSeconds(20)));
        var key = $"{relay.Options.TunnelId}-true";
        await session.Server.SendCommandAsync("AddServerIpRestriction", JsonConvert.SerializeObject((key, new List<string> { "10.9.8.7" })));
        await Loopback.WaitAsync(() => AllowedBlockedIpAdresses.userIpRestriction.ContainsKey(key), TimeSpan.FromSeconds(10));
        await Assert.ThrowsAnyAsync<Exception>(() => Loopback.RoundTripAsync(relay.PublicPort, "no", TimeSpan.FromSeconds(10)));
        Assert.Contains((byte)0, relay.Verdicts);
    }

    [Fact(Timeout = 60000)]
    public async Task Shadowsocks_aead_stream_reaches_the_destination()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Master key: EVP_BytesToKey(MD5) of the password; per-connection subkey: HKDF-SHA1(salt, "ss-subkey").
        var key = new byte[32];
        var block = MD5.HashData("ss-secret"u8);
        block.CopyTo(key, 0);
        MD5.HashData([.. block, .. "ss-secret"u8.ToArray()]).CopyTo(key, 16);
        byte[] SubKey(byte[] salt) => HKDF.DeriveKey(HashAlgorithmName.SHA1, key, 32, salt, "ss-subkey"u8.ToArray());
        void Next(byte[] nonce) { for (int i = 0; i < 12 && ++nonce[i] == 0; i++) { } }

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, session.Relay("shadowsocks").PublicPort, timeout.Token);
        var stream = tcp.GetStream();
        var salt = RandomNumberGenerator.GetBytes(32);
        using var seal = new ChaCha20Poly1305(SubKey(salt));
        var nonce = new byte[12];
        int echo = session.Echo;
        byte[] payload = [1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo, .. "shadow"u8.ToArray()];
        var frame = new byte[2 + 16 + payload.Length + 16];
        seal.Encrypt(nonce, new byte[] { 0, (byte)payload.Length }, frame.AsSpan(0, 2), frame.AsSpan(2, 16)); Next(nonce);
        seal.Encrypt(nonce, payload, frame.AsSpan(18, payload.Length), frame.AsSpan(18 + payload.Length, 16));
        await stream.WriteAsync(salt.Concat(frame).ToArray(), timeout.Token);

        var replySalt = new byte[32];
        await stream.ReadExactlyAsync(replySalt, timeout.Token);
        using var open = new ChaCha20Poly1305(SubKey(replySalt));
        var replyNonce = new byte[12];
        var sealedLength = new byte[18];
        await stream.ReadExactlyAsync(sealedLength, timeout.Token);
        var length = new byte[2];
        open.Decrypt(replyNonce, sealedLength.AsSpan(0, 2), sealedLength.AsSpan(2), length); Next(replyNonce);
        var sealedData = new byte[length[1] + 16];
        await stream.ReadExactlyAsync(sealedData, timeout.Token);
        var data = new byte[length[1]];
        open.Decrypt(replyNonce, sealedData.AsSpan(0, data.Length), sealedData.AsSpan(data.Length), data);
        Assert.Equal("shadow", Encoding.ASCII.GetString(data));
    }

    [Fact(Timeout = 60000)]
    public async Task Tls_tunnel_passes_the_handshake_through_to_the_local_service()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, session.Relay("tls").PublicPort, timeout.Token);
        var expected = session.Certificate.GetCertHashString();
        using var tls = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, presented, _, _) => presented?.GetCertHashString() == expected);
        await tls.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = "service.test" }, timeout.Token);
        await tls.WriteAsync("tls"u8.ToArray(), timeout.Token);
        var buffer = new byte[3];
        await tls.ReadExactlyAsync(buffer, timeout.Token);
        Assert.Equal("tls", Encoding.ASCII.GetString(buffer));
    }
}
