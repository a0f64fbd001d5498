using Jalvolor.Vpn.Shared;
using WelleLia.Diagnostics;
using WelleLia.StaticContent;
using WelleLia.VPN;

namespace WelleLia.Services;

/// <summary>
/// The VPN as the control server's commands and the app see it: start from a VpnConfig, stop,
/// new tunnel settings and firewall rules for the running VPN.
/// </summary>
public static class VpnSession
{
    public static async Task StartAsync(VpnConfig config)
    {
        VpnConfigValidator.Validate(config);
        if (VpnPlatformBridge.StartAsync is { } start)
            await start(config).ConfigureAwait(false);
        else
            await VpnFactory.CreateVpnAsync(config, null, message => AppLog.Information("VPN", message), null).ConfigureAwait(false);
        StaticValues.SetVpnState(config);
    }

    public static async Task StopAsync()
    {
        await (VpnPlatformBridge.StopAsync ?? VpnFactory.StopVpnAsync)().ConfigureAwait(false);
        StaticValues.ClearVpnState();
    }

    public static async Task UpdateTuntapAsync(VpnTuntap tuntap)
    {
        VpnConfigValidator.Validate(tuntap);
        if (VpnFactory.Current is { } client)
        {
            await client.UpdateTuntapAsync(tuntap).ConfigureAwait(false);
            if (StaticValues.GetVpnState().config is { } config)
                config.Tuntap = tuntap;
        }
    }

    public static Task AddFirewallRuleAsync(VpnFirewallRule rule)
    {
        VpnFactory.Current?.Firewall.Add(rule);
        if (StaticValues.GetVpnState().config is { } config)
        {
            config.FirewallRules.RemoveAll(c => c.Id == rule.Id);
            config.FirewallRules.Add(rule);
        }
        return Task.CompletedTask;
    }

    public static Task RemoveFirewallRuleAsync(string id)
    {
        VpnFactory.Current?.Firewall.Remove(id);
        StaticValues.GetVpnState().config?.FirewallRules.RemoveAll(c => c.Id == id);
        return Task.CompletedTask;
    }
}
