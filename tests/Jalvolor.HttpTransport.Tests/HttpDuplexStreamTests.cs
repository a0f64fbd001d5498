using System.Net;
using System.Net.Sockets;
using HttpTransportGateway;

namespace Jalvolor.HttpTransport.Tests;

/// <summary>HttpDuplexStream against the loopback gateway stand-in, over TLS (HTTP/2 by ALPN).</summary>
public class HttpDuplexStreamTests
{
    [Fact(Timeout = 30000)]
    public async Task DuplexSessionsCarryTcpAndDatagramsAndCloseAtTheGateway()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var gateway = new TransportGateway();
        await gateway.StartAsync();
        var pinned = gateway.Certificate!.GetCertHashString();
        using var http = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == pinned } });
        Assert.Equal(new HttpTransportCapabilities(1, true, true), await HttpDuplexStream.ProbeAsync(http, gateway.Url, cts.Token));

        // TCP: the upload reaches the service, and completing writes is its end of stream.
        var service = new TcpListener(IPAddress.Loopback, 0);
        service.Start();
        int servicePort = ((IPEndPoint)service.LocalEndpoint).Port;
        await using (var tcp = await HttpDuplexStream.ConnectAsync(http, gateway.Url, "tcp", servicePort, cts.Token))
        {
            using var accepted = await service.AcceptTcpClientAsync(cts.Token);
            await tcp.WriteAsync("up"u8.ToArray(), cts.Token);
            await tcp.CompleteWritesAsync(cts.Token);
            var received = new MemoryStream();
            await accepted.GetStream().CopyToAsync(received, cts.Token);
            Assert.Equal("up"u8.ToArray(), received.ToArray());
            await accepted.GetStream().WriteAsync("down"u8.ToArray(), cts.Token);
            accepted.Close();
            var back = new MemoryStream();
            await tcp.CopyToAsync(back, cts.Token);
            Assert.Equal("down"u8.ToArray(), back.ToArray());
        }
        service.Stop();

        // UDP: length-prefixed datagrams in both directions; nothing pending allows the drain; the close is confirmed.
        using var backend = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var udp = await HttpDuplexStream.ConnectAsync(http, gateway.Url, "udp", ((IPEndPoint)backend.Client.LocalEndPoint!).Port, cts.Token);
        Assert.True(udp.UsesDatagramStreaming);
        await DatagramFraming.WriteAsync(udp, "ping"u8.ToArray(), cts.Token);
        var datagram = await backend.ReceiveAsync(cts.Token);
        Assert.Equal("ping"u8.ToArray(), datagram.Buffer);
        await backend.SendAsync("pong"u8.ToArray(), datagram.RemoteEndPoint, cts.Token);
        Assert.Equal("pong"u8.ToArray(), await DatagramFraming.ReadAsync(udp, cts.Token));
        Assert.True(await udp.CanCloseDatagramsAsync(cts.Token));
        await udp.DisposeAsync();
        Assert.True(udp.RemoteCloseConfirmed);
        Assert.Equal([("tcp", servicePort), ("udp", ((IPEndPoint)backend.Client.LocalEndPoint!).Port)], gateway.Opened);
    }
}
