using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace aldalix.messenger.tuntap.client;

/// <summary>One TCP client flow terminated by the exit.  It has its own state machine and its own two tasks: a
/// writer towards the upstream and a pump from it.  The two directions share nothing but the same 4-tuple, and the
/// upstream can be slower or faster than the tunnel towards the exit.  A single lock guards the state (sequence
/// numbers, retransmit queue, window).  The input task, the writer, the pump and the retransmit timer all read and
/// write it, and every critical section is short.  The upstream I/O takes place outside the lock, through the queue
/// to the writer.  Every payload and retransmit copy goes through memory accounting.  Once the memory budget is
/// crossed, new data is refused and the client keeps it in its send queue.</summary>
internal sealed class ExitTcpFlow
{
    /// <summary>Bytes of client data accepted but not yet written to the upstream, out-of-order data included; the
    /// advertised window is what is left of it.</summary>
    const int ReceiveBufferMax = 131072;
    /// <summary>Bytes of out-of-order data held per flow.</summary>
    const int OutOfOrderMax = 65536;
    /// <summary>Bytes in flight on the tunnel towards the client at the most.</summary>
    const int MaxInflight = 262144;
    /// <summary>Window shift advertised by us in the SYN+ACK.</summary>
    const int OurWindowScale = 4;
    /// <summary>
    /// Counts the first send too, so a data segment goes out at most ten times before OnTick aborts
    /// the flow.
    /// </summary>
    const int MaxRetransmits = 10;
    /// <summary>SYN+ACK is given up on sooner than data segments.</summary>
    const int MaxSynAckTransmissions = 5;
    /// <summary>
    /// Milliseconds. Backoff doubles the timeout up to the cap: 1000, 2000, 4000, 8000, 8000.
    /// </summary>
    const long InitialRto = 1000, MinRto = 250, MaxRto = 8000;

    readonly UserspaceExit owner;
    /// <summary>
    /// Guards every mutable field below. The upstream writes and reads run outside it.
    /// </summary>
    readonly object gate = new();
    readonly System.Threading.CancellationTokenSource cts = new();

    public ExitFlowKey Key { get; }
    public string PeerId { get; }

    // sequences on our side: the data we send goes from isn+1, whereby isn is the sequence number of our SYN+ACK
    uint isn, sndUna, sndNxt;
    /// <summary>
    /// The client's SYN takes one sequence number, so rcvNxt starts at irs + 1.
    /// </summary>
    uint irs, rcvNxt;
    IExitStream? upstream;
    TaskCompletionSource? windowOpen;   // awakens the pump when it waits for window space

    int mss;
    bool windowScaling;
    int peerScale;
    long peerWindow;                    // client's last advertised window, in bytes

    bool connected, handshakeDone, closed;
    bool clientFin, upstreamEof, finSent, finAcked, upstreamShutdown;

    // congestion control (RFC 5681: slow start, congestion avoidance, fast retransmit after three duplicate ACKs)
    int cwnd, ssthresh, dupAcks;
    /// <summary>
    /// sndNxt when fast recovery began; an ACK at or beyond it ends recovery.
    /// </summary>
    uint recover;
    bool inRecovery;
    long smoothedRtt = -1, rttVariation, rto = InitialRto;
    readonly List<Segment> unacked = new();

    // receive side
    int bufferedUp;                     // bytes in toUpstream not yet written to the upstream
    int oooBytes;
    /// <summary>
    /// Wraparound order is consistent only while all keys lie within 2^31 of each other. The rcvNxt
    /// + ReceiveBufferMax bound on insertion keeps them well inside that.
    /// </summary>
    readonly SortedList<uint, byte[]> outOfOrder = new(Comparer<uint>.Create(
        static (a, b) => a == b ? 0 : Seq.Lt(a, b) ? -1 : 1));
    readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> toUpstream = new();
    /// <summary>
    /// One release per enqueued chunk plus the FIN and close wake-ups. The writer drains the whole
    /// queue per wake, so surplus counts only cause empty passes.
    /// </summary>
    readonly SemaphoreSlim upstreamSignal = new(0, int.MaxValue);

