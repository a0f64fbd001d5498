using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using VlessServer.Configuration;
using VlessServer.Relay;
using VlessServer.Utilities;

using WelleLia.Networking;
using WelleLia.StaticContent;

namespace VlessServer;

/// <summary>
/// A VLESS server: accepts raw TCP, plain WebSocket or REALITY (TLS) connections, checks the user id, then carries
/// the request's TCP stream, UDP (UdpRelay) or Mux.Cool sessions (MuxRelay).
/// </summary>
public sealed class VlessServerInstance
{
    private readonly VlessServerOptions options;
    private readonly Logger logger;
    private TcpListener? listener;
    private CancellationTokenSource? lifetime;

    internal VlessServerInstance(VlessServerOptions options)
    {
        this.options = options;
        logger = new Logger(options.VerboseLogging);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = lifetime.Token;
        listener = new TcpListener(IPAddress.Parse(options.ListenAddress), options.Port);
        listener.Start();
        logger.Info($"VLESS server on {options.ListenAddress}:{options.Port}");
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                _ = Task.Run(() => HandleAsync(client, token), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) when (token.IsCancellationRequested) { }
    }

    public void Stop()
    {
        try { lifetime?.Cancel(); } catch (ObjectDisposedException) { }
        listener?.Stop();
    }

