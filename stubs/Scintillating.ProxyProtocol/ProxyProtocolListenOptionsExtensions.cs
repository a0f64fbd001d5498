// Stands in for the Scintillating.ProxyProtocol.Middleware package (not served by any registry):
// the ListenOptions.UseProxyProtocol() connection middleware that reads a PROXY protocol header
// (v1 text or v2 binary, parsed by 005's LoopbackProxyFrontend.Parse) ahead of the TLS handshake and
// makes the source address the connection's remote endpoint. A connection without a header passes as is.
using System.Buffers;
using System.Net;
using Jalvolor.ProxyProtocol;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Scintillating.ProxyProtocol.Middleware;

public static class ProxyProtocolListenOptionsExtensions
{
    private const int MaxHeaderLength = 4096;

    public static ListenOptions UseProxyProtocol(this ListenOptions listenOptions)
    {
        listenOptions.Use(next => async connection =>
        {
            if (await ReadHeaderAsync(connection) is { } source)
                connection.RemoteEndPoint = source;
            await next(connection);
        });
        return listenOptions;
    }

    private static async Task<IPEndPoint?> ReadHeaderAsync(ConnectionContext connection)
    {
        var input = connection.Transport.Input;
        while (true)
        {
            var result = await input.ReadAsync(connection.ConnectionClosed);
            var buffer = result.Buffer;
            var (status, origin, length) = LoopbackProxyFrontend.Parse(buffer.Slice(0, Math.Min(buffer.Length, MaxHeaderLength)).ToArray());
            switch (status)
            {
                case ProxyHeaderStatus.Proxied or ProxyHeaderStatus.Unknown:
                    input.AdvanceTo(buffer.GetPosition(length));
                    return origin;
                case ProxyHeaderStatus.Missing:
                    input.AdvanceTo(buffer.Start);
                    return null;
                case null when !result.IsCompleted:
                    input.AdvanceTo(buffer.Start, buffer.End);
                    continue;
                default:
                    throw new InvalidDataException("Invalid PROXY protocol header.");
            }
        }
    }
}
