/*
 * Turns tunnel definitions into SNI router routes. For plain HTTP tunnels it also builds YARP
 * cluster and route configs and single-sign-on settings. Convert first waits until the SNI router
 * exists, then sends each model down one of three paths: VLESS Reality, TLS tunnel or normal HTTP.
 * Only the normal path builds YARP config or changes SSO settings. Each model is handled in its
 * own try, so a bad entry is logged and the rest still load. TryParseDestination splits a
 * destination into host and port for the two raw TCP paths, and NormalizePathPrefix cleans SSO
 * path prefixes.
 */
using System.Collections.Generic;
using SNIAndYarp.Helpers;
using SNIAndYarp.Models;
using Yarp.ReverseProxy.Configuration;

namespace SNIAndYarp.Services;

public class DomainService
{
    public static async Task Convert(List<DomainConfigModel> domainConfigModels)
    {
        await StartService.WaitUntilRunningAsync(() => StaticValues.sniTcpRouter != null, "SNI router");
        AppLogger.LogInformation($"DomainService.Convert: {domainConfigModels.Count} domain işleniyor.");
        foreach (var domainConfigModel in domainConfigModels)
        {
            try
            {
                // A null model or an empty Destination is skipped on every path, including Reality
                // and TLS tunnels.
                if (domainConfigModel == null || string.IsNullOrEmpty(domainConfigModel.Destination))
                {
                    AppLogger.LogWarning("DomainService.Convert: Destination boş olan domain atlandı.");
                    continue;
                }

                if (domainConfigModel.IsVlessReality)
                {
                    // Reality traffic goes raw to the parsed host and port, with no TLS stream and
                    // no PROXY protocol header.
                    if (!TryParseDestination(domainConfigModel.Destination, out var vHost, out var vPort))
                    {
                        AppLogger.LogWarning($"DomainService.Convert: VLESS Reality için geçersiz Destination='{domainConfigModel.Destination}', atlandı.");
                        continue;
                    }

                    // Reality shortId -> backend.
                    StaticValues.sniTcpRouter!.AddRealityRoute(
                        domainConfigModel.VlessRealityShortId,
                        new BackendEndpoint(vHost, vPort, isSslStream: false, setProxyProtocolHeader: false),
                        null,
                        tunnelId: domainConfigModel.Id);
                    AppLogger.LogInformation($"DomainService.Convert: VLESS Reality route eklendi — shortId={domainConfigModel.VlessRealityShortId}, backend={vHost}:{vPort}");

                    // Service hostnames are terminated with an automatic certificate.
                    foreach (var vDomain in domainConfigModel.Domains)
                    {
                        // Each listed hostname is terminated here with an automatic certificate
                        // and then forwarded over TLS to VlessRealitySNI on port 443, with a PROXY
                        // protocol header.
                        StaticValues.sniTcpRouter!.AddRoute(
                            vDomain,
                            new BackendEndpoint(domainConfigModel.VlessRealitySNI, 443, isSslStream: true, setProxyProtocolHeader: true),
                            ipRestriction: null,
                            tlsTermination: TlsTerminationConfig.TerminateWithAutoCert,
                            tunnelId: domainConfigModel.Id);
                        AppLogger.LogInformation($"DomainService.Convert: VLESS Reality SNI route eklendi — host={vDomain}, sni={domainConfigModel.VlessRealitySNI}");
                    }
                    // Reality models never reach the YARP or SSO steps below.
                    continue;
                }

                if (domainConfigModel.IsTlsTunnel)
                {
                    // TLS tünel: SNI'ı serverda sonlandırır ya da orijinal handshake'i iletir.
                    var tlsDomain = domainConfigModel.Domains.FirstOrDefault();
                    // Only the first listed domain gets a TLS tunnel route; any other domains in
                    // the list are ignored.
                    if (string.IsNullOrEmpty(tlsDomain))
                    {
                        AppLogger.LogWarning($"DomainService.Convert: TLS Tunnel için domain listesi boş (Id={domainConfigModel.Id}), atlandı.");
                        continue;
                    }

                    if (!TryParseDestination(domainConfigModel.Destination, out var tlsHost, out var tlsPort))
                    {
                        AppLogger.LogWarning($"DomainService.Convert: TLS Tunnel için geçersiz Destination='{domainConfigModel.Destination}', atlandı.");
                        continue;
                    }

                    // PassThrough forwards the client's handshake untouched; otherwise TLS ends
                    // here with an automatic certificate. IsSSLStream is passed on as the
                    // backend's isSslStream flag in both cases.
                    var tlsPolicy = domainConfigModel.IsPassThrough
                        ? TlsTerminationConfig.PassThrough
                        : TlsTerminationConfig.TerminateWithAutoCert;

                    StaticValues.sniTcpRouter!.AddRoute(
                        tlsDomain,
                        new BackendEndpoint(tlsHost, tlsPort, isSslStream: domainConfigModel.IsSSLStream, setProxyProtocolHeader: false),
                        ipRestriction: null,
                        tlsTermination: tlsPolicy,
                        tunnelId: domainConfigModel.Id);
                    AppLogger.LogInformation($"DomainService.Convert: TLS Tunnel route eklendi — domain={tlsDomain}, backend={tlsHost}:{tlsPort}, passThrough={domainConfigModel.IsPassThrough}");
                    continue;
                }

                // Normal (HTTP/HTTPS/WebSocket) tünel: SNI'ı sonlandırır, HTTP'yi YARP üzerinden 444'teki yerel Kestrel'e iletir.
                foreach (var domain in domainConfigModel.Domains)
                {
                    // All domains of a normal tunnel share one local backend at TlsBackendPort,
                    // where the YARP route below matches them by host. The PROXY protocol header
                    // carries the client's address to that listener.
                    StaticValues.sniTcpRouter!.AddRoute(
                        domain,
                        new BackendEndpoint("127.0.0.1", StaticValues.TlsBackendPort, isSslStream: false, setProxyProtocolHeader: true),
                        ipRestriction: null,
                        tlsTermination: null,
                        tunnelId: domainConfigModel.Id);
                    AppLogger.LogInformation($"DomainService.Convert: SNI route eklendi — domain={domain} -> 127.0.0.1:444");
                }

                // The cluster Id equals the tunnel Id. A null HttpTimeoutSeconds keeps YARP's
                // default activity timeout; for example, 300 sets a five-minute idle limit per
                // request.
                var clusterConfig = new ClusterConfig
                {
                    ClusterId = domainConfigModel.Id,
                    SessionAffinity = new SessionAffinityConfig { Enabled = true, Policy = "Cookie", AffinityKeyName = ".Jalvolor.Affinity" },
                    HttpRequest = domainConfigModel.HttpTimeoutSeconds == null
                        ? null
                        : new Yarp.ReverseProxy.Forwarder.ForwarderRequestConfig
                        {
                            ActivityTimeout = TimeSpan.FromSeconds(domainConfigModel.HttpTimeoutSeconds.Value)
                        },
                    Destinations = new Dictionary<string, DestinationConfig>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "destination", new DestinationConfig { Address = domainConfigModel.Destination } }
                    }
                };

                // RouteId gets a new GUID on every call, so it is not stable across reloads, while
                // ClusterId ties the route to the cluster. MaxRequestBodySize -1 turns off YARP's
                // request body size limit, and the catch-all path sends every path of the listed
                // hosts to the cluster.
                var routeConfig = new RouteConfig
                {
                    RouteId = "route" + Guid.NewGuid().ToString(),
                    ClusterId = domainConfigModel.Id,
                    Transforms = domainConfigModel.Transforms,
                    MaxRequestBodySize = -1,
                    Match = new RouteMatch { Hosts = domainConfigModel.Domains, Path = "{**catch-all}" }
                };

                var domainConfiguration = new DomainConfiguration
                {
                    Id = domainConfigModel.Id,
                    ClusterConfig = clusterConfig,
                    RouteConfig = routeConfig
                };

                // Keyed by tunnel Id, so a repeated Id replaces the earlier configuration instead
                // of adding another.
                StaticValues.domainConfigurations.AddOrUpdate(domainConfigModel.Id, domainConfiguration, (_, _) => domainConfiguration);
                AppLogger.LogInformation($"DomainService.Convert: YARP cluster/route kaydedildi — Id={domainConfigModel.Id}, destination={domainConfigModel.Destination}");

                if (domainConfigModel.IsSSO)
                {
                    foreach (var domain in domainConfigModel.Domains)
                    {
                        AppLogger.LogInformation($"DomainService.Convert: SSO ayarlanıyor — domain={domain}");
                        // Keyed by hostname, so each domain of the tunnel gets its own copy, and
                        // the indexer replaces earlier settings for that host. Example: SSOPaths
                        // [" admin/ ", "/Admin", "/admin/api"] becomes ["/admin/api", "/admin"].
                        // Blanks are dropped, each path is normalized, case-insensitive duplicates
                        // are merged keeping the first, and the result is ordered longest first.
                        StaticValues.tunnelAuthSettings[domain] = new()
                        {
                            TunnelId = domainConfigModel.UserRelayGuidId,
                            Path = domainConfigModel.SSOPaths == null
                                ? []
                                : domainConfigModel.SSOPaths
                                    .Where(x => !string.IsNullOrWhiteSpace(x))
                                    .Select(NormalizePathPrefix)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .OrderByDescending(x => x.Length)
                                    .ToArray(),
                            LogoutPath = domainConfigModel.SSOLogoutPath
                        };
                    }
                }
                else
                {
                    // Turning SSO off removes any settings left on these domains from an earlier
                    // load.
                    foreach (var domain in domainConfigModel.Domains)
                        StaticValues.tunnelAuthSettings.TryRemove(domain, out _);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex, $"DomainService.Convert hatası — Id={domainConfigModel?.Id}, Destination={domainConfigModel?.Destination}");
            }
        }

        AppLogger.LogInformation("DomainService.Convert: tamamlandı.");
    }

    internal static bool TryParseDestination(string destination, out string host, out int port)
    {
        host = string.Empty;
        port = 0;

        if (string.IsNullOrWhiteSpace(destination))
            return false;

        // URI ("http://host:port" / "https://host:port") ya da düz "host:port" olabilir.
        if (Uri.TryCreate(destination, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            host = uri.Host;
            port = uri.Port;
            return !string.IsNullOrEmpty(host) && port > 0;
        }

        var parts = destination.Split(':');
        if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[0]) && int.TryParse(parts[^1], out port))
        {
            host = parts[0].Replace("//", "");
            return !string.IsNullOrEmpty(host) && port > 0;
        }

        return false;
    }

    /// <summary>
    /// Example: " admin/ " becomes "/admin" and "admin//" becomes "/admin", while "/" stays "/"
    /// because the length check keeps a lone slash.
    /// </summary>
    private static string NormalizePathPrefix(string p)
    {
        p = p.Trim();
        if (!p.StartsWith("/")) p = "/" + p;
        if (p.Length > 1 && p.EndsWith("/")) p = p.TrimEnd('/');
        return p;
    }
}
