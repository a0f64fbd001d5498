using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ControlServer;
using HttpTransportGateway;
using WelleLia.Helpers;
using WelleLia.Networking;
using WelleLia.StaticContent;

namespace WelleLia.Tests;

/// <summary>
/// The client's outbound network policy: the --proxy route and the HTTPS-transport modes for relay
/// connections, a tunnel's own DNS and ping, and the upstream proxy of a tunnel's egress.
/// </summary>
[Collection("client")]
public class NetworkingTests(ClientSession session)
{
    /// <summary>The options' loopback form (plain HTTP/2 to 127.0.0.1), which only tests may build.</summary>
    [UnsafeAccessor(UnsafeAccessorKind.Constructor)]
    private static extern HttpTransportOptions LoopbackTransport(string template, bool allowLoopbackHttp, HttpTransportMode mode, bool hasUrlOverride);

    /// <summary>A tunnel of its own, started by the server's StartRelay while the test's policy is in force.</summary>
    private async Task<RelayTunnel> StartTunnelAsync(string protocol)
    {
        var relay = new RelayTunnel(new RelayTunnelOptions { ProtocolType = protocol, TcpModel = "V2", Port = session.Echo });
        relay.Start();
        await session.Server.SendCommandAsync("StartRelay", JsonSerializer.Serialize(relay.ClientRelayPort()));
        await Loopback.WaitAsync(() => relay.ClientConnections > 0, TimeSpan.FromSeconds(20));
        return relay;
    }

    private async Task StopTunnelAsync(RelayTunnel relay)
    {
        await session.Server.SendCommandAsync("StopRelay", JsonSerializer.Serialize(relay.Options.UserRelayId));
        await Loopback.WaitAsync(() => !StaticValues.sessionStatus.UserTunnel.ContainsKey(relay.Options.TunnelId), TimeSpan.FromSeconds(10));
        await relay.DisposeAsync();
    }

