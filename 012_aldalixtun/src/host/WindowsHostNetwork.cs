/*
 * Turns each network request (exit node, full tunnel, bypass route, DNS, firewall lockdown) into a
 * HostChange whose Do and Undo lists hold netsh commands or PowerShell scripts; nothing is run
 * here, since SystemChangeJournal runs Do and keeps Undo. Every caller value passes through
 * HostInput.Require before it reaches an argument or environment variable. Where a do-step
 * captures a setting the change will overwrite, the undo environment holds a "{name}" placeholder
 * that the journal fills with that captured output, so undo restores the old value. The change ids
 * decide replacement: reapplying an id reverts the earlier entry first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace aldalix.tun.host;

/// <summary>
/// Builds the host changes for Windows from netsh and PowerShell commands. Values reach the
/// scripts through environment variables, never through the script text.
/// </summary>
public sealed class WindowsHostNetwork : IHostNetwork
{
    public string Platform => "windows";

    /// <summary>
    /// Prefers the numeric interface index whenever it is positive and falls back to the checked
    /// alias. For example, Index 12 gives "12", while Index 0 with Name "Aldalix" gives that name
    /// once it passes the alias check. A null interface throws, naming the role so the message says
    /// which one was missing.
    /// </summary>
    private static string Reference(HostInterface? item, string role)
    {
        if (item is null)
        {
            throw new ArgumentException(role + " interface is missing");
        }

        if (item.Index > 0)
        {
            return item.Index.ToString();
        }

        return HostInput.Require(role + " interface", HostInput.IsInterfaceAlias(item.Name), item.Name);
    }

    /// <summary>
    /// The script is prefixed with $ErrorActionPreference = 'Stop' so a failing cmdlet stops the
    /// script instead of continuing. It is sent as base64 of UTF-16LE text through -EncodedCommand,
    /// so quoting in the script never meets the command line. allowFailure is set only on undo
    /// scripts, so they never stop a revert.
    /// </summary>
    private static HostCommand Script(string script, Dictionary<string, string> environment, bool allowFailure = false) =>
        new()
        {
            Program = "powershell.exe",
            Args =
            [
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand",
                Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n" + script))
            ],
            Environment  = environment,
            AllowFailure = allowFailure
        };

    public HostChange EnableExitNode(HostInterface tun, string subnetCidr, string? uplinkName = null)
    {
        // Both values are checked before the dictionary is built, so an invalid alias or CIDR
        // throws before any command exists.
        var alias  = HostInput.Require("tun alias", HostInput.IsInterfaceAlias(tun?.Name), tun?.Name);
        var subnet = HostInput.Require("subnet", HostInput.IsCidr(subnetCidr), subnetCidr);
        var environment = new Dictionary<string, string>
        {
            ["ALDALIX_TUN"] = alias, ["ALDALIX_SUBNET"] = subnet
        };
        // A copy, so the do-scripts never see the placeholder. After the first do-script captures,
        // for example, "Disabled", the journal turns "{fwd}" into "Disabled" and undo sets
        // forwarding back to that value instead of always switching it off.
        var undoEnvironment = new Dictionary<string, string>(environment) { ["ALDALIX_FWD"] = "{fwd}" };

        // The NAT named AldalixExit is removed before being created, so a run that left one behind
        // does not make New-NetNat fail on the duplicate name.
        return new HostChange
        {
            Id          = "aldalix.exit-node",
            Description = "exit node for " + subnet,
            Do =
            [
                Script("(Get-NetIPInterface -InterfaceAlias $env:ALDALIX_TUN -AddressFamily IPv4).Forwarding", environment) with
                {
                    CaptureAs = "fwd"
                },
                Script("Set-NetIPInterface -InterfaceAlias $env:ALDALIX_TUN -AddressFamily IPv4 -Forwarding Enabled", environment),
                Script("Get-NetNat -Name 'AldalixExit' -ErrorAction SilentlyContinue | Remove-NetNat -Confirm:$false\n"
                     + "New-NetNat -Name 'AldalixExit' -InternalIPInterfaceAddressPrefix $env:ALDALIX_SUBNET | Out-Null",
                    environment)
            ],
            Undo =
            [
                Script("Set-NetIPInterface -InterfaceAlias $env:ALDALIX_TUN -AddressFamily IPv4 -Forwarding $env:ALDALIX_FWD",
                    undoEnvironment, true),
                Script("Get-NetNat -Name 'AldalixExit' -ErrorAction SilentlyContinue | Remove-NetNat -Confirm:$false",
                    environment, true)
            ]
        };
    }

    /// <summary>
    /// The two /1 routes together cover all of IPv4 and, being longer than a /0 default route, win
    /// over it without deleting it. Bypass routes are /32, longer still, so those hosts keep their
    /// physical path. They are added first, and because the journal undoes in reverse, they are
    /// also removed last.
    /// </summary>
    public HostChange FullTunnel(HostInterface tun, IReadOnlyList<HostBypass> bypass, bool blockIpv6)
    {
        var reference = Reference(tun, "tun");
        var apply     = new List<HostCommand>();
        var undo      = new List<HostCommand>();

        // A null bypass list is treated as empty, so the change then holds only the tunnel routes.
        foreach (var item in bypass ?? Array.Empty<HostBypass>())
        {
            var (add, remove) = BypassCommands(item);
            apply.Add(add);
            undo.Add(remove);
        }

        // store=active keeps these routes out of the persistent route store, so a reboot drops
        // them even if undo never runs.
        foreach (var prefix in new[] { "0.0.0.0/1", "128.0.0.0/1" })
        {
            apply.Add(new HostCommand("netsh",
            [
                "interface", "ipv4", "add", "route", "prefix=" + prefix, "interface=" + reference, "nexthop=0.0.0.0",
                "metric=1", "store=active"
            ]));
            undo.Add(new HostCommand("netsh",
                ["interface", "ipv4", "delete", "route", "prefix=" + prefix, "interface=" + reference, "nexthop=0.0.0.0"])
            {
                AllowFailure = true
            });
        }

        // The same split for IPv6: ::/1 and 8000::/1 send all IPv6 into the tunnel. Failures to
        // add them are allowed, so they never abort the IPv4 part of the change.
        if (blockIpv6)
        {
            foreach (var prefix in new[] { "::/1", "8000::/1" })
            {
                apply.Add(new HostCommand("netsh",
                [
                    "interface", "ipv6", "add", "route", "prefix=" + prefix, "interface=" + reference, "nexthop=::",
                    "metric=1", "store=active"
                ])
                {
                    AllowFailure = true
                });
                undo.Add(new HostCommand("netsh",
                    ["interface", "ipv6", "delete", "route", "prefix=" + prefix, "interface=" + reference, "nexthop=::"])
                {
                    AllowFailure = true
                });
            }
        }

        return new HostChange
        {
            Id = "aldalix.full-tunnel", Description = "all traffic through the tunnel", Do = apply, Undo = undo
        };
    }

    /// <summary>
    /// The id includes the destination, so each bypassed host is its own journal entry, and
    /// bypassing the same host again replaces only that entry. Validation happens in
    /// BypassCommands, which runs before the id is built.
    /// </summary>
    public HostChange Bypass(HostBypass bypass)
    {
        var (add, remove) = BypassCommands(bypass);
        return new HostChange
        {
            Id          = "aldalix.bypass." + bypass.Destination,
            Description = bypass.Destination + " stays on the physical network",
            Do          = [add],
            Undo        = [remove]
        };
    }

    private static (HostCommand Add, HostCommand Remove) BypassCommands(HostBypass item)
    {
        var destination = HostInput.Require("bypass destination", HostInput.IsIPv4(item.Destination), item.Destination) + "/32";
        var reference   = Reference(item.Interface, "bypass");
        var gateway = string.IsNullOrEmpty(item.Gateway)
            ? "0.0.0.0"
            : HostInput.Require("bypass gateway", HostInput.IsIPv4(item.Gateway), item.Gateway);

        return (new HostCommand("netsh",
                [
                    "interface", "ipv4", "add", "route", "prefix=" + destination, "interface=" + reference,
                    "nexthop=" + gateway, "metric=1", "store=active"
                ])
                {
                    AllowFailure = true
                },
                new HostCommand("netsh",
                [
                    "interface", "ipv4", "delete", "route", "prefix=" + destination, "interface=" + reference,
                    "nexthop=" + gateway
                ])
                {
                    AllowFailure = true
                });
    }

    public HostChange SetDns(HostInterface tun, IReadOnlyList<string> servers)
    {
        var alias = HostInput.Require("tun alias", HostInput.IsInterfaceAlias(tun?.Name), tun?.Name);
        // Each server is validated on its own, and a null list counts as empty, which then throws
        // below.
        var list = (servers ?? Array.Empty<string>())
            .Select(c => HostInput.Require("dns server", HostInput.IsIPv4(c), c))
            .ToList();
        // An empty list would leave the interface and the NRPT rule without servers, so it is
        // refused before any command is built.
        if (list.Count == 0)
        {
            throw new ArgumentException("at least one DNS server is needed");
        }

        var environment = new Dictionary<string, string>
        {
            ["ALDALIX_TUN"] = alias, ["ALDALIX_DNS"] = string.Join(",", list)
        };

        // SetDns and SplitDns share the id aldalix.dns, so applying one undoes the other first.
        // NRPT rules are found by the comment 'aldalix-vpn', which lets the do-script clear its
        // own earlier rules before adding new ones. Namespace '.' sends every name to these
        // servers.
        return new HostChange
        {
            Id          = "aldalix.dns",
            Description = "DNS " + string.Join(",", list),
            Do =
            [
                Script("Set-DnsClientServerAddress -InterfaceAlias $env:ALDALIX_TUN -ServerAddresses ($env:ALDALIX_DNS -split ',')",
                    environment),
                Script("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'aldalix-vpn' } | Remove-DnsClientNrptRule -Force\n"
                     + "Add-DnsClientNrptRule -Namespace '.' -NameServers ($env:ALDALIX_DNS -split ',') -Comment 'aldalix-vpn' | Out-Null\n"
                     + "Clear-DnsClientCache",
                    environment)
            ],
            Undo =
            [
                Script("Set-DnsClientServerAddress -InterfaceAlias $env:ALDALIX_TUN -ResetServerAddresses", environment, true),
                Script("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'aldalix-vpn' } | Remove-DnsClientNrptRule -Force\n"
                     + "Clear-DnsClientCache",
                    environment, true)
            ]
        };
    }

    /// <summary>
    /// Unlike SetDns, only names under the zone go to the server, and the interface's own server
    /// list is left as it is. Zone "corp" becomes namespace ".corp". Because the id is shared,
    /// applying this after SetDns first runs SetDns's undo, which resets the interface's servers.
    /// </summary>
    public HostChange SplitDns(HostInterface tun, string server, string zone)
    {
        var dns  = HostInput.Require("dns server", HostInput.IsIPv4(server), server);
        var name = HostInput.Require("dns zone", HostInput.IsDnsLabel(zone), zone);
        var environment = new Dictionary<string, string>
        {
            ["ALDALIX_DNS"] = dns, ["ALDALIX_ZONE"] = "." + name
        };

        return new HostChange
        {
            Id          = "aldalix.dns",
            Description = "names under ." + name + " go to " + dns,
            Do =
            [
                Script("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'aldalix-vpn' } | Remove-DnsClientNrptRule -Force\n"
                     + "Add-DnsClientNrptRule -Namespace $env:ALDALIX_ZONE -NameServers $env:ALDALIX_DNS -Comment 'aldalix-vpn' | Out-Null\n"
                     + "Clear-DnsClientCache",
                    environment)
            ],
            Undo =
            [
                Script("Get-DnsClientNrptRule | Where-Object { $_.Comment -eq 'aldalix-vpn' } | Remove-DnsClientNrptRule -Force\n"
                     + "Clear-DnsClientCache",
                    environment, true)
            ]
        };
    }

    public HostChange Lockdown(LockdownRequest request)
    {
        var alias = HostInput.Require("tun alias", HostInput.IsInterfaceAlias(request?.Tun?.Name), request?.Tun?.Name);
        // Quotes, backtick, dollar and line breaks are refused even though the path travels by
        // environment variable. An empty or blank path is refused as well.
        if (string.IsNullOrWhiteSpace(request!.ProgramPath)
         || request.ProgramPath.IndexOfAny(['"', '\'', '`', '$', '\r', '\n']) >= 0)
        {
            throw new ArgumentException("program path is not valid");
        }

        var environment = new Dictionary<string, string>
        {
            ["ALDALIX_TUN"]       = alias,
            ["ALDALIX_PROGRAM"]   = request.ProgramPath,
            ["ALDALIX_ALLOW_LAN"] = request.AllowLan ? "1" : "0"
        };
        // The journal replaces "{fwprofiles}" with the captured text, for example
        // "Domain=Allow;Private=Block;Public=Allow", and the undo script then sets each profile
        // back.
        var undoEnvironment = new Dictionary<string, string>(environment) { ["ALDALIX_FWPROFILES"] = "{fwprofiles}" };

        // The capture reads like "Domain=Allow;Private=Allow;Public=Allow". Undo splits it and
        // restores each profile, skipping pieces that do not split into exactly two parts. The
        // allow rules are in place before the profiles switch to Block: program, tunnel interface,
        // DHCP on UDP 67, and optionally the private ranges. They share the group 'Aldalix
        // Lockdown', so both scripts can find and remove them.
        return new HostChange
        {
            Id          = "aldalix.lockdown",
            Description = "only the tunnel may reach the network",
            Do =
            [
                Script("(Get-NetFirewallProfile | ForEach-Object { $_.Name + '=' + $_.DefaultOutboundAction }) -join ';'",
                    environment) with
                {
                    CaptureAs = "fwprofiles"
                },
                Script("\r\n"
                     + "Get-NetFirewallRule -Group 'Aldalix Lockdown' -ErrorAction SilentlyContinue | Remove-NetFirewallRule\r\n"
                     + "New-NetFirewallRule -Name 'Aldalix.Lockdown.Program' -DisplayName 'Aldalix tunnel traffic' -Group 'Aldalix Lockdown' -Direction Outbound -Action Allow -Program $env:ALDALIX_PROGRAM -Profile Any | Out-Null\r\n"
                     + "New-NetFirewallRule -Name 'Aldalix.Lockdown.Tun' -DisplayName 'Aldalix tunnel interface' -Group 'Aldalix Lockdown' -Direction Outbound -Action Allow -InterfaceAlias $env:ALDALIX_TUN -Profile Any | Out-Null\r\n"
                     + "New-NetFirewallRule -Name 'Aldalix.Lockdown.Dhcp' -DisplayName 'Aldalix DHCP' -Group 'Aldalix Lockdown' -Direction Outbound -Action Allow -Protocol UDP -RemotePort 67 -Profile Any | Out-Null\r\n"
                     + "if ($env:ALDALIX_ALLOW_LAN -eq '1') {\r\n"
                     + "  New-NetFirewallRule -Name 'Aldalix.Lockdown.Lan' -DisplayName 'Aldalix local network' -Group 'Aldalix Lockdown' -Direction Outbound -Action Allow -RemoteAddress @('10.0.0.0/8','172.16.0.0/12','192.168.0.0/16','169.254.0.0/16') -Profile Any | Out-Null\r\n"
                     + "}",
                    environment),
                Script("Set-NetFirewallProfile -All -DefaultOutboundAction Block", environment)
            ],
            Undo =
            [
                Script("\r\n"
                     + "$previous = $env:ALDALIX_FWPROFILES\r\n"
                     + "foreach ($item in ($previous -split ';')) { $p = $item -split '='; if ($p.Count -eq 2) { Set-NetFirewallProfile -Name $p[0] -DefaultOutboundAction $p[1] } }\r\n"
                     + "Get-NetFirewallRule -Group 'Aldalix Lockdown' -ErrorAction SilentlyContinue | Remove-NetFirewallRule",
                    undoEnvironment, true)
            ]
        };
    }
}
