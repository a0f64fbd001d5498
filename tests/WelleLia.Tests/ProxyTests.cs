using System.Net;
using System.Net.Sockets;
using System.Text;
using ControlServer;
using Newtonsoft.Json;

namespace WelleLia.Tests;

/// <summary>Proxy tunnels: visitors speak a proxy protocol to the client through the relay.</summary>
public class ProxyTests
{
    private static async Task<(ControlServer.ControlServer server, JalvolorClient client, int echo, CancellationTokenSource cts)> StartAsync(RelayTunnelOptions tunnel)
    {
        var cts = new CancellationTokenSource();
        int echo = Loopback.StartEcho(cts.Token);
        var server = new ControlServer.ControlServer(new ControlServerOptions { Tunnels = { tunnel } });
        server.Start();
        var client = await Loopback.StartClientAsync(server, "proxy-token");
        await Loopback.WaitAsync(() => server.Relays[0].ClientConnections > 0, TimeSpan.FromSeconds(20));
        return (server, client, echo, cts);
    }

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
        var tunnel = new RelayTunnelOptions
        {
            ProtocolType = "proxyhttp", TcpModel = "V2", BasicAuthentication = true,
            BasicAuthenticationUsername = "u", BasicAuthenticationPassword = "p",
        };
        var (server, client, echo, cts) = await StartAsync(tunnel);
        await using var _ = server;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var (stream, head) = await ConnectThroughHttpProxyAsync(server.Relays[0].PublicPort, echo, "u:p", timeout.Token);
            Assert.StartsWith("HTTP/1.1 200", head);
            await stream.WriteAsync("through"u8.ToArray(), timeout.Token);
            var buffer = new byte[7];
            await stream.ReadExactlyAsync(buffer, timeout.Token);
            Assert.Equal("through", Encoding.ASCII.GetString(buffer));
            stream.Dispose();

            (stream, head) = await ConnectThroughHttpProxyAsync(server.Relays[0].PublicPort, echo, "u:wrong", timeout.Token);
            Assert.StartsWith("HTTP/1.1 407", head);
            stream.Dispose();