    /// <summary>SOCKS5 CONNECT through the tunnel's public port to host (a name) and the echo service.</summary>
    private async Task<string> SocksRoundTripAsync(RelayTunnel relay, string host, string text, CancellationToken token)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, relay.PublicPort, token);
        var stream = tcp.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, token);
        await stream.ReadExactlyAsync(new byte[2], token);
        int echo = session.Echo;
        await stream.WriteAsync((byte[])[5, 1, 0, 3, (byte)host.Length, .. Encoding.ASCII.GetBytes(host), (byte)(echo >> 8), (byte)echo], token);
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply, token);
        Assert.Equal(0, reply[1]);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text), token);
        var back = new byte[text.Length];
        await stream.ReadExactlyAsync(back, token);
        return Encoding.ASCII.GetString(back);
    }

    [Fact(Timeout = 60000)]
    public async Task Proxy_option_carries_relay_connections_through_the_http_proxy()
    {
        using var proxy = new ConnectProxy();
        // As the console applies --proxy: an explicit proxy, and the transport options of the environment (raw).
        OutboundProxy.Configure(ProxyConfiguration.Explicit(ProxyOptions.Parse($"http://u:p@127.0.0.1:{proxy.Port}")),
            HttpTransportOptions.FromEnvironment(name => name == HttpTransportOptions.ModeEnvironmentVariable ? "raw" : null));
        RelayTunnel? relay = null;
        try
        {
            relay = await StartTunnelAsync("tcp");
            Assert.Equal("proxied", await Loopback.RoundTripAsync(relay.PublicPort, "proxied", TimeSpan.FromSeconds(20)));
            var head = Assert.Single(proxy.Heads.Distinct(), h => h.StartsWith($"CONNECT 127.0.0.1:{relay.RelayPort} "));
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String("u:p"u8.ToArray()), head);
        }
        finally
        {
            OutboundProxy.Configure(ProxyConfiguration.Direct, HttpTransportOptions.Default);
            if (relay is not null) await StopTunnelAsync(relay);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Https_mode_carries_relay_streams_and_datagrams_through_the_gateway()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await using var gateway = new TransportGateway(tls: false);
        await gateway.StartAsync();
        OutboundProxy.Configure(ProxyConfiguration.Direct, LoopbackTransport(gateway.Url.AbsoluteUri, true, HttpTransportMode.Https, true));
        RelayTunnel? relay = null;
        try
        {
            relay = await StartTunnelAsync("proxysocks");
            Assert.Contains(("tcp", relay.RelayPort), gateway.Opened);
            Assert.Equal("over https", await SocksRoundTripAsync(relay, "127.0.0.1", "over https", timeout.Token));

            // The SOCKS tunnel's UDP leaves through the HTTPS datagram bridge to the relay's UDP port.
            await DatagramRoundTripAsync(relay, timeout.Token);
            Assert.Contains(("udp", relay.RelayPort), gateway.Opened);
        }
        finally
        {
            OutboundProxy.Configure(ProxyConfiguration.Direct, HttpTransportOptions.Default);
            if (relay is not null) await StopTunnelAsync(relay);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task Auto_mode_keeps_native_tcp_and_moves_unanswered_datagrams_to_the_gateway()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await using var gateway = new TransportGateway(tls: false);
        await gateway.StartAsync();
        OutboundProxy.Configure(ProxyConfiguration.Direct, LoopbackTransport(gateway.Url.AbsoluteUri, true, HttpTransportMode.Auto, true));
        RelayTunnel? relay = null;
        try
        {
            relay = await StartTunnelAsync("proxysocks");
            Assert.Equal("native", await SocksRoundTripAsync(relay, "127.0.0.1", "native", timeout.Token));
            Assert.DoesNotContain(("tcp", relay.RelayPort), gateway.Opened);
            // Nothing answers the native reachability probe, so the adaptive bridge carries the datagrams over HTTPS.
            await DatagramRoundTripAsync(relay, timeout.Token);
            Assert.Contains(("udp", relay.RelayPort), gateway.Opened);
        }
        finally
        {
            OutboundProxy.Configure(ProxyConfiguration.Direct, HttpTransportOptions.Default);
            if (relay is not null) await StopTunnelAsync(relay);
        }
    }

    /// <summary>A datagram to the tunnel's UDP bridge reaches the relay's UDP port, and the answer comes back.</summary>
    private static async Task DatagramRoundTripAsync(RelayTunnel relay, CancellationToken token)
    {
        var tunnel = StaticValues.sessionStatus.UserTunnel[relay.Options.TunnelId];
        await Loopback.WaitAsync(() => tunnel.ConnectionInfo?.UdpProxyEndPoint is not null, TimeSpan.FromSeconds(15));
        using var backend = new UdpClient(new IPEndPoint(IPAddress.Loopback, relay.RelayPort));
        using var consumer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await consumer.SendAsync("ping"u8.ToArray(), tunnel.ConnectionInfo.UdpProxyEndPoint, token);
        UdpReceiveResult received;
        do received = await backend.ReceiveAsync(token);
        while (Encoding.ASCII.GetString(received.Buffer) != "ping");
        await backend.SendAsync("pong"u8.ToArray(), received.RemoteEndPoint, token);
        Assert.Equal("pong", Encoding.ASCII.GetString((await consumer.ReceiveAsync(token)).Buffer));
    }

    [Fact(Timeout = 60000)]
    public async Task Bound_tunnel_resolves_names_at_its_dns_server_and_reports_its_ping()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var dns = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var asked = new ConcurrentQueue<string>();
        _ = AnswerDnsAsync(dns, asked, timeout.Token);
        Environment.SetEnvironmentVariable("JALVOLOR_DNS_SERVER", dns.Client.LocalEndPoint!.ToString());
        var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        RelayTunnel? relay = null;
        try
        {
            relay = await StartTunnelAsync("proxysocks");
            Assert.Null(ArgumentHelper.SetArgumentsForTunnel(relay.Options.TunnelId, $"--net {loopback.Name} --ip 127.0.0.1"));
            Assert.Equal("named", await SocksRoundTripAsync(relay, "echo.tunnel.test", "named", timeout.Token));
            Assert.Contains("echo.tunnel.test", asked);
            // A name the server refuses fails the request instead of falling back to the system resolver.
            await Assert.ThrowsAnyAsync<Exception>(() => SocksRoundTripAsync(relay, "missing.tunnel.test", "x", timeout.Token));
            // The acceptor's ping loop measures the relay server and publishes it on the tunnel.
            await Loopback.WaitAsync(() => StaticValues.sessionStatus.UserTunnel[relay.Options.TunnelId].Ping > 0, TimeSpan.FromSeconds(20));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALVOLOR_DNS_SERVER", null);
            if (relay is not null)
            {
                ArgumentHelper.RemoveTunnel(relay.Options.TunnelId);
                await StopTunnelAsync(relay);
            }
        }
    }

    /// <summary>Answers A questions for echo.tunnel.test with 127.0.0.1 and any other name with NXDOMAIN.</summary>
    private static async Task AnswerDnsAsync(UdpClient dns, ConcurrentQueue<string> asked, CancellationToken token)
    {
        try
        {
            while (true)
            {
                var query = await dns.ReceiveAsync(token);
                var message = query.Buffer;
                int end = 12;
                var labels = new List<string>();
                while (message[end] != 0) { labels.Add(Encoding.ASCII.GetString(message, end + 1, message[end])); end += message[end] + 1; }
                end += 5;
                var name = string.Join('.', labels);
                asked.Enqueue(name);
                bool known = name == "echo.tunnel.test";
                var reply = new List<byte>(message[..end]);
                reply[2] = 0x81; reply[3] = (byte)(known ? 0x80 : 0x83);
                reply[6] = 0; reply[7] = (byte)(known ? 1 : 0);
                reply[10] = 0; reply[11] = 0;
                if (known) reply.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1 });
                await dns.SendAsync(reply.ToArray(), query.RemoteEndPoint, token);
            }
        }
        catch { }
    }

    [Fact(Timeout = 30000)]
    public async Task Upstream_proxy_carries_the_egress_of_a_tunnel_with_upstream_enabled()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var proxy = new ConnectProxy();
        // The default proxy of plain HttpClients is read once; read it before the variable is set.
        _ = HttpClient.DefaultProxy;
        Environment.SetEnvironmentVariable("all_proxy", $"http://up:pw@127.0.0.1:{proxy.Port}");
        var user = Guid.NewGuid();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var tunnel = new Models.ClientRelayPort { UserDomainGuidId = Guid.NewGuid(), UpstreamEnabled = true };
        var server = new VlessServer.VlessServerBuilder().UseInterface("127.0.0.1").UsePort(port).ClientRelayPort(tunnel).AddUser(user.ToString()).EnableTcp().Build();
        _ = server.StartAsync(cts.Token);
        try
        {
            await Loopback.WaitAsync(() => { try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; } catch { return false; } }, TimeSpan.FromSeconds(5));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
            var stream = tcp.GetStream();
            int echo = session.Echo;
            // VLESS request: version, user, no addons, TCP to 127.0.0.1:echo, then data.
            await stream.WriteAsync((byte[])[0, .. user.ToByteArray(bigEndian: true), 0, 1, (byte)(echo >> 8), (byte)echo, 1, 127, 0, 0, 1, .. "upstream"u8.ToArray()], cts.Token);
            var reply = new byte[2 + 8];
            await stream.ReadExactlyAsync(reply, cts.Token);
            Assert.Equal("upstream", Encoding.ASCII.GetString(reply, 2, 8));
            var head = Assert.Single(proxy.Heads);
            Assert.StartsWith($"CONNECT 127.0.0.1:{echo} ", head);
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String("up:pw"u8.ToArray()), head);
        }
        finally
        {
            Environment.SetEnvironmentVariable("all_proxy", null);
            server.Stop();
        }
    }

    /// <summary>An HTTP CONNECT proxy on loopback that records each request head.</summary>
    private sealed class ConnectProxy : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource lifetime = new();
        public ConcurrentQueue<string> Heads { get; } = new();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public ConnectProxy()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (!lifetime.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(lifetime.Token); } catch { return; }
                    _ = ServeAsync(client);
                }
            });
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    var one = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
                    Heads.Enqueue(head.ToString());
                    var target = head.ToString().Split(' ')[1].Split(':');
                    using var upstream = new TcpClient();
                    await upstream.ConnectAsync(target[0], int.Parse(target[1]));
                    await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    var server = upstream.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(server), server.CopyToAsync(stream));
                }
                catch { }
            }
        }

        public void Dispose()
        {
            lifetime.Cancel();
            listener.Stop();
        }
    }
}
