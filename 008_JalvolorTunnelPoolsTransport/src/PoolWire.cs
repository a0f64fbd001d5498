using System.Buffers;
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;

namespace Jalvolor.TunnelPools.Transport;

/// <summary>
/// Framing shared by the relay, ingress clients and backend agents: every JSON message and every
/// datagram is a 4-byte big-endian length followed by that many bytes.
/// </summary>
public static class PoolWire
{
    /// <summary>JSON messages above 1 MiB are refused.</summary>
    private const int MaxJson = 1 << 20;

    public static async Task WriteJsonAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, PoolRuntimeProtocol.Json);
        if (json.Length > MaxJson) throw new InvalidDataException("Pool message is too large.");
        await WritePacketAsync(stream, json, ct).ConfigureAwait(false);
    }

    public static async Task<T> ReadJsonAsync<T>(Stream stream, CancellationToken ct)
    {
        var json = await ReadPacketAsync(stream, MaxJson, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(json, PoolRuntimeProtocol.Json) ?? throw new InvalidDataException("Empty pool message.");
    }

    public static async Task WritePacketAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var frame = ArrayPool<byte>.Shared.Rent(4 + payload.Length);
        try
        {
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
            payload.CopyTo(frame.AsMemory(4));
            await stream.WriteAsync(frame.AsMemory(0, 4 + payload.Length), ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { ArrayPool<byte>.Shared.Return(frame); }
    }

    /// <summary>
    /// A length above <paramref name="maxLength"/> or a stream that ends mid-frame throws; so does
    /// an end of stream before the frame, as <see cref="EndOfStreamException"/>.
    /// </summary>
    public static async Task<byte[]> ReadPacketAsync(Stream stream, int maxLength, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < 0 || length > maxLength) throw new InvalidDataException($"Invalid pool frame length {length}.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return payload;
    }

    /// <summary>
    /// Copies both ways until both directions reach end of stream. Bytes from
    /// <paramref name="first"/> to <paramref name="second"/> count as upload. When one direction
    /// ends, the write half of its destination is completed and the other direction goes on; a
    /// destination that cannot half-close, or an error, ends both.
    /// </summary>
    public static async Task CopyDuplexAsync(Stream first, Stream second, CancellationToken ct, Action<long, long>? traffic = null, Func<int, bool, CancellationToken, ValueTask>? throttle = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var up = CopyAsync(first, second, true, stop, traffic, throttle);
        var down = CopyAsync(second, first, false, stop, traffic, throttle);
        try { await Task.WhenAll(up, down).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
    }

    private static async Task CopyAsync(Stream source, Stream destination, bool upload, CancellationTokenSource stop, Action<long, long>? traffic, Func<int, bool, CancellationToken, ValueTask>? throttle)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, 64 * 1024), stop.Token).ConfigureAwait(false);
                if (read == 0) break;
                if (throttle != null) await throttle(read, upload, stop.Token).ConfigureAwait(false);
                await destination.WriteAsync(buffer.AsMemory(0, read), stop.Token).ConfigureAwait(false);
                await destination.FlushAsync(stop.Token).ConfigureAwait(false);
                traffic?.Invoke(upload ? read : 0, upload ? 0 : read);
            }
            if (!await CompleteWritesAsync(destination).ConfigureAwait(false)) stop.Cancel();
        }
        catch
        {
            stop.Cancel();
            throw;
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static async ValueTask<bool> CompleteWritesAsync(Stream stream)
    {
        switch (stream)
        {
            case IWriteCompletion completion: await completion.CompleteWritesAsync().ConfigureAwait(false); return true;
            case SslStream ssl: await ssl.ShutdownAsync().ConfigureAwait(false); return true;
            case NetworkStream network: network.Socket.Shutdown(SocketShutdown.Send); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Relays length-prefixed datagrams both ways until either side ends, fails or
    /// <paramref name="keepGoing"/> turns false; then both directions stop.
    /// </summary>
    public static async Task CopyPacketsDuplexAsync(Stream first, Stream second, Func<bool> keepGoing, CancellationToken ct, Action<long, long>? traffic = null, Func<int, bool, CancellationToken, ValueTask>? throttle = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task Pump(Stream source, Stream destination, bool upload)
        {
            try
            {
                while (keepGoing())
                {
                    var packet = await ReadPacketAsync(source, 65507, stop.Token).ConfigureAwait(false);
                    if (!keepGoing()) break;
                    if (throttle != null) await throttle(packet.Length, upload, stop.Token).ConfigureAwait(false);
                    await WritePacketAsync(destination, packet, stop.Token).ConfigureAwait(false);
                    traffic?.Invoke(upload ? packet.Length : 0, upload ? 0 : packet.Length);
                }
            }
            catch (Exception) when (stop.IsCancellationRequested || !ct.IsCancellationRequested) { }
            finally { stop.Cancel(); }
        }
        await Task.WhenAll(Pump(first, second, true), Pump(second, first, false)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }
}
