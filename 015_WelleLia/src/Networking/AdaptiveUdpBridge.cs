/*
 * Relays datagrams between a loopback UDP socket and a remote side, reached either through a
 * native UDP socket or through framed datagrams on an HTTPS stream. StartAsync opens native UDP
 * and probes it with an echo request unless confirmation already holds; it opens HTTPS only when
 * native is not shown reachable. RunAsync then pumps one transport at a time, demoting to HTTPS
 * when native is unhealthy and promoting back once native recovers. ReceiveInputAsync feeds a
 * bounded channel that the active pump drains, and outgoingPending counts packets that are queued
 * or in flight. Transport handles and probe state are guarded by gate, while the consumer,
 * registration packet and timestamps use Volatile and Interlocked.
 */
using System.Net;
using System.Net.Sockets;
using Jalvolor.HttpTransport;
using WelleLia;

namespace WelleLia.Networking;

/// <summary>
/// Bridges loopback UDP datagrams to either native UDP or an HTTPS datagram fallback.
/// The first loopback sender, or an explicitly bound consumer, becomes the fixed local peer.
/// </summary>
internal sealed class AdaptiveUdpBridge : IDisposable
{
    /// <summary>
    /// Pins the local peer explicitly and replaces any endpoint learned from the first sender. A
    /// new IPEndPoint is stored, so later changes to the caller's instance do not alter the bound
    /// consumer.
    /// </summary>
    internal void BindConsumer(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Rejects non-loopback addresses and port 0, because replies are sent to this exact
        // endpoint.
        if (!IPAddress.IsLoopback(endpoint.Address) || endpoint.Port == 0)
        {
            throw new ArgumentException("The datagram consumer must be a bound loopback endpoint.", nameof(endpoint));
        }
        Volatile.Write(ref consumer, new IPEndPoint(endpoint.Address, endpoint.Port));
    }

    /// <summary>
    /// After clearing, ReceiveInputAsync adopts the next loopback sender as consumer, and
    /// SendConsumerAsync drops inbound datagrams until that happens.
    /// </summary>
    internal void ResetConsumer() => Volatile.Write(ref consumer, null);

