// Stand-in for the service's pool relay: 008's PoolRelayBroker on loopback with one pool of one backend
// on the client, the StartPoolBackendV1 body that tells the client to serve it, and a public loopback port
// whose connections the broker carries to that backend.
using System.Net;
using System.Net.Sockets;
using Jalvolor.ProtocolV3;
using Jalvolor.TunnelPools;
using Jalvolor.TunnelPools.Transport;

namespace ControlServer;

/// <summary>008's pool relay broker plays the service's pool relay on loopback, with one backend of this client.</summary>
public sealed class Pool : IAsyncDisposable
{
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
    private TcpListener? visitors;
    public PoolRelayBroker Broker { get; }
    public PoolDeployment Deployment { get; }
    public TunnelBackendIdentity Identity { get; }
    public BackendDefinition Backend { get; }

    public Pool(Guid sessionId, int protocol, BackendTargetKind kind, int localPort)
    {
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var created = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=relay", key, System.Security.Cryptography.HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(created.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12), null);
        Broker = new PoolRelayBroker(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0), certificate);
        Identity = new TunnelBackendIdentity { SessionId = sessionId, TunnelId = Guid.NewGuid(), BackendId = Guid.NewGuid(), Generation = Guid.NewGuid(), Epoch = 1, PoolVersion = 1 };
        Backend = kind == BackendTargetKind.LocalService
            ? new BackendDefinition { BackendId = Identity.BackendId, UserTokenId = 1, Name = "a", TargetKind = kind, LocalHost = "127.0.0.1", LocalPort = localPort }
            : new BackendDefinition { BackendId = Identity.BackendId, UserTokenId = 1, Name = "a", TargetKind = kind };
        Deployment = new PoolDeployment
        {
            DeploymentId = Guid.NewGuid(), FrontendId = "front", MaxConnections = 10, OwnsFrontend = true,
            IngressSecret = PoolSecrets.Create(), ExpiresUtc = DateTime.UtcNow.AddHours(1),
            Definition = new PoolDefinition { TunnelId = Identity.TunnelId, Version = 1, ProtocolType = protocol, Algorithm = PoolAlgorithm.RoundRobin, Backends = [Backend] },
            Grants = [new PoolBackendGrant(Identity.BackendId, Identity.Generation, 1, PoolSecrets.Create())],
        };
        Broker.Apply(Deployment);
    }

    public StartPoolBackend Start(int protocol, object configuration, string? settings = null) => new()
    {
        Connect = new BackendConnect { DeploymentId = Deployment.DeploymentId, BackendId = Identity.BackendId, Generation = Identity.Generation, Epoch = 1, Secret = Deployment.Grants[0].Secret },
        RelayHost = "127.0.0.1", RelayPort = Broker.Port, CertificateSha256 = Broker.CertificateSha256, ProtocolType = protocol,
        Configuration = System.Text.Json.JsonSerializer.Serialize(configuration), Identity = Identity, Backend = Backend, ManagedServiceSettingsJson = settings,
    };

    public Task<Stream> OpenAsync(CancellationToken token, string kind = "tcp")
        => PoolIngressClient.OpenAsync(new PoolIngressEndpoint("127.0.0.1", Broker.Port, Broker.CertificateSha256, Deployment.DeploymentId, Deployment.IngressSecret),
            new PoolStreamRequest(kind, "198.51.100.1", 1234), token);

    /// <summary>Listens on a loopback port whose connections go to the pool's backend as visitors; returns the port.</summary>
    public int ServeVisitors()
    {
        visitors = new TcpListener(IPAddress.Loopback, 0);
        visitors.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await visitors.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await Broker.TryRelayTcpAsync(Deployment.FrontendId, client.GetStream(), (IPEndPoint)client.Client.RemoteEndPoint!, CancellationToken.None); }
                        catch { }
                    }
                });
            }
        });
        return ((IPEndPoint)visitors.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        visitors?.Stop();
        await Broker.DisposeAsync();
        certificate.Dispose();
    }
}
