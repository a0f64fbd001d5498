using System.Net;
using System.Net.Sockets;
using Jalvolor.HttpTransport;

namespace WelleLia.Networking;

/// <summary>One managed loopback adapter for one advertised HTTPS UDP backend.</summary>
internal sealed partial class HttpUdpBridge : IDisposable
{
    private readonly UdpClient local;
    private readonly Func<CancellationToken, Task<Stream>> connect;
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationToken token;
    internal IPEndPoint LocalEndPoint { get; }
    // One backend is sequential; concurrent application associations cannot share one response
    // datagram port without creating a multiplexing protocol that the gateway would also need.
    private IPEndPoint? consumer;
    /// <summary>
    /// Only a loopback endpoint with a concrete port is accepted, so datagrams read back from the
    /// stream can never be sent off-host or to port zero.
    /// </summary>
    internal void BindConsumer(IPEndPoint endpoint) {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!IPAddress.IsLoopback(endpoint.Address) || endpoint.Port == 0)
            throw new ArgumentException("The datagram consumer must be a bound loopback endpoint.", nameof(endpoint));
        // A fresh copy is stored so the caller's endpoint object can change afterwards without
        // moving the return target.
        Volatile.Write(ref consumer, new(endpoint.Address, endpoint.Port));
    }
    internal void ResetConsumer() => Volatile.Write(ref consumer, null);
    /// <summary>
    /// The linked source lets Dispose stop the pumps and reconnect loop without cancelling the
    /// caller's token.
    /// </summary>
    private HttpUdpBridge(Func<CancellationToken, Task<Stream>> connect, CancellationToken token) {
        this.connect = connect;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.token = lifetime.Token;
        try {
            // Port zero asks the OS for a free loopback port; LocalEndPoint reports what was
            // actually bound.
            local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            local.Client.ReceiveBufferSize = 2 * 1024 * 1024;
            LocalEndPoint = (IPEndPoint)local.Client.LocalEndPoint!;
        } catch {
            // If the socket cannot be created, the linked source is released here because Dispose
            // will never run on a half-built bridge.
            lifetime.Dispose();
            throw;
        }
    }
    internal static Task<HttpUdpBridge> StartAsync(HttpTransportRouting.Route route, int port, CancellationToken token)
        => StartAsync(ct => route.OpenAsync("udp", port, ct), token);

    internal static async Task<HttpUdpBridge> StartAsync(
        Func<CancellationToken, Task<Stream>> connect,
        CancellationToken token) {
        var bridge = new HttpUdpBridge(connect, token);
        try {
            // The first open is retried, so a backend that is briefly unreachable at start still
            // produces a bridge; failure here disposes the bridge and rethrows.
            var stream = await bridge.ConnectAsync(retryInitialOpen: true).ConfigureAwait(false);
            // The run loop is started but not awaited; it owns the stream from here on and
            // disposes the bridge when it ends.
            _ = bridge.RunAsync(stream);
            return bridge;
        } catch {
            bridge.Dispose();
            throw;
        }
    }

    // Replaying the exact remembered registration packet after a reconnect keeps protocol
    // datagram boundaries intact without parsing UDP policy.
    private byte[]? registrationPacket;

    /// <summary>
    /// Loop order per stream: replay registration, pump until either direction fails, dispose, wait
    /// two seconds, reconnect. Only cancellation of the lifetime token ends it.
    /// </summary>
    private async Task RunAsync(Stream stream) {
        try {
            while (!token.IsCancellationRequested) {
            try {
                // Every new stream first receives the remembered registration datagram. The
                // remembered bytes are only the consumer's UDP payload; no protocol parsing is performed.
                var replay = Volatile.Read(ref registrationPacket);
                // Nothing is replayed until a registration datagram has been seen on some earlier
                // stream.
                if (replay is not null)
                    await DatagramFraming.WriteAsync(stream, replay, token).ConfigureAwait(false);
                await PumpAsync(stream).ConfigureAwait(false);
            } catch (Exception) when (!token.IsCancellationRequested) {
                // Preserve the history-replay association across transport reconnects. The active
                // consumer and datagram policy remain separate, so no protocol state is inspected.
                ProxyDiagnostics.Write("HTTPS UDP transport closed; reconnecting through the configured proxy; no direct fallback.");
            } finally {
                // The failed stream is disposed before the delay, so a reconnect never runs
                // alongside the old stream.
                stream.Dispose();
            }
            // A normal close can end with OperationCanceledException while only the outer token
            // has been cancelled. Treat that cleanup path as a closed connection, never as fatal
            // program shutdown; tunnel.stop must remove the local relay through its own Dispose.
            await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            // Reconnect attempts repeat every two seconds with no upper limit; only cancellation
            // stops them.
            while (!token.IsCancellationRequested) {
                try {
                    stream = await ConnectAsync().ConfigureAwait(false);
                    break;
                } catch (Exception) when (!token.IsCancellationRequested) {
                    ProxyDiagnostics.Write("HTTPS UDP reconnect failed; retrying through the configured proxy in 2 seconds.");
                    await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                }
            }
            }
        } catch (Exception) when (token.IsCancellationRequested) {
        } finally {
            // On exit the last stream may already be disposed; disposing it again is expected
            // here.
            stream.Dispose();
            // Leaving the loop for any reason tears down the whole bridge, including the loopback
            // socket.
            Dispose();
        }
    }

    // Locked by DESIGN.md: replacing one live stream with another can duplicate or drop unrelated
    // UDP application messages. The local application owns retry and idempotency semantics.
    private async Task PumpAsync(Stream stream) {
        // A per-stream source, so the loser of the two pumps can be stopped without cancelling the
        // bridge lifetime.
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        var toRelay = DatagramBatchWriter.WriteAsync(stream, receiveToken =>
        {
            return Receive();

            async ValueTask<byte[]> Receive() {
            while (true) {
                UdpReceiveResult received;
                try { received = await local.ReceiveAsync(receiveToken).ConfigureAwait(false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                // Only loopback sources may use this relay.
                if (!IPAddress.IsLoopback(received.RemoteEndPoint.Address)) continue;
                // The first loopback sender claims the empty consumer slot atomically; if two
                // race, CompareExchange returns the winner and the loser's datagram is skipped by
                // the equality check below.
                var currentConsumer = Volatile.Read(ref consumer) ??
                    Interlocked.CompareExchange(ref consumer, received.RemoteEndPoint, null) ??
                    received.RemoteEndPoint;
                // Interlocked.CompareExchange returns null when this datagram claimed the empty slot.
                // The first loopback datagram becomes the return endpoint until it is reset or rebound.
                // Datagrams above the IPv4 UDP payload limit are dropped.
                if (!currentConsumer.Equals(received.RemoteEndPoint) || received.Buffer.Length > 65507) continue;
                // Every receive buffer is independent because the datagram is owned by the
                // length-prefixed batch before awaiting another receive. Capture the exact ASC
                // registration bytes without decoding or inspecting the UDP direction.
                if (received.Buffer.AsSpan().SequenceEqual("..12LijxZ"u8))
                    Volatile.Write(ref registrationPacket, received.Buffer);
                // The buffer is returned without copying; it is not reused by later receives.
                return received.Buffer;
            }
            }
        }, flow.Token);

        async Task RelayToLocalAsync() {
            while (true) {
                // A null read is a clean end of stream and is turned into an exception so the
                // reconnect path runs.
                var datagram = await DatagramFraming.ReadAsync(stream, flow.Token).ConfigureAwait(false)
                    ?? throw new EndOfStreamException("HTTPS datagram transport closed.");
                // Datagrams arriving before any consumer is known are dropped rather than
                // buffered.
                if (Volatile.Read(ref consumer) is not { } currentConsumer) continue;
                await local.SendAsync(datagram, currentConsumer, flow.Token).ConfigureAwait(false);
            }
        }

        var pumps = new[] { toRelay, RelayToLocalAsync() };
        // The double await rethrows the first pump's fault instead of only returning the finished
        // task.
        try { await await Task.WhenAny(pumps).ConfigureAwait(false); }
        finally {
            // Cancel and dispose stop the surviving pump; its expected failure is swallowed by the
            // WhenAll below.
            flow.Cancel();
            stream.Dispose();
            try { await Task.WhenAll(pumps).ConfigureAwait(false); } catch { }
        }
    }
    public void Dispose() {
        // Exchange makes Dispose idempotent: the run loop and the owner may both call it.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel(); local.Dispose(); lifetime.Dispose();
    }
    private int disposed;
}
