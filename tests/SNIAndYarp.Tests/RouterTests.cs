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
    public async Task HttpTransportAlias_FromEnvironment_IsTerminatedAndForwarded()
    {
        var (stream, certificate) = await edge.ConnectTls("transport-x.edge.test");

        Assert.Equal("CN=transport-x.edge.test", certificate!.Subject);
        Assert.Equal("echo:t", await EdgeFixture.EchoAsync(stream, "t"));
    }

    [Fact]
    public async Task HttpTunnelSni_GoesToLoopbackListener_AndIsProxiedByYarp()
    {
        edge.SeedCertificate("plainweb.edge.test");
        await EdgeFixture.AddTunnel(new { Id = "plainweb", UserRelayGuidId = Guid.NewGuid(), Domains = new[] { "plainweb.edge.test" }, Destination = $"http://127.0.0.1:{edge.BackendPort}" });

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, edge.SniPort);
        using var tls = new System.Net.Security.SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("plainweb.edge.test");
        await tls.WriteAsync("GET /x HTTP/1.1\r\nHost: plainweb.edge.test\r\nConnection: close\r\n\r\n"u8.ToArray());
        var response = await new StreamReader(tls).ReadToEndAsync();

        Assert.Contains("backend /x", response);
        Assert.Contains("xff=127.0.0.1", response);
    }
}
