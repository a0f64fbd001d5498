using System.Collections.Concurrent;
using System.Net;
using Jalvolor.KcpStream;
using LiteNetLib;

namespace Jalvolor.KcpStream.Tests;

/// <summary>
/// Two LiteNetLib managers on loopback, each dispatching received frames to its streams the way
/// the tunnel's acceptors do.
/// </summary>
public sealed class LiteChannelStreamTests : IDisposable
{
    sealed class Side
    {
        public readonly EventBasedNetListener Listener = new();
        public readonly NetManager Manager;
        public readonly ConcurrentDictionary<int, LiteChannelStream> Streams = new();
        public readonly ConcurrentDictionary<int, FlowGate> Gates = new();
        public readonly TaskCompletionSource<NetPeer> Peer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Side()
        {
            Manager = new NetManager(Listener) { ChannelsCount = LnCh.CHANNELS, UnsyncedEvents = true, AutoRecycle = true, DisconnectTimeout = 10000 };
            Listener.ConnectionRequestEvent += request => request.AcceptIfKey("test");
            Listener.PeerConnectedEvent += peer => Peer.TrySetResult(peer);
            Listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                ReadOnlySpan<byte> data = reader.RawData.AsSpan(reader.UserDataOffset, reader.UserDataSize);
                while (Framing.TryParse(data, out var type, out var id, out var payload))
                {
                    if (type == FrameType.Data && Streams.TryGetValue(id, out var s)) s.OnDataFast(payload).AsTask().Wait();
                    else if (type == FrameType.Fin && Streams.TryGetValue(id, out s)) s.OnFin();
                    else if (type == FrameType.Pause && Gates.TryGetValue(id, out var g)) g.Pause();
                    else if (type == FrameType.Resume && Gates.TryGetValue(id, out g)) g.Resume();
                    data = data[(Framing.HeaderSize + payload.Length)..];
                }
            };
        }

        public LiteChannelStream Open(int id, NetPeer peer, LiteChannelStreamLimits? limits = null, Action<int>? closed = null)
        {
            var gate = Gates[id] = new FlowGate();
            return Streams[id] = new LiteChannelStream(id, peer, streamGate: gate, onClosed: closed, limits: limits);
        }
    }

    readonly Side server = new(), client = new();
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));

    async Task<(NetPeer ServerPeer, NetPeer ClientPeer)> ConnectAsync()
    {
        Assert.True(server.Manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        Assert.True(client.Manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        client.Manager.Connect("127.0.0.1", server.Manager.LocalPort, "test");
        return (await server.Peer.Task.WaitAsync(timeout.Token), await client.Peer.Task.WaitAsync(timeout.Token));
    }

    public void Dispose() { client.Manager.Stop(); server.Manager.Stop(); timeout.Dispose(); }

    static async Task<byte[]> ReadToEndAsync(Stream stream, CancellationToken ct)
    {
        var all = new MemoryStream();
        var buffer = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0) all.Write(buffer, 0, n);
        return all.ToArray();
    }

    [Fact]
    public async Task CarriesBytesBothWaysAndHalfCloses()
    {
        var (serverPeer, clientPeer) = await ConnectAsync();
        var closed = new TaskCompletionSource<int>();
        var up = client.Open(7, clientPeer);
        var down = server.Open(7, serverPeer, closed: id => closed.TrySetResult(id));
        var payload = new byte[200_000];
        Random.Shared.NextBytes(payload);
        await up.WriteAsync(payload, timeout.Token);
        up.CloseWrite();
        Assert.False(up.CanWrite);
        await Assert.ThrowsAsync<ObjectDisposedException>(async () => await up.WriteAsync(new byte[1], timeout.Token));
        Assert.Equal(payload, await ReadToEndAsync(down, timeout.Token)); // the Fin arrives after all data
        Assert.False(closed.Task.IsCompleted); // the server side still writes
        await down.WriteAsync("pong"u8.ToArray(), timeout.Token);
        down.CloseWrite();
        Assert.Equal(7, await closed.Task.WaitAsync(timeout.Token));
        Assert.Equal("pong"u8.ToArray(), await ReadToEndAsync(up, timeout.Token));
    }

    [Fact]
    public async Task PausesTheSenderAboveHighWaterAndFailsOnOverflow()
    {
        var (serverPeer, clientPeer) = await ConnectAsync();
        var limits = new LiteChannelStreamLimits(MaxQueuedBytesPerStream: 20_000, StreamHigh: 8_000, StreamLow: 2_000, MaxQueuedPacketsPerChannel: 64);
        var up = client.Open(9, clientPeer);
        var down = server.Open(9, serverPeer, limits);
        await up.WriteAsync(new byte[9_000], timeout.Token);
        while (!client.Gates[9].IsPaused) await Task.Delay(10, timeout.Token);
        // The paused gate holds further writes until the reader drains below the low mark.
        var blocked = up.WriteAsync(new byte[100], timeout.Token).AsTask();
        await Task.Delay(200, timeout.Token);
        Assert.False(blocked.IsCompleted);
        var buffer = new byte[9_000];
        await down.ReadExactlyAsync(buffer, timeout.Token);
        await blocked.WaitAsync(timeout.Token);
        Assert.False(client.Gates[9].IsPaused);
        await down.ReadExactlyAsync(buffer.AsMemory(0, 100), timeout.Token);

        // A peer that ignores Pause overflows the stream: the excess is dropped, buffered data still reads, then the read fails.
        Assert.True(down.OnDataFast(new byte[15_000]).IsCompletedSuccessfully);
        Assert.True(down.OnDataFast(new byte[6_000]).IsCompletedSuccessfully);
        await down.ReadExactlyAsync(new byte[15_000], timeout.Token);
        await Assert.ThrowsAsync<IOException>(async () => await down.ReadAsync(buffer, timeout.Token));
        Assert.Equal(0, down.QueuedBytes);
    }
}