    /// <summary>
    /// Both factories are invoked on every (re)open and receive a token that also fires after 15
    /// seconds.
    /// </summary>
    private readonly Func<CancellationToken, Task<UdpClient>> connectNative;
    private readonly Func<CancellationToken, Task<Stream>> connectHttps;
    /// <summary>
    /// Guards activeNative, activeHttps, pendingNonce and pendingEcho, so that opening, closing and
    /// probe matching do not interleave.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Loopback socket that the consumer talks to; its port is exposed as LocalEndPoint.
    /// </summary>
    private readonly UdpClient local;
    /// <summary>
    /// Linked to the caller's token so caller cancellation stops the bridge, while Dispose cancels
    /// only the bridge.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationToken token;
    /// <summary>
    /// Total window for one probe, split evenly across three attempts.
    /// </summary>
    private readonly TimeSpan probeTimeout;
    /// <summary>
    /// Delay between health checks when echoes are supported, and between recovery probes while on
    /// HTTPS.
    /// </summary>
    private readonly TimeSpan probeInterval;
    /// <summary>
    /// Health-check delay used when native echoes are not supported; after it elapses an HTTPS open
    /// is attempted.
    /// </summary>
    private readonly TimeSpan unsupportedInterval;
    /// <summary>
    /// Once confirmed, health probing is skipped and every open called with requireUnconfirmed
    /// refuses HTTPS.
    /// </summary>
    private readonly NativeUdpConfirmation confirmation;
    /// <summary>
    /// Single permit shared with DatagramBatchWriter; recovery holds it to stop HTTPS writes while
    /// it checks that the queue is empty.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Capacity 64 with Wait mode, so a full queue makes the loopback receive loop wait instead of
    /// dropping datagrams.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> outgoing = System.Threading.Channels.Channel.CreateBounded<byte[]>(
        new System.Threading.Channels.BoundedChannelOptions(64) { SingleReader = true, SingleWriter = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
    private UdpClient? activeNative;
    private Stream? activeHttps;
    private IPEndPoint? consumer;
    /// <summary>
    /// Bytes of the running health probe; the native receive loop completes pendingEcho only for an
    /// exact match.
    /// </summary>
    private byte[]? pendingNonce;
    /// <summary>
    /// Latest registration datagram from the consumer, replayed onto every newly opened transport.
    /// </summary>
    private byte[]? registrationPacket;
    private TaskCompletionSource? pendingEcho;
    /// <summary>
    /// Disposes the bridge when the lifetime token is cancelled; it is registered only once startup
    /// succeeds.
    /// </summary>
    private CancellationTokenRegistration cancellation;
    /// <summary>
    /// TickCount64 milliseconds of the last non-registration datagram in either direction; IsQuiet
    /// reads it.
    /// </summary>
    private long lastPayloadAt = Environment.TickCount64;
    /// <summary>
    /// Incremented before a packet enters the channel and decremented after it is sent or written;
    /// zero means nothing is queued or in flight.
    /// </summary>
    private int outgoingPending;
    /// <summary>
    /// 0 or 1 flag that lets Dispose run its body only once.
    /// </summary>
    private int disposed;

    private AdaptiveUdpBridge(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream>> connectHttps,
        CancellationToken token,
        TimeSpan probeTimeout,
        TimeSpan probeInterval,
        TimeSpan unsupportedInterval,
        NativeUdpConfirmation? confirmation)
    {
        this.connectNative = connectNative;
        this.connectHttps = connectHttps;
        this.probeTimeout = probeTimeout;
        this.probeInterval = probeInterval;
        this.unsupportedInterval = unsupportedInterval;
        this.confirmation = confirmation ?? new NativeUdpConfirmation();
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.token = lifetime.Token;
        try
        {
            // Port 0 lets the OS choose a free loopback port.
            local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            local.Client.ReceiveBufferSize = 2 * 1024 * 1024;
            LocalEndPoint = (IPEndPoint)local.Client.LocalEndPoint!;
        }
        catch
        {
            // No object escapes a failed constructor, so the linked source is disposed here before
            // rethrowing.
            lifetime.Dispose();
            throw;
        }
    }

    internal IPEndPoint LocalEndPoint { get; }

    /// <summary>
    /// Defaults: a 3 s probe window (three 1 s attempts), 10 s between health checks and 30 s when
    /// echoes are unsupported.
    /// </summary>
    internal static Task<AdaptiveUdpBridge> StartAsync(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream>> connectHttpsFallback,
        CancellationToken token,
        NativeUdpConfirmation? confirmation = null)
        => StartAsync(connectNative, connectHttpsFallback, token,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), confirmation);

    internal static async Task<AdaptiveUdpBridge> StartAsync(
        Func<CancellationToken, Task<UdpClient>> connectNative,
        Func<CancellationToken, Task<Stream>> connectHttpsFallback,
        CancellationToken token,
        TimeSpan probeTimeout,
        TimeSpan probeInterval,
        TimeSpan unsupportedInterval,
        NativeUdpConfirmation? confirmation = null)
    {
        var bridge = new AdaptiveUdpBridge(
            connectNative, connectHttpsFallback, token, probeTimeout, probeInterval, unsupportedInterval, confirmation);
        try
        {
            // Becomes supportsEcho for RunAsync and decides whether HTTPS is tried.
            var reachable = false;
            Exception? nativeError = null;
            UdpClient? native = null;
            try
            {
                native = await bridge.OpenNativeAsync().ConfigureAwait(false);
                // A confirmation shared from an earlier run skips the startup probe.
                reachable = bridge.confirmation.IsConfirmed || await bridge.ProbeStartupAsync(native).ConfigureAwait(false);
            }
            catch (Exception ex) when (!bridge.token.IsCancellationRequested)
            {
                // Kept only as the inner exception if HTTPS also fails; cancellation is not caught
                // and propagates instead.
                nativeError = ex;
                bridge.CloseNative();
                native = null;
            }

            Stream? https = null;
            if (!reachable)
            {
                // Returns null if native became confirmed meanwhile or HTTPS failed to open.
                https = await bridge.TryOpenHttpsAsync(requireUnconfirmed: true).ConfigureAwait(false);
            }
            // Throws only when neither transport exists; a native socket that opened but failed
            // its probe is kept as the fallback.
            if (https is null && native is null)
            {
                throw new IOException("Native UDP and HTTPS datagram transport are unavailable.", nativeError);
            }
            if (https is not null)
            {
                // An open HTTPS stream wins over an unconfirmed native socket, which is closed.
                bridge.CloseNative();
                native = null;
            }
            // A linked token may already be cancelled if the owning tunnel stopped while
            // native connect/probe was running. Never expose a started UDP bridge in that race.
            bridge.cancellation = bridge.token.Register(bridge.Dispose);
            bridge.token.ThrowIfCancellationRequested();
            // RunAsync is not awaited; it owns all later transport switching and disposes lifetime
            // when it ends.
            _ = bridge.RunAsync(native, https, reachable);
            return bridge;
        }
        catch
        {
            // Dispose cancels and closes everything; lifetime is disposed here because RunAsync
            // never started and will not do it.
            bridge.Dispose();
            bridge.lifetime.Dispose();
            throw;
        }
    }