    // memory accounting which this flow holds; only ever read and written under gate
    long held;
    /// <summary>
    /// Free space carried by the last emitted segment; the writer uses it to decide whether a
    /// reopened window needs its own ACK.
    /// </summary>
    long lastAdvertisedFree;
    int ackOwed;
    /// <summary>
    /// ackDue is when a single owed ACK is sent by OnTick, 20 ms after the segment.
    /// </summary>
    long ackDue, lastActivity, createdAt, nextProbe, lastWake;

    public ExitTcpFlow(UserspaceExit owner, ExitFlowKey key, string peerId)
    {
        this.owner = owner;
        Key = key;
        PeerId = peerId;
    }

    /// <summary>Takes the SYN from the router and starts the connect to the upstream; the SYN+ACK follows once the
    /// connect has succeeded.</summary>
    public void Open(in TcpHeader syn, ReadOnlySpan<byte> options)
    {
        UserspaceIp.ParseSynOptions(options, out var clientMss, out var clientWindowScale);
        lock (gate)
        {
            createdAt = lastActivity = owner.Now;
            irs = syn.Sequence;
            rcvNxt = irs + 1;
            // The client's MSS, or 536 when it sent none, capped by owner.Mss and never below 256.
            // Client 1460 with owner.Mss 1380 gives 1380.
            mss = Math.Max(256, Math.Min(clientMss > 0 ? clientMss : 536, owner.Mss));
            // A negative scale means the client sent no window-scale option; scaling then stays
            // off in both directions.
            windowScaling = clientWindowScale >= 0;
            peerScale = Math.Max(0, clientWindowScale);
            peerWindow = syn.Window;
            // Initial sequence from a cryptographic generator, so it cannot be predicted from
            // other flows.
            Span<byte> random = stackalloc byte[4];
            System.Security.Cryptography.RandomNumberGenerator.Fill(random);
            isn = BitConverter.ToUInt32(random);
            sndUna = sndNxt = isn;
            cwnd = Math.Min(MaxRetransmits * mss, 10 * mss);    // RFC 6928
            ssthresh = MaxInflight;
        }
        // Not awaited; ConnectAsync handles its own failures.
        _ = Task.Run(ConnectAsync);
    }

    async Task ConnectAsync()
    {
        IExitStream? connected = null;
        try
        {
            // Either the connect timeout or closing the flow cancels the connect.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            timeout.CancelAfter(owner.ConnectTimeoutMilliseconds);
            connected = await owner.Network.ConnectAsync(
                new IPEndPoint(UserspaceIp.ToAddress(Key.RemoteIp), Key.RemotePort),
                timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            lock (gate)
            {
                // The flow may have closed during the connect (client RST or OnTick); then nothing
                // is sent.
                if (closed) return;
                owner.CountRefused();
                // refusal as RST and then away with it (the client sees "connection refused" immediately instead of
                // having to let a SYN time out)
                owner.Emit(UserspaceIp.BuildTcp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
                    0, irs + 1, UserspaceIp.Rst | UserspaceIp.Ack, 0, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty));
                Close(graceful: false);
                return;
            }
        }
        finally { owner.ConnectEnded(); }

        lock (gate)
        {
            // Closed while connecting: nothing else holds the new connection, so it is disposed
            // here.
            if (closed)
            {
                connected?.Dispose();
                return;
            }
            upstream = connected;
            this.connected = true;
            sndNxt = isn + 1;   // SYN occupies isn
            // MSS option (kind 2, length 4, big-endian value) and, only if the client offered
            // scaling, NOP plus window scale (kind 3, length 3, shift). MSS 1380 is sent as 0x05,
            // 0x64.
            var synOptions = windowScaling
                ? new byte[] { 2, 4, (byte)(mss >> 8), (byte)mss, 1, 3, 3, OurWindowScale }
                : new byte[] { 2, 4, (byte)(mss >> 8), (byte)mss };
            var synSegment = new Segment { Sequence = isn, Syn = true, Options = synOptions };
            // Queued like data so OnTick retransmits it; the handshake ACK removes it since its
            // End is isn + 1.
            unacked.Add(synSegment);
            Transmit(synSegment);
            // The writer starts only after upstream is set.
            _ = Task.Run(WriterLoopAsync);
        }
    }

