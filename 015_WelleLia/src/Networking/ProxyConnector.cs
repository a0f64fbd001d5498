using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace WelleLia.Networking;

/// <summary>
/// Opens a TCP connection to host:port through one proxy: HTTP(S) CONNECT or SOCKS5 (socks5 resolves
/// the target locally, socks5h hands the name to the proxy).
/// </summary>
internal static class ProxyConnector
{
    /// <param name="ownsSocket">Whether disposing the returned stream closes the socket.</param>
    internal static async Task<Stream> ConnectAsync(Socket socket, ProxyOptions proxy, string host, int port, CancellationToken token,
        string source, bool ownsSocket, Func<Socket, string, int, CancellationToken, Task>? nativeConnect = null)
    {
        var trace = ProxyDiagnostics.Begin("proxy TCP", host, port, proxy, source);
        Stream stream = null;
        try
        {
            trace.Stage = "proxy connect";
            if (nativeConnect is not null) await nativeConnect(socket, proxy.Host, proxy.Port, token).ConfigureAwait(false);
            else await socket.ConnectAsync(proxy.Host, proxy.Port, token).ConfigureAwait(false);
            stream = new NetworkStream(socket, ownsSocket);
            if (proxy.Scheme == "https")
            {
                trace.Stage = "proxy TLS";
                var tls = new SslStream(stream, false);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = proxy.Host }, token).ConfigureAwait(false);
                stream = tls;
            }
            trace.Stage = "proxy handshake";
            if (proxy.SupportsUdp) await Socks5ConnectAsync(stream, proxy, host, port, token).ConfigureAwait(false);
            else await HttpConnectAsync(stream, proxy, host, port, token).ConfigureAwait(false);
            trace.Connected(socket.RemoteEndPoint);
            return stream;
        }
        catch (Exception error)
        {
            trace.Failed(error);
            stream?.Dispose();
            throw;
        }
    }

    private static async Task HttpConnectAsync(Stream stream, ProxyOptions proxy, string host, int port, CancellationToken token)
    {
        var authority = ProxyDiagnostics.Endpoint(host, port);
        var request = new StringBuilder($"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n");
        if (proxy.HasCredentials)
            request.Append("Proxy-Authorization: Basic ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.Username + ":" + proxy.Password))).Append("\r\n");
        request.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()), token).ConfigureAwait(false);
        // The reply head is read one byte at a time so no tunnel byte is consumed.
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (head.Length > 16 * 1024) throw new ProxyProtocolException("HTTP proxy reply head is too long.");
            if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0) throw new ProxyProtocolException("HTTP proxy closed during CONNECT.");
            head.Append((char)one[0]);
        }
        var status = head.ToString().Split(' ', 3);
        if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || status[1] != "200")
            throw new ProxyProtocolException($"HTTP proxy refused CONNECT: {head.ToString().Split('\r')[0]}");
    }

    internal static async Task Socks5ConnectAsync(Stream stream, ProxyOptions proxy, string host, int port, CancellationToken token, byte command = 1)
    {
        await Socks5GreetAsync(stream, proxy, token).ConfigureAwait(false);
        var target = await Socks5AddressAsync(proxy, host, token).ConfigureAwait(false);
        var request = new byte[3 + target.Length + 2];
        request[0] = 5; request[1] = command; request[2] = 0;
        target.CopyTo(request, 3);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(3 + target.Length), (ushort)port);
        await stream.WriteAsync(request, token).ConfigureAwait(false);
        await ReadSocks5ReplyAsync(stream, token).ConfigureAwait(false);
    }

    internal static async Task Socks5GreetAsync(Stream stream, ProxyOptions proxy, CancellationToken token)
    {
        await stream.WriteAsync(proxy.HasCredentials ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, token).ConfigureAwait(false);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, token).ConfigureAwait(false);
        if (choice[0] != 5) throw new ProxyProtocolException("Not a SOCKS5 proxy.");
        if (choice[1] == 2 && proxy.HasCredentials)
        {
            var user = Encoding.UTF8.GetBytes(proxy.Username);
            var pass = Encoding.UTF8.GetBytes(proxy.Password);
            var auth = new byte[3 + user.Length + pass.Length];
            auth[0] = 1; auth[1] = (byte)user.Length; user.CopyTo(auth, 2);
            auth[2 + user.Length] = (byte)pass.Length; pass.CopyTo(auth, 3 + user.Length);
            await stream.WriteAsync(auth, token).ConfigureAwait(false);
            await stream.ReadExactlyAsync(choice, token).ConfigureAwait(false);
            if (choice[1] != 0) throw new ProxyProtocolException("SOCKS5 proxy rejected the credentials.");
        }
        else if (choice[1] != 0) throw new ProxyProtocolException("SOCKS5 proxy offers no usable authentication method.");
    }

    /// <summary>Reads a SOCKS5 reply and returns its bound address.</summary>
    internal static async Task<IPEndPoint> ReadSocks5ReplyAsync(Stream stream, CancellationToken token)
    {
        var head = new byte[4];
        await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
        if (head[0] != 5) throw new ProxyProtocolException("Invalid SOCKS5 reply.");
        if (head[1] != 0) throw new ProxyProtocolException($"SOCKS5 proxy refused the request (code {head[1]}).");
        byte[] address;
        switch (head[3])
        {
            case 1: address = new byte[4]; break;
            case 4: address = new byte[16]; break;
            case 3:
                var length = new byte[1];
                await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
                address = new byte[length[0]];
                break;
            default: throw new ProxyProtocolException("Invalid SOCKS5 reply address.");
        }
        await stream.ReadExactlyAsync(address, token).ConfigureAwait(false);
        var portBytes = new byte[2];
        await stream.ReadExactlyAsync(portBytes, token).ConfigureAwait(false);
        var ip = head[3] == 3 ? IPAddress.Any : new IPAddress(address);
        return new IPEndPoint(ip, BinaryPrimitives.ReadUInt16BigEndian(portBytes));
    }

    private static async Task<byte[]> Socks5AddressAsync(ProxyOptions proxy, string host, CancellationToken token)
    {
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var ip) && proxy.ResolveDnsLocally)
            ip = (await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false)).First();
        if (ip is not null)
        {
            var bytes = ip.GetAddressBytes();
            return [(byte)(bytes.Length == 4 ? 1 : 4), .. bytes];
        }
        var name = Encoding.ASCII.GetBytes(new System.Globalization.IdnMapping().GetAscii(host));
        if (name.Length > 255) throw new ArgumentException("Host name is too long for SOCKS5.");
        return [3, (byte)name.Length, .. name];
    }
}
