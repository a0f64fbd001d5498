using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WelleLia.Services;

/// <summary>
/// A text that changes when the machine's usable networks change: each interface that is up, with
/// its unicast addresses and gateways, leaving out loopback and the client's own VPN adapter.
/// </summary>
internal static class NetworkChangeFingerprint
{
    /// <returns>The fingerprint, or null when the interfaces cannot be read.</returns>
    internal static string? Capture(string? excludedInterface)
    {
        try
        {
            var parts = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (!string.IsNullOrEmpty(excludedInterface) && string.Equals(nic.Name, excludedInterface, StringComparison.OrdinalIgnoreCase)) continue;
                var properties = nic.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal)
                    .Select(a => a.Address.ToString()).OrderBy(a => a, StringComparer.Ordinal);
                var gateways = properties.GatewayAddresses.Select(g => g.Address.ToString()).OrderBy(g => g, StringComparer.Ordinal);
                parts.Add($"{nic.Id}={string.Join(",", addresses)}>{string.Join(",", gateways)}");
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(";", parts);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