            // A block list for the tunnel refuses the destination.
            await server.SendCommandAsync("AddAccessControlList", JsonConvert.SerializeObject((tunnel.TunnelId, false, new List<string> { "127.0.0.1" })));
            await Loopback.WaitAsync(() => WelleLia.StaticContent.StaticValues.accessControlListDic.ContainsKey(tunnel.TunnelId + "-false"), TimeSpan.FromSeconds(10));
            (stream, head) = await ConnectThroughHttpProxyAsync(server.Relays[0].PublicPort, echo, "u:p", timeout.Token);
            Assert.StartsWith("HTTP/1.1 403", head);
            stream.Dispose();
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Socks5_connect_reaches_the_destination()
    {
        var tunnel = new RelayTunnelOptions { ProtocolType = "proxysocks", TcpModel = "V2" };
        var (server, client, echo, cts) = await StartAsync(tunnel);
        await using var _ = server;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, server.Relays[0].PublicPort, timeout.Token);
            var stream = tcp.GetStream();
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, timeout.Token);
            var choice = new byte[2];
            await stream.ReadExactlyAsync(choice, timeout.Token);
            Assert.Equal(new byte[] { 5, 0 }, choice);
            await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo }, timeout.Token);
            var reply = new byte[10];
            await stream.ReadExactlyAsync(reply, timeout.Token);
            Assert.Equal(0, reply[1]);
            await stream.WriteAsync("socks"u8.ToArray(), timeout.Token);
            var buffer = new byte[5];
            await stream.ReadExactlyAsync(buffer, timeout.Token);
            Assert.Equal("socks", Encoding.ASCII.GetString(buffer));
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Server_ip_restriction_refuses_visitors_outside_the_allow_list()
    {
        var tunnel = new RelayTunnelOptions { ProtocolType = "tcp", TcpModel = "V3" };
        var cts0 = new CancellationTokenSource();
        tunnel.Port = Loopback.StartEcho(cts0.Token);
        var (server, client, _, cts) = await StartAsync(tunnel);
        await using var __ = server;
        try
        {
            Assert.Equal("ok", await Loopback.RoundTripAsync(server.Relays[0].PublicPort, "ok", TimeSpan.FromSeconds(20)));
            await server.SendCommandAsync("AddServerIpRestriction", JsonConvert.SerializeObject(($"{tunnel.TunnelId}-true", new List<string> { "10.9.8.7" })));
            await Loopback.WaitAsync(() => WelleLia.StaticContent.AllowedBlockedIpAdresses.userIpRestriction.ContainsKey($"{tunnel.TunnelId}-true"), TimeSpan.FromSeconds(10));
            await Assert.ThrowsAnyAsync<Exception>(() => Loopback.RoundTripAsync(server.Relays[0].PublicPort, "no", TimeSpan.FromSeconds(10)));
            Assert.Contains((byte)0, server.Relays[0].Verdicts);
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
            cts0.Cancel();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Shadowsocks_aead_stream_reaches_the_destination()
    {
        var tunnel = new RelayTunnelOptions { ProtocolType = "proxyshadowsocks", TcpModel = "V2", BasicAuthenticationPassword = "ss-secret" };
        var (server, client, echo, cts) = await StartAsync(tunnel);
        await using var _ = server;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Master key: EVP_BytesToKey(MD5) of the password; per-connection subkey: HKDF-SHA1(salt, "ss-subkey").
            var key = new byte[32];
            var block = System.Security.Cryptography.MD5.HashData("ss-secret"u8);
            block.CopyTo(key, 0);
            System.Security.Cryptography.MD5.HashData([.. block, .. "ss-secret"u8.ToArray()]).CopyTo(key, 16);
            byte[] SubKey(byte[] salt) => System.Security.Cryptography.HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA1, key, 32, salt, "ss-subkey"u8.ToArray());
            void Next(byte[] nonce) { for (int i = 0; i < 12 && ++nonce[i] == 0; i++) { } }

            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, server.Relays[0].PublicPort, timeout.Token);
            var stream = tcp.GetStream();
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            using var seal = new System.Security.Cryptography.ChaCha20Poly1305(SubKey(salt));
            var nonce = new byte[12];
            byte[] payload = [1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo, .. "shadow"u8.ToArray()];
            var frame = new byte[2 + 16 + payload.Length + 16];
            seal.Encrypt(nonce, new byte[] { 0, (byte)payload.Length }, frame.AsSpan(0, 2), frame.AsSpan(2, 16)); Next(nonce);
            seal.Encrypt(nonce, payload, frame.AsSpan(18, payload.Length), frame.AsSpan(18 + payload.Length, 16)); Next(nonce);
            await stream.WriteAsync(salt.Concat(frame).ToArray(), timeout.Token);

            var replySalt = new byte[32];
            await stream.ReadExactlyAsync(replySalt, timeout.Token);
            using var open = new System.Security.Cryptography.ChaCha20Poly1305(SubKey(replySalt));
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
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Tls_tunnel_passes_the_handshake_through_to_the_local_service()
    {
        using var certificate = CreateCertificate();
        var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        _ = Task.Run(async () =>
        {
            using var accepted = await local.AcceptTcpClientAsync();
            using var tls = new System.Net.Security.SslStream(accepted.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var buffer = new byte[3];
            await tls.ReadExactlyAsync(buffer);
            await tls.WriteAsync(buffer);
        });
        var tunnel = new RelayTunnelOptions { ProtocolType = "tls", TcpModel = "V2", Port = ((IPEndPoint)local.LocalEndpoint).Port };
        var (server, client, _, cts) = await StartAsync(tunnel);
        await using var __ = server;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, server.Relays[0].PublicPort, timeout.Token);
            using var tls = new System.Net.Security.SslStream(tcp.GetStream(), false, (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString());
            await tls.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = "service.test" }, timeout.Token);
            await tls.WriteAsync("tls"u8.ToArray(), timeout.Token);
            var buffer = new byte[3];
            await tls.ReadExactlyAsync(buffer, timeout.Token);
            Assert.Equal("tls", Encoding.ASCII.GetString(buffer));
        }
        finally
        {
            client.StopJalvolor();
            cts.Cancel();
            local.Stop();
        }
    }

    private static System.Security.Cryptography.X509Certificates.X509Certificate2 CreateCertificate()
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=service.test", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(created.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), null);
    }
}
