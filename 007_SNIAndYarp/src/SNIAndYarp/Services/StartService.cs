/*
 * Runs the TLS front end: a Kestrel host and an SniTcpRouter. Kestrel serves plain HTTP on every
 * interface, HTTPS behind PROXY protocol on loopback and, where QUIC is supported, HTTP/3 on the
 * SNI port. Each handshake picks a certificate from the ClientHello server name through
 * CertificateService and falls back to a default context when none is found. A missing certificate
 * starts one background ZeroSslService fetch per domain, deduplicated through
 * _certFetchInProgress. Start is guarded by _startGuard, starts the host before the router, blocks
 * until host shutdown, then stops the router and the host and resets the guard.
 */
using System.Collections.Concurrent;
using Scintillating.ProxyProtocol.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using SNIAndYarp.WAF;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SNIAndYarp.Services;

public class StartService
{
    /// <summary>
    /// Read by the ConfigureLogging callback in CreateHostBuilder, so Start must set it before the
    /// host is built.
    /// </summary>
    public static bool _withLogger = false;
    /// <summary>
    /// Holds 0 when idle and 1 while Start runs; Start claims it with CompareExchange and clears it
    /// in its finally block.
    /// </summary>
    private static int _startGuard;
    /// <summary>
    /// Domains with a fetch task in flight; the byte value is never used. Keys ignore case, so
    /// "Example.com" and "example.com" share one entry and one fetch.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _certFetchInProgress =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True from the moment Start claims the guard until its finally block clears it, including
    /// while it waits for host shutdown.
    /// </summary>
    public static bool _isAlreadyStarted => _startGuard == 1;

    public static bool IsCertFetchInProgress(string domain) =>
        _certFetchInProgress.ContainsKey(domain);

    /// <summary>
    /// Skips, in order: platform-managed names, names missing from allHost or without a DomainId,
    /// domains whose ZeroSSL attempt is running or still in backoff, and domains that already have
    /// a queued fetch.
    /// </summary>
    internal static void QueueCertificateFetch(string domainName)
    {
        if (CertificateService.IsPlatformManagedDomain(domainName))
            return;
        if (!StaticValues.allHost.TryGetValue(domainName, out var host) || host.DomainId is null)
            return;

        var attempt = ZeroSslService.GetAttempt(host.DomainId.Value);
        // With no attempt recorded, both lifted comparisons are false, so the fetch proceeds. A
        // RetryAt later than now means the domain is still waiting out its retry delay.
        if (attempt?.Running == true || attempt?.RetryAt > DateTimeOffset.UtcNow)
            return;

        // TryAdd is atomic, so when many handshakes for one domain arrive together, only the first
        // queues a task.
        if (!_certFetchInProgress.TryAdd(domainName, 0))
            return;

        // Fire-and-forget, so the handshake callback never waits for issuance and the current
        // connection is served with whatever certificate the caller picks.
        _ = Task.Run(async () =>
        {
            try
            {
                await ZeroSslService.CreateCertificateAsync(
                    new List<string> { domainName }, host.DomainId.Value);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                AppLogger.LogWarning("Certificate fetch failed for " + domainName + ": " +
                    ex.GetType().Name);
            }
            finally
            {
                // Removing the entry in finally means a failed fetch does not block later
                // attempts. Further retries are still gated by the ZeroSslService attempt state
                // checked above.
                _certFetchInProgress.TryRemove(domainName, out _);
            }
        });
    }

    /// <summary>
    /// Hands the context to CertificateService.LeaseUntil with the connection's ConnectionClosed
    /// token, or CancellationToken.None when the connection is null, then wraps it as the server
    /// options for the handshake.
    /// </summary>
    private static SslServerAuthenticationOptions LeasedServerOptions(
        SslStreamCertificateContext certContext, TlsHandshakeCallbackContext callbackContext)
    {
        CertificateService.LeaseUntil(certContext, callbackContext.Connection?.ConnectionClosed ?? CancellationToken.None);
        return new SslServerAuthenticationOptions { ServerCertificateContext = certContext };
    }

    /// <summary>
    /// With an empty host table, every name is looked up. Otherwise only names in allHost or
    /// platform-managed names are looked up.
    /// </summary>
    private static bool ShouldLookupCertificate(string domainName)
    {
        if (StaticValues.allHost.IsEmpty)
            return true;

        return StaticValues.allHost.ContainsKey(domainName) ||
               CertificateService.IsPlatformManagedDomain(domainName);
    }