    private async Task<UdpClient> OpenNativeAsync(CancellationToken operationToken = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
        // Caps connection setup at 15 seconds on top of bridge and operation cancellation.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var socket = await connectNative(timeout.Token).ConfigureAwait(false);
        if (OperatingSystem.IsWindows())
        {
            // Windows-only socket control; any failure is ignored and the socket is still used.
            try { socket.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch { }
        }
        lock (gate)
        {
            // Checked under gate: a socket that completes after timeout or cancellation is
            // disposed rather than published, so Dispose cannot miss it.
            if (timeout.IsCancellationRequested)
            {
                socket.Dispose();
                timeout.Token.ThrowIfCancellationRequested();
            }
            // Only the current socket is tracked; CloseNative disposes whichever one is stored
            // here.
            activeNative = socket;
        }
        return socket;
    }

    private async Task<Stream?> TryOpenHttpsAsync(CancellationToken operationToken = default, bool requireUnconfirmed = false)
    {
        // Skips the connection attempt entirely when native UDP is already confirmed.
        if (requireUnconfirmed && confirmation.IsConfirmed) return null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var stream = await connectHttps(timeout.Token).ConfigureAwait(false);
            // Rechecked after the await, because a native reply may have confirmed UDP while HTTPS
            // was connecting.
            if (requireUnconfirmed && confirmation.IsConfirmed)
            {
                if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
                ProxyDiagnostics.Write("Native UDP was verified while HTTPS was opening; retaining the native route.");
                return null;
            }
            lock (gate)
            {
                if (timeout.IsCancellationRequested)
                {
                    stream?.Dispose();
                    timeout.Token.ThrowIfCancellationRequested();
                }
                // Published under gate so that CloseHttps and Dispose can reach it.
                activeHttps = stream;
            }
            return stream;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Non-cancellation failures are logged and mapped to null, which callers treat as
            // HTTPS being unavailable.
            ProxyDiagnostics.Write($"HTTPS UDP open failed: {ProxyDiagnostics.Error(ex)}.");
            return null;
        }
    }

    /// <summary>
    /// Makes up to three attempts, each limited to probeTimeout / 3 (1 s with defaults); unrelated
    /// datagrams received meanwhile are discarded, and an exact echo confirms native UDP.
    /// </summary>
    private async Task<bool> ProbeStartupAsync(UdpClient socket, CancellationToken operationToken = default)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
        var request = UdpReachabilityProtocol.CreateRequest();

        for (int attempt = 0; attempt < 3; attempt++)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
            timeout.CancelAfter(probeTimeout / 3);
            try
            {
                await socket.SendAsync(request, timeout.Token).ConfigureAwait(false);
                while (true)
                {
                    var result = await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                    if (result.Buffer.AsSpan().SequenceEqual(request))
                    {
                        ConfirmNative();
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) when (!operation.IsCancellationRequested)
            {
            }
        }
        // Attempt timeouts are swallowed above; a real cancellation surfaces here instead of
        // returning false.
        operation.Token.ThrowIfCancellationRequested();
        return false;
    }

