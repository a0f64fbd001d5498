using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelleLia.Tests;

/// <summary>The VLESS server a pool backend hosts: plain TCP requests and Mux.Cool sessions.</summary>
public class VlessTests
{
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static byte[] Header(Guid user, byte command, int port)
    {
        var header = new List<byte> { 0 };
        header.AddRange(user.ToByteArray(bigEndian: true));
        header.Add(0);
        header.Add(command);
        if (command != 3) header.AddRange(new byte[] { (byte)(port >> 8), (byte)port, 1, 127, 0, 0, 1 });
        return header.ToArray();
    }

    [Fact(Timeout = 30000)]
    public async Task Vless_carries_tcp_udp_and_mux_sessions_to_the_destination()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        int echo = Loopback.StartEcho(cts.Token);
        var user = Guid.NewGuid();
        int port = FreePort();
        var server = new VlessServer.VlessServerBuilder().UseInterface("127.0.0.1").UsePort(port).AddUser(user.ToString()).EnableTcp().EnableUdp().WithVerboseLogging(false).Build();
        _ = server.StartAsync(cts.Token);
        try
        {
            await Loopback.WaitAsync(() => { try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; } catch { return false; } }, TimeSpan.FromSeconds(5));

            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
                var stream = tcp.GetStream();
                await stream.WriteAsync(Header(user, 1, echo).Concat("vless"u8.ToArray()).ToArray(), cts.Token);
                var reply = new byte[2 + 5];
                await stream.ReadExactlyAsync(reply, cts.Token);
                Assert.Equal("vless", Encoding.ASCII.GetString(reply, 2, 5));
            }

            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
                var stream = tcp.GetStream();
                // Mux.Cool "New" frame for session 1 to the echo service, carrying "mux!".
                var metadata = new byte[] { 0, 1, 1, 1, 1, (byte)(echo >> 8), (byte)echo, 1, 127, 0, 0, 1 };
                var frame = new List<byte> { 0, (byte)metadata.Length };
                frame.AddRange(metadata);
                frame.AddRange(new byte[] { 0, 4 });
                frame.AddRange("mux!"u8.ToArray());
                await stream.WriteAsync(Header(user, 3, 0).Concat(frame).ToArray(), cts.Token);
                var response = new byte[2];
                await stream.ReadExactlyAsync(response, cts.Token);
                // The echo comes back as a "Keep" frame of session 1 with the data.
                var length = new byte[2];
                await stream.ReadExactlyAsync(length, cts.Token);
                var back = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(back, cts.Token);
                Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(back));
                Assert.Equal(2, back[2]);
                await stream.ReadExactlyAsync(length, cts.Token);
                var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(data, cts.Token);
                Assert.Equal("mux!", Encoding.ASCII.GetString(data));
            }

            // UDP: length-prefixed datagrams to a UDP service and back.
            using (var echoUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var tcp = new TcpClient())
            {
                _ = Task.Run(async () =>
                {
                    var datagram = await echoUdp.ReceiveAsync(cts.Token);
                    await echoUdp.SendAsync(datagram.Buffer.Reverse().ToArray(), datagram.RemoteEndPoint, cts.Token);
                });
                await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
                var stream = tcp.GetStream();
                var udpPort = ((IPEndPoint)echoUdp.Client.LocalEndPoint!).Port;
                await stream.WriteAsync(Header(user, 2, udpPort).Concat(new byte[] { 0, 3 }).Concat("abc"u8.ToArray()).ToArray(), cts.Token);
                var reply = new byte[2 + 2 + 3];
                await stream.ReadExactlyAsync(reply, cts.Token);
                Assert.Equal(3, BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2)));
                Assert.Equal("cba", Encoding.ASCII.GetString(reply, 4, 3));
            }

            // Mux UDP: a New frame with no first datagram, then the datagram in a Keep frame.
            using (var echoUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var tcp = new TcpClient())
            {
                _ = Task.Run(async () =>
                {
                    var datagram = await echoUdp.ReceiveAsync(cts.Token);
                    await echoUdp.SendAsync(datagram.Buffer.Reverse().ToArray(), datagram.RemoteEndPoint, cts.Token);
                });
                await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
                var stream = tcp.GetStream();
                var udpPort = ((IPEndPoint)echoUdp.Client.LocalEndPoint!).Port;
                byte[] frames = [0, 12, 0, 2, 1, 0, 2, (byte)(udpPort >> 8), (byte)udpPort, 1, 127, 0, 0, 1, 0, 4, 0, 2, 2, 1, 0, 3, .. "abc"u8];
                await stream.WriteAsync(Header(user, 3, 0).Concat(frames).ToArray(), cts.Token);
                var length = new byte[2];
                await stream.ReadExactlyAsync(length, cts.Token); // the response header
                await stream.ReadExactlyAsync(length, cts.Token);
                await stream.ReadExactlyAsync(new byte[BinaryPrimitives.ReadUInt16BigEndian(length)], cts.Token);
                await stream.ReadExactlyAsync(length, cts.Token);
                var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(data, cts.Token);
                Assert.Equal("cba", Encoding.ASCII.GetString(data));
            }

            // An unknown user is refused before any destination is opened.
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
                var stream = tcp.GetStream();
                await stream.WriteAsync(Header(Guid.NewGuid(), 1, echo), cts.Token);
                Assert.Equal(0, await stream.ReadAsync(new byte[2], cts.Token));
            }
        }
        finally
        {
            server.Stop();
        }
    }
}
