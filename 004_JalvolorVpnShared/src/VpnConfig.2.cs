/*
 * Data classes for a VPN client configuration. VpnConfig holds identity, credentials, one
 * VpnTuntap adapter and a firewall rule list, and the adapter holds its LAN entries. Collections
 * and nested objects start non-null, so a new object can be walked without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalvolor.Vpn.Shared
{
    public sealed class VpnConfig
    {
        public Guid UserId { get; set; }

        public string Host { get; set; } = string.Empty;

        public string Host1 { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string VpnName { get; set; } = string.Empty;

        public string VpnKey { get; set; } = string.Empty;

        public string VpnPassword { get; set; } = string.Empty;

        public string VpnMasterKey { get; set; } = string.Empty;

        public string VpnMasterPassword { get; set; } = string.Empty;

        public VpnTuntap Tuntap { get; set; } = new();

        public List<VpnFirewallRule> FirewallRules { get; set; } = new();
    }

    public sealed class VpnTuntap
    {
        public Guid UserId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string IP { get; set; } = string.Empty;

        public byte PrefixLength { get; set; }

        public List<VpnLanInfo> TuntapLanInfo { get; set; } = new();

        /// <summary>
        /// This write-only alias is excluded from JSON. A null value becomes an empty list, so
        /// TuntapLanInfo stays non-null when set through it.
        /// </summary>
        [JsonIgnore]
        public List<VpnLanInfo> LanInfos
        {
            set => TuntapLanInfo = value ?? new List<VpnLanInfo>();
        }
    }

    public sealed class VpnLanInfo
    {
        public bool Disabled { get; set; }

        public string IP { get; set; } = string.Empty;

        public byte PrefixLength { get; set; } = 24;

        public string MapIP { get; set; } = string.Empty;

        public byte MapPrefixLength { get; set; } = 24;

        public string Remark { get; set; } = string.Empty;

        /// <summary>
        /// This is a write-only text form of PrefixLength that keeps the current value on bad
        /// input: "16" sets 16, while "40", "x" or null leave the default 24.
        /// </summary>
        [JsonIgnore]
        public string PrefixLenght
        {
            set => PrefixLength = ParsePrefix(value, PrefixLength);
        }

        /// <summary>
        /// Returns the fallback when the text is not a byte or exceeds 32, the IPv4 prefix maximum.
        /// </summary>
        internal static byte ParsePrefix(string? value, byte fallback)
        {
            return byte.TryParse(value, out var prefix) && prefix <= 32 ? prefix : fallback;
        }
    }

    public sealed class VpnFirewallRule
    {
        public string Id { get; set; } = string.Empty;

        public string DstCIDR { get; set; } = "0.0.0.0/0";

        public string SrcId { get; set; } = string.Empty;

        public string Port { get; set; } = string.Empty;

        public VpnFirewallProtocolType ProtocolType { get; set; }

        public VpnFirewallAction Action { get; set; }

        public bool Disabled { get; set; }
    }
}
