using System.Net;
using System.Net.Sockets;
using aldalix.libs;

namespace aldalix.messenger.tuntap.client;

/// <summary>What this node should be doing, as exit and/or client.</summary>
public sealed record ExitDesired
{
    /// <summary>Offering this node as an exit.</summary>
    public bool Offer { get; init; }

    /// <summary>Network CIDR to masquerade, e.g. 10.10.0.0/24. Empty: not an exit.</summary>
    public string Subnet { get; init; } = string.Empty;

    /// <summary>Route traffic through the exit.</summary>
    public bool FullTunnel { get; init; }

    /// <summary>Exit peer's machine id, set only while the exit is active.</summary>
    public string? ExitPeerId { get; init; }

    /// <summary>Resolvers to use in full-tunnel.</summary>
    public string[] Dns { get; init; } = [];

    /// <summary>Kill switch requested in the config.</summary>
    public bool Lockdown { get; init; }

    /// <summary>LAN traffic stays allowed in full-tunnel.</summary>
    public bool AllowLan { get; init; }

    /// <summary>Block IPv6 in full-tunnel: the overlay is IPv4, so an unblocked v6
    /// address is a silent leak around the tunnel.</summary>
    public bool BlockIpv6 { get; init; }

    /// <summary>Overlay network CIDR for the exit's IPv6 masquerade. Empty unless
    /// this node offers itself as an exit with IPv6 on.</summary>
    public string Subnet6 { get; init; } = string.Empty;

    /// <summary>IPv6 egress through the exit: exit active, the IPv6 preference on
    /// and the exit able to carry it.</summary>
    public bool Ipv6 { get; init; }

    /// <summary>One of off, self, waiting_for_peer, not_an_exit_node, active, unsupported.</summary>
    public string State { get; init; } = "off";
}

/// <summary>What to do with the client's DNS when the exit is in use.</summary>
/// <param name="Mode">Which DNS handling applies.</param>
/// <param name="Servers">Resolver addresses.</param>
/// <param name="Key">Stable identity for this exact DNS plan.</param>
public sealed record DnsPlan(DnsMode Mode, string[] Servers, string Key);

/// <summary>
/// Pure decisions: nothing here touches the OS, each call maps its inputs to a plan.
/// </summary>
public static class ExitPlan
{
    /// <summary>Fallback resolvers for full-tunnel.</summary>
    public static readonly string[] DefaultDns = ["1.1.1.1", "9.9.9.9"];

    /// <summary>Decides how the client's DNS is handled while the exit is in use.
    /// Follows mesh DNS when the magic resolver is usable; otherwise falls back to the
    /// exit's own DNS in full-tunnel, or leaves the OS alone in split mode.</summary>
    public static DnsPlan PlanDns(bool fullTunnel, bool magicUsable,
        string ownIp, string[]? exitDns)
    {
        // In full-tunnel, an empty server list is still returned as Full, so the mode never
        // depends on having resolvers.
        if (fullTunnel)
        {
            // The mesh resolver on our own overlay IP wins; otherwise the exit's DNS, or none when
            // exitDns is null.
            string[] servers = magicUsable && !string.IsNullOrEmpty(ownIp)
                ? [ownIp]
                : exitDns ?? [];
            return new DnsPlan(DnsMode.Full, servers, "full:" + string.Join(",", servers));
        }
        if (magicUsable && !string.IsNullOrEmpty(ownIp))
            return new DnsPlan(DnsMode.Zone, [ownIp], "zone:" + ownIp);
        // Split mode without a usable mesh resolver leaves the OS DNS alone; the key is empty.
        return new DnsPlan(DnsMode.None, [], string.Empty);
    }

    /// <summary>Works out what this node should do as exit and as client.</summary>
    public static ExitDesired Compute(TuntapConfigInfo config,
        IEnumerable<TuntapInfo> peers, bool tunnelRunning, bool canOffer, bool canRoute,
        bool ipv6 = false)
    {
        // Offering needs the config flag, a running tunnel, platform support and a real assigned
        // address.
        bool offer = config.ExitNode && tunnelRunning && canOffer
            && config.IP is not null && !config.IP.Equals(System.Net.IPAddress.Any);
        // Offer-side values are worked out first so every return below carries them, whatever the
        // client state.
        string subnet = offer ? $"{NetworkHelper.ToIP(NetworkHelper.ToNetworkValue(
            config.IP!, config.PrefixLength))}/{config.PrefixLength}" : string.Empty;
        string subnet6 = offer && ipv6 ? $"{OverlayAddress.Network}/96"
            : string.Empty;

        string? chosen = config.ExitNodeIp;
        if (string.IsNullOrWhiteSpace(chosen))
            return new ExitDesired { Offer = offer, Subnet = subnet, Subnet6 = subnet6, State = "off" };
        if (!IPAddress.TryParse(chosen, out var exitIp)
            || exitIp.AddressFamily != AddressFamily.InterNetwork || exitIp.Equals(System.Net.IPAddress.Any))
            return new ExitDesired { Offer = offer, Subnet = subnet, Subnet6 = subnet6, State = "off" };
        // Choosing our own address as exit is reported, not routed.
        if (exitIp.Equals(config.IP))
            return new ExitDesired { Offer = offer, Subnet = subnet, Subnet6 = subnet6, State = "self" };
        // Missing routing support only counts as unsupported while the tunnel is up.
        if (!canRoute || !tunnelRunning)
            return new ExitDesired { Offer = offer, Subnet = subnet, Subnet6 = subnet6,
                State = tunnelRunning ? "unsupported" : "off" };

        // An unavailable peer with the right IP counts as still waiting.
        var peer = peers.FirstOrDefault(p => p.Available && exitIp.Equals(p.IP));
        string peerState = peer is null ? "waiting_for_peer"
            : peer.ExitNode ? "active"
            : "not_an_exit_node";

        // Only IPv4 resolvers are kept; if none remain, DefaultDns is used.
        string[] dns = (config.DnsServers ?? []).Where(s =>
            IPAddress.TryParse(s, out var a) && a.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
        // Full-tunnel and the IPv6 block apply even while waiting, so traffic does not go around
        // the tunnel.
        return new ExitDesired
        {
            Offer = offer,
            Subnet = subnet,
            Subnet6 = subnet6,
            FullTunnel = true,
            ExitPeerId = peerState == "active" ? peer!.MachineId : null,
            Dns = dns.Length > 0 ? dns : DefaultDns,
            Lockdown = config.KillSwitch,
            AllowLan = config.AllowLan,
            BlockIpv6 = true,
            // Live egress: the preference AND the peer being able to carry it.
            Ipv6 = peerState == "active" && ipv6 && peer!.ExitIpv6,
            State = peerState,
        };
    }
}
