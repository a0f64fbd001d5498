using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace WelleLia.Tunnels.Helpers
{
    /// <summary>
    /// A SOCKS5 server (RFC 1928, user/password per RFC 1929 when the tunnel has Basic credentials)
    /// for visitor streams: CONNECT opens the destination directly or through the egress; UDP
    /// datagrams of pool flows go out from a per-flow UDP socket.
    /// </summary>
    public sealed class Socks5Helper : IAsyncDisposable
    {
        private readonly ClientRelayPort _clientRelayPort;
        private readonly int _udpPort;
        private readonly CancellationTokenSource _cts;
        private readonly IProxyEgress _egress;
        private readonly bool _stateful;
        private readonly ConcurrentDictionary<string, UdpClient> _flows = new();

        public Socks5Helper(ClientRelayPort clientRelayPort, int udpPort, CancellationToken ct, IProxyEgress egress = null, bool stateful = false)
        {
            _clientRelayPort = clientRelayPort;
            _udpPort = udpPort;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _egress = egress;
            _stateful = stateful;
        }

        public Task Start(string ip, Stream stream) => Start(ip, stream, CancellationToken.None);

        public async Task Start(string ip, Stream stream, CancellationToken ct)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
            var token = linked.Token;
            Stream target = null;
            TunnelConnectionTracker.Increment(_clientRelayPort.UserDomainGuidId);
            try
            {
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    handshake.CancelAfter(TimeSpan.FromSeconds(30));
                    var (command, host, port) = await HandshakeAsync(stream, handshake.Token).ConfigureAwait(false);
                    if (command is null) return;
                    if (command != 1)
                    {
                        await ReplyAsync(stream, 7, handshake.Token).ConfigureAwait(false);
                        return;
                    }
                    if (_clientRelayPort.IsLogOn)
                        CommonService.CreateRequestLogAndAddQueue(_clientRelayPort.UserDomainGuidId, StaticValues.ipAddress, $"{host}:{port}", ip,
                            DateTime.Now, StaticValues.userInfoStatic?.AuthTokenName, _clientRelayPort.ProtocolType);
                    try
                    {
                        target = _egress is not null
                            ? await _egress.ConnectAsync(host, port, handshake.Token).ConfigureAwait(false)
                            : await ConnectDirectAsync(host, port, handshake.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        await ReplyAsync(stream, 5, token).ConfigureAwait(false);
                        return;
                    }
                    await ReplyAsync(stream, 0, handshake.Token).ConfigureAwait(false);
                }

                var tunnelId = _clientRelayPort.UserDomainGuidId;
                var up = VlessServer.VlessServerInstance.CopyAsync(stream, target, n => TunnelTrafficTracker.RecordBytes(tunnelId, n, 0), token);
                var down = VlessServer.VlessServerInstance.CopyAsync(target, stream, n => TunnelTrafficTracker.RecordBytes(tunnelId, 0, n), token);
                await Task.WhenAny(up, down).ConfigureAwait(false);
                linked.Cancel();
            }
            catch { }
            finally
            {
                TunnelConnectionTracker.Decrement(_clientRelayPort.UserDomainGuidId);
                StaticValues.FinishDataExhange(_clientRelayPort.UserDomainGuidId.ToString() + ip);
                target?.Dispose();
                try { stream.Dispose(); } catch { }
            }
        }

        /// <summary>Negotiates auth and reads the request; returns a null command when the visitor is refused.</summary>
        private async Task<(byte? command, string host, int port)> HandshakeAsync(Stream stream, CancellationToken token)
        {
            var head = new byte[2];
            await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
            if (head[0] != 5) return (null, null, 0);
            var methods = new byte[head[1]];
            await stream.ReadExactlyAsync(methods, token).ConfigureAwait(false);
            bool auth = _clientRelayPort.BasicAuthentication;
            byte wanted = auth ? (byte)2 : (byte)0;
            if (!methods.Contains(wanted))
            {
                await stream.WriteAsync(new byte[] { 5, 0xFF }, token).ConfigureAwait(false);
                return (null, null, 0);
            }
            await stream.WriteAsync(new byte[] { 5, wanted }, token).ConfigureAwait(false);
            if (auth)
            {
                var version = new byte[2];
                await stream.ReadExactlyAsync(version, token).ConfigureAwait(false);
                var user = new byte[version[1]];
                await stream.ReadExactlyAsync(user, token).ConfigureAwait(false);
                var length = new byte[1];
                await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
                var pass = new byte[length[0]];
                await stream.ReadExactlyAsync(pass, token).ConfigureAwait(false);
                bool ok = Encoding.UTF8.GetString(user) == (_clientRelayPort.BasicAuthenticationUsername ?? string.Empty)
                          && Encoding.UTF8.GetString(pass) == (_clientRelayPort.BasicAuthenticationPassword ?? string.Empty);
                await stream.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) }, token).ConfigureAwait(false);
                if (!ok) return (null, null, 0);
            }
            var request = new byte[4];
            await stream.ReadExactlyAsync(request, token).ConfigureAwait(false);
            var (host, port) = await ReadAddressAsync(stream, request[3], token).ConfigureAwait(false);
            return (request[1], host, port);
        }

        internal static async Task<(string host, int port)> ReadAddressAsync(Stream stream, byte type, CancellationToken token)
        {
            string host;
            switch (type)
            {
                case 1:
                case 4:
                    var address = new byte[type == 1 ? 4 : 16];
                    await stream.ReadExactlyAsync(address, token).ConfigureAwait(false);
                    host = new IPAddress(address).ToString();
                    break;
                case 3:
                    var length = new byte[1];
                    await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
                    var name = new byte[length[0]];
                    await stream.ReadExactlyAsync(name, token).ConfigureAwait(false);
                    host = Encoding.ASCII.GetString(name);
                    break;
                default:
                    throw new InvalidDataException("Unknown SOCKS5 address type.");
            }
            var port = new byte[2];
            await stream.ReadExactlyAsync(port, token).ConfigureAwait(false);
            return (host, BinaryPrimitives.ReadUInt16BigEndian(port));
        }

        private static Task ReplyAsync(Stream stream, byte code, CancellationToken token)
            => stream.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, token).AsTask();

        private async Task<Stream> ConnectDirectAsync(string host, int port, CancellationToken token)
        {
            var socket = _clientRelayPort.JustConnectWithIpv4
                ? MySocket.GetSocket(_clientRelayPort.UserDomainGuidId, AddressFamily.InterNetwork)
                : MySocket.GetSocket(_clientRelayPort.UserDomainGuidId);
            try
            {
                var addresses = await TunnelDns.ResolveAsync(_clientRelayPort.UserDomainGuidId, host, token).ConfigureAwait(false);
                await socket.ConnectAsync(Array.FindAll(addresses, a => TunnelDns.CanConnect(socket, a)), port, token).ConfigureAwait(false);
                return new NetworkStream(socket, true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>Sends one SOCKS5 UDP datagram of a pool flow and relays the replies through send.</summary>
        public async Task HandlePoolDatagramAsync(ReadOnlyMemory<byte> packet, IPEndPoint source, string flowId,
            Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send, CancellationToken ct)
        {
            var datagram = ProxyDatagram.FromSocks5Packet(packet);
            if (_egress is not null)
            {
                await _egress.SendUdpAsync(datagram.RemoteEndPoint.Address.ToString(), datagram.RemoteEndPoint.Port, datagram.Payload, source,
                    (reply, _, token) => send(reply.ToSocks5Packet(), token), ct).ConfigureAwait(false);
                return;
            }
            bool created = false;
            var udp = _flows.GetOrAdd(flowId, _ => { created = true; return MySocket.GetUdpClient(_clientRelayPort.UserDomainGuidId); });
            if (created) _ = PumpRepliesAsync(udp, send, ct);
            await udp.SendAsync(datagram.Payload, datagram.RemoteEndPoint, ct).ConfigureAwait(false);
        }

        private static async Task PumpRepliesAsync(UdpClient udp, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var reply = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                    var from = reply.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(reply.RemoteEndPoint.Address.MapToIPv4(), reply.RemoteEndPoint.Port) : reply.RemoteEndPoint;
                    await send(new ProxyDatagram(from, reply.Buffer).ToSocks5Packet(), ct).ConfigureAwait(false);
                }
            }
            catch { }
        }

        public Task StopPoolFlowAsync(string flowId)
        {
            if (_flows.TryRemove(flowId, out var udp)) udp.Dispose();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            try { _cts.Cancel(); } catch { }
            foreach (var id in _flows.Keys.ToList()) StopPoolFlowAsync(id);
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            _cts.Dispose();
        }
    }
}