    /// <summary>Segment from the router.</summary>
    public void OnSegment(in TcpHeader header, ReadOnlySpan<byte> data)
    {
        lock (gate)
        {
            if (closed) return;
            lastActivity = owner.Now;
            if ((header.Flags & UserspaceIp.Rst) != 0)
            {
                Close(graceful: false);
                return;
            }
            if (!connected) return;     // client data before the upstream connect completed: the client retransmits

            if ((header.Flags & UserspaceIp.Syn) != 0)
            {
                // retransmitted SYN: the client did not get our SYN+ACK; repeat it while the handshake is open
                if (!handshakeDone && unacked.Count > 0 && unacked[0].Syn)
                    Retransmit(unacked[0]);
                return;
            }

            if ((header.Flags & UserspaceIp.Ack) != 0)
            {
                ProcessAck(in header, data.Length);
                if (closed) return;
            }

            if (!handshakeDone) return;     // data/FIN before the handshake's final ACK: discard, the client will retransmit
            ProcessData(in header, data);
            if (closed) return;
            MaybeFinishClose();
            // wake the pump: the segment may have opened the window
            windowOpen?.TrySetResult();
        }
    }

    void ProcessAck(in TcpHeader header, int dataLength)
    {
        var acknowledgement = header.Acknowledgement;
        if (Seq.Gt(acknowledgement, sndNxt)) { SendAck(); return; }   // ACK for what we have not sent (plausibility check)

        var finishedHandshake = false;
        if (!handshakeDone)
        {
            // During the handshake only an ACK of exactly the SYN counts; anything else is ignored
            // without a reply.
            if (acknowledgement != isn + 1) return;
            handshakeDone = true;
            finishedHandshake = true;
            peerWindow = header.Window << peerScale;
            // handshakeDone is set only here, so the pump starts once per flow.
            _ = Task.Run(PumpAsync);
        }

        var oldPeerWindow = peerWindow;
        // The client's shift applies only when scaling was negotiated: Window 1000 with peerScale
        // 4 gives 16000 bytes.
        peerWindow = (long)header.Window << (windowScaling ? peerScale : 0);
        // A changed window disqualifies the ACK as a duplicate.
        var windowGrew = peerWindow != oldPeerWindow;

        if (Seq.Gt(acknowledgement, sndUna))
        {
            // Modulo 2^32, so correct across wraparound; positive because of the check above.
            var acked = (int)(acknowledgement - sndUna);
            long sampleMilliseconds = -1;
            while (unacked.Count > 0 && Seq.Le(unacked[0].End, acknowledgement))
            {
                var segment = unacked[0];
                unacked.RemoveAt(0);
                Adjust(-segment.Data.Length);
                if (segment.Transmissions == 1 && sampleMilliseconds < 0)
                    sampleMilliseconds = owner.Now - segment.SentAt;    // Karn: no sample from retransmitted segments
                if (segment.Fin) finAcked = true;
            }
            if (unacked.Count > 0 && Seq.Gt(acknowledgement, unacked[0].Sequence))
            {
                // ACK in the middle of a segment: the acknowledged part is cut off
                var segment = unacked[0];
                var cut = (int)(acknowledgement - segment.Sequence);
                // If all data is acked but the FIN is not, cut equals the data length and the
                // segment keeps only its FIN.
                if (cut > 0 && cut <= segment.Data.Length)
                {
                    Adjust(-cut);
                    segment.Data = segment.Data[cut..];
                    segment.Sequence = acknowledgement;
                }
            }
            sndUna = acknowledgement;
            dupAcks = 0;

            if (sampleMilliseconds >= 0)
                UpdateRtt(sampleMilliseconds);
            // RTO = SRTT + 4·RTTVAR within 250..8000 ms; an advancing ACK recomputes it and so
            // undoes backoff. SRTT 100 with RTTVAR 50 gives 300 ms.
            rto = smoothedRtt >= 0 ? Math.Clamp(smoothedRtt + 4 * rttVariation, MinRto, MaxRto) : InitialRto;

            if (inRecovery)
            {
                if (Seq.Ge(acknowledgement, recover))
                {
                    inRecovery = false;
                    // Deflates the window inflated during recovery, but to no less than two
                    // segments.
                    cwnd = Math.Max(ssthresh, 2 * mss);
                }
                else if (unacked.Count > 0)
                {
                    Retransmit(unacked[0]);    // partial ACK: repair the next gap straight away
                }
            }
            else if (!finishedHandshake)
            {
                cwnd = cwnd < ssthresh
                    ? cwnd + Math.Min(acked, mss)                                       // slow start
                    : cwnd + Math.Max(1, mss * mss / Math.Max(cwnd, 1));                // congestion avoidance
            }
            cwnd = Math.Min(cwnd, MaxInflight);
            windowOpen?.TrySetResult();
        }
        else if (acknowledgement == sndUna && unacked.Count > 0 && dataLength == 0 && !windowGrew
            && (header.Flags & (UserspaceIp.Syn | UserspaceIp.Fin)) == 0)
        {
            dupAcks++;
            if (dupAcks == 3 && !inRecovery)
            {
                // 40000 bytes in flight with MSS 1000 give ssthresh 20000 and cwnd 23000, three
                // segments having left the network.
                var flightSize = (int)(sndNxt - sndUna);
                ssthresh = Math.Max(flightSize / 2, 2 * mss);
                cwnd = ssthresh + 3 * mss;
                recover = sndNxt;
                inRecovery = true;
                Retransmit(unacked[0]);
            }
            else if (inRecovery)
            {
                cwnd = Math.Min(cwnd + mss, MaxInflight);   // inflating window (RFC 5681)
            }
        }

        if (windowGrew)
            windowOpen?.TrySetResult();
    }

