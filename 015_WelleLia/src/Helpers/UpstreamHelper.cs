using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Tunnels.Upstreams;

namespace WelleLia.Helpers;

/// <summary>Builds the upstream proxy a tunnel's traffic leaves through.</summary>
public static class UpstreamHelper
{
    /// <summary>
    /// The upstream is the environment's proxy for the tunnel (HTTPS_PROXY / ALL_PROXY / HTTP_PROXY),
    /// reached with HTTP CONNECT.
    /// </summary>
    public static IUpstreamProxy CreateUpstream(ClientRelayPort clientRelayPort)
    {
        var proxy = ProxyConfiguration.FromEnvironment(Environment.GetEnvironmentVariable).Select(string.Empty, "tcp")
                    ?? throw new InvalidOperationException("Upstream is enabled for this tunnel, but no upstream proxy is configured.");
        return new HttpConnectUpstreamProxy(proxy.Host, proxy.Port, proxy.HasCredentials ? proxy.Username : null, proxy.HasCredentials ? proxy.Password : null);
    }
}
