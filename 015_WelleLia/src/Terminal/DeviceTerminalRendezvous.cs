using System.Net.Security;
using System.Net.Sockets;
using WelleLia.Networking;

namespace WelleLia.Terminal;

/// <summary>Dials the rendezvous node and announces the role and session.</summary>
public static class DeviceTerminalRendezvous
{
    public static async Task<Stream> ConnectAsync(string node, int port, bool useTls, char role, string sessionId, CancellationToken cancellation)
    {
        var socket = MySocket.GetSocket();
        Stream? stream = null;
        try
        {
            socket.NoDelay = true;
            await OutboundProxy.ConnectSocketAsync(socket, node, port, cancellation).ConfigureAwait(false);
            stream = new NetworkStream(socket, true);
            if (useTls)
            {
                var tls = new SslStream(stream, false);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = node }, cancellation).ConfigureAwait(false);
                stream = tls;
            }
            await stream.WriteAsync(TerminalRendezvousProtocol.CreatePreface(role, sessionId), cancellation).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            if (stream is null) socket.Dispose(); else await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