    void UpdateRtt(long sampleMilliseconds)
    {
        if (smoothedRtt < 0)
        {
            // First sample R: SRTT = R, RTTVAR = R/2. R = 200 gives an RTO of 600 ms.
            smoothedRtt = sampleMilliseconds;
            rttVariation = sampleMilliseconds / 2;
        }
        else
        {
            // RTTVAR first, because it must use the previous SRTT.
            rttVariation = (3 * rttVariation + Math.Abs(smoothedRtt - sampleMilliseconds)) / 4;
            smoothedRtt = (7 * smoothedRtt + sampleMilliseconds) / 8;
        }
    }

    void ProcessData(in TcpHeader header, ReadOnlySpan<byte> payload)
    {
        var sequence = header.Sequence;
        var fin = (header.Flags & UserspaceIp.Fin) != 0;

        if (payload.Length == 0 && !fin)
        {
            // keepalive probe: below the window is answered with an acknowledgement of what we have
            if (Seq.Lt(sequence, rcvNxt)) SendAck();
            return;
        }

        if (Seq.Lt(sequence, rcvNxt))
        {
            // retransmitted data that partially overlaps what has been accepted: only the new part counts
            var overlap = rcvNxt - sequence;
            if (overlap >= payload.Length)
            {
                // A FIN right at rcvNxt is new even when its data is all duplicate: sequence 100,
                // 50 bytes, rcvNxt 150.
                if (!fin || sequence + (uint)payload.Length != rcvNxt) { SendAck(); return; }   // nothing new: fresh acknowledgement
                payload = default;      // only the FIN is new
            }
            else payload = payload[(int)overlap..];
            sequence = rcvNxt;
        }

        if (sequence == rcvNxt)
        {
            var hadOutOfOrder = outOfOrder.Count > 0;
            var accepted = payload.Length > 0 ? AcceptInOrder(payload) : 0;
            if (accepted > 0)
            {
                DrainOutOfOrder();
                // Counts in-order segments not yet acknowledged. A second one is acknowledged at
                // once, a lone one by OnTick after 20 ms. Every emitted segment clears it.
                ackOwed++;
                if (hadOutOfOrder) SendAck();    // hole filled: the sender's recovery wants the acknowledgement now
            }
            if (accepted < payload.Length)
            {
                SendAck();    // memory budget or receive buffer full: acknowledge at once, the client holds the rest
                // Returning here also leaves any FIN unconsumed; it comes again with the refused
                // data.
                return;
            }
            if (fin && !clientFin)
            {
                // The FIN takes one sequence number.
                rcvNxt++;
                clientFin = true;
                upstreamSignal.Release();    // writer shuts the side down once toUpstream is empty
                SendAck();                   // the FIN is acknowledged straight away
            }
            else if (ackOwed >= 2) SendAck();
            else if (ackOwed == 1) ackDue = owner.Now + 20;
            return;
        }

        // beyond sequence: out of order — buffered if legitimate and room is there, in any case (again)
        // acknowledged, which is what lets a duplicate-ACK recovery happen at all
        if (payload.Length > 0 && Seq.Lt(sequence, rcvNxt + ReceiveBufferMax)
            && oooBytes + payload.Length <= OutOfOrderMax && !outOfOrder.ContainsKey(sequence))
        {
            // Copied because the span is only valid during this call. A second segment with the
            // same start is dropped even if longer.
            outOfOrder[sequence] = payload.ToArray();
            oooBytes += payload.Length;
            Adjust(payload.Length);
        }
        SendAck();
    }

