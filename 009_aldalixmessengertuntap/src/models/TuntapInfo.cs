using System.Net;

namespace aldalix.messenger.tuntap;

/// <summary>One device of the VPN as the others know it: its overlay address, its LANs and what it offers.</summary>
public sealed class TuntapInfo
{
    public string MachineId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public IPAddress? IP { get; set; } = IPAddress.Any;
    /// <summary>The device is online and its tunnel is up.</summary>
    public bool Available { get; set; }
    /// <summary>It offers itself as an exit node.</summary>
    public bool ExitNode { get; set; }
    /// <summary>As an exit node it also carries IPv6.</summary>
    public bool ExitIpv6 { get; set; }
    /// <summary>It takes files (its file drop listener runs).</summary>
    public bool FileDrop { get; set; }
    /// <summary>The LAN subnets it routes for.</summary>
    public List<TuntapLanInfo> Lans { get; set; } = [];
}

/// <summary>A LAN subnet a device routes for.</summary>
public sealed class TuntapLanInfo
{
    public IPAddress? IP { get; set; } = IPAddress.Any;
    public byte PrefixLength { get; set; } = 24;
    public bool Disabled { get; set; }
}
