/*
 * Opens outbound IPv4 TCP streams and connected UDP endpoints on local sockets, and sends ICMP
 * echo probes. Each opener wraps its socket in a small adapter that passes reads and writes
 * straight to the socket. If setup fails, the opener disposes the socket and rethrows, so the
 * caller owns a socket only after it gets the wrapper, and releases it by disposing that wrapper.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace aldalix.messenger.tuntap.client
{
    /// <summary>
    /// Socket-backed exit network.
    /// </summary>
    public sealed class SocketExitNetwork : IExitNetwork
    {
        /// <summary>
        /// Opens an IPv4 TCP stream with TCP_NODELAY enabled.
        /// </summary>
        /// <param name="remote">Destination endpoint.</param>
        /// <param name="token">Cancellation token.</param>
        public async Task<IExitStream> ConnectAsync(IPEndPoint remote, CancellationToken token)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                // Keepalive is set before connecting; a failure here or in ConnectAsync, including
                // cancellation through the token, goes to the catch block.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                await socket.ConnectAsync(remote, token).ConfigureAwait(false);
                return new SocketStream(socket);
            }
            catch
            {
                // The caller never gets this socket, so it must be released here before the
                // exception is rethrown.
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens a connected IPv4 UDP datagram endpoint.
        /// </summary>
        /// <param name="remote">Destination endpoint.</param>
        public IExitDatagram OpenDatagram(IPEndPoint remote)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Connecting a UDP socket does no handshake; it sets the default peer, so later
                // sends need no endpoint and datagrams from other senders are filtered out.
                socket.Connect(remote);
                return new SocketDatagram(socket);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sends an ICMP Echo request and returns the Echo Reply payload.
        /// </summary>
        /// <param name="remote">Destination IP.</param>
        /// <param name="data">Echo Request payload.</param>
        /// <param name="timeoutMilliseconds">Reply wait timeout.</param>
        /// <param name="token">Cancellation token.</param>
        public async Task<byte[]?> PingAsync(IPAddress remote, byte[] data, int timeoutMilliseconds, CancellationToken token)
        {
            try
            {
                using var ping = new Ping();
                // WaitAsync throws OperationCanceledException on cancellation, and the catch
                // filter does not include it, so cancellation reaches the caller instead of
                // returning null.
                var reply = await ping.SendPingAsync(remote, timeoutMilliseconds, data, new PingOptions(ttl: 64, dontFragment: false))
                    .WaitAsync(token)
                    .ConfigureAwait(false);
                // A successful reply with no buffer becomes an empty array, so null means only a
                // failed or missing reply, such as a TimedOut status.
                return reply.Status == IPStatus.Success ? reply.Buffer ?? Array.Empty<byte>() : null;
            }
            catch (Exception ex) when (ex is PingException or InvalidOperationException or SocketException or NotSupportedException)
            {
                return null;
            }
        }

        private sealed class SocketStream : IExitStream
        {
            private Socket _socket;
            public SocketStream(Socket socket) => _socket = socket;
            /// <summary>
            /// A result of 0 means the peer closed its sending side.
            /// </summary>
            public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token)
                => await _socket.ReceiveAsync(buffer, SocketFlags.None, token).ConfigureAwait(false);
            public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken token)
            {
                // SendAsync may accept fewer bytes than offered, so the loop trims what was sent
                // and retries; for example, 1000 bytes with 600 written leaves 400 for the next
                // pass.
                while (data.Length > 0)
                {
                    var written = await _socket.SendAsync(data, SocketFlags.None, token).ConfigureAwait(false);
                    data = data.Slice(written);
                }
            }
            public void ShutdownSend()
            {
                // This half-closes the connection so the peer sees end of stream while reads can
                // go on; errors from an already closed or disposed socket are ignored.
                try { _socket.Shutdown(SocketShutdown.Send); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            }
            public void Abort()
            {
                // A zero linger timeout makes the following Dispose reset the connection instead
                // of closing it gracefully; if setting it fails, Dispose still runs.
                try { _socket.LingerState = new LingerOption(true, 0); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
                Dispose();
            }
            public void Dispose() => _socket.Dispose();
        }

        private sealed class SocketDatagram : IExitDatagram
        {
            private Socket _socket;
            public SocketDatagram(Socket socket) => _socket = socket;
            public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken token)
                => await _socket.SendAsync(data, SocketFlags.None, token).ConfigureAwait(false);
            public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken token)
                => await _socket.ReceiveAsync(buffer, SocketFlags.None, token).ConfigureAwait(false);
            public void Dispose() => _socket.Dispose();
        }
    }
}
