using System.Net;
using aldalix.messenger.tuntap.client;

namespace aldalix.messenger.tuntap;

/// <summary>This device's VPN settings: its overlay address, exit-node choice, DNS, kill switch and file drop.</summary>
public sealed class TuntapConfigInfo
{
    public IPAddress? IP { get; set; } = IPAddress.Any;
    public byte PrefixLength { get; set; } = 24;
    /// <summary>Offer this device as an exit node.</summary>
    public bool ExitNode { get; set; }
    /// <summary>Overlay address of the exit node to route through; empty for none.</summary>
    public string ExitNodeIp { get; set; } = string.Empty;
    public string[] DnsServers { get; set; } = [];
    public bool KillSwitch { get; set; }
    public bool AllowLan { get; set; }
    public FileDropMode FileDropMode { get; set; } = FileDropMode.Off;
    /// <summary>Largest file taken; zero or less uses the default of 4 GiB.</summary>
    public long FileDropMaxBytes { get; set; }
    /// <summary>Folder received files go to; empty uses "received" under the program folder.</summary>
    public string FileDropDirectory { get; set; } = string.Empty;
}
