/*
 * Plain mutable holders for one snapshot of VPN health: exit-node use and offering, IPv6,
 * MagicDNS, firewall, stage events and data-plane error counters. The types hold no logic and do
 * not refer to each other, so whoever fills them decides how the values fit together. Strings and
 * arrays start non-null, so readers can skip null checks unless something assigns null later.
 */
using System;

namespace aldalix.libs.diagnostics;

public sealed class VpnExitHealth
{
    /// <summary>
    /// Starts as "off" until a producer assigns another state string.
    /// </summary>
    public string State { get; set; } = "off";
    public bool Offering { get; set; }
    public bool OfferingInUserSpace { get; set; }
    public int UserspaceTcpFlows { get; set; }
    public int UserspaceUdpFlows { get; set; }
    public long UserspaceBytesToInternet { get; set; }
    public long UserspaceBytesFromInternet { get; set; }
    public bool OfferRequested { get; set; }
    public bool FullTunnel { get; set; }
    public bool Lockdown { get; set; }
    public bool KillSwitchRequested { get; set; }
    /// <summary>
    /// An empty string here stands for no exit node address set, not a missing object.
    /// </summary>
    public string ExitNodeIp { get; set; } = "";
    public string ExitPeerId { get; set; } = "";
    public long DroppedNoExit { get; set; }
    public long SpoofedDropped { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so a reader can loop over it at once.
    /// </summary>
    public string[] DnsServers { get; set; } = Array.Empty<string>();
    public bool OfferingIpv6 { get; set; }
    public bool UsingIpv6 { get; set; }
}

public sealed class VpnIpv6Health
{
    public bool Wanted { get; set; }
    public bool Active { get; set; }
    public string Address { get; set; } = "";
    public long Sent { get; set; }
    public long Received { get; set; }
    public long Refused { get; set; }
    public long Unreachable { get; set; }
    public long LocalOnly { get; set; }
}

public sealed class VpnMagicDnsHealth
{
    public bool Enabled { get; set; }
    public string Zone { get; set; } = "";
    public bool Serving { get; set; }
    public bool UsableBySystem { get; set; }
    public int Names { get; set; }
    public long Answered { get; set; }
    public long Forwarded { get; set; }
    public string LastError { get; set; } = "";
}

public sealed class VpnFirewallHealth
{
    public bool Enabled { get; set; }
    public int ActiveRuleCount { get; set; }
    /// <summary>
    /// Starts as "unknown" until the OS rule state is filled in.
    /// </summary>
    public string OsRuleState { get; set; } = "unknown";
    public long BlockedPackets { get; set; }
    /// <summary>
    /// Nullable, and stays null until a block time is recorded. BlockedPackets can still be nonzero
    /// without it.
    /// </summary>
    public DateTimeOffset? LastBlockedAtUtc { get; set; }
    public string LastBlockedPeerId { get; set; } = "";
}

public sealed class VpnHealthEvent
{
    /// <summary>
    /// Timestamp of the event. Stage, NodeId, PeerId and Code default to empty strings.
    /// </summary>
    public DateTimeOffset AtUtc { get; set; }
    public string Stage { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string PeerId { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class VpnDataPlaneCounters
{
    public long PacketErrors { get; set; }
    public long DeviceReadErrors { get; set; }
    public long PeerSendDrops { get; set; }
    public long NonIpv4Packets { get; set; }
}
