using System.Net;
using System.Net.Sockets;

namespace WelleLia.Networking;

/// <summary>
/// A SOCKS5 UDP association for one relay destination. The tunnel sends plain datagrams to
/// LocalEndPoint; the bridge wraps them for the proxy's relay and unwraps the replies.
/// </summary>
internal sealed class Socks5UdpBridge : IDisposable
{
    private readonly Stream control;
    private readonly UdpClient local;
    private readonly UdpClient relay;
    private readonly CancellationTokenSource lifetime = new();
    private IPEndPoint consumer;

    private Socks5UdpBridge(Stream control, UdpClient local, UdpClient relay)
    {
        this.control = control; this.local = local; this.relay = relay;
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)local.Client.LocalEndPoint;

    internal static async Task<Socks5UdpBridge> StartAsync(ProxyOptions proxy, string host, int port, CancellationToken token,
        string source, Func<Socket, string, int, CancellationToken, Task>? nativeConnect)
    {
        var socket = MySocket.GetSocket();
        Stream control = null;
        try
        {
            if (nativeConnect is not null) await nativeConnect(socket, proxy.Host, proxy.Port, token).ConfigureAwait(false);
            else await socket.ConnectAsync(proxy.Host, proxy.Port, token).ConfigureAwait(false);
            control = new NetworkStream(socket, true);
            await ProxyConnector.Socks5GreetAsync(control, proxy, token).ConfigureAwait(false);
            await control.WriteAsync(new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, token).ConfigureAwait(false);
            var bound = await ProxyConnector.ReadSocks5ReplyAsync(control, token).ConfigureAwait(false);
            if (bound.Address.Equals(IPAddress.Any) || bound.Address.Equals(IPAddress.IPv6Any))
                bound = new IPEndPoint(((IPEndPoint)socket.RemoteEndPoint).Address, bound.Port);
            var target = IPAddress.TryParse(host, out var ip) ? ip : (await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false)).First();
            var relay = new UdpClient(bound.AddressFamily);
            relay.Connect(bound);
            var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var bridge = new Socks5UdpBridge(control, local, relay);
            ProxyDiagnostics.Write($"SOCKS5 UDP association {bound} for {ProxyDiagnostics.Endpoint(host, port)}; source={source}.");
            _ = bridge.PumpOutAsync(new IPEndPoint(target, port));
            _ = bridge.PumpInAsync();
            return bridge;
        }
        catch
        {
            if (control is null) socket.Dispose(); else control.Dispose();
            throw;
        }
    }

    private async Task PumpOutAsync(IPEndPoint target)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                UdpReceiveResult datagram;
                try { datagram = await local.ReceiveAsync(lifetime.Token).ConfigureAwait(false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                consumer = datagram.RemoteEndPoint;
                var packet = new WelleLia.Interfaces.ProxyDatagram(target, datagram.Buffer).ToSocks5Packet();
                await relay.SendAsync(packet, lifetime.Token).ConfigureAwait(false);
            }
        }
        catch { Dispose(); }
    }

    private async Task PumpInAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var datagram = await relay.ReceiveAsync(lifetime.Token).ConfigureAwait(false);
                var reply = WelleLia.Interfaces.ProxyDatagram.FromSocks5Packet(datagram.Buffer);
                if (consumer is not null) await local.SendAsync(reply.Payload, consumer, lifetime.Token).ConfigureAwait(false);
            }
        }
        catch { Dispose(); }
    }

    public void Dispose()
    {
        try { lifetime.Cancel(); } catch { }
        local.Dispose();
        relay.Dispose();
        control.Dispose();
    }
}