    /// <summary>Accepts as much contiguous data as fits into the accounted budget and the bounded receive buffer;
    /// the rest is refused and the client holds it.</summary>
    int AcceptInOrder(ReadOnlySpan<byte> data)
    {
        // Out-of-order data is not checked against bufferedUp, so the sum can exceed
        // ReceiveBufferMax and roomRaw go negative; Max clamps it.
        var roomRaw = owner.OverBudget ? 0 : ReceiveBufferMax - bufferedUp - oooBytes;
        var room = Math.Max(0, roomRaw);
        var accepted = Math.Min(room, data.Length);
        if (accepted <= 0) return 0;
        // The writer releases bufferedUp and the accounting by this chunk's length once it is
        // written.
        toUpstream.Enqueue(data[..accepted].ToArray());
        bufferedUp += accepted;
        Adjust(accepted);
        rcvNxt += (uint)accepted;
        owner.AddBytesUp(accepted);
        upstreamSignal.Release();
        return accepted;
    }

    void DrainOutOfOrder()
    {
        while (outOfOrder.Count > 0)
        {
            var sequence = outOfOrder.Keys[0];
            // Keys are in sequence order, so the first gap ends the drain.
            if (Seq.Gt(sequence, rcvNxt)) break;
            var data = outOfOrder.Values[0];
            outOfOrder.RemoveAt(0);
            oooBytes -= data.Length;
            Adjust(-data.Length);
            // Later in-order data may have overtaken a stored segment; only its new tail is used,
            // and a fully covered one is dropped.
            if (Seq.Lt(sequence, rcvNxt))
            {
                var overlap = rcvNxt - sequence;
                if (overlap >= data.Length) continue;
                data = data[(int)overlap..];
            }
            // A partial accept drops the remainder; it is not acknowledged, so the client
            // retransmits it.
            AcceptInOrder(data);
        }
    }

