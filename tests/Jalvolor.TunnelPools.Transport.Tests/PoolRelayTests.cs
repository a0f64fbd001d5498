using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Jalvolor.TunnelPools;
using Jalvolor.TunnelPools.Transport;
using Nerdbank.Streams;

namespace Jalvolor.TunnelPools.Transport.Tests;

public sealed class PoolRelayTests : IAsyncDisposable
{
    static readonly X509Certificate2 Certificate = CreateCertificate();
    readonly PoolRelayBroker broker = new(new IPEndPoint(IPAddress.Loopback, 0), Certificate);
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
    readonly Guid backendId = Guid.NewGuid(), generation = Guid.NewGuid();
    readonly PoolDeployment deployment;
    readonly List<IAsyncDisposable> cleanup = [];

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=relay", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    public PoolRelayTests()
    {
        deployment = new PoolDeployment
        {
            DeploymentId = Guid.NewGuid(), FrontendId = "front", MaxConnections = 10, OwnsFrontend = true,
            IngressSecret = PoolSecrets.Create(), ExpiresUtc = DateTime.UtcNow.AddHours(1),
            Definition = new PoolDefinition
            {
                TunnelId = Guid.NewGuid(), Version = 1, ProtocolType = 3, Algorithm = PoolAlgorithm.RoundRobin,
                Backends = [new BackendDefinition { BackendId = backendId, UserTokenId = 1, Name = "a", LocalHost = "127.0.0.1", LocalPort = 80 }]
            },
            Grants = [new PoolBackendGrant(backendId, generation, 1, PoolSecrets.Create())]
        };
        broker.Apply(deployment);
    }

    public async ValueTask DisposeAsync()
    {
        timeout.Cancel();
        foreach (var item in cleanup) try { await item.DisposeAsync(); } catch { }
        await broker.DisposeAsync();
        timeout.Dispose();
    }

    BackendConnect Grant => new() { DeploymentId = deployment.DeploymentId, BackendId = backendId, Generation = generation, Epoch = 1, Secret = deployment.Grants[0].Secret };

    PoolIngressEndpoint Ingress => new("127.0.0.1", broker.Port, broker.CertificateSha256, deployment.DeploymentId, deployment.IngressSecret);

    static async Task EchoUpperAsync(Stream stream, CancellationToken ct)
    {
        var text = new MemoryStream();
        await stream.CopyToAsync(text, ct);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(text.ToArray()).ToUpperInvariant()), ct);
        await stream.FlushAsync(ct);
        if (stream is IWriteCompletion completion) await completion.CompleteWritesAsync();
        else if (stream is SslStream ssl) await ssl.ShutdownAsync();
    }

    /// <summary>A backend agent: joins the relay with its grant, reports health and serves offered channels.</summary>
    async Task<MultiplexingStream> StartAgentAsync(BackendConnect connect, AdaptiveTransportClient.Registration? adaptive = null)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, broker.Port, timeout.Token);
        var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "relay" }, timeout.Token);
        await PoolWire.WriteJsonAsync(tls, connect, timeout.Token);
        Assert.True(await PoolWire.ReadJsonAsync<bool>(tls, timeout.Token));
        var mux = await MultiplexingStream.CreateAsync(tls, new() { ProtocolMajorVersion = 3 }, timeout.Token);
        cleanup.Add(mux);
        mux.ChannelOffered += (_, offer) => _ = Task.Run(async () =>
        {
            var channel = MuxAccept.Offered(mux, offer);
            if (channel is null) return;
            using var stream = new PoolChannelStream(channel);
            if (offer.Name == "adaptive-data-v1") { await PoolWire.WriteJsonAsync(stream, true, timeout.Token); adaptive!.Negotiate(); }
            else if (offer.Name == "adaptive-demand-v1") { adaptive!.Demand(); await PoolWire.WriteJsonAsync(stream, true, timeout.Token); }
            else
            {
                var request = await PoolWire.ReadJsonAsync<PoolStreamRequest>(stream, timeout.Token);
                Assert.Equal("198.51.100.1", request.SourceAddress);
                await EchoUpperAsync(stream, timeout.Token);
            }
        });
        var health = new PoolChannelStream(await mux.OfferChannelAsync("health", timeout.Token));
        _ = Task.Run(async () =>
        {
            for (long sequence = 1; !timeout.IsCancellationRequested; sequence++)
            {
                await PoolWire.WriteJsonAsync(health, new PoolHeartbeat(sequence, true, 8080), timeout.Token);
                await Task.Delay(500, timeout.Token);
            }
        });
        while (broker.Status("front")!.Backends[0].Health != BackendHealth.Healthy) await Task.Delay(20, timeout.Token);
        return mux;
    }

    async Task<string> RoundTripAsync(Guid pin = default)
    {
        await using var stream = await PoolIngressClient.OpenAsync(Ingress, new PoolStreamRequest("tcp", "198.51.100.1", 1234), timeout.Token, pin);
        await stream.WriteAsync("hello pool"u8.ToArray(), timeout.Token);
        await ((SslStream)stream).ShutdownAsync();
        var reply = new MemoryStream();
        await stream.CopyToAsync(reply, timeout.Token);
        return Encoding.ASCII.GetString(reply.ToArray());
    }

    [Fact]
    public async Task IngressReachesTheAgentThroughAMultiplexedFlow()
    {
        await StartAgentAsync(Grant);
        var status = broker.Status("front")!;
        Assert.Equal(8080, status.HttpPorts[backendId]);
        Assert.Equal("HELLO POOL", await RoundTripAsync(backendId));
        Assert.Equal("HELLO POOL", await RoundTripAsync());
        // A pin to a backend the pool lacks is refused explicitly.
        Assert.Contains("refused", (await Assert.ThrowsAsync<IOException>(() => RoundTripAsync(Guid.NewGuid()))).Message);
        // A wrong ingress secret gets the connection closed without a reply.
        await Assert.ThrowsAnyAsync<Exception>(() => PoolIngressClient.OpenAsync(Ingress with { Secret = PoolSecrets.Create() }, new("tcp", "198.51.100.1", 1), timeout.Token));
    }

    [Fact]
    public async Task AdaptiveTransportCarriesTcpOverPreopenedDataSockets()
    {
        var client = new AdaptiveTransportClient();
        cleanup.Add(client);
        var start = new StartPoolBackend { Connect = Grant, RelayHost = "127.0.0.1", RelayPort = broker.Port, CertificateSha256 = broker.CertificateSha256 };
        var registration = client.Register(start, "default", null!, (_, stream, ct) => EchoUpperAsync(stream, ct), timeout.Token)!;
        await StartAgentAsync(Grant with { Adaptive = registration.Binding }, registration);
        Assert.Equal("HELLO POOL", await RoundTripAsync());
        Assert.True(client.Snapshot.Pools == 1 && broker.AdaptiveSnapshot.Pools == 1);
    }

    [Fact]
    public void DeploymentsAreValidatedAndRevisionsMustAgree()
    {
        Assert.Throws<ArgumentException>(() => PoolRelayBroker.ValidateDeployment(deployment with { Grants = [] }));
        Assert.Throws<ArgumentException>(() => PoolRelayBroker.ValidateDeployment(deployment with { IngressSecret = "short" }));
        broker.Apply(deployment with { ExpiresUtc = DateTime.UtcNow.AddHours(2) }); // same revision, only the expiry moves
        Assert.Throws<InvalidOperationException>(() => broker.Apply(deployment with { MaxConnections = 5 }));
        Assert.False(broker.Owns("other"));
        Assert.Null(broker.Status("other"));
    }
}
