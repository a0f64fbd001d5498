using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace SNIAndYarp.Tests;

[Collection("edge")]
public sealed class ProxyTests(EdgeFixture edge)
{
    private object Tunnel(string host, object? extra = null)
    {
        var model = new Dictionary<string, object?>
        {
            ["Id"] = "t-" + host, ["UserRelayGuidId"] = Guid.NewGuid(), ["Domains"] = new[] { host },
            ["Destination"] = $"http://127.0.0.1:{edge.BackendPort}"
        };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) model[p.Name] = p.GetValue(extra);
        edge.SeedCertificate(host);
        return model;
    }

    [Fact]
    public async Task TunnelDomain_IsProxiedToBackend_OverHttpAndThroughSniRouter()
    {
        await EdgeFixture.AddTunnel(Tunnel("web.edge.test"));

        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{edge.HttpPort}/hello");
        request.Headers.Host = "web.edge.test";
        var plain = await http.SendAsync(request);
        Assert.Matches("^backend /hello host=127.0.0.1:\\d+ xff=127.0.0.1$", await plain.Content.ReadAsStringAsync());

        // TLS through the :443 router, which forwards to the loopback listener with a PROXY header.
        using var router = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            ConnectCallback = async (_, ct) =>
            {
                var c = new System.Net.Sockets.TcpClient();
                await c.ConnectAsync(IPAddress.Loopback, edge.SniPort, ct);
                return c.GetStream();
            }
        });
        var body = await router.GetStringAsync("https://web.edge.test/tls");
        Assert.StartsWith("backend /tls", body);
    }

    [Fact]
    public async Task PoolFrontend_ReachesSelectedBackend_ThroughPinnedPoolIngress()
    {
        using var key = System.Security.Cryptography.RSA.Create(2048);
        using var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=ingress", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var serverCert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), null);
        var (secret, backendId) = (Jalvolor.TunnelPools.Transport.PoolSecrets.Create(), Guid.NewGuid());
        var seen = new List<Jalvolor.TunnelPools.Transport.BackendConnect>();
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Pool ingress on the test side: checks the secret and backend, then relays to the HTTP backend.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var tls = new System.Net.Security.SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(serverCert);
                    var connect = await Jalvolor.TunnelPools.Transport.PoolWire.ReadJsonAsync<Jalvolor.TunnelPools.Transport.BackendConnect>(tls, default);
                    lock (seen) seen.Add(connect);
                    var ok = connect.Secret == secret && connect.BackendId == backendId;
                    await Jalvolor.TunnelPools.Transport.PoolWire.WriteJsonAsync(tls, ok, default);
                    if (!ok) return;
                    using var backend = new System.Net.Sockets.TcpClient();
                    await backend.ConnectAsync(IPAddress.Loopback, edge.BackendPort);
                    await Jalvolor.TunnelPools.Transport.PoolWire.CopyDuplexAsync(tls, backend.GetStream(), default);
                });
            }
        });
        var pin = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
        Services.PoolHttpRouting.Apply(new Jalvolor.TunnelPools.Transport.PoolHttpRoute("t-pool.edge.test",
            new Jalvolor.TunnelPools.PoolDefinition { Version = 3, ProtocolType = 1, Algorithm = Jalvolor.TunnelPools.PoolAlgorithm.RoundRobin, Backends = [new() { BackendId = backendId }] },
            new Jalvolor.TunnelPools.Transport.PoolIngressEndpoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, pin, Guid.NewGuid(), secret),
            true, true, DateTime.UtcNow.AddMinutes(5),
            [new Jalvolor.TunnelPools.BackendStatus(backendId, Guid.NewGuid(), Jalvolor.TunnelPools.BackendHealth.Healthy, true, false, 0)]));
        await EdgeFixture.AddTunnel(Tunnel("pool.edge.test"));

        var body = await edge.Client("203.0.113.40").GetStringAsync("https://pool.edge.test/pooled");

        Assert.StartsWith("backend /pooled", body);
        lock (seen) Assert.Equal(("tcp", "203.0.113.40"), (seen[0].Ingress!.Kind, seen[0].Ingress!.SourceAddress));
        listener.Stop();
    }

    [Fact]
    public async Task BasicAuth_RejectsMissingCredentials_AndAcceptsValidOnes()
    {
        await EdgeFixture.AddTunnel(Tunnel("auth.edge.test", new { BasicAuthentication = true, BasicAuthenticationUsername = "u", BasicAuthenticationPassword = "p" }));
        using var client = edge.Client();

        var denied = await client.GetAsync("https://auth.edge.test/");
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        Assert.Contains("Basic", denied.Headers.WwwAuthenticate.ToString());

        var request = new HttpRequestMessage(HttpMethod.Get, "https://auth.edge.test/in");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("u:p")));
        Assert.StartsWith("backend /in", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task IpRestriction_AllowListAdmitsListedSourceOnly()
    {
        await EdgeFixture.AddTunnel(Tunnel("iprest.edge.test", new { IsAllowIpRestriction = true, IPAddress = new[] { "203.0.113.0/24" } }));

        Assert.Equal(HttpStatusCode.Forbidden, (await edge.Client("192.0.2.1").GetAsync("https://iprest.edge.test/")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await edge.Client("203.0.113.9", v2: true).GetAsync("https://iprest.edge.test/")).StatusCode);
    }

    [Fact]
    public async Task HttpsTunnel_RedirectsPlainHttp()
    {
        await EdgeFixture.AddTunnel(Tunnel("secure.edge.test", new { IsHttps = true }));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{edge.HttpPort}/a?b=1");
        request.Headers.Host = "secure.edge.test";

        var response = await http.SendAsync(request);

        Assert.Equal(HttpStatusCode.PermanentRedirect, response.StatusCode);
        Assert.Equal("https://secure.edge.test/a?b=1", response.Headers.Location!.ToString());
    }

    [Fact]
    public async Task TunnelSso_SendsToLogin_ThenAdmitsVerifiedToken()
    {
        var tunnelId = Guid.NewGuid();
        var model = (Dictionary<string, object?>)Tunnel("sso.edge.test", new { IsSSO = true, SSOPaths = new[] { "/private" }, SSOLogoutPath = "/logout" });
        model["UserRelayGuidId"] = tunnelId;
        await EdgeFixture.AddTunnel(model);
        edge.Api.AllowTunnelToken(tunnelId, "good-token");
        using var client = edge.Client();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("https://sso.edge.test/public")).StatusCode);
        var login = await client.GetAsync("https://sso.edge.test/private/x");
        Assert.StartsWith($"http://127.0.0.1:{edge.ApiPort}/tunnelauth/login?tunnelId={tunnelId}", login.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Found, (await client.GetAsync("https://sso.edge.test/private/x?tunnel_auth_token=bad-token")).StatusCode);

        var accepted = await client.GetAsync("https://sso.edge.test/private/x?tunnel_auth_token=good-token");
        Assert.Equal("/private/x", accepted.Headers.Location!.ToString());
        var cookie = accepted.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        var request = new HttpRequestMessage(HttpMethod.Get, "https://sso.edge.test/private/x");
        request.Headers.Add("Cookie", cookie);
        Assert.StartsWith("backend /private/x", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task FreePlanHost_ShowsTunnelNoticeOnce_ThenProxies()
    {
        await EdgeFixture.AddTunnel(Tunnel("free.edge.test", new { IsFreeUser = true }));
        using var client = edge.Client();
        HttpRequestMessage Page(string url, string? cookie = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("text/html");
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            return request;
        }

        var notice = await (await client.SendAsync(Page("https://free.edge.test/page"))).Content.ReadAsStringAsync();
        Assert.Contains("You are visiting a tunnel", notice);
        var accepted = await client.SendAsync(Page("https://free.edge.test/page?__tunnel_continue=1"));
        Assert.Equal("/page", accepted.Headers.Location!.ToString());
        var cookie = accepted.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        Assert.StartsWith("backend /page", await (await client.SendAsync(Page("https://free.edge.test/page", cookie))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Program_ReadsNodeIdFromServerIdFile()
    {
        await File.WriteAllTextAsync("serverId.txt", "node7.edge.test\n");
        try
        {
            // The server is already running, so Main only loads the node id and returns.
            await Program.Main([]);
            Assert.Equal("node7.edge.test", StaticValues._serverId);
        }
        finally
        {
            File.Delete("serverId.txt");
        }
    }

    [Fact]
    public async Task RequestLog_ReachesRabbitMqQueue_OrIsBufferedWhileBrokerIsDown()
    {
        var logged = new TaskCompletionSource<WebRequestLog>();
        var path = "/logged-" + Guid.NewGuid().ToString("N");
        Services.RequestLogService.OnRequestLogged += log => { if (log.Path == path) logged.TrySetResult(log); };
        await EdgeFixture.AddTunnel(Tunnel("log.edge.test", new { RequestLogEnable = true }));

        await edge.Client().GetAsync($"https://log.edge.test{path}?password=secret");

        var entry = await logged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("secret", entry.QueryString);
        Assert.Equal(HttpStatusCode.OK, entry.WebResponseLog!.StatusCode);
        Assert.StartsWith("backend /logged", entry.WebResponseLog.Body);

        // Read back from the broker named by RABBITMQ_HOST (.ci/run starts Debian's rabbitmq-server).
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = Helpers.Secrets.TryGet("RABBITMQ_HOST")!, UserName = "guest", Password = "guest" };
        RabbitMQ.Client.IConnection connection;
        try
        {
            connection = await factory.CreateConnectionAsync();
        }
        catch (RabbitMQ.Client.Exceptions.BrokerUnreachableException)
        {
            Assert.True(Services.RequestLogService.GetStats().Queued > 0);  // no broker: the log waits in the buffer
            return;
        }
        await using var _ = connection;
        await using var channel = await connection.CreateChannelAsync();
        await channel.QueueDeclareAsync("webRequestLog", false, false, false);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        WebRequestLog? published = null;
        while (published?.Path != path && DateTime.UtcNow < deadline)
        {
            var message = await channel.BasicGetAsync("webRequestLog", autoAck: true);
            if (message == null) await Task.Delay(200);
            else published = MessagePack.MessagePackSerializer.Deserialize<WebRequestLog>(message.Body);
        }
        Assert.Equal(path, published?.Path);
        Assert.Equal(HttpStatusCode.OK, published!.WebResponseLog!.StatusCode);
    }
}
