using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace FileServerLib.Services;

/// <summary>
/// The outbound SSRF guard shared by OIDC and notification channels: the same address rules as
/// webhooks (<see cref="WebhookService.IsForbiddenAddress"/>), checked on the URL and again on the
/// address actually dialed.
/// </summary>
public static class GuardedNetwork
{
    /// <summary>Null when the URL is an allowed http(s) target, else the reason it is refused.</summary>
    public static string? ValidateHttpUrl(string? url, bool allowPrivate)
    {
        if (string.IsNullOrWhiteSpace(url)) return "Valid http(s) URL required";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return "Valid http(s) URL required";
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "Valid http(s) URL required";
        if (!string.IsNullOrEmpty(uri.UserInfo)) return "Credentials in the URL are not allowed";
        if (string.IsNullOrWhiteSpace(uri.Host)) return "Valid http(s) URL required";
        var host = uri.Host.Trim('[', ']');
        if (IPAddress.TryParse(host, out var addr))
        {
            if (WebhookService.IsForbiddenAddress(addr, allowPrivate)) return "Target address is not allowed";
        }
        else if (!allowPrivate && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                                   || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))
        {
            return "Target address is not allowed";
        }
        return null;
    }

    /// <summary>A handler that follows no redirects, uses no proxy and dials only addresses the guard allows.</summary>
    public static SocketsHttpHandler CreateHandler(Func<bool> allowPrivate) => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        MaxResponseHeadersLength = 16,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectCallback = (ctx, ct) => ConnectAsync(ctx, allowPrivate(), ct)
    };

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, bool allowPrivate, CancellationToken ct)
    {
        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            throw new HttpRequestException("Target host could not be resolved.");
        }
        Exception? lastError = null;
        foreach (var address in addresses)
        {
            if (WebhookService.IsForbiddenAddress(address, allowPrivate)) continue;
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), ct).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                if (ex is OperationCanceledException) throw;
                lastError = ex;
            }
        }
        throw new HttpRequestException(lastError == null ? "Target address is not allowed." : "Target could not be reached.", lastError);
    }
}
