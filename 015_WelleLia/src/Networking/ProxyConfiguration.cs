namespace WelleLia.Networking;

/// <summary>
/// The process-wide outbound proxy policy: direct, one explicit proxy (--proxy), or the
/// environment's HTTP_PROXY / HTTPS_PROXY / ALL_PROXY with NO_PROXY.
/// </summary>
public sealed class ProxyConfiguration
{
    private readonly ProxyOptions? explicitProxy;
    private readonly ProxyOptions? httpProxy;
    private readonly ProxyOptions? httpsProxy;
    private readonly ProxyOptions? allProxy;
    private readonly NoProxyMatcher noProxy;

    private ProxyConfiguration(ProxyMode mode, ProxyOptions? explicitProxy, ProxyOptions? httpProxy, ProxyOptions? httpsProxy, ProxyOptions? allProxy, NoProxyMatcher noProxy)
    {
        Mode = mode;
        this.explicitProxy = explicitProxy;
        this.httpProxy = httpProxy;
        this.httpsProxy = httpsProxy;
        this.allProxy = allProxy;
        this.noProxy = noProxy;
    }

    public static ProxyConfiguration Direct { get; } = new(ProxyMode.Direct, null, null, null, null, NoProxyMatcher.Empty);

    public ProxyMode Mode { get; }

    public static ProxyConfiguration Explicit(ProxyOptions proxy)
        => new(ProxyMode.Explicit, proxy ?? throw new ArgumentNullException(nameof(proxy)), null, null, null, NoProxyMatcher.Empty);

    /// <summary>Reads the usual proxy variables, lower case first; none set gives Direct.</summary>
    public static ProxyConfiguration FromEnvironment(Func<string, string?> read)
    {
        string? Get(string name) => Nonempty(read(name.ToLowerInvariant())) ?? Nonempty(read(name));
        var http = Get("HTTP_PROXY");
        var https = Get("HTTPS_PROXY");
        var all = Get("ALL_PROXY");
        if (http is null && https is null && all is null) return Direct;
        return new(ProxyMode.Environment, null,
            http is null ? null : ProxyOptions.Parse(http),
            https is null ? null : ProxyOptions.Parse(https),
            all is null ? null : ProxyOptions.Parse(all),
            NoProxyMatcher.Parse(Get("NO_PROXY")));
    }

    /// <summary>The proxy for a connection to host with the given scheme ("http", "https", "tcp", "udp"), or null for direct.</summary>
    public ProxyOptions? Select(string host, string scheme)
    {
        switch (Mode)
        {
            case ProxyMode.Direct:
                return null;
            case ProxyMode.Explicit:
                return explicitProxy;
            default:
                if (!string.IsNullOrEmpty(host) && noProxy.Matches(host)) return null;
                return scheme switch
                {
                    "http" => httpProxy ?? allProxy,
                    "https" => httpsProxy ?? allProxy,
                    "udp" => allProxy is { SupportsUdp: true } ? allProxy : throw new InvalidOperationException("No SOCKS5 proxy for UDP in the environment."),
                    _ => allProxy ?? httpsProxy ?? httpProxy,
                };
        }
    }

    /// <summary>Names where the route for host came from, for diagnostics.</summary>
    public string SourceFor(string host, string scheme)
    {
        if (Mode == ProxyMode.Direct) return "direct";
        if (Mode == ProxyMode.Explicit) return "--proxy";
        if (!string.IsNullOrEmpty(host) && noProxy.Matches(host)) return "NO_PROXY";
        return scheme switch
        {
            "http" when httpProxy is not null => "HTTP_PROXY",
            "https" when httpsProxy is not null => "HTTPS_PROXY",
            _ => allProxy is not null ? "ALL_PROXY" : "environment",
        };
    }

    private static string? Nonempty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
