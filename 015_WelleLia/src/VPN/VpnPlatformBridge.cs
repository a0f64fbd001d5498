using Jalvolor.Vpn.Shared;

namespace WelleLia.VPN;

/// <summary>
/// How this platform starts and stops the VPN. A platform that needs its own steps (such as the
/// Windows driver in WindowsVpnManager) sets both; otherwise VpnFactory does it directly.
/// </summary>
public static class VpnPlatformBridge
{
    public static Func<VpnConfig, Task>? StartAsync { get; set; }
    public static Func<Task>? StopAsync { get; set; }
}
