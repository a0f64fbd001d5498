// Stands in for the Scintillating.ProxyProtocol.Middleware package (not served by any registry):
// the ListenOptions.UseProxyProtocol() connection middleware that reads a PROXY protocol v1 line
// ("PROXY TCP4 src dst sport dport\r\n") ahead of the TLS handshake and makes the source address
// the connection's remote endpoint. A connection that does not start with "PROXY " passes as is.
using System.Buffers;
using System.IO.Pipelines;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Scintillating.ProxyProtocol.Middleware;

public static class ProxyProtocolListenOptionsExtensions
{
    private static readonly byte[] Signature = "PROXY "u8.ToArray();
    private const int MaxHeaderLength = 107;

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
            var prefixLength = (int)Math.Min(buffer.Length, Signature.Length);
            var prefix = buffer.Slice(0, prefixLength).ToArray();
            if (!prefix.AsSpan().SequenceEqual(Signature.AsSpan(0, prefixLength)))
            {
                input.AdvanceTo(buffer.Start);
                return null;
            }
            var lineEnd = buffer.PositionOf((byte)'\n');
            if (lineEnd is { } end)
            {
                var line = Encoding.ASCII.GetString(buffer.Slice(0, end).ToArray()).TrimEnd('\r');
                input.AdvanceTo(buffer.GetPosition(1, end));
                return Parse(line);
            }
            if (buffer.Length > MaxHeaderLength || result.IsCompleted)
                throw new InvalidDataException("Invalid PROXY protocol header.");
            input.AdvanceTo(buffer.Start, buffer.End);
        }
    }

    /// <summary>"PROXY TCP4|TCP6 src dst sport dport"; "PROXY UNKNOWN" names no address.</summary>
    private static IPEndPoint? Parse(string line)
    {
        var parts = line.Split(' ');
        if (parts.Length == 6 && parts[1] is "TCP4" or "TCP6"
            && IPAddress.TryParse(parts[2], out var address) && int.TryParse(parts[4], out var port))
            return new IPEndPoint(address, port);
        if (parts.Length >= 2 && parts[1] == "UNKNOWN")
            return null;
        throw new InvalidDataException("Invalid PROXY protocol header.");
    }
}
