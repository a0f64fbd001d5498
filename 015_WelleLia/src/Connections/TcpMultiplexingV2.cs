/*
 * Keeps a client tunnel to a relay server open through one current multiplexed TCP connection,
 * handing each accepted data channel to subscribers and reporting readiness through
 * V6TunnelReadiness. Start registers IsReady and launches three loops that share the token, the
 * current multiplexer and reader, and per-key dictionaries. HeartbeatChecker reconnects when the
 * tunnel is missing, finished, silent or overloaded. ReadStreamChannels refreshes the heartbeat
 * time and drops a reader that reached end of stream. PingServer publishes the round trip and
 * retires drained multiplexers. Each data channel gets a one-byte reply saying whether its
 * exchange may start.
 */
using WelleLia.Event;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Services;
using WelleLia.StaticContent;
using Nerdbank.Streams;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;

namespace WelleLia.Connections
{
    public class TcpMultiplexingV2 : IClientAcceptor
    {
        private CancellationTokenSource _cts;
        private CancellationToken token;
        private TimeSpan timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Starting suspended means no offer is read until StartListening, so the ChannelOffered
        /// handler is attached before the first offer can arrive.
        /// </summary>
        private MultiplexingStream.Options options = new MultiplexingStream.Options 
        { 
            StartSuspended = true
        };

        private ConnectionInfo connectionInfo;

        /// <summary>
        /// Open data channels per multiplexer key; it feeds the overload reconnect and idle
        /// cleanup.
        /// </summary>
        private ConcurrentDictionary<Guid, int> multiDicCount = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Key of the current multiplexer, which idle cleanup always skips.
        /// </summary>
        private Guid lastGuid = Guid.Empty;

        /// <summary>
        /// MinValue keeps IsReady false until the first heartbeat channel is accepted. Adding 120 s
        /// to MinValue stays in range.
        /// </summary>
        private DateTime _lastHeartBeatReceived = DateTime.MinValue;

        private ClientRelayPort _clientRelayPortMain;

        /// <summary>
        /// All multiplexers not yet retired, keyed by the Guid sent on their socket. Older ones
        /// keep serving their channels until their count reaches zero.
        /// </summary>
        private ConcurrentDictionary<Guid, MultiplexingStream> multiDic =
            new ConcurrentDictionary<Guid, MultiplexingStream>();

        public EventHandler<MultiPlexingChannelEventArgs> _multiPlexingChannelEventArgs;
        private MultiplexingStream? multiJalvolorClientStream;
        private StreamReader? jalvolorStreamReader;
        /// <summary>
        /// Registration handle from V6TunnelReadiness.Register; Stop disposes it exactly once.
        /// </summary>
        private IDisposable? readiness;

        /// <summary>Fired on dispose.</summary>
        public Action? OnDispose { get; set; }

        public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            // Defense in depth: ignore Nerdbank mux stream-state races if one reaches us.
            Jalvolor.TunnelPools.Transport.MuxCrashGuard.Install(message =>
                Diagnostics.AppLog.Error("MuxCrashGuard", message));
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            token = _cts.Token;
            options.TraceSource = new TraceSource("MultiplexingStream", SourceLevels.Off);
            options.ProtocolMajorVersion = 3;
            _clientRelayPortMain = clientRelayPortMain;
            connectionInfo = clientRelayPortMain.ConnectionInfo;
            // IsReady is handed over as the readiness test, so it must work from any thread using
            // only the shared fields.
            readiness = V6TunnelReadiness.Register(clientRelayPortMain, IsReady);

            HeartbeatChecker();
            PingServer();
            ReadStreamChannels();
        }