    private async Task HandleAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            client.NoDelay = true;
            Stream stream = client.GetStream();
            try
            {
                if (options.Reality is not null)
                {
                    // Only a client with a known short id gets through; others were carried to the destination.
                    var tls = await Reality.RealityHandshake.AcceptAsync(stream, options.Reality, logger, token).ConfigureAwait(false);
                    if (tls is null) return;
                    stream = tls;
                }
                var first = new byte[4];
                await stream.ReadExactlyAsync(first, token).ConfigureAwait(false);
                if (first.AsSpan().SequenceEqual("GET "u8))
                {
                    if (!options.EnablePlainWs) return;
                    stream = await AcceptWebSocketAsync(stream, first, token).ConfigureAwait(false);
                    first = new byte[4];
                    await stream.ReadExactlyAsync(first, token).ConfigureAwait(false);
                }
                await HandleVlessAsync(stream, first, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or WebSocketException or InvalidDataException or SocketException or CryptographicException)
            {
                logger.Debug($"VLESS connection ended: {ex.Message}");
            }
            finally
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Reads the request header (the first four bytes are given) and carries the request.</summary>
    private async Task HandleVlessAsync(Stream stream, byte[] first, CancellationToken token)
    {
        if (first[0] != 0) throw new InvalidDataException("Unknown VLESS version.");
        var uuid = new byte[16];
        first.AsSpan(1, 3).CopyTo(uuid);
        await stream.ReadExactlyAsync(uuid.AsMemory(3), token).ConfigureAwait(false);
        var user = new Guid(uuid, bigEndian: true);
        if (!options.Users.Contains(user)) throw new InvalidDataException("Unknown VLESS user.");
        var addonLength = await ReadByteAsync(stream, token).ConfigureAwait(false);
        if (addonLength > 0) await stream.ReadExactlyAsync(new byte[addonLength], token).ConfigureAwait(false);
        var command = await ReadByteAsync(stream, token).ConfigureAwait(false);

        if (command == 3)
        {
            await stream.WriteAsync(new byte[] { 0, 0 }, token).ConfigureAwait(false);
            await new MuxRelay(stream, logger, options).RelayAsync(token).ConfigureAwait(false);
            return;
        }

        var portBytes = new byte[2];
        await stream.ReadExactlyAsync(portBytes, token).ConfigureAwait(false);
        ushort port = BinaryPrimitives.ReadUInt16BigEndian(portBytes);
        string host = await ReadAddressAsync(stream, token).ConfigureAwait(false);
        await stream.WriteAsync(new byte[] { 0, 0 }, token).ConfigureAwait(false);

        if (command == 2)
        {
            if (!options.EnableUdp) return;
            await new UdpRelay(stream, host, port, options, logger).RelayAsync(token).ConfigureAwait(false);
            return;
        }
        if (command != 1 || !options.EnableTcp) return;

        logger.Debug($"VLESS TCP to {host}:{port}");
        await using var target = await ConnectAsync(host, port, token).ConfigureAwait(false);
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(token);
        var tunnelId = options.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty;
        var up = CopyAsync(stream, target, n => TunnelTrafficTracker.RecordBytes(tunnelId, n, 0), relay.Token);
        var down = CopyAsync(target, stream, n => TunnelTrafficTracker.RecordBytes(tunnelId, 0, n), relay.Token);
        await Task.WhenAny(up, down).ConfigureAwait(false);
        relay.Cancel();
    }

    private async Task<Stream> ConnectAsync(string host, int port, CancellationToken token)
    {
        if (options.ProxyEgress is { } egress) return await egress.ConnectAsync(host, port, token).ConfigureAwait(false);
        var crp = options.ClientRelayPort;
        if (crp?.UpstreamEnabled == true)
        {
            var upstream = WelleLia.Helpers.UpstreamHelper.CreateUpstream(crp);
            var ip = IPAddress.TryParse(host, out var parsed) ? parsed : null;
            return await upstream.ConnectAsync(ip, ip is null ? host : string.Empty, (ushort)port, token).ConfigureAwait(false);
        }
        var socket = crp is null ? MySocket.GetSocket() : MySocket.GetSocket(crp.UserDomainGuidId);
        try
        {
            var addresses = crp is null ? await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false)
                : await TunnelDns.ResolveAsync(crp.UserDomainGuidId, host, token).ConfigureAwait(false);
            await socket.ConnectAsync(Array.FindAll(addresses, a => TunnelDns.CanConnect(socket, a)), port, token).ConfigureAwait(false);
            return new NetworkStream(socket, true);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>Copies until either side ends, counting each chunk written (also the SOCKS5 helper's relay).</summary>
    internal static async Task CopyAsync(Stream from, Stream to, Action<long> count, CancellationToken token)
    {
        var buffer = new byte[65536];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                count(read);
            }
        }
        catch { }
    }

    private static async Task<byte> ReadByteAsync(Stream stream, CancellationToken token)
    {
        var one = new byte[1];
        await stream.ReadExactlyAsync(one, token).ConfigureAwait(false);
        return one[0];
    }

    private static async Task<string> ReadAddressAsync(Stream stream, CancellationToken token)
    {
        switch (await ReadByteAsync(stream, token).ConfigureAwait(false))
        {
            case 1:
                var v4 = new byte[4];
                await stream.ReadExactlyAsync(v4, token).ConfigureAwait(false);
                return new IPAddress(v4).ToString();
            case 2:
                var name = new byte[await ReadByteAsync(stream, token).ConfigureAwait(false)];
                await stream.ReadExactlyAsync(name, token).ConfigureAwait(false);
                return Encoding.ASCII.GetString(name);
            case 3:
                var v6 = new byte[16];
                await stream.ReadExactlyAsync(v6, token).ConfigureAwait(false);
                return new IPAddress(v6).ToString();
            default:
                throw new InvalidDataException("Unknown VLESS address type.");
        }
    }

    /// <summary>Answers a WebSocket upgrade (the request line's first four bytes are given).</summary>
    private static async Task<Stream> AcceptWebSocketAsync(Stream stream, byte[] first, CancellationToken token)
    {
        var head = new StringBuilder(Encoding.ASCII.GetString(first));
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (head.Length > 16384) throw new InvalidDataException("WebSocket request head is too long.");
            await stream.ReadExactlyAsync(one, token).ConfigureAwait(false);
            head.Append((char)one[0]);
        }
        var key = head.ToString().Split("\r\n").Select(l => l.Split(':', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim()
                  ?? throw new InvalidDataException("Not a WebSocket upgrade.");
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), token).ConfigureAwait(false);
        var socket = System.Net.WebSockets.WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
        return new WebSocketDuplexStream(socket, stream);
    }

    /// <summary>Binary WebSocket messages as a byte stream.</summary>
    private sealed class WebSocketDuplexStream(System.Net.WebSockets.WebSocket socket, Stream transport) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                if (socket.State is not (WebSocketState.Open or WebSocketState.CloseSent)) return 0;
                var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return 0;
                if (result.Count > 0) return result.Count;
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            => socket.SendAsync(buffer, WebSocketMessageType.Binary, true, cancellationToken);

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) { socket.Dispose(); transport.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
