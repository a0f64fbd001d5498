using WelleLia.Services;
using WelleLia.StaticContent;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace WelleLia.Helpers;

/// <summary>
/// Guards per-tunnel --net/--ip bindings. Only egress bindings are mirrored into
/// StaticValues.tunnelsNetwork.
/// </summary>
public class ArgumentHelper
{
    // A broken binding is rechecked at most this often; a network change marks every
    // binding stale and forces a check on its next use.
    private const long RecheckMilliseconds = 5_000;

    // Guard entries are keyed by tunnel id, not by process-wide flags: many tunnels may be
    // bound, renumbered or missing independently, and clearing one must not change another.
    private static readonly ConcurrentDictionary<Guid, TunnelNetwork> tunnels = new();

    static ArgumentHelper()
    {
        NetworkChangeMonitor.NetworkChanged += _ =>
        {
            // Only mark bindings stale; the next consumer pays for the lookup.
            foreach (var tunnel in tunnels.Values)
                tunnel.Stale = true;
        };
    }

    /// <returns>Null when no --net/--ip is given or the argument pins a bindable interface/IP;
    /// otherwise a human readable explanation that a caller should surface when a connection
    /// is refused, so the user hears about a bad --net/--ip instead of seeing mysterious failed access.</returns>
    public static string SetArgumentsForTunnel(Guid id, string arguments, bool egress = true)
    {
        // Keys match case-insensitively, and a repeated key keeps its last value.
        var parsedArgs = ArgParser.Parse(arguments ?? string.Empty);
        parsedArgs.TryGetValue("--net", out var net);
        parsedArgs.TryGetValue("--ip", out var ip);

        // The old binding is always dropped first, so bad or missing arguments leave the tunnel
        // unbound rather than on its previous interface.
        Clear(id);

        if (string.IsNullOrWhiteSpace(net) || string.IsNullOrWhiteSpace(ip))
        {
            if (string.IsNullOrWhiteSpace(net) && string.IsNullOrWhiteSpace(ip))
                return null;

            // One without the other binds nothing.
            Diagnostics.AppLog.Warning("ArgumentHelper",
                $"Tunnel {id}: --net and --ip must be given together; the tunnel uses the default network.");
            return "--net and --ip must be given together; the tunnel uses the default network.";
        }

        // An unparsable --ip still registers the tunnel with a null Address, so lookups report a
        // problem instead of returning false.
        var network = new TunnelNetwork(net.Trim(), IPAddress.TryParse(ip.Trim(), out var parsed) ? parsed : null,
            egress);
        tunnels[id] = network;
        // force checks even a fresh entry and applies routing for the new binding.
        Resolve(id, network, force: true);

        return network.Problem;
    }

    /// <returns>False when the tunnel was configured without --net/--ip.</returns>
    internal static bool TryGetServerBinding(Guid id, out IPEndPoint endpoint, out string problem)
    {
        endpoint = null;
        problem = null;
        if (!tunnels.TryGetValue(id, out var network))
            return false;

        Resolve(id, network, force: false);
        problem = network.Problem;
        // A binding with a problem yields no endpoint; the true return still says the tunnel was
        // configured.
        endpoint = problem is null ? network.Endpoint : null;
        return true;
    }

    /// <summary>The binding problem for a tunnel, or null when it is healthy or unset.</summary>
    internal static string CurrentProblem(Guid id)
    {
        if (!tunnels.TryGetValue(id, out var network))
            return null;

        Resolve(id, network, force: false);
        return network.Problem;
    }

    /// <summary>Re-check a tunnel's binding when it is stale or its recheck time has come.</summary>
    internal static void RefreshIfStale(Guid id)
    {
        if (tunnels.TryGetValue(id, out var network))
            Resolve(id, network, force: false);
    }

    /// <summary>Drop everything the guard knows about a tunnel.</summary>
    public static void RemoveTunnel(Guid id)
    {
        tunnels.TryRemove(id, out _);
        StaticValues.tunnelsNetwork.TryRemove(id, out _);
    }

    public static void ClearAll()
    {
        tunnels.Clear();
        StaticValues.tunnelsNetwork.Clear();
    }

    private static void Clear(Guid id)
    {
        // Only egress bindings were mirrored, so only they are removed from the shared table.
        if (tunnels.TryRemove(id, out var removed) && removed.Egress)
            StaticValues.tunnelsNetwork.TryRemove(id, out _);
    }

    private static void Resolve(Guid id, TunnelNetwork network, bool force)
    {
        // An unlocked check comes first, so the lock is taken only when a recheck is due.
        if (!force && !NeedsCheck(network))
            return;

        lock (network)
        {
            // Test again under the lock, because another thread may have just finished the same
            // check.
            if (!force && !NeedsCheck(network))
                return;

            // Cleared before the lookup, so a network change during the lookup sets it again and
            // is not lost. Threads arriving meanwhile see the entry as fresh and skip.
            network.Stale = false;
            // TickCount64 counts milliseconds. A failing binding checked at 100000 is retried no
            // earlier than 105000.
            network.NextCheck = Environment.TickCount64 + RecheckMilliseconds;

            NetworkInterface networkInterface = null;
            string problem;
            if (network.Address is null)
                problem = "The --ip value is not an IP address.";
            else
                networkInterface = NetworkSelection.Find(network.Name, network.Address, out problem);

            if (networkInterface is not null && (force || network.Problem is not null))
                // Routing is only touched for a new binding or one that is healthy again.
                LinuxPolicyRouting.Ensure(networkInterface, network.Address);

            // Overwrite the entry only while this exact binding is still current, so a check
            // that ran concurrently with re-configuring or removing the tunnel cannot put a
            // stale result back under the same id.
            if (network.Egress && tunnels.TryGetValue(id, out var current) && ReferenceEquals(current, network))
                StaticValues.tunnelsNetwork[id] = new(networkInterface,
                    networkInterface is null ? null : network.Endpoint, DateTime.UtcNow);

            // Logging happens only on a change of state, so a binding that keeps failing logs
            // once, not every five seconds.
            if (problem == network.Problem)
                return;

            network.Problem = problem;
            if (problem is not null)
            {
                var message = $"Tunnel {id}: {problem} Its connections stay closed until --net {network.Name} --ip {network.Address} is available.";
                Diagnostics.AppLog.Warning("ArgumentHelper", message);
                Networking.ProxyDiagnostics.Write(message);
            }
            else
            {
                Diagnostics.AppLog.Information("ArgumentHelper",
                    $"Tunnel {id}: --net {network.Name} --ip {network.Address} is available again.");
            }
        }
    }

    /// <summary>
    /// A healthy binding is rechecked only after a network change; a broken one is also rechecked
    /// every RecheckMilliseconds.
    /// </summary>
    private static bool NeedsCheck(TunnelNetwork network) =>
        network.Stale || (network.Problem is not null
                          && Environment.TickCount64 >= Interlocked.Read(ref network.NextCheck));

    /// <summary>One tunnel's network argument.</summary>
    private sealed class TunnelNetwork
    {
        public readonly string Name;
        public readonly IPAddress Address;
        public readonly bool Egress;
        /// <summary>
        /// Port 0 lets the system pick the local port.
        /// </summary>
        public readonly IPEndPoint Endpoint;
        public string Problem;
        public long NextCheck;
        /// <summary>
        /// volatile because the network-change handler sets it without the lock.
        /// </summary>
        public volatile bool Stale;

        public TunnelNetwork(string name, IPAddress address, bool egress)
        {
            Name = name;
            Address = address;
            Egress = egress;
            Endpoint = address is null ? null : new IPEndPoint(address, 0);
        }
    }
}
