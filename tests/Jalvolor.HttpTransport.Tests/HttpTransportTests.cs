using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Jalvolor.HttpTransport;

namespace Jalvolor.HttpTransport.Tests;

public class HttpTransportTests
{
    [Fact]
    public void DiscoveryResponseParsesWithProtocolOptions()
    {
        const string json = """
            {"version":1,"servers":[{"host":"a.example","httpTransport":{"url":"https://t.example/x/","version":1,"tcp":true,"udp":false,"mode":"https","fallbackUrls":["https://m.example/"]}},
            {"Host":"b.example","HttpTransport":{"Url":"https://u.example/","Version":2,"Tcp":false,"Udp":true}}]}
            """;
        var discovery = JsonSerializer.Deserialize<HttpTransportDiscoveryResponse>(json, HttpTransportProtocol.JsonOptions)!;
        Assert.Equal(1, discovery.Version);
        Assert.Equal(new HttpTransportEndpoint("https://u.example/", 2, false, true), discovery.Servers[1].HttpTransport);
        var first = discovery.Servers[0].HttpTransport;
        Assert.Equal(("https", "https://m.example/"), (first.Mode, first.FallbackUrls!.Single()));
        // Without fallbacks the list is left out of the written JSON.
        Assert.DoesNotContain("fallbackUrls", JsonSerializer.Serialize(discovery.Servers[1].HttpTransport, HttpTransportProtocol.JsonOptions));
        Assert.Equal(new HttpTransportCapabilities(1, true, false), JsonSerializer.Deserialize<HttpTransportCapabilities>("""{"version":1,"tcp":true,"udp":false}""", HttpTransportProtocol.JsonOptions));
    }

    [Fact]
    public async Task BatchWriterFramesQueuedDatagrams()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var queue = Channel.CreateUnbounded<byte[]>();
        byte[][] sent = [[1, 2, 3], [], new byte[40_000], new byte[40_000]];
        foreach (var datagram in sent) queue.Writer.TryWrite(datagram);
        queue.Writer.Complete();
        var output = new MemoryStream();
        var written = 0;
        await DatagramBatchWriter.WriteAsync(output, queue.Reader, timeout.Token, new SemaphoreSlim(1, 1), n => written += n);
        Assert.Equal(4, written);
        output.Position = 0;
        foreach (var datagram in sent) Assert.Equal(datagram, await DatagramFraming.ReadAsync(output, timeout.Token));
        Assert.Null(await DatagramFraming.ReadAsync(output, timeout.Token));

        var oversized = Channel.CreateUnbounded<byte[]>();
        oversized.Writer.TryWrite(new byte[65_508]);
        await Assert.ThrowsAsync<IOException>(() => DatagramBatchWriter.WriteAsync(new MemoryStream(), oversized.Reader, timeout.Token));
        await Assert.ThrowsAsync<EndOfStreamException>(() => DatagramFraming.ReadAsync(new MemoryStream([0, 0]), timeout.Token));
    }

    [Fact]
    public async Task ReceiveFailureEndsTheProducerOverload()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var output = new MemoryStream();
        var count = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => DatagramBatchWriter.WriteAsync(output,
            _ => ++count <= 2 ? ValueTask.FromResult(new byte[] { (byte)count }) : throw new InvalidOperationException("gone"), timeout.Token));
        output.Position = 0;
        Assert.Equal([1], await DatagramFraming.ReadAsync(output, timeout.Token));
        Assert.Equal([2], await DatagramFraming.ReadAsync(output, timeout.Token));
    }

    [Fact]
    public async Task TunnelStreamCarriesFramedDatagramsOverUdp()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        local.Connect((IPEndPoint)peer.Client.LocalEndPoint!);
        var authorized = true;
        using var stream = new DatagramTunnelStream(local, () => authorized);
        // A frame split across writes becomes one datagram once complete.
        await stream.WriteAsync(new byte[] { 0, 0, 0, 3, 7 }, timeout.Token);
        await stream.WriteAsync(new byte[] { 8, 9 }, timeout.Token);
        var received = await peer.ReceiveAsync(timeout.Token);
        Assert.Equal([7, 8, 9], received.Buffer);
        await peer.SendAsync(new byte[] { 5, 6 }, received.RemoteEndPoint, timeout.Token);
        var buffer = new byte[16];
        var read = await stream.ReadAsync(buffer, timeout.Token);
        Assert.Equal([0, 0, 0, 2, 5, 6], buffer[..read]);
        Assert.False(stream.HasPendingDatagrams);
        await Assert.ThrowsAsync<IOException>(async () => await stream.WriteAsync(new byte[] { 0xFF, 0, 0, 0 }, timeout.Token));
        authorized = false;
        await Assert.ThrowsAsync<IOException>(async () => await stream.ReadAsync(buffer, timeout.Token));
        Assert.False(stream.CanRead);
    }
}
