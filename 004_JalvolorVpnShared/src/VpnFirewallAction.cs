/*
 * Lists firewall rule actions; zero, the default value, names no action.
 */
namespace Jalvolor.Vpn.Shared
{
    public enum VpnFirewallAction
    {
        Allow = 1,
        Deny = 2,
        All = 3,
    }
}
