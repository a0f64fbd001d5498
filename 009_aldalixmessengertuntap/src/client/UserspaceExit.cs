/*
 * Claims IPv4 packets written toward peers whose destination lies outside the configured virtual
 * network, and serves them from this machine. TCP and UDP flows are keyed by four-tuple in
 * concurrent dictionaries, with global and per-peer limits. ICMP echo requests are answered by
 * pinging the target. Start must run first: it fixes the network and MSS, creates the outbox and
 * launches the send and tick loops. Replies go through Emit, either straight to Sender or into the
 * bounded outbox. Flows call back into Remove, ConnectEnded, AddHeld and the counters. Stop
 * cancels the loops and shuts every flow down.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using aldalix.libs;
using aldalix.tun.hook;

namespace aldalix.messenger.tuntap.client;

// Terminating mode: traffic addressed OFF the virtual network is proxied by
// userspace sockets on this machine instead of reaching the kernel.
public sealed class UserspaceExit : IAldalixTunPacketHook, IDisposable
{
    // tcp flow collection
    private readonly ConcurrentDictionary<ExitFlowKey, ExitTcpFlow> tcp = new();
    // udp flow collection
    private readonly ConcurrentDictionary<ExitFlowKey, ExitUdpFlow> udp = new();
    // tcp per peers
    private readonly ConcurrentDictionary<string, int> tcpPerPeer = new();
    // udp per peer
    private readonly ConcurrentDictionary<string, int> udpPerPeer = new();
    /// <summary>
    /// Serializes Start and Stop so that active, stop and outbox are set up or torn down together.
    /// </summary>
    private readonly object gate = new();

    public IExitNetwork Network { get; set; } = new SocketExitNetwork();
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;
    /// <summary>
    /// Checked only when a new TCP flow, UDP flow or ping starts; packets for an existing flow skip
    /// it.
    /// </summary>
    public Func<uint, bool> DestinationFilter { get; set; } = ExitDestinationPolicy.IsInternet;

    private CancellationTokenSource stop;
    private Channel<byte[]> outbox; // Return path queue
    /// <summary>
    /// Read without the lock on the packet path, so it is volatile; Start sets it only after the
    /// outbox exists.
    /// </summary>
    private volatile bool active;

    private uint networkValue, networkMask; // Virtual network, like 10.7.0.0/24
    private int mss = 1340;
    /// <summary>
    /// pendingConnects counts new flows not yet released through ConnectEnded; pingsInFlight counts
    /// running ping tasks.
    /// </summary>
    private int pendingConnects, pingsInFlight;
    /// <summary>
    /// Adjusted through AddHeld; once it exceeds BufferBudget, new TCP flows are refused.
    /// </summary>
    private long totalHeld; // memory budget
    
    // Counters
    private long tcpOpened, tcpRefused, retransmits;
    private long udpOpened, pings;
    private long bytesUp, bytesDown;
    private long droppedPolicy, droppedLimit, droppedFragments, droppedOther, droppedOutbox;
    
    public string Name => nameof(UserspaceExit);
    public AldalixTunPacketHookLevel ReadLevel => AldalixTunPacketHookLevel.Priority;
    public AldalixTunPacketHookLevel WriteLevel => AldalixTunPacketHookLevel.Exend;
    public Func<byte[], ValueTask> Sender { get; set; }
    public bool Inline { get; set; } // Inline: Sender is invoked directly instead of through the outbox
    public bool Active => active; 

    internal long Now => Clock();
    internal int Mss => mss;
    internal bool OverBudget => Volatile.Read(ref totalHeld) > BufferBudget;

    // Configurable values
    public int ConnectTimeoutMilliseconds { get; set; } = 15_000;
    public int IdleTimeoutMilliseconds { get; set; } = 900_000;
    public int UdpIdleMilliseconds { get; set; } = 120_000;
    public int DnsIdleMilliseconds { get; set; } = 30_000;
    public int MaxTcpFlows { get; set; } = 1024;
    public int MaxTcpFlowsPerPeer { get; set; } = 512;
    public int MaxUdpFlows { get; set; } = 1024;
    public int MaxUdpFlowsPerPeer { get; set; } = 256;
    public int MaxPendingConnects { get; set; } = 64;
    public int MaxPingsInFlight { get; set; } = 8;
    /// <summary>
    /// 32 MiB.
    /// </summary>
    public long BufferBudget { get; set; } = 32L << 20;
    public bool AutoTick { get; set; } = true;

    /// <summary>
    /// Does nothing if already active, so a second call keeps the first call's settings.
    /// </summary>
    public void Start(IPAddress own, byte prefix, int maxSegment)
    {
        lock (gate)
        {
            if (active)
                return;
            // MSS is clamped to at least 256.
            mss = Math.Max(256, maxSegment);
            // Prefix 0 needs its own case because C# masks shift counts to five bits, so shifting
            // by 32 would leave all ones instead of zero. Prefixes above 32 are treated as 32.
            networkMask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - Math.Min(prefix, (byte)32));
            networkValue = own.ToValue() & networkMask;
            stop = new CancellationTokenSource();
            // Holds up to 8192 packets. Emit uses TryWrite, so Wait mode never blocks it; a full
            // outbox drops the packet and counts it in droppedOutbox.
            outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8192)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            active = true;
            // In inline mode no send loop runs and Emit calls Sender directly.
            if (!Inline)
                _ = Task.Run(() => SendLoopAsync(outbox.Reader, stop.Token));
            if (AutoTick)
                _ = Task.Run(() => TickLoopAsync(stop.Token));
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            if (!active)
                return;
            active = false;
            // Cancelling ends the send loop, the tick loop and any ping holding this token.
            // Completing the writer makes later Emit calls fail TryWrite and count as dropped.
            stop.Cancel();
            outbox.Writer.TryComplete();
        }
        // Flows are shut down after the lock is released.
        foreach (ExitTcpFlow flow in tcp.Values)
            flow.Shutdown();
        foreach (ExitUdpFlow flow in udp.Values)
            flow.Close();
    }

    public void Dispose() => Stop();

    // Snapshot export
    public UserspaceExitSnapshot Snapshot() => new()
    {
        Active = active,
        TcpFlows = tcp.Count,
        UdpFlows = udp.Count,
        TcpOpened = Interlocked.Read(ref tcpOpened),
        TcpRefused = Interlocked.Read(ref tcpRefused),
        Retransmits = Interlocked.Read(ref retransmits),
        UdpOpened = Interlocked.Read(ref udpOpened),
        Pings = Interlocked.Read(ref pings),
        BytesToInternet = Interlocked.Read(ref bytesUp),
        BytesFromInternet = Interlocked.Read(ref bytesDown),
        DroppedPolicy = Interlocked.Read(ref droppedPolicy),
        DroppedLimit = Interlocked.Read(ref droppedLimit),
        DroppedFragments = Interlocked.Read(ref droppedFragments),
        DroppedOther = Interlocked.Read(ref droppedOther),
        DroppedOutbox = Interlocked.Read(ref droppedOutbox),
        BufferedBytes = Volatile.Read(ref totalHeld)
    };

    internal void CountRefused() => Interlocked.Increment(ref tcpRefused);
    internal void CountRetransmit() => Interlocked.Increment(ref retransmits);
    internal void AddBytesUp(long count) => Interlocked.Add(ref bytesUp, count);
    internal void AddBytesDown(long count) => Interlocked.Add(ref bytesDown, count);
    /// <summary>
    /// delta may be negative when buffered bytes are released.
    /// </summary>
    internal void AddHeld(long delta) => Interlocked.Add(ref totalHeld, delta);
    
    public (AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges) Read(ReadOnlyMemory<byte> packet)
        => default; // Never touches the read side
    /// <summary>
    /// Claims a packet only when active, srcId is non-empty, the packet parses as IPv4 and its
    /// destination is off the virtual network. Every other packet gets the default flag pair and is
    /// not marked HookConsumed.
    /// </summary>
    public ValueTask<(AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges)> WriteAsync(ReadOnlyMemory<byte> packet, uint originDstIp, string srcId)
    {
        ValueTask<(AldalixTunPacketHookFlags err, AldalixTunPacketHookFlags receiver)> inactive
            = ValueTask.FromResult<(AldalixTunPacketHookFlags err, AldalixTunPacketHookFlags receiver)>(default);
        if (!active || string.IsNullOrEmpty(srcId))
            return inactive;
        ReadOnlySpan<byte> span = packet.Span;
        if (!UserspaceIp.TryParse(span, out Ipv4Header header))
            return inactive;
        if ((header.Destination & networkMask) == networkValue)
            return inactive; // Never the own network
        // Once handled, the packet is reported consumed even if Handle then drops it.
        Handle(srcId, span, header);
        return ValueTask.FromResult<(AldalixTunPacketHookFlags err, AldalixTunPacketHookFlags receiver)>(
            (AldalixTunPacketHookFlags.None, AldalixTunPacketHookFlags.HookConsumed));
    }

    private void Handle(string peerId, ReadOnlySpan<byte> packet, in Ipv4Header header)
    {
        // Any fragment, first or later, is counted and discarded.
        if (header.IsFragment)
        {
            Interlocked.Increment(ref droppedFragments);  // No reassembly logic
            return;
        }
        // TryParse guaranteed HeaderLength <= TotalLength <= packet length, so this slice is in
        // range and ignores bytes past TotalLength.
        ReadOnlySpan<byte> payload = packet.Slice(header.HeaderLength, header.TotalLength - header.HeaderLength);
        switch (header.Protocol)
        {
            case UserspaceIp.Tcp:
                HandleTcp(peerId, header, payload);
                break;
            case UserspaceIp.Udp:
                HandleUdp(peerId, header, payload);
                break;
            case UserspaceIp.Icmp:
                HandleIcmp(peerId, header, payload);
                break;
            default:
                Interlocked.Increment(ref droppedOther);
                break;
        }
    }

    // TCP flows
    private void HandleTcp(string peerId, in Ipv4Header ip, ReadOnlySpan<byte> segment)
    {
        if (!UserspaceIp.TryParseTcp(segment, out TcpHeader tcp))
        {
            Interlocked.Increment(ref droppedOther);
            return;
        }
        ReadOnlySpan<byte> data = segment.Slice(tcp.DataOffset);
        ExitFlowKey key = new(ip.Source, tcp.SourcePort, ip.Destination, tcp.DestinationPort);
        // An existing flow receives every segment, including RST, SYN and FIN; the checks below
        // apply only to unknown keys.
        if (this.tcp.TryGetValue(key, out ExitTcpFlow existing))
        {
            existing.OnSegment(tcp, data);
            return;
        }
        // A stray RST is never answered, so the two ends cannot trade resets back and forth.
        if ((tcp.Flags & UserspaceIp.Rst) != 0)
            return;
        // Only a pure SYN (SYN without ACK) may open a flow; any other segment without a flow is
        // reset.
        bool syn = (tcp.Flags & UserspaceIp.Syn) != 0 && (tcp.Flags & UserspaceIp.Ack) == 0;
        if (!syn)
        {
            ResetUnknown(ip, tcp, data.Length);
            return;
        }
        // Port zero on either side, or a filtered destination, is refused with a reset, so the
        // client sees the refusal at once.
        if (tcp.DestinationPort == 0 || tcp.SourcePort == 0 || !DestinationFilter(ip.Destination))
        {
            Interlocked.Increment(ref droppedPolicy);
            ResetUnknown(ip, tcp, data.Length);
            return;
        }
        // Any one of the global flow limit, the per-peer limit, the pending-connect limit or the
        // buffer budget refuses the SYN with a reset.
        if (this.tcp.Count >= MaxTcpFlows
            || tcpPerPeer.GetValueOrDefault(peerId) >= MaxTcpFlowsPerPeer
            || Volatile.Read(ref pendingConnects) >= MaxPendingConnects
            || OverBudget)
        {
            Interlocked.Increment(ref droppedLimit);
            ResetUnknown(ip, tcp, data.Length);
            return;
        }
        ExitTcpFlow flow = new(this, key, peerId);
        // If another thread added the same key first, this SYN is dropped and the new flow object
        // is discarded without Open being called.
        if (!this.tcp.TryAdd(key, flow))
            return;
        tcpPerPeer.AddOrUpdate(peerId, 1, (_, count) => count + 1);
        Interlocked.Increment(ref tcpOpened);
        // Released through ConnectEnded.
        Interlocked.Increment(ref pendingConnects);
        // Only the option bytes between the fixed 20-byte header and the data are passed.
        flow.Open(tcp, segment.Slice(tcp.OptionsOffset, tcp.OptionsLength));
    }

    private void ResetUnknown(in Ipv4Header ip, in TcpHeader header, int dataLength)
    {
        // With ACK set, the reset takes its sequence from the peer's acknowledgement. Otherwise it
        // carries sequence 0 and acknowledges everything the segment occupied.
        if ((header.Flags & UserspaceIp.Ack) != 0)
        {
            // Addresses and ports are swapped so the reset appears to come from the remote host.
            Emit(UserspaceIp.BuildTcp(ip.Destination, ip.Source, header.DestinationPort, header.SourcePort,
                header.Acknowledgement, 0, UserspaceIp.Rst, 0, [], []));
            return;
        }
        // SYN and FIN each occupy one sequence number. A bare SYN at 1000 gives acknowledgement
        // 1001; 10 data bytes plus FIN at 1000 give 1011.
        uint consumed = (uint)(dataLength + ((header.Flags & UserspaceIp.Syn) != 0 ? 1 : 0) + ((header.Flags & UserspaceIp.Fin) != 0 ? 1 : 0));
        Emit(UserspaceIp.BuildTcp(ip.Destination, ip.Source, header.DestinationPort, header.SourcePort,
            0, header.Sequence + consumed, (byte)(UserspaceIp.Rst | UserspaceIp.Ack), 0, [], []));
    }
    
    internal void ConnectEnded() => Interlocked.Decrement(ref pendingConnects);

    internal void Remove(ExitTcpFlow flow)
    {
        // Removal matches key and value together, so a flow already replaced under the same key
        // cannot remove its successor or decrement the count twice.
        if (!tcp.TryRemove(new KeyValuePair<ExitFlowKey, ExitTcpFlow>(flow.Key, flow)))
            return;
        // The per-peer count never goes below zero.
        tcpPerPeer.AddOrUpdate(flow.PeerId, 0, (_, count) => Math.Max(0, count - 1));
    }

    // UDP flows
    private void HandleUdp(string peerId, in Ipv4Header ip, ReadOnlySpan<byte> datagram)
    {
        // Shorter than the 8-byte UDP header.
        if (datagram.Length < 8)
        {
            Interlocked.Increment(ref droppedOther);
            return;
        }
        ushort sourcePort = BinaryPrimitives.ReadUInt16BigEndian(datagram);
        ushort destinationPort = BinaryPrimitives.ReadUInt16BigEndian(datagram[2..]);
        int length = BinaryPrimitives.ReadUInt16BigEndian(datagram[4..]);
        // The UDP length must cover at least the header and fit inside the IP payload; bytes past
        // it are ignored. A source port of zero is accepted.
        if (length < 8 || length > datagram.Length || destinationPort == 0)
        {
            Interlocked.Increment(ref droppedOther);
            return;
        }
        ReadOnlySpan<byte> payload = datagram.Slice(8, length - 8);
        ExitFlowKey key = new(ip.Source, sourcePort, ip.Destination, destinationPort);
        // Existing flows skip the filter and the limits.
        if (udp.TryGetValue(key, out ExitUdpFlow existing))
        {
            existing.Send(payload);
            return;
        }
        if (!DestinationFilter(ip.Destination))
        {
            Interlocked.Increment(ref droppedPolicy);
            return;
        }
        if (udp.Count >= MaxUdpFlows || udpPerPeer.GetValueOrDefault(peerId) >= MaxUdpFlowsPerPeer)
        {
            Interlocked.Increment(ref droppedLimit);
            return;
        }
        IExitDatagram socket;
        try
        {
            // One datagram socket is opened per four-tuple, aimed at the destination address and
            // port. Any failure other than out-of-memory is counted and the packet dropped.
            socket = Network.OpenDatagram(new IPEndPoint(UserspaceIp.ToAddress(ip.Destination), destinationPort));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Interlocked.Increment(ref droppedOther);
            return;
        }
        ExitUdpFlow flow = new(this, key, peerId, socket);
        // Another thread won the race: this socket is disposed, and the payload goes to the
        // winning flow if it still exists.
        if (!udp.TryAdd(key, flow))
        {
            socket.Dispose();
            if (udp.TryGetValue(key, out existing))
                existing.Send(payload);
            return;
        }
        udpPerPeer.AddOrUpdate(peerId, 1, (_, count) => count + 1);
        Interlocked.Increment(ref udpOpened);
        // The flow is started before its first payload is sent.
        flow.Start();
        flow.Send(payload);
    }

    internal void Remove(ExitUdpFlow flow)
    {
        if (!udp.TryRemove(new KeyValuePair<ExitFlowKey, ExitUdpFlow>(flow.Key, flow)))
            return;
        udpPerPeer.AddOrUpdate(flow.PeerId, 0, (_, count) => Math.Max(0, count - 1));
    }

    // ICMP
    // Echo requests are answered by pinging from this host, at most MaxPingsInFlight at a time
    private void HandleIcmp(string peerId, in Ipv4Header ip, ReadOnlySpan<byte> message)
    {
        // Only echo requests (type 8, code 0) with their full 8-byte header are handled. Other
        // ICMP is counted and dropped, and no error reply is generated.
        if (message.Length < 8 || message[0] != 8 || message[1] != 0)
        {
            Interlocked.Increment(ref droppedOther); // No ICMP Error creation.
            return;
        }
        if (!DestinationFilter(ip.Destination))
        {
            Interlocked.Increment(ref droppedPolicy);
            return;
        }
        // Incrementing first and undoing on overflow reserves a slot atomically. With the limit at
        // 8, the ninth concurrent request sees 9, backs out and is dropped.
        if (Interlocked.Increment(ref pingsInFlight) > MaxPingsInFlight)
        {
            Interlocked.Decrement(ref pingsInFlight);
            Interlocked.Increment(ref droppedLimit);
            return;
        }
        ushort identifier = BinaryPrimitives.ReadUInt16BigEndian(message[4..]);
        ushort sequence = BinaryPrimitives.ReadUInt16BigEndian(message[6..]);
        // Copied because a span cannot cross the await; capped at 1400 bytes.
        byte[] data = message.Slice(8, Math.Min(message.Length - 8, 1400)).ToArray();
        uint client = ip.Source;
        uint remote = ip.Destination;
        Interlocked.Increment(ref pings);
        // Uses the current run's token, so Stop cancels pending pings.
        CancellationToken token = stop?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            try
            {
                // A null reply sends nothing back. Otherwise an echo reply (type 0) is sent from
                // remote to the client, reusing its identifier and sequence and carrying the
                // returned bytes.
                byte[] reply = await Network.PingAsync(UserspaceIp.ToAddress(remote), data, 3000, token).ConfigureAwait(false);
                if (reply != null)
                    Emit(UserspaceIp.BuildIcmpEcho(remote, client, 0, identifier, sequence, reply));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
            }
            finally
            {
                // The slot is released whether the ping succeeded, failed or was cancelled.
                Interlocked.Decrement(ref pingsInFlight);
            }
        });
    }

// Outbox - delivery return path
    internal void Emit(byte[] packet)
    {
        // Inline mode invokes Sender on the calling thread; if Sender is null, nothing is sent.
        if (Inline)
        {
            Sender?.Invoke(packet);
            return;
        }
        // outbox is null before the first Start. A null, full or completed channel counts the
        // packet as dropped.
        Channel<byte[]> channel = outbox;
        if (channel == null || !channel.Writer.TryWrite(packet))
            Interlocked.Increment(ref droppedOutbox);
    }

    private async Task SendLoopAsync(ChannelReader<byte[]> reader, CancellationToken token)
    {
        try
        {
            await foreach (byte[] packet in reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                // Sender is read once per packet, so it can be set or changed while the loop runs.
                // While it is null, packets are taken from the queue and discarded.
                Func<byte[], ValueTask> sender = Sender;
                if (sender == null)
                    continue;
                try
                {
                    // A failed send is counted and the loop continues with the next packet.
                    await sender(packet).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    Interlocked.Increment(ref droppedOutbox);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task TickLoopAsync(CancellationToken token)
    {
        using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(25));
        try
        {
            // Ticks every 25 ms until Stop cancels the token.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                Tick();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// With AutoTick off, flows get timer callbacks only when the owner calls this. Every flow in
    /// one pass receives the same now value.
    /// </summary>
    public void Tick()
    {
        long now = Now;
        foreach (ExitTcpFlow flow in tcp.Values)
            flow.OnTick(now);
        foreach (ExitUdpFlow flow in udp.Values)
            flow.OnTick(now);
    }
}
