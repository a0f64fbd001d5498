/*
 * Turns one stream id on a LiteNetLib peer into a Stream. Incoming Data payloads handed to
 * OnDataFast are copied into pooled segments and queued in a bounded channel that ReadAsync
 * drains. The queued byte count, kept in step on both sides, drives Pause and Resume control
 * frames to the peer using high and low thresholds. WriteAsync cuts outgoing bytes into Data
 * frames on a channel chosen from the id, waiting on optional FlowGates and on the per-peer
 * SendQueuePacer between frames. The onClosed callback runs once, after both the read and write
 * sides are closed.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiteNetLib;

namespace Jalvolor.KcpStream;

/// <summary>
/// Stream API over one logical channel per stream, frames on LN channel 1..63.
/// </summary>
public sealed partial class LiteChannelStream : Stream
{
    /// <summary>Max application payload per SendAsync chunk (before 9-byte header).</summary>
    public const int MaxPayload = 1200;
    /// <summary>
    /// Bounds the inbound queue in segments; when it is full, writes from OnDataFast wait rather
    /// than drop data.
    /// </summary>
    private const int MaxQueuedSegments = 2048;
    /// <summary>
    /// After each 64 KiB of payload within one WriteAsync call, the writer yields for
    /// SendThrottleDelayMs before sending the next chunk.
    /// </summary>
    private const int SendBurstBytes = 64 * 1024;
    private const int SendThrottleDelayMs = 1;

    private readonly int _id;
    private readonly NetPeer _peer;
    /// <summary>
    /// Inbound segments; completing this writer is how Fin, overflow and disposal end reads.
    /// </summary>
    private readonly Channel<Segment> _in = Channel.CreateBounded<Segment>(
        new BoundedChannelOptions(MaxQueuedSegments) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// Serializes WriteAsync calls so the frames of two writes never interleave on the data
    /// channel.
    /// </summary>
    private readonly SemaphoreSlim _writeSem = new(1, 1);
    private readonly LiteChannelStreamLimits _limits;
    private readonly FlowGate? _sendGateGlobal;
    private readonly FlowGate? _sendGateStream;
    /// <summary>
    /// Receives +length when a segment is queued and -length when one is consumed, dropped or
    /// drained, so an owner can track total buffered bytes.
    /// </summary>
    private readonly Action<int>? _onQueuedBytesDelta;
    private readonly Action<int>? _onClosed;
    /// <summary>
    /// Set by Interlocked.Exchange in NotifyClosedOnce so that onClosed fires at most once.
    /// </summary>
    private int _closedNotified;

    /// <summary>
    /// Segment being read; it keeps its Pos across ReadAsync calls until it is fully copied out.
    /// </summary>
    private Segment? _cur;
    /// <summary>
    /// Bytes accepted by OnDataFast and not yet fully read or drained, counted per whole segment.
    /// </summary>
    private int _queuedBytes;
    private int _writeClosed;
    private int _readClosed;
    private int _disposed;
    private int _finSent;
    /// <summary>
    /// Whether a Pause frame is outstanding; it is read and written only under _pauseLock.
    /// </summary>
    private bool _pauseSent;
    private readonly object _pauseLock = new();

    public int ChannelId => _id;
    public int QueuedBytes => Volatile.Read(in _queuedBytes);
    public LiteChannelStreamLimits Limits => _limits;

    public LiteChannelStream(
        int id,
        NetPeer peer,
        FlowGate? globalGate = null,
        FlowGate? streamGate = null,
        Action<int>? onQueuedBytesDelta = null,
        Action<int>? onClosed = null,
        LiteChannelStreamLimits? limits = null)
    {
        _id = id;
        _peer = peer ?? throw new ArgumentNullException(nameof(peer));
        // Without explicit limits the Desktop preset applies.
        _limits = limits ?? LiteChannelStreamLimits.Desktop;
        _sendGateGlobal = globalGate;
        _sendGateStream = streamGate;
        _onQueuedBytesDelta = onQueuedBytesDelta;
        _onClosed = onClosed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void NotifyClosedOnce()
    {
        // Both directions must be closed, and the exchange lets only the first caller through.
        // Exceptions from the callback are swallowed so that Fin handling and disposal continue.
        if (Volatile.Read(in _writeClosed) == 1 && Volatile.Read(in _readClosed) == 1
            && Interlocked.Exchange(ref _closedNotified, 1) == 0)
        {
            try { _onClosed?.Invoke(_id); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Takes a received Data payload. Bytes are added to the count before the overflow check, so
    /// the pause decision sees the new total. A payload that pushes the total above
    /// MaxQueuedBytesPerStream closes the read side with an IOException, which ReadAsync rethrows,
    /// and then rolls the count back. With Desktop limits, a 1200-byte payload arriving while 16
    /// MiB - 100 bytes are queued overflows.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ValueTask OnDataFast(ReadOnlySpan<byte> p, CancellationToken ct = default)
    {
        if (Volatile.Read(in _readClosed) == 1 || p.IsEmpty)
            return ValueTask.CompletedTask;

        int after = Interlocked.Add(ref _queuedBytes, p.Length);
        MaybeSendStreamPauseResume(after);

        if (after > _limits.MaxQueuedBytesPerStream)
        {
            Interlocked.Exchange(ref _readClosed, 1);
            _in.Writer.TryComplete(new IOException("Inbound buffer overflow"));
            Interlocked.Add(ref _queuedBytes, -p.Length);
            return ValueTask.CompletedTask;
        }

        // The span is copied into pooled memory because a span cannot be stored in the queue.
        var owner = MemoryPool<byte>.Shared.Rent(p.Length);
        p.CopyTo(owner.Memory.Span);
        var seg = new Segment(owner, p.Length);
        _onQueuedBytesDelta?.Invoke(p.Length);

        // This usually completes at once; only a full channel makes it wait, and in that case the
        // slow path undoes the accounting if the write fails or is cancelled.
        var write = _in.Writer.WriteAsync(seg, ct);
        if (write.IsCompletedSuccessfully)
            return ValueTask.CompletedTask;
        return CompleteQueuedWriteAsync(write, seg);
    }

    /// <summary>
    /// Awaits a pending queue write. On failure it reverses the count and the callback delta,
    /// returns the pooled memory, may send Resume, and rethrows.
    /// </summary>
    private async ValueTask CompleteQueuedWriteAsync(ValueTask write, Segment seg)
    {
        try { await write.ConfigureAwait(false); }
        catch
        {
            var q = Interlocked.Add(ref _queuedBytes, -seg.Length);
            _onQueuedBytesDelta?.Invoke(-seg.Length);
            seg.Dispose();
            MaybeSendStreamPauseResume(q);
            throw;
        }
    }

    /// <summary>
    /// Handles the peer's Fin: it completes the queue without an error, so ReadAsync returns 0 once
    /// buffered data is consumed. Only the first call acts.
    /// </summary>
    public void OnFin()
    {
        if (Interlocked.Exchange(ref _readClosed, 1) == 0)
        {
            _in.Writer.TryComplete();
            NotifyClosedOnce();
        }
    }

    /// <summary>
    /// Stays true after the read side closes for as long as buffered data remains.
    /// </summary>
    public override bool CanRead => Volatile.Read(in _readClosed) == 0 || _cur != null ||
        Volatile.Read(in _queuedBytes) > 0;
    public override bool CanSeek => false;
    public override bool CanWrite => Volatile.Read(in _writeClosed) == 0 && Volatile.Read(in _disposed) == 0;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken c) => Task.CompletedTask;

    public override int Read(byte[] buffer, int offset, int count)
        => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if ((uint)offset > buffer.Length || (uint)count > buffer.Length - offset)
            throw new ArgumentOutOfRangeException();
        if (Volatile.Read(in _disposed) == 1) throw new ObjectDisposedException(nameof(LiteChannelStream));

        int written = 0;
        do
        {
            ct.ThrowIfCancellationRequested();
            if (_cur == null)
            {
                // Once some bytes have been copied, the call takes only segments already queued
                // and returns the partial count instead of waiting to fill the buffer.
                if (written > 0)
                {
                    if (!_in.Reader.TryRead(out var seg)) return written;
                    _cur = seg;
                }
                else
                {
                    try
                    {
                        // Waits for the next segment; a call with count zero still waits here and
                        // then returns 0.
                        _cur = await _in.Reader.ReadAsync(ct).ConfigureAwait(false);
                    }
                    catch (ChannelClosedException e)
                    {
                        // A channel completed by Fin ends the read with zero; an overflow error
                        // is passed on to the reader.
                        if (e.InnerException is IOException io) throw io;
                        return 0;
                    }
                }
            }

            // Copies as much of the segment as fits. For a fresh 1200-byte segment and a count of
            // 1000, it copies 1000 bytes and keeps the segment in _cur with Pos at 1000.
            var seq = _cur!;
            int remaining = seq.Length - seq.Pos;
            if (remaining > 0)
            {
                int n = Math.Min(count - written, remaining);
                seq.Owner.Memory.Span.Slice(seq.Pos, n)
                    .CopyTo(buffer.AsSpan(offset + written, n));
                seq.Pos += n;
                written += n;
            }

            // Only a fully consumed segment is subtracted from the queued count and has its pooled
            // memory returned, which may trigger a Resume frame.
            if (seq.Pos >= seq.Length)
            {
                var q = Interlocked.Add(ref _queuedBytes, -seq.Length);
                _onQueuedBytesDelta?.Invoke(-seq.Length);
                seq.Dispose();
                _cur = null;
                MaybeSendStreamPauseResume(q);
            }
        } while (written < count);

        return written;
    }
    /// <summary>
    /// Payload per frame is the peer MTU minus 69, clamped to 512..MaxPayload. An MTU of 1400 gives
    /// 1331, clamped to 1200; an MTU of 576 gives 507, raised to 512; an MTU of 0 or a null peer
    /// falls back to 1200 - 69 = 1131.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ComputeMtuPayload(NetPeer p) =>
        Math.Clamp((p?.Mtu > 0 ? p.Mtu : MaxPayload) - 69, 512, MaxPayload);

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        // An empty buffer returns before the closed and connection checks.
        if (buffer.Length == 0) return;
        if (Volatile.Read(in _writeClosed) == 1 || Volatile.Read(in _disposed) == 1)
            throw new ObjectDisposedException(nameof(LiteChannelStream));
        if (_peer?.ConnectionState != ConnectionState.Connected)
            throw new IOException("Peer disconnected");

        await _writeSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because the stream may close while the call waits for the semaphore.
            if (Volatile.Read(in _writeClosed) == 1 || Volatile.Read(in _disposed) == 1)
                throw new ObjectDisposedException(nameof(LiteChannelStream));

            int mtuPayload = ComputeMtuPayload(_peer!);
            byte channel = LnCh.PickDataChannel(_id);
            var pacer = SendQueuePacer.For(_peer!);
            int off = 0;
            int burstBytes = 0;

            while (off < buffer.Length)
            {
                ct.ThrowIfCancellationRequested();
                if (_peer!.ConnectionState != ConnectionState.Connected)
                    throw new IOException("Peer disconnected during write");

                // Both gates are checked before every frame, so a pause takes effect between
                // chunks of a single write.
                if (_sendGateGlobal != null) await _sendGateGlobal.WaitIfPausedAsync(ct).ConfigureAwait(false);
                if (_sendGateStream != null) await _sendGateStream.WaitIfPausedAsync(ct).ConfigureAwait(false);

                int p = Math.Min(mtuPayload, buffer.Length - off);
                int need = Framing.HeaderSize + p;
                // A fresh array per frame holds the header and the chunk; Framing.Write fills all
                // need bytes.
                byte[] b = GC.AllocateUninitializedArray<byte>(need);
                Framing.Write(b.AsSpan(0, need), FrameType.Data, _id, buffer.Span.Slice(off, p));
                _peer!.Send(b, 0, need, channel, DeliveryMethod.ReliableOrdered);
                off += p;
                burstBytes += p;

                // The last chunk is never followed by a delay. With 1200-byte chunks, the first
                // delay comes after chunk 55 (66000 bytes), and then the counter resets.
                if (burstBytes >= SendBurstBytes && off < buffer.Length)
                {
                    burstBytes = 0;
                    await Task.Delay(SendThrottleDelayMs, ct).ConfigureAwait(false);
                }

                // Waits until this channel's reliable queue is at or below
                // MaxQueuedPacketsPerChannel before sending more.
                await pacer.WaitUntilQueueBelowAsync(channel, _limits.MaxQueuedPacketsPerChannel, ct)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _writeSem.Release();
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
        => WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Close() { Dispose(true); GC.SuppressFinalize(this); }

    /// <summary>
    /// Only the first call releases resources; later calls just run the base Dispose. With
    /// disposing true, CloseWrite closes the write side, the queue is completed and drained so
    /// pooled memory and counters are returned, and the semaphore is disposed. Both flags are then
    /// set so that onClosed can fire.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            base.Dispose(disposing);
            return;
        }

        if (disposing)
        {
            CloseWrite();
            Interlocked.Exchange(ref _readClosed, 1);
            _in.Writer.TryComplete();
            DrainInbound();
            _writeSem.Dispose();
        }

        Interlocked.Exchange(ref _writeClosed, 1);
        Interlocked.Exchange(ref _readClosed, 1);
        NotifyClosedOnce();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns the pooled memory of the current segment and all queued segments and subtracts their
    /// full lengths, even for a partly read current segment, matching how OnDataFast counted them.
    /// </summary>
    private void DrainInbound()
    {
        if (_cur != null)
        {
            int len = _cur.Length;
            _cur.Dispose();
            _cur = null;
            Interlocked.Add(ref _queuedBytes, -len);
            _onQueuedBytesDelta?.Invoke(-len);
        }
        while (_in.Reader.TryRead(out var seg))
        {
            Interlocked.Add(ref _queuedBytes, -seg.Length);
            _onQueuedBytesDelta?.Invoke(-seg.Length);
            seg.Dispose();
        }
    }

    public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();

    /// <summary>
    /// Sends Pause once the queued count reaches StreamHigh and Resume once it falls to StreamLow,
    /// with _pauseSent preventing repeats. The argument is replaced by a fresh read under the lock,
    /// so racing callers decide on the latest count. With Desktop limits, Pause goes out at 8 MiB
    /// and Resume only after the queue drains to 4 MiB. Send failures are swallowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void MaybeSendStreamPauseResume(int total)
    {
        try
        {
            if (Volatile.Read(in _disposed) == 1) return;

            lock (_pauseLock)
            {
                total = Volatile.Read(in _queuedBytes);
                if (!_pauseSent && total >= _limits.StreamHigh)
                {
                    Span<byte> h = stackalloc byte[Framing.HeaderSize];
                    int n = Framing.Write(h, FrameType.Pause, _id, ReadOnlySpan<byte>.Empty);
                    // Control frames go on channel 0, apart from the data channels; the stack
                    // header is copied to an array for Send.
                    _peer?.Send(h.ToArray(), 0, n, LnCh.CONTROL, DeliveryMethod.ReliableOrdered);
                    _pauseSent = true;
                }
                else if (_pauseSent && total <= _limits.StreamLow)
                {
                    Span<byte> h = stackalloc byte[Framing.HeaderSize];
                    int n = Framing.Write(h, FrameType.Resume, _id, ReadOnlySpan<byte>.Empty);
                    _peer?.Send(h.ToArray(), 0, n, LnCh.CONTROL, DeliveryMethod.ReliableOrdered);
                    _pauseSent = false;
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Pooled buffer whose valid Length may be smaller than the rented memory; Pos is the read
    /// offset.
    /// </summary>
    private sealed class Segment : IDisposable
    {
        public int Pos;
        public IMemoryOwner<byte> Owner { get; }
        public int Length { get; }
        public Segment(IMemoryOwner<byte> owner, int length) { Owner = owner; Length = length; }
        public void Dispose() => Owner.Dispose();
    }
}

/// <summary>
/// Thresholds per profile. Each preset keeps StreamLow &lt; StreamHigh &lt;
/// MaxQueuedBytesPerStream, so the peer is told to pause before an overflow closes the read side.
/// </summary>
public sealed record LiteChannelStreamLimits(
    int MaxQueuedBytesPerStream,
    int StreamHigh,
    int StreamLow,
    int MaxQueuedPacketsPerChannel)
{
    private const int MiB = 1024 * 1024;

    public static readonly LiteChannelStreamLimits Desktop = new(
        MaxQueuedBytesPerStream: 16 * MiB,
        StreamHigh: 8 * MiB,
        StreamLow: 4 * MiB,
        MaxQueuedPacketsPerChannel: 512);

    public static readonly LiteChannelStreamLimits Mobile = new(
        MaxQueuedBytesPerStream: 4 * MiB,
        StreamHigh: 2 * MiB,
        StreamLow: 1 * MiB,
        MaxQueuedPacketsPerChannel: 256);

    public static readonly LiteChannelStreamLimits Server = new(
        MaxQueuedBytesPerStream: 32 * MiB,
        StreamHigh: 16 * MiB,
        StreamLow: 8 * MiB,
        MaxQueuedPacketsPerChannel: 1000);
}
