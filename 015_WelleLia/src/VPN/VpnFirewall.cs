using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using aldalix.libs;
using aldalix.tun.hook;
using Jalvolor.Vpn.Shared;

namespace WelleLia.VPN;

/// <summary>
/// The firewall rules of the VPN as a packet hook on what peers send to this device. Rules are
/// matched in the order they were added; the first matching rule decides, and a packet no rule
/// matches passes.
/// </summary>
public sealed class VpnFirewall : IAldalixTunPacketHook
{
    readonly ConcurrentDictionary<string, VpnFirewallRule> rules = new();
    long order;
    readonly ConcurrentDictionary<string, long> added = new();

    public string Name => "Firewall";
    public AldalixTunPacketHookLevel ReadLevel => AldalixTunPacketHookLevel.Transport;
    public AldalixTunPacketHookLevel WriteLevel => AldalixTunPacketHookLevel.Transport;

    public int Count => rules.Count(c => !c.Value.Disabled);

    public void Add(VpnFirewallRule rule)
    {
        rules[rule.Id] = rule;
        added[rule.Id] = Interlocked.Increment(ref order);
    }

    public bool Remove(string id)
    {
        added.TryRemove(id, out _);
        return rules.TryRemove(id, out _);
    }

    public (AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges) Read(ReadOnlyMemory<byte> packet) => default;

    public ValueTask<(AldalixTunPacketHookFlags ProtocolChanges, AldalixTunPacketHookFlags RealChanges)> WriteAsync(ReadOnlyMemory<byte> packet, uint originDstIp, string srcId)
    {
        var drop = !Allowed(packet.Span, srcId);
        return ValueTask.FromResult<(AldalixTunPacketHookFlags, AldalixTunPacketHookFlags)>(
            (AldalixTunPacketHookFlags.None, drop ? AldalixTunPacketHookFlags.Drop : AldalixTunPacketHookFlags.None));
    }

    bool Allowed(ReadOnlySpan<byte> packet, string srcId)
    {
        if (rules.IsEmpty || packet.Length < 20 || packet[0] >> 4 != 4)
            return true;
        var headerLength = (packet[0] & 0x0F) * 4;
        var destination = BinaryPrimitives.ReadUInt32BigEndian(packet[16..]);
        var protocol = packet[9] switch
        {
            6 => VpnFirewallProtocolType.TCP,
            17 => VpnFirewallProtocolType.UDP,
            1 => VpnFirewallProtocolType.ICMP,
            _ => VpnFirewallProtocolType.None,
        };
        int? port = protocol is VpnFirewallProtocolType.TCP or VpnFirewallProtocolType.UDP && packet.Length >= headerLength + 4
            ? BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..])
            : null;

        foreach (var rule in rules.Values.OrderBy(c => added.GetValueOrDefault(c.Id)))
        {
            if (rule.Disabled || !Matches(rule, destination, protocol, port, srcId))
                continue;
            return rule.Action != VpnFirewallAction.Deny;
        }

        return true;
    }

    static bool Matches(VpnFirewallRule rule, uint destination, VpnFirewallProtocolType protocol, int? port, string srcId)
    {
        if (!string.IsNullOrWhiteSpace(rule.SrcId) && rule.SrcId != "*" && rule.SrcId != srcId)
            return false;
        if (rule.ProtocolType != VpnFirewallProtocolType.None && (rule.ProtocolType & protocol) == 0)
            return false;
        if (!InCidr(rule.DstCIDR, destination))
            return false;
        return PortMatches(rule.Port, port);
    }

    static bool InCidr(string cidr, uint destination)
    {
        if (string.IsNullOrWhiteSpace(cidr))
            return true;
        var parts = cidr.Split('/');
        if (!IPAddress.TryParse(parts[0], out var network))
            return false;
        var prefix = parts.Length > 1 && byte.TryParse(parts[1], out var p) ? p : (byte)32;
        var mask = NetworkHelper.ToPrefixValue(prefix);
        return (destination & mask) == (NetworkHelper.ToValue(network) & mask);
    }

    /// <summary>Empty or "*" is any port; otherwise a list such as "80,443,8000-8100".</summary>
    static bool PortMatches(string spec, int? port)
    {
        if (string.IsNullOrWhiteSpace(spec) || spec.Trim() == "*")
            return true;
        if (port is null)
            return false;
        foreach (var item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = item.Split('-');
            if (int.TryParse(range[0], out var low) && int.TryParse(range[^1], out var high) && port >= low && port <= high)
                return true;
        }
        return false;
    }
}
