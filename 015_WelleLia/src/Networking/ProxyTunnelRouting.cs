/*
 * Sets up the datagram side of a tunnel (UDP, KCP and QUIC) by starting local bridges and pointing
 * the tunnel's ConnectionInfo at their endpoints. PrepareAsync runs first and calls
 * PreparePortAsync for each transport. That method picks an HTTPS gateway bridge, an adaptive
 * bridge holding both a native and an HTTPS opener, or a SOCKS5 UDP bridge. Bridges live in a
 * per-ConnectionInfo DatagramRoutes record keyed by transport kind, and each new bridge disposes
 * the one it replaces. CreateUdpClient, ConnectUdp and BindUdpConsumer then attach consumers, and
 * TryUseHttpsDatagramAsync moves KCP or QUIC onto the gateway under a per-connection lock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using WelleLia.Models;
using WelleLia.Services;

namespace WelleLia.Networking;

internal static class ProxyTunnelRouting
{
    // Per connection, not process-wide: tunnel 8080 may be direct while 2080 uses a proxy.
    private sealed class DatagramRoutes(ConnectionInfo info)
    {
        /// <summary>
        /// Backend ports captured when the record is first made; PrepareAsync later overwrites
        /// info.KcpPort and info.QuicPort with bridge ports, so KCP 4000 may become 53012 on info
        /// while these copies still hold 4000.
        /// </summary>
        internal readonly int UdpPort = info.Port, KcpPort = info.KcpPort, QuicPort = info.QuicPort;
        /// <summary>
        /// Keyed by "udp", "kcp", "quic" or "udp-native"; writers remove and dispose the previous
        /// value before storing a new one.
        /// </summary>
        internal readonly ConcurrentDictionary<string, IDisposable> Bridges = new();
        /// <summary>
        /// Used as a set of kinds that have been moved onto an HTTPS bridge; the byte value is
        /// ignored.
        /// </summary>
        internal readonly ConcurrentDictionary<string, byte> HttpKinds = new();
        /// <summary>
        /// Serialises TryUseHttpsDatagramAsync so concurrent fallbacks for one connection start a
        /// single bridge.
        /// </summary>
        internal readonly SemaphoreSlim Changes = new(1, 1);
    }

    /// <summary>
    /// Entries are keyed by ConnectionInfo reference and go away with that object, so nothing
    /// removes them explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<ConnectionInfo, DatagramRoutes> routes = new();

    /// <summary>
    /// Failures on required transports propagate; other failures dispose every bridge and disable
    /// datagram transports for the connection, and the tunnel continues over TCP.
    /// </summary>
    internal static async Task PrepareAsync(ClientRelayPort tunnel, CancellationToken token)
    {
        var info = tunnel.ConnectionInfo;
        // Relay-type tunnels are left untouched and get no route state.
        if (tunnel.ProtocolType.Contains("clientrelay", StringComparison.OrdinalIgnoreCase)) return;
        // Null means no proxy applies to this host; the tcp selection also governs the datagram
        // bridges.
        var proxy = OutboundProxy.Select(info.Host, "tcp");
        var state = routes.GetValue(info, _ => new DatagramRoutes(info));
        string protocol = tunnel.ProtocolType.ToLowerInvariant();
        // Plain UDP tunnels and the three proxy SOCKS variants need a UDP route.
        bool udpRequired = protocol.Contains("udp") || protocol is "proxysocks" or "proxyshadowsocks" or "rotatingproxysocks";
        try
        {
            if (udpRequired)
            {
                var endpoint = await PreparePortAsync(tunnel, state, "udp", state.UdpPort, proxy, token).ConfigureAwait(false);
                info.UdpProxyEndPoint = endpoint;
            }
            // KCP is required for V4 and optional for V6, and QUIC applies only to V6; a port of 0
            // or less means the backend does not offer the transport.
            if (tunnel.TcpModel is "V4" or "V6" && state.KcpPort > 0)
            {
                var endpoint = tunnel.TcpModel == "V4"
                    ? await PreparePortAsync(tunnel, state, "kcp", state.KcpPort, proxy, token).ConfigureAwait(false)
                    : await PrepareOptionalPortAsync(tunnel, state, "kcp", state.KcpPort, proxy, token).ConfigureAwait(false);
                // Null leaves the transport on its configured host and port, or, in the optional
                // case, means it was already switched off.
                if (endpoint != null)
                {
                    info.KcpHostOverride = endpoint.Address.ToString();
                    info.KcpPort = endpoint.Port;
                }
            }
            if (tunnel.TcpModel == "V6" && state.QuicPort > 0)
            {
                var endpoint = await PrepareOptionalPortAsync(tunnel, state, "quic", state.QuicPort, proxy, token).ConfigureAwait(false);
                if (endpoint != null)
                {
                    info.QuicHostOverride = endpoint.Address.ToString();
                    info.QuicPort = endpoint.Port;
                }
            }
        }
        catch (Exception ex)
        {
            // Bridges are disposed before the overrides are cleared; HttpKinds is left as it is.
            foreach (var disposable in state.Bridges.Values) disposable.Dispose();
            state.Bridges.Clear();
            info.DisableDatagramTransports = true;
            info.UdpProxyEndPoint = null;
            info.KcpHostOverride = null;
            info.QuicHostOverride = null;
            // Cancellation, a plain "udp" tunnel and V4 tunnels rethrow after this cleanup; other
            // tunnels only log and keep TCP.
            if (token.IsCancellationRequested || protocol is "udp" || tunnel.TcpModel == "V4") throw;
            ProxyDiagnostics.Write("UDP transport unavailable; this tunnel will use its configured TCP route.");
            WelleLia.Diagnostics.AppLog.Warning("ProxyTunnelRouting", "UDP transport unavailable; this tunnel will use TCP only. " + ex.Message);
        }
    }

    /// <summary>
    /// Wraps PreparePortAsync for a transport whose loss must not fail the tunnel, turning any
    /// error other than cancellation into null.
    /// </summary>
    private static async Task<IPEndPoint> PrepareOptionalPortAsync(ClientRelayPort tunnel, DatagramRoutes state,
        string kind, int port, ProxyOptions proxy, CancellationToken token)
    {
        try { return await PreparePortAsync(tunnel, state, kind, port, proxy, token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Do not tear down a working TCP/UDP route because an optional bonus transport lacks
            // QUIC/HTTP3 or KCP support.
            if (state.Bridges.TryRemove(kind, out var disposable)) disposable.Dispose();
            // Port 0 marks the transport as absent on the shared ConnectionInfo, matching the
            // greater-than-zero checks used for configured ports.
            if (kind == "kcp") { tunnel.ConnectionInfo.KcpHostOverride = null; tunnel.ConnectionInfo.KcpPort = 0; }
            else { tunnel.ConnectionInfo.QuicHostOverride = null; tunnel.ConnectionInfo.QuicPort = 0; }
            ProxyDiagnostics.Write($"Optional {kind.ToUpperInvariant()} transport is unavailable; other working tunnel transports remain active.");
            return null;
        }
    }

    /// <summary>
    /// Returns the local endpoint consumers should use, or null when the transport keeps its
    /// configured direct route.
    /// </summary>
    private static async Task<IPEndPoint> PreparePortAsync(ClientRelayPort tunnel, DatagramRoutes state, string kind,
        int port, ProxyOptions proxy, CancellationToken token)
    {
        HttpTransportMode mode = HttpTransportRouting.ModeFor(tunnel.ConnectionInfo.Host,
            GatewayHost(tunnel),
            tunnel.HttpTransport);
        // && binds tighter than ||, so the gateway path is taken when HTTPS is forced, or in Auto
        // mode behind an http or https proxy, neither of which has SupportsUdp.
        if (mode == HttpTransportMode.Https || mode == HttpTransportMode.Auto && proxy?.Scheme is "http" or "https")
        {
            var httpsRoute = await HttpTransportRouting.GetAsync(tunnel.ConnectionInfo.Host, token, true, GatewayHost(tunnel), tunnel.HttpTransport,
                WifiSplitRouting.NativeConnector(tunnel),
                WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (httpsRoute?.Capabilities.Udp == true)
            {
                try
                {
                    // The filter lets cancellation propagate and allows the native attempt only in
                    // Auto mode with no proxy or a SOCKS proxy.
                    return await StartHttpBridgeAsync(state, kind, port, httpsRoute, token).ConfigureAwait(false);
                }
                catch (Exception) when (!token.IsCancellationRequested && mode == HttpTransportMode.Auto && (proxy == null || proxy.SupportsUdp))
                {
                    // Some gateways publish HTTP/3 or HTTP/2 metadata but do not expose CONNECT-UDP
                    // for every datagram service.
                    ProxyDiagnostics.Write("Advertised HTTPS datagram transport could not open this backend; trying the native route.");
                }
            }
            else if (mode == HttpTransportMode.Https || proxy != null && !proxy.SupportsUdp)
                throw new NotSupportedException("The HTTPS gateway does not advertise UDP support. Native UDP requires direct routing or SOCKS5 UDP ASSOCIATE.");
        }
        // Auto-mode UDP gets an adaptive bridge with two openers: the first builds a native
        // transport through SOCKS5 or directly, and the second asks the gateway for a UDP stream,
        // yielding null when none is advertised. The final argument is a connectivity cache entry
        // for this user, host, port, family, proxy, source and native address.
        if (kind == "udp" && mode == HttpTransportMode.Auto)
        {
            var bridge = await AdaptiveUdpBridge.StartAsync(
                async _ =>
                {
                    // Through a proxy, a SOCKS5 UDP association is opened and stored under
                    // "udp-native", replacing and disposing any earlier association.
                    if (proxy != null)
                    {
                        var socks = await Socks5UdpBridge.StartAsync(
                            proxy,
                            tunnel.ConnectionInfo.Host,
                            port,
                            token,
                            OutboundProxy.Configuration.SourceFor(tunnel.ConnectionInfo.Host, "tcp"),
                            WifiSplitRouting.NativeConnector(tunnel))
                                         .ConfigureAwait(false);

                        if (state.Bridges.TryRemove("udp-native", out var old))
                            old.Dispose();

                        state.Bridges["udp-native"] = socks;

                        try
                        {
                            // OwnedSocksUdpClient disposes socks along with itself, so returning
                            // it hands the association's lifetime to the caller.
                            var nativeTransport =
                                new OwnedSocksUdpClient(socks);

                            try
                            {
                                nativeTransport.Connect(socks.LocalEndPoint);
                                return nativeTransport;
                            }
                            catch
                            {
                                nativeTransport.Dispose();
                                throw;
                            }
                        }
                        catch
                        {
                            // Any failure after the association opened disposes it before
                            // rethrowing.
                            socks.Dispose();
                            throw;
                        }
                    }

                    // Without a proxy, the relay client connects straight to the backend host and
                    // port and is disposed if that fails.
                    var directTransport = RelayUdpClient(tunnel);

                    try
                    {
                        directTransport.Connect(
                            tunnel.ConnectionInfo.Host,
                            port);
                    }
                    catch
                    {
                        directTransport.Dispose();
                        throw;
                    }

                    return directTransport;
                },
                async ct =>
                {
                    var httpsRouteAttempt =
                        await HttpTransportRouting.GetAsync(
                            tunnel.ConnectionInfo.Host,
                            ct,
                            true,
                            GatewayHost(tunnel),
                            tunnel.HttpTransport,
                            WifiSplitRouting.NativeConnector(tunnel),
                            WifiSplitRouting.NativeAddress(tunnel))
                                             .ConfigureAwait(false);

                    // Uses ct from the adaptive bridge rather than the outer token.
                    if (httpsRouteAttempt?.Capabilities.Udp == true)
                        return await httpsRouteAttempt.OpenAsync(
                            "udp",
                            port,
                            ct).ConfigureAwait(false);

                    return null;
                },
                token,
                UdpConnectivityCache.ForRoute(
                    tunnel.UserDomainGuidId,
                    tunnel.ConnectionInfo.Host,
                    port,
                    tunnel.ConnectionInfo.AddressFamily,
                    proxy,
                    OutboundProxy.Configuration.SourceFor(tunnel.ConnectionInfo.Host, "tcp"),
                    WifiSplitRouting.NativeAddress(tunnel)))
                                   .ConfigureAwait(false);
            if (state.Bridges.TryRemove(kind, out var previous)) previous.Dispose();
            state.Bridges[kind] = bridge;
            return bridge.LocalEndPoint;
        }
        // With no proxy, every case except Auto-mode UDP keeps the direct route; for example,
        // Auto-mode KCP on a direct tunnel returns here, and info keeps its original host and
        // port.
        if (proxy == null) return null;
        // A SOCKS5 bridge is tried first; in Auto mode its failure falls back to the gateway when
        // it advertises UDP, otherwise the original exception is rethrown.
        try
        {
            var bridge = await Socks5UdpBridge.StartAsync(proxy, tunnel.ConnectionInfo.Host, port, token,
                OutboundProxy.Configuration.SourceFor(tunnel.ConnectionInfo.Host, "tcp"),
                WifiSplitRouting.NativeConnector(tunnel)).ConfigureAwait(false);
            if (state.Bridges.TryRemove(kind, out var previous)) previous.Dispose();
            state.Bridges[kind] = bridge;
            return bridge.LocalEndPoint;
        }
        catch (Exception) when (!token.IsCancellationRequested && mode == HttpTransportMode.Auto)
        {
            var route = await HttpTransportRouting.GetAsync(tunnel.ConnectionInfo.Host, token, true, GatewayHost(tunnel), tunnel.HttpTransport,
                WifiSplitRouting.NativeConnector(tunnel),
                WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (route?.Capabilities.Udp != true) throw;
            return await StartHttpBridgeAsync(state, kind, port, route, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves KCP or QUIC onto a gateway bridge; returns true when that kind now runs through one,
    /// and false when nothing changed, including in Raw mode or for other kinds.
    /// </summary>
    internal static async Task<bool> TryUseHttpsDatagramAsync(ClientRelayPort tunnel, string kind, CancellationToken token)
    {
        if (HttpTransportRouting.ModeFor(tunnel.ConnectionInfo.Host, GatewayHost(tunnel), tunnel.HttpTransport) == HttpTransportMode.Raw ||
            (kind != "kcp" && kind != "quic")) return false;
        var info = tunnel.ConnectionInfo;
        var state = routes.GetValue(info, _ => new DatagramRoutes(info));
        // Held across the whole check-and-start, so a caller waiting here sees the bridge the
        // previous holder started and returns true at once.
        await state.Changes.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // HttpKinds is never cleared here, so the kind's current bridge is also checked to
            // confirm it still runs through the gateway.
            if (state.HttpKinds.ContainsKey(kind) && state.Bridges.TryGetValue(kind, out var current) &&
                current is HttpUdpBridge) return true; // Another datagram electing fallback won.
            // Uses the backend port kept in DatagramRoutes, because info.KcpPort and info.QuicPort
            // may already hold a bridge port.
            int port = kind == "kcp" ? state.KcpPort : state.QuicPort;
            if (port <= 0) return false;
            var route = await HttpTransportRouting.GetAsync(info.Host, token, true, GatewayHost(tunnel), tunnel.HttpTransport,
                WifiSplitRouting.NativeConnector(tunnel),
                WifiSplitRouting.NativeAddress(tunnel)).ConfigureAwait(false);
            if (route?.Capabilities.Udp != true) return false;
            var endpoint = await StartHttpBridgeAsync(state, kind, port, route, token).ConfigureAwait(false);
            // Later connections read these overrides and reach the new local bridge.
            if (kind == "kcp") { info.KcpHostOverride = endpoint.Address.ToString(); info.KcpPort = endpoint.Port; }
            else { info.QuicHostOverride = endpoint.Address.ToString(); info.QuicPort = endpoint.Port; }
            ProxyDiagnostics.Write($"Native {kind.ToUpperInvariant()} handshake failed; its datagrams will use the HTTPS gateway.");
            return true;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            ProxyDiagnostics.Write("HTTPS datagram fallback is unavailable; retaining the previous configured route.");
            return false;
        }
        finally { state.Changes.Release(); }
    }

    /// <summary>
    /// The new bridge starts before the old one is removed, so a failed start leaves this kind's
    /// current bridge running.
    /// </summary>
    private static async Task<IPEndPoint> StartHttpBridgeAsync(DatagramRoutes state, string kind, int port,
        HttpTransportRouting.Route route, CancellationToken token)
    {
        var bridge = await HttpUdpBridge.StartAsync(route, port, token).ConfigureAwait(false);
        if (state.Bridges.TryRemove(kind, out var old)) old.Dispose();
        state.Bridges[kind] = bridge;
        state.HttpKinds.TryAdd(kind, 0);
        return bridge.LocalEndPoint;
    }

    /// <summary>
    /// Must agree with ConnectUdp: a client created here while a bridge endpoint is set is
    /// connected to that endpoint, not to the backend.
    /// </summary>
    internal static UdpClient CreateUdpClient(ClientRelayPort tunnel)
    {
        return tunnel.ConnectionInfo.UdpProxyEndPoint != null
            ? new UdpClient(AddressFamily.InterNetwork)
            : RelayUdpClient(tunnel);
    }

    private static UdpClient RelayUdpClient(ClientRelayPort tunnel)
    {
        return MySocket.RelayUsesEgress(tunnel)
            ? MySocket.GetUdpClient(tunnel.UserDomainGuidId, tunnel.ConnectionInfo.AddressFamily)
            : MySocket.GetServerUdpClient(tunnel, tunnel.ConnectionInfo.AddressFamily);
    }

    private static string GatewayHost(ClientRelayPort tunnel)
        => string.IsNullOrWhiteSpace(tunnel.ServerDomain) ? tunnel.ConnectionInfo.Host : tunnel.ServerDomain;

    /// <summary>
    /// Prefers the local bridge; with none, a direct connect happens only when no proxy applies, so
    /// this method does not send UDP around a configured proxy.
    /// </summary>
    internal static void ConnectUdp(UdpClient socket, ConnectionInfo info)
    {
        if (info.UdpProxyEndPoint != null)
        {
            socket.Connect(info.UdpProxyEndPoint);
            BindUdpConsumer(info, socket);
            return;
        }
        if (OutboundProxy.Select(info.Host, "tcp") != null)
            throw new NotSupportedException("No proxied UDP transport is available for this tunnel.");
        // Uses info.Port, which PrepareAsync does not rewrite, so the direct case reaches the
        // backend UDP port.
        socket.Connect(info.Host, info.Port);
    }

    /// <summary>
    /// Tells the "udp" bridge which local endpoint to expect traffic from; only HTTP and adaptive
    /// bridges take one, and missing state, a missing bridge or a non-IP endpoint make this a
    /// no-op.
    /// </summary>
    internal static void BindUdpConsumer(ConnectionInfo info, UdpClient socket)
    {
        if (!routes.TryGetValue(info, out var state) || !state.Bridges.TryGetValue("udp", out var bridge) ||
            socket.Client.LocalEndPoint is not IPEndPoint local)
            return;
        var consumer = local.Address;
        if (consumer.Equals(IPAddress.Any)) consumer = IPAddress.Loopback;
        if (consumer.Equals(IPAddress.IPv6Any)) consumer = IPAddress.IPv6Loopback;
        var endpoint = new IPEndPoint(consumer, local.Port);
        if (bridge is HttpUdpBridge http) http.BindConsumer(endpoint);
        else if (bridge is AdaptiveUdpBridge adaptive) adaptive.BindConsumer(endpoint);
    }

    /// <summary>
    /// Only a gateway bridge serving QUIC is reset; other bridge types and missing state are
    /// ignored.
    /// </summary>
    internal static void ResetQuicConsumer(ConnectionInfo info)
    {
        if (!routes.TryGetValue(info, out var state) || !state.Bridges.TryGetValue("quic", out var bridge)) return;
        if (bridge is HttpUdpBridge http) http.ResetConsumer();
    }

    // Closes the SOCKS5 association together with the socket that uses it.
    private sealed class OwnedSocksUdpClient : UdpClient
    {
        private readonly Socks5UdpBridge _owner;

        /// <summary>
        /// Always IPv4, like the plain client CreateUdpClient makes for bridged UDP.
        /// </summary>
        public OwnedSocksUdpClient(Socks5UdpBridge owner) : base(AddressFamily.InterNetwork)
        {
            _owner = owner;
        }

        /// <summary>
        /// The finally block disposes the association even if base disposal throws; a finalizer
        /// call (disposing false) leaves the managed owner alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try { base.Dispose(disposing); }
            finally { if (disposing) _owner.Dispose(); }
        }
    }
}
