using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SNIAndYarp.Services;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed class RouterTests(EdgeFixture edge)
{
    private static object TlsTunnel(string host, int port, bool passThrough, object? ipList = null) => new
    {
        Id = "tls-" + host, UserRelayGuidId = Guid.NewGuid(), Domains = new[] { host }, IsTlsTunnel = true,
        IsPassThrough = passThrough, Destination = "127.0.0.1:" + port,
        IsAllowIpRestriction = true, IPAddress = ipList
    };

    [Fact]
    public async Task PassThroughRoute_RelaysClientTlsToBackendNamedBySni()
    {
        await EdgeFixture.AddTunnel(TlsTunnel("pass.edge.test", edge.TlsEchoPort, passThrough: true));

        var (stream, certificate) = await edge.ConnectTls("pass.edge.test");

        Assert.Equal("CN=echo", certificate!.Subject);  // the backend's own certificate
        Assert.Equal("echo:ping", await EdgeFixture.EchoAsync(stream, "ping"));
    }

    [Fact]
    public async Task TerminatingRoute_UsesCachedCertificate_AndPipesPlaintext()
    {
        edge.SeedCertificate("term.edge.test");
        await EdgeFixture.AddTunnel(TlsTunnel("term.edge.test", edge.EchoPort, passThrough: false));

        var (stream, certificate) = await edge.ConnectTls("term.edge.test");

        Assert.Equal("CN=term.edge.test", certificate!.Subject);
        Assert.Equal("echo:hello", await EdgeFixture.EchoAsync(stream, "hello"));
    }

    [Fact]
    public async Task TerminatingRoute_TakesPlainHostAndPortDestination()
    {
        edge.SeedCertificate("hostport.edge.test");
        await EdgeFixture.AddTunnel(new { Id = "tls-hostport", UserRelayGuidId = Guid.NewGuid(), Domains = new[] { "hostport.edge.test" }, IsTlsTunnel = true, Destination = "localhost:" + edge.EchoPort });

        var (stream, _) = await edge.ConnectTls("hostport.edge.test");
        Assert.Equal("echo:lh", await EdgeFixture.EchoAsync(stream, "lh"));
    }

    [Fact]
    public async Task AllowList_OnTlsRoute_DropsUnlistedClient()
    {
        await EdgeFixture.AddTunnel(TlsTunnel("deny.edge.test", edge.TlsEchoPort, passThrough: true, new[] { "10.9.0.0/16" }));
        await EdgeFixture.AddTunnel(TlsTunnel("allow.edge.test", edge.TlsEchoPort, passThrough: true, new[] { "127.0.0.0/8" }));

        await Assert.ThrowsAnyAsync<Exception>(() => edge.ConnectTls("deny.edge.test"));
        var (stream, _) = await edge.ConnectTls("allow.edge.test");
        Assert.Equal("echo:in", await EdgeFixture.EchoAsync(stream, "in"));
    }

    [Fact]
    public async Task ConnectionLimit_RefusesConnectionsOverTheTunnelOverride()
    {
        await EdgeFixture.AddTunnel(TlsTunnel("limit.edge.test", edge.TlsEchoPort, passThrough: true));
        ConnectionLimitService.SetTunnelOverride("tls-limit.edge.test", 1);
        try
        {
            var (first, _) = await edge.ConnectTls("limit.edge.test");
            Assert.Equal("echo:one", await EdgeFixture.EchoAsync(first, "one"));
            await Assert.ThrowsAnyAsync<Exception>(() => edge.ConnectTls("limit.edge.test"));
            first.Dispose();
        }
        finally
        {
            ConnectionLimitService.DeleteTunnelOverride("tls-limit.edge.test");
        }
    }

    [Fact]
    public async Task RealityShortId_InSessionId_RoutesToItsBackend()
    {
        await EdgeFixture.AddTunnel(new { Id = "reality", UserRelayGuidId = Guid.NewGuid(), Domains = new[] { "reality.edge.test" }, IsVlessReality = true, VlessRealityShortId = "abcd1234", Destination = "127.0.0.1:" + edge.EchoPort });

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, edge.SniPort);
        var stream = client.GetStream();
        await stream.WriteAsync(RealityClientHello(X25519.GetPublicKey(edge.RealityKey), [0xab, 0xcd, 0x12, 0x34]));
        await stream.WriteAsync("\nping\n"u8.ToArray());

        var reader = new StreamReader(stream);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string? line;
        while ((line = await reader.ReadLineAsync(cts.Token)) != null && line != "echo:ping") { }
        Assert.Equal("echo:ping", line);
    }

    /// <summary>A TLS 1.3 ClientHello whose session id carries the short id, sealed as a REALITY client does.</summary>
    private static byte[] RealityClientHello(byte[] serverPublicKey, byte[] shortId)
    {
        var (clientPrivate, clientPublic) = X25519.GenerateKeyPair();
        var random = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var keyShare = new byte[] { 0x00, 0x33, 0x00, 0x26, 0x00, 0x24, 0x00, 0x1d, 0x00, 0x20 }.Concat(clientPublic).ToArray();
        var body = new List<byte> { 0x03, 0x03 };
        body.AddRange(random);
        body.Add(32);
        var sessionIdAt = body.Count;
        body.AddRange(new byte[32]);
        body.AddRange(new byte[] { 0x00, 0x02, 0x13, 0x01, 0x01, 0x00, 0x00, (byte)keyShare.Length });
        body.AddRange(keyShare);
        var handshake = new List<byte> { 0x01, 0x00, (byte)(body.Count >> 8), (byte)body.Count };
        handshake.AddRange(body);
        var payload = handshake.ToArray();

        var key = System.Security.Cryptography.HKDF.DeriveKey(System.Security.Cryptography.HashAlgorithmName.SHA256,
            X25519.ComputeSecret(clientPrivate, serverPublicKey), 32, random[..20], "REALITY"u8.ToArray());
        var plain = new byte[16];
        shortId.CopyTo(plain, 8);
        var sealedId = new byte[32];
        using (var gcm = new System.Security.Cryptography.AesGcm(key, 16))
            gcm.Encrypt(random[20..32], plain, sealedId.AsSpan(0, 16), sealedId.AsSpan(16, 16), payload);
        sealedId.CopyTo(payload, 4 + sessionIdAt);
        return new byte[] { 0x16, 0x03, 0x01, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray();
    }

    [Fact]
    public void NodeId_DerivesTransportAliases_AndEnvironmentAliasesOverride()
    {
        var routes = HttpTransportFrontendRoutes.CreateRoutes("node1.edge.test", "{\"transport-node1.edge.test\": 7001, \"bad-alias.edge.test\": 7002}");

        Assert.Equal(("127.0.0.1", 7001), routes["transport-node1.edge.test"]);
        Assert.Equal(("127.0.0.2", 994), routes["transport-node1-dst.edge.test"]);
        Assert.False(routes.ContainsKey("bad-alias.edge.test"));
    }

    [Fact]
    public async Task HttpTransportAlias_FromEnvironment_IsTerminatedAndForwarded()
    {
        var (stream, certificate) = await edge.ConnectTls("transport-x.edge.test");

        Assert.Equal("CN=transport-x.edge.test", certificate!.Subject);
        Assert.Equal("echo:t", await EdgeFixture.EchoAsync(stream, "t"));
    }
}
