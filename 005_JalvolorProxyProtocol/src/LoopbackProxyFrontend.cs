using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Jalvolor.ProxyProtocol
{
    /// <summary>
    /// Listens on the public endpoint for connections that open with a PROXY protocol header
    /// (v1 text or v2 binary), reads the header, records the declared origin for
    /// <see cref="ConnectionOrigin"/> and pipes the rest of the connection, unchanged, to the
    /// server's listener on 127.0.0.1:internalPort. A connection whose header is missing,
    /// malformed, too long or late is closed.
    /// </summary>
    public sealed class LoopbackProxyFrontend : IDisposable
    {
        private const int MaxHeader = 4096;
        private static readonly byte[] V2Signature = { 0x0D, 0x0A, 0x0D, 0x0A, 0x00, 0x0D, 0x0A, 0x51, 0x55, 0x49, 0x54, 0x0A };
        private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(10);

        private readonly TcpListener _listener;
        private readonly IPEndPoint _internal;
        private readonly Action<string>? _log;
        private readonly CancellationTokenSource _stop = new();
        private int _disposed;

        public LoopbackProxyFrontend(IPEndPoint publicEndPoint, int internalPort, Action<string>? log = null)
        {
            _internal = new IPEndPoint(IPAddress.Loopback, internalPort);
            _log = log;
            _listener = new TcpListener(publicEndPoint);
            if (publicEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
            {
                _listener.Server.DualMode = true;
            }
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    client = await _listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (SocketException ex)
                {
                    if (_stop.IsCancellationRequested) return;
                    _log?.Invoke($"Accept failed: {ex.SocketErrorCode}");
                    continue;
                }
                _ = HandleAsync(client);
            }
        }

        private async Task HandleAsync(Socket client)
        {
            using var _ = client;
            client.NoDelay = true;
            var buffer = new byte[MaxHeader];
            ProxyHeaderStatus status;
            IPEndPoint? origin;
            int headerLength, buffered;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                timeout.CancelAfter(HeaderTimeout);
                try
                {
                    (status, origin, headerLength, buffered) = await ReadHeaderAsync(client, buffer, timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
                {
                    (status, origin, headerLength, buffered) = (ProxyHeaderStatus.Timeout, null, 0, 0);
                }
                catch (Exception) when (!_stop.IsCancellationRequested)
                {
                    (status, origin, headerLength, buffered) = (ProxyHeaderStatus.Closed, null, 0, 0);
                }
            }
            if (status != ProxyHeaderStatus.Proxied && status != ProxyHeaderStatus.Unknown)
            {
                _log?.Invoke($"Connection from {client.RemoteEndPoint} rejected: PROXY header {status}.");
                return;
            }

            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            IPEndPoint? connection = null;
            try
            {
                await server.ConnectAsync(_internal, _stop.Token).ConfigureAwait(false);
                connection = (IPEndPoint)server.LocalEndPoint!;
                // Registered before any byte reaches the server, so the request that follows
                // always finds its origin.
                ConnectionOrigin.Register(connection, _internal, origin);
                if (buffered > headerLength)
                {
                    await server.SendAsync(buffer.AsMemory(headerLength, buffered - headerLength), SocketFlags.None, _stop.Token).ConfigureAwait(false);
                }
                var upstream = PumpAsync(client, server);
                var downstream = PumpAsync(server, client);
                await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
                // One side ended: the other gets a moment to drain, then both are closed.
                await Task.WhenAny(Task.WhenAll(upstream, downstream), Task.Delay(TimeSpan.FromSeconds(30), _stop.Token)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
            {
                if (!_stop.IsCancellationRequested) _log?.Invoke($"Relay for {origin?.ToString() ?? "unknown origin"} ended: {ex.Message}");
            }
            finally
            {
                if (connection != null) ConnectionOrigin.Remove(connection);
            }
        }

        private async Task PumpAsync(Socket from, Socket to)
        {
            var buffer = new byte[16 * 1024];
            try
            {
                while (true)
                {
                    int read = await from.ReceiveAsync(buffer, SocketFlags.None, _stop.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    await to.SendAsync(buffer.AsMemory(0, read), SocketFlags.None, _stop.Token).ConfigureAwait(false);
                }
                to.Shutdown(SocketShutdown.Send);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads no further than needed to decide; bytes that arrived after the header stay in
        /// the buffer between headerLength and buffered.
        /// </summary>
        private static async Task<(ProxyHeaderStatus Status, IPEndPoint? Origin, int HeaderLength, int Buffered)> ReadHeaderAsync(Socket client, byte[] buffer, CancellationToken cancellationToken)
        {
            int buffered = 0;
            while (true)
            {
                var (status, origin, length) = Parse(buffer.AsSpan(0, buffered));
                if (status != null) return (status.Value, origin, length, buffered);
                if (buffered == buffer.Length) return (ProxyHeaderStatus.TooLong, null, 0, buffered);
                int read = await client.ReceiveAsync(buffer.AsMemory(buffered), SocketFlags.None, cancellationToken).ConfigureAwait(false);
                if (read == 0) return (ProxyHeaderStatus.Closed, null, 0, buffered);
                buffered += read;
            }
        }

        /// <summary>
        /// Returns a null status while more bytes are needed.
        /// </summary>
        public static (ProxyHeaderStatus? Status, IPEndPoint? Origin, int Length) Parse(ReadOnlySpan<byte> data)
        {
            ReadOnlySpan<byte> v1 = "PROXY "u8;
            if (data.StartsWith(v1)) return ParseV1(data);
            if (data.StartsWith(V2Signature)) return ParseV2(data);
            // Still a prefix of one of the two signatures: wait for more bytes.
            if (v1.StartsWith(data) || V2Signature.AsSpan().StartsWith(data)) return (null, null, 0);
            return (ProxyHeaderStatus.Missing, null, 0);
        }

        /// <summary>
        /// "PROXY TCP4|TCP6 source destination sourcePort destinationPort\r\n" or
        /// "PROXY UNKNOWN ...\r\n", at most 107 bytes.
        /// </summary>
        private static (ProxyHeaderStatus? Status, IPEndPoint? Origin, int Length) ParseV1(ReadOnlySpan<byte> data)
        {
            int end = data.IndexOf("\r\n"u8);
            if (end < 0) return data.Length >= 107 ? (ProxyHeaderStatus.TooLong, null, 0) : (null, null, 0);
            if (end + 2 > 107) return (ProxyHeaderStatus.TooLong, null, 0);
            var parts = Encoding.ASCII.GetString(data[..end]).Split(' ');
            if (parts.Length >= 2 && parts[1] == "UNKNOWN") return (ProxyHeaderStatus.Unknown, null, end + 2);
            if (parts.Length != 6 || parts[1] is not ("TCP4" or "TCP6") ||
                !IPAddress.TryParse(parts[2], out var source) || !IPAddress.TryParse(parts[3], out _) ||
                !ushort.TryParse(parts[4], out var port) || !ushort.TryParse(parts[5], out _) ||
                (source.AddressFamily == AddressFamily.InterNetwork) != (parts[1] == "TCP4"))
            {
                return (ProxyHeaderStatus.Malformed, null, 0);
            }
            return (ProxyHeaderStatus.Proxied, new IPEndPoint(source, port), end + 2);
        }

        /// <summary>
        /// 12-byte signature, version/command, family/protocol, big-endian address length, then
        /// the addresses; TLVs after them are skipped.
        /// </summary>
        private static (ProxyHeaderStatus? Status, IPEndPoint? Origin, int Length) ParseV2(ReadOnlySpan<byte> data)
        {
            if (data.Length < 16) return (null, null, 0);
            int length = 16 + BinaryPrimitives.ReadUInt16BigEndian(data.Slice(14, 2));
            if (length > MaxHeader) return (ProxyHeaderStatus.TooLong, null, 0);
            if (data.Length < length) return (null, null, 0);
            int version = data[12] >> 4, command = data[12] & 0x0F;
            if (version != 2 || command > 1) return (ProxyHeaderStatus.Malformed, null, 0);
            if (command == 0) return (ProxyHeaderStatus.Unknown, null, length);
            var body = data[16..length];
            switch (data[13] >> 4)
            {
                case 1 when body.Length >= 12:
                    return (ProxyHeaderStatus.Proxied, new IPEndPoint(new IPAddress(body[..4]), BinaryPrimitives.ReadUInt16BigEndian(body.Slice(8, 2))), length);
                case 2 when body.Length >= 36:
                    return (ProxyHeaderStatus.Proxied, new IPEndPoint(new IPAddress(body[..16]), BinaryPrimitives.ReadUInt16BigEndian(body.Slice(32, 2))), length);
                case 1 or 2:
                    return (ProxyHeaderStatus.Malformed, null, 0);
                default:
                    return (ProxyHeaderStatus.Unknown, null, length);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _stop.Cancel();
            _listener.Stop();
        }
    }
}
