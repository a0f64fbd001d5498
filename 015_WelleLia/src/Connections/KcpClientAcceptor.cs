/*
 * Runs the client end of a LiteNetLib relay and turns the frames it receives into multiplexed
 * streams. Start binds the NetManager through KcpRelayBinding, connects to the KCP endpoint and
 * launches MonitorTransportAsync. That loop restarts a stopped manager and, after six seconds with
 * no connected peer, may switch to an HTTPS datagram route. PollOnce drains LiteNetLib events into
 * OnNetworkReceive, where Open, Data and Fin frames create, feed and close LiteChannelStream
 * entries keyed by stream id in _streams. A disconnect of the current peer finishes all streams,
 * and Dispose cancels the shared token, finishes the streams and stops the manager.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using WelleLia.Interfaces;
using WelleLia.Models;
using Jalvolor.KcpStream;
using WelleLia.Diagnostics;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.Event;

namespace WelleLia.Connections
{
    public sealed class KcpClientAcceptor : INetEventListener, IClientAcceptor, IDisposable
    {
        private NetManager _cli;
        private NetPeer _peer;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, LiteChannelStream> _streams = new();

        public Action OnDispose { get; set; }

        private CancellationTokenSource _cts;
        private CancellationToken _cancellationToken;
        private ConnectionInfo connectionInfo;
        private ClientRelayPort _clientRelayPortMain;

        /// <summary>
        /// Raised once for each stream created by an Open frame, with a null sender and the stream
        /// as the channel.
        /// </summary>
        public EventHandler<MultiPlexingChannelEventArgs> _multiPlexingChannelEventArgs;

        public void Start(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            // The linked source lets Stop cancel this acceptor's loops without cancelling the
            // caller's token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellationToken = _cts.Token;
            _clientRelayPortMain = clientRelayPortMain;
            connectionInfo = clientRelayPortMain.ConnectionInfo;
            // Over a TCP outbound proxy, KCP can only run when a KCP host override supplies a
            // separate datagram path; otherwise starting fails.
            if (OutboundProxy.Select(connectionInfo.Host, "tcp") != null && connectionInfo.KcpHostOverride == null)
                throw new NotSupportedException("KCP requires a SOCKS5 UDP association when --proxy is configured.");

            // Peers count as lost after 30 s of silence, and connecting is retried every second
            // with no attempt limit.
            _cli = new NetManager(this)
            {
                IPv6Enabled = true,
                DisconnectTimeout = 30000,
                UpdateTime = 5,
                ChannelsCount = 64,
                ReconnectDelay = 1000,
                MaxConnectAttempts = int.MaxValue
            };

            // Connects only when the manager is bound; if binding fails, the monitor loop retries
            // about a second later.
            if (KcpRelayBinding.Start(_cli, clientRelayPortMain))
                _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host, connectionInfo.KcpPort, "ltnt");
            // Fire-and-forget; the loop ends when _cancellationToken is cancelled.
            _ = MonitorTransportAsync();
        }

        private async Task MonitorTransportAsync()
        {
            // Measures how long the manager has been running without a connected peer; every
            // branch that sees progress restarts it.
            var waiting = Stopwatch.StartNew();
            try {
            while (!_cancellationToken.IsCancellationRequested)
            {
                // A manager that is not running is bound again and reconnected, and the reroute
                // check is skipped on that pass.
                if (!_cli.IsRunning)
                {
                    try
                    {
                        if (KcpRelayBinding.Start(_cli, _clientRelayPortMain, _cancellationToken))
                            _peer = _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host, connectionInfo.KcpPort, "ltnt");
                        else if (!_cancellationToken.IsCancellationRequested)
                            AppLog.WarningThrottled(nameof(KcpClientAcceptor), "network-unavailable", TimeSpan.FromMinutes(1), "Selected network is unavailable; KCP relay not opened");
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or InvalidOperationException)
                    {
                        AppLog.ErrorThrottled(nameof(KcpClientAcceptor), "start-failed", TimeSpan.FromMinutes(1), ex, "KCP relay could not be opened");
                    }
                    // Restarting here gives a freshly started manager a full six seconds to
                    // connect before a reroute is tried.
                    waiting.Restart();
                }
                else if (_cli.ConnectedPeersCount > 0)
                {
                    waiting.Restart();
                }
                else if (waiting.Elapsed >= TimeSpan.FromSeconds(6))
                {
                    // The route counts as changed only when the override host or the port differs
                    // after the attempt; then the manager is rebound and reconnected.
                    var before = (connectionInfo.KcpHostOverride, connectionInfo.KcpPort);
                    if (await ProxyTunnelRouting.TryUseHttpsDatagramAsync(_clientRelayPortMain, "kcp", _cancellationToken).ConfigureAwait(false)
                        && before != (connectionInfo.KcpHostOverride, connectionInfo.KcpPort))
                    {
                        KcpRelayBinding.Reroute(_cli, _clientRelayPortMain, _cancellationToken);
                        if (_cli.IsRunning)
                            _peer = _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host, connectionInfo.KcpPort, "ltnt");
                    }
                    waiting.Restart();
                }
                // Cancellation during this wait throws OperationCanceledException, which the outer
                // filter swallows only when the token is cancelled.
                await Task.Delay(1000, _cancellationToken).ConfigureAwait(false);
            }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested) { }
        }

        [Obsolete]
        public void StartAsync(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            Start(clientRelayPortMain, cancellationToken);
        }

        public void PollOnce()
        {
            // AutoRecycle=false: we recycle the reader manually once the frame has been consumed.
            _cli.PollEvents();
        }

        #region INetEventListener

        public void OnPeerConnected(NetPeer peer)
        {
            AppLog.Information(nameof(KcpClientAcceptor), "KCP peer connected");
            _peer = peer;
        }

        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            AppLog.Warning(nameof(KcpClientAcceptor), $"KCP peer disconnected: reason={info.Reason}");
            if (_peer == peer)
            {
                _peer = null;   // existing streams belonged to the dead connection
                CleanupAllStreams();
            }
            // After Stop, a lost peer is not reconnected.
            if (_cancellationToken.IsCancellationRequested)
                return;
            _cli.Connect(connectionInfo.KcpHostOverride ?? connectionInfo.Host, connectionInfo.KcpPort, "ltnt");
        }

        public void OnConnectionRequest(ConnectionRequest req)
        {
        }

        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
        }

        public void OnNetworkError(IPEndPoint ep, SocketError err)
        {
            AppLog.Warning(nameof(KcpClientAcceptor), $"KCP network error: socketError={err}");
        }

        #endregion

        #region OnNetworkReceive

        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            // Only the first frame of each datagram is read. Pause and Resume frames are ignored.
            if (!Framing.TryParse(reader.RawData.AsSpan(reader.UserDataOffset, reader.UserDataSize),
                    out var type, out int streamId, out var payload))
            {
                reader.Recycle();
                return;
            }

            switch (type)
            {
                // Open a stream.
                case FrameType.Open:
                    // A repeated Open for an id that is already live is ignored, so the first
                    // stream stays in place.
                    if (!_streams.ContainsKey(streamId))
                    {
                        // The null and default arguments give the stream no flow-control gates or
                        // callbacks, unlike the V2 acceptor.
                        var newStream = new LiteChannelStream(streamId, peer, null, default, null, null,
                            RelayBufferPolicy.IsMobile ? LiteChannelStreamLimits.Mobile : LiteChannelStreamLimits.Desktop);
                        _streams[streamId] = newStream;
                        // The address is always the loopback string; no peer identity is read on
                        // this path.
                        _multiPlexingChannelEventArgs?.Invoke(null, new() { channel = newStream, Ip = "127.0.0.1" });
                    }
                    break;

                // Relay data to its stream.
                case FrameType.Data:
                    // Data for an unknown id is dropped, and the returned task is discarded
                    // without being awaited.
                    if (_streams.TryGetValue(streamId, out var target)) _ = target.OnDataFast(payload);
                    break;

                // Close a stream.
                case FrameType.Fin:
                    // TryRemove makes sure only one Fin disposes a stream; exceptions from OnFin
                    // or Dispose are swallowed so the reader is still recycled.
                    if (_streams.TryRemove(streamId, out var removed)) { try { removed.OnFin(); } catch { } try { removed.Dispose(); } catch { } }
                    break;
            }
            // Each parsed path ends here, and the parse-failure path recycles separately before it
            // returns.
            reader.Recycle();
        }

        private void CleanupAllStreams()
        {
            // Every stream is finished before it is disposed, so readers see end-of-stream instead
            // of only an abrupt disposal.
            foreach (var kv in _streams)
            {
                try { kv.Value.OnFin(); } catch { }
                try { kv.Value.Dispose(); } catch { }
            }
            // The map is cleared after the loop instead of by removing entries during it.
            _streams.Clear();
        }

        public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            reader.Recycle();
        }

        #endregion

        /// <summary>
        /// Only cancels the token; the manager and streams stay alive until Dispose.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Callers are notified through OnDispose before the streams are torn down and the manager
        /// is stopped.
        /// </summary>
        public void Dispose()
        {
            Stop();
            OnDispose?.Invoke();
            CleanupAllStreams();
            try { _cli?.Stop(); } catch { }
            _cts?.Dispose();
            AppLog.Information(nameof(KcpClientAcceptor), "KCP acceptor disposed");
        }
    }
}
