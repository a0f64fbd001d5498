using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace WelleLia.Tunnels.Helpers
{
    /// <summary>
    /// Passes visitor TLS through unopened: reads the ClientHello for its server name, then relays
    /// the whole connection to the tunnel's local service, or, with no local service set, to the
    /// named server on port 443.
    /// </summary>
    public sealed class TlsTunnelHelper
    {
        private const int MaxHelloBytes = 16 * 1024 + 5;
        private readonly ClientRelayPort _clientRelayPort;
        private readonly CancellationToken _token;

        public TlsTunnelHelper(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
        {
            _clientRelayPort = clientRelayPort;
            _token = cancellationToken;
        }

        public void HandleTlsConnection(string ip, Stream stream)
        {
            _ = Task.Run(async () =>
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_token);
                Socket socket = null;
                TunnelConnectionTracker.Increment(_clientRelayPort.UserDomainGuidId);
                try
                {
                    var (hello, serverName) = await ReadClientHelloAsync(stream, cts.Token).ConfigureAwait(false);
                    string host = !string.IsNullOrEmpty(_clientRelayPort.LocalIp) ? _clientRelayPort.LocalIp : serverName;
                    int port = !string.IsNullOrEmpty(_clientRelayPort.LocalIp) && _clientRelayPort.Port > 0 ? _clientRelayPort.Port : 443;
                    if (string.IsNullOrEmpty(host)) return;
                    if (_clientRelayPort.IsLogOn)
                        CommonService.CreateRequestLogAndAddQueue(_clientRelayPort.UserDomainGuidId, StaticValues.ipAddress, $"{serverName ?? host}:{port}", ip,
                            DateTime.Now, StaticValues.userInfoStatic?.AuthTokenName, _clientRelayPort.ProtocolType);

                    var addresses = await TunnelDns.ResolveAsync(_clientRelayPort.UserDomainGuidId, host, cts.Token).ConfigureAwait(false);
                    socket = IPAddress.TryParse(host, out var literal) && IPAddress.IsLoopback(literal)
                        ? MySocket.GetLocalServiceSocket(_clientRelayPort.UserDomainGuidId, new IPEndPoint(literal, port))
                        : MySocket.GetSocket(_clientRelayPort.UserDomainGuidId);
                    await socket.ConnectAsync(Array.FindAll(addresses, a => TunnelDns.CanConnect(socket, a)), port, cts.Token).ConfigureAwait(false);
                    await using var target = new NetworkStream(socket, true);
                    socket = null;
                    await target.WriteAsync(hello, cts.Token).ConfigureAwait(false);
                    var up = stream.CopyToAsync(target, 65536, cts.Token);
                    var down = target.CopyToAsync(stream, 65536, cts.Token);
                    await Task.WhenAny(up, down).ConfigureAwait(false);
                    cts.Cancel();
                }
                catch { }
                finally
                {
                    socket?.Dispose();
                    TunnelConnectionTracker.Decrement(_clientRelayPort.UserDomainGuidId);
                    StaticValues.FinishDataExhange(_clientRelayPort.UserDomainGuidId.ToString() + ip);
                    try { stream.Dispose(); } catch { }
                }
            });
        }

        /// <summary>Reads the first TLS record (the ClientHello) and its server_name extension.</summary>
        internal static async Task<(byte[] record, string serverName)> ReadClientHelloAsync(Stream stream, CancellationToken token)
        {
            var header = new byte[5];
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            if (header[0] != 22) throw new InvalidDataException("Not a TLS handshake.");
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(3));
            if (length + 5 > MaxHelloBytes) throw new InvalidDataException("TLS record is too long.");
            var record = new byte[5 + length];
            header.CopyTo(record, 0);
            await stream.ReadExactlyAsync(record.AsMemory(5), token).ConfigureAwait(false);
            return (record, ServerName(record.AsSpan(5)));
        }

        private static string ServerName(ReadOnlySpan<byte> hello)
        {
            try
            {
                if (hello[0] != 1) return null;
                int p = 4 + 2 + 32;
                p += 1 + hello[p];
                p += 2 + BinaryPrimitives.ReadUInt16BigEndian(hello[p..]);
                p += 1 + hello[p];
                int end = p + 2 + BinaryPrimitives.ReadUInt16BigEndian(hello[p..]);
                p += 2;
                while (p + 4 <= end)
                {
                    int type = BinaryPrimitives.ReadUInt16BigEndian(hello[p..]);
                    int size = BinaryPrimitives.ReadUInt16BigEndian(hello[(p + 2)..]);
                    if (type == 0)
                    {
                        var list = hello.Slice(p + 4, size);
                        int nameLength = BinaryPrimitives.ReadUInt16BigEndian(list[3..]);
                        return Encoding.ASCII.GetString(list.Slice(5, nameLength));
                    }
                    p += 4 + size;
                }
            }
            catch (ArgumentOutOfRangeException) { }
            catch (IndexOutOfRangeException) { }
            return null;
        }
    }
}