    /// <summary>
    /// Registration datagrams are recognized by an exact match with this fixed byte sequence.
    /// </summary>
    private static bool IsRegistration(ReadOnlySpan<byte> packet)
        => packet.SequenceEqual("..12LijxZ"u8);

    private void ConfirmNative()
    {
        // Logs only when the state was unconfirmed and Confirm() reports success.
        if (confirmation.IsConfirmed || !confirmation.Confirm()) return;
        ProxyDiagnostics.Write("Native UDP verified by a response for this tunnel route; automatic HTTPS promotion is disabled until the network or route changes.");
    }

    private void ObservePayload(byte[] packet)
    {
        // Registration datagrams do not reset the quiet timer, so they never defer recovery.
        if (!IsRegistration(packet)) Interlocked.Exchange(ref lastPayloadAt, Environment.TickCount64);
    }

    /// <summary>
    /// Quiet means no payload for at least max(probeInterval, 3 × probeTimeout); with defaults that
    /// is max(10000, 9000) = 10000 ms.
    /// </summary>
    private bool IsQuiet => Environment.TickCount64 - Interlocked.Read(ref lastPayloadAt) >= Math.Max(
        probeInterval.TotalMilliseconds, probeTimeout.TotalMilliseconds * 3);

    private async Task ReceiveInputAsync()
    {
        try
        {
            while (true)
            {
                UdpReceiveResult result;
                try { result = await local.ReceiveAsync(token).ConfigureAwait(false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                // Drops non-loopback senders and datagrams larger than 65507 bytes, the largest
                // IPv4 UDP payload.
                if (!IPAddress.IsLoopback(result.RemoteEndPoint.Address) || result.Buffer.Length > 65507) continue;
                // The first loopback sender wins: CompareExchange stores it only while consumer is
                // null, returns any value set concurrently, and returns null on success, which
                // falls through to this sender.
                var boundConsumer = Volatile.Read(ref consumer) ?? Interlocked.CompareExchange(
                    ref consumer, result.RemoteEndPoint, null) ?? result.RemoteEndPoint;
                // Datagrams from any loopback endpoint other than the consumer are ignored.
                if (!boundConsumer.Equals(result.RemoteEndPoint)) continue;
                ObservePayload(result.Buffer);
                if (IsRegistration(result.Buffer)) Volatile.Write(ref registrationPacket, result.Buffer);
                // Counted before the write, so recovery never sees zero while a packet waits for
                // channel space.
                Interlocked.Increment(ref outgoingPending);
                try
                {
                    await outgoing.Writer.WriteAsync(result.Buffer, token).ConfigureAwait(false);
                }
                catch
                {
                    // Undoes the count when the write fails, then ends the loop.
                    Interlocked.Decrement(ref outgoingPending);
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            // Completing with the error faults the pump's next read; the completion in finally has
            // no effect once this one has run.
            outgoing.Writer.TryComplete(ex);
        }
        finally
        {
            outgoing.Writer.TryComplete();
        }
    }

    /// <summary>
    /// supportsEcho tells the native pump whether running health echoes can be expected.
    /// </summary>
    private async Task RunAsync(UdpClient? native, Stream? https, bool supportsEcho)
    {
        // The input loop lives across every transport switch and is awaited only during shutdown.
        var input = ReceiveInputAsync();
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (https is not null)
                {
                    // Cleared first so that a failing HTTPS pump leaves no native socket behind.
                    native = null;
                    try
                    {
                        // Replays the registration so the remote side learns about the consumer
                        // over the new transport before any queued datagrams.
                        if (Volatile.Read(ref registrationPacket) is { } packet) await DatagramFraming.WriteAsync(https, packet, token).ConfigureAwait(false);
                        native = await PumpHttpsAsync(https).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested) { ProxyDiagnostics.Write($"HTTPS UDP flow failed: {ProxyDiagnostics.Error(ex)}."); }
                    finally { CloseHttps(); https = null; }
                    // A non-null result means recovery succeeded and the old HTTPS close was
                    // acknowledged.
                    if (native is not null)
                    {
                        // A failed registration replay discards the recovered socket and falls
                        // into the retry loop below.
                        try { if (Volatile.Read(ref registrationPacket) is { } packet) await native.SendAsync(packet, token).ConfigureAwait(false); }
                        catch (Exception ex) when (!token.IsCancellationRequested) { ProxyDiagnostics.Write($"UDP recovery registration failed: {ProxyDiagnostics.Error(ex)}."); CloseNative(); native = null; }
                        // Returns to the native branch with echoes enabled, since recovery needed
                        // successful probes.
                        if (native is not null) { supportsEcho = true; ProxyDiagnostics.Write("UDP recovery committed after healthy probes and an idle, drained send queue; local endpoint unchanged."); continue; }
                    }
                    // Retries every 2 s: confirmed routes retry native only, and unconfirmed ones
                    // retry HTTPS without the confirmation check.
                    while (!token.IsCancellationRequested && https is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                        if (confirmation.IsConfirmed)
                        {
                            try
                            {
                                native = await OpenNativeAsync().ConfigureAwait(false);
                                if (Volatile.Read(ref registrationPacket) is { } packet)
                                    await native.SendAsync(packet, token).ConfigureAwait(false);
                                supportsEcho = true;
                                break;
                            }
                            catch (Exception ex) when (!token.IsCancellationRequested)
                            {
                                ProxyDiagnostics.Write($"Verified native UDP reconnect failed: {ProxyDiagnostics.Error(ex)}.");
                                CloseNative();
                                native = null;
                                continue;
                            }
                        }
                        // Leaves https null on failure, so the loop waits and tries again.
                        https = await TryOpenHttpsAsync(requireUnconfirmed: false).ConfigureAwait(false);
                    }
                }
                else
                {
                    // PumpNativeAsync returns only an HTTPS stream opened by its probe loop; any
                    // other ending throws.
                    try { https = await PumpNativeAsync(native!, supportsEcho).ConfigureAwait(false); }
                    catch (Exception error) when (!token.IsCancellationRequested)
                    {
                        ProxyDiagnostics.Write($"Native UDP flow failed: {ProxyDiagnostics.Error(error)}.");
                        // Clears any leftover stream before a new one is opened.
                        CloseHttps();
                        // Unconfirmed native promotes to HTTPS; confirmed native gets null and is
                        // reconnected instead.
                        https = await TryOpenHttpsAsync(requireUnconfirmed: true).ConfigureAwait(false);
                        if (https is null && confirmation.IsConfirmed)
                        {
                            ProxyDiagnostics.Write("Native UDP previously verified for this tunnel; reconnecting UDP without promoting to HTTPS.");
                        }
                    }
                    finally { CloseNative(); native = null; }
                    // The native socket has already been closed in finally, so HTTPS carries the
                    // traffic on the next iteration.
                    if (https is not null)
                    {
                        ProxyDiagnostics.Write("Native UDP unhealthy; switching datagrams to HTTPS over the existing route.");
                        continue;
                    }
                    // Reconnects every 2 s; a failed probe still proceeds with echoes off, so the
                    // native pump then waits unsupportedInterval before trying HTTPS.
                    while (!token.IsCancellationRequested)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                        try
                        {
                            native = await OpenNativeAsync().ConfigureAwait(false);
                            supportsEcho = confirmation.IsConfirmed || await ProbeStartupAsync(native).ConfigureAwait(false);
                            if (Volatile.Read(ref registrationPacket) is { } packet) await native.SendAsync(packet, token).ConfigureAwait(false);
                            break;
                        }
                        catch (Exception) when (!token.IsCancellationRequested)
                        {
                            // Closes the partial socket; the loop retries after the next delay.
                            CloseNative();
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            ProxyDiagnostics.Write($"UDP bridge stopped: {ProxyDiagnostics.Error(ex)}.");
        }
        finally
        {
            // Dispose cancels the token first so the input loop exits, and it is awaited before
            // lifetime is disposed because it still uses the token.
            Dispose();
            await input.ConfigureAwait(false);
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Runs send, receive and probe loops on one linked token; the first to finish decides the
    /// outcome, and the others are cancelled.
    /// </summary>
    private async Task<Stream?> PumpNativeAsync(UdpClient native, bool supportsEcho)
    {
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(token);

        async Task SendLoopAsync()
        {
            while (true)
            {
                var packet = await outgoing.Reader.ReadAsync(flow.Token).ConfigureAwait(false);
                // Decremented in finally, so a failed send still releases its count.
                try { await native.SendAsync(packet, flow.Token).ConfigureAwait(false); }
                finally { Interlocked.Decrement(ref outgoingPending); }
            }
        }

        async Task ReceiveLoopAsync()
        {
            while (true)
            {
                var result = await native.ReceiveAsync(flow.Token).ConfigureAwait(false);
                // Reachability requests are never forwarded; only one matching the running probe's
                // nonce completes it, and the check runs under gate because ProbeRunningAsync sets
                // and clears that state.
                if (UdpReachabilityProtocol.IsRequest(result.Buffer))
                {
                    lock (gate)
                    {
                        if (pendingNonce is not null && result.Buffer.AsSpan().SequenceEqual(pendingNonce))
                        {
                            ConfirmNative();
                            pendingEcho?.TrySetResult();
                        }
                        continue;
                    }
                }
                // Any other datagram from the remote side proves that native UDP works.
                ConfirmNative();
                await SendConsumerAsync(result.Buffer, flow.Token).ConfigureAwait(false);
            }
        }

        async Task<Stream?> ProbeLoopAsync()
        {
            var failures = 0;
            while (true)
            {
                // E.g. with defaults: no failures and echoes gives 10 s, no echoes gives 30 s, and
                // after a failure min(10000, 1000) = 1000 ms.
                var delay = failures == 0
                    ? (supportsEcho ? probeInterval : unsupportedInterval)
                    : TimeSpan.FromMilliseconds(Math.Min(probeInterval.TotalMilliseconds, 1000));
                await Task.Delay(delay, flow.Token).ConfigureAwait(false);
                // Confirmed routes skip health checks and never promote to HTTPS from here.
                if (confirmation.IsConfirmed)
                {
                    failures = 0;
                    continue;
                }
                if (supportsEcho)
                {
                    if (await ProbeRunningAsync(native, flow.Token).ConfigureAwait(false))
                    {
                        failures = 0;
                        continue;
                    }
                    ProxyDiagnostics.Write(
                        $"Native UDP health round trip timed out ({++failures}/2 checks; window={probeTimeout.TotalMilliseconds}ms).");
                    // Two consecutive timeouts are needed before HTTPS is tried; without echoes
                    // HTTPS is tried after every delay.
                    if (failures < 2) continue;
                }
                var https = await TryOpenHttpsAsync(flow.Token, requireUnconfirmed: true).ConfigureAwait(false);
                // Null (HTTPS unavailable or native confirmed meanwhile) keeps native running and
                // probing.
                if (https is not null) return https;
            }
        }

        var outgoingTask = SendLoopAsync();
        var inbound = ReceiveLoopAsync();
        var probeTask = ProbeLoopAsync();
        var tasks = new Task[] { outgoingTask, inbound, probeTask };
        try
        {
            var finished = await Task.WhenAny(tasks).ConfigureAwait(false);
            // The probe loop ends only with a stream or an exception, and awaiting it rethrows
            // that exception.
            if (finished == probeTask) return await probeTask.ConfigureAwait(false);
            await finished.ConfigureAwait(false);
            // The send and receive loops never end normally, so awaiting rethrows their fault;
            // otherwise forwarding is reported as ended.
            throw new EndOfStreamException("Native UDP forwarding ended.");
        }
        finally
        {
            // Cancels the surviving loops and waits for them, ignoring their errors, so no loop
            // touches native after return.
            flow.Cancel();
            try { await Task.WhenAll(tasks).ConfigureAwait(false); }
            catch { }
            lock (gate)
            {
                // Clears probe state so a late echo cannot complete a completion from this pump.
                pendingNonce = null;
                pendingEcho = null;
            }
        }
    }

    /// <summary>
    /// The token parameter shadows the field, so every wait here follows the pump's flow token.
    /// </summary>
    private async Task<bool> ProbeRunningAsync(UdpClient native, CancellationToken token)
    {
        // Continuations run asynchronously, so TrySetResult under gate in the receive loop does
        // not run this method's continuation inside the lock.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = UdpReachabilityProtocol.CreateRequest();
        // Installed before the first send so an echo arriving immediately can already be matched.
        lock (gate)
        {
            pendingNonce = request;
            pendingEcho = completion;
        }
        try
        {
            // The same nonce and completion serve all three attempts, so a late echo to an earlier
            // send still counts.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(probeTimeout / 3);
                try
                {
                    await native.SendAsync(request, timeout.Token).ConfigureAwait(false);
                    await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                    return true;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            }
            // Attempt timeouts are swallowed; an outer cancellation throws rather than reporting
            // failure.
            token.ThrowIfCancellationRequested();
            return false;
        }
        finally
        {
            // Cleared on every exit so the receive loop stops matching this nonce.
            lock (gate)
            {
                pendingNonce = null;
                pendingEcho = null;
            }
        }
    }

    /// <summary>
    /// Forwards over HTTPS while probing native UDP; returns a recovered native socket, or throws
    /// when HTTPS forwarding ends.
    /// </summary>
    private async Task<UdpClient?> PumpHttpsAsync(Stream stream)
    {
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        // held records that the write gate permit must be released after HTTPS is closed;
        // recovered keeps the candidate socket open.
        var held = false;
        var recovered = false;

        async Task ReadLoopAsync()
        {
            while (true)
            {
                var packet = await DatagramFraming.ReadAsync(stream, flow.Token).ConfigureAwait(false)
                    ?? throw new EndOfStreamException("HTTPS datagram transport closed.");
                await SendConsumerAsync(packet, flow.Token).ConfigureAwait(false);
            }
        }

        // While HTTPS is active, keep probing native UDP. Promote back only after
        // repeated healthy echoes and a quiet, fully drained queue.
        async Task<UdpClient?> RecoverLoopAsync()
        {
            const int requiredSuccesses = 3;
            UdpClient? candidate = null;
            int successes = 0;
            while (true)
            {
                await Task.Delay(probeInterval, flow.Token).ConfigureAwait(false);
                // Recovery waits until a registration exists, because it must be replayed on the
                // new socket.
                if (Volatile.Read(ref registrationPacket) is null) continue;
                try
                {
                    // The candidate is reused across iterations until a probe fails.
                    candidate ??= await OpenNativeAsync(flow.Token).ConfigureAwait(false);
                    // A successful startup probe also calls ConfirmNative, so recovery marks the
                    // route as confirmed.
                    if (!await ProbeStartupAsync(candidate, flow.Token).ConfigureAwait(false))
                    {
                        CloseNative();
                        candidate = null;
                        successes = 0;
                        continue;
                    }
                    // Counts keep rising past the threshold, so later iterations only need the
                    // quiet checks to pass.
                    successes = unchecked(successes + 1);
                    if (successes < requiredSuccesses) continue;
                    // With defaults, three successes take about 30 s, after which recovery still
                    // waits for 10 s without payload.
                    if (!IsQuiet)
                    {
                        ProxyDiagnostics.Write("Native UDP healthy; recovery deferred while application datagrams are active.");
                        continue;
                    }
                    // The write gate blocks new HTTPS sends while the queue is checked; it stays
                    // held on success and is released once HTTPS is closed.
                    await writeGate.WaitAsync(flow.Token).ConfigureAwait(false);
                    var keep = false;
                    try
                    {
                        // Requires quiet, no queued or in-flight packets and no unread bytes on
                        // the loopback socket; continue releases the gate in finally.
                        if (!IsQuiet || Volatile.Read(ref outgoingPending) != 0 || local.Available != 0)
                        {
                            continue;
                        }
                        // Only HttpDuplexStream is asked whether datagrams may close; other
                        // streams skip this check.
                        if (stream is HttpDuplexStream gracefulHttps &&
                            !await gracefulHttps.CanCloseDatagramsAsync(flow.Token).ConfigureAwait(false))
                        {
                            continue;
                        }
                        // Rechecked after the await, because datagrams may have arrived while the
                        // close check ran.
                        if (!IsQuiet || Volatile.Read(ref outgoingPending) != 0 || local.Available != 0)
                        {
                            continue;
                        }
                        keep = true;
                        held = true;
                        return candidate;
                    }
                    finally
                    {
                        if (!keep) writeGate.Release();
                    }
                }
                catch (Exception ex) when (!flow.IsCancellationRequested)
                {
                    ProxyDiagnostics.Write($"Native UDP recovery probe failed: {ProxyDiagnostics.Error(ex)}.");
                    CloseNative();
                    candidate = null;
                    successes = 0;
                }
            }
        }

        // The writer takes the write gate for its writes and subtracts each written batch from
        // outgoingPending.
        var writerTask = DatagramBatchWriter.WriteAsync(
            stream, outgoing.Reader, flow.Token, writeGate, count => Interlocked.Add(ref outgoingPending, -count));
        var readerTask = ReadLoopAsync();
        var recoveryTask = RecoverLoopAsync();

        var tasks = new[] { writerTask, readerTask, recoveryTask };
        UdpClient? native = null;
        try
        {
            var finished = await Task.WhenAny(tasks).ConfigureAwait(false);
            if (finished == recoveryTask)
            {
                // The recovery loop returns only its candidate, so native is non-null here unless
                // the task faults.
                native = await recoveryTask.ConfigureAwait(false);
                recovered = native is not null;
            }
            else
            {
                await finished.ConfigureAwait(false);
                throw new EndOfStreamException("HTTPS datagram forwarding ended.");
            }
        }
        finally
        {
            // Disposing the stream unblocks pending reads and writes so all three tasks can
            // finish.
            flow.Cancel();
            stream.Dispose();
            try { await Task.WhenAll(tasks).ConfigureAwait(false); }
            catch { }
            await stream.DisposeAsync().ConfigureAwait(false);
            // Released only after HTTPS is closed, so no HTTPS write can slip in after promotion.
            if (held) writeGate.Release();
            // Closes the candidate socket unless recovery is handing it to RunAsync.
            if (!recovered) CloseNative();
        }
        // Recovery is abandoned when the remote side did not acknowledge the close; RunAsync then
        // reopens a transport in its retry loop.
        if (stream is HttpDuplexStream { RemoteCloseConfirmed: false })
        {
            ProxyDiagnostics.Write("UDP recovery deferred: the old HTTPS session close was not acknowledged.");
            CloseNative();
            return null;
        }
        return native;
    }

    private async Task SendConsumerAsync(byte[] packet, CancellationToken token)
    {
        // Inbound datagrams count as activity; they are dropped while no consumer is known.
        ObservePayload(packet);
        var target = Volatile.Read(ref consumer);
        if (target is not null) await local.SendAsync(packet, target, token).ConfigureAwait(false);
    }

    private void CloseNative()
    {
        // Locked so a close cannot interleave with OpenNativeAsync publishing a socket.
        lock (gate)
        {
            activeNative?.Dispose();
            activeNative = null;
        }
    }

    private void CloseHttps()
    {
        // Locked for the same reason as CloseNative, against TryOpenHttpsAsync publishing a
        // stream.
        lock (gate)
        {
            activeHttps?.Dispose();
            activeHttps = null;
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls, including the one from the token
        // registration, return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling the lifetime stops every loop before the sockets and stream are disposed.
        lifetime.Cancel();
        local.Dispose();
        CloseNative();
        CloseHttps();
        cancellation.Unregister();
    }
}
