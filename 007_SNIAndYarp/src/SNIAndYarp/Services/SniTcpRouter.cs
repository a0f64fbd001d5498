/*
 * Accepts TCP connections on one port over IPv4 and IPv6 and reads the first TLS record of each
 * connection. It picks a backend from the SNI name, a REALITY short ID or a default, then relays
 * the connection raw or ends TLS at this process first. Accept loops only queue sockets into a
 * bounded channel; worker loops take them, hold a concurrency slot and start a detached
 * per-connection handler. A reader/writer lock lets the route-editing methods run while
 * connections are being resolved. StartAsync must run before StopAsync, and StopAsync waits for
 * every running handler before releasing shared resources.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using SNIAndYarp.WAF;

namespace SNIAndYarp.Services
{
    public class SniTcpRouter : IAsyncDisposable
    {
        /// <summary>
        /// Number of worker loops that drain the client channel. For example, 2 cores give 4
        /// workers and 16 cores give 16.
        /// </summary>
        private static readonly int DispatcherCount = Math.Max(4, Environment.ProcessorCount);
        /// <summary>
        /// Built once, on the first origin forward, and then reused. Network interface changes
        /// after that are not reflected.
        /// </summary>
        private static readonly Lazy<HashSet<string>> _localIPs = new(GetLocalIPs);

        /// <summary>
        /// Not readonly because the route-editing methods replace its dictionaries. Every read or
        /// write of its route tables happens under _routesLock.
        /// </summary>
        private SniRouterOptions _options;
        private readonly ILogger<SniTcpRouter>? _logger;
        private TcpListener? _listener;
        private TcpListener? _listenerV6;

        /// <summary>
        /// Linked to the caller's token in StartAsync. Cancelling it ends the accept loops and
        /// workers, and it is passed on to every connection handler.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        /// <summary>
        /// Null when MaxConcurrentConnections is zero or less, which means no limit. A slot is
        /// taken before a handler starts and released only when that handler finishes.
        /// </summary>
        private SemaphoreSlim? _connectionDispatchLimiter;
        /// <summary>
        /// Changed only through Interlocked in OnHandlerStarting and OnHandlerCompleted. Its 0→1
        /// and 1→0 transitions reset and complete _handlersDrained.
        /// </summary>
        private int _activeHandlers;
        private object _handlerDrainLock = new();
        /// <summary>
        /// Starts completed so that StopAsync does not block if no connection was ever handled.
        /// </summary>
        private TaskCompletionSource<bool> _handlersDrained = CreateCompletedSignal();
        /// <summary>
        /// Hands accepted sockets from the two accept loops to the worker loops. Several readers
        /// and several writers use it at once.
        /// </summary>
        private Channel<TcpClient>? _clientChannel;
        /// <summary>
        /// Guards the route tables in _options, the REALITY short-ID map and _httpTransportRoutes.
        /// Writers are the route-editing methods and the reader is ResolveRoute.
        /// </summary>
        private readonly ReaderWriterLockSlim _routesLock = new();
        /// <summary>
        /// Exact-name aliases that terminate TLS and forward to a loopback port. Case is ignored,
        /// and no alias may overlap a regular SNI route.
        /// </summary>
        private readonly Dictionary<string, RouteConfigForSNI> _httpTransportRoutes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Options are required and the logger is optional, so every log call goes through the
        /// null-conditional operator.
        /// </summary>
        public SniTcpRouter(SniRouterOptions options, ILogger<SniTcpRouter>? logger = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger;
        }

        /// <summary>
        /// Açık rotaları, prefix rotalarını ve/veya varsayılan backend'i thread-safe şekilde günceller.
        /// null geçilen parametreler mevcut değerde bırakılır (partial update).
        /// </summary>
        public void UpdateRoutes(
            Dictionary<string, RouteConfigForSNI>? routes = null,
            Dictionary<string, RouteConfigForSNI>? prefixRoutes = null,
            BackendEndpoint? defaultBackend = null)
        {
            _routesLock.EnterWriteLock();
            try
            {
                // Each supplied table is copied into a new case-insensitive dictionary, so later
                // changes to the caller's dictionary have no effect. A null argument keeps the
                // current value, so this method cannot clear the default backend.
                if (routes != null)
                    _options.Routes = new Dictionary<string, RouteConfigForSNI>(routes, StringComparer.OrdinalIgnoreCase);
                if (prefixRoutes != null)
                    _options.PrefixRoutes = new Dictionary<string, RouteConfigForSNI>(prefixRoutes, StringComparer.OrdinalIgnoreCase);
                if (defaultBackend != null)
                    _options.DefaultBackend = defaultBackend;
                // Replacing tables may create a new overlap with an HTTPS transport alias, and
                // such aliases are dropped here while still under the write lock.
                RejectHttpTransportCollisions();
                _logger?.LogInformation("Rotalar güncellendi: {RouteCount} exact/wildcard, {PrefixCount} prefix, default={Default}",
                    _options.Routes.Count, _options.PrefixRoutes.Count,
                    _options.DefaultBackend?.ToString() ?? "yok");
            }
            finally
            {
                _routesLock.ExitWriteLock();
            }
        }

        /// <summary>Tek bir SNI rotası ekler.</summary>
        public void AddRoute(string sni, BackendEndpoint backend, IPRestrictionModel? ipRestriction = null, TlsTerminationConfig? tlsTermination = null, string? tunnelId = null)
        {
            _routesLock.EnterWriteLock();
            try
            {
                // An existing entry for the same name is overwritten. Case-insensitive matching
                // holds only if the current Routes dictionary was built with such a comparer, as
                // UpdateRoutes does.
                _options.Routes[sni] = new RouteConfigForSNI(backend, ipRestriction, tlsTermination, tunnelId);
                RejectHttpTransportCollisions();
                _logger?.LogInformation("Route eklendi: {Sni} -> {Backend}", sni, backend);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>Tek bir SNI rotası siler.</summary>
        public void RemoveRoute(string sni)
        {
            _routesLock.EnterWriteLock();
            try
            {
                if (_options.Routes.Remove(sni))
                    _logger?.LogInformation("Route silindi: {Sni}", sni);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>Tek bir SNI prefix rotası ekler. Birden fazla site aynı prefix'i paylaşabilir.</summary>
        public void AddPrefixRoute(string prefix, BackendEndpoint backend, IPRestrictionModel? ipRestriction = null, TlsTerminationConfig? tlsTermination = null, string? tunnelId = null)
        {
            _routesLock.EnterWriteLock();
            try
            {
                _options.PrefixRoutes[prefix] = new RouteConfigForSNI(backend, ipRestriction, tlsTermination, tunnelId);
                RejectHttpTransportCollisions();
                _logger?.LogInformation("Prefix route eklendi: {Prefix}* -> {Backend}", prefix, backend);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>Tek bir SNI prefix rotası siler.</summary>
        public void RemovePrefixRoute(string prefix)
        {
            _routesLock.EnterWriteLock();
            try
            {
                if (_options.PrefixRoutes.Remove(prefix))
                    _logger?.LogInformation("Prefix route silindi: {Prefix}*", prefix);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>
        /// Returns false instead of throwing for every rejected input, so callers must check the
        /// result.
        /// </summary>
        internal bool AddHttpTransportRoute(string alias, int localPort, string backendHost = "127.0.0.1")
        {
            // The alias must pass IsValidAlias and the port must be in 1–65535. The backend host
            // must parse as an IP literal and be a loopback address, so a host name such as
            // "localhost" is refused.
            if (!HttpTransportFrontendRoutes.IsValidAlias(alias) || localPort is < 1 or > 65535
                || !IPAddress.TryParse(backendHost, out var backend) || !IPAddress.IsLoopback(backend))
                return false;
            _routesLock.EnterWriteLock();
            try
            {
                // An alias already covered by an exact, wildcard or prefix route, or already
                // registered, is refused. Regular routes always win over transport aliases.
                if (HasRegularRoute(alias) || _httpTransportRoutes.ContainsKey(alias))
                    return false;
                // The entry forwards to the loopback address and port given, with both
                // BackendEndpoint flags false. It carries no IP restriction and no tunnel ID, and
                // it terminates TLS with an automatically obtained certificate.
                _httpTransportRoutes.Add(alias, new(
                    new BackendEndpoint(backend.ToString(), localPort, false, false), null,
                    TlsTerminationConfig.TerminateWithAutoCert, null));
                return true;
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>
        /// Applies the same three matching rules as ResolveRoute. For example, the alias
        /// "api.example.com" matches the pattern "*.example.com" because pattern[1..] is
        /// ".example.com", but "example.com" itself does not match. A prefix such as "api" matches
        /// "api2.example.com".
        /// </summary>
        private bool HasRegularRoute(string alias)
            => _options.Routes.ContainsKey(alias)
               || _options.Routes.Keys.Any(pattern => pattern.StartsWith("*.", StringComparison.Ordinal)
                   && alias.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase))
               || _options.PrefixRoutes.Keys.Any(prefix => alias.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Called with the write lock already held. It removes every alias that now overlaps a
        /// regular route, and a removed alias is not restored if that route later goes away.
        /// </summary>
        private void RejectHttpTransportCollisions()
        {
            // ToArray takes a snapshot first, because removing keys while enumerating the
            // dictionary would throw.
            foreach (var alias in _httpTransportRoutes.Keys.Where(HasRegularRoute).ToArray())
            {
                _httpTransportRoutes.Remove(alias);
                AppLogger.LogWarning(
                    $"HTTPS transport alias {alias} rejected because an existing SNI route owns that hostname.");
            }
        }

        /// <summary>Tek bir REALITY short ID rotası ekler.</summary>
        public void AddRealityRoute(string shortId, BackendEndpoint backend, IPRestrictionModel? ipRestriction = null, string? tunnelId = null)
        {
            _routesLock.EnterWriteLock();
            try
            {
                // Short IDs are stored lower-cased, so "AB12" and "ab12" refer to the same entry.
                var normalizedShortId =
                    shortId.ToLowerInvariant();
                // REALITY routes can only be added after the options object has a RealityRoutes
                // section. Otherwise this throws inside the write lock, and the finally block
                // still releases the lock.
                if (_options.RealityRoutes == null)
                    throw new InvalidOperationException("RealityRoutes yapılandırılmamış. Önce SniRouterOptions.RealityRoutes atamalısınız.");
                _options.RealityRoutes.ShortIdBackends[normalizedShortId] =
                    new RealityBackendConfig(backend, ipRestriction, tunnelId);
                _logger?.LogInformation("REALITY route eklendi: shortId={ShortId} -> {Backend}", normalizedShortId, backend);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>Tek bir REALITY short ID rotası siler.</summary>
        public void RemoveRealityRoute(string shortId)
        {
            _routesLock.EnterWriteLock();
            try
            {
                if (_options.RealityRoutes == null) return;
                var normalizedShortId = shortId.ToLowerInvariant();
                _options.RealityRoutes.ShortIdBackends.Remove(normalizedShortId);
                _logger?.LogInformation("REALITY route silindi: shortId={ShortId}", normalizedShortId);
            }
            finally { _routesLock.ExitWriteLock(); }
        }

        /// <summary>
        /// Xray'de kullandığın Base64 URL-safe key stringini byte[] 'e çevirir.
        /// </summary>
        public static byte[] DecodeXrayBase64Key(string base64url)
        {
            // Maps the URL-safe alphabet back to standard Base64 and pads to a multiple of four.
            // For example, a 43-character key gets (4 - 43 % 4) % 4 = 1 '=' and becomes 44
            // characters, and a 44-character key gets none. Input that is still not valid Base64
            // throws FormatException.
            return Convert.FromBase64String(
                base64url.Replace('-', '+').Replace('_', '/').PadRight(
                    base64url.Length + (4 - base64url.Length % 4) % 4, '='));
        }

        /// <summary>SNI routere başlat. Bu metot non-blocking'dir.</summary>
        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Linking to the caller's token means that cancelling the caller's token also
                // stops the router, just as StopAsync does.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Semaphore sized to MaxConcurrentConnections. The worker loops take a slot before
                // dispatching each socket, which caps the number of handlers running at once.
                _connectionDispatchLimiter = _options.MaxConcurrentConnections > 0
                    ? new SemaphoreSlim(_options.MaxConcurrentConnections, _options.MaxConcurrentConnections)
                    : null;

                // Channel capacity is the larger of the listen backlog and
                // PendingConnectionCapacity. For example, a backlog of 512 with a pending capacity
                // of 1000 gives 1000.
                var pendingCapacity = Math.Max(_options.Backlog, _options.PendingConnectionCapacity);
                // Full mode is DropWrite with several readers and several writers, because two
                // accept loops write and DispatcherCount workers read.
                _clientChannel = Channel.CreateBounded<TcpClient>(new BoundedChannelOptions(pendingCapacity)
                {
                    FullMode          = BoundedChannelFullMode.DropWrite,
                    SingleReader      = false,
                    SingleWriter      = false
                });

                // Listen queue length comes from Backlog. Start throws here if the port is already
                // taken, which lands in the catch below.
                _listener = new TcpListener(IPAddress.Any, _options.ListenPort);
                _listener.Start(_options.Backlog);

                // IPv6Only keeps this socket from also claiming the IPv4 side of the port, which
                // the IPv4 listener already holds.
                _listenerV6 = new TcpListener(IPAddress.IPv6Any, _options.ListenPort);
                _listenerV6.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                _listenerV6.Start(_options.Backlog);

                _logger?.LogInformation(
                    "SniTcpRouter dinleniyor: 0.0.0.0:{Port} + [::]:{Port} (dual-stack, {Dispatchers} dispatchers, maxConcurrent={MaxConcurrent}, pending={Pending})",
                    _options.ListenPort, _options.ListenPort, DispatcherCount,
                    _options.MaxConcurrentConnections, pendingCapacity);

                // Every worker shares the one channel reader and the router token.
                var workers = Enumerable.Range(0, DispatcherCount)
                    .Select(_ => WorkerLoopAsync(_clientChannel.Reader, _cts.Token))
                    .ToArray();

                // _listenTask completes only when both accept loops and all workers have ended.
                // StopAsync waits on it, and this method itself does not wait.
                _listenTask = Task.WhenAll(
                    AcceptLoopAsync(_listener, _cts.Token),
                    AcceptLoopAsync(_listenerV6, _cts.Token),
                    Task.WhenAll(workers));
            }
            catch (Exception ex)
            {
                // A failure while starting stops whichever listeners exist, drops the limiter and
                // cancels the token. The error goes only to the log.
                _logger?.LogError(ex, "SniTcpRouter başlatma hatası — listener'lar temizleniyor");
                _listener?.Stop();
                _listenerV6?.Stop();
                _connectionDispatchLimiter?.Dispose();
                _connectionDispatchLimiter = null;
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
            // Both the success path and the failure path return an already completed task. The
            // loops keep running in the background through _listenTask.
            return Task.CompletedTask;
        }

        /// <summary>SNI routeri durdur.</summary>
        public async Task StopAsync()
        {
            // Cancelling first ends any pending accept and wait-to-read calls. Stopping the
            // listeners closes their sockets.
            _cts?.Cancel();
            _listener?.Stop();
            _listenerV6?.Stop();
            // Completing the writer lets the worker loops' WaitToReadAsync return false once the
            // queue is empty. Sockets still queued are not handed to handlers after that.
            _clientChannel?.Writer.TryComplete();

            // Cancellation shows up here as OperationCanceledException, or as an
            // AggregateException made only of cancellations, and both are expected during
            // shutdown. Any other exception propagates to the caller.
            if (_listenTask != null)
            {
                try { await _listenTask; }
                catch (OperationCanceledException) { }
                catch (AggregateException oce) when (oce.InnerExceptions.All(e => e is OperationCanceledException)) { }
            }

            // Handlers run detached from the workers and release the limiter in their finally
            // blocks. Waiting for them to drain before disposing the limiter keeps a late Release
            // from landing on a disposed semaphore.
            await _handlersDrained.Task;
            _connectionDispatchLimiter?.Dispose();
            _connectionDispatchLimiter = null;
            _logger?.LogInformation("SniTcpRouter durduruldu.");
        }

        // ── Accept loop — sadece accept + channel write ──────────────────────────

        private void OnHandlerStarting()
        {
            // Only the handler that moves the count from 0 to 1 does more work. Every other start
            // returns after the atomic increment.
            if (Interlocked.Increment(ref _activeHandlers) != 1)
                return;

            lock (_handlerDrainLock)
            {
                // The count is checked again under the lock because the increment happened outside
                // it. A completed signal is swapped for a pending one only if the router is still
                // in the 0→1 state. For example, A starts (count 1, new pending signal), B starts
                // (count 2), A ends (1), B ends (0, signal set).
                if (_activeHandlers == 1 && _handlersDrained.Task.IsCompleted)
                    _handlersDrained = CreatePendingSignal();
            }
        }

        private void OnHandlerCompleted()
        {
            // Only the 1→0 transition completes the signal. Other decrements return at once.
            if (Interlocked.Decrement(ref _activeHandlers) != 0)
                return;

            lock (_handlerDrainLock)
            {
                // If another handler has started since the decrement, the count is no longer zero
                // and the signal stays pending for that handler.
                if (_activeHandlers == 0)
                    _handlersDrained.TrySetResult(true);
            }
        }

        /// <summary>
        /// RunContinuationsAsynchronously queues continuations instead of running them inside
        /// TrySetResult. Without it, StopAsync could resume inside a handler's finally block before
        /// that handler has released its limiter slot.
        /// </summary>
        private static TaskCompletionSource<bool> CreateCompletedSignal()
        {
            var source = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            source.TrySetResult(true);
            return source;
        }

        /// <summary>
        /// A fresh pending signal, created only when the first handler starts after an idle period.
        /// </summary>
        private static TaskCompletionSource<bool> CreatePendingSignal()
        {
            return new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Does no per-connection work beyond socket options, so a slow client cannot hold up
        /// accepting other connections.
        /// </summary>
        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token makes this throw OperationCanceledException, which ends
                    // the loop. Any other accept error is logged and the loop continues.
                    var client = await listener.AcceptTcpClientAsync(ct);
                    // NoDelay and keep-alive are set on the client side as soon as it is accepted,
                    // before it is queued.
                    ConfigureTcpClient(client);

                    // When TryWrite returns false, for example once StopAsync has completed the
                    // writer, no worker will take the socket, so it is disposed here.
                    if (!_clientChannel!.Writer.TryWrite(client))
                    {
                        _logger?.LogWarning("Connection dropped (channel full): {Remote}", client.Client.RemoteEndPoint);
                        client.Dispose();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _logger?.LogError(ex, "Bağlantı kabul edilirken hata."); }
            }
            _logger?.LogInformation("AcceptLoop sonlandı: {Endpoint}", listener.LocalEndpoint);
        }

        /// <summary>
        /// Several of these loops compete for the same reader, so seeing available data does not
        /// guarantee this worker gets the item.
        /// </summary>
        private async Task WorkerLoopAsync(
            ChannelReader<TcpClient> reader, CancellationToken ct)
        {
            // Returns false once the writer is completed and the queue is empty. Cancellation
            // throws instead, which ends the worker with a cancelled task.
            while (await reader.WaitToReadAsync(ct))
            {
                // The slot is taken before reading so a socket is never removed from the queue
                // without capacity to serve it. When all slots are busy, sockets wait in the
                // channel and the channel fills up.
                if (_connectionDispatchLimiter is not null)
                    await _connectionDispatchLimiter.WaitAsync(ct);

                // Another worker may have taken the item during the semaphore wait. In that case
                // the slot just taken is given back before waiting again.
                if (!reader.TryRead(out var client))
                {
                    _connectionDispatchLimiter?.Release();
                    continue;
                }

                // The handler count is raised before the handler is started, so StopAsync cannot
                // see zero handlers while one is about to run.
                OnHandlerStarting();
                // The handler is not awaited, so this worker can move to the next socket at once.
                // Its errors and the slot release are handled inside HandleClientAndReleaseAsync.
                _ = HandleClientAndReleaseAsync(client, ct);
            }
            _logger?.LogDebug("WorkerLoop sonlandı.");
        }

        /// <summary>
        /// Wrapper that keeps exceptions from leaking out of the detached handler task.
        /// </summary>
        private async Task HandleClientAndReleaseAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                await HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException)
            {
                // Shutdown — not an error.
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "HandleClientAsync hata");
            }
            finally
            {
                // The drain count is lowered before the limiter slot is returned, and both run
                // whether the handler finished, threw or was cancelled.
                OnHandlerCompleted();
                _connectionDispatchLimiter?.Release();
            }
        }

        // ── Per-connection handler ────────────────────────────────────────────────

        /// <summary>
        /// WAF L4 kontrolü, ClientHello'yu peek eder, SNI'yi parse eder,
        /// route'u çözer, limit & IP kontrolü yapar, backend'e bağlar ve pipe eder.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // RemoteEndPoint can be null if the socket is already closed. In that case the IP text
            // becomes "unknown" and the IP restriction check later is skipped.
            var remote = (IPEndPoint?)client.Client.RemoteEndPoint;
            var remoteIp = remote?.Address;
            var remoteStr = remote?.ToString() ?? "unknown";

            string remoteIpStr = remoteIp?.IsIPv4MappedToIPv6 == true
                ? remoteIp!.MapToIPv4().ToString()
                : remoteIp?.ToString() ?? "unknown";
            string? clientIp = remoteIpStr;

            // The per-IP layer-4 check runs before any byte is read. A blocked client is disposed
            // and this method returns before the try block, so ConnectionClosed is never called
            // for it.
            var l4Result = L4ProtectionHelper.CheckConnection(remoteIpStr);
            if (!l4Result.IsAllowed)
            {
                _logger?.LogWarning("L4 BLOCK: {Remote}, Reason={Reason}", remoteStr, l4Result.Reason);
                ProxyMonitor.RecordL4Dropped();
                client.Dispose();
                return;
            }

            ProxyMonitor.RecordL4Accepted();

            // These three values record whether a connection-limit slot was taken. The finally
            // block releases the slot only when the flag is set.
            string? acquiredTunnelKey = null;
            SemaphoreSlim? acquiredLimitSemaphore = null;
            bool hasLimitAcquired = false;

            _logger?.LogDebug("Yeni bağlantı: {Remote}", remoteStr);

            // From here on the client socket is disposed whenever the method returns, on every
            // path.
            using var _ = client;

            var sourceStream = client.GetStream();

            // The peek buffer comes from the shared pool and is returned in the finally block. A
            // rented array can be longer than requested, so all later code uses peekedBytes and
            // never the array's length.
            var peekBuffer = ArrayPool<byte>.Shared.Rent(_options.PeekBufferSize);
            var peekedBytes = 0;
            string? sni = null;

            // PeekTimeout limits only the reads that gather the ClientHello. The router token
            // still cancels them early.
            using var peekCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            peekCts.CancelAfter(_options.PeekTimeout);

            try
            {
                try
                {
                    // The first read returns whatever bytes have arrived, up to PeekBufferSize. A
                    // timeout ends the connection before any routing happens.
                    peekedBytes = await sourceStream.ReadAsync(peekBuffer, 0, _options.PeekBufferSize, peekCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger?.LogWarning("SNI okuma timeout: {Remote}", remoteStr);
                    ProxyMonitor.RecordReadTimeout();
                    return;
                }

                // Zero bytes means the client closed the connection without sending anything.
                if (peekedBytes == 0) return;

                // TLS record boyutu 5 + length kadar (record header + body).
                if (peekedBytes >= 5 && peekBuffer[0] == 0x16)
                {
                    // In a TLS record header, bytes 3–4 give the body length as a big-endian
                    // number. For example, 0x02 0x00 gives 512, so 517 bytes are needed in total.
                    // Byte 0 equal to 0x16 marks a handshake record.
                    var recordLen = (peekBuffer[3] << 8) | peekBuffer[4];
                    var targetLen = 5 + recordLen;
                    // When the record is longer than the rented array, the bytes already read are
                    // copied into a bigger pooled array and the smaller one is returned to the
                    // pool right away.
                    if (targetLen > peekBuffer.Length)
                    {
                        var grown = ArrayPool<byte>.Shared.Rent(targetLen);
                        Array.Copy(peekBuffer, grown, peekedBytes);
                        ArrayPool<byte>.Shared.Return(peekBuffer);
                        peekBuffer = grown;
                    }
                    // Keeps reading until the whole first record is buffered. A timeout or a
                    // closed connection stops the loop, and the SNI parser then sees only the
                    // bytes gathered so far.
                    while (peekedBytes < targetLen)
                    {
                        int r;
                        try
                        {
                            r = await sourceStream.ReadAsync(peekBuffer, peekedBytes, targetLen - peekedBytes, peekCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            _logger?.LogWarning("TLS record tamamlanamadı (timeout): {Remote}", remoteStr);
                            break;
                        }
                        if (r == 0)
                        {
                            _logger?.LogWarning("TLS record tamamlanamadı (connection closed): {Remote}", remoteStr);
                            break;
                        }
                        peekedBytes += r;
                    }
                }

                // sni stays null when the bytes are not a ClientHello or carry no server name.
                // Such connections can still match a REALITY route or the default backend.
                sni = SniParser.Extract(peekBuffer, peekedBytes);

                _logger?.LogDebug("SNI: '{Sni}' <- {Remote}", sni ?? "(yok)", remoteStr);

                try
                {
                    // A failure while fingerprinting is logged at debug level and the connection
                    // goes on. Only an anomaly rated High or above closes the connection.
                    var ja3Hash = TlsFingerprintHelper.ComputeJa3Hash(peekBuffer, peekedBytes);

                    if (ja3Hash != null)
                    {
                        var ja3Result = TlsFingerprintHelper.AnalyzeConnection(remoteIpStr, ja3Hash);
                        if (ja3Result.IsAnomaly)
                        {
                            _logger?.LogWarning("JA3 anomaly: {Remote}, Reason={Reason}, JA3={JA3}",
                                remoteStr, ja3Result.Reason, ja3Hash);
                            if (ja3Result.ThreatLevel >= Ja3ThreatLevel.High)
                            {
                                _logger?.LogWarning("JA3 BLOCK: {Remote} (ThreatLevel={Level})", remoteStr, ja3Result.ThreatLevel);
                                return;
                            }
                        }
                    }
                }
                catch (Exception fex)
                {
                    _logger?.LogDebug(fex, "JA3 fingerprint failed: {Remote}", remoteStr);
                }

                // The route is looked up once per connection, under the read lock, using the SNI
                // and the raw bytes.
                var resolvedRoute = ResolveRoute(sni, peekBuffer, peekedBytes);

                // Forwarding to the origin happens only when nothing matched at all, including the
                // default backend. So a configured DefaultBackend means this branch never runs,
                // and a null SNI is never forwarded.
                if (!resolvedRoute.HasValue && sni != null && _options.ForwardUnknownSniToOrigin)
                {
                    ProxyMonitor.RecordRoute("OriginForward");
                    await ForwardToOriginAsync(sourceStream, peekBuffer, peekedBytes, sni, remoteStr, ct);
                    return;
                }

                if (!resolvedRoute.HasValue)
                {
                    _logger?.LogWarning("Backend bulunamadı: SNI='{Sni}', Remote={Remote}", sni, remoteStr);
                    ProxyMonitor.RecordNoBackend();
                    return;
                }

                var (backend, matchedIpRestriction, matchedTlsTermination, routeType, matchedTunnelId) = resolvedRoute.Value;

                // The per-tunnel limit is taken after routing because the tunnel ID comes from the
                // matched route. A null tunnel ID is passed through as it is.
                if (!ConnectionLimitService.TryAcquire(matchedTunnelId, out var limitSemaphore))
                {
                    ConnectionLimitService.RecordDrop(matchedTunnelId);
                    _logger?.LogWarning("Connection limit reached (tunnel={Tunnel}): {Remote}", matchedTunnelId, remoteStr);
                    ProxyMonitor.RecordL4Dropped(matchedTunnelId ?? string.Empty);

                    try
                    {
                        // The client gets a 429 response. Errors while sending it are ignored
                        // because the connection is being dropped anyway.
                        await SendLimitExceededResponseAsync(sourceStream, peekBuffer, peekedBytes, sni, ct);
                    }
                    catch { /* ignore send errors */ }
                    return;
                }

                // The slot is recorded as held before any later return, so the IP-restriction
                // exits and backend failures below still release it in finally.
                acquiredTunnelKey = matchedTunnelId;
                acquiredLimitSemaphore = limitSemaphore;
                hasLimitAcquired = true;
                ProxyMonitor.RecordRoute(routeType);
                _logger?.LogDebug("Route: {RouteType} -> {Backend}", routeType, backend);

                // IP Restriction kontrolü: allow → sadece listedeki IP'ler; block → listedeki IP'ler bloklanır
                if (matchedIpRestriction is not null && remoteIp is not null)
                {
                    // With an allow list, only listed addresses may pass. With a block list,
                    // listed addresses are refused. Mapped IPv4 addresses are compared in plain
                    // IPv4 form.
                    var isListed = IsIPInRestriction(
                        remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp,
                        matchedIpRestriction.IPAddresses);

                    if (matchedIpRestriction.IsAllowIpRestriction && !isListed)
                    {
                        _logger?.LogWarning("IP reddedildi (allow-list): {Remote}, SNI={Sni}", remoteStr, sni);
                        AppLogger.LogWarning($"IP reddedildi (allow-list): {remoteStr}, SNI={sni}", matchedTunnelId, sni);
                        return;
                    }

                    if (!matchedIpRestriction.IsAllowIpRestriction && isListed)
                    {
                        _logger?.LogWarning("IP reddedildi (block-list): {Remote}, SNI={Sni}", remoteStr, sni);
                        AppLogger.LogWarning($"IP reddedildi (block-list): {remoteStr}, SNI={sni}", matchedTunnelId, sni);
                        return;
                    }
                }

                _logger?.LogInformation(
                    "Yönlendiriliyor: {Remote} -> {Backend} (SNI={Sni}, Route={RouteType}, TLS={Tls})",
                    remoteStr, backend, sni ?? "(yok)", routeType,
                    matchedTlsTermination?.IsPassThrough == false ? "TerminateAtServer" : "PassThrough");

                // The outgoing socket gets the same NoDelay and keep-alive settings as the client
                // socket.
                using var tcpClient = new TcpClient();
                ConfigureTcpClient(tcpClient);

                // For tunnels served by PoolHttpRouting, the stream comes from that pool instead
                // of a new TCP connection. That path sends no PROXY header and never opens TLS
                // toward the target.
                if (PoolHttpRouting.OwnsStream(matchedTunnelId))
                {
                    using var poolStream = await PoolHttpRouting.OpenStreamAsync(
                        matchedTunnelId, remote ?? new IPEndPoint(IPAddress.Loopback, 0), ct);

                    // TLS is terminated on this path only when the route asks for it and a
                    // certificate is found. Otherwise the bytes are relayed raw.
                    var poolAuth = matchedTlsTermination != null && !matchedTlsTermination.IsPassThrough
                        ? CreateServerAuthOptions(matchedTlsTermination.Certificate, sni ?? backend.Host)
                        : null;

                    if (poolAuth != null)
                        await HandleAdaptiveAsync(sourceStream, poolStream, peekBuffer, peekedBytes,
                            poolAuth, sni ?? backend.Host, false, ct);
                    else
                        await HandlePassThroughAsync(sourceStream, poolStream, peekBuffer, peekedBytes, ct);
                    return;
                }

                try
                {
                    // A connection failure is logged in both logs and ends the handler. The client
                    // socket is then closed by the using declaration.
                    await tcpClient.ConnectAsync(backend.Host, backend.Port, ct);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Backend'e bağlanılamadı: {Backend}", backend);
                    AppLogger.LogError(ex, $"Backend'e bağlanılamadı: {backend}", matchedTunnelId, sni);
                    return;
                }

                var backendStream = tcpClient.GetStream();

                // The PROXY header is written before any client byte, so the backend reads it
                // first on the connection.
                if (backend.SetProxyProtocolHeader && remote is not null)
                {
                    // The destination in the PROXY header is this process's local end of the
                    // backend connection, not the listening endpoint.
                    var localEP = (IPEndPoint)tcpClient.Client.LocalEndPoint!;
                    var proxyHeader = BuildProxyProtocolHeader(remote, localEP);
                    await backendStream.WriteAsync(proxyHeader, ct);
                }

                // If the route asks for termination but no certificate can be found, serverAuth
                // stays null and the connection falls back to raw pass-through.
                SslServerAuthenticationOptions? serverAuth = null;
                if (matchedTlsTermination != null && !matchedTlsTermination.IsPassThrough)
                {
                    serverAuth = CreateServerAuthOptions(matchedTlsTermination.Certificate, sni ?? backend.Host);
                }

                if (serverAuth != null)
                {
                    _logger?.LogDebug("TLS sonlandırma sertifikası bulundu: {Subject} (SNI={Sni})",
                        serverAuth.ServerCertificateContext?.TargetCertificate?.Subject ?? serverAuth.ServerCertificate?.Subject,
                        sni ?? "(yok)");

                    // The name used for the certificate and for the outgoing TLS handshake is the
                    // SNI when there is one, and otherwise the backend host.
                    await HandleAdaptiveAsync(sourceStream, backendStream, peekBuffer, peekedBytes,
                        serverAuth, sni ?? backend.Host, backend.IsSSLStream, ct);
                }
                else
                {
                    await HandlePassThroughAsync(sourceStream, backendStream, peekBuffer, peekedBytes, ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Bağlantı işlenirken hata: {Remote}", remoteStr);
            }
            finally
            {
                // clientIp is never null at this point, so every connection that passed the L4
                // check reports its close here, whichever way the handler ended.
                if (clientIp is not null)
                    L4ProtectionHelper.ConnectionClosed(clientIp);

                if (ArrayPool<byte>.Shared != null && peekBuffer != null)
                    ArrayPool<byte>.Shared.Return(peekBuffer);

                // Releases the per-tunnel slot only if TryAcquire succeeded, using the key and
                // semaphore it handed back.
                if (hasLimitAcquired)
                    ConnectionLimitService.Release(acquiredTunnelKey, acquiredLimitSemaphore);
            }
        }

        // ── Data forwarding ─────────────────────────────────────────────────────

        /// <summary>Bilinmeyen SNI'li bağlantıyı origin sunucusuna passthrough olarak iletir.</summary>
        private async Task ForwardToOriginAsync(
            NetworkStream clientStream, byte[] firstBuffer, int firstBufferLength,
            string sni, string remoteStr, CancellationToken ct)
        {
            // Döngü koruması: forwarded host'un DNS'i kendi IP setimize denk geliyor mu?
            try
            {
                // DNS resolution of the SNI host name guards against loops. If any resolved
                // address belongs to this machine, forwarding would send the connection back to
                // this router, so it is dropped.
                var resolved = await Dns.GetHostAddressesAsync(sni, ct);
                var localIPs = _localIPs.Value;
                foreach (var ip in resolved)
                {
                    var ipStr = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();
                    if (localIPs.Contains(ipStr))
                    {
                        _logger?.LogWarning(
                            "Origin forward döngü koruması: {Sni} kendi IP'mize resolve oluyor, drop. Remote={Remote}",
                            sni, remoteStr);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed DNS lookup or a cancelled one drops the connection instead of
                // attempting the connect.
                _logger?.LogWarning("DNS resolve başarısız: {Sni}, {Message}", sni, ex.Message);
                return;
            }

            using var originClient = new TcpClient();
            ConfigureTcpClient(originClient);
            try
            {
                // Connects to the SNI host name itself on OriginForwardPort. Routing configuration
                // plays no part in this.
                await originClient.ConnectAsync(sni, _options.OriginForwardPort, ct);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Origin'e bağlanılamadı: {Sni}:{Port}, {Message}",
                    sni, _options.OriginForwardPort, ex.Message);
                return;
            }

            _logger?.LogInformation(
                "Bilinmeyen SNI, origin'e iletiliyor: {Remote} -> {Sni}:{Port}",
                remoteStr, sni, _options.OriginForwardPort);

            var originStream = originClient.GetStream();
            // The forwarded stream starts with the bytes peeked earlier, so the origin receives
            // the original ClientHello unchanged.
            await HandlePassThroughAsync(clientStream, originStream, firstBuffer, firstBufferLength, ct);
        }

        /// <summary>TLS passthrough: ham stream'leri pipe eder + swallowed first buffer.</summary>
        private async Task HandlePassThroughAsync(NetworkStream clientStream, Stream targetStream, byte[] firstBuffer, int firstBufferLength, CancellationToken ct)
        {
            // The peeked bytes were already taken off the client socket, so they are written to
            // the target first, before the two-way copy starts.
            await targetStream.WriteAsync(firstBuffer.AsMemory(0, firstBufferLength), ct);

            // Shared by both directions. Whichever PipeAsync ends first cancels it, which stops
            // the other direction's pending read.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Returns only when both directions have stopped. It never throws for ordinary
                // disconnects, because PipeAsync catches them.
                await Task.WhenAll(
                    PipeAsync(clientStream, targetStream, linkedCts),
                    PipeAsync(targetStream, clientStream, linkedCts));
            }
            finally
            {
                linkedCts.Dispose();
            }
        }

        /// <summary>
        /// Priority order is the route's configured certificate, then a cached certificate context
        /// for the host, then a plain certificate for the host. Null means no certificate was
        /// found, which callers treat as "do not terminate".
        /// </summary>
        private static SslServerAuthenticationOptions? CreateServerAuthOptions(X509Certificate2? configuredCertificate, string? host)
        {
            SslStreamCertificateContext? context = null;
            X509Certificate2? certificate = configuredCertificate;
            // A configured certificate skips the lookup by host entirely, so the host name does
            // not matter in that case.
            if (certificate is null && host is not null)
            {
                context = CertificateService.TryGetCertificateContext(host);
                if (context is null)
                    certificate = CertificateService.GetCertificate(host);
            }

            if (context is null && certificate is null)
                return null;

            // Exactly one of ServerCertificateContext and ServerCertificate is set. No client
            // certificate is requested, and revocation is not checked.
            return new SslServerAuthenticationOptions
            {
                ServerCertificateContext = context,
                ServerCertificate = context is null ? certificate : null,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };
        }

        /// <summary>
        /// Adaptive proxy: termination sertifikası varsa SSL handshake yapar, yoksa passthrough yapar.
        /// </summary>
        private async Task HandleAdaptiveAsync(
            NetworkStream clientStream,
            Stream targetStream,
            byte[] firstBuffer,
            int firstBufferLength,
            SslServerAuthenticationOptions? serverAuth,
            string targetHost,
            bool isSSlStream,
            CancellationToken ct)
        {
            // Whichever certificate object will be used is leased for the whole life of the
            // proxied connection and released in the outer finally, even if a handshake fails. A
            // null object is passed through as it is.
            object? leasedCertificate = (object?)serverAuth?.ServerCertificateContext ?? serverAuth?.ServerCertificate;
            CertificateService.AcquireLease(leasedCertificate);
            try
            {
                try
                {
                    // The mode is chosen from the first bytes alone. A client that did not start
                    // with a TLS handshake record is treated as plaintext.
                    var clientIsTls = IsTlsHandshake(firstBuffer, firstBufferLength);
                    // The peeked bytes have already been read off the socket, so they are wrapped
                    // together with the socket stream. That way the SslStream or the pipe still
                    // sees the full ClientHello or request.
                    var clientBuffered = new PrefixedStream(firstBuffer, firstBufferLength, clientStream);

                    // Four cases follow. Client TLS with a certificate terminates here. Client TLS
                    // without one is relayed raw. A plaintext client with a TLS target opens TLS
                    // only toward the target. Plaintext on both sides is copied raw.
                    if (clientIsTls)
                    {
                        if (serverAuth is not null)
                        {
                            // Client TLS + cert var → client tarafında TLS sonlandır
                            var clientTerminated = new SslStream(clientBuffered, leaveInnerStreamOpen: false);
                            try
                            {
                                _logger?.LogDebug("TLS sonlandırma: client auth başlıyor (SNI={Host})", targetHost);
                                // Each handshake has its own HandshakeTimeout, linked to the
                                // router token. The timeout applies only during authentication,
                                // not to the data transfer that follows.
                                using (var clientAuthCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                                {
                                    clientAuthCts.CancelAfter(_options.HandshakeTimeout);
                                    await clientTerminated.AuthenticateAsServerAsync(serverAuth, clientAuthCts.Token);
                                }

                                // After terminating the client side, a TLS target gets a new TLS
                                // session from this process, so traffic is decrypted and then
                                // encrypted again. Otherwise decrypted bytes go to the target as
                                // plaintext.
                                if (isSSlStream)
                                {
                                    var targetTls = new SslStream(targetStream, leaveInnerStreamOpen: false);
                                    try
                                    {
                                        _logger?.LogDebug("TLS sonlandırma: target auth başlıyor (Host={Host})", targetHost);
                                        using (var targetAuthCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                                        {
                                            targetAuthCts.CancelAfter(_options.HandshakeTimeout);

                                            // TargetHost sends the chosen host name as the SNI
                                            // toward the target.
                                            var targetAuthOpts = new SslClientAuthenticationOptions
                                            {
                                                TargetHost = targetHost,
                                                RemoteCertificateValidationCallback = (_, _, _, _) => true
                                            };
                                            await targetTls.AuthenticateAsClientAsync(targetAuthOpts, targetAuthCts.Token);
                                        }

                                        _logger?.LogDebug("TLS sonlandırma: TLS→TLS pipe başlatılıyor (Host={Host})", targetHost);
                                        // The decrypted client stream is piped to the encrypted
                                        // target stream.
                                        await PipeBidirectional(clientTerminated, targetTls, ct);
                                    }
                                    finally
                                    {
                                        if (targetTls is not null) await targetTls.DisposeAsync();
                                    }
                                }
                                else
                                {
                                    _logger?.LogDebug("TLS sonlandırma: TLS→Plaintext pipe başlatılıyor (Host={Host})", targetHost);
                                    // Decrypted client data goes to the target stream as it is.
                                    await PipeBidirectional(clientTerminated, targetStream, ct);
                                }
                            }
                            finally
                            {
                                if (clientTerminated is not null) await clientTerminated.DisposeAsync();
                            }
                        }
                        else
                        {
                            // Client TLS + cert yok → ham TLS passthrough
                            _logger?.LogDebug("TLS passthrough (sertifika yok): {Host}", targetHost);
                            // The certificate options are null on this path, so the client's TLS
                            // is relayed unchanged, ClientHello first.
                            await PipeBidirectional(clientBuffered, targetStream, ct);
                        }
                    }
                    else if (isSSlStream)
                    {
                        // Client PLAIN + target TLS → plaintext↔TLS pipe
                        var clientUnencrypted = new SslStream(targetStream, leaveInnerStreamOpen: false);
                        // Here the TLS handshake runs against targetStream, not the client. The
                        // client's plaintext is then encrypted toward the target through
                        // clientUnencrypted.
                        try
                        {
                            _logger?.LogDebug("Plaintext→TLS pipe başlatılıyor (Host={Host})", targetHost);
                            using (var clientAuthCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                clientAuthCts.CancelAfter(_options.HandshakeTimeout);
                                var clientAuthOpts = new SslClientAuthenticationOptions
                                {
                                    RemoteCertificateValidationCallback = (_, _, _, _) => true
                                };
                                await clientUnencrypted.AuthenticateAsClientAsync(clientAuthOpts, clientAuthCts.Token);
                            }

                            // Plaintext from the client goes into the TLS stream toward the
                            // target, and decrypted replies come back to the client.
                            await PipeBidirectional(clientBuffered, clientUnencrypted, ct);
                        }
                        finally
                        {
                            if (clientUnencrypted is not null) await clientUnencrypted.DisposeAsync();
                        }
                    }
                    else
                    {
                        // Her iki taraf da plaintext → ham TCP pipe
                        _logger?.LogDebug("Plaintext→Plaintext pipe başlatılıyor (Host={Host})", targetHost);
                        // Both sides are plaintext, so bytes are copied raw, starting with the
                        // peeked bytes.
                        await PipeBidirectional(clientBuffered, targetStream, ct);
                    }
                }
                catch (Exception ex)
                {
                    // Handshake failures, timeouts and pipe errors all end up here as a warning.
                    // No exception reaches HandleClientAsync from this method.
                    _logger?.LogWarning("Adaptive proxy error: {Message}", ex.Message);
                }
            }
            finally
            {
                // The lease is released even when a handshake fails or is cancelled.
                CertificateService.ReleaseLease(leasedCertificate);
            }
        }

        /// <summary>
        /// Same two-way copy as HandlePassThroughAsync, but with no first buffer written, because
        /// callers pass streams that already carry the peeked bytes.
        /// </summary>
        private async Task PipeBidirectional(Stream a, Stream b, CancellationToken ct)
        {
            // One token source serves both directions, so a disconnect in one direction cancels
            // the other.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                var pipeOut = PipeAsync(a, b, linkedCts);
                var pipeIn = PipeAsync(b, a, linkedCts);
                await Task.WhenAll(pipeOut, pipeIn);
            }
            finally
            {
                linkedCts.Dispose();
            }
        }

        /// <summary>
        /// Checks for a TLS handshake record: content type 0x16 and a record version with major
        /// byte 3 and minor byte 0–3. A buffer shorter than three bytes is never treated as TLS.
        /// </summary>
        private bool IsTlsHandshake(byte[] buffer, int length)
        {
            if (length < 3) return false;
            return buffer[0] == 0x16 && buffer[1] == 0x03 && buffer[2] <= 0x03;
        }

        /// <summary>
        /// Lookup order is exact SNI, then wildcard, prefix, HTTPS transport alias, REALITY short
        /// ID and finally the default backend. The first match wins and null means no route.
        /// </summary>
        private (BackendEndpoint backend, IPRestrictionModel? ipRestriction, TlsTerminationConfig? tlsTermination, string routeType, string? tunnelId)? ResolveRoute(
            string? sni, byte[] rawBuffer, int rawLength)
        {
            // Read lock lets many connections resolve at once while blocking route changes until
            // the lookup returns.
            _routesLock.EnterReadLock();
            try
            {
                // How case is compared in the exact match depends on the comparer of the current
                // Routes dictionary.
                if (sni is not null && _options.Routes.TryGetValue(sni, out var exactMatch))
                    return (exactMatch.Backend, exactMatch.IPRestriction, exactMatch.TlsTermination, "SNI:Exact", exactMatch.TunnelId);

                if (sni is not null)
                {
                    // Wildcard and exact entries share the Routes table. Wildcards are tested in
                    // the order the dictionary enumerates them, so when two patterns both match,
                    // the first one found wins.
                    foreach (var (pattern, match) in _options.Routes)
                    {
                        // Only keys that start with "*." are treated as wildcards. The SNI must
                        // end with the pattern minus its star, so "*.example.com" matches
                        // "a.b.example.com" but not "example.com".
                        if (pattern.StartsWith("*.", StringComparison.CurrentCulture) &&
                            sni.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase))
                        {
                            _logger?.LogDebug("Route: SNI:Wildcard match: {Sni} ~ {Pattern}", sni, pattern);
                            return (match.Backend, match.IPRestriction, match.TlsTermination, "SNI:Wildcard", match.TunnelId);
                        }
                    }
                }

                if (sni is not null)
                {
                    // Prefix routes match on the start of the SNI, ignoring case. When several
                    // prefixes match, the first one enumerated wins.
                    foreach (var (prefix, match) in _options.PrefixRoutes)
                    {
                        if (sni.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger?.LogDebug("Route: SNI:Prefix match: {Sni} ~ {Prefix}*", sni, prefix);
                            return (match.Backend, match.IPRestriction, match.TlsTermination, "SNI:Prefix", match.TunnelId);
                        }
                    }
                }

                // Transport aliases are checked only after every regular route. They never carry
                // an IP restriction or a tunnel ID.
                if (sni is not null && _httpTransportRoutes.TryGetValue(sni, out var httpTransport))
                    return (httpTransport.Backend, null, httpTransport.TlsTermination, "HTTPS:Transport", null);

                // REALITY extraction works on the raw ClientHello bytes with the server private
                // key. It runs only when no SNI route matched, including connections without any
                // SNI.
                if (_options.RealityRoutes is not null)
                {
                    _logger?.LogDebug("REALITY: TryExtractRealityShortId çağrılıyor");
                    var shortId = RealityDecryptor.TryExtractRealityShortId(
                        rawBuffer, rawLength, _options.RealityRoutes.ServerPrivateKey);

                    // A short ID that cannot be extracted, or that has no entry in the map, falls
                    // through to the default backend.
                    if (shortId != null &&
                        _options.RealityRoutes.ShortIdBackends.TryGetValue(shortId, out var realityConfig))
                    {
                        _logger?.LogDebug("REALITY shortId eşleşti: {ShortId}", shortId);
                        // REALITY routes are always pass-through, and the route type includes the
                        // short ID for monitoring.
                        return (realityConfig.Backend, realityConfig.IPRestriction, TlsTerminationConfig.PassThrough, "REALITY:" + shortId, realityConfig.TunnelId);
                    }
                }
            
                // The default backend has no IP restriction, no TLS settings and no tunnel ID.
                if (_options.DefaultBackend is not null)
                {
                    _logger?.LogDebug("Route: Default backend -> {Backend}", _options.DefaultBackend);
                    return (_options.DefaultBackend, null, null, "Default", null);
                }

                _logger?.LogDebug("Route: backend bulunamadı (SNI={Sni})", sni);
                // Returning null lets the caller choose between forwarding to the origin and
                // dropping the connection.
                return null;
            }
            finally
            {
                _routesLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Linear scan that returns true on the first network containing the address. An empty list
        /// never matches.
        /// </summary>
        private static bool IsIPInRestriction(IPAddress ip, List<IPNetwork2> networks)
        {
            foreach (var network in networks)
            {
                if (network.Contains(ip)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the unicast addresses of every interface, with mapped IPv4 addresses in plain
        /// form, matching how ForwardToOriginAsync formats resolved addresses.
        /// </summary>
        private static HashSet<string> GetLocalIPs()
        {
            var set = new HashSet<string>();
            try
            {
                // On an exception, the addresses gathered so far are kept, which may be none. In
                // that case the loop guard matches nothing.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        var ip = ua.Address;
                        set.Add(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString());
                    }
                }
            }
            catch { /* DNS/NIC erişilemez olabilir, sessizce devam */ }
            return set;
        }

        /// <summary>
        /// Builds a PROXY protocol version 1 text line: "PROXY", the family, the source and
        /// destination addresses, the source and destination ports, then CRLF.
        /// </summary>
        private static byte[] BuildProxyProtocolHeader(IPEndPoint src, IPEndPoint dst)
        {
            var srcAddr = src.Address.IsIPv4MappedToIPv6 ? src.Address.MapToIPv4() : src.Address;
            var dstAddr = dst.Address.IsIPv4MappedToIPv6
                ? dst.Address.MapToIPv4()
                : dst.Address;

            // The family follows the source address. If the source is IPv6 and the local address
            // is IPv4, the local address is mapped to IPv6 so both addresses in a TCP6 line have
            // the same family.
            var isV6 = srcAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            if (isV6 && dstAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                dstAddr = dstAddr.MapToIPv6();

            var protocol = isV6 ? "TCP6" : "TCP4";
            var sb = new System.Text.StringBuilder(128);
            sb.Append("PROXY ").Append(protocol).Append(' ')
              .Append(srcAddr.ToString()).Append(' ')
              .Append(dstAddr.ToString()).Append(' ')
              .Append(src.Port).Append(' ')
              .Append(dst.Port).Append("\r\n");
            var result = sb.ToString();

            // The line is ASCII with the two ports in decimal, and is sent as the very first bytes
            // to the backend.
            return System.Text.Encoding.ASCII.GetBytes(result);
        }

        // ── Connection pipe ──────────────────────────────────────────────────────

        /// <summary>Bir akıştan diğerine veri aktarır. Herhangi bir yön bağlantı koparsa diğerini de keser.</summary>
        private async Task PipeAsync(Stream source, Stream dest, CancellationTokenSource linkedCts)
        {
            // The token comes from the shared source, so a cancel from the other direction or from
            // the router stops this read.
            var ct = linkedCts.Token;
            // The buffer is pooled and rented per direction. Reads are limited to 16,384 bytes,
            // because a rented array may be longer than requested.
            var buffer = ArrayPool<byte>.Shared.Rent(16_384);
            try
            {
                int bytesRead;
                // A read of zero bytes means the source closed its side, which ends this direction
                // normally.
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(0, 16_384), ct)) > 0)
                {
                    await dest.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger?.LogDebug(ex, "PipeAsync: bağlantı kesildi"); }
            finally
            {
                // Whatever the reason this direction ended, the buffer is returned and the shared
                // token is cancelled so the opposite direction stops too.
                ArrayPool<byte>.Shared.Return(buffer);
                // The other direction's owner may already have disposed the token source, and that
                // case is ignored.
                try { linkedCts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        // ── TCP socket options ───────────────────────────────────────────────────

        private static void ConfigureTcpClient(TcpClient client)
        {
            // Nagle's algorithm is turned off and keep-alive is enabled on every socket this
            // router accepts or opens.
            client.NoDelay = true;
            var socket = client.Client;
            // Keep-alive itself is set outside the try block, so a platform that rejects it lets
            // the exception reach the caller.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Failures of the TCP-level options are ignored, so a platform that does not support
            // one of them still gets the remaining settings.
            try
            {
                // Keep-alive probes start after 60 seconds of idle time.
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, 15);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, 4);
            }
            catch (Exception) { /* ignore sistem ile uyumsuzluk */ }
        }

        /// <summary>
        /// Bağlantı limiti aşıldığında 429 yanıtı gönderir:
        /// SNI için sertifika bulunursa TLS üzerinden, aksi halde düz metin olarak.
        /// </summary>
        private static async Task SendLimitExceededResponseAsync(
            NetworkStream clientStream,
            byte[] peekedBuffer,
            int peekedBytes,
            string? sni,
            CancellationToken ct)
        {
            // HTML içeriklik 429 body (tarayıcı/browser her zaman body okur,
            // 429 body'sinda tarayıcı display yapar)
            var bodyBytes = Encoding.UTF8.GetBytes(
                "<!DOCTYPE html><html lang='en'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>"
                + "<title>429 Too Many Requests</title>"
                + "<style>*{box-sizing:border-box;margin:0;padding:0}"
                + "body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Oxygen,sans-serif;"
                + "background:#0d1117;color:#e6edf3;min-height:100vh;display:flex;align-items:center;justify-content:center;padding:20px}"
                + ".card{background:#161b22;border:1px solid #30363d;border-radius:12px;padding:48px 40px;"
                + "max-width:520px;width:100%;text-align:center;box-shadow:0 8px 32px rgba(0,0,0,.4)}"
                + ".icon{font-size:3.5rem;line-height:1;margin-bottom:16px}"
                + ".code{font-size:4.5rem;font-weight:700;color:#f85149;letter-spacing:-2px;line-height:1}"
                + ".title{font-size:1.4rem;font-weight:600;margin:8px 0 20px;color:#e6edf3}"
                + ".desc{color:#8b949e;font-size:.95rem;line-height:1.6;margin-bottom:28px}"
                + ".divider{border:none;border-top:1px solid #21262d;margin:24px 0}"
                + ".countdown-wrap{background:#0d1117;border:1px solid #21262d;border-radius:8px;padding:16px;margin-bottom:24px}"
                + ".countdown-label{font-size:.8rem;color:#6e7681;text-transform:uppercase;letter-spacing:.08em;margin-bottom:6px}"
                + ".countdown-num{font-size:2rem;font-weight:700;color:#58a6ff;font-variant-numeric:tabular-nums}"
                + ".info{background:#161b22;border:1px solid #30363d;border-radius:6px;padding:10px 14px;"
                + "font-size:.82rem;color:#6e7681;text-align:left;line-height:1.7}"
                + ".info span{color:#8b949e}"
                + ".btn{display:inline-block;margin-top:24px;padding:10px 24px;background:#21262d;"
                + "color:#c9d1d9;border:1px solid #30363d;border-radius:6px;font-size:.9rem;"
                + "text-decoration:none;cursor:pointer;transition:background .15s}"
                + ".btn:hover{background:#30363d}</style></head><body>"
                + "<div class='card'>"
                + "<div class='icon'>⚠️</div>"
                + "<div class='code'>429</div>"
                + "<div class='title'>Too Many Requests</div>"
                + "<p class='desc'>"
                + "The server is currently handling too many simultaneous connections. "
                + "This is a temporary condition — your request was not processed. "
                + "Please wait and try again shortly."
                + "</p>"
                + "<div class='countdown-wrap'>"
                + "<div class='countdown-label'>Retry in</div>"
                + "<div class='countdown-num' id='cd'>10</div>"
                + "</div>"
                + "<div class='info'>"
                + "<div><span>Status:</span> 429 Too Many Requests (RFC 9110)</div>"
                + "<div><span>Cause:</span> Connection limit reached</div>"
                + "<div><span>Action:</span> Automatic retry in <span id='s'>10</span> seconds</div>"
                + "</div>"
                + "<a class='btn' href='javascript:location.reload()'>Try Again Now</a>"
                + "</div>"
                + "<script>var t=10,cd=document.getElementById('cd'),s=document.getElementById('s');"
                + "var iv=setInterval(function(){t--;cd.textContent=t;s.textContent=t;"
                + "if(t<=0){clearInterval(iv);location.reload();}},1000);</script>"
                + "</body></html>");

        // Content-Length counts the UTF-8 bytes of the body, not its characters. The emoji and the
        // dash take several bytes each, so using the string length would give a wrong value.
        // Retry-After matches the page's 10-second countdown.
        var finalResp = Encoding.ASCII.GetBytes(
            "HTTP/1.1 429 Too Many Requests\r\n"
            + "Content-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {bodyBytes.Length}\r\n"
            + "Connection: close\r\n"
            + "Retry-After: 10\r\n\r\n");

        // Every failure while sending is swallowed here, because the connection is closed right
        // after in every case.
        try
        {
            // A TLS response is tried only when the client sent an SNI. Without one, the response
            // is always written in plaintext.
            if (sni is not null)
            {
                // Only certificates found by host name are used here, with no route-configured
                // certificate. If none is found, the plaintext branch below runs.
                var termOptions = CreateServerAuthOptions(null, sni);
                if (termOptions is not null)
                {
                    // The TLS handshake must read the ClientHello that was already peeked, so
                    // those bytes are supplied together with the socket stream.
                    var peekedStream = new PeekedNetworkStream(clientStream,
                        peekedBuffer, peekedBytes);
                    var tls = new SslStream(peekedStream, false);
                    try
                    {
                        using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // This handshake has a fixed 15-second limit, separate from
                        // HandshakeTimeout.
                        tlsCts.CancelAfter(TimeSpan.FromSeconds(15));

                        await tls.AuthenticateAsServerAsync(termOptions, tlsCts.Token);
                        await tls.WriteAsync(finalResp, ct);
                        await tls.WriteAsync(bodyBytes, ct);
                        await tls.FlushAsync(ct);
                    }
                    finally
                    {
                        if (tls is not null) await tls.DisposeAsync();
                    }
                    return;
                }
            }
            // Plaintext fallback writes the raw HTTP response straight onto the client socket.
            await clientStream.WriteAsync(finalResp, ct);
            await clientStream.WriteAsync(bodyBytes, ct);
            await clientStream.FlushAsync(ct);
        }
        catch
        {
        }
    }

    // ── Disposal ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // StopAsync runs first, so handlers have drained before the token source and the route
        // lock are disposed.
        await StopAsync();
        _cts?.Dispose();
        // After disposal, any route-editing call fails, because ReaderWriterLockSlim throws
        // ObjectDisposedException once it is disposed.
        _routesLock.Dispose();
    }
}
}
