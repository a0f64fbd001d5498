// Stand-in for the tunnel service's relay server for one tunnel: the client's acceptor dials the
// relay port and parks (or multiplexes) connections; each visitor on the public port is carried to
// the client over the acceptor's handshake. Listens on loopback only.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Nerdbank.Streams;

namespace ControlServer;

public sealed class RelayTunnelOptions
{
    public Guid TunnelId { get; set; } = Guid.NewGuid();
    public string UserRelayId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>The client's front end: "tcp", "proxyhttp", "proxysocks", "proxyshadowsocks", "tls".</summary>
    public string ProtocolType { get; set; } = "tcp";
    /// <summary>The acceptor: V1 TcpMultiplexing, V2 TcpNonMulti, V3 TcpMultiplexingV2, V4 KcpClientAcceptor, V5 TcpNonMulti2, V6 KcpClientAcceptorV2.</summary>
    public string TcpModel { get; set; } = "V2";
    public string LocalIp { get; set; } = "127.0.0.1";
    public int Port { get; set; }
    public int MaxConnectionForSocket { get; set; } = 3;
    public bool BasicAuthentication { get; set; }
    public string? BasicAuthenticationUsername { get; set; }
    public string? BasicAuthenticationPassword { get; set; }
}

public sealed class RelayTunnel : IAsyncDisposable
{
    private readonly TcpListener relayListener = new(IPAddress.Loopback, 0);
    private readonly TcpListener publicListener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource lifetime = new();
    private readonly Channel<Socket> parked = Channel.CreateUnbounded<Socket>();
    private readonly ConcurrentBag<MultiplexingStream> multiplexers = new();
    private MultiplexingStream? current;
    private KcpRelay? kcp;
    private int nextChannel;

    public RelayTunnel(RelayTunnelOptions options) => Options = options;

    public RelayTunnelOptions Options { get; }

    /// <summary>Where visitors connect.</summary>
    public int PublicPort => ((IPEndPoint)publicListener.LocalEndpoint).Port;

    public int RelayPort => ((IPEndPoint)relayListener.LocalEndpoint).Port;

    /// <summary>Acceptor connections the client has opened so far.</summary>
    public int ClientConnections;

    /// <summary>Whether the client's acceptor is connected (KCP) or has connected at least once (TCP).</summary>
    public bool ClientReady => kcp?.Connected ?? ClientConnections > 0;

    /// <summary>Verdict bytes the client answered multiplexed V3 channels with.</summary>
    public ConcurrentQueue<byte> Verdicts { get; } = new();

    public object ClientRelayPort() => new
    {
        UserDomainGuidId = Options.TunnelId,
        Options.UserRelayId,
        Options.ProtocolType,
        Options.TcpModel,
        ServerIp = "127.0.0.1",
        ServerPort = RelayPort,
        NetManagerPort = kcp?.Port ?? 0,
        Options.LocalIp,
        Options.Port,
        Options.MaxConnectionForSocket,
        Options.BasicAuthentication,
        Options.BasicAuthenticationUsername,
        Options.BasicAuthenticationPassword,
        TunnelStatus = "Connecting",
    };

    public void Start()
    {
        if (Options.TcpModel is "V4" or "V6") kcp = new KcpRelay(Options.TcpModel == "V6");
        relayListener.Start();
        publicListener.Start();
        _ = AcceptClientsAsync();
        _ = AcceptVisitorsAsync();
    }

