using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalvolor.ProxyProtocol;

namespace Jalvolor.ProxyProtocol.Tests;

public class LoopbackProxyFrontendTests : IDisposable
{
    readonly TcpListener server = new(IPAddress.Loopback, 0);
    readonly LoopbackProxyFrontend frontend;
    readonly int port;
    readonly List<string> log = [];
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));

    public LoopbackProxyFrontendTests()
    {
        server.Start();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        frontend = new LoopbackProxyFrontend(new IPEndPoint(IPAddress.Loopback, port), ((IPEndPoint)server.LocalEndpoint).Port, line => { lock (log) log.Add(line); });
    }

    public void Dispose() { frontend.Dispose(); server.Stop(); timeout.Dispose(); }

    async Task<(IPEndPoint? Origin, bool Known, Socket Accepted, Socket Client)> SendAsync(byte[] header)
    {
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
        await client.SendAsync(header.Concat("hello"u8.ToArray()).ToArray(), timeout.Token);
        var accepted = await server.AcceptSocketAsync(timeout.Token);
        var buffer = new byte[5];
        Assert.Equal(5, await accepted.ReceiveAsync(buffer, timeout.Token));
        Assert.Equal("hello", Encoding.ASCII.GetString(buffer)); // the header is stripped, the payload passes unchanged
        var known = ConnectionOrigin.TryGet((IPEndPoint)accepted.RemoteEndPoint!, (IPEndPoint)accepted.LocalEndPoint!, out var origin);
        await accepted.SendAsync("world"u8.ToArray(), timeout.Token);
        Assert.Equal(5, await client.ReceiveAsync(buffer, timeout.Token));
        return (origin, known, accepted, client);
    }

    [Fact]
    public async Task RecordsOriginsFromV1AndV2Headers()
    {
        var v1 = await SendAsync("PROXY TCP4 203.0.113.7 127.0.0.1 5555 80\r\n"u8.ToArray());
        Assert.True(v1.Known);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.7"), 5555), v1.Origin);
        Assert.False(ConnectionOrigin.TryGet((IPEndPoint)v1.Accepted.RemoteEndPoint!, new IPEndPoint(IPAddress.Loopback, 1), out _));

        byte[] v2 = [0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A, 0x21, 0x21, 0, 36,
            .. IPAddress.Parse("2001:db8::1").GetAddressBytes(), .. IPAddress.IPv6Loopback.GetAddressBytes(), 0x1F, 0x90, 0, 80];
        var six = await SendAsync(v2);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("2001:db8::1"), 8080), six.Origin);

        var unknown = await SendAsync("PROXY UNKNOWN\r\n"u8.ToArray());
        Assert.True(unknown.Known);
        Assert.Null(unknown.Origin);

        // The origin is forgotten once the relayed connection closes.
        var key = (IPEndPoint)v1.Accepted.RemoteEndPoint!;
        v1.Client.Dispose(); v1.Accepted.Dispose();
        for (var i = 0; i < 100 && ConnectionOrigin.TryGet(key, null, out _); i++) await Task.Delay(50);
        Assert.False(ConnectionOrigin.TryGet(key, null, out _));
    }

    [Theory]
    [InlineData("GET / HTTP/1.1\r\n\r\n", "Missing")]
    [InlineData("PROXY TCP4 nonsense 127.0.0.1 1 2\r\n", "Malformed")]
    [InlineData("PROXY TCP6 203.0.113.7 ::1 5555 80\r\n", "Malformed")]
    public async Task ClosesConnectionsWithoutAValidHeader(string header, string status)
    {
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
        await client.SendAsync(Encoding.ASCII.GetBytes(header), timeout.Token);
        Assert.Equal(0, await client.ReceiveAsync(new byte[16], timeout.Token));
        Assert.False(server.Pending());
        lock (log) Assert.Contains(log, line => line.Contains(status));
    }
}
