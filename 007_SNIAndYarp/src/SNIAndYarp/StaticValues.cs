/*
 * Holds process-wide shared state as static concurrent collections, most of them keyed by
 * hostname, plus settings read through Helpers.Secrets with fixed fallbacks. The ports are read
 * once, when the type is first initialized. The service URLs are read again on every property
 * access. The wildcard domain list is fetched lazily the first time it is requested and then kept
 * for the rest of the process, so later changes at the source are not picked up.
 */
using System.Collections.Concurrent;

namespace SNIAndYarp;

public class StaticValues
{
    /// <summary>
    /// Keyed by hostname.
    /// </summary>
    public static ConcurrentDictionary<string, (Guid UserRelayGuidId, long? DomainId, bool IsHttp3Active, string shortId, bool RequestLogEnable)> allHost = new();
    /// <summary>
    /// Unlike abuseWarningHosts and tunnelAuthSettings, these dictionaries use the default ordinal
    /// comparer. A lookup therefore matches only when the key has exactly the same letter case.
    /// </summary>
    public static ConcurrentDictionary<string, List<string>> tunnelDomains = new();
    public static ConcurrentDictionary<string, Models.DomainConfiguration> domainConfigurations = new();
    public static ConcurrentDictionary<string, Models.BasicAuthenticationModel> basicAuthentications = new();
    public static ConcurrentDictionary<string, bool> redirectHttpsDomains = new();
    public static ConcurrentDictionary<string, Models.IPRestrictionModel> ipRestrictions = new();
    public static ConcurrentDictionary<string, string> isShowTrustedPage = new();
    public static ConcurrentDictionary<string, byte> abuseWarningHosts = new(StringComparer.OrdinalIgnoreCase);
    public static ConcurrentDictionary<string, Tuple<long, DateTime, List<string>>> _hostCerts = new();
    public static ConcurrentQueue<WebRequestLog> requestLogs = new();
    public static ConcurrentQueue<(string hostname, string message)> messagesForWeb = new();
    public static ConcurrentDictionary<string, Models.TunnelAuthSetting> tunnelAuthSettings = new(StringComparer.OrdinalIgnoreCase);

    public static string _serverId = string.Empty;
    public static string _ip = string.Empty;
    public static bool isYarpServer = false;
    public static string authTokenStatic { get; set; }
    private static string[] wilcardDomains { get; set; }
    public static Services.SniTcpRouter sniTcpRouter;

    /// <summary>
    /// Listening ports: LTN_HTTP_PORT (Kestrel HTTP, 80), LTN_SNI_PORT (TCP SNI router, 443) and
    /// LTN_TLS_BACKEND_PORT (loopback Kestrel HTTPS behind the router, 444).
    /// </summary>
    public static readonly int HttpPort = PortSetting("HTTP_PORT", 80);
    public static readonly int SniPort = PortSetting("SNI_PORT", 443);
    public static readonly int TlsBackendPort = PortSetting("TLS_BACKEND_PORT", 444);

    /// <summary>
    /// Outside services: LTN_SERVICE_API_URL (tunnel service API, certificate orders), LTN_WILDCARD_DOMAINS_URL,
    /// LTN_ZEROSSL_API_URL, LTN_ACME_DIRECTORY_URL.
    /// </summary>
    public static string ServiceApiUrl => Setting("SERVICE_API_URL", "https://jalvolor.com");
    public static string WildcardDomainsUrl => Setting("WILDCARD_DOMAINS_URL", "https://api.tunnel-service.example/get-wildcard-domains");
    public static string ZeroSslApiUrl => Setting("ZEROSSL_API_URL", "https://api.zerossl.com");
    public static string AcmeDirectoryUrl => Setting("ACME_DIRECTORY_URL", "https://acme-v02.api.letsencrypt.org/directory");

    private static string Setting(string name, string fallback) => Helpers.Secrets.TryGet(name)?.TrimEnd('/') ?? fallback;

    /// <summary>
    /// A missing or non-numeric value falls back. For example, "abc" or null gives 80 for
    /// HTTP_PORT.
    /// </summary>
    private static int PortSetting(string name, int fallback) =>
        int.TryParse(Helpers.Secrets.TryGet(name), out var port) ? port : fallback;

    public static readonly string[] DefaultWildcardDomains =
    [
        "tunnel-service.example",
        "tunnel-short.example",
        "tunnel-proxy.example",
        "tunnel-alt.example",
        "tunnel-alt-online.example",
        "tunnel-transport.example"
    ];

    /// <summary>
    /// The transport domain is always appended, and duplicates are removed ignoring case; Distinct
    /// keeps the first spelling it sees. For example, ["a.example", "TUNNEL-TRANSPORT.example"]
    /// stays as two entries and is not grown to three.
    /// </summary>
    internal static string[] IncludeTransportWildcardDomains(IEnumerable<string> domains)
    {
        return domains.Append("tunnel-transport.example").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static readonly SemaphoreSlim _wildcardSemaphore = new(1, 1);

    /// <summary>
    /// Uses double-checked locking. The first check avoids the semaphore once the list is set. The
    /// second check, taken under the semaphore, stops concurrent first callers from each making an
    /// HTTP request.
    /// </summary>
    public static async Task<string[]> GetWilcardDomains()
    {
        if (wilcardDomains != null)
            return wilcardDomains;
        await _wildcardSemaphore.WaitAsync();
        try
        {
            if (wilcardDomains != null)
                return wilcardDomains;
            using HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
            string resp = await (await httpClient.GetAsync(WildcardDomainsUrl)).Content.ReadAsStringAsync().ConfigureAwait(false);
            // A JSON body of "null" deserializes to null, so the defaults are used.
            wilcardDomains = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(resp) is { } parsed
                ? IncludeTransportWildcardDomains(parsed)
                : DefaultWildcardDomains;
        }
        catch (Exception)
        {
            // A timeout (10 seconds), network error or bad JSON leaves the defaults in place.
            // Because the field is never reset, the defaults then stay in use for the life of the
            // process.
            wilcardDomains ??= DefaultWildcardDomains;
        }
        finally
        {
            _wildcardSemaphore.Release();
        }

        return wilcardDomains;
    }
}
