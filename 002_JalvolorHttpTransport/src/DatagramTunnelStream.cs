/*
 * Adapts a connected UdpClient to a byte stream. Reads hand out each received datagram behind a
 * 4-byte big-endian length. Writes parse that same framing and send each completed payload as one
 * datagram. Partial records persist between calls, so one record can span several reads or writes.
 * An optional authorization callback disposes the stream and throws once it returns false.
 */
namespace Jalvolor.HttpTransport;

using System.Buffers.Binary;
using System.Net.Sockets;

/// <summary>Presents a connected UDP socket as a stream of length-prefixed datagrams for the existing HTTPS transport.</summary>
public sealed class DatagramTunnelStream : Stream
{
    /// <summary>
    /// Each direction admits one caller at a time because its partial-record state is shared across
    /// calls. A read and a write may still overlap.
    /// </summary>
    private readonly SemaphoreSlim reads = new(1, 1), writes = new(1, 1);
    private readonly UdpClient udp;
    private readonly Func<bool>? isAuthorized;
    private readonly byte[] header = new byte[4];
    /// <summary>
    /// Payload being assembled from written bytes until its declared length is reached.
    /// </summary>
    private byte[]? outgoing;
    /// <summary>
    /// Framed datagram partly handed out by reads, consumed from incomingOffset.
    /// </summary>
    private byte[]? incoming;
    private int incomingOffset, outgoingOffset, headerCount, disposed;
    /// <summary>
    /// Socket disposal or errors count as pending, so they are reported as true rather than thrown
    /// here.
    /// </summary>
    public bool HasPendingDatagrams { get { try { return Volatile.Read(ref incoming) != null || udp.Available != 0; } catch (ObjectDisposedException) { return true; } catch (SocketException) { return true; } } }
    public DatagramTunnelStream(UdpClient connectedUdpClient, Func<bool>? isAuthorized = null) { udp = connectedUdpClient; this.isAuthorized = isAuthorized; }

    private void RequireAuthorization()
    {
        // A null callback means no check is made.
        if (isAuthorized == null || isAuthorized()) return;
        Dispose();
        throw new IOException("The datagram listener is no longer owned by this session.");
    }

    public override bool CanRead => Volatile.Read(ref disposed) == 0;
    public override bool CanWrite => CanRead;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Returns 0 without touching the socket or taking the lock.
        if (buffer.IsEmpty) return 0;
        await reads.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireAuthorization();
            int copied = 0;
            while (copied < buffer.Length)
            {
                if (incoming == null)
                {
                    // After some bytes are copied, another datagram is received only if one is
                    // already waiting. So a read with a 100-byte buffer and one 30-byte datagram
                    // returns 34 instead of blocking.
                    if (copied != 0 && udp.Available == 0) break;
                    var packet = await udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    RequireAuthorization();
                    // A 30-byte datagram becomes a 34-byte record whose first four bytes hold 30.
                    if (packet.Buffer.Length > 65_507) throw new IOException("HTTPS datagram exceeds the supported size."); incoming = new byte[4 + packet.Buffer.Length]; BinaryPrimitives.WriteInt32BigEndian(incoming, packet.Buffer.Length); packet.Buffer.CopyTo(incoming, 4); incomingOffset = 0;
                }
                int count = Math.Min(buffer.Length - copied, incoming.Length - incomingOffset);
                incoming.AsMemory(incomingOffset, count).CopyTo(buffer[copied..]);
                incomingOffset += count;
                copied += count;
                // Clearing marks the record fully delivered, so the next pass receives a new
                // datagram.
                if (incomingOffset == incoming.Length) incoming = null;
            }
            // Checked again so data is not returned once authorization has lapsed during the read.
            RequireAuthorization();
            return copied;
        }
        finally { reads.Release(); }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (!buffer.IsEmpty)
            {
                if (outgoing == null)
                {
                    // The header may arrive split across writes. Two bytes in one call and two in
                    // the next still form one length.
                    int count = Math.Min(4 - headerCount, buffer.Length);
                    buffer[..count].CopyTo(header.AsMemory(headerCount));
                    headerCount += count;
                    buffer = buffer[count..];
                    if (headerCount != 4) continue;
                    int length = BinaryPrimitives.ReadInt32BigEndian(header);
                    headerCount = 0;
                    // Lengths outside 0 to 65,507 throw and leave no payload pending.
                    if (length is < 0 or > 65_507) throw new IOException("Invalid HTTPS datagram length.");
                    outgoing = new byte[length]; outgoingOffset = 0;
                }
                int payload = Math.Min(outgoing.Length - outgoingOffset, buffer.Length);
                buffer[..payload].CopyTo(outgoing.AsMemory(outgoingOffset)); outgoingOffset += payload; buffer = buffer[payload..];
                // A datagram is sent only once its whole payload has arrived, and authorization is
                // checked before each send.
                if (outgoingOffset == outgoing.Length) { RequireAuthorization(); await udp.SendAsync(outgoing, cancellationToken).ConfigureAwait(false); outgoing = null; }
            }
        }
        finally { writes.Release(); }
    }

    protected override void Dispose(bool disposing)
    {
        // The exchange disposes the UdpClient once even if Dispose runs repeatedly or
        // concurrently, including from RequireAuthorization while a read or write holds its lock.
        if (disposing && Interlocked.Exchange(ref disposed, 1) == 0) udp.Dispose();
        base.Dispose(disposing);
    }
}
