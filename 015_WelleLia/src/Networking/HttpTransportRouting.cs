/*
 * Holds process-wide routing state for carrying native server traffic through HTTPS transport
 * gateways, guarded by a single lock. Configure swaps the options and discards cached gateway
 * entries, remembered native failures and registered server hints. GetAsync decides whether a host
 * should go through HTTPS at all and builds an ordered gateway list from the override, the default
 * template or a registered hint. It reuses one cached Entry per gateway, proxy and connector
 * combination and probes entries until the allowed TCP and UDP capabilities are covered, returning
 * a Route. Route.OpenAsync then opens a duplex stream, failing over across the candidates within a
 * shared time budget, while each Entry caches its gateway's probe result for a short time.
 */
using System.Runtime.ExceptionServices;
using Jalvolor.HttpTransport;

namespace WelleLia.Networking;

internal static class HttpTransportRouting
{
    /// <summary>
    /// Upper limit for a single capability probe, applied on top of the caller's token in
    /// Entry.ProbeAsync.
    /// </summary>
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Guards entries, httpsPreferred, metadata and replacement of options; each Entry's own probe
    /// state uses its own locks.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// One Entry, and so one HttpClient, exists per distinct gateway, proxy, proxy source,
    /// connector delegate and local address; changing any part of the key creates a separate
    /// client.
    /// </summary>
    private static readonly Dictionary<(Uri, ProxyOptions?, string, Func<System.Net.Sockets.Socket, string, int, CancellationToken, Task>?, System.Net.IPAddress?), Entry> entries = new();
    private static HttpTransportOptions options = HttpTransportOptions.Default;
    /// <summary>
    /// Maps host, backend port and proxy route to the time until which HTTPS is preferred after a
    /// native-protocol failure.
    /// </summary>
    private static readonly Dictionary<(string Host, int Port, ProxyOptions? Proxy, string ProxySource), DateTimeOffset> httpsPreferred = new();
    /// <summary>
    /// Server hints keyed by the normalised host, compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, HttpTransportEndpoint> metadata =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A weak table, so marking a socket does not keep it alive; its entry disappears once the
    /// socket is collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Net.Sockets.Socket, object> httpSockets = new();

    internal static HttpTransportMode Mode => options.Mode;

    /// <summary>
    /// Each cached Entry disposes its HttpClient here, and remembered failures and hints are
    /// dropped together with the old options.
    /// </summary>
    internal static void Configure(HttpTransportOptions value)
    {
        lock (gate)
        {
            foreach (var entry in entries.Values)
                entry.Dispose();
            entries.Clear();
            httpsPreferred.Clear();
            metadata.Clear();
            options = value;
        }
    }

    /// <summary>
    /// Returns null when the mode is Raw, when no proxy applies and direct use is not allowed and
    /// HTTPS is not preferred, or when no candidate gateway answers its probe.
    /// </summary>
    internal static async Task<Route?> GetAsync(string host, CancellationToken token, bool allowDirect = false, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null, Func<System.Net.Sockets.Socket, string, int, CancellationToken, Task>? nativeConnect = null, System.Net.IPAddress? localAddress = null)
    {
        var proxy = OutboundProxy.Select(host, "tcp");
        if (ModeFor(host, gatewayHost, endpoint) == HttpTransportMode.Raw ||
            (proxy == null && !allowDirect && !PreferHttps(host, proxy, gatewayHost, endpoint)))
            return null;
        Entry[] candidates;
        HttpTransportEndpoint? endpointPolicy;
        // Only list building and Entry creation happen under the lock; probing runs outside it so
        // network waits do not block other callers.
        lock (gate)
        {
            endpointPolicy = EndpointFor(host, gatewayHost, endpoint);
            var proxySource = OutboundProxy.Configuration.SourceFor(host, "tcp");
            var values = new List<Entry>();
            foreach (var gateway in GatewaysFor(gatewayHost ?? host, endpointPolicy))
            {
                var key = (gateway, proxy, proxySource, nativeConnect, localAddress);
                if (!entries.TryGetValue(key, out var entry))
                    entries.Add(key, entry = new Entry(gateway, proxy, proxySource, nativeConnect, localAddress));
                values.Add(entry);
            }
            candidates = values.ToArray();
        }
        // Without a hint both kinds are allowed.
        var allowTcp = endpointPolicy?.Tcp ?? true;
        var allowUdp = endpointPolicy?.Udp ?? true;
        Entry? first = null;
        var tcp = false; var udp = false;
        // Probes in priority order and stops once every allowed kind is covered. For example, with
        // both kinds allowed, a first gateway that reports TCP only leads to a probe of the
        // second, and a UDP answer there ends the loop. The first gateway that answered at all
        // becomes the route's default, whatever it reported.
        foreach (var entry in candidates)
        {
            var probed = await entry.ProbeAsync(token).ConfigureAwait(false);
            if (probed == null) continue;
            first ??= entry;
            tcp |= probed.Tcp && allowTcp;
            udp |= probed.Udp && allowUdp;
            if ((!allowTcp || tcp) && (!allowUdp || udp)) break;
        }
        // The capabilities are the union found across the probed gateways. All candidates,
        // including ones that failed their probe, are kept so OpenAsync can fail over to them
        // later.
        return first == null ? null : new Route(candidates, first, new(1, tcp, udp), allowTcp, allowUdp);
    }