    /// <summary>Forwards client data to the upstream and after the client's FIN shuts the upstream's send side down —
    /// only after the queue has drained, so that no data is cut off by the shutdown.</summary>
    async Task WriterLoopAsync()
    {
        try
        {
            while (true)
            {
                await upstreamSignal.WaitAsync(cts.Token).ConfigureAwait(false);
                while (toUpstream.TryDequeue(out var chunk))
                {
                    // Written outside gate so a slow upstream does not stall input; the accounting
                    // is released only after the write completes.
                    await upstream!.WriteAsync(chunk, cts.Token).ConfigureAwait(false);
                    lock (gate)
                    {
                        if (closed) return;
                        // Queued bytes count until written, so the advertised window reopens only
                        // as the upstream drains. With MSS 1380, an ACK goes out when under 2760
                        // was advertised and at least 5520 is now free.
                        bufferedUp -= chunk.Length;
                        Adjust(-chunk.Length);
                        // window reopening: a client parked on our small window learns of the free space through
                        // one of these ACKs
                        if (lastAdvertisedFree < 2L * mss && FreeWindow() >= Math.Min(ReceiveBufferMax / 2, 4L * mss))
                            SendAck();
                    }
                }
                lock (gate)
                {
                    if (closed) return;
                    // Shut down once, after the FIN and an empty queue; the final close is left to
                    // MaybeFinishClose.
                    if (clientFin && toUpstream.IsEmpty && !upstreamShutdown)
                    {
                        upstreamShutdown = true;
                        upstream!.ShutdownSend();
                        MaybeFinishClose();
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failed write resets the client's flow.
            lock (gate) Abort();
        }
    }

    /// <summary>Pulls the upstream in, packets it into MSS-sized segments as long as the congestion window and the
    /// peer's window allow, otherwise waits for an opening window.</summary>
    async Task PumpAsync()
    {
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16384);
        try
        {
            while (true)
            {
                Task? wait = null;
                int room;
                lock (gate)
                {
                    if (closed || upstreamEof) return;
                    room = SendRoom();
                    if (room <= 0)
                    {
                        // A fresh source per wait. RunContinuationsAsynchronously keeps the pump
                        // from resuming inside gate on the thread that signals it.
                        windowOpen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        wait = windowOpen.Task;
                    }
                }
                if (wait is not null)
                {
                    // Woken by ACKs, window changes, close, or OnTick every MinRto.
                    await wait.ConfigureAwait(false);
                    continue;
                }

                int read;
                // Reads at most room bytes, so whatever is read can be sent at once.
                try { read = await upstream!.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, room)), cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    lock (gate) Abort();
                    return;
                }

                lock (gate)
                {
                    // Closed during the read: the bytes read are dropped.
                    if (closed) return;
                    if (read == 0)
                    {
                        upstreamEof = true;
                        SendFin();
                        MaybeFinishClose();
                        return;
                    }
                    SendData(buffer, read);
                }
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>How much more may be packeted and sent now: neither the congestion window, nor the peer's window, nor
    /// the cap on the tunnel are to be exceeded.</summary>
    int SendRoom()
    {
        if (owner.OverBudget) return 0;
        // Unsigned difference; includes the sequence numbers of the SYN and FIN.
        long inflight = sndNxt - sndUna;
        var allowed = Math.Min(Math.Min((long)cwnd, peerWindow), MaxInflight);
        var room = allowed - inflight;
        if (room <= 0) return 0;
        // SWS avoidance (RFC 1122 4.2.3.4): only send a segment which is (nearly) MSS-sized or which
        // empties the window — otherwise wait for an ACK and send the bigger segment then
        if (room < Math.Min(mss, allowed) && inflight > 0) return 0;
        return (int)Math.Min(room, int.MaxValue);
    }

    void SendData(byte[] buffer, int count)
    {
        var offset = 0;
        while (offset < count)
        {
            // A 4000-byte read with MSS 1380 gives segments of 1380, 1380 and 1240.
            var piece = Math.Min(mss, count - offset);
            var segment = new Segment { Sequence = sndNxt, Data = buffer.AsSpan(offset, piece).ToArray() };
            sndNxt += (uint)piece;
            unacked.Add(segment);
            Adjust(piece);
            Transmit(segment);
            offset += piece;
        }
        owner.AddBytesDown(count);
    }

    void SendFin()
    {
        if (finSent) return;
        finSent = true;
        var segment = new Segment { Sequence = sndNxt, Fin = true };
        sndNxt++;
        unacked.Add(segment);
        Transmit(segment);
    }

    /// <summary>Free receive space in bytes; zero while the memory budget is exceeded.</summary>
    long FreeWindow()
        => owner.OverBudget ? 0 : Math.Max(0, ReceiveBufferMax - bufferedUp - oooBytes);

    /// <summary>The advertised window; unscaled in the SYN+ACK and when the client offered no window scaling.</summary>
    ushort Window(bool scaled)
    {
        var free = FreeWindow();
        lastAdvertisedFree = free;
        // The scaled value is free >> 4, so 131072 free is sent as 8192; the unscaled value caps
        // at 65535.
        return scaled && windowScaling
            ? (ushort)Math.Min(free >> OurWindowScale, 0xFFFF)
            : (ushort)Math.Min(free, 0xFFFF);
    }

    void Transmit(Segment segment)
    {
        // Every segment, the SYN+ACK included, acknowledges rcvNxt.
        byte flags = UserspaceIp.Ack;
        if (segment.Syn) flags |= UserspaceIp.Syn;
        if (segment.Fin) flags |= UserspaceIp.Fin;
        if (segment.Data.Length > 0) flags |= UserspaceIp.Psh;
        // Resetting SentAt restarts the timeout for this segment; Transmissions feeds Karn's rule
        // and the give-up limit.
        segment.SentAt = owner.Now;
        if (segment.Transmissions > 0) owner.CountRetransmit();
        segment.Transmissions++;
        owner.Emit(UserspaceIp.BuildTcp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
            segment.Sequence, rcvNxt, flags, Window(scaled: !segment.Syn), segment.Options, segment.Data));
        // The segment carries rcvNxt, so it settles any delayed ACK.
        ackOwed = 0;
    }

    void Retransmit(Segment segment) => Transmit(segment);

    void SendAck()
    {
        owner.Emit(UserspaceIp.BuildTcp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
            sndNxt, rcvNxt, UserspaceIp.Ack, Window(scaled: true), ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty));
        ackOwed = 0;
    }

    /// <summary>Zero-window probe: an empty segment one below the next sequence number, so that the client answers
    /// with an ACK that announces its window again.</summary>
    void SendProbe()
    {
        owner.Emit(UserspaceIp.BuildTcp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
            sndNxt - 1, rcvNxt, UserspaceIp.Ack, Window(scaled: true), ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty));
    }

