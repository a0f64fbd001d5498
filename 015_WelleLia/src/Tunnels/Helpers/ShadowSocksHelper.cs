using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace WelleLia.Tunnels.Helpers
{
    /// <summary>
    /// A Shadowsocks server for visitor streams: AEAD chacha20-ietf-poly1305 keyed from the tunnel's
    /// Basic password (EVP_BytesToKey, HKDF-SHA1 "ss-subkey" per salt). The first chunk names the
    /// destination; TCP goes out directly or through the egress, pool UDP datagrams per flow socket.
    /// </summary>
    public sealed class ShadowSocksHelper : IAsyncDisposable
    {
        private const int SaltSize = 32, KeySize = 32, TagSize = 16, MaxChunk = 0x3FFF;
        private readonly ClientRelayPort _clientRelayPort;
        private readonly int _tunId;
        private readonly CancellationTokenSource _cts;
        private readonly IProxyEgress _egress;
        private readonly bool _stateful;
        private readonly byte[] _key;
        private readonly ConcurrentDictionary<string, UdpClient> _flows = new();

        public ShadowSocksHelper(ClientRelayPort clientRelayPort, int tunId, CancellationToken ct, IProxyEgress egress = null, bool stateful = false)
        {
            _clientRelayPort = clientRelayPort;
            _tunId = tunId;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _egress = egress;
            _stateful = stateful;
            _key = DeriveKey(clientRelayPort.BasicAuthenticationPassword ?? string.Empty);
        }

        /// <summary>OpenSSL EVP_BytesToKey with MD5, as Shadowsocks derives its master key.</summary>
        internal static byte[] DeriveKey(string password)
        {
            var secret = Encoding.UTF8.GetBytes(password);
            var key = new byte[KeySize];
            byte[] previous = Array.Empty<byte>();
            for (int offset = 0; offset < KeySize; offset += previous.Length)
            {
                previous = MD5.HashData([.. previous, .. secret]);
                Array.Copy(previous, 0, key, offset, Math.Min(previous.Length, KeySize - offset));
            }
            return key;
        }

        private byte[] SubKey(ReadOnlySpan<byte> salt)
            => HKDF.DeriveKey(HashAlgorithmName.SHA1, _key, KeySize, salt.ToArray(), "ss-subkey"u8.ToArray());

        public Task StartAsync(string ip, Stream stream) => StartAsync(ip, stream, CancellationToken.None);

        public async Task StartAsync(string ip, Stream stream, CancellationToken ct)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
            var token = linked.Token;
            Stream target = null;
            TunnelConnectionTracker.Increment(_clientRelayPort.UserDomainGuidId);
            try
            {
                var salt = new byte[SaltSize];
                await stream.ReadExactlyAsync(salt, token).ConfigureAwait(false);
                var reader = new AeadReader(stream, new ChaCha20Poly1305(SubKey(salt)));
                var first = await reader.ReadChunkAsync(token).ConfigureAwait(false);
                if (first is null) return;
                var (host, port, headerLength) = ParseAddress(first);
                if (_clientRelayPort.IsLogOn)
                    CommonService.CreateRequestLogAndAddQueue(_clientRelayPort.UserDomainGuidId, StaticValues.ipAddress, $"{host}:{port}", ip,
                        DateTime.Now, StaticValues.userInfoStatic?.AuthTokenName, _clientRelayPort.ProtocolType);
                target = _egress is not null
                    ? await _egress.ConnectAsync(host, port, token).ConfigureAwait(false)
                    : await ConnectDirectAsync(host, port, token).ConfigureAwait(false);
                if (first.Length > headerLength) await target.WriteAsync(first.AsMemory(headerLength), token).ConfigureAwait(false);
                TunnelTrafficTracker.RecordBytes(_clientRelayPort.UserDomainGuidId, first.Length - headerLength, 0);

                var replySalt = RandomNumberGenerator.GetBytes(SaltSize);
                var writer = new AeadWriter(stream, new ChaCha20Poly1305(SubKey(replySalt)));
                await stream.WriteAsync(replySalt, token).ConfigureAwait(false);

                var up = Task.Run(async () =>
                {
                    try
                    {
                        byte[] chunk;
                        while ((chunk = await reader.ReadChunkAsync(token).ConfigureAwait(false)) != null)
                        {
                            await target.WriteAsync(chunk, token).ConfigureAwait(false);
                            TunnelTrafficTracker.RecordBytes(_clientRelayPort.UserDomainGuidId, chunk.Length, 0);
                        }
                    }
                    catch { }
                });
                var down = Task.Run(async () =>
                {
                    var buffer = new byte[MaxChunk];
                    try
                    {
                        int read;
                        while ((read = await target.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                        {
                            await writer.WriteChunkAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                            TunnelTrafficTracker.RecordBytes(_clientRelayPort.UserDomainGuidId, 0, read);
                        }
                    }
                    catch { }
                });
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

        /// <summary>Reads the SOCKS-style address at the start of the first chunk.</summary>
        internal static (string host, int port, int length) ParseAddress(ReadOnlySpan<byte> data)
        {
            int offset;
            string host;
            switch (data[0])
            {
                case 1: host = new IPAddress(data.Slice(1, 4)).ToString(); offset = 5; break;
                case 4: host = new IPAddress(data.Slice(1, 16)).ToString(); offset = 17; break;
                case 3: host = Encoding.ASCII.GetString(data.Slice(2, data[1])); offset = 2 + data[1]; break;
                default: throw new InvalidDataException("Unknown Shadowsocks address type.");
            }
            return (host, BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2)), offset + 2);
        }

        private async Task<Stream> ConnectDirectAsync(string host, int port, CancellationToken token)
        {
            var socket = MySocket.GetSocket(_clientRelayPort.UserDomainGuidId);
            try
            {
                var addresses = await TunnelDns.ResolveAsync(_clientRelayPort.UserDomainGuidId, host, token).ConfigureAwait(false);
                await socket.ConnectAsync(Array.FindAll(addresses, a => TunnelDns.CanConnect(socket, a)), port, token).ConfigureAwait(false);
                return new NetworkStream(socket, true);
            }
            catch { socket.Dispose(); throw; }
        }

        /// <summary>Handles one Shadowsocks UDP packet (salt + sealed address and payload) of a pool flow.</summary>
        public async Task HandlePoolDatagramAsync(ReadOnlyMemory<byte> packet, IPEndPoint source, string flowId,
            Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send, CancellationToken ct)
        {
            var plain = OpenPacket(packet.Span);
            var (host, port, length) = ParseAddress(plain);
            var payload = plain.AsMemory(length);
            if (_egress is not null)
            {
                await _egress.SendUdpAsync(host, port, payload, source, (reply, _, token) => send(SealPacket(reply.ToShadowsocksPacket()), token), ct).ConfigureAwait(false);
                return;
            }
            bool created = false;
            var udp = _flows.GetOrAdd(flowId, _ => { created = true; return MySocket.GetUdpClient(_clientRelayPort.UserDomainGuidId); });
            if (created) _ = PumpRepliesAsync(udp, send, ct);
            var address = IPAddress.TryParse(host, out var ip) ? ip : (await TunnelDns.ResolveAsync(_clientRelayPort.UserDomainGuidId, host, ct).ConfigureAwait(false))[0];
            await udp.SendAsync(payload, new IPEndPoint(address, port), ct).ConfigureAwait(false);
        }

        private async Task PumpRepliesAsync(UdpClient udp, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var reply = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                    var from = reply.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(reply.RemoteEndPoint.Address.MapToIPv4(), reply.RemoteEndPoint.Port) : reply.RemoteEndPoint;
                    await send(SealPacket(new ProxyDatagram(from, reply.Buffer).ToShadowsocksPacket()), ct).ConfigureAwait(false);
                }
            }
            catch { }
        }

        private byte[] OpenPacket(ReadOnlySpan<byte> packet)
        {
            if (packet.Length < SaltSize + TagSize) throw new InvalidDataException("Shadowsocks packet is too short.");
            using var aead = new ChaCha20Poly1305(SubKey(packet[..SaltSize]));
            var sealedPart = packet[SaltSize..];
            var plain = new byte[sealedPart.Length - TagSize];
            aead.Decrypt(new byte[12], sealedPart[..^TagSize], sealedPart[^TagSize..], plain);
            return plain;
        }

        private byte[] SealPacket(byte[] plain)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            using var aead = new ChaCha20Poly1305(SubKey(salt));
            var packet = new byte[SaltSize + plain.Length + TagSize];
            salt.CopyTo(packet, 0);
            aead.Encrypt(new byte[12], plain, packet.AsSpan(SaltSize, plain.Length), packet.AsSpan(SaltSize + plain.Length, TagSize));
            return packet;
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

        /// <summary>Reads AEAD chunks: sealed 2-byte length, then the sealed payload; the nonce counts up.</summary>
        internal sealed class AeadReader(Stream stream, ChaCha20Poly1305 aead)
        {
            private readonly byte[] nonce = new byte[12];

            public async Task<byte[]> ReadChunkAsync(CancellationToken token)
            {
                var sealedLength = new byte[2 + TagSize];
                int got = 0;
                while (got < sealedLength.Length)
                {
                    int read = await stream.ReadAsync(sealedLength.AsMemory(got), token).ConfigureAwait(false);
                    if (read == 0) { if (got == 0) return null; throw new EndOfStreamException(); }
                    got += read;
                }
                var length = new byte[2];
                Open(sealedLength, length);
                int size = BinaryPrimitives.ReadUInt16BigEndian(length) & MaxChunk;
                var sealedPayload = new byte[size + TagSize];
                await stream.ReadExactlyAsync(sealedPayload, token).ConfigureAwait(false);
                var payload = new byte[size];
                Open(sealedPayload, payload);
                return payload;
            }

            private void Open(byte[] sealedData, byte[] plain)
            {
                aead.Decrypt(nonce, sealedData.AsSpan(0, plain.Length), sealedData.AsSpan(plain.Length, TagSize), plain);
                Increment(nonce);
            }
        }

        internal sealed class AeadWriter(Stream stream, ChaCha20Poly1305 aead)
        {
            private readonly byte[] nonce = new byte[12];

            public async Task WriteChunkAsync(ReadOnlyMemory<byte> data, CancellationToken token)
            {
                for (int offset = 0; offset < data.Length; offset += MaxChunk)
                {
                    var part = data.Slice(offset, Math.Min(MaxChunk, data.Length - offset));
                    var frame = new byte[2 + TagSize + part.Length + TagSize];
                    var length = new byte[2];
                    BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)part.Length);
                    Seal(length, frame.AsSpan(0, 2 + TagSize));
                    Seal(part.Span, frame.AsSpan(2 + TagSize));
                    await stream.WriteAsync(frame, token).ConfigureAwait(false);
                }
            }

            private void Seal(ReadOnlySpan<byte> plain, Span<byte> output)
            {
                aead.Encrypt(nonce, plain, output[..plain.Length], output.Slice(plain.Length, TagSize));
                Increment(nonce);
            }
        }

        private static void Increment(byte[] nonce)
        {
            for (int i = 0; i < nonce.Length && ++nonce[i] == 0; i++) { }
        }
    }
}
