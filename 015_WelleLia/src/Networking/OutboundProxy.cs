using System.Net;
using System.Net.Sockets;

namespace WelleLia.Networking;

/// <summary>Process-wide proxy policy shared by both managed outbound network clients.</summary>
public static class OutboundProxy
{
    /// <summary>Complete process-wide proxy policy shared by managed and native transport code.</summary>
    public static ProxyConfiguration Configuration { get; private set; } = ProxyConfiguration.Direct;
    /// <summary>
    /// Any mode other than Direct counts as configured, even if Select returns no proxy for some
    /// hosts.
    /// </summary>
    public static bool IsConfigured => Configuration.Mode != ProxyMode.Direct;

    public static ProxyOptions? Select(string host, string scheme = "tcp")
    {
        // Only route-selection failures are logged here; the exception always propagates so there
        // is no silent direct connection.
        try { return Configuration.Select(host, scheme); }
        catch (InvalidOperationException) {
            ProxyDiagnostics.Write("Route selection failed: no usable environment proxy for this request; no direct fallback.");
            throw;
        }
    }
    public static void Configure(ProxyConfiguration configuration, HttpTransportOptions? httpTransport = null) {
        // HTTPS transport routing is reconfigured before the proxy policy is published, so readers
        // of Configuration see the matching transport setup.
        HttpTransportRouting.Configure(httpTransport ?? HttpTransportOptions.FromEnvironment(null));
        Configuration = configuration;
        ProxyDiagnostics.Configuration(configuration);
    }

    /// <summary>Creates an HttpClient that uses concrete, non-recursive HTTP/SOCKS5 proxy policy for every HTTP request.</summary>
    public static HttpClient CreateHttpClient() => new(CreateHttpHandler());

    /// <summary>Creates a handler whose all connections, including redirects, follow the same proxy policy.</summary>
    public static SocketsHttpHandler CreateHttpHandler() => CreateHttpHandler(null, null);
    internal static SocketsHttpHandler CreateHttpHandler(ProxyOptions? fixedProxy, string? fixedSource, bool pinRoute=false, Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null,
        IPAddress? localAddress = null) {
        return new() {
            UseProxy = false,
            // Provider route caching makes redirect targets part of the selected route instead of a
            // second policy decision that can silently diverge from the tunneled origin request.
            AllowAutoRedirect = !pinRoute,
            // Punchthrough callers must be able to replace an existing route with a newly selected
            // one. SocketsHttpHandler's finite default pooling cannot compare route versions, so
            // native sockets are deliberately never returned to its shared idle pool.
            PooledConnectionLifetime = nativeConnect is null ? Timeout.InfiniteTimeSpan : TimeSpan.Zero,
            ConnectCallback = async (context, token) => {
                // A caller-supplied local address produces a socket bound to that address;
                // otherwise the default socket source is used.
                var socket = localAddress is null ? MySocket.GetSocket() : CreateBoundSocket(localAddress);
                try {
                    var scheme = context.InitialRequestMessage.RequestUri?.Scheme ?? Uri.UriSchemeHttps;
                    var source = fixedSource ?? Configuration.SourceFor(context.DnsEndPoint.Host, scheme);
                    // With a pinned route, a null fixed proxy means connect directly and never
                    // consult the current policy.
                    var proxy = pinRoute ? fixedProxy : fixedProxy ?? Select(context.DnsEndPoint.Host, scheme);
                    if (proxy is not null)
                        return await ProxyConnector.ConnectAsync(socket, proxy, context.DnsEndPoint.Host, context.DnsEndPoint.Port, token, source, true, nativeConnect).ConfigureAwait(false);
                    if (nativeConnect is not null) await nativeConnect(socket, context.DnsEndPoint.Host, context.DnsEndPoint.Port, token).ConfigureAwait(false);
                    else await ConnectDirectAsync(socket, context.DnsEndPoint.Host, context.DnsEndPoint.Port, token, source).ConfigureAwait(false);
                    // The stream owns the socket, so disposing the connection closes it.
                    return new NetworkStream(socket, true);
                } catch { socket.Dispose(); throw; }
            }
        };
    }

