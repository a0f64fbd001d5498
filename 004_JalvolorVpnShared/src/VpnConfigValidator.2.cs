/*
 * Checks a configuration before use and throws an ArgumentException with a fixed message at the
 * first failed check. The config checks run before the adapter checks, which Validate(VpnConfig)
 * calls last.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Jalvolor.Vpn.Shared;

/// <summary>
/// Validates client configuration.
/// </summary>
public static class VpnConfigValidator
{
    public static void Validate(VpnConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // An empty Guid counts as a missing device id.
        if (string.IsNullOrWhiteSpace(config.VpnKey) || config.UserId == Guid.Empty)
        {
            throw new ArgumentException("VPN network and device identifiers are required.");
        }
        if (string.IsNullOrWhiteSpace(config.VpnMasterKey) ||
            string.IsNullOrWhiteSpace(config.VpnMasterPassword))
        {
            throw new ArgumentException("VPN server credentials are missing.");
        }
        Validate(config.Tuntap);
    }

    public static void Validate(VpnTuntap tuntap)
    {
        ArgumentNullException.ThrowIfNull(tuntap);
        // Rejects text that does not parse, any IPv6 address and 0.0.0.0.
        if (!IPAddress.TryParse(tuntap.IP, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            address.Equals(IPAddress.Any))
        {
            throw new ArgumentException("VPN requires a valid IPv4 device address.");
        }
        // PrefixLength is a byte, so only values above 32 can fail here.
        if (tuntap.PrefixLength > 32)
        {
            throw new ArgumentException("VPN IPv4 prefix length must be between 0 and 32.");
        }
        if (string.IsNullOrWhiteSpace(tuntap.Name))
        {
            throw new ArgumentException("VPN adapter name is required.");
        }
    }
}
