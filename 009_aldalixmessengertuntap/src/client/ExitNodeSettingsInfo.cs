/*
 * Holds exit-node options and checks that the exit-node address and any DNS entries are IPv4
 * literals.
 */
using System.Net;
using System.Net.Sockets;
namespace aldalix.messenger.tuntap.client
{
    /// <summary>
    /// Exit-node settings.
    /// </summary>
    public sealed class ExitNodeSettingsInfo
    {
        public bool Offer { get; set; }
        public string ExitNodeIp { get; set; } = string.Empty;
        /// <summary>
        /// IPv4 DNS literals.
        /// </summary>
        public string[] DnsServers { get; set; } = [];
        public bool AllowLan { get; set; } = true;
        public bool KillSwitch { get; set; }
        public bool IsValid()
        {
            // A blank or whitespace-only exit IP counts as valid, so the address check runs only
            // when one is given.
            if (!string.IsNullOrWhiteSpace(ExitNodeIp))
            {
                if (!IPAddress.TryParse(ExitNodeIp.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            }
            return (DnsServers ?? Array.Empty<string>()).All(c => string.IsNullOrWhiteSpace(c) || (IPAddress.TryParse(c.Trim(), out var ip) && ip.AddressFamily == AddressFamily.InterNetwork));
        }
    }
}
