namespace Jalvolor.HttpTransport;

using System.Buffers.Binary;

/// <summary>
/// Reads and writes single datagrams in the four-byte big-endian length framing that
/// <see cref="DatagramBatchWriter"/> and <see cref="DatagramTunnelStream"/> use.
/// </summary>
public static class DatagramFraming
{
    public static async Task WriteAsync(Stream stream, byte[] datagram, CancellationToken cancellationToken)
    {
        if (datagram.Length > 65_507) throw new IOException("HTTPS datagram exceeds the supported size.");
        var frame = new byte[4 + datagram.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, datagram.Length);
        datagram.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null on a clean end of stream before a frame starts; a stream that ends inside a
    /// frame throws.
    /// </summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        int read = 0;
        while (read < 4)
        {
            int count = await stream.ReadAsync(header.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                if (read == 0) return null;
                throw new EndOfStreamException("HTTPS datagram header was truncated.");
            }
            read += count;
        }
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is < 0 or > 65_507) throw new IOException("Invalid HTTPS datagram length.");
        var datagram = new byte[length];
        await stream.ReadExactlyAsync(datagram, cancellationToken).ConfigureAwait(false);
        return datagram;
    }
}
