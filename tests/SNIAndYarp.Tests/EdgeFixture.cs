using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ServiceApiStandIn;
using SNIAndYarp.Services;

namespace SNIAndYarp.Tests;

/// <summary>
/// One edge server per test run (its state is process-wide): StartService.Start on free loopback
/// ports, the service API / CA stand-in, an HTTP backend and TCP/TLS echo backends. Hosts under
/// *.edge.test get a seeded certificate in the temporary certcache.
/// </summary>
public sealed class EdgeFixture : IAsyncLifetime
{
    public readonly string Dir = Directory.CreateTempSubdirectory("edge-").FullName;
    public readonly int HttpPort = FreePort(), SniPort = FreePort(), TlsPort = FreePort(), ApiPort = FreePort();
    public readonly int BackendPort = FreePort(), EchoPort = FreePort(), TlsEchoPort = FreePort(), TransportPort = FreePort();
    public readonly byte[] RealityKey = RandomNumberGenerator.GetBytes(32);
    public ServiceApiHost Api = null!;
    private WebApplication _backend = null!;
    private readonly List<TcpListener> _listeners = [];
    private static int _ipCounter;

    public async Task InitializeAsync()
    {
        var env = new Dictionary<string, string>
        {
            ["HTTP_PORT"] = HttpPort.ToString(), ["SNI_PORT"] = SniPort.ToString(), ["TLS_BACKEND_PORT"] = TlsPort.ToString(),
            ["CERTCACHE_DIR"] = Path.Combine(Dir, "certcache"),
            ["REALITY_PRIVATE_KEY"] = Convert.ToBase64String(RealityKey),
            ["SERVICE_API_URL"] = $"http://127.0.0.1:{ApiPort}", ["ZEROSSL_API_URL"] = $"http://127.0.0.1:{ApiPort}",
            ["ACME_DIRECTORY_URL"] = $"http://127.0.0.1:{ApiPort}/acme/directory",
            ["WILDCARD_DOMAINS_URL"] = $"http://127.0.0.1:{ApiPort}/get-wildcard-domains",
            ["GEOIP_DOWNLOAD_URL"] = "http://127.0.0.1:9/GeoLite2-City.mmdb", ["WAF_VIEWS_URL"] = "http://127.0.0.1:9/WAF.zip",
            ["SPAMHAUS_DROP_URL"] = "http://127.0.0.1:9/drop", ["SPAMHAUS_EDROP_URL"] = "http://127.0.0.1:9/edrop", ["BLOCKLISTDE_URL"] = "http://127.0.0.1:9/bl",
            ["FIREHOL_URL"] = "http://127.0.0.1:9/fh", ["IPSUM_URL"] = "http://127.0.0.1:9/ipsum", ["TOR_EXIT_LIST_URL"] = "http://127.0.0.1:9/tor",
            ["ABUSEIPDB_API_URL"] = "http://127.0.0.1:9/abuseipdb",
            ["RABBITMQ_HOST"] = "127.0.0.1", ["RABBITMQ_LOG_USER"] = "guest", ["RABBITMQ_LOG_PASSWORD"] = "guest",
            ["JALVOLOR_API_TOKEN"] = "stand-in-api-token", ["ZEROSSL_ACCESS_KEY"] = "stand-in-access-key",
            ["WAF_DASHBOARD_KEY"] = "admin-key",
        };
        foreach (var (k, v) in env) Environment.SetEnvironmentVariable("LTN_" + k, v);
        Environment.SetEnvironmentVariable("JALVOLOR_HTTP_TRANSPORT_ROUTES", $"{{\"transport-x.edge.test\": {TransportPort}}}");
        Directory.CreateDirectory(env["CERTCACHE_DIR"]);
        SeedCertificate("transport-x.edge.test");

        Api = new ServiceApiHost(ApiPort, HttpPort);
        await Api.StartAsync();
        await StartBackendsAsync();

        _ = Task.Run(() => StartService.Start());
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (StaticValues.sniTcpRouter == null || !await CanConnect(SniPort) || !await CanConnect(HttpPort))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("edge server did not start");
            await Task.Delay(100);
        }
    }

    public async Task DisposeAsync()
    {
        await _backend.DisposeAsync();
        foreach (var l in _listeners) l.Stop();
        await Api.DisposeAsync();
    }

    /// <summary>Writes a self-signed leaf for the names into zerossl_&lt;name&gt;.pem for each name.</summary>
    public void SeedCertificate(params string[] names)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + names[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in names) san.AddDnsName(n);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(60));
        var pem = cert.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem();
        foreach (var n in names)
            File.WriteAllText(Path.Combine(Dir, "certcache", "zerossl_" + n + ".pem"), pem);
    }

    private async Task StartBackendsAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{BackendPort}");
        _backend = builder.Build();
        _backend.Run(context => context.Response.WriteAsync(
            $"backend {context.Request.Path} host={context.Request.Host} xff={context.Request.Headers["X-Forwarded-For"]}"));
        await _backend.StartAsync();

        using var key = RSA.Create(2048);
        var echoCert = new CertificateRequest("CN=echo", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var echoPfx = X509CertificateLoader.LoadPkcs12(echoCert.Export(X509ContentType.Pfx), null);
        Listen(EchoPort, s => Task.FromResult(s));
        Listen(TransportPort, s => Task.FromResult(s));
        Listen(TlsEchoPort, async s =>
        {
            var tls = new SslStream(s);
            await tls.AuthenticateAsServerAsync(echoPfx);
            return (Stream)tls;
        });
    }

    /// <summary>Echo server: every line read is written back prefixed with "echo:".</summary>
    private void Listen(int port, Func<Stream, Task<Stream>> wrap)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var _ = client;
                    try
                    {
                        var stream = await wrap(client.GetStream());
                        var reader = new StreamReader(stream);
                        while (await reader.ReadLineAsync() is { } line)
                        {
                            await stream.WriteAsync(Encoding.UTF8.GetBytes("echo:" + line + "\n"));
                            await stream.FlushAsync();
                        }
                    }
                    catch (Exception) { }
                });
            }
        });
    }

    /// <summary>Applies a tunnel config as the service backend would; threat-intel feeds stay off unless the config sets WAF options.</summary>
    public static Task AddTunnel(object model)
    {
        var json = Newtonsoft.Json.Linq.JObject.FromObject(model);
        json["WAFConfig"] ??= "{\"WafThreatIntelEnabled\":false}";
        return YarpService.AddDomainConfigurationAsync(json.ToString());
    }

    /// <summary>A source address no other test uses, so per-IP WAF state stays apart.</summary>
    public static string NextIp() => "198.51.100." + Interlocked.Increment(ref _ipCounter);

    /// <summary>HTTPS client to the loopback TLS listener, announcing <paramref name="sourceIp"/> in a PROXY v1 (or v2) header.</summary>
    public HttpClient Client(string sourceIp = "127.0.0.1", bool v2 = false) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, TlsPort, ct);
            var stream = new NetworkStream(socket, true);
            await stream.WriteAsync(v2
                ? [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A, 0x21, 0x11, 0, 12,
                   ..IPAddress.Parse(sourceIp).GetAddressBytes(), 127, 0, 0, 1, 0x9C, 0x40, 0x01, 0xBB]
                : Encoding.ASCII.GetBytes($"PROXY TCP4 {sourceIp} 127.0.0.1 40000 443\r\n"), ct);
            return stream;
        }
    }) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>TLS client to the SNI router; returns the stream and the certificate the edge presented.</summary>
    public async Task<(SslStream Stream, X509Certificate2? Certificate)> ConnectTls(string sni)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, SniPort);
        var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = sni }, cts.Token);
        return (tls, tls.RemoteCertificate is { } c ? new X509Certificate2(c) : null);
    }

    public static async Task<string?> EchoAsync(Stream stream, string line)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[256];
        var n = await stream.ReadAsync(buffer, cts.Token);
        return Encoding.UTF8.GetString(buffer, 0, n).Trim();
    }

    private static readonly HashSet<int> _taken = [];

    /// <summary>
    /// A free port below the ephemeral range (32768+), so outgoing connections made while the
    /// fixture starts cannot take it; checked on IPv4 and IPv6, as the router binds both.
    /// </summary>
    private static int FreePort()
    {
        while (true)
        {
            var port = Random.Shared.Next(20000, 32000);
            if (!_taken.Add(port)) continue;
            try
            {
                var v4 = new TcpListener(IPAddress.Any, port);
                v4.Start();
                v4.Stop();
                if (Socket.OSSupportsIPv6)
                {
                    var v6 = new TcpListener(IPAddress.IPv6Any, port);
                    v6.Server.DualMode = false;
                    v6.Start();
                    v6.Stop();
                }
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    private static async Task<bool> CanConnect(int port)
    {
        try
        {
            using var c = new TcpClient();
            await c.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

[CollectionDefinition("edge")]
public sealed class EdgeCollection : ICollectionFixture<EdgeFixture>;
