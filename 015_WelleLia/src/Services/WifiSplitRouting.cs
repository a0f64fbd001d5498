using System.Net;
using System.Net.Sockets;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;

namespace WelleLia.Services
{
    /// <summary>
    /// Where a tunnel reaches its relay server: through the outbound-proxy and HTTPS-transport
    /// policy, or, for a WiFi-split tunnel on a mobile host, over the WiFi network the host app
    /// connects for it (ConnectWifiAsync / CreatePoolEgress, set by the host app).
    /// </summary>
    public static class WifiSplitRouting
    {
        public static bool IsMobileHost => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>Set by the mobile host: dials host:port over WiFi on the given socket.</summary>
        public static Func<Socket, string, int, CancellationToken, Task>? ConnectWifiAsync { get; set; }

        /// <summary>Set by the mobile host: the egress a WiFi-split pool backend carries its flows on.</summary>
        public static Func<ClientRelayPort, CancellationToken, IProxyEgress>? CreatePoolEgress { get; set; }

        public static bool Supports(ClientRelayPort clientRelayPort)
            => clientRelayPort.IsWifiSplitOn && IsMobileHost && ConnectWifiAsync is not null;

        public static Func<Socket, string, int, CancellationToken, Task>? NativeConnector(ClientRelayPort clientRelayPort)
            => Supports(clientRelayPort) ? ConnectWifiAsync : null;

        public static IPAddress? NativeAddress(ClientRelayPort clientRelayPort)
            => Supports(clientRelayPort) ? null : MySocket.GetServerBinding(clientRelayPort)?.Address;

        public static Task ConnectServerAsync(Socket socket, string host, int port, ClientRelayPort clientRelayPort, CancellationToken token, bool forceFreshDial = false)
        {
            var native = NativeConnector(clientRelayPort);
            if (forceFreshDial && native is not null) return native(socket, host, port, token);
            return OutboundProxy.ConnectSocketAsync(socket, host, port, token, true, native,
                string.IsNullOrWhiteSpace(clientRelayPort.ServerDomain) ? null : clientRelayPort.ServerDomain, clientRelayPort.HttpTransport);
        }
    }
}
