/*
 * Keeps a pool of outbound TCP connections parked on the relay server. Each connection waits for
 * the server to name a visitor, and when one does, the socket is raised as a stream through an
 * event. Start links a cancellation token, registers a readiness provider, picks a first
 * generation and launches a coordinator loop that tops the pool up. Each handler connects, sends a
 * 16-byte key stamped with the current generation, then blocks reading a 50-byte address.
 * Handovers grow the dynamic pool target and replace themselves, parks that time out shrink it,
 * and server-side early closes feed a backoff that slows refills.
 */
using WelleLia.Diagnostics;
using WelleLia.Event;
using WelleLia.Interfaces;
using WelleLia.Services;
using WelleLia.Models;
using WelleLia.StaticContent;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Connections;

public class TcpNonMulti2 : IClientAcceptor
{
    /// <summary>
    /// Last generation handed out, shared by every instance in the process, so generations keep
    /// rising across acceptors.
    /// </summary>
    static long s_lastGeneration;

    static readonly TimeSpan EarlyRotationWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Built with a 5-second window and a threshold of 10; it is told about early server closes and
    /// handovers, and its ShouldSlowRefill flag switches the coordinator to one round per minute.
    /// </summary>
    readonly RawParkBackoff _backoff = new RawParkBackoff(EarlyRotationWindow, EarlyRotationBackoffThreshold);
    const int EarlyRotationBackoffThreshold = 10;

    CancellationTokenSource _cts;

    CancellationToken token;
    ConnectionInfo connectionInfo;
    ClientRelayPort _clientRelayPortMain;
    /// <summary>
    /// Invoked with a null sender for each accepted visitor; after that the handler no longer
    /// disposes the stream it passed on.
    /// </summary>
    public EventHandler<MultiPlexingChannelEventArgs> _multiPlexingChannelEventArgs;
    /// <summary>
    /// Generation stamped into each new handler's key; replaced by BumpGeneration, while handlers
    /// already parked keep the one they sent.
    /// </summary>
    uint _generation;
    /// <summary>
    /// Failures before a handler reaches the parked state; reset to zero whenever one parks or
    /// hands over, and above 100 it triggers the 60-second wait in the coordinator.
    /// </summary>
    int errorCount;
    /// <summary>
    /// Number of handler tasks running, counted from SpawnHandler until the task ends, including a
    /// handler still delivering its visitor.
    /// </summary>
    int _idleHandlers;
    /// <summary>
    /// Sockets that passed the visitor checks, used as a set; pruned by HasReadyPeer when they die
    /// and cleared by Stop.
    /// </summary>
    readonly ConcurrentDictionary<Socket, byte> provenPeers = new();

    /// <summary>
    /// Handler generation: the current wall-clock time in seconds, but always at least
    /// one higher than the previous value, so generations only ever grow.
    /// </summary>
    internal static uint NextGeneration()
    {
        long wall = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long prev;
        long next;
        // Compare-and-swap retries if another caller changed the value between the read and the
        // write, so two callers never get the same generation.
        do
        {
            prev = Interlocked.Read(ref s_lastGeneration);
            // Example: wall 1000 with prev 1000 gives 1001, and a second call in the same second
            // gives 1002; once the clock passes prev, the result follows wall time again.
            next = Math.Max(wall, prev + 1);
        } while (Interlocked.CompareExchange(ref s_lastGeneration, next, prev) != prev);
        return (uint)next;
    }

