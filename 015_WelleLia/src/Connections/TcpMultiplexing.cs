/*
 * Keeps a client tunnel to a relay server open by running one multiplexed TCP connection at a time
 * and handing each channel the server offers to subscribers of _multiPlexingChannelEventArgs.
 * Start sets the shared fields and then launches three background loops. HeartbeatChecker
 * reconnects whenever the current multiplexer is missing, finished, silent or overloaded.
 * ReadStreamChannels reads "heartbeat" lines to refresh the last-heartbeat time. PingServer
 * measures the round trip, writes the tunnel status and retires drained multiplexers. All loops
 * share the token, the current multiplexer and reader, and the per-key dictionaries, so Start must
 * run before any other member.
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
    public class TcpMultiplexing : IClientAcceptor
    {
        /// <summary>
        /// Linked to the caller's token in Start; cancelling it through Stop ends every background
        /// loop, because each loop polls the token.
        /// </summary>
        private CancellationTokenSource _cts;
        private CancellationToken token;
        /// <summary>
        /// Used twice: as the deadline for a whole connect attempt, and as the deadline for each
        /// heartbeat line read.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(15);

        private MultiplexingStream.Options options = new MultiplexingStream.Options();

        private ConnectionInfo connectionInfo;

        /// <summary>
        /// Number of open data channels for each multiplexer key. It goes up when a channel is
        /// accepted and down when it completes, and it drives both the overload reconnect and idle
        /// cleanup.
        /// </summary>
        private ConcurrentDictionary<Guid, int> multiDicCount = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Key of the most recently connected multiplexer; CleanupIdleStreamsAsync skips this key
        /// so the live connection is never retired.
        /// </summary>
        private Guid lastGuid = Guid.Empty;

        /// <summary>
        /// Initialised to now, so the 120-second staleness test cannot fire early. The first
        /// connect is instead forced by the null multiplexer check.
        /// </summary>
        private DateTime _lastHeartBeatReceived = DateTime.Now;

        private ClientRelayPort _clientRelayPortMain;

        /// <summary>
        /// Every multiplexer not yet retired, keyed by the Guid sent on its socket. Older ones stay
        /// here, still serving their channels, until their count drains to zero.
        /// </summary>
        private ConcurrentDictionary<Guid, MultiplexingStream> multiDic =
            new ConcurrentDictionary<Guid, MultiplexingStream>();

        /// <summary>
        /// Receives each accepted data channel as a stream, together with the offered channel name
        /// as Ip; it is invoked with a null sender.
        /// </summary>
        public EventHandler<MultiPlexingChannelEventArgs> _multiPlexingChannelEventArgs;
        private MultiplexingStream? multiJalvolorClientStream;
        private StreamReader? jalvolorStreamReader;

        /// <summary>Fired on dispose.</summary>
        public Action? OnDispose { get; set; }

        public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            // Defense in depth: ignore Nerdbank mux stream-state races if one reaches us.
            Jalvolor.TunnelPools.Transport.MuxCrashGuard.Install(message =>
                Diagnostics.AppLog.Error("MuxCrashGuard", message));
            // The linked source lets Stop cancel this instance's loops without cancelling the
            // caller's token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            token = _cts.Token;
            options.TraceSource = new TraceSource("MultiplexingStream", SourceLevels.Off);
            // The server end of the tunnel has to speak the same multiplexing protocol version for
            // the handshake to succeed.
            options.ProtocolMajorVersion = 3;
            _clientRelayPortMain = clientRelayPortMain;
            connectionInfo = clientRelayPortMain.ConnectionInfo;

            // Nothing connects here directly. The checker's first pass sees a null multiplexer and
            // calls ConnectServerAndClientAsync.
            HeartbeatChecker();
            PingServer();
            ReadStreamChannels();
        }

        /// <summary>
        /// Opens a fresh socket and multiplexer and makes it current. It accepts the "heartbeat"
        /// channel first and wires ChannelOffered for data channels. On any failure it logs and
        /// disposes everything it created, leaving the previous multiplexer in place.
        /// </summary>
        public async Task ConnectServerAndClientAsync()
        {
            if (token.IsCancellationRequested)
                return;

            var listener = MySocket.GetServerSocket(_clientRelayPortMain, connectionInfo.AddressFamily);
            // The linked source times out after 15 s, so one hung connect cannot stall the checker
            // loop for long.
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
                // The new key goes out raw on the socket before any multiplexer framing. The same
                // key then indexes both dictionaries.
                await listener.SendAsync(key.ToByteArray(), SocketFlags.None, cancellationTokenSource.Token).ConfigureAwait(false);

                if (listener.Connected)
                {
                    // The second argument gives the stream ownership of the socket, so disposing
                    // the stream closes the socket too.
                    jalvolorClientStream = new NetworkStream(listener, true);
                    pendingMultiplexer = await MultiplexingStream.CreateAsync(
                        jalvolorClientStream,
                        options,
                        cancellationTokenSource.Token).ConfigureAwait(false);

                    // The heartbeat channel is the first channel accepted by every multiplexer.
                    var heartbeatChannel = await Jalvolor.TunnelPools.Transport.MuxAccept.ByNameAsync(
                        pendingMultiplexer,
                        "heartbeat",
                        cancellationTokenSource.Token).ConfigureAwait(false);
                    // Only after the heartbeat channel is accepted does the new multiplexer become
                    // current, and its reader replaces the old one.
                    multiJalvolorClientStream = pendingMultiplexer;
                    jalvolorStreamReader?.Dispose();
                    jalvolorStreamReader = new StreamReader(heartbeatChannel.AsStream(), System.Text.Encoding.UTF8);

                    lastGuid = key;
                    // The key is a fresh Guid, so this always adds a new entry rather than
                    // replacing one.
                    multiDic.AddOrUpdate(key, multiJalvolorClientStream, (k, _) => multiJalvolorClientStream);
                    // The handler captures key and pendingMultiplexer. Channels therefore count
                    // against their own multiplexer even after a newer one becomes current.
                    multiJalvolorClientStream.ChannelOffered += async (sender, e) =>
                    {
                        try
                        {
                            // A later "heartbeat" offer replaces the shared reader rather than
                            // being raised to subscribers as a data channel.
                            if (e.Name == "heartbeat")
                            {
                                var heartbeatChannel = await pendingMultiplexer.AcceptChannelAsync(
                                        "heartbeat",
                                        cancellationToken: CancellationToken.None)
                                    .ConfigureAwait(false);
                                jalvolorStreamReader?.Dispose();
                                jalvolorStreamReader = new StreamReader(heartbeatChannel.AsStream(), System.Text.Encoding.UTF8);
                                return;
                            }
                            var channel = await pendingMultiplexer.AcceptChannelAsync(
                                    e.Name,
                                    cancellationToken: CancellationToken.None)
                                .ConfigureAwait(false);

                            // Example: three accepted channels give a count of 3; as each
                            // completes the continuation subtracts one, back to 0.
                            multiDicCount.AddOrUpdate(key, 1, (k, v) => v + 1);

                            channel.Completion.ContinueWith(_ =>
                                multiDicCount.AddOrUpdate(key, 0, (k, v) => v - 1)
                            ).ConfigureAwait(false);

                            var multiPlexingChannelEventArgs = new MultiPlexingChannelEventArgs
                            {
                                channel = channel.AsStream(),
                                Ip = e.Name
                            };

                            _multiPlexingChannelEventArgs?.Invoke(null, multiPlexingChannelEventArgs);
                        }
                        catch
                        {
                            // Best-effort: a malformed/aborted offered channel must never reach UnobservedTaskException.
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // A readiness failure is recorded only when the attempt failed on its own. It is
                // skipped when the whole instance is being stopped.
                if (!token.IsCancellationRequested)
                {
                    WelleLia.Networking.HttpTransportRouting.MarkReadinessFailure(
                        connectionInfo.Host,
                        connectionInfo.Port,
                        listener,
                        _clientRelayPortMain.ServerDomain,
                        _clientRelayPortMain.HttpTransport);
                }
                // Throttled to one entry per 30 s, because the checker retries every few seconds
                // while the server is unreachable.
                WelleLia.Diagnostics.AppLog.ErrorThrottled(
                    "TcpMultiplexing",
                    "connect",
                    TimeSpan.FromSeconds(30),
                    ex,
                    "TCP multiplexing connection failed");
                if (listener != null)
                    listener.Dispose();
                if (pendingMultiplexer != null)
                    await pendingMultiplexer.DisposeAsync().ConfigureAwait(false);
                if (jalvolorClientStream != null)
                    await jalvolorClientStream.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // The timeout source is disposed on both paths. The multiplexer does not keep
                // using its token after creation and acceptance finish.
                cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Runs a background loop that reads lines from whichever heartbeat reader is current. It
        /// waits a second whenever no reader exists yet.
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
                        // TryReset fails once the source has already fired, for example after a
                        // read timed out. In that case a new linked source replaces it.
                        if (!readCts.TryReset())
                        {
                            readCts.Dispose();
                            readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        }
                        readCts.CancelAfter(timeout);
                        // A read that gets no line within 15 s is cancelled and lands in the
                        // catch, so a silent channel does not block the loop forever.
                        var str = await jalvolorStreamReader.ReadLineAsync(readCts.Token).ConfigureAwait(false);
                        if (str == "heartbeat")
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
        /// measure the round trip to the server and updates the tunnel status information.
        /// If any error occurs during the ping operation, the method continues to attempt pinging at the next interval.
        /// </remarks>
        public void PingServer()
        {
            // Runs on a 20-second PeriodicTimer. Each tick pings, updates status, then retires
            // idle multiplexers, each step with its own try so one failure does not skip the rest.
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
                        if (StaticValues.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out var clientRelayPort))
                        {
                            // Example: with the last heartbeat 250 s ago, 250 > 240 gives
                            // "Connecting"; at 100 s ago the status is "OK".
                            clientRelayPort.TunnelStatus = _lastHeartBeatReceived.AddSeconds(240) < DateTime.Now
                                ? "Connecting"
                                : "OK";
                            clientRelayPort.Ping = ping;
                            StaticValues.sessionStatus.UserTunnel.AddOrUpdate(_clientRelayPortMain.UserDomainGuidId,
                                clientRelayPort, (key, clientRelayPort) =>
                                {
                                    return clientRelayPort;
                                });
                        }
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
                        // Returns false if the timer is disposed, and throws once the token is
                        // cancelled. Either way the loop ends.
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
        /// Disposes every non-current multiplexer that has no open channels, and drops its counter.
        /// </summary>
        private async Task CleanupIdleStreamsAsync()
        {
            foreach (var itemKey in multiDic.Keys.Union(multiDicCount.Keys))
            {
                // A key with no counter counts as 0. For example, an old key A with count 0 is
                // disposed, while the current lastGuid survives even at 0.
                if ((multiDicCount.TryGetValue(itemKey, out var itemCount) ? itemCount : 0) < 1 && itemKey != lastGuid)
                {
                    if (multiDic.TryRemove(itemKey, out var oldStream))
                        await oldStream.DisposeAsync().ConfigureAwait(false);
                    multiDicCount.TryRemove(itemKey, out _);
                }
            }
        }

        /// <summary>
        /// Checks every 5 s whether the tunnel needs a new connection, and calls
        /// ConnectServerAndClientAsync when it does.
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
                            // A live multiplexer's Completion task is still pending, so any other
                            // status means it has ended. A count above MaxConnectionForSocket
                            // opens a new multiplexer for new channels.
                            if (multiJalvolorClientStream == null ||
                            _lastHeartBeatReceived.AddSeconds(120) < DateTime.Now ||
                            multiJalvolorClientStream.Completion.Status != TaskStatus.WaitingForActivation ||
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
                        // event-backed: reconnect promptly on an OS network-state change
                        await NetworkChangeMonitor.DelayAsync(5000).ConfigureAwait(false);
                    }

                }
                // Runs only after cancellation ends the loop, releasing the current connection and
                // reader.
                multiJalvolorClientStream?.DisposeAsync();
                jalvolorStreamReader?.Dispose();
            });
        }

        public void Stop()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Stops the loops, fires OnDispose, then gives the current multiplexer 2 s and each
        /// tracked one 500 ms to dispose before clearing all state.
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