    /// <summary>Connects a native socket using the same proxy policy as managed WebSocket and HTTP clients.</summary>
    public static async Task ConnectSocketAsync(
        Socket socket, string host, int port, CancellationToken token,
        bool allowHttpTransport = true, Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null,
        string? gatewayHost = null, Jalvolor.HttpTransport.HttpTransportEndpoint? endpoint = null) {
        // The proxy is chosen once and reused by every branch below, so all attempts for one call
        // follow the same policy.
        var proxy = Select(host);
        var localAddress = BindingOf(socket);
        var mode = HttpTransportRouting.ModeFor(host, gatewayHost, endpoint);
        // HTTPS transport is an attempt to an advertised backend, not proof that the backend can
        // reach every requested origin port. A target-specific non-protocol result must leave the
        // native TCP socket untouched.
        if (allowHttpTransport && HttpTransportRouting.PreferHttps(host, proxy, gatewayHost, endpoint, port)) {
            var route = await HttpTransportRouting.GetAsync(host, token, true, gatewayHost, endpoint, nativeConnect, localAddress).ConfigureAwait(false);
            var capabilities = route?.Capabilities;
            // A route that does not advertise TCP is treated like no route.
            if (route is not null && capabilities is { Tcp: true}) {
                try { await ConnectHttpSocketAsync(socket, route, host, port, token).ConfigureAwait(false); return; }
                // Locked by DESIGN.md: an Auto backend may accept the authenticated stream and
                // still have no dialer for this exact destination port. Falling through preserves
                // ordinary provider TCP instead of turning an optional HTTPS backend into a port
                // whitelist; explicit https mode remains strict.
                catch (Exception) when (!token.IsCancellationRequested && !socket.Connected && mode == HttpTransportMode.Auto) {
                    ProxyDiagnostics.Write("Advertised HTTPS transport could not open this backend; trying the native route.");
                }
            }
            // Only explicit transport policy forbids falling back to the native provider route.
            if (mode == HttpTransportMode.Https) throw new NotSupportedException("HTTPS transport was requested, but the gateway does not advertise TCP support.");
        }
        // In Auto mode native TCP is tried first with a five-second deadline; the gateway-provided
        // HTTPS backend of the same route is used only when that attempt fails.
        if (allowHttpTransport && (proxy is null || proxy.SupportsUdp)) {
            // Only Auto mode gets the five-second native deadline and HTTPS fallback; other modes
            // fall through to the plain connect below.
            if (mode == HttpTransportMode.Auto) try {
                using var nativeDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                nativeDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                // The deadline applies only to connecting; the bridge lifetime uses the outer
                // token so a live connection is not cut after five seconds.
                await ConnectProxyBridgeAsync(socket, proxy, host, port, nativeDeadline.Token, token, nativeConnect).ConfigureAwait(false); return;
            } catch (Exception error) when (!token.IsCancellationRequested && !socket.Connected) {
                var route = await HttpTransportRouting.GetAsync(host, token, true, gatewayHost, endpoint, nativeConnect, localAddress).ConfigureAwait(false);
                var capabilities = route?.Capabilities;
                if (route is not null && capabilities is { Tcp: true}) {
                    ProxyDiagnostics.Write($"Native TCP connection failed at {ProxyDiagnostics.Endpoint(host, port)}; using the HTTPS gateway through the same route; error type={error.GetType().Name}; {ProxyDiagnostics.Error(error)}.");
                    await ConnectHttpSocketAsync(socket, route, host, port, token).ConfigureAwait(false);
                    // The native failure is recorded only after the HTTPS connect succeeds.
                    HttpTransportRouting.RememberNativeFailure(host, port);
                    return;
                }
                // With no usable HTTPS route the consumer socket is disposed before the native
                // error is rethrown.
                socket.Dispose(); throw;
            }
        }
        if (proxy is null) {
            if (nativeConnect is not null) await nativeConnect(socket, host, port, token).ConfigureAwait(false);
            else await ConnectDirectAsync(socket, host, port, token, Configuration.SourceFor(host, "tcp")).ConfigureAwait(false);
            return;
        }
        // HTTPS proxies are bridged locally through a separate upstream socket.
        if (proxy.Scheme == "https") { await ConnectProxyBridgeAsync(socket, proxy, host, port, token, token, nativeConnect).ConfigureAwait(false); return; }
        // The returned stream is disposed at method end; false asks the connector to leave the
        // socket itself usable after the handshake.
        using var stream = await ProxyConnector.ConnectAsync(socket, proxy, host, port, token, Configuration.SourceFor(host, "tcp"), false, nativeConnect).ConfigureAwait(false);
    }
    private static async Task ConnectHttpSocketAsync(Socket socket, HttpTransportRouting.Route route, string host, int port, CancellationToken token) {
        Stream? stream = null;
        // Setting stream to null after attachment hands ownership to the bridge, so the catch does
        // not dispose a stream in use.
        try { stream = await route.OpenAsync("tcp", port, token).ConfigureAwait(false); await ProxySocketBridge.AttachAsync(socket, stream, token).ConfigureAwait(false); HttpTransportRouting.MarkHttpSocket(socket, host); stream = null; }
        catch { stream?.Dispose(); throw; }
    }
    private static async Task ConnectProxyBridgeAsync(Socket consumer, ProxyOptions? proxy, string host, int port, CancellationToken connectToken, CancellationToken lifetimeToken, Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null) {
        // Locked by REQUIREMENTS.md 2.25/2.27 and DESIGN.md: requested UDP source
        // hints must keep LAN reachability and must apply to the upstream native TCP socket as
        // well as a proxy CONNECT socket. This is an SDK-only socket binding change.
        IPEndPoint? consumerLocal = consumer.LocalEndPoint as IPEndPoint;
        Socket upstream;
        // Only a concrete consumer address is copied to the upstream; wildcard or unbound
        // consumers use the default socket source.
        if (consumerLocal is { } && !consumerLocal.Address.Equals(IPAddress.Any) && !consumerLocal.Address.Equals(IPAddress.IPv6Any)) {
            upstream = new Socket(consumerLocal.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try { upstream.Bind(new IPEndPoint(consumerLocal.Address, 0)); } catch { upstream.Dispose(); throw; }
        } else {
            upstream = MySocket.GetSocket();
        }
        // NoDelay is set on both branches.
        upstream.NoDelay = true;
        Stream? stream = null;
        try {
            var source = Configuration.SourceFor(host, "tcp");
            if (proxy is not null) {
                stream = await ProxyConnector.ConnectAsync(upstream, proxy, host, port, connectToken, source, true, nativeConnect).ConfigureAwait(false);
            } else {
                if (nativeConnect is not null) await nativeConnect(upstream, host, port, connectToken).ConfigureAwait(false);
                else await ConnectDirectAsync(upstream, host, port, connectToken, source).ConfigureAwait(false);
                stream = new NetworkStream(upstream, true);
            }
            await ProxySocketBridge.AttachAsync(consumer, stream, lifetimeToken).ConfigureAwait(false);
            stream = null;
        } catch {
            // AttachAsync owns the stream while it runs, including both directions of cleanup.
            // Before attachment, disposing the stream also disposes the newly-created upstream.
            // Without a stream, this socket owns the directly-created upstream.
            stream?.Dispose();
            // Disposing the upstream after its stream is harmless and covers failures that happen
            // before any stream exists.
            upstream.Dispose();
            throw;
        }
    }
    internal static async Task ConnectDirectAsync(Socket socket, string host, int port, CancellationToken token, string source) {
        var trace = ProxyDiagnostics.Begin("TCP", host, port, null, source);
        try {
            await socket.ConnectAsync(host, port, token).ConfigureAwait(false);
            trace.Connected(socket.RemoteEndPoint);
        } catch (Exception error) {
            trace.Failed(error);
            throw;
        }
    }

    internal static IPAddress? BindingOf(Socket socket) {
        // Locked by REQUIREMENTS.md 2.25/DESIGN.md: only a concrete local
        // address is a usable upstream bind source; wildcard and absent values remain default.
        var local = socket.LocalEndPoint as IPEndPoint;
        return local is null || local.Address.Equals(IPAddress.Any) || local.Address.Equals(IPAddress.IPv6Any) ? null : local.Address;
    }
    private static Socket CreateBoundSocket(IPAddress address) {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // Port zero lets the OS pick the source port; the socket is disposed if the bind fails.
        try { socket.Bind(new IPEndPoint(address, 0)); return socket; } catch { socket.Dispose(); throw; }
    }
}
