using System.Net;

namespace aldalix.libs;

public static class IPAddressExtends
{
    /// <summary>The IPv4 address as a host-order value, as <see cref="NetworkHelper.ToValue"/>.</summary>
    public static uint ToValue(this IPAddress ip) => NetworkHelper.ToValue(ip);
}
