/*
 * Checks a VpnConfig and throws ArgumentException at the first rule it breaks, and defines the
 * adapter, LAN and firewall rule types the config carries. Validate(VpnConfig) needs a device
 * identity and either an access ticket or both master credentials. It then passes the adapter to
 * Validate(VpnTuntap), which checks the IPv4 address, prefix, name, optional exit node and DNS
 * servers. Nothing is returned; a call that does not throw means the config passed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace Jalvolor.Vpn.Shared
{
    public static class VpnConfigValidator
    {
        public static void Validate(VpnConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);

            // The network name is not required here, but the device must be identifiable.
            if (string.IsNullOrWhiteSpace(config.VpnKey) || config.UserId == Guid.Empty)
                throw new ArgumentException("VPN network and device identifiers are required.");

            // A blank ticket is accepted only when VpnMasterKey and VpnMasterPassword are both
            // non-blank; for example, an empty ticket with a key but no password throws.
            if (string.IsNullOrWhiteSpace(config.AccessTicket))
            {
                if (string.IsNullOrWhiteSpace(config.VpnMasterKey) || string.IsNullOrWhiteSpace(config.VpnMasterPassword))
                    throw new ArgumentException("VPN access ticket is missing.");
            }

            Validate(config.Tuntap);
        }

        public static void Validate(VpnTuntap tuntap)
        {
            ArgumentNullException.ThrowIfNull(tuntap);
            if (!IPAddress.TryParse(tuntap.IP, out var address) ||
                address.AddressFamily != AddressFamily.InterNetwork ||
                address.Equals(IPAddress.Any))
                throw new ArgumentException("VPN requires a valid IPv4 device address.");
            // PrefixLength is a byte and cannot be negative, so only values above 32 need
            // rejecting.
            if (tuntap.PrefixLength > 32)
                throw new ArgumentException("VPN IPv4 prefix length must be between 0 and 32.");
            if (string.IsNullOrWhiteSpace(tuntap.Name))
                throw new ArgumentException("VPN adapter name is required.");

            if (!string.IsNullOrWhiteSpace(tuntap.ExitNodeIp))
            {
                if (!IPAddress.TryParse(tuntap.ExitNodeIp.Trim(), out var exitNode) ||
                    exitNode.AddressFamily != AddressFamily.InterNetwork ||
                    exitNode.Equals(IPAddress.Any) ||
                    exitNode.Equals(address))
                    throw new ArgumentException("The exit node must be another device's IPv4 virtual address.");
            }
            // A null array counts as empty and blank entries are skipped; each other entry must be
            // IPv4 once trimmed.
            foreach (var server in tuntap.DnsServers ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(server))
                {
                    if (!IPAddress.TryParse(server.Trim(), out var dnsAddress) ||
                        dnsAddress.AddressFamily != AddressFamily.InterNetwork)
                        throw new ArgumentException("DNS servers must be IPv4 addresses.");
                }
            }
        }
    }

    public sealed class VpnTuntap
    {
        public Guid UserId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public byte PrefixLength { get; set; }

        public List<VpnLanInfo> TuntapLanInfo { get; set; } = new List<VpnLanInfo>();
        /// <summary>
        /// This write-only alias is left out of JSON; assigning null through it stores an empty
        /// list, so TuntapLanInfo does not become null this way.
        /// </summary>
        [JsonIgnore]
        public List<VpnLanInfo> LanInfos { set => TuntapLanInfo = value ?? new List<VpnLanInfo>(); }

        public bool ExitNode { get; set; }
        public string ExitNodeIp { get; set; } = string.Empty;
        public string[] DnsServers { get; set; } = Array.Empty<string>();
        public bool MagicDns { get; set; } = true;
        public bool KillSwitch { get; set; }
    }

    public sealed class VpnLanInfo
    {
        public string IP { get; set; } = string.Empty;
        public byte PrefixLength { get; set; } = 24;
        [JsonIgnore]
        public string PrefixLenght
        {
            // Takes the prefix as text; non-numeric input or a value above 32 keeps the current
            // PrefixLength, so "40" leaves the default 24.
            set => PrefixLength = ParsePrefix(value, PrefixLength);
        }

        internal static byte ParsePrefix(string? value, byte fallback) =>
            byte.TryParse(value, out var prefix) && prefix <= 32 ? prefix : fallback;
        public string MapIP { get; set; } = string.Empty;
        public byte MapPrefixLength { get; set; } = 24;
        public string Remark { get; set; } = string.Empty;
        public bool Disabled { get; set; }
    }

    public sealed class VpnFirewallRule
    {
        public string Id { get; set; } = string.Empty;
        public bool Disabled { get; set; }

        public string DstCIDR { get; set; } = "0.0.0.0/0";

        public string SrcId { get; set; } = string.Empty;

        public VpnFirewallProtocolType ProtocolType { get; set; }
        public string Port { get; set; } = string.Empty;
        public VpnFirewallAction Action { get; set; }
    }
}
