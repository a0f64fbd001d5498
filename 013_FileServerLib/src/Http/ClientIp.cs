using System.Linq;
using System.Net;
using Jalvolor.ProxyProtocol;

namespace FileServerLib.Http;

/// <summary>
/// Resolves the real client address for an incoming request.
///
/// An origin recorded through the PROXY protocol wins when present and not a
/// loopback address. Failing that, a non-loopback peer is returned as is; for a
/// loopback peer the origin is read from X-Forwarded-For.
/// </summary>
public static class ClientIp
{
    public static string Get(HttpListenerRequest request)
    {
        var remote = request.RemoteEndPoint?.Address;
        // A request with no remote endpoint is reported as the literal "unknown".
        string ip = remote?.ToString() ?? "unknown";
        if (remote is null)
            return ip;

        // A loopback origin from the PROXY preamble is ignored, and resolution falls through to
        // the direct peer.
        if (ConnectionOrigin.TryGet(request.RemoteEndPoint, LocalEndPoint(request), out var origin) &&
            origin is not null &&
            !IPAddress.IsLoopback(Normalize(origin.Address)))
        {
            return origin.Address.ToString();
        }

        var normalized = Normalize(remote);
        if (!IPAddress.IsLoopback(normalized))
            return normalized.ToString();

        // A loopback direct peer means a local reverse proxy connected to this
        // server; the real caller travels in X-Forwarded-For, whose last entry
        // is the one appended by the nearest proxy.
        var forwarded = request.Headers["X-Forwarded-For"];
        if (string.IsNullOrWhiteSpace(forwarded))
            return normalized.ToString();

        var firstHop = forwarded.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .LastOrDefault();

        // An entry that fails to parse falls back to the loopback peer instead of passing raw
        // header text on.
        return firstHop is not null && IPAddress.TryParse(firstHop, out var parsed)
            ? parsed.ToString()
            : normalized.ToString();
    }

    /// <summary>True when the connection presented a PROXY protocol preamble.</summary>
    public static bool IsProxied(HttpListenerRequest request)
        => ConnectionOrigin.TryGet(request.RemoteEndPoint, LocalEndPoint(request), out _);

    /// <summary>Collapse an IPv4-mapped IPv6 address (::ffff:x) back to its IPv4 form so loopback checks hold.</summary>
    private static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>The listener's bound endpoint, or null when it cannot be read.</summary>
    private static IPEndPoint? LocalEndPoint(HttpListenerRequest request)
    {
        // If reading the local endpoint fails, the origin lookup receives null instead.
        try { return request.LocalEndPoint; }
        catch { return null; }
    }
}