    /// <summary>
    /// 16-byte RAW init block. A nonzero generation sets byte 7 and is written
    /// little-endian at offset 8.
    /// </summary>
    internal static byte[] BuildRawKey(uint generation)
    {
        // A new array per call, so writing the generation never touches a shared buffer.
        var raw = new byte[] { 0, 8, 0, 0, 0, 34, 77, 0, 0, 0, 0, 0, 0, 0, 0, 13 };
        if (generation != 0)
        {
            raw[7] = 1;
            // Example: generation 0x01020304 fills offsets 8 to 11 with 04 03 02 01; generation 0
            // leaves the block as declared.
            BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(8, 4), generation);
        }
        return raw;
    }

    void OnNetworkChanged(string reason) => BumpGeneration("network: " + reason);

    void BumpGeneration(string reason)
    {
        // Stop cancels but only Dispose unsubscribes, so network changes can still arrive after
        // Stop and are ignored here.
        if (token.IsCancellationRequested) return;
        var gen = NextGeneration();
        Volatile.Write(ref _generation, gen);
        AppLog.Information(nameof(TcpNonMulti2), $"RAW handler generation -> {gen} ({reason}); server will drop parked handlers of earlier generations");
    }

    /// <summary>Starts one handler that parks a RAW connection on the server.</summary>
    void SpawnHandler()
    {
        // Counted before the task starts so the coordinator's next pool check already sees this
        // slot and does not spawn extra handlers.
        Interlocked.Increment(ref _idleHandlers);
        _ = Task.Run(async () =>
        {
            try { await ConnectServerAndClientAsync().ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (System.IO.IOException ex)
            {
                // Throttled to one log per minute under one key, since the coordinator keeps
                // spawning handlers every cycle while the network is down.
                AppLog.ErrorThrottled(nameof(TcpNonMulti2), "network-unavailable",
                    TimeSpan.FromMinutes(1), ex,
                    "Selected network is unavailable; relay connection not opened");
            }
            catch (Exception ex) { AppLog.Error(nameof(TcpNonMulti2), ex, "Acceptor pool loop failed"); }
            finally { Interlocked.Decrement(ref _idleHandlers); }
        });
    }

    /// <summary>
    /// Coordinator: keeps the idle-handler pool at its target (~2s poll).
    /// After 100 consecutive failures it retries forever but every 60s.
    /// </summary>
    void ConnectServer()
    {
        // Fire-and-forget loop; if the token is already cancelled when Task.Run is called, the
        // loop never starts.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // Any error here, including cancellation of the slow-refill delay, is swallowed;
                // the loop ends through its token check.
                try
                {
                    // Slow refill after repeated failures or when the server keeps
                    // closing freshly parked handlers.
                    if (errorCount > 100 || _backoff.ShouldSlowRefill)
                        await Task.Delay(60000, token).ConfigureAwait(false);

                    // At most four new handlers per cycle.
                    var toSpawn = 0;
                    // Example: target 5 with 2 handlers running spawns 3; target 8 with none
                    // running spawns four now and the rest on the next cycle.
                    while (toSpawn < 4 && !token.IsCancellationRequested
                                       && Volatile.Read(ref _idleHandlers) < IdleHandlerTarget)
                    {
                        SpawnHandler();
                        toSpawn++;
                    }
                }
                catch { }
                finally
                {
                    // Paces every cycle about two seconds apart, including cycles that threw.
                    await NetworkChangeMonitor.DelayAsync(2000, token).ConfigureAwait(false);
                }
            }
        }, token).ConfigureAwait(false);
    }

    IDisposable readiness;

    public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
    {
        // The linked source lets Stop cancel this acceptor alone, while the owner's token still
        // ends it too.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        token = _cts.Token;
        _clientRelayPortMain = clientRelayPortMain;
        connectionInfo = clientRelayPortMain.ConnectionInfo;
        // HasReadyPeer becomes one of this relay's readiness providers; Stop disposes the
        // registration.
        readiness = V6TunnelReadiness.Register(clientRelayPortMain, HasReadyPeer);
        // Set before the coordinator starts so the first handlers already stamp a generation into
        // their key.
        Volatile.Write(ref _generation, NextGeneration());
        // PoolCap reads the relay, so this must follow the assignment above; the target starts at
        // the minimum and grows with handovers.
        Volatile.Write(ref _dynamicTarget, MinPoolTarget);
        NetworkChangeMonitor.NetworkChanged += OnNetworkChanged;
        ConnectServer();
    }

    /// <summary>Upper bound of the pool: the relay's per-socket connection limit, at least one.</summary>
    int PoolCap => Math.Max(1, _clientRelayPortMain.MaxConnectionForSocket);

    /// <summary>Lower bound of the pool: 3 parks on mobile, 5 elsewhere, never above the cap.</summary>
    int MinPoolTarget => Math.Min(RelayBufferPolicy.IsMobile ? 3 : 5, PoolCap);

    int _dynamicTarget;
    int IdleHandlerTarget => Volatile.Read(ref _dynamicTarget);

    void AdjustTarget(int delta)
    {
        var min = MinPoolTarget;
        var max = PoolCap;
        while (true)
        {
            var current = Volatile.Read(ref _dynamicTarget);
            // Example: min 5, max 8, current 8 and delta +1 clamp to 8, equal to current, so
            // nothing is written; with current 6 the swap to 7 retries if another handler moved it
            // first.
            var next = Math.Clamp(current + delta, min, max);
            if (next == current || Interlocked.CompareExchange(ref _dynamicTarget, next, current) == current)
                return;
        }
    }

    const int ConnectTimeoutSec = 15;
    /// <summary>
    /// How long an idle parked connection waits for a visit before it is refreshed;
    /// a little longer on mobile.
    /// </summary>
    static readonly TimeSpan parkTimeout = TimeSpan.FromSeconds(RelayBufferPolicy.IsMobile ? 110 : 90);
    /// <summary>
    /// Covers the connect and the key send; after that the same source is re-armed with
    /// parkTimeout.
    /// </summary>
    static readonly TimeSpan connectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSec);

    // The pool keeps a parked RAW handler even when older app builds send no keep-alive.
    static void TryEnableKeepAlive(Socket socket)
    {
        try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
        catch { }
        // Park refresh is 90s by default (110s on Android). A longer OS keepalive idle
        // is harmless and helps route blackholes surface a little earlier than the
        // historical Windows default of two hours.
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, RelayBufferPolicy.IsMobile ? 50 : 30); }
        catch { }
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, 10); }
        catch { }
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, 3); }
        catch { }
    }

    static bool LooksLikeIp(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        var trimmed = s.AsSpan().Trim();

        var generationSeparator = trimmed.LastIndexOf('-');
        if (generationSeparator > 0)
        {
            var portSeparator = trimmed[..generationSeparator].LastIndexOf(':');
            if (portSeparator > 0
                && IsDigits(trimmed[(portSeparator + 1)..generationSeparator])
                && IsDigits(trimmed[(generationSeparator + 1)..]))
            {
                trimmed = trimmed[..portSeparator];
            }
        }

        var hasEndpointAddressChar = false;
        var hasIpv6Colon = false;
        // What remains may hold only decimal or hex digits, dots and colons, so a host name such
        // as 'example.com' fails on the 'x'.
        foreach (var c in trimmed)
        {
            if (c == '.') hasEndpointAddressChar = true;
            else if (c == ':') hasIpv6Colon = true;
            else if ((uint)(c - '0') > 9u && (uint)((c | 0x20) - 'a') > 5u) return false;
        }
        // At least one dot or colon is required: '1234' is rejected, while '::' passes here and is
        // refused separately by the caller.
        return hasEndpointAddressChar || hasIpv6Colon;
    }

    static bool IsDigits(ReadOnlySpan<char> value)
    {
        // Empty counts as not digits, so 'host:443-' keeps its suffix.
        if (value.IsEmpty) return false;
        foreach (var c in value)
        {
            if ((uint)(c - '0') > 9u) return false;
        }
        return true;
    }

    static async Task<string?> ReceiveIpStringAsync(Socket listener, CancellationToken token)
    {
        // The rented array may be longer than 50 bytes; only the first 50 are filled and decoded.
        var byteIp = System.Buffers.ArrayPool<byte>.Shared.Rent(50);
        try
        {
            var offset = 0;
            // One receive may return fewer bytes, so this loops until exactly 50 have arrived.
            while (offset < 50)
            {
                var received = await listener.ReceiveAsync(
                    byteIp.AsMemory(offset, 50 - offset),
                    SocketFlags.None, token).ConfigureAwait(false);
                if (received == 0)
                {
                    // A close before any byte means the park ended without a visitor; a close
                    // partway through the block is raised as a reset.
                    if (offset == 0) return null;
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                offset += received;
            }
            // Trailing zero padding and whitespace are trimmed from the fixed-size field.
            return Encoding.UTF8.GetString(byteIp, 0, 50)
                .TrimEnd('\0', ' ', '\r', '\n', '\t');
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(byteIp);
        }
    }

    // Parks one RAW connection and hands it over once the server names a visitor.
    async Task ConnectServerAndClientAsync()
    {
        Socket listener = MySocket.GetServerSocket(_clientRelayPortMain, connectionInfo.AddressFamily);
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One source serves both phases: 15 seconds for connect and key, then re-armed for the
        // park; being linked, it also ends on shutdown.
        cts.CancelAfter(connectTimeout);
        Stream stream = null;
        var streamEstablished = false;
        long parkedAt = 0;
        Stopwatch connectStart = null;
        try
        {
            connectStart = Stopwatch.StartNew();
            await WifiSplitRouting.ConnectServerAsync(
                listener,
                connectionInfo.Host,
                connectionInfo.Port,
                _clientRelayPortMain,
                cts.Token,
                true).ConfigureAwait(false);
            connectStart.Stop();
            PingCoordinator.RecordConnectRtt(connectionInfo.Host, connectStart.ElapsedMilliseconds);
            TryEnableKeepAlive(listener);

            await listener.SendAsync(BuildRawKey(Volatile.Read(ref _generation)), SocketFlags.None, cts.Token).ConfigureAwait(false);
            // From here on a failure counts as a lost park rather than a connect error, which
            // changes how each catch below reacts.
            streamEstablished = true;
            parkedAt = Environment.TickCount64;
            errorCount = 0;
            cts.CancelAfter(parkTimeout);   // parked phase keeps a timeout so the idle handle can't leak

            // Blocks until the server names a visitor, closes, or the park timeout fires.
            var ipString = await ReceiveIpStringAsync(listener, cts.Token).ConfigureAwait(false);
            // Null means a clean close before any byte; it is reported as a server rotation so
            // repeated early closes slow the refill.
            if (ipString == null)
            {
                listener.Dispose();
                NoteServerRotation(parkedAt);
                return;
            }

            var connected = listener.Connected;
            var socketConnected = SocketConnected(listener);
            var ipNotNull = !string.IsNullOrEmpty(ipString);
            var ipNotColon = ipString != "::";
            // Three chances to accept the text: the endpoint format, the text without trailing
            // colons, and the part before the first colon.
            var ipParse = LooksLikeIp(ipString)
                          || IPAddress.TryParse(ipString.TrimEnd(':'), out _)
                          || IPAddress.TryParse(ipString.Split(":")[0], out _);

            if (!connected) AppLog.Information(nameof(TcpNonMulti2), $"[FALSE] listener.Connected -> ip={ipString}");
            if (!socketConnected) AppLog.Information(nameof(TcpNonMulti2), $"[FALSE] SocketConnected(listener) -> ip={ipString}");
            if (!ipNotNull) AppLog.Information(nameof(TcpNonMulti2), $"[FALSE] ipString empty or null -> ipString='{ipString}'");
            if (!ipNotColon) AppLog.Information(nameof(TcpNonMulti2), $"[FALSE] ipString == '::' -> ipString='{ipString}'");
            if (!ipParse) AppLog.Information(nameof(TcpNonMulti2), $"[FALSE] IPAddress.TryParse failed ->ipString='{ipString}', TrimEnd(':')='{ipString?.TrimEnd(':')}', Split(':')[0]='{ipString?.Split(":")[0]}'");

            // All five checks must hold; otherwise the socket is closed without a handover and the
            // handler simply ends.
            if (connected && socketConnected && ipNotNull && ipNotColon && ipParse)
            {
                // Recorded so HasReadyPeer can report readiness while this socket stays open.
                provenPeers.TryAdd(listener, 0);
                V6TunnelReadiness.Publish(_clientRelayPortMain);
                SpawnHandler();     // replace the now-consumed slot BEFORE handing this one over
                // Starts the data exchange keyed by the relay's user-domain id followed by the
                // visitor address.
                StaticValues.TryStartDataExhange(_clientRelayPortMain.UserDomainGuidId.ToString() + ipString);
                errorCount = 0;
                _backoff.NoteJobTaken();
                // Each handover raises the pool target by one, up to PoolCap.
                AdjustTarget(1);
                // The stream owns the socket, so whoever handles the event must close it.
                stream = new NetworkStream(listener, ownsSocket: true);
                var eventArgs = new MultiPlexingChannelEventArgs { channel = stream, Ip = ipString };
                _multiPlexingChannelEventArgs?.Invoke(null, eventArgs);
            }
            else
            {
                stream?.DisposeAsync();
                listener?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            stream?.DisposeAsync();
            listener?.Dispose();
            // A parked link that timed out without a visit shrinks the dynamic
            // target back toward the minimum, unless the acceptor is shutting down.
            if (streamEstablished && !token.IsCancellationRequested)
                AdjustTarget(-1);
            // A connect timeout leaves refilling to the coordinator; a lost park is replaced at
            // once.
            if (streamEstablished) RespawnIfBelowTarget();
        }
        catch (Exception e)
        {
            stream?.DisposeAsync();
            listener?.Dispose();
            if (streamEstablished)
            {
                AppLog.Information(nameof(TcpNonMulti2), $"Parked RAW handler dropped: {e.Message}");
                // Time parked is measured from parkedAt on the same TickCount64 clock.
                NoteServerRotation(parkedAt);

                // Network-level failures on a parked link start a new generation so
                // the server drops the parks of the earlier one.
                if (e is SocketException { SocketErrorCode: SocketError.NetworkDown or SocketError.NetworkUnreachable
                                        or SocketError.TimedOut or SocketError.HostUnreachable } se)
                    BumpGeneration(se.SocketErrorCode.ToString());
            }
            else
            {
                // Only failures before parking count toward the 100-failure slow mode.
                errorCount++;
                AppLog.Warning(nameof(TcpNonMulti2), e.ToString());
            }
        }
        finally
        {
            cts?.Dispose();
        }
    }

    void RespawnIfBelowTarget()
    {
        // Uses <= because this handler is still counted until SpawnHandler's finally decrements
        // it: target 5 with 5 counted means 4 once it ends.
        if (!token.IsCancellationRequested && Volatile.Read(ref _idleHandlers) <= IdleHandlerTarget)
            SpawnHandler();
    }

    /// <summary>
    /// Reports a server-side close of a parked RAW handler; after repeated early
    /// closes the backoff slows the pool refill to one round per minute.
    /// </summary>
    void NoteServerRotation(long parkedAt)
    {
        // Passes how long the handler stayed parked; a true result is logged as the switch to slow
        // refill.
        if (_backoff.NoteServerRotation(TimeSpan.FromMilliseconds(
            Environment.TickCount64 - parkedAt)))
        {
            AppLog.Information(nameof(TcpNonMulti2),
                "Server keeps closing freshly parked RAW handlers (legacy capacity limit); slowing pool refill to one round per minute");
        }
    }

    bool SocketConnected(Socket socket)
    {
        bool part1 = socket.Poll(0, SelectMode.SelectRead);
        bool part2 = (socket.Available == 0);
        // Readable with nothing to read means the peer closed or the socket failed, so it is
        // reported as down; any other combination counts as connected.
        if ((part1 && part2))
        {
            return false;
        }
        return true;
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Exchange makes the registration's disposal happen once even when Stop runs again, as it
        // does through Dispose.
        Interlocked.Exchange(ref readiness, null)?.Dispose();
        provenPeers.Clear();
    }

    bool HasReadyPeer()
    {
        // A stopped acceptor reports not ready even if sockets remain open.
        if (token.IsCancellationRequested) return false;
        var any = false;
        // Checks every peer instead of stopping at the first live one, so each call also prunes
        // all dead or disposed sockets.
        foreach (var peer in provenPeers.Keys)
        {
            try
            {
                if (peer.Connected && SocketConnected(peer)) { any = true; continue; }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            provenPeers.TryRemove(peer, out _);
        }
        return any;
    }

    public Action OnDispose { get; set; }

    public void Dispose()
    {
        Stop();
        // Unsubscribed here rather than in Stop; until then BumpGeneration ignores changes through
        // its token check.
        NetworkChangeMonitor.NetworkChanged -= OnNetworkChanged;
        OnDispose?.Invoke();
        // Disposed last, after Stop has cancelled it.
        _cts?.Dispose();
        AppLog.Information(nameof(TcpNonMulti2), "TCP non-multiplexed v2 acceptor disposed");
    }
}
