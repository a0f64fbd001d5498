/*
 * Binds and rebinds LiteNetLib managers to the local address chosen for a relay, under a
 * per-manager lock so that concurrent Start and Reroute calls cannot both bind. Start returns
 * whether the manager is running, and Reroute either drops the peers or restarts the manager on
 * the current binding.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LiteNetLib;
using WelleLia.Diagnostics;
using WelleLia.Models;
using WelleLia.Networking;

namespace WelleLia.Connections;

internal static class KcpRelayBinding
{
    /// <summary>
    /// ConditionalWeakTable keeps one lock object per manager without keeping the manager alive.
    /// </summary>
    private static readonly ConditionalWeakTable<NetManager, object> gates = new();

    private static object Gate(NetManager manager) => gates.GetValue(manager, static _ => new());

    internal static bool Start(NetManager manager, ClientRelayPort tunnel, CancellationToken token = default)
    {
        lock (Gate(manager))
        {
            if (token.IsCancellationRequested)
                return false;
            if (manager.IsRunning)
                return true;

            bool started;
            try
            {
                // A bind that throws IOException counts as not started instead of propagating.
                started = StartBound(manager, tunnel);
            }
            catch (IOException)
            {
                return false;
            }

            // Never leave a manager bound after its owning relay has stopped.
            if (started && token.IsCancellationRequested)
            {
                manager.Stop();
                return false;
            }
            return started;
        }
    }

    private static bool StartBound(NetManager manager, ClientRelayPort tunnel)
    {
        // With a KCP host override no source binding is looked up, and the manager binds its
        // default wildcard sockets.
        var selected = tunnel.ConnectionInfo.KcpHostOverride == null
            ? MySocket.GetServerBinding(tunnel)
            : null;

        if (selected is null)
        {
            manager.IPv6Enabled = true;
            return manager.Start();
        }

        if (selected.AddressFamily == AddressFamily.InterNetwork)
        {
            manager.IPv6Enabled = false;
            // An IPv4 source is bound for IPv4, with IPv6 disabled.
            return manager.Start(selected.Address, IPAddress.IPv6Any, 0);
        }

        // No wildcard fallback; otherwise a disappeared source address could black hole.
        if (!CanBind(selected.Address)) return false;
        // An IPv6 source is probed with CanBind first, then bound for IPv6 alongside the IPv4
        // loopback.
        manager.IPv6Enabled = true;
        return manager.Start(IPAddress.Loopback, selected.Address, 0);
    }

    /// <summary>
    /// Probes by binding a throwaway UDP socket to an ephemeral port on the address; the socket is
    /// closed at once.
    /// </summary>
    internal static bool CanBind(IPAddress address)
    {
        try
        {
            using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(address, 0));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    internal static void Reroute(NetManager manager, ClientRelayPort tunnel, CancellationToken token)
    {
        lock (Gate(manager))
        {
            // With no server address family known, the peers are dropped while the manager keeps
            // its current binding.
            if (!MySocket.GetServerFamily(tunnel).HasValue)
            {
                manager.DisconnectAll();
                return;
            }

            manager.Stop();
            // Start takes the same lock again; C# locks are reentrant, so this nested call does
            // not deadlock.
            Start(manager, tunnel, token);
        }
    }
}
