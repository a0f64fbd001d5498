/*
 * Builds the Mac's network changes as HostChange command lists for routes, pf anchors and DNS;
 * nothing here runs them except ListNetworkServices, which calls networksetup itself. The caller
 * is expected to pass the list ListNetworkServices returns into the constructor, because SetDns
 * works on that list. Each Do list is paired with an Undo list that names values captured during
 * Do, such as the forwarding setting, the pf enable token and each service's previous DNS servers,
 * in braces. Input from the caller passes through HostInput.Require before it reaches any command
 * text.
 */
using System.Diagnostics;

namespace aldalix.tun.host;

/// <summary>How a Mac changes its network: routes, pf rules, and DNS on every network service this
/// Mac knows.</summary>
public sealed class MacHostNetwork(IReadOnlyList<string>? networkServices = null) : IHostNetwork
{
    public string Platform => "macos";
    public const string ExitAnchor = "com.apple/aldalix.exit";
    public const string LockdownAnchor = "com.apple/aldalix.lockdown";
    /// <summary>
    /// Must match the table name written literally in the PfMac ruleset, or LockdownAllow would
    /// fill a table that no rule consults.
    /// </summary>
    const string AllowTable = "aldalix_allow";
    /// <summary>
    /// A null list becomes empty, so SetDns reports Unsupported rather than failing.
    /// </summary>
    readonly IReadOnlyList<string> networkServices = networkServices ?? [];

    /// <summary>What networksetup prints: one service per line, preceded by an explanation.</summary>
    public static IReadOnlyList<string> ParseNetworkServices(string output)
    {
        var services = new List<string>();
        foreach (var raw in (output ?? string.Empty).Split('\n'))
        {
            // For example, "Wi-Fi\r" becomes "Wi-Fi", so output with Windows-style line endings
            // still matches service names.
            var line = raw.Trim('\r', ' ', '\t');
            // Lines starting with an asterisk are dropped along with the header sentence, so those
            // services never get DNS set; over-long lines and lines with control characters are
            // dropped too.
            if (line.Length == 0 || line.Length > 128 || line.StartsWith('*')
                || line.StartsWith("An asterisk", StringComparison.Ordinal)
                || line.Any(char.IsControl)) continue;
            services.Add(line);
        }

        return services;
    }

    /// <summary>The Mac's network services, so DNS can follow the network in use.</summary>
    public static IReadOnlyList<string> ListNetworkServices()
    {
        try
        {
            var start = new ProcessStartInfo("networksetup", "-listallnetworkservices")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true,
            };
            using var process = Process.Start(start);
            if (process is null) return [];
            // Stdout is read before the wait, so a full output pipe cannot stall networksetup
            // while this thread waits for it to exit.
            var read = process.StandardOutput.ReadToEndAsync();
            // After 5000 ms the process is killed and no services are returned, so a hung
            // networksetup cannot block the caller.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch (Exception) { /* Already gone or not killable */ }
                return [];
            }

