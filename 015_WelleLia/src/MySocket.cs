using System.Net;
using System.Net.Sockets;
using WelleLia.Helpers;
using WelleLia.Models;
using WelleLia.StaticContent;

// In the global namespace: callers in WelleLia.* and in VlessServer.* use it without a using.
/// <summary>
/// Makes the client's sockets with the right source binding: the global --net/--ip binding for
/// relay connections, a tunnel's own binding for its egress, none for local services.
/// </summary>
public static class MySocket
{
    public static Socket GetSocket() => Bound(StaticValues.globalLocalIp, null);

    public static Socket GetSocket(Guid tunnelId) => Bound(Egress(tunnelId), null);

    public static Socket GetSocket(Guid tunnelId, AddressFamily addressFamily) => Bound(Egress(tunnelId), addressFamily);

    /// <summary>A socket for the relay server of a tunnel, bound to the server-side source if one is pinned.</summary>
    public static Socket GetServerSocket(ClientRelayPort clientRelayPort, AddressFamily addressFamily)
        => Bound(GetServerBinding(clientRelayPort), addressFamily);

    /// <summary>The source address relay connections use, or null when none is pinned.</summary>
    public static IPEndPoint? GetServerBinding(ClientRelayPort clientRelayPort)
    {
        if (RelayUsesEgress(clientRelayPort)) return Egress(clientRelayPort.UserDomainGuidId);
        return StaticValues.globalLocalIp;
    }

    public static AddressFamily? GetServerFamily(ClientRelayPort clientRelayPort) => GetServerBinding(clientRelayPort)?.AddressFamily;

    public static UdpClient GetServerUdpClient(ClientRelayPort clientRelayPort, AddressFamily addressFamily)
        => Udp(GetServerBinding(clientRelayPort), addressFamily);

    public static UdpClient GetUdpClient(Guid? tunnelId) => Udp(tunnelId is { } id ? Egress(id) : StaticValues.globalLocalIp, null);

    public static UdpClient GetUdpClient(Guid? tunnelId, AddressFamily addressFamily)
        => Udp(tunnelId is { } id ? Egress(id) : StaticValues.globalLocalIp, addressFamily);

    public static TcpClient GetTcpClient() => new TcpClient { Client = GetSocket(), NoDelay = true };

    public static TcpClient GetTcpClient(Guid tunnelId) => new TcpClient { Client = GetSocket(tunnelId), NoDelay = true };

    /// <summary>A socket for the tunnel's local service; never bound, so loopback services stay reachable.</summary>
    public static Socket GetLocalServiceSocket(Guid tunnelId, IPEndPoint localEndPoint)
        => new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

    /// <summary>
    /// A tunnel with its own --net/--ip binding and no global binding reaches its relay server
    /// through that same binding.
    /// </summary>
    public static bool RelayUsesEgress(ClientRelayPort clientRelayPort)
        => StaticValues.globalLocalIp is null && StaticValues.tunnelsNetwork.ContainsKey(clientRelayPort.UserDomainGuidId);

    public static SocketsHttpHandler GetHandler() => WelleLia.Networking.OutboundProxy.CreateHttpHandler();

    /// <summary>The tunnel's egress binding; a binding with a problem refuses to connect.</summary>
    private static IPEndPoint? Egress(Guid tunnelId)
    {
        if (ArgumentHelper.TryGetServerBinding(tunnelId, out var endpoint, out var problem))
        {
            if (problem is not null) throw new IOException(problem);
            return endpoint;
        }
        return StaticValues.globalLocalIp;
    }

    private static Socket Bound(IPEndPoint? binding, AddressFamily? family)
    {
        Socket socket;
        if (binding is not null)
        {
            socket = new Socket(binding.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try { socket.Bind(new IPEndPoint(binding.Address, 0)); }
            catch { socket.Dispose(); throw; }
            return socket;
        }
        if (family is { } af)
            return new Socket(af, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        return new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, DualMode = true };
    }

    private static UdpClient Udp(IPEndPoint? binding, AddressFamily? family)
    {
        if (binding is not null) return new UdpClient(new IPEndPoint(binding.Address, 0));
        if (family is { } af) return new UdpClient(af);
        var client = new UdpClient(AddressFamily.InterNetworkV6);
        client.Client.DualMode = true;
        return client;
    }
}
