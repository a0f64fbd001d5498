/*
 * Moves datagrams from a receive callback into a stream as records of a 4-byte big-endian length
 * and the payload, packing several records into each write of at most 64 KiB. The first overload
 * runs a producer that fills a bounded channel while the second drains it. When draining stops for
 * any reason, the producer is cancelled and awaited.
 */
namespace Jalvolor.HttpTransport;

using System.Buffers.Binary;
using System.Threading.Channels;

public static class DatagramBatchWriter
{
    public static async Task WriteAsync(Stream stream, Func<CancellationToken, ValueTask<byte[]>> receive, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With 64 slots and Wait mode, receiving pauses while 64 datagrams are still unwritten.
        var queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        var producer = ProduceAsync();
        try { await WriteAsync(stream, queue.Reader, stop.Token).ConfigureAwait(false); }
        finally { stop.Cancel(); await producer.ConfigureAwait(false); }
        async Task ProduceAsync()
        {
            // This loop ends only by an exception, including cancellation. Completing the channel
            // with that exception lets the draining loop surface it.
            try { while (true) await queue.Writer.WriteAsync(await receive(stop.Token).ConfigureAwait(false), stop.Token).ConfigureAwait(false); }
            catch (Exception exception) { queue.Writer.TryComplete(exception); return; }
            finally { queue.Writer.TryComplete(); }
        }
    }

    public static async Task WriteAsync(Stream stream, ChannelReader<byte[]> queue, CancellationToken cancellationToken, SemaphoreSlim? writeGate = null, Action<int>? written = null)
    {
        var batch = new byte[64 * 1024];
        while (await queue.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (writeGate != null) await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                int used = 0;
                int packets = 0;
                while (queue.TryPeek(out var datagram))
                {
                    if (datagram.Length > 65_507) throw new IOException("HTTPS datagram exceeds the supported size.");
                    // A datagram that does not fit stays queued for the next batch. With used
                    // 60,000 and a 6,000-byte datagram, 66,004 exceeds 65,536, so the batch ends.
                    // A maximal 65,507-byte datagram plus its prefix always fits an empty batch.
                    if (used + 4 + datagram.Length > batch.Length || !queue.TryRead(out datagram)) break;
                    BinaryPrimitives.WriteInt32BigEndian(batch.AsSpan(used, 4), datagram.Length);
                    datagram.CopyTo(batch, used + 4);
                    used += 4 + datagram.Length;
                    packets++;
                }
                if (used == 0) continue;
                try { await stream.WriteAsync(batch.AsMemory(0, used), cancellationToken).ConfigureAwait(false); }
                finally { written?.Invoke(packets); }
            }
            finally { writeGate?.Release(); }
        }
    }
}