    void SendReset()
    {
        owner.Emit(UserspaceIp.BuildTcp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
            sndNxt, rcvNxt, UserspaceIp.Rst | UserspaceIp.Ack, 0, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty));
    }

    /// <summary>Timer: retransmit timeout with exponential backoff (→ give up), delayed acknowledgement due, idle
    /// timeout, zero-window probe.</summary>
    public void OnTick(long now)
    {
        lock (gate)
        {
            if (closed) return;
            if (!connected)
            {
                // waiting for the upstream connect; give up a while after its timeout
                if (now - createdAt > owner.ConnectTimeoutMilliseconds + 5000) Close(graceful: false);
                return;
            }

            // 30 s until the handshake completes, then the configured idle timeout.
            if (now - lastActivity > (handshakeDone ? owner.IdleTimeoutMilliseconds : 30000))
            {
                Abort();
                return;
            }

            // only the oldest unacknowledged segment is retransmitted; the rest follows once (cumulative)
            // acknowledgements catch up — no SACK
            if (unacked.Count > 0)
            {
                var segment = unacked[0];
                if (now - segment.SentAt >= rto)
                {
                    // The count includes the first send.
                    if (segment.Transmissions >= (segment.Syn ? MaxSynAckTransmissions : MaxRetransmits)) { Abort(); return; }
                    // Timeout loss: half the flight as threshold (at least two segments) and a
                    // one-segment window.
                    ssthresh = Math.Max((int)(sndNxt - sndUna) / 2, 2 * mss);
                    cwnd = mss;
                    dupAcks = 0;
                    inRecovery = false;
                    Retransmit(segment);
                    // Backoff; the next advancing ACK recomputes rto.
                    rto = Math.Min(rto * 2, MaxRto);
                }
            }

            if (ackOwed > 0 && now >= ackDue) SendAck();

            // Only while nothing is in flight; unacked data is covered by the retransmit timer.
            if (handshakeDone && peerWindow == 0 && unacked.Count == 0 && !upstreamEof && now >= nextProbe)
            {
                // At most one probe per InitialRto.
                nextProbe = now + InitialRto;
                SendProbe();
            }

            // periodic wake-up of a waiting pump, in case no ACK arrives to do it
            if (windowOpen is not null && now - lastWake >= MinRto)
            {
                lastWake = now;
                windowOpen.TrySetResult();
            }
        }
    }

    /// <summary>Graceful close once the client's FIN has arrived, our FIN has been acknowledged and all client data
    /// has been handed to the upstream.</summary>
    void MaybeFinishClose()
    {
        if (closed || !clientFin || !finSent || !finAcked || !toUpstream.IsEmpty || !upstreamShutdown) return;
        Close(graceful: true);
    }

    void Abort()
    {
        if (closed) return;
        if (connected) SendReset();
        Close(graceful: false);
    }

    /// <summary>Ends the flow: the upstream connection is released, queues are emptied, the accounted memory is
    /// returned and the flow gets removed from the exit's table.</summary>
    void Close(bool graceful)
    {
        if (closed) return;
        // Set first so that calls made while closing return early.
        closed = true;
        // Cancels the connect, the writer's wait and the pump's read.
        cts.Cancel();
        try
        {
            if (graceful) upstream?.Dispose();
            else upstream?.Abort();
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        // held is this flow's whole share of the exit's total, so this returns all of it.
        Adjust(-held);
        unacked.Clear();
        outOfOrder.Clear();
        while (toUpstream.TryDequeue(out _)) { }
        windowOpen?.TrySetResult();
        // Wakes the pump and the writer so they see closed and stop.
        upstreamSignal.Release();
        owner.Remove(this);
    }

    public void Shutdown()
    {
        lock (gate)
        {
            if (closed) return;
            Close(graceful: false);
        }
    }

    /// <summary>
    /// Only under gate: held and the owner's total must move together.
    /// </summary>
    void Adjust(long delta)
    {
        held += delta;
        owner.AddHeld(delta);
    }

    sealed class Segment
    {
        public uint Sequence;
        public byte[] Data = Array.Empty<byte>();   // without payload for SYN/FIN segments
        public bool Syn, Fin;
        public byte[] Options = Array.Empty<byte>();
        public long SentAt;
        public int Transmissions;
        /// <summary>
        /// SYN and FIN take one sequence number each: sequence 1000 with 500 bytes and FIN ends at
        /// 1501.
        /// </summary>
        public uint End => Sequence + (uint)Data.Length + (Syn ? 1u : 0) + (Fin ? 1u : 0);
    }
}