        /// <summary>
        /// Connects a new socket, sends its Guid key, and builds a suspended multiplexer. It takes
        /// the first "heartbeat" offer by id and makes this multiplexer current. On failure it
        /// logs, marks readiness failure and disposes what it created.
        /// </summary>
        public async Task ConnectServerAndClientAsync()
        {
            if (token.IsCancellationRequested)
                return;

            var listener = MySocket.GetServerSocket(_clientRelayPortMain, connectionInfo.AddressFamily);
            // The connect, the key send and the wait for the first heartbeat offer all share this
            // 15 s deadline.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancellationTokenSource.CancelAfter(timeout);
            Stream? jalvolorClientStream = null;
            MultiplexingStream? pendingMultiplexer = null;

            try
            {
                await WifiSplitRouting.ConnectServerAsync(
                    listener,
                    connectionInfo.Host,
                    connectionInfo.Port,
                    _clientRelayPortMain,
                    cancellationTokenSource.Token,
                    true).ConfigureAwait(false);

                Guid key = Guid.NewGuid();
                // The 16-byte key is written raw on the socket ahead of any multiplexer framing.
                await listener.SendAsync(key.ToByteArray(), SocketFlags.None, cancellationTokenSource.Token).ConfigureAwait(false);

                if (listener.Connected)
                {
                    var socket = listener;
                    jalvolorClientStream = new NetworkStream(socket, true);
                    pendingMultiplexer = await MultiplexingStream.CreateAsync(
                        jalvolorClientStream,
                        options,
                        cancellationTokenSource.Token).ConfigureAwait(false);

                    // Start listening explicitly and accept the first heartbeat offer by its id.
                    int initialHeartbeatAccepted = 0;
                    // RunContinuationsAsynchronously keeps the awaiting code below from running
                    // inline inside the offer event handler.
                    var initialHeartbeatOffer = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);
                    pendingMultiplexer.ChannelOffered += OnInitialOffer;
                    pendingMultiplexer.StartListening();
                    // Waits until the server offers its first "heartbeat" channel. If none arrives
                    // within the deadline, the cancellation lands in the outer catch.
                    var heartbeatId = await initialHeartbeatOffer.Task.WaitAsync(cancellationTokenSource.Token)
                        .ConfigureAwait(false);
                    var heartbeatChannel = pendingMultiplexer.AcceptChannel(heartbeatId);
                    multiJalvolorClientStream = pendingMultiplexer;
                    // Resetting the time here keeps the 120 s checks from reconnecting again
                    // before the first heartbeat line is read.
                    _lastHeartBeatReceived = DateTime.Now;
                    jalvolorStreamReader?.Dispose();
                    jalvolorStreamReader = new StreamReader(heartbeatChannel.AsStream(), System.Text.Encoding.UTF8);

                    lastGuid = key;
                    // Set only after the reader and key are installed. From then on, later
                    // "heartbeat" offers take the replacement path instead of the initial one.
                    Volatile.Write(ref initialHeartbeatAccepted, 1);
                    multiDic.AddOrUpdate(key, pendingMultiplexer, (k, _) => pendingMultiplexer);
                    // Publishes right away, so readiness reflects the new connection without
                    // waiting for the next loop pass.
                    V6TunnelReadiness.Publish(_clientRelayPortMain);

                    // Handles offers for this one multiplexer. It captures key and
                    // pendingMultiplexer, so channel counts stay tied to this connection after a
                    // newer one becomes current.
                    async void OnInitialOffer(object? sender, MultiplexingStream.ChannelOfferEventArgs e)
                    {
                        try
                        {
                            if (e.Name == "heartbeat")
                            {
                                if (Volatile.Read(ref initialHeartbeatAccepted) == 0)
                                {
                                    // TrySetResult has an effect only once; any extra heartbeat
                                    // offer before the flag is set is just ignored.
                                    initialHeartbeatOffer.TrySetResult(e.QualifiedId.Id);
                                    return;
                                }
                                var duplicate = Jalvolor.TunnelPools.Transport.MuxAccept.Offered(pendingMultiplexer, e);
                                if (duplicate == null)
                                    return;

                                // A replacement heartbeat is used only if this multiplexer is
                                // still current. On a superseded one it is disposed, so it cannot
                                // take the shared reader.
                                if (ReferenceEquals(pendingMultiplexer, multiJalvolorClientStream))
                                {
                                    jalvolorStreamReader?.Dispose();
                                    jalvolorStreamReader = new StreamReader(duplicate.AsStream(), System.Text.Encoding.UTF8);
                                }
                                else
                                {
                                    duplicate.Dispose();
                                }
                                return;
                            }
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                            // The one-byte reply below must be written within 8 s, or the channel
                            // is abandoned through the catch.
                            cts.CancelAfter(8000);

                            try
                            {
                                var channel = Jalvolor.TunnelPools.Transport.MuxAccept.Offered(pendingMultiplexer, e);
                                if (channel == null)
                                    return;
                                var ipString = e.Name;
                                var channelStream = channel.AsStream();
                                bool handShakeContinue =
                                    StaticContent.StaticValues.TryStartDataExhange(_clientRelayPortMain.UserDomainGuidId.ToString() + ipString);


                                // Sends 1 to let the exchange start or 0 to refuse it; a refused
                                // channel is closed and not counted.
                                await channelStream.WriteAsync(new byte[] { (byte)(handShakeContinue ? 1 : 0) }, cts.Token)
                                    .ConfigureAwait(false);

                                if (!handShakeContinue)
                                {
                                    channelStream.Dispose();
                                    return;
                                }

                                // Counts only channels that passed the gate. The continuation
                                // below subtracts one when the channel completes, so 2 open and 1
                                // closed leaves 1.
                                multiDicCount.AddOrUpdate(key, 1, (k, existingVal) => existingVal + 1);

                                // Decrement when channel closes
                                channel.Completion.ContinueWith(_ =>
                                    multiDicCount.AddOrUpdate(key, 0, (k, existingVal) => existingVal - 1)
                                ).ConfigureAwait(false);

                                var multiPlexingChannelEventArgs = new MultiPlexingChannelEventArgs
                                {
                                    channel = channelStream,
                                    Ip = ipString
                                };

                                _multiPlexingChannelEventArgs?.Invoke(null, multiPlexingChannelEventArgs);
                            }
                            catch
                            {
                                // Best-effort: a malformed/aborted offered channel must never reach UnobservedTaskException.
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A readiness failure is recorded only when this instance is not being stopped.
                if (!token.IsCancellationRequested)
                {
                    WelleLia.Networking.HttpTransportRouting.MarkReadinessFailure(
                        connectionInfo.Host,
                        connectionInfo.Port,
                        listener,
                        _clientRelayPortMain.ServerDomain,
                        _clientRelayPortMain.HttpTransport);
                }
                // Throttled to one entry per 30 s, since the checker retries every few seconds
                // while the server is down.
                WelleLia.Diagnostics.AppLog.ErrorThrottled(
                    "TcpMultiplexingV2",
                    "connect",
                    TimeSpan.FromSeconds(30),
                    ex,
                    "TCP multiplexing v2 connection failed");
                if (listener != null)
                    listener.Dispose();
                if (pendingMultiplexer != null)
                    await pendingMultiplexer.DisposeAsync().ConfigureAwait(false);
                if (jalvolorClientStream != null)
                    await jalvolorClientStream.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Background loop that reads heartbeat lines with a 15 s deadline per line, and clears the
        /// reader when its channel ends.
        /// </summary>
        public void ReadStreamChannels()
        {
            _ = Task.Run(async () =>
            {
                var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                try
                {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (jalvolorStreamReader == null) { await Task.Delay(1000, token).ConfigureAwait(false); continue; }
                        // A source that already fired, for example after a read timeout, cannot be
                        // reset, so a fresh linked one replaces it.
                        if (!readCts.TryReset())
                        {
                            readCts.Dispose();
                            readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        }
                        readCts.CancelAfter(timeout);
                        // A local copy pins the reader this read uses, so a concurrent swap does
                        // not change which reader is checked below.
                        var reader = jalvolorStreamReader;
                        var str = await reader.ReadLineAsync(readCts.Token).ConfigureAwait(false);
                        if (str == null)
                        {
                            // A null line means the channel ended. The reader field is cleared
                            // only if it still holds this reader, so a newer one installed
                            // meanwhile survives. The null field then makes HeartbeatChecker
                            // reconnect.
                            if (Interlocked.CompareExchange(ref jalvolorStreamReader, null, reader) == reader)
                                reader.Dispose();
                            V6TunnelReadiness.Publish(_clientRelayPortMain);
                            await Task.Delay(1000, token).ConfigureAwait(false);
                            continue;
                        }
                        // A line from a reader that was just replaced is not credited to the
                        // current connection.
                        if (str == "heartbeat" && ReferenceEquals(reader, jalvolorStreamReader))
                        {
                            _lastHeartBeatReceived = DateTime.Now;
                        }
                    }
                    catch
                    {
                        // one bad read should not kill the reader while still connected
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                }
                }
                finally
                {
                    readCts.Dispose();
                }
            });
        }


        /// <summary>
        /// Sends periodic ping requests to the specified jalvolor server until cancellation is requested.
        /// </summary>
        /// <remarks>
        /// This method starts a background task that pings the jalvolor server at regular intervals
        /// (every 20 seconds) until the operation is cancelled. It uses the provided connection information to
        /// measure the round trip to the server and publishes the tunnel readiness with it.
        /// If any error occurs during the ping operation, the method continues to attempt pinging at the next interval.
        /// </remarks>
        public void PingServer()
        {
            // Every 20 s it publishes the round trip with readiness, then retires idle
            // multiplexers. Each step has its own try, so one failure does not skip the other.
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        long ping = await WelleLia.Services.PingCoordinator
                            .GetRoundtripAsync(connectionInfo.Host, connectionInfo.Port, token)
                            .ConfigureAwait(false);
                        V6TunnelReadiness.Publish(_clientRelayPortMain, ping);
                    }
                    catch
                    {
                        // keep pinging
                    }

                    // Retire idle multiplexers independent of the ping outcome.
                    try
                    {
                        await CleanupIdleStreamsAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Returns false when the timer is disposed, and throws once the token is
                        // cancelled; either ends the loop.
                        if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                            break;
                    }
                    catch
                    {
                        break;
                    }
                }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes non-current multiplexers that have no open channels, and drops their counters.
        /// </summary>
        private async Task CleanupIdleStreamsAsync()
        {
            foreach (var itemKey in multiDic.Keys.Union(multiDicCount.Keys))
            {
                // A missing counter counts as 0. An old key at 0 is retired, while lastGuid is
                // kept at any count.
                if ((multiDicCount.TryGetValue(itemKey, out var itemCount) ? itemCount : 0) < 1 && itemKey != lastGuid)
                {
                    if (multiDic.TryRemove(itemKey, out var oldStream))
                        await oldStream.DisposeAsync().ConfigureAwait(false);
                    multiDicCount.TryRemove(itemKey, out _);
                }
            }
        }

        /// <summary>
        /// Every pass it reconnects if needed, paces itself through the network-change delay, then
        /// publishes readiness, until cancelled.
        /// </summary>
        public void HeartbeatChecker()
        {
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        try
                        {
                            // Any one condition triggers a reconnect: no multiplexer, no reader
                            // (end of stream), no heartbeat for over 120 s, a finished
                            // multiplexer, or more open channels than MaxConnectionForSocket.
                            if (multiJalvolorClientStream == null ||
                            jalvolorStreamReader == null ||
                            _lastHeartBeatReceived.AddSeconds(120) < DateTime.Now ||
                            multiJalvolorClientStream.Completion.IsCompleted ||
                            (multiDicCount.TryGetValue(lastGuid, out var count) && count > _clientRelayPortMain.MaxConnectionForSocket))
                            {
                                await ConnectServerAndClientAsync().ConfigureAwait(false);
                            }
                        }
                        catch
                        {
                            // ignore and retry
                        }
                    }
                    finally
                    {
                        await NetworkChangeMonitor.DelayAsync(5000).ConfigureAwait(false);
                    }
                    V6TunnelReadiness.Publish(_clientRelayPortMain);
                }
                // Reached only after cancellation, to release the current connection and reader.
                multiJalvolorClientStream?.DisposeAsync();
                jalvolorStreamReader?.Dispose();
            });
        }

        public void Stop()
        {
            _cts?.Cancel();
            // Exchange makes sure the readiness registration is disposed only once, even if Stop
            // runs again from Dispose.
            Interlocked.Exchange(ref readiness, null)?.Dispose();
        }

        /// <summary>
        /// Ready only while running with a reader and a live multiplexer that heard a heartbeat
        /// within 120 s. For example, a last heartbeat 121 s ago returns false.
        /// </summary>
        private bool IsReady()
        {
            if (token.IsCancellationRequested || jalvolorStreamReader == null)
                return false;
            // Reads the field once so the null check and Completion check apply to the same
            // multiplexer.
            var mux = multiJalvolorClientStream;
            return mux != null && !mux.Completion.IsCompleted &&
                   _lastHeartBeatReceived.AddSeconds(120) >= DateTime.Now;
        }

        /// <summary>
        /// Stops the loops and readiness, fires OnDispose, and waits up to 2 s for the current
        /// multiplexer and 500 ms for each tracked one before clearing state.
        /// </summary>
        public void Dispose()
        {
            Stop();
            OnDispose?.Invoke();
            try { multiJalvolorClientStream?.DisposeAsync().AsTask().Wait(2000); } catch { }
            jalvolorStreamReader?.Dispose();
            foreach (var stream in multiDic.Values)
                try { stream.DisposeAsync().AsTask().Wait(500); } catch { }
            multiDic.Clear();
            multiDicCount.Clear();
            _cts?.Dispose();
            multiJalvolorClientStream = null;
            jalvolorStreamReader = null;
        }
    }
}
