/*
 * Lists firewall protocol types, each stored in one byte.
 */
namespace Jalvolor.Vpn.Shared
{
    public enum VpnFirewallProtocolType : byte
    {
        None = 0,
        TCP = 1,
        UDP = 2,
        All = 3,
        ICMP = 4,
        /// <summary>
        /// Seven equals TCP | UDP | ICMP bitwise.
        /// </summary>
        AllTraffic = 7,
    }
}