    private async Task AcceptClientsAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            Socket socket;
            try { socket = await relayListener.AcceptSocketAsync(lifetime.Token); }
            catch { return; }
            Interlocked.Increment(ref ClientConnections);
            _ = HandleClientAsync(socket);
        }
    }

    private async Task HandleClientAsync(Socket socket)
    {
        try
        {
            switch (Options.TcpModel)
            {
                case "V2":
                    await ReadExactlyAsync(socket, 10);
                    await parked.Writer.WriteAsync(socket);
                    break;
                case "V5":
                    await ReadExactlyAsync(socket, 16);
                    await parked.Writer.WriteAsync(socket);
                    break;
                default:
                    await ReadExactlyAsync(socket, 16);
                    var mux = await MultiplexingStream.CreateAsync(new NetworkStream(socket, true),
                        new MultiplexingStream.Options { ProtocolMajorVersion = 3 }, lifetime.Token);
                    var heartbeat = await mux.OfferChannelAsync("heartbeat", lifetime.Token);
                    multiplexers.Add(mux);
                    current = mux;
                    _ = HeartbeatAsync(heartbeat.AsStream());
                    break;
            }
        }
        catch { socket.Dispose(); }
    }

    private async Task HeartbeatAsync(Stream stream)
    {
        var line = Encoding.UTF8.GetBytes("heartbeat\n");
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await stream.WriteAsync(line, lifetime.Token);
                await stream.FlushAsync(lifetime.Token);
                await Task.Delay(TimeSpan.FromSeconds(10), lifetime.Token);
            }
        }
        catch { }
    }

    private async Task AcceptVisitorsAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            Socket visitor;
            try { visitor = await publicListener.AcceptSocketAsync(lifetime.Token); }
            catch { return; }
            _ = CarryVisitorAsync(visitor);
        }
    }

    /// <summary>Hands one visitor to the client the way the tunnel's acceptor expects.</summary>
    private async Task CarryVisitorAsync(Socket visitor)
    {
        var remote = (IPEndPoint)visitor.RemoteEndPoint!;
        await using var visitorStream = new NetworkStream(visitor, true);
        Stream? client = null;
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            wait.CancelAfter(TimeSpan.FromSeconds(20));
            if (kcp is not null)
            {
                while (!kcp.Connected) await Task.Delay(50, wait.Token);
                await kcp.CarryAsync(visitor, lifetime.Token);
                if (Options.TcpModel == "V6") foreach (var v in kcp.Verdicts) if (!Verdicts.Contains(v)) Verdicts.Enqueue(v);
                return;
            }
            switch (Options.TcpModel)
            {
                case "V2":
                {
                    var socket = await NextParkedAsync(wait.Token);
                    await socket.SendAsync(remote.Address.MapToIPv6().GetAddressBytes());
                    client = new NetworkStream(socket, true);
                    break;
                }
                case "V5":
                {
                    var socket = await NextParkedAsync(wait.Token);
                    var address = new byte[50];
                    Encoding.UTF8.GetBytes($"{remote.Address.MapToIPv4()}:{remote.Port}").CopyTo(address, 0);
                    await socket.SendAsync(address);
                    client = new NetworkStream(socket, true);
                    break;
                }
                default:
                {
                    while (current is null) await Task.Delay(50, wait.Token);
                    var name = $"{remote.Address.MapToIPv4()}:{remote.Port}-{Interlocked.Increment(ref nextChannel)}";
                    var channel = await current.OfferChannelAsync(name, wait.Token);
                    client = channel.AsStream();
                    if (Options.TcpModel == "V3")
                    {
                        var verdict = new byte[1];
                        await client.ReadExactlyAsync(verdict, wait.Token);
                        Verdicts.Enqueue(verdict[0]);
                        if (verdict[0] != 1) return;
                    }
                    break;
                }
            }
            var up = visitorStream.CopyToAsync(client, lifetime.Token);
            var down = client.CopyToAsync(visitorStream, lifetime.Token);
            await Task.WhenAny(up, down);
        }
        catch { }
        finally
        {
            client?.Dispose();
        }
    }

    /// <summary>Takes a parked connection that is still open.</summary>
    private async Task<Socket> NextParkedAsync(CancellationToken token)
    {
        while (true)
        {
            var socket = await parked.Reader.ReadAsync(token);
            if (socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)) return socket;
            socket.Dispose();
        }
    }

    private static async Task ReadExactlyAsync(Socket socket, int count)
    {
        var buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = await socket.ReceiveAsync(buffer.AsMemory(offset), SocketFlags.None);
            if (read == 0) throw new IOException("Closed during handshake.");
            offset += read;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        relayListener.Stop();
        publicListener.Stop();
        while (parked.Reader.TryRead(out var socket)) socket.Dispose();
        kcp?.Dispose();
        foreach (var mux in multiplexers) await mux.DisposeAsync();
    }
}
