namespace aldalix.tun.host;

/// <summary>Builds the reversible host-network changes of one platform.</summary>
public interface IHostNetwork
{
    string Platform { get; }
    HostChange EnableExitNode(HostInterface tun, string subnetCidr, string? uplinkName = null);
    HostChange FullTunnel(HostInterface tun, IReadOnlyList<HostBypass> bypass, bool blockIpv6);
    HostChange Bypass(HostBypass bypass);
    HostChange SetDns(HostInterface tun, IReadOnlyList<string> servers);
    HostChange SplitDns(HostInterface tun, string server, string zone);
    HostChange Lockdown(LockdownRequest request);
}
