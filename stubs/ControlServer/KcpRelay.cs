// Stand-in for the tunnel service's KCP relay side of one tunnel (TcpModel V4 or V6): a LiteNetLib
// listener (connection key "ltnt") that the client's KCP acceptor dials (the tunnel's NetManagerPort),
// carrying each visitor as one framed stream (Jalvolor.KcpStream). Listens on loopback only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalvolor.KcpStream;
using LiteNetLib;

namespace ControlServer;

public sealed class KcpRelay : INetEventListener, IDisposable
{
    private readonly NetManager manager;
    private readonly ConcurrentDictionary<int, (LiteChannelStream Stream, FlowGate Gate)> streams = new();
    private readonly FlowGate connectionGate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>V6: each stream starts with the 50-byte visitor identity and the client's verdict byte.</summary>
    private readonly bool handshake;
    private volatile NetPeer? client;
    private int nextStream;

    public KcpRelay(bool handshake)
    {
        this.handshake = handshake;
        manager = new NetManager(this) { ChannelsCount = LnCh.CHANNELS, UnsyncedEvents = true, AutoRecycle = true, DisconnectTimeout = 30000 };
        manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
    }

    /// <summary>The UDP port the client's acceptor dials.</summary>
    public int Port => manager.LocalPort;

    public bool Connected => client?.ConnectionState == ConnectionState.Connected;

    /// <summary>Verdict bytes the client answered V6 streams with.</summary>
    public ConcurrentQueue<byte> Verdicts { get; } = new();

    /// <summary>
    /// Carries one visitor: an Open frame, then (V6) the visitor identity and the verdict, then the
    /// visitor's bytes both ways until either side ends.
    /// </summary>
    public async Task CarryAsync(Socket visitor, CancellationToken token)
    {
        var peer = client ?? throw new IOException("No KCP client connected.");
        var remote = (IPEndPoint)visitor.RemoteEndPoint!;
        int id = Interlocked.Increment(ref nextStream);
        var gate = new FlowGate();
        var stream = new LiteChannelStream(id, peer, connectionGate, gate, null, null, LiteChannelStreamLimits.Server);
        streams[id] = (stream, gate);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            var open = new byte[Framing.HeaderSize];
            Framing.Write(open, FrameType.Open, id, ReadOnlySpan<byte>.Empty);
            peer.Send(open, 0, open.Length, LnCh.PickDataChannel(id), DeliveryMethod.ReliableOrdered);
            if (handshake)
            {
                var identity = new byte[50];
                Encoding.UTF8.GetBytes($"{remote.Address.MapToIPv4()}:{remote.Port}").CopyTo(identity, 0);
                await stream.WriteAsync(identity, linked.Token);
                var verdict = new byte[1];
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                wait.CancelAfter(TimeSpan.FromSeconds(10));
                await stream.ReadExactlyAsync(verdict, wait.Token);
                Verdicts.Enqueue(verdict[0]);
                if (verdict[0] != 1) return;
            }
            using var visitorStream = new NetworkStream(visitor, false);
            var up = visitorStream.CopyToAsync(stream, linked.Token);
            var down = stream.CopyToAsync(visitorStream, linked.Token);
            await Task.WhenAny(up, down);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException or ObjectDisposedException) { }
        finally
        {
            Close(id);
        }
    }

    public void OnConnectionRequest(ConnectionRequest request) => request.AcceptIfKey("ltnt");

    public void OnPeerConnected(NetPeer peer) => client = peer;

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        if (client == peer) client = null;
        foreach (var id in streams.Keys) Close(id);
        connectionGate.Resume();
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }

    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }

    /// <summary>One datagram may hold several frames; id 0 in Pause/Resume means the whole connection.</summary>
    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        var data = reader.RawData.AsSpan(reader.UserDataOffset, reader.UserDataSize);
        while (Framing.TryParse(data, out var type, out var id, out var payload))
        {
            streams.TryGetValue(id, out var entry);
            switch (type)
            {
                case FrameType.Data:
                    if (entry.Stream is not null) _ = entry.Stream.OnDataFast(payload);
                    break;
                case FrameType.Fin:
                    entry.Stream?.OnFin();
                    break;
                case FrameType.Pause:
                    (id == 0 ? connectionGate : entry.Gate)?.Pause();
                    break;
                case FrameType.Resume:
                    (id == 0 ? connectionGate : entry.Gate)?.Resume();
                    break;
            }
            data = data.Slice(Framing.HeaderSize + payload.Length);
        }
    }

    private void Close(int id)
    {
        if (streams.TryRemove(id, out var entry))
        {
            entry.Stream.OnFin();
            entry.Stream.Dispose();
        }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        foreach (var id in streams.Keys) Close(id);
        manager.Stop();
    }
}
