/*
 * Runs the client end of a LiteNetLib relay in which one connection carries many LiteChannelStream
 * instances under two levels of flow control. Start binds the manager and registers it in
 * StaticValues for shared polling and readiness reporting. It then runs two loops: one that every
 * two seconds restarts the manager and connects when no peer is up, and MonitorTransportAsync,
 * which after six idle seconds may move to an HTTPS datagram route. An Open frame starts a
 * handshake that reads a 50-byte identity and answers with one status byte before the stream is
 * handed to _kcpChannelEventArgs. Pause and Resume frames drive _outboundGate for the whole
 * connection (id 0) or a per-stream gate, while OnConnQueuedDelta sends Pause and Resume back as
 * inbound queued bytes cross ConnHigh and ConnLow.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using Jalvolor.KcpStream;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Diagnostics;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;
using WelleLia.Event;

namespace WelleLia.Connections
{
    public sealed class KcpClientAcceptorV2 : INetEventListener, IClientAcceptor, IDisposable
    {
        private readonly ConcurrentDictionary<int, LiteChannelStream> _streams = new();
        private CancellationToken _cancellationToken = CancellationToken.None;
        private NetManager _cli;
        /// <summary>
        /// Volatile because UnsyncedEvents delivers callbacks on the network thread while the
        /// reconnect loop also assigns the peer.
        /// </summary>
        private volatile NetPeer _peer;
        public EventHandler<MultiPlexingChannelEventArgs> _kcpChannelEventArgs;
        private ClientRelayPort _clientRelayPortMain;
        private ConnectionInfo connectionInfo;

        public Action OnDispose { get; set; }

        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Shared by every stream; a connection-level Pause from the server blocks all outbound
        /// writes through it.
        /// </summary>
        private readonly FlowGate _outboundGate = new FlowGate();
        /// <summary>
        /// Per-stream gates keyed by stream id, for Pause and Resume frames that carry a non-zero
        /// id.
        /// </summary>
        private readonly ConcurrentDictionary<int, FlowGate> _streamGates = new();
        /// <summary>
        /// Sum of the deltas reported by streams, which drives the connection-level Pause and
        /// Resume sent to the server.
        /// </summary>
        private long _connQueuedBytes;
        private volatile bool _remotePaused;
        /// <summary>
        /// Bumped on every global Pause, every global Resume and every disconnect, so a watchdog
        /// armed under an older value does nothing.
        /// </summary>
        private int _globalPauseEpoch;
        /// <summary>
        /// Set to 1 by the first Dispose call; later calls return at once.
        /// </summary>
        private int _disposed;
        private IDisposable readiness;
        private static readonly TimeSpan GlobalPauseWatchdog = TimeSpan.FromSeconds(90);

        /// <summary>
        /// The thresholds form a hysteresis band: on desktop Pause is sent at 64 MiB queued and
        /// Resume only once the total falls to 32 MiB, which avoids toggling on every delta.
        /// </summary>
        private static readonly long ConnHigh = RelayBufferPolicy.IsMobile ? 16L * 1024 * 1024 : 64L * 1024 * 1024;
        private static readonly long ConnLow = RelayBufferPolicy.IsMobile ? 8L * 1024 * 1024 : 32L * 1024 * 1024;
        private static readonly Jalvolor.KcpStream.LiteChannelStreamLimits StreamLimits = RelayBufferPolicy.IsMobile
            ? Jalvolor.KcpStream.LiteChannelStreamLimits.Mobile
            : Jalvolor.KcpStream.LiteChannelStreamLimits.Desktop;

        public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            // A port of zero means no KCP relay is configured, so nothing is started and the token
            // stays None.
            if (clientRelayPortMain.NetManagerPort == 0)
                return;

            _clientRelayPortMain = clientRelayPortMain;
            connectionInfo = clientRelayPortMain.ConnectionInfo;
            if (OutboundProxy.Select(connectionInfo.Host, "tcp") != null && connectionInfo.KcpHostOverride == null)
                throw new NotSupportedException("KCP requires a SOCKS5 UDP association when --proxy is configured.");

            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellationToken = _cts.Token;

            // UnsyncedEvents makes LiteNetLib raise listener callbacks from its own network
            // thread, which is why the shared state uses concurrent collections and Interlocked.
            _cli = new NetManager(this)
            {
                IPv6Enabled = true,
                DisconnectTimeout = 30000,
                UpdateTime = 15,
                ChannelsCount = 64,
                ReconnectDelay = 1000,
                MaxConnectAttempts = int.MaxValue,
                AutoRecycle = true,
                UnsyncedEvents = true
            };

            // The result is ignored; when this first bind fails, the reconnect loop retries it.
            KcpRelayBinding.Start(_cli, clientRelayPortMain, default);

            // Readiness holds while the acceptor is uncancelled and at least one peer is
            // connected; Stop disposes the registration.
            readiness = V6TunnelReadiness.Register(clientRelayPortMain, () => !_cancellationToken.IsCancellationRequested && _cli.ConnectedPeersCount > 0);

            // Registered under the user's domain id; Dispose removes the entry only when it still
            // holds this manager.
            StaticValues._netManagers[_clientRelayPortMain.UserDomainGuidId] = _cli;
            StaticValues.StartManagerPoll();

            _ = MonitorTransportAsync();
            _ = Task.Run(async () =>
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if(!_cli.IsRunning)
                        {
                            // The continue still passes through the finally block, so a failed
                            // bind waits two seconds instead of spinning.
                            if (!KcpRelayBinding.Start(_cli, _clientRelayPortMain, _cancellationToken))
                            {
                                AppLog.WarningThrottled(nameof(KcpClientAcceptorV2), "network-unavailable", TimeSpan.FromMinutes(1), "Selected network is unavailable; KCP v2 relay not opened");
                                continue;
                            }
                        }

                        // A connect is issued only while no peer is connected, so a live
                        // connection is left alone.
                        if (_cli.ConnectedPeersCount < 1)
                            _peer = _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host, connectionInfo.KcpPort, "ltnt");
                    }
                    catch (Exception) { }
                    finally
                    {
                        // When this delay throws on cancellation, the task ends with that
                        // exception; the loop has no catch outside the try.
                        await NetworkChangeMonitor.DelayAsync(2000,
                            _cancellationToken).ConfigureAwait(false);
                    }
                }
            });
        }

        public void PollOnce()
        {
            _cli.PollEvents();
        }

        private async Task MonitorTransportAsync()
        {
            var waiting = Stopwatch.StartNew();
            try
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    // The stopwatch restarts whenever a peer is connected, so the reroute check
                    // needs six straight seconds without one.
                    if (_cli.ConnectedPeersCount > 0)
                    {
                        waiting.Restart();
                    }
                    else if (waiting.Elapsed >= TimeSpan.FromSeconds(6))
                    {
                        var before = (connectionInfo.KcpHostOverride, connectionInfo.KcpPort);
                        if (await ProxyTunnelRouting.TryUseHttpsDatagramAsync(_clientRelayPortMain, "kcp",
                                _cancellationToken).ConfigureAwait(false) &&
                            before != (connectionInfo.KcpHostOverride, connectionInfo.KcpPort))
                        {
                            // Reroute either disconnects all peers or rebinds the manager; Connect
                            // is called only when the manager came back running.
                            KcpRelayBinding.Reroute(_cli, _clientRelayPortMain, _cancellationToken);
                            if (_cli.IsRunning)
                            {
                                _peer = _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host,
                                    connectionInfo.KcpPort, "ltnt");
                            }
                        }

                        waiting.Restart();
                    }

                    await Task.Delay(1000, _cancellationToken).ConfigureAwait(false);
                }
            }
            catch(OperationCanceledException) when(_cancellationToken.IsCancellationRequested)
            {
                    
            }
        }

        #region INetEventListener

        public void OnPeerConnected(NetPeer peer)
        {
            // Connect and disconnect both republish readiness, so its predicate is read again at
            // once.
            V6TunnelReadiness.Publish(_clientRelayPortMain);
            AppLog.Information(nameof(KcpClientAcceptorV2), "KCP v2 peer connected");
        }

        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            AppLog.Warning(nameof(KcpClientAcceptorV2), $"KCP v2 peer disconnected: reason={info.Reason}");
            if (_peer == peer) _peer = null;

            // Streams cannot survive a transport reconnect; release their backpressure and per-stream memory budgets.
            V6TunnelReadiness.Publish(_clientRelayPortMain);
            CleanupAllStreams();
            // With every stream gone, the connection-level counters are reset, and the epoch bump
            // disarms any pending watchdog before the outbound gate is reopened.
            Interlocked.Exchange(ref _connQueuedBytes, 0);
            _remotePaused = false;
            Interlocked.Increment(ref _globalPauseEpoch);
            _outboundGate.Resume();
            // A disconnect that happens after cancellation finishes the teardown here.
            if (_cancellationToken.IsCancellationRequested) Dispose();
        }

        public void OnConnectionRequest(ConnectionRequest req)
        {
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
            // Latency updates arrive periodically, so they double as a hook to dispose once the
            // token is cancelled.
            if (_cancellationToken.IsCancellationRequested) Dispose();
            else V6TunnelReadiness.Publish(_clientRelayPortMain, latency);
        }

        public void OnNetworkError(IPEndPoint ep, SocketError err)
        {
            AppLog.Warning(nameof(KcpClientAcceptorV2), $"KCP v2 network error: socketError={err}");
        }

        #endregion

        #region OnNetworkReceive

        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber,
            DeliveryMethod deliveryMethod)
        {
            // Written for every received datagram, before parsing, so activity is recorded even
            // when the datagram holds no valid frame.
            Volatile.Write(ref StaticValues._lastActivityTicks, DateTime.UtcNow.Ticks);

            Span<byte> data = reader.RawData.AsSpan(reader.UserDataOffset, reader.UserDataSize);
            // Unlike the V1 acceptor, every frame packed in the datagram is processed; the loop
            // stops at the first slice that does not parse.
            while (Framing.TryParse(data, out var type, out var id, out var payload))
            {
                switch (type)
                {
                    case FrameType.Open:
                        HandleOpen(id, peer);
                        break;

                    case FrameType.Data:
                        HandleData(id, payload);
                        break;

                    case FrameType.Fin:
                        HandleFin(id);
                        break;

                    case FrameType.Pause:
                        // An id of 0 addresses the whole connection rather than a stream.
                        if (id == 0)
                        {
                            _outboundGate.Pause();       // pause every outbound stream on this connection
                            ArmGlobalPauseWatchdog();
                        }
                        else if (_streamGates.TryGetValue(id, out var g)) g.Pause();
                        break;

                    case FrameType.Resume:
                        if (id == 0)
                        {
                            Interlocked.Increment(ref _globalPauseEpoch); // invalidate watchdog
                            _outboundGate.Resume();
                        }
                        else if (_streamGates.TryGetValue(id, out var g)) g.Resume();
                        break;
                }

                // Each frame is a 9-byte header followed by its payload, so a Data frame with a
                // 100-byte payload advances the span by 109 bytes.
                data = data.Slice(9 + payload.Length);
            }
        }

        private void HandleOpen(int id, NetPeer peer)
        {
            // A duplicate Open is ignored; TryAdd below also covers a race between two Opens for
            // the same id.
            if (_streams.ContainsKey(id)) return;

            var gate = new FlowGate();
            // CleanupStream is handed to the stream as a callback, and OnConnQueuedDelta feeds the
            // connection-wide byte counter.
            var st = new LiteChannelStream(id, peer, _outboundGate, gate,
                OnConnQueuedDelta,
                CleanupStream, StreamLimits);
            if (!_streams.TryAdd(id, st)) { st.Dispose(); return; }
            _streamGates[id] = gate;
            // Not awaited; the handshake completes or cleans up on its own.
            RunOpenHandshakeAsync(id, st);
        }

        private async Task RunOpenHandshakeAsync(int id, LiteChannelStream st)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
            // The whole handshake, covering the identity read and the status write, must finish
            // within 8 seconds or it is cancelled and the stream cleaned up.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                var ip = await ReadRelayIdentityAsync(st, cts.Token).ConfigureAwait(false);
                // The key is the user's domain id followed by the identity string read from the
                // stream.
                var ok = StaticValues.TryStartDataExhange(
                    _clientRelayPortMain.UserDomainGuidId + ip);
                // The status byte is 1 when the exchange may start and 0 when it is refused; it is
                // written before a refused stream is cleaned up.
                await st.WriteAsync(new byte[] { (byte)(ok ? 1 : 0) }, cts.Token).ConfigureAwait(false);
                if (!ok) { CleanupStream(id); return; }
                _kcpChannelEventArgs?.Invoke(null, new MultiPlexingChannelEventArgs { channel = st, Ip = ip });
            }
            catch { CleanupStream(id); }
        }

        internal static async Task<string> ReadRelayIdentityAsync(Stream stream, CancellationToken token)
        {
            var identity = new byte[50];
            await stream.ReadExactlyAsync(identity, token).ConfigureAwait(false);
            // The identity is exactly 50 bytes decoded as UTF-8, with trailing NUL, space and
            // line-ending characters trimmed.
            return System.Text.Encoding.UTF8.GetString(identity).TrimEnd('\0', ' ', '\r', '\n', '\t');
        }

        /// <summary>
        /// Copies bytes into dst until term1 or a non-zero term2 appears, max bytes are read, or
        /// the stream ends; the terminator itself is not copied.
        /// </summary>
        private static async Task<int> ReadUntilTerminatorAsync(Stream st, byte[] dst,
            byte term1, byte term2, int max, CancellationToken ct)
        {
            if (max <= 0)
                return 0;

            int total = 0;
            var tmp = new byte[32];
            while (total < max)
            {
                // Reads at most 32 bytes at a time, never past the max limit.
                var want = Math.Min(tmp.Length, max - total);
                int n = await st.ReadAsync(tmp, 0, want, ct).ConfigureAwait(false);
                if (n <= 0) break;
                int take = n, stop = -1;
                for (int i = 0; i < n; i++)
                    if (tmp[i] == term1 || (term2 != 0 && tmp[i] == term2)) { stop = i; break; }
                // Bytes read after the terminator in the same chunk are dropped.
                if (stop >= 0) take = stop;
                Buffer.BlockCopy(tmp, 0, dst, total, take);
                total += take;
                if (stop >= 0) break;
            }
            return total;
        }

        private void HandleData(int id, ReadOnlySpan<byte> payload)
        {
            if (!_streams.TryGetValue(id, out var st)) return;
            // The payload is passed as a span; a continuation is attached only when the call does
            // not complete synchronously.
            var vt = st.OnDataFast(payload, CancellationToken.None);
            // A faulted asynchronous write removes the stream, so one failed stream does not stall
            // the others.
            if (!vt.IsCompletedSuccessfully)
                vt.AsTask().ContinueWith(t => { if (t.IsFaulted) CleanupStream(id); },
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        private void HandleFin(int id)
        {
            // Only marks the end of input; the entry and its gate stay registered until
            // CleanupStream runs.
            if (_streams.TryGetValue(id, out var st)) { try { st.OnFin(); } catch { } }
        }

        #endregion

        private void CleanupStream(int id)
        {
            // TryRemove so a stream is finished and disposed only once when several paths trigger cleanup.
            if (_streams.TryRemove(id, out LiteChannelStream st))
            {
                try { st.OnFin(); } catch { }
                try { st.Dispose(); } catch { }
            }
            // The gate is removed even when the stream was already gone, so later Pause or Resume
            // frames for this id are ignored.
            _streamGates.TryRemove(id, out _);
            ResetConnAccountingIfIdle();
        }

        private void CleanupAllStreams()
        {
            // Takes a snapshot of the keys so CleanupStream can remove entries while the loop
            // runs.
            foreach (var id in _streams.Keys.ToArray()) CleanupStream(id);
        }

        private void ResetConnAccountingIfIdle()
        {
            // Runs only once the last stream is gone, when queued bytes should have returned to
            // zero.
            if (!_streams.IsEmpty) return;
            var drift = Interlocked.Exchange(ref _connQueuedBytes, 0);
            if (drift != 0) AppLog.Warning(nameof(KcpClientAcceptorV2), $"KCP v2 inbound byte counter drifted by {drift} with no open streams; reset");
            // With nothing queued, a Pause earlier sent to the server is lifted.
            if (_remotePaused) { SendControl(FrameType.Resume, 0); _remotePaused = false; }
        }

        private void ArmGlobalPauseWatchdog()
        {
            // The new epoch is captured, so any later Resume, Pause or disconnect turns this
            // watchdog into a no-op.
            var epoch = Interlocked.Increment(ref _globalPauseEpoch);
            Task.Delay(GlobalPauseWatchdog, _cancellationToken).ContinueWith(t =>
            {
                // After 90 seconds the outbound gate is reopened locally, but only if it is still
                // paused under the same epoch.
                if (t.IsCanceled || Volatile.Read(ref _globalPauseEpoch) != epoch || !_outboundGate.IsPaused) return;
                AppLog.Warning(nameof(KcpClientAcceptorV2), $"KCP v2 conn-level PAUSE held for {GlobalPauseWatchdog.TotalSeconds:0}s without RESUME; resuming locally (server-side counter drift)");
                _outboundGate.Resume();
            }, TaskScheduler.Default);
        }

        private void OnConnQueuedDelta(int delta)
        {
            var q = Interlocked.Add(ref _connQueuedBytes, delta);
            // The _remotePaused flag makes each crossing send just one control frame instead of
            // one per delta.
            if (!_remotePaused && q >= ConnHigh) { SendControl(FrameType.Pause, 0); _remotePaused = true; }
            else if (_remotePaused && q <= ConnLow) { SendControl(FrameType.Resume, 0); _remotePaused = false; }
        }

        // id == 0 targets the entire connection.
        private void SendControl(FrameType t, int id)
        {
            // Reads the volatile field once; without a connected peer the control frame is
            // dropped.
            var peer = _peer;
            if (peer == null || peer.ConnectionState != ConnectionState.Connected) return;
            // A control frame is a header only, with an empty payload.
            Span<byte> hdr = stackalloc byte[9];
            int len = Framing.Write(hdr, t, id, ReadOnlySpan<byte>.Empty);
            try { peer.Send(hdr.ToArray(), 0, len, 0, DeliveryMethod.ReliableOrdered); } catch { }
        }

        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
        }

        public void Stop()
        {
            CommonService.SafeCancel(_cts);
            // Exchange makes sure the readiness registration is disposed only once when Stop is
            // called again.
            Interlocked.Exchange(ref readiness, null)?.Dispose();
        }

        public void Dispose()
        {
            // Disposal can race after a relay disconnect/reconnect: release the manager, peer callbacks and memory budgets once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Stop();
            OnDispose?.Invoke();
            // Removing the key-value pair deletes the entry only when it still holds this manager,
            // so a newer manager under the same id is kept.
            try { ((ICollection<KeyValuePair<Guid, NetManager>>)StaticValues._netManagers).Remove(new(_clientRelayPortMain.UserDomainGuidId, _cli)); } catch { }
            CleanupAllStreams();
            Interlocked.Exchange(ref _connQueuedBytes, 0);
            _remotePaused = false;
            // Reopening the gate unblocks any writer still waiting on a connection-level Pause.
            _outboundGate.Resume();
            try { _cli?.Stop(); } catch { }
            _cts?.Dispose();
            AppLog.Information(nameof(KcpClientAcceptorV2), "KCP v2 acceptor disposed");
        }
    }
}