    /// <summary>
    /// Polls isReady every 100 ms. Off a YARP server it throws after 120 s, or after 10 s when
    /// Start is not running; for example, with Start idle the first check past 10000 ms throws. On
    /// a YARP server it waits without limit.
    /// </summary>
    internal static async Task WaitUntilRunningAsync(Func<bool> isReady, string component)
    {
        // TickCount64 is a 64-bit tick count that does not move with wall-clock changes and does
        // not wrap in practice.
        var started = Environment.TickCount64;
        while (!isReady())
        {
            var elapsed = Environment.TickCount64 - started;
            if (!StaticValues.isYarpServer && (elapsed > 120_000 || (elapsed > 10_000 && !_isAlreadyStarted)))
                throw new InvalidOperationException(component + " is not running; the domain configuration was not applied.");
            await Task.Delay(100).ConfigureAwait(false);
        }
    }

    public static async Task Start(bool withLogger = false)
    {
        // Only the caller that changes 0 to 1 continues. A concurrent or repeated call sees 1,
        // logs and returns, leaving the running instance untouched.
        if (Interlocked.CompareExchange(ref _startGuard, 1, 0) != 0)
        {
            AppLogger.LogWarning("StartService.Start zaten çalışıyor, tekrar başlatma isteği yoksayıldı.");
            return;
        }

        AppLogger.LogInformation("StartService başlatılıyor...");
        ILogger<SniTcpRouter>? logger = null;
        ILoggerFactory? sniLoggerFactory = null;
        IHost? app = null;
        try
        {
            // The inner catch logs and rethrows; the outer finally performs shutdown on both
            // success and failure.
            try
            {
                // A failed WAF download check is only logged; startup continues.
                try { WafChecker.StartWafDownload(); }
                catch (Exception wafEx) { AppLogger.LogError(wafEx, "WAF download kontrolü başarısız"); }

                WafEngine.EnsureCleanupStarted();
                _withLogger = withLogger;

                // Without a logger, logger stays null and SniTcpRouter receives null.
                if (withLogger)
                {
                    AppLogger.Initialize();
                    sniLoggerFactory = LoggerFactory.Create(lb =>
                    {
                        lb.AddConsole();
                        lb.SetMinimumLevel(LogLevel.Debug);
                    });
                    logger = sniLoggerFactory.CreateLogger<SniTcpRouter>();
                    AppLogger.LogInformation("Konsol logger aktif.");
                }

                // The router peeks up to 8192 bytes for 6 s to read the ClientHello, and queues up
                // to 1024 pending connections. Its default backend is the loopback TLS backend
                // port that Kestrel listens on below.
                var options = new SniRouterOptions
                {
                    RealityRoutes = new RealityRouteConfig { ServerPrivateKey = SniTcpRouter.DecodeXrayBase64Key(Secrets.Get("REALITY_PRIVATE_KEY")) },
                    ListenPort = StaticValues.SniPort,
                    DefaultBackend = new BackendEndpoint("127.0.0.1", StaticValues.TlsBackendPort, false, true),
                    PeekBufferSize = 8192,
                    PeekTimeout = TimeSpan.FromSeconds(6),
                    Backlog = 1024
                };

                // Reads CertCacheDirectory and discards the value, so its getter runs here, before
                // the cert task starts.
                _ = CertificateService.CertCacheDirectory;

                // The returned task is not awaited, so only exceptions thrown synchronously reach
                // this catch.
                try { TaskService.StartCertTaskAsync(); AppLogger.LogDebug("CertTask başlatıldı."); }
                catch (Exception certTaskEx) { AppLogger.LogError(certTaskEx, "CertTask başlatılamadı"); }

                try { TaskService.StartGeoIpSyncTask(); AppLogger.LogDebug("GeoIpSyncTask başlatıldı."); }
                catch (Exception geoIpEx) { AppLogger.LogError(geoIpEx, "GeoIpSyncTask başlatılamadı"); }

                AppLogger.LogInformation("Wildcard domainler yükleniyor...");
                // Installs the defaults synchronously so handshakes have a wildcard set at once.
                // The task below replaces it with the loaded list, or with the defaults again if
                // loading times out.
                CertificateService.InitWildcardSet(StaticValues.DefaultWildcardDomains);
                _ = Task.Run(async () =>
                {
                    CertificateService.InitWildcardSet(await LoadWildcardDomainsForStartupAsync());
                });

                AppLogger.LogInformation("Kestrel host oluşturuluyor...");
                var builder = CreateHostBuilder();
                app = builder.Build();

                AppLogger.LogInformation("Kestrel host başlatılıyor.");
                // The host starts before the router, so the loopback backend is listening before
                // the router accepts and forwards connections.
                await app.StartAsync();
                AppLogger.LogInformation("Kestrel host başladı. Loopback 444 hazır.");

                StaticValues.sniTcpRouter = new SniTcpRouter(options, logger);
                // Routes are installed before StartAsync, so the first accepted connections
                // already see them.
                HttpTransportFrontendRoutes.InstallForNode(StaticValues.sniTcpRouter);
                await StaticValues.sniTcpRouter.StartAsync();
                AppLogger.LogInformation("SniTcpRouter başlatıldı (port 443).");

                // Start's task completes only after the host shuts down.
                await app.WaitForShutdownAsync();
                AppLogger.LogInformation("Kestrel host durdu.");
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, "StartService başlatma hatası — Kestrel 80/444 veya router 443 ayağa kalkamadı.");
                throw;
            }
        }
        finally
        {
            // Stops in reverse order of startup: router first, then host. Each step has its own
            // catch so one failure does not skip the rest.
            try { if (StaticValues.sniTcpRouter != null) await StaticValues.sniTcpRouter.StopAsync(); }
            catch (Exception sniEx) { AppLogger.LogError(sniEx, "SniTcpRouter durdurma hatası"); }

            try { if (app != null) { await app.StopAsync(); app.Dispose(); } }
            catch (Exception loaderEx) { AppLogger.LogError(loaderEx, "Kestrel host durdurma hatası"); }

            // The guard is cleared only after both components are stopped, so a new Start cannot
            // overlap the teardown.
            Interlocked.Exchange(ref _startGuard, 0);
            sniLoggerFactory?.Dispose();
        }
    }

    /// <summary>
    /// Races the wildcard load against a 5 s delay. If the load finishes first, its result is
    /// returned, or its exception thrown. Otherwise the defaults are returned and a continuation
    /// applies the late result. For example, a load taking 8 s yields the defaults at 5 s and the
    /// real set at about 8 s.
    /// </summary>
    private static async Task<string[]> LoadWildcardDomainsForStartupAsync()
    {
        var wildcardTask = StaticValues.GetWilcardDomains();
        var completed = await Task.WhenAny(wildcardTask, Task.Delay(TimeSpan.FromSeconds(5)));
        if (completed == wildcardTask)
            return await wildcardTask;

        AppLogger.LogWarning("Wildcard domain yükleme timeout oldu; fallback liste ile startup devam ediyor.");
        _ = Task.Run(async () =>
        {
            try
            {
                CertificateService.InitWildcardSet(await wildcardTask);
                AppLogger.LogInformation("Wildcard domainler geç yüklenip cache güncellendi.");
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning("Wildcard domain background yükleme başarısız: " +
                    ex.GetBaseException().Message);
            }
        });
        return StaticValues.DefaultWildcardDomains;
    }

    /// <summary>
    /// The Kestrel and logging callbacks run when Build is called, not here.
    /// </summary>
    public static IHostBuilder CreateHostBuilder()
    {
        return Host.CreateDefaultBuilder()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder
                    .ConfigureKestrel(serverOptions =>
                    {
                        try
                        {
                            // With a 1 byte/s minimum and a 30 s grace period, a body transfer is
                            // dropped only when its average rate falls below 1 byte/s after the
                            // first 30 s.
                            serverOptions.Limits.MinRequestBodyDataRate =
                                new MinDataRate(bytesPerSecond: 1, gracePeriod: TimeSpan.FromSeconds(30));
                            serverOptions.Limits.MinResponseDataRate =
                                new MinDataRate(bytesPerSecond: 1, gracePeriod: TimeSpan.FromSeconds(30));
                            serverOptions.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
                            serverOptions.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(130);
                            serverOptions.Limits.MaxRequestHeaderCount = 256;
                            serverOptions.Limits.MaxRequestLineSize = 16 * 1024;
                            serverOptions.Limits.Http2.MaxRequestHeaderFieldSize = 32 * 1024;
                            serverOptions.Limits.Http3.MaxRequestHeaderFieldSize = 32 * 1024;

                            serverOptions.ListenAnyIP(StaticValues.HttpPort);
                            AppLogger.LogInformation("Kestrel dinleniyor: HTTP :80, HTTPS :444 (loopback)");
                            serverOptions.Listen(IPAddress.Loopback, StaticValues.TlsBackendPort, listenOptions =>
                            {
                                listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
                                // The PROXY protocol middleware is registered before UseHttps, so
                                // the PROXY header is parsed ahead of the TLS handshake.
                                listenOptions.UseProxyProtocol();
                                listenOptions.UseHttps(new TlsHandshakeCallbackOptions
                                {
                                    OnConnection = context =>
                                    {
                                        // ServerName is empty or null when the client sends no
                                        // SNI; those connections get the fallback certificate.
                                        var domainName = context.ClientHelloInfo.ServerName;
                                        // An IP literal as SNI skips lookup and issuance and gets
                                        // the fallback certificate.
                                        var isIp = !string.IsNullOrEmpty(domainName) && IPAddress.TryParse(domainName, out _);
                                        if (isIp)
                                            AppLogger.LogDebug("SNI is an IP address (" + domainName + "), skipping certificate lookup/issuance.");
                                        if (!string.IsNullOrEmpty(domainName) && !isIp && ShouldLookupCertificate(domainName))
                                        {
                                            var certCtx = CertificateService.GetCertificateContext(domainName);
                                            if (certCtx != null)
                                            {
                                                AppLogger.LogDebug(() => "Sertifika context bulundu: " + domainName);
                                                return ValueTask.FromResult(LeasedServerOptions(certCtx, context));
                                            }

                                            // Platform-managed names never queue a fetch;
                                            // QueueCertificateFetch applies the same check.
                                            if (!CertificateService.IsPlatformManagedDomain(domainName))
                                                QueueCertificateFetch(domainName);
                                            else
                                                AppLogger.LogDebug("Platform domain guard: skipped automatic issuance for " + domainName);
                                        }
                                        // Reached for missing SNI, IP literals, unknown hosts and
                                        // failed lookups. The handshake never waits for issuance.
                                        return ValueTask.FromResult(LeasedServerOptions(CertificateService.GetFallbackCertificateContext(), context));
                                    }
                                });
                            });

                            try
                            {
                                // HTTP/3 is added only where QUIC is supported. Its failures are
                                // logged here, so the TCP listeners configured above stay in
                                // place.
                                if (QuicListener.IsSupported)
                                {
                                    serverOptions.ListenAnyIP(StaticValues.SniPort, listenOptions =>
                                    {
                                        listenOptions.Protocols = HttpProtocols.Http3;
                                        listenOptions.UseHttps(new TlsHandshakeCallbackOptions
                                        {
                                            OnConnection = context =>
                                            {
                                                var domainName = context.ClientHelloInfo.ServerName;
                                                var isIp = !string.IsNullOrEmpty(domainName) && IPAddress.TryParse(domainName, out _);
                                                if (!string.IsNullOrEmpty(domainName) && !isIp && ShouldLookupCertificate(domainName))
                                                {
                                                    var certCtx = CertificateService.GetCertificateContext(domainName);
                                                    if (certCtx != null)
                                                    {
                                                        AppLogger.LogDebug(() => "Sertifika context bulundu: " + domainName);
                                                        return ValueTask.FromResult(LeasedServerOptions(certCtx, context));
                                                    }
                                                }

                                                // Repeats the condition above, so it is true only
                                                // when a lookup ran and found nothing. The
                                                // platform-managed check is left to
                                                // QueueCertificateFetch.
                                                if (!string.IsNullOrEmpty(domainName) && !isIp && ShouldLookupCertificate(domainName))
                                                    QueueCertificateFetch(domainName);
                                                return ValueTask.FromResult(LeasedServerOptions(CertificateService.GetFallbackCertificateContext(), context));
                                            }
                                        });
                                    });
                                    AppLogger.LogInformation("HTTP/3 (QUIC) listener aktif: UDP 443");
                                }
                                else
                                {
                                    AppLogger.LogInformation("HTTP/3 (QUIC) bu ortamda desteklenmiyor, atlanıyor.");
                                }
                            }
                            catch (Exception h3Ex)
                            {
                                AppLogger.LogError(h3Ex, "HTTP/3 listener hatası");
                            }
                        }
                        catch (Exception ex)
                        {
                            // On a configuration error the exception is logged and the host is
                            // built with whatever listeners were already added.
                            AppLogger.LogError(ex, "Kestrel yapılandırma hatası");
                        }
                    })
                    .ConfigureLogging(logging =>
                    {
                        // Removes the default providers, so the host logs only when _withLogger
                        // adds the console provider.
                        logging.ClearProviders();
                        if (_withLogger)
                        {
                            logging.AddConsole();
                            logging.SetMinimumLevel(LogLevel.Debug);
                        }
                    })
                    .UseStartup<Startup>();
            });
    }
}
