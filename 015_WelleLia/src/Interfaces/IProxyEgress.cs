using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Interfaces;

// Transport for proxy consumers: they speak the protocol with the client and hand the
// resolved destination to an implementation, which carries the bytes to the server.
public interface IProxyEgress
{
    /// <summary>
    /// Returns a stream to host:port carried through the server.
    /// </summary>
    Task<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Opens a UDP association bound to one destination.
    /// </summary>
    Task<IProxyUdpSession> OpenUdpAsync(string host, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Sends one datagram; replies go back to the client endpoint through the given callback.
    /// </summary>
    Task SendUdpAsync(string host, int port, ReadOnlyMemory<byte> payload, IPEndPoint client, System.Func<ProxyDatagram, IPEndPoint, CancellationToken, System.Threading.Tasks.ValueTask> reply, CancellationToken cancellationToken);
}

// A bidirectional UDP association for one destination.
public interface IProxyUdpSession : System.IAsyncDisposable
{
    System.Threading.Tasks.ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken token);
    System.Threading.Tasks.ValueTask<ProxyDatagram> ReceiveAsync(CancellationToken token);
}
