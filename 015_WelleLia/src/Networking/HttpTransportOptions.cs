/*
 * Turns a gateway URL template into concrete transport gateway URIs and reads server-discovery
 * replies. HttpTransportOptions validates its template once, at construction, by building a URI
 * for a fixed sample hostname. GatewayFor then substitutes each real host, and DefaultFallbackFor
 * derives a mirror gateway only when no override was supplied.
 * HttpTransportDiscoveryParser.RequestUri tags discovery requests with a transport flag. Parse
 * returns the advertised hostnames and also registers each server's transport hint with
 * HttpTransportRouting, but only when both the request and the final response used HTTPS to the
 * same host.
 */
using Jalvolor.HttpTransport;

namespace WelleLia.Networking;

internal static class HttpTransportDiscoveryParser
{
    /// <summary>
    /// Only URLs whose path contains getsocketservers (compared case-insensitively) are changed;
    /// every other URL is returned as given. An existing query such as ?a=1 becomes
    /// a=1&amp;transport=1 after its leading question mark is trimmed, and an empty query becomes
    /// just transport=1.
    /// </summary>
    internal static Uri RequestUri(string url)
    {
        var value = new Uri(url);
        if (!value.AbsolutePath.Contains("getsocketservers", StringComparison.OrdinalIgnoreCase))
            return value;
        var query = string.IsNullOrEmpty(value.Query) ? "transport=1" : value.Query.TrimStart('?') + "&transport=1";
        return new UriBuilder(value) { Query = query }.Uri;
    }

    /// <summary>
    /// Accepts two shapes. A bare JSON array of strings is returned as-is, with no host check and
    /// no hint registration. An object must carry Version 1 and a non-null Servers list, or a
    /// JsonException is thrown.
    /// </summary>
    internal static List<string> Parse(string json, Uri requestedUri, Uri? responseUri)
    {
        // The document is used only to inspect the root kind; the same text is then deserialized a
        // second time into the matching type.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json, HttpTransportProtocol.JsonOptions) ?? [];

        var discovery = System.Text.Json.JsonSerializer.Deserialize<HttpTransportDiscoveryResponse>(json,
            HttpTransportProtocol.JsonOptions);
        if (discovery?.Version != 1 || discovery.Servers == null)
            throw new System.Text.Json.JsonException("Unsupported server discovery response.");
        // A plain-HTTP leg, or a response that ended on a different host, leaves every hint
        // unregistered, while the hosts themselves are still returned.
        var authenticated = requestedUri.Scheme == "https" && responseUri?.Scheme == "https" &&
            requestedUri.IdnHost.Equals(responseUri.IdnHost, StringComparison.OrdinalIgnoreCase);
        var hosts = new List<string>();
        foreach (var server in discovery.Servers)
        {
            // Brackets and dots are trimmed only for the hostname check; the untrimmed string is
            // what gets added. Blank or unrecognisable hosts are dropped without error.
            if (!string.IsNullOrWhiteSpace(server.Host) && Uri.CheckHostName(server.Host.Trim('[', ']', '.')) != UriHostNameType.Unknown)
            {
                hosts.Add(server.Host);
                // Register rejects invalid hints by returning false, and that result is not used
                // here, so a bad hint never stops the host list.
                if (authenticated)
                    HttpTransportRouting.Register(server.HttpTransport, server.Host);
            }
        }
        return hosts;
    }
}

/// <summary>
/// HTTPS transport configuration exposed through a negotiated local gateway.
/// The public constructor disables loopback HTTP exceptions and accepts only
/// ordinary HTTPS public gateway URLs; tests may enable loopback HTTP internally.
/// </summary>
public sealed class HttpTransportOptions
{
    public const string EnvironmentVariable = "JALVOLOR_HTTP_TRANSPORT_URL";
    public const string ModeEnvironmentVariable = "JALVOLOR_HTTP_TRANSPORT_MODE";
    /// <summary>
    /// The {host} placeholder is replaced with each server's hostname in Build.
    /// </summary>
    private const string DefaultTemplate = "https://transport-{host}/.jalvolor/transport/v1/";
    private readonly string template;
    private readonly bool allowLoopbackHttp;
    public HttpTransportMode Mode { get; }
    internal bool HasUrlOverride { get; }

    /// <summary>
    /// Loopback HTTP is always off through this constructor. HasUrlOverride is true only when the
    /// caller passed a template, so the built-in template counts as no override and keeps the
    /// mirror fallback.
    /// </summary>
    public HttpTransportOptions(string? template = null, HttpTransportMode mode = HttpTransportMode.Auto)
        : this(template ?? DefaultTemplate, false, mode, template != null)
    {
    }