/// <summary>One UDP client flow terminated by the exit: each datagram is sent to the upstream individually and every
/// reply is emitted back to the client; flows expire after an idle time, which is separate for DNS (port 53).</summary>
internal sealed class ExitUdpFlow
{
    readonly UserspaceExit owner;
    readonly IExitDatagram socket;
    readonly System.Threading.CancellationTokenSource cts = new();
    long lastActivity;
    int closed;

    public ExitFlowKey Key { get; }
    public string PeerId { get; }

    public ExitUdpFlow(UserspaceExit owner, ExitFlowKey key, string peerId, IExitDatagram socket)
    {
        this.owner = owner;
        Key = key;
        PeerId = peerId;
        this.socket = socket;
        lastActivity = owner.Now;
    }

    /// <summary>
    /// Not awaited; the loop ends with Close.
    /// </summary>
    public void Start() => _ = ReceiveLoopAsync();

    public void Send(ReadOnlySpan<byte> data)
    {
        Volatile.Write(ref lastActivity, owner.Now);
        owner.AddBytesUp(data.Length);
        // Copied because the span is not valid once this returns.
        _ = SendAsync(data.ToArray());
    }

    async Task SendAsync(byte[] data)
    {
        try { await socket.SendAsync(data, cts.Token).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { Close(); }
    }

    async Task ReceiveLoopAsync()
    {
        var buffer = new byte[8192];
        try
        {
            while (Volatile.Read(ref closed) == 0)
            {
                var received = await socket.ReceiveAsync(buffer, cts.Token).ConfigureAwait(false);
                // Empty replies are not forwarded.
                if (received <= 0) continue;
                Volatile.Write(ref lastActivity, owner.Now);
                owner.AddBytesDown(received);
                owner.Emit(UserspaceIp.BuildUdp(Key.RemoteIp, Key.ClientIp, Key.RemotePort, Key.ClientPort,
                    buffer.AsSpan(0, received)));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is not OutOfMemoryException) { Close(); }
    }

    public void OnTick(long now)
    {
        var idle = Key.RemotePort == 53 ? owner.DnsIdleMilliseconds : owner.UdpIdleMilliseconds;
        if (now - Volatile.Read(ref lastActivity) > idle) Close();
    }

    public void Close()
    {
        // Runs once, whether from the tick, a failed send or a failed receive.
        if (Interlocked.Exchange(ref closed, 1) == 1) return;
        cts.Cancel();
        try { socket.Dispose(); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        owner.Remove(this);
    }
}
