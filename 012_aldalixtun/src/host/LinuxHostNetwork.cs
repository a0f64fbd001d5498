/// Linux host networking through iproute2, sysctl, iptables and resolvectl.
///
/// Bypass routes are added before the tunnel's own routes, so the path to the
/// control plane never crosses the tunnel it is supposed to be bringing up. DNS
/// goes through resolvectl when it is installed, otherwise /etc/resolv.conf is
/// replaced and put back.
using System.Text.RegularExpressions;

namespace aldalix.tun.host;

/// <summary>
/// Builds HostChange records for Linux: each public method checks its inputs with HostInput.Require
/// and returns a Do list with a matching Undo list of HostCommand argument vectors. The class never
/// starts a process itself; the only host access here is the fileExists probe for resolvectl.
/// </summary>
public sealed class LinuxHostNetwork(Func<string, bool>? fileExists = null,
        string resolvConf = "/etc/resolv.conf") : IHostNetwork
{
    /// <summary>
    /// File.Exists is the default, and a caller can pass its own predicate so the resolvectl probe
    /// does not depend on the real filesystem.
    /// </summary>
    private readonly Func<string, bool> fileExists = fileExists ?? File.Exists;
    /// <summary>
    /// SetDns edits this path only when resolvectl is not found.
    /// </summary>
    private readonly string resolvConf = resolvConf;

    public string Platform => "linux";

    public HostChange EnableExitNode(HostInterface tun, string subnetCidr, string? uplinkName = null)
    {
        // tun?.Name lets a null interface reach the name check instead of failing on the member
        // access.
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        string subnet = HostInput.Require("subnet", HostInput.IsCidr(subnetCidr), subnetCidr);

        // ip_forward is read into "ipfwd" before it is set to 1, so the {ipfwd} placeholder in the
        // first Undo command writes back the earlier value instead of forcing 0. All the iptables
        // rules carry the same "aldalix-exit" comment, so each -D in Undo matches only the rule
        // that Do added.
        return new HostChange
        {
            Id = "aldalix.exit-node",
            Description = $"exit node for {subnet}",
            Do =
            [
                new HostCommand("sysctl", "-n", "net.ipv4.ip_forward") { CaptureAs = "ipfwd" },
                new HostCommand("sysctl", "-w", "net.ipv4.ip_forward=1"),
                new HostCommand("iptables", "-w", "-t", "nat", "-A", "POSTROUTING",
                                           "-s", subnet, "!", "-o", tunName,
                                           "-m", "comment", "--comment", "aldalix-exit", "-j", "MASQUERADE"),
                new HostCommand("iptables", "-w", "-I", "FORWARD", "1", "-o", tunName,
                                           "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED",
                                           "-m", "comment", "--comment", "aldalix-exit", "-j", "ACCEPT"),
                new HostCommand("iptables", "-w", "-I", "FORWARD", "1", "-i", tunName,
                                           "-m", "comment", "--comment", "aldalix-exit", "-j", "ACCEPT"),
            ],
            Undo =
            [
                new HostCommand("sysctl", "-w", "net.ipv4.ip_forward={ipfwd}") { AllowFailure = true },
                new HostCommand("iptables", "-w", "-t", "nat", "-D", "POSTROUTING",
                                            "-s", subnet, "!", "-o", tunName,
                                            "-m", "comment", "--comment", "aldalix-exit", "-j", "MASQUERADE")
                                            { AllowFailure = true },
                new HostCommand("iptables", "-w", "-D", "FORWARD", "-o", tunName,
                                            "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED",
                                            "-m", "comment", "--comment", "aldalix-exit", "-j", "ACCEPT")
                                            { AllowFailure = true },
                new HostCommand("iptables", "-w", "-D", "FORWARD", "-i", tunName,
                                            "-m", "comment", "--comment", "aldalix-exit", "-j", "ACCEPT")
                                            { AllowFailure = true },
            ],
        };
    }

    /// <summary>
    /// Mirrors EnableExitNode with ip6tables and IPv6 forwarding, and also adjusts accept_ra on the
    /// uplink when a usable uplink name is given.
    /// </summary>
    public HostChange EnableExitNode6(HostInterface tun, string subnetCidr6, string? uplinkName = null)
    {
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        string subnet = HostInput.Require("subnet6", HostInput.IsCidr6(subnetCidr6), subnetCidr6);
        // Uses the same rule comment as the IPv4 exit node, so the two rule sets are told apart
        // only by which table tool owns them.
        const string id = "aldalix-exit";

        List<HostCommand> doI = [];
        List<HostCommand> undoI = [];
        // An uplink name that is empty, fails the pattern (1 to 15 characters from letters,
        // digits, underscore and hyphen) or equals the tunnel name is skipped silently, and the
        // accept_ra steps are left out.
        if (!string.IsNullOrEmpty(uplinkName) && Regex.IsMatch(uplinkName, @"^[A-Za-z0-9_-]{1,15}$")
            && uplinkName != tunName)
        {
            // The current accept_ra value is captured as "ip6ra" so Undo can put it back. Both
            // sysctl calls may fail, for example when the uplink has no IPv6 settings.
            doI.Add(new HostCommand("sysctl", "-n", "net.ipv6.conf." + uplinkName + ".accept_ra")
                                                    { CaptureAs = "ip6ra", AllowFailure = true });
            // Linux ignores router advertisements on an interface once forwarding is on, unless
            // accept_ra is 2. This step comes before forwarding is enabled so the uplink keeps its
            // autoconfigured IPv6 address and default route.
            doI.Add(new HostCommand("sysctl", "-w", "net.ipv6.conf." + uplinkName + ".accept_ra=2")
                                                    { AllowFailure = true });
            undoI.Add(new HostCommand("sysctl", "-w", "net.ipv6.conf." + uplinkName + ".accept_ra={ip6ra}")
                                                    { AllowFailure = true });
        }
        // Unlike the accept_ra steps, the forwarding read and write are not allowed to fail.
        doI.Add(new HostCommand("sysctl", "-n", "net.ipv6.conf.all.forwarding") { CaptureAs = "ip6fwd" });
        doI.Add(new HostCommand("sysctl", "-w", "net.ipv6.conf.all.forwarding=1"));
        undoI.Add(new HostCommand("sysctl", "-w", "net.ipv6.conf.all.forwarding={ip6fwd}") { AllowFailure = true });

        doI.Add(new HostCommand("ip6tables", "-w", "-t", "nat", "-A", "POSTROUTING",
                    "-s", subnet, "!", "-o", tunName, "-m", "comment", "--comment", id, "-j", "MASQUERADE"));
        undoI.Add(new HostCommand("ip6tables", "-w", "-t", "nat", "-D", "POSTROUTING",
                    "-s", subnet, "!", "-o", tunName, "-m", "comment", "--comment", id, "-j", "MASQUERADE")
                    { AllowFailure = true });

        doI.Add(new HostCommand("ip6tables", "-w", "-I", "FORWARD", "1", "-o", tunName,
                    "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED", "-m", "comment", "--comment", id, "-j", "ACCEPT"));
        undoI.Add(new HostCommand("ip6tables", "-w", "-D", "FORWARD", "-o", tunName,
                    "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED", "-m", "comment", "--comment", id, "-j", "ACCEPT")
                    { AllowFailure = true });
        // Both FORWARD rules are inserted at position 1, so this one ends above the conntrack
        // rule: the -i rule sits at 1 and the -o RELATED,ESTABLISHED rule at 2.
        doI.Add(new HostCommand("ip6tables", "-w", "-I", "FORWARD", "1", "-i", tunName,
                    "-m", "comment", "--comment", id, "-j", "ACCEPT"));
        undoI.Add(new HostCommand("ip6tables", "-w", "-D", "FORWARD", "-i", tunName,
                    "-m", "comment", "--comment", id, "-j", "ACCEPT") { AllowFailure = true });

        return new HostChange
        {
            Id = "aldalix.exit-node6", Description = "IPv6 exit node for " + subnet, Do = doI, Undo = undoI,
        };
    }

    /// <summary>
    /// Routes every IPv4 destination, and IPv6 as well when blockIpv6 is set, into the tunnel. Host
    /// bypasses stay on their physical interfaces through /32 routes.
    /// </summary>
    public HostChange FullTunnel(HostInterface tun, IReadOnlyList<HostBypass> bypass, bool blockIpv6)
    {
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);

        List<HostCommand> doI = [];
        List<HostCommand> undoI = [];
        // Bypass routes go in first, so the control plane stays reachable while the tunnel routes appear.
        foreach (HostBypass item in bypass ?? [])
        {
            // A null bypass list is treated as empty. Each item gets its Undo added at the same
            // index as its Do.
            var (viaDo, viaUndo) = BypassCommands(item);
            doI.Add(viaDo);
            undoI.Add(viaUndo);
        }
        // Two /1 routes are more specific than the default route, so they take
        // over all traffic without replacing it.
        foreach (string prefix in new[] { "0.0.0.0/1", "128.0.0.0/1" })
        {
            doI.Add(new HostCommand("ip", "route", "add", prefix, "dev", tunName, "metric", "1"));
            undoI.Add(new HostCommand("ip", "route", "del", prefix, "dev", tunName) { AllowFailure = true });
        }
        if (blockIpv6)
        {
            // The IPv6 halves are allowed to fail, so a tunnel without IPv6 routing does not stop
            // the change.
            foreach (string prefix in new[] { "::/1", "8000::/1" })
            {
                doI.Add(new HostCommand("ip", "-6", "route", "add", prefix, "dev", tunName, "metric", "1")
                                                { AllowFailure = true });
                undoI.Add(new HostCommand("ip", "-6", "route", "del", prefix, "dev", tunName) { AllowFailure = true });
            }
        }

        return new HostChange
        {
            Id = "aldalix.full-tunnel", Description = "all traffic through the tunnel", Do = doI, Undo = undoI,
        };
    }

    /// <summary>
    /// Validation happens inside BypassCommands, so the Id is built only from a destination that
    /// already passed the IPv4 check.
    /// </summary>
    public HostChange Bypass(HostBypass bypass)
    {
        var (doI, undoI) = BypassCommands(bypass);
        return new HostChange
        {
            Id = "aldalix.bypass." + bypass.Destination,
            Description = $"{bypass.Destination} stays on the physical network",
            Do = [doI], Undo = [undoI],
        };
    }

    /// <summary>
    /// Inserts at position 1 of ALDALIX-LOCKDOWN so the ACCEPT comes before the chain's final
    /// REJECT. The chain must already exist from Lockdown, or iptables rejects the insert.
    /// </summary>
    public HostChange LockdownAllow(HostBypass bypass)
    {
        // Only IPv4 destinations are accepted, and each one is widened to a single-host /32.
        string host = HostInput.Require("lockdown destination",
            HostInput.IsIPv4(bypass?.Destination), bypass?.Destination) + "/32";
        return new HostChange
        {
            Id = "aldalix.lockdown.allow." + bypass.Destination,
            Description = $"{bypass.Destination} may be reached outside the tunnel",
            Do = [new HostCommand("iptables", "-w", "-I", "ALDALIX-LOCKDOWN", "1", "-d", host, "-j", "ACCEPT")],
            Undo = [new HostCommand("iptables", "-w", "-D", "ALDALIX-LOCKDOWN", "-d", host, "-j", "ACCEPT") { AllowFailure = true }],
        };
    }


    private static (HostCommand Do, HostCommand Undo) BypassCommands(HostBypass item)
    {
        string destination = HostInput.Require("bypass destination",
            HostInput.IsIPv4(item.Destination), item.Destination) + "/32";
        string ifname = HostInput.Require("bypass interface", HostInput.IsInterfaceName(item.Interface?.Name),
                                          item.Interface?.Name);

        // "replace" succeeds whether or not a route to that host already exists, so a repeated
        // bypass does not fail where "add" would.
        List<string> viaDo = ["route", "replace", destination];
        List<string> viaUndo = ["route", "del", destination];
        // Without a gateway the route is on-link through the interface alone, and Undo matches it
        // the same way.
        if (!string.IsNullOrEmpty(item.Gateway))
        {
            string gateway = HostInput.Require("bypass gateway", HostInput.IsIPv4(item.Gateway), item.Gateway);
            viaDo.AddRange(["via", gateway]);
            viaUndo.AddRange(["via", gateway]);
        }
        viaDo.AddRange(["dev", ifname]);
        viaUndo.AddRange(["dev", ifname]);

        // Only the delete may fail. A failed route replace on Do is not tolerated.
        return (new HostCommand("ip", [.. viaDo]),
                new HostCommand("ip", [.. viaUndo]) { AllowFailure = true });
    }

    /// <summary>
    /// The first branch writes resolv.conf directly. The second branch hands the servers to
    /// systemd-resolved on the tunnel link, keeping the order in which they were given.
    /// </summary>
    public HostChange SetDns(HostInterface tun, IReadOnlyList<string> servers)
    {
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        // A null list counts as empty, and each entry must be an IPv4 address.
        List<string> ordered = (servers ?? Array.Empty<string>())
                               .Select(c => HostInput.Require("dns server", HostInput.IsIPv4(c), c))
                               .ToList();
        // An empty list after validation is rejected, since neither branch can configure DNS
        // without a server.
        if (ordered.Count == 0) throw new ArgumentException("at least one DNS server is needed");

        if (!HasResolvectl())
        {
            return new HostChange
            {
                Id = "aldalix.dns",
                Description = $"DNS {string.Join(",", ordered)} ({resolvConf})",
                Do =
                [
                    new HostCommand("cat", resolvConf) { CaptureAs = "resolvconf" },
                    new HostCommand("tee", resolvConf)
                    {
                        Stdin = "# written by Aldalix while the VPN is on; the previous content is put back when it stops\n"
                              + string.Concat(ordered.Select(c => "nameserver " + c + "\n")),
                    },
                ],
                Undo = [new HostCommand("tee", resolvConf) { Stdin = "{resolvconf}\n" }],
            };
        }

        // The routing-only domain "~." together with default-route yes makes this link the one
        // systemd-resolved uses for every name. Only the first two commands are required to
        // succeed.
        return new HostChange
        {
            Id = "aldalix.dns",
            Description = "DNS " + string.Join(",", ordered),
            Do =
            [
                new HostCommand("resolvectl", ["dns", tunName, .. ordered]),
                new HostCommand("resolvectl", "domain", tunName, "~."),
                new HostCommand("resolvectl", "default-route", tunName, "yes") { AllowFailure = true },
                new HostCommand("resolvectl", "flush-caches") { AllowFailure = true },
            ],
            Undo = [new HostCommand("resolvectl", "revert", tunName) { AllowFailure = true }],
        };
    }

    /// <summary>
    /// The probe looks in three fixed locations and does not search PATH.
    /// </summary>
    private bool HasResolvectl() =>
        fileExists("/usr/bin/resolvectl") || fileExists("/bin/resolvectl") || fileExists("/usr/sbin/resolvectl");

    /// <summary>
    /// Shares the Id "aldalix.dns" with SetDns, and both undo with revert, which clears every DNS
    /// setting on the tunnel link, so undoing either removes both on the same tunnel.
    /// </summary>
    public HostChange SplitDns(HostInterface tun, string server, string zone)
    {
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        string dns = HostInput.Require("dns server", HostInput.IsIPv4(server), server);
        string label = HostInput.Require("dns zone", HostInput.IsDnsLabel(zone), zone);

        // The same three-path probe as HasResolvectl. When it fails, the Do commands are still
        // filled in, but the change carries an Unsupported reason.
        bool resolvectl = fileExists("/usr/bin/resolvectl") || fileExists("/bin/resolvectl")
                          || fileExists("/usr/sbin/resolvectl");
        // Without resolvectl there is no way to send single names to another
        // server, so the change is reported rather than silently ignored.
        return new HostChange
        {
            Id = "aldalix.dns",
            Description = $"names under .{label} go to {dns}",
            Unsupported = resolvectl ? null : "resolvectl (systemd-resolved) is not available, DNS cannot be routed per domain",
            Do =
            [
                new HostCommand("resolvectl", "dns", tunName, dns),
                new HostCommand("resolvectl", "domain", tunName, "~" + label),
                new HostCommand("resolvectl", "default-route", tunName, "no") { AllowFailure = true },
                new HostCommand("resolvectl", "flush-caches") { AllowFailure = true },
            ],
            Undo = [new HostCommand("resolvectl", "revert", tunName) { AllowFailure = true }],
        };
    }

    /// <summary>
    /// Builds one ALDALIX-LOCKDOWN chain for IPv4 and one for IPv6, each ending in REJECT and
    /// hooked first into OUTPUT. LAN and DHCP exceptions exist only on the IPv4 side.
    /// </summary>
    public HostChange Lockdown(LockdownRequest request)
    {
        string tunName = HostInput.Require("tun", HostInput.IsInterfaceName(request?.Tun?.Name), request?.Tun?.Name);

        List<HostCommand> doI = [];
        List<HostCommand> undoI = [];
        foreach (string command in new[] { "iptables", "ip6tables" })
        {
            // On IPv6 the chain holds only the loopback, tunnel and optional uid rules before
            // REJECT.
            bool v6 = command == "ip6tables";
            // The chain may be left over from an earlier run, so creating it may fail.
            doI.Add(new HostCommand(command, "-w", "-N", "ALDALIX-LOCKDOWN") { AllowFailure = true });

            // Flushing empties any rules left in an existing chain, so appends always rebuild it
            // from scratch in this order.
            doI.Add(new HostCommand(command, "-w", "-F", "ALDALIX-LOCKDOWN"));
            // The loopback interface keeps local services reachable.
            doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN", "-o", "lo", "-j", "ACCEPT"));
            // Everything that goes through the tunnel may pass, and the given
            // user may reach the network directly so the tunnel can be brought up.
            doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN", "-o", tunName, "-j", "ACCEPT"));
            // The owner match lets every outgoing packet from that uid bypass the lockdown.
            if (request.Uid.HasValue)
            {
                doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN",
                                        "-m", "owner", "--uid-owner", request.Uid.Value.ToString(), "-j", "ACCEPT"));
            }
            // On IPv4, DHCP always passes, and the private ranges only when the LAN is allowed.
            if (!v6)
            {
                // UDP destination port 67 is the DHCP server port, so the host can still get or
                // renew an address.
                doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN", "-p", "udp", "--dport", "67", "-j", "ACCEPT"));
                if (request.AllowLan)
                {
                    // These are the three RFC 1918 private ranges plus IPv4 link-local.
                    foreach (string cidr in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16" })
                        doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN", "-d", cidr, "-j", "ACCEPT"));
                }
            }
            // The final REJECT catches anything not accepted above, so any exception has to be
            // inserted ahead of it, as LockdownAllow does.
            doI.Add(new HostCommand(command, "-w", "-A", "ALDALIX-LOCKDOWN", "-j", "REJECT"));
            // The jump is deleted before it is inserted at position 1, so a repeated Lockdown
            // leaves one jump in OUTPUT instead of stacking copies.
            doI.Add(new HostCommand(command, "-w", "-D", "OUTPUT", "-j", "ALDALIX-LOCKDOWN") { AllowFailure = true });
            doI.Add(new HostCommand(command, "-w", "-I", "OUTPUT", "1", "-j", "ALDALIX-LOCKDOWN"));

            // All three Undo steps for each tool are allowed to fail, listed as delete chain,
            // flush chain, then remove the OUTPUT jump.
            undoI.Add(new HostCommand(command, "-w", "-X", "ALDALIX-LOCKDOWN") { AllowFailure = true });
            undoI.Add(new HostCommand(command, "-w", "-F", "ALDALIX-LOCKDOWN") { AllowFailure = true });
            undoI.Add(new HostCommand(command, "-w", "-D", "OUTPUT", "-j", "ALDALIX-LOCKDOWN") { AllowFailure = true });
        }

        return new HostChange
        {
            Id = "aldalix.lockdown", Description = "only the tunnel may reach the network", Do = doI, Undo = undoI,
        };
    }
}
