using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WelleLia.Diagnostics;
using WelleLia.Helpers;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.StaticContent;
using WelleLia.Tunnels;
using WelleLia.Tunnels.Helpers;

namespace WelleLia.Services
{
    /// <summary>
    /// Runs the tunnels the server starts: picks the relay target, prepares its datagram routes and
    /// starts the front end the tunnel's ProtocolType names, which starts the tunnel's acceptor.
    /// </summary>
    public static partial class RelayClientServer
    {
        /// <summary>Running tunnels by UserRelayId: the tunnel, its lifetime and the command date.</summary>
        public static ConcurrentDictionary<string, (ClientRelayPort, CancellationTokenSource, DateTime)> activeRelayServers = new();

        private static readonly ConcurrentDictionary<int, byte> reservedPorts = new();

        public static async Task StartServerAsync(ClientRelayPort clientRelayPort, DateTime commandDate)
        {
            var key = clientRelayPort.UserRelayId ?? clientRelayPort.UserDomainGuidId.ToString();
            if (activeRelayServers.TryGetValue(key, out var running))
            {
                // A repeated start with an older command date is stale.
                if (running.Item3 > commandDate) return;
                StopRelay(key, false);
            }

            var cts = new CancellationTokenSource();
            activeRelayServers[key] = (clientRelayPort, cts, commandDate);
            var token = cts.Token;
            try
            {
                clientRelayPort.TunnelStatus = "Connecting";
                clientRelayPort.ConnectionInfo = await CommonService.SelectConnection(clientRelayPort).ConfigureAwait(false);
                await ProxyTunnelRouting.PrepareAsync(clientRelayPort, token).ConfigureAwait(false);
                await StartFrontEndAsync(clientRelayPort, token).ConfigureAwait(false);
                AppLog.Information(nameof(RelayClientServer), $"Tunnel {clientRelayPort.UserDomainGuidId} ({clientRelayPort.ProtocolType}) started.");
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(RelayClientServer), ex, $"Tunnel {clientRelayPort.UserDomainGuidId} could not start");
                clientRelayPort.TunnelStatus = "Error";
                if (activeRelayServers.TryGetValue(key, out var current) && current.Item2 == cts) StopRelay(key, false);
            }
        }

        private static async Task StartFrontEndAsync(ClientRelayPort clientRelayPort, CancellationToken token)
        {
            string protocol = (clientRelayPort.ProtocolType ?? "tcp").ToLowerInvariant();
            switch (protocol)
            {
                case "proxysocks":
                case "rotatingproxysocks":
                    await new Socks5ProxyClient().StartTcpSocks5ProxyClient(clientRelayPort, clientRelayPort.ConnectionInfo.Port, token).ConfigureAwait(false);
                    break;
                case "proxyshadowsocks":
                    await new ShadowSocksProxyClient().StartShadowsocksProxyAsync(clientRelayPort, clientRelayPort.ConnectionInfo.Port, token).ConfigureAwait(false);
                    break;
                case "proxyhttp":
                case "rotatingproxyhttp":
                case "proxy":
                    var proxy = new HttpProxyHelper(clientRelayPort, token);
                    AcceptorHelper.StartAcceptor(clientRelayPort, token,
                        (_, e) => { if (e != null) _ = proxy.HandleTCPRequestAsync(e.Ip, e.channel); },
                        (_, e) => { if (e != null) _ = proxy.HandleTCPRequestAsync(e.Ip, e.stream); });
                    token.Register(() => AcceptorHelper.StopAcceptor(clientRelayPort.UserDomainGuidId));
                    break;
                case "tls":
                    await new TlsTunnelClient().StartTlsClient(clientRelayPort, token).ConfigureAwait(false);
                    break;
                default:
                    await new TCPTunnel().StartTcpClient(clientRelayPort, token).ConfigureAwait(false);
                    break;
            }
        }

        public static void StopRelay(string userRelayId, bool isProgramClosed)
        {
            if (!activeRelayServers.TryRemove(userRelayId, out var relay)) return;
            var (clientRelayPort, cts, _) = relay;
            try { cts.Cancel(); } catch { }
            AcceptorHelper.StopAcceptor(clientRelayPort.UserDomainGuidId);
            StopManagedServices(clientRelayPort.UserDomainGuidId);
            if (!isProgramClosed)
            {
                StaticValues.sessionStatus.UserTunnel.TryRemove(clientRelayPort.UserDomainGuidId, out _);
                ArgumentHelper.RemoveTunnel(clientRelayPort.UserDomainGuidId);
            }
            cts.Dispose();
        }

        public static void StopAll()
        {
            foreach (var key in activeRelayServers.Keys.ToList()) StopRelay(key, false);
        }

        /// <summary>Reserves a free TCP port on the given address for a service the client hosts.</summary>
        public static Task<int> FindFreeTcpPort(string address, CancellationToken cancellationToken)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var listener = new TcpListener(IPAddress.Parse(address), 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (reservedPorts.TryAdd(port, 0)) return Task.FromResult(port);
            }
            throw new IOException("No free TCP port.");
        }

        public static void ReleasePort(int port) => reservedPorts.TryRemove(port, out _);

        static partial void StopManagedServices(Guid userDomainGuidId);
    }
}