    // Gateways form a fixed advertised priority list. Connection failover for
    // a running tunnel must not rotate this order to a host that previously
    // finished probing first.
    private static IReadOnlyList<Uri> GatewaysFor(string host, HttpTransportEndpoint? hint)
    {
        var result = new List<Uri>();
        // JALVOLOR_HTTP_TRANSPORT_URL is a whole-process override, so when
        // present it is the transport choice for every server. Otherwise a hint
        // contributes its delegated gateway followed by its fallbacks.
        if (options.HasUrlOverride || hint == null)
        {
            // With an override any hint is ignored; with neither an override nor a hint, the
            // default template gives the primary and the mirror follows.
            var primary = options.GatewayFor(host);
            if (primary != null) result.Add(primary);
            if (hint == null)
            {
                var fallback = options.DefaultFallbackFor(host);
                if (fallback != null && !result.Contains(fallback)) result.Add(fallback);
            }
        }
        else
        {
            // Hint URLs are built through fresh options without an override, so only this
            // instance's loopback setting carries over, and duplicates keep their first position.
            Add(hint.Url);
            if (hint.FallbackUrls != null)
                foreach (var value in hint.FallbackUrls) Add(value);
        }
        return result;

        // A URL that fails validation or yields no gateway is skipped and the rest are still
        // tried.
        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                if (options.GatewayForEndpointUrl(value, host) is { } gateway &&
                    !result.Contains(gateway)) result.Add(gateway);
            }
            catch (ArgumentException)
            {
                // ValidEndpoint has already constrained the server-delegated
                // primary. Keep fallback discovery forward compatible too.
            }
        }
    }

    /// <summary>
    /// Returns false only for an invalid hint. A blank or unrecognisable host is skipped silently
    /// while the call still returns true. A later registration for the same host replaces the
    /// earlier one.
    /// </summary>
    internal static bool Register(HttpTransportEndpoint endpoint, params string?[] hosts)
    {
        // A malformed hint never disables the validated local transport policy.
        if (!ValidEndpoint(endpoint)) return false;
        lock (gate)
            foreach (var host in hosts)
                if (!string.IsNullOrWhiteSpace(host) && Uri.CheckHostName(Normalize(host)) != UriHostNameType.Unknown) metadata[Normalize(host)] = endpoint;
        return true;
    }

    internal static HttpTransportMode ModeFor(string host, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        // A fixed Https or Raw option always wins over any hint.
        if (options.Mode != HttpTransportMode.Auto) return options.Mode;
        lock (gate)
            return EndpointFor(host, gatewayHost, endpoint) is { } value ? HttpTransportOptions.ParseMode(value.Mode) : HttpTransportMode.Auto;
    }

    // A server hint must be a valid HTTPS/native route request. Unknown metadata
    // is ignored in both directions, never treated as permission to disable the
    // local HTTPS-only or raw-only policy.
    private static bool ValidEndpoint(HttpTransportEndpoint? endpoint)
    {
        // A hint must be version 1, carry an absolute Url that builds a gateway for a sample host
        // under the current loopback setting, and have a parsable Mode.
        if (endpoint == null || endpoint.Version != 1 ||
            string.IsNullOrWhiteSpace(endpoint.Url) || !Uri.TryCreate(endpoint.Url, UriKind.Absolute, out _)) return false;
        try { options.GatewayForEndpointUrl(endpoint.Url, "sctr1.jalvolor.com"); HttpTransportOptions.ParseMode(endpoint.Mode); return true; }
        catch (ArgumentException) { return false; }
    }

    // Malformed or stale endpoint hints from a server must not disable the
    // locally configured HTTPS policy. This applies to route diagnostics as
    // well as tunnel open preference and the actual gateway choice.
    private static HttpTransportEndpoint? EndpointFor(string host, string? gatewayHost, HttpTransportEndpoint? endpoint)
    {
        // A valid explicit endpoint wins; otherwise the hint registered for gatewayHost, or for
        // host when no gateway host is given, is used. Callers hold the lock.
        return ValidEndpoint(endpoint) ? endpoint : MetadataFor(gatewayHost ?? host);
    }
    private static string Normalize(string host) => host.Trim('[', ']', '.');
    private static HttpTransportEndpoint? MetadataFor(string host)
    {
        return metadata.GetValueOrDefault(Normalize(host));
    }

    internal static bool PreferHttps(string host, ProxyOptions? proxy, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null, int? port = null)
    {
        var mode = ModeFor(host, gatewayHost, endpoint);
        // The order matters: Raw always refuses, then Https mode or an HTTP(S) proxy always
        // accepts, and only then is a remembered failure consulted.
        if (mode == HttpTransportMode.Raw) return false;
        // Raw deliberately means the isolated native-protocol route. Never let host
        // metadata upgrade it while an explicit operator proxy is selected.
        if (mode == HttpTransportMode.Https || proxy?.Scheme is "http" or "https") return true;
        if (port == null) return false;
        lock (gate)
            return httpsPreferred.TryGetValue((Normalize(host).ToLowerInvariant(), port.Value, proxy, OutboundProxy.Configuration.SourceFor(host, "tcp")), out var until) && until > DateTimeOffset.UtcNow;
    }

    internal static void MarkHttpSocket(System.Net.Sockets.Socket socket, string host)
    {
        // Only a successful transport-v1 HTTPS stream may influence failure
        // diagnostics; never key this off configured URL/template metadata.
        httpSockets.GetValue(socket, _ => new object());
    }

    internal static bool IsHttpSocket(System.Net.Sockets.Socket? socket)
        => socket != null && httpSockets.TryGetValue(socket, out _);

    // Retain the failed route outcome briefly so the next attempt to that
    // backend port uses the HTTPS gateway.
    internal static void MarkReadinessFailure(string host, int port, System.Net.Sockets.Socket? socket, string? gatewayHost = null, HttpTransportEndpoint? endpoint = null)
    {
        // Only Auto mode records failures, and a socket already carrying HTTPS traffic is not
        // counted as a native failure.
        if (ModeFor(host, gatewayHost, endpoint) != HttpTransportMode.Auto || IsHttpSocket(socket)) return;
        // Remember the route for the requested native port; the next retry will
        // use HTTPS there.
        RememberNativeFailure(host, port);
        ProxyDiagnostics.Write($"Native server protocol did not become ready at {ProxyDiagnostics.Endpoint(host, port)}; the next attempt to this endpoint will try the HTTPS gateway through the same route.");
    }

    internal static void RememberNativeFailure(string host, int port)
    {
        var proxy = OutboundProxy.Select(host, "tcp");
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Expired entries are pruned on every write, so the table holds only live preferences.
            foreach (var stale in httpsPreferred.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray()) httpsPreferred.Remove(stale);
            // For example, a failure recorded at 10:00 makes PreferHttps true for that host and
            // port until 10:02.
            httpsPreferred[(Normalize(host).ToLowerInvariant(), port, proxy, OutboundProxy.Configuration.SourceFor(host, "tcp"))] = now.AddMinutes(2);
        }
    }

    /// <summary>
    /// Serialises opens through a semaphore so that established is read and changed by one caller
    /// at a time.
    /// </summary>
    internal sealed class Route
    {
        private readonly Entry[] candidates; private readonly bool allowTcp; private readonly bool allowUdp;
        private readonly SemaphoreSlim opening = new(1, 1); private Entry? established;
        internal Uri Gateway { get; }
        internal HttpTransportCapabilities Capabilities { get; }
        internal HttpClient Http { get; }

        internal Route(Entry[] candidates, Entry first, HttpTransportCapabilities capabilities, bool allowTcp, bool allowUdp)
        { this.candidates = candidates; this.allowTcp = allowTcp; this.allowUdp = allowUdp; Gateway = first.Gateway; Http = first.Http; Capabilities = capabilities; }

        internal async Task<Stream> OpenAsync(string transport, int port, CancellationToken token)
        {
            if (transport is not ("tcp" or "udp"))
                throw new ArgumentException("Invalid HTTPS transport kind.", nameof(transport));
            if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            await opening.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await OpenCoreAsync(transport, port, token).ConfigureAwait(false);
            }
            finally
            {
                opening.Release();
            }
        }

        /// <summary>
        /// All work shares a 15-second startup budget linked to the caller's token.
        /// </summary>
        private async Task<Stream> OpenCoreAsync(string transport, int port, CancellationToken token)
        {
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
            startup.CancelAfter(TimeSpan.FromSeconds(15));
            var startupToken = startup.Token;
            // A cold open tests candidates in priority order with a fair share
            // of a short total startup budget. Once a gateway is proven for this
            // route, reuse it rather than paying repeated full timeouts.
            if (established != null)
            {
                try
                {
                    return await OpenEntryAsync(established, transport, port, startupToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!token.IsCancellationRequested && CanTryNextGateway(ex))
                {
                    // A 502 is treated as the backend not being ready, so the gateway itself is
                    // not marked unavailable.
                    if (ex.Data["Jalvolor.HttpTransport.StatusCode"] is not 502)
                        established.MarkUnavailable();
                    // The full scan below starts a fresh stopwatch but stays bounded by the same
                    // startup token, which has already used part of its 15 seconds.
                    established = null;
                    ProxyDiagnostics.Write($"HTTPS transport gateway is unavailable; trying the advertised gateways through the same route; kind={transport}.");
                }
            }
            var started = System.Diagnostics.Stopwatch.StartNew();
            Exception? failure = null;
            Exception? backendNotReady = null;
            for (var i = 0; i < candidates.Length; i++)
            {
                startupToken.ThrowIfCancellationRequested();
                var candidate = candidates[i];
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(startupToken);
                var remaining = TimeSpan.FromSeconds(15) - started.Elapsed;
                // Each candidate gets an equal share of what is left. For example, with 3
                // candidates the first gets 5 s; if it fails after 2 s, the remaining 13 s are
                // split between two, giving 6.5 s each.
                attempt.CancelAfter(remaining > TimeSpan.Zero ? remaining / (candidates.Length - i) : TimeSpan.Zero);
                try
                {
                    var probe = await candidate.ProbeAsync(attempt.Token).ConfigureAwait(false);
                    // A candidate that cannot carry the requested kind is skipped without being
                    // marked unavailable.
                    if (probe == null || transport == "tcp" && (!allowTcp || !probe.Tcp) ||
                        transport == "udp" && (!allowUdp || !probe.Udp)) continue;
                    var stream = await OpenEntryAsync(candidate, transport, port, attempt.Token).ConfigureAwait(false);
                    established = candidate;
                    return stream;
                }
                catch (Exception ex) when (!token.IsCancellationRequested && !startupToken.IsCancellationRequested && CanTryNextGateway(ex))
                {
                    failure = ex;
                    if (ex.Data["Jalvolor.HttpTransport.StatusCode"] is 502)
                        backendNotReady ??= ex;
                    else
                        candidate.MarkUnavailable();
                    if (i + 1 < candidates.Length) ProxyDiagnostics.Write($"HTTPS transport gateway is unavailable; trying the next advertised gateway through the same route; kind={transport}.");
                }
            }
            // A 502 error is preferred over the last failure so the caller sees that the backend
            // was not ready. If every candidate was skipped, an IOException is raised. The
            // original stack trace is preserved.
            ExceptionDispatchInfo.Capture(backendNotReady ?? failure ?? new IOException("No advertised HTTPS transport gateway is ready for this backend.")).Throw();
            // Never reached, since Throw always throws; it only lets the method end without a
            // return value.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// A status attached to the exception decides first, so a status outside the list, such as
        /// 403, is fatal even when the exception is an IOException.
        /// </summary>
        private static bool CanTryNextGateway(Exception ex)
        {
            // Local setup failures remain fatal. Transient remote statuses and
            // network failures allow the next advertised gateway.
            if (ex.Data["Jalvolor.HttpTransport.StatusCode"] is int status)
                return status is 408 or 429 or 500 or 502 or 503 or 504;
            return ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or OperationCanceledException;
        }

        /// <summary>
        /// Logs the outcome and rethrows the original exception unchanged.
        /// </summary>
        private static async Task<Stream> OpenEntryAsync(Entry entry, string transport, int port, CancellationToken token)
        {
            // Never log connection secrets/session IDs. Endpoint, protocol, port
            // and readiness result are sufficient to diagnose routing failures.
            ProxyDiagnostics.Write($"HTTPS transport session opening; kind={transport}; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}.");
            try
            {
                var stream = await HttpDuplexStream.ConnectAsync(entry.Http, entry.Gateway, transport, port, token).ConfigureAwait(false);
                ProxyDiagnostics.Write($"HTTPS {transport.ToUpperInvariant()} transport ready; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}.");
                if (stream.UsesDatagramStreaming)
                    ProxyDiagnostics.Write("HTTPS UDP uses continuous binary streaming; no per-packet HTTP acknowledgment wait.");
                else if (transport == "udp")
                    ProxyDiagnostics.Write("HTTPS UDP uses acknowledged HTTP requests; continuous streaming was not negotiated (gateway version or WebSocket upgrade unavailable).");
                return stream;
            }
            catch (Exception ex)
            {
                ProxyDiagnostics.Write($"HTTPS transport session failed; kind={transport}; gateway={ProxyDiagnostics.Endpoint(entry.Gateway.Host, entry.Gateway.Port)}; backend port={port}; error type={ex.GetType().Name}; {ProxyDiagnostics.Error(ex)}.");
                throw;
            }
        }
    }

    internal sealed class Entry : IDisposable
    {
        /// <summary>
        /// Allows one probe in flight per gateway; concurrent callers wait and then read the
        /// freshly cached result.
        /// </summary>
        private readonly SemaphoreSlim probe = new(1, 1);
        private readonly object state = new();
        private HttpTransportCapabilities? capabilities;
        /// <summary>
        /// Starts at its default value, so the first ProbeAsync call always probes.
        /// </summary>
        private DateTimeOffset expires;

        internal Uri Gateway { get; }
        internal HttpClient Http { get; }

        internal Entry(Uri gateway, ProxyOptions? proxy, string source, Func<System.Net.Sockets.Socket, string, int, CancellationToken, Task>? nativeConnect, System.Net.IPAddress? localAddress)
        {
            Gateway = gateway;
            // The client has no timeout of its own; every limit comes from the tokens passed per
            // call. Disposing the client also disposes its handler.
            Http = new HttpClient(OutboundProxy.CreateHttpHandler(proxy, source, true, nativeConnect, localAddress), true) { Timeout = Timeout.InfiniteTimeSpan };
        }

        internal async Task<HttpTransportCapabilities?> ProbeAsync(CancellationToken token)
        {
            await probe.WaitAsync(token).ConfigureAwait(false);
            try
            {
                lock (state)
                    if (DateTimeOffset.UtcNow < expires) return capabilities;
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(ProbeTimeout);
                HttpTransportCapabilities? result;
                try { result = await HttpDuplexStream.ProbeAsync(Http, Gateway, deadline.Token).ConfigureAwait(false); }
                catch (Exception) when (!token.IsCancellationRequested) { result = null; }
                // When the probe finished but the caller cancelled meanwhile, this throws before
                // the result is cached.
                token.ThrowIfCancellationRequested();
                lock (state)
                {
                    capabilities = result;
                    // A success is cached for 5 minutes and a failure for 30 seconds.
                    expires = DateTimeOffset.UtcNow + (result == null ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(5));
                }
                ProxyDiagnostics.Write(result == null
                    ? $"HTTPS transport capabilities unavailable at {ProxyDiagnostics.Endpoint(Gateway.Host, Gateway.Port)}."
                    : $"HTTPS transport v{result.Version} available; TCP={result.Tcp}; UDP={result.Udp}; gateway={ProxyDiagnostics.Endpoint(Gateway.Host, Gateway.Port)}.");
                return result;
            }
            finally { probe.Release(); }
        }

        /// <summary>
        /// Forces a 30-second negative cache, so the next ProbeAsync returns null without a network
        /// request.
        /// </summary>
        internal void MarkUnavailable()
        {
            lock (state)
            {
                capabilities = null;
                expires = DateTimeOffset.UtcNow.AddSeconds(30);
            }
        }
        public void Dispose() => Http.Dispose();
    }
}
