using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace WelleLia.Networking;

/// <summary>
/// Remembers, per tunnel route, that native UDP was seen to work, so a restarted bridge skips
/// the startup probe until the network changes.
/// </summary>
internal static class UdpConnectivityCache
{
    private static readonly ConcurrentDictionary<string, NativeUdpConfirmation> routes = new();
    private static long networkGeneration;

    static UdpConnectivityCache()
    {
        WelleLia.Services.NetworkChangeMonitor.NetworkChanged += _ => Interlocked.Increment(ref networkGeneration);
    }

    internal static NativeUdpConfirmation ForRoute(Guid tunnelId, string host, int port, AddressFamily family, ProxyOptions? proxy, string source, IPAddress? localAddress)
    {
        var key = $"{tunnelId}|{host}|{port}|{family}|{proxy}|{source}|{localAddress}";
        return routes.GetOrAdd(key, _ => new NativeUdpConfirmation(() => Interlocked.Read(ref networkGeneration)));
    }
}