            return ParseNetworkServices(read.GetAwaiter().GetResult());
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            return [];
        }
    }

    // Loopback and the tunnel pass by interface; everything else is blocked unless a rule below
    // or the allow table lets it out.
    const string PfMac =
        "table <aldalix_allow> persist\n" +
        "pass out quick on lo0 all\n" +
        "pass out quick on {tun} all\n" +
        // DHCP must not wait behind the tunnel: bootp's own port pair.
        "pass out quick inet proto udp from any port 68 to any port 67\n" +
        // Private networks outside the tunnel, so local services stay reachable.
        "{lan}" +
        "pass out quick to <aldalix_allow>\n" +
        "block drop out all\n";

    public HostChange EnableExitNode(HostInterface tun, string subnetCidr, string? uplinkName = null)
    {
        var tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        var subnet = HostInput.Require("subnet", HostInput.IsCidr(subnetCidr), subnetCidr);
        var uplink = HostInput.Require("uplink", HostInput.IsInterfaceName(uplinkName), uplinkName);
        var ruleset = $"nat on {uplink} from {subnet} to any -> ({uplink})\n"
            + $"pass in on {tunName} all\n"
            + $"pass out on {uplink} all\n";
        // Do reads the current forwarding value first, so Undo can restore that value through
        // {ipfwd} instead of forcing it to 0.
        return new HostChange
        {
            Id = "aldalix.exit-node",
            Description = $"exit node for {subnet}",
            Do =
            [
                new HostCommand("sysctl", "-n", "net.inet.ip.forwarding") { CaptureAs = "ipfwd" },
                new HostCommand("sysctl", "-w", "net.inet.ip.forwarding=1"),
                new HostCommand("pfctl", "-a", ExitAnchor, "-f", "-") { Stdin = ruleset },
                PfEnable(),
            ],
            Undo =
            [
                new HostCommand("sysctl", "-w", "net.inet.ip.forwarding={ipfwd}") { AllowFailure = true },
                new HostCommand("pfctl", "-a", ExitAnchor, "-F", "all") { AllowFailure = true },
                PfRelease(),
            ],
        };
    }

    /// <summary>
    /// AllowFailure keeps Do going when pfctl -E fails; 2&gt;&amp;1 folds the token line into the
    /// captured output.
    /// </summary>
    static HostCommand PfEnable() => new("sh", "-c", "pfctl -E 2>&1")
    {
        // pfctl prints "Token : 123" on stderr; the caller needs it to hand pf back later.
        CaptureAs = "pftoken", AllowFailure = true,
    };

    static HostCommand PfRelease()
    {
        // sed pulls the digits after "Token :" from the captured text, and pfctl -X runs only when
        // a number was found, so an empty or failed capture releases nothing.
        const string Script = "t=$(printf '%s' \"$ALDALIX_PF\" | sed -n 's/.*Token : *\\([0-9][0-9]*\\).*/\\1/p'); "
            + "[ -n \"$t\" ] && pfctl -X \"$t\"";
        // The captured text reaches the script through an environment variable rather than being
        // spliced into the script, so it is handled as data and not as shell code.
        return new HostCommand("sh", "-c", Script)
        {
            Environment = new Dictionary<string, string> { ["ALDALIX_PF"] = "{pftoken}" },
            AllowFailure = true,
        };
    }

    public HostChange FullTunnel(HostInterface tun, IReadOnlyList<HostBypass> bypass, bool blockIpv6)
    {
        var tunName = HostInput.Require("tun", HostInput.IsInterfaceName(tun?.Name), tun?.Name);
        var doSteps = new List<HostCommand>();
        var undoSteps = new List<HostCommand>();
        foreach (var item in bypass ?? [])
        {
            // Bypass host routes go in before the tunnel routes, so their destinations already
            // point at the physical network when the catch-all routes appear.
            var (add, remove) = BypassCommands(item);
            doSteps.Add(add);
            undoSteps.Add(remove);          // Every bypass is undone.
        }

        foreach (var half in new[] { "0.0.0.0/1", "128.0.0.0/1" })
        {
            doSteps.Add(new("route", "-n", "add", "-net", half, "-interface", tunName));
            undoSteps.Add(new("route", "-n", "delete", "-net", half, "-interface", tunName) { AllowFailure = true });
        }

        if (blockIpv6)
        {
            // IPv6 gets the same split onto the tunnel only when blockIpv6 is set; failures are
            // tolerated here, unlike the IPv4 adds.
            foreach (var half in new[] { "::/1", "8000::/1" })
            {
                doSteps.Add(new("route", "-n", "add", "-inet6", half, "-interface", tunName)
                {
                    AllowFailure = true,
                });
                undoSteps.Add(new("route", "-n", "delete", "-inet6", half, "-interface", tunName)
                {
                    AllowFailure = true,
                });
            }
        }

        return new HostChange { Id = "aldalix.full-tunnel", Description = "all traffic through the tunnel", Do = doSteps, Undo = undoSteps };
    }

    public HostChange Bypass(HostBypass bypass)
    {
        var (add, remove) = BypassCommands(bypass);
        return new HostChange
        {
            Id = $"aldalix.bypass.{bypass.Destination}", Description = $"{bypass.Destination} stays on the physical network",
            Do = [add], Undo = [remove],
        };
    }

    static (HostCommand Add, HostCommand Remove) BypassCommands(HostBypass item)
    {
        var destination = HostInput.Require("bypass destination", HostInput.IsIPv4(item.Destination), item.Destination);
        // With no gateway the host route points at the interface itself; with one, the route goes
        // through that gateway's IPv4 address.
        if (string.IsNullOrEmpty(item.Gateway))
        {
            var interfaceName = HostInput.Require(
                "bypass interface", HostInput.IsInterfaceName(item.Interface?.Name), item.Interface?.Name);
            // The removal omits the interface, so it deletes the host route for the destination
            // whatever it currently points at.
            return (new HostCommand("route", "-n", "add", "-host", destination, "-interface", interfaceName) { AllowFailure = true },
                new HostCommand("route", "-n", "delete", "-host", destination) { AllowFailure = true });
        }

        var gateway = HostInput.Require("bypass gateway", HostInput.IsIPv4(item.Gateway), item.Gateway);
        return (new HostCommand("route", "-n", "add", "-host", destination, gateway) { AllowFailure = true },
            new HostCommand("route", "-n", "delete", "-host", destination, gateway) { AllowFailure = true });
    }

    public HostChange SetDns(HostInterface tun, IReadOnlyList<string> servers)
    {
        var chosen = (servers ?? []).Select(server =>
            HostInput.Require("dns server", HostInput.IsIPv4(server), server)).ToList();
        if (chosen.Count == 0) throw new ArgumentException("at least one DNS server is needed");
        // With no known services the change carries no commands, only the reason in Unsupported.
        if (networkServices.Count == 0)
            return new HostChange { Id = "aldalix.dns", Unsupported = "no network service is known to set DNS on" };
        var doSteps = new List<HostCommand>();
        var undoSteps = new List<HostCommand>();
        var index = 0;
        foreach (var service in networkServices)
        {
            // Each service gets its own capture name, dns0, dns1 and so on, so every Undo restores
            // that service's own previous servers.
            var capture = $"dns{index++}";
            doSteps.Add(new HostCommand("networksetup", "-getdnsservers", service) { CaptureAs = capture, AllowFailure = true });
            doSteps.Add(new HostCommand("networksetup", ["-setdnsservers", service, .. chosen]));
            // "There aren't any DNS Servers set on Wi-Fi." is what networksetup prints when there
            // were none, so the command's own error text stands in for an Auto detail.
            undoSteps.Add(new HostCommand("sh", "-c",
                "set -f; case \"$ALDALIX_PREV\" in \"There aren't any\"*|\"\") networksetup -setdnsservers \"$ALDALIX_SVC\" Empty;; "
                + "*) networksetup -setdnsservers \"$ALDALIX_SVC\" $ALDALIX_PREV;; esac")
            {
                Environment = new Dictionary<string, string> { ["ALDALIX_SVC"] = service, ["ALDALIX_PREV"] = "{" + capture + "}" },
                AllowFailure = true,
            });
        }
        return new HostChange { Id = "aldalix.dns", Description = "DNS " + string.Join(",", chosen), Do = doSteps, Undo = undoSteps };
    }

    public HostChange SplitDns(HostInterface tun, string server, string zone)
    {
        var safeServer = HostInput.Require("dns server", HostInput.IsIPv4(server), server);
        var safeZone = HostInput.Require("dns zone", HostInput.IsDnsLabel(zone), zone);
        // A zone such as corp becomes /etc/resolver/corp, a file that tells the macOS resolver to
        // send names under that zone to the given nameserver.
        var file = "/etc/resolver/" + safeZone;
        return new HostChange
        {
            Id = "aldalix.dns", Description = $"names under .{safeZone} go to {safeServer}",
            Do = [new("mkdir", "-p", "/etc/resolver"), new("tee", file) { Stdin = $"nameserver {safeServer}\n" }],
            Undo = [new("rm", "-f", file) { AllowFailure = true }],
        };
    }

    public HostChange Lockdown(LockdownRequest request)
    {
        var tunName = HostInput.Require("tun", HostInput.IsInterfaceName(request?.Tun?.Name), request?.Tun?.Name);
        // Filling {lan} with an empty string leaves private ranges to the final block rule;
        // because every pass rule is quick, the first match wins, so the order of lines in PfMac
        // matters.
        var ruleset = PfMac.Replace("{tun}", tunName)
            .Replace("{lan}", request!.AllowLan
                ? "pass out quick to { 10.0.0.0/8 172.16.0.0/12 192.168.0.0/16 169.254.0.0/16 }\n"
                : string.Empty);
        return new HostChange
        {
            Id = "aldalix.lockdown", Description = "only the tunnel may reach the network",
            Do = [new HostCommand("pfctl", "-a", LockdownAnchor, "-f", "-") { Stdin = ruleset }, PfEnable()],
            Undo = [new HostCommand("pfctl", "-a", LockdownAnchor, "-F", "all") { AllowFailure = true }, PfRelease()],
        };
    }

    public HostChange LockdownAllow(HostBypass bypass)
    {
        var destination = HostInput.Require("lockdown destination", HostInput.IsIPv4(bypass?.Destination), bypass?.Destination);
        // The destination is part of the Id, so each allowed address is its own change that can be
        // undone without touching the others in the table.
        return new HostChange
        {
            Id = "aldalix.lockdown.allow." + destination,
            Description = $"{destination} may be reached outside the tunnel",
            Do = [new HostCommand("pfctl", "-a", LockdownAnchor, "-t", AllowTable, "-T", "add", destination)],
            Undo = [new HostCommand("pfctl", "-a", LockdownAnchor, "-t", AllowTable, "-T", "delete", destination) { AllowFailure = true }],
        };
    }
}
