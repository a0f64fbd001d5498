using System.Net;
using System.Net.Sockets;
using ControlServer;

namespace WelleLia.Tests;

/// <summary>
/// One client session for all tests: the client's loops are process-wide (and restart the client
/// when they see no tunnel count), so every test works against the same login and stand-in.
/// </summary>
public sealed class ClientSession : IAsyncLifetime
{
    public const string Token = "tok1";
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<string, RelayTunnelOptions> tunnels = new();
    private readonly TcpListener tlsService = new(IPAddress.Loopback, 0);

    public ControlServer.ControlServer Server { get; private set; } = null!;
    public JalvolorClient Client { get; private set; } = null!;
    public int Echo { get; private set; }
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; } = CreateCertificate();

    public RelayTunnel Relay(string name) => Server.Relays.Single(r => r.Options == tunnels[name]);

    public async Task InitializeAsync()
    {
        Echo = Loopback.StartEcho(lifetime.Token);
        tlsService.Start();
        _ = ServeTlsAsync();
        void Add(string name, RelayTunnelOptions options) => tunnels[name] = options;
        foreach (var model in new[] { "V1", "V2", "V3", "V4", "V5", "V6" })
            Add("tcp-" + model, new RelayTunnelOptions { ProtocolType = "tcp", TcpModel = model, Port = Echo });
        Add("http", new RelayTunnelOptions { ProtocolType = "proxyhttp", TcpModel = "V2", BasicAuthentication = true, BasicAuthenticationUsername = "u", BasicAuthenticationPassword = "p" });
        Add("socks", new RelayTunnelOptions { ProtocolType = "proxysocks", TcpModel = "V2" });
        Add("shadowsocks", new RelayTunnelOptions { ProtocolType = "proxyshadowsocks", TcpModel = "V2", BasicAuthenticationPassword = "ss-secret" });
        Add("tls", new RelayTunnelOptions { ProtocolType = "tls", TcpModel = "V2", Port = ((IPEndPoint)tlsService.LocalEndpoint).Port });
        Add("restricted", new RelayTunnelOptions { ProtocolType = "tcp", TcpModel = "V3", Port = Echo });
        var options = new ControlServerOptions { Token = Token, UserName = "alice" };
        options.Tunnels.AddRange(tunnels.Values);
        Server = new ControlServer.ControlServer(options);
        Server.Start();
        Client = await Loopback.StartClientAsync(Server, "tok 1");
        await Loopback.WaitAsync(() => Server.Relays.All(r => r.ClientReady), TimeSpan.FromSeconds(30));
    }

    /// <summary>A TLS service that echoes three bytes per connection.</summary>
    private async Task ServeTlsAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient accepted;
            try { accepted = await tlsService.AcceptTcpClientAsync(lifetime.Token); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (accepted)
                using (var tls = new System.Net.Security.SslStream(accepted.GetStream()))
                {
                    try
                    {
                        await tls.AuthenticateAsServerAsync(Certificate);
                        var buffer = new byte[3];
                        await tls.ReadExactlyAsync(buffer);
                        await tls.WriteAsync(buffer);
                    }
                    catch { }
                }
            });
        }
    }

    private static System.Security.Cryptography.X509Certificates.X509Certificate2 CreateCertificate()
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=service.test", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(created.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), null);
    }

    public async Task DisposeAsync()
    {
        Client?.StopJalvolor();
        lifetime.Cancel();
        tlsService.Stop();
        if (Server is not null) await Server.DisposeAsync();
    }
}

[CollectionDefinition("client")]
public sealed class ClientCollection : ICollectionFixture<ClientSession>
{
}