    internal HttpTransportOptions(string template, bool allowLoopbackHttp,
        HttpTransportMode mode = HttpTransportMode.Auto, bool hasUrlOverride = true)
    {
        this.template = template;
        this.allowLoopbackHttp = allowLoopbackHttp;
        Mode = mode;
        HasUrlOverride = hasUrlOverride;
        // The check runs after the fields are set, so an undefined mode cast from an integer still
        // makes construction throw.
        if (!Enum.IsDefined(mode))
            throw new ArgumentException("Invalid HTTP transport mode.");
        // Whitespace anywhere and backslashes are rejected before any URI parsing, because Uri may
        // otherwise tolerate or normalise them.
        if (string.IsNullOrWhiteSpace(template) || template.Any(char.IsWhiteSpace) || template.Contains('\\'))
            throw Invalid();
        // Also validate the actual URI/host shape used for local discovery hints.
        if (Build("sctr1.jalvolor.com") == null)
            throw Invalid();
    }

    /// <summary>
    /// An empty variable is treated the same as an unset one. An unrecognised mode value throws
    /// from ParseMode before the constructor runs.
    /// </summary>
    public static HttpTransportOptions FromEnvironment(Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        var url = environment(EnvironmentVariable);
        return new HttpTransportOptions(string.IsNullOrEmpty(url) ? null : url,
            ParseMode(environment(ModeEnvironmentVariable)));
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so HTTPS and Raw are accepted too.
    /// </summary>
    public static HttpTransportMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        null or "" or "auto" => HttpTransportMode.Auto,
        "https" => HttpTransportMode.Https,
        "raw" => HttpTransportMode.Raw,
        _ => throw new ArgumentException("JALVOLOR_HTTP_TRANSPORT_MODE must be auto, https or raw.")
    };

    /// <summary>
    /// Returns null for an unrecognisable host. It also returns null for an IP literal when the
    /// template contains {host}, so an address is never substituted into a hostname template. A
    /// template without the placeholder yields the same gateway for every valid host, IP literals
    /// included.
    /// </summary>
    internal Uri? GatewayFor(string host)
    {
        host = host.Trim('[', ']', '.');
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            (template.Contains("{host}", StringComparison.Ordinal) && System.Net.IPAddress.TryParse(host, out _)))
            return null;
        return Build(host);
    }

    /// <summary>
    /// Builds a gateway from a server-supplied advertisement without inheriting
    /// a public HTTPS-only override from this option instance. Loopback HTTP
    /// remains available only when this instance allows it.
    /// </summary>
    internal Uri? GatewayForEndpointUrl(string url, string host) =>
        new HttpTransportOptions(url, allowLoopbackHttp).GatewayFor(host);

    internal Uri? DefaultFallbackFor(string host)
    {
        // A local override is authoritative; otherwise the default primary
        // gateway gets its HTTPS mirror as a fallback.
        if (HasUrlOverride)
            return null;
        var primary = GatewayFor(host);
        // Only primaries under .jalvolor.com get a mirror, for example transport-a.jalvolor.com
        // becomes transport-a.jalveno.com with the /.conn/transport/v1/ path.
        if (primary == null || !primary.Host.EndsWith(".jalvolor.com", StringComparison.OrdinalIgnoreCase))
            return null;
        // Slicing off the suffix length keeps everything before it, including the final dot, so
        // the new suffix attaches directly; scheme and port carry over from the primary.
        return new UriBuilder(primary)
        {
            Host = primary.Host[..^"jalvolor.com".Length] + "jalveno.com",
            Path = "/.conn/transport/v1/"
        }.Uri;
    }

    /// <summary>
    /// Either returns a normalised gateway URI ending in a slash or throws the shared
    /// ArgumentException.
    /// </summary>
    private Uri? Build(string host)
    {
        // Braces left after substitution mean the template held an unknown or broken placeholder.
        var raw = template.Replace("{host}", host, StringComparison.Ordinal);
        // Do not escape template braces before validation: malformed %7B/%7D must be rejected.
        if (raw.Contains('{') || raw.Contains('}') ||
            !Uri.TryCreate(raw, UriKind.Absolute, out var value) ||
            value.HostNameType == UriHostNameType.Unknown || string.IsNullOrEmpty(value.Host) ||
            value.UserInfo.Length != 0 || value.Query.Length != 0 || value.Fragment.Length != 0 ||
            value.Scheme != "https" && (!allowLoopbackHttp || value.Scheme != "http" ||
                !value.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                (!System.Net.IPAddress.TryParse(value.Host, out var address) || !System.Net.IPAddress.IsLoopback(address))))
            throw Invalid();
        // A bare root path gets the default transport path, so a template of only a scheme and
        // host still reaches the versioned endpoint.
        if (value.AbsolutePath == "/")
            return new Uri(value, "/.jalvolor/transport/v1/");
        // A path such as /base becomes /base/, so every returned gateway ends in a slash.
        return value.AbsolutePath.EndsWith('/') ? value : new Uri(value.AbsoluteUri + "/");
    }

    private static ArgumentException Invalid() => new(
        "JALVOLOR_HTTP_TRANSPORT_URL must be an absolute HTTPS URL without credentials, query or fragment; {host} may represent the server hostname.");

    /// <summary>
    /// Uses the built-in template with Auto mode and no override, and is the starting value of
    /// HttpTransportRouting's options.
    /// </summary>
    public static HttpTransportOptions Default { get; } = new HttpTransportOptions(null, HttpTransportMode.Auto);
}
