/*
 * Opens a tunnel through an HTTP proxy. ConnectAsync dials the configured proxy over TCP, sends a
 * CONNECT request naming the destination (with Basic credentials when a user is set), reads the
 * reply headers through ReadHeadersAsync, and hands back the raw stream only on status 200. On any
 * failure the failure is recorded on the diagnostics trace, the socket is disposed and the
 * exception is rethrown. UDP relaying is refused, and disposal has nothing to release because only
 * constructor settings are kept between calls.
 */
using System.Net;
using System.Net.Sockets;
using WelleLia.Interfaces;
using WelleLia.Networking;

namespace WelleLia.Tunnels.Upstreams
{
    public sealed class HttpConnectUpstreamProxy(
        string host,
        int port,
        string? user = null,
        string? pass = null
    ) : IUpstreamProxy, IAsyncDisposable
    {
        /// <summary>
        /// Cap on the reply header bytes ReadHeadersAsync accepts before it fails with a protocol
        /// error.
        /// </summary>
        private const int MaxResponseHeaderBytes = 8192;

        /// <summary>
        /// Only host is checked for null at construction; port, user and pass are stored as given.
        /// </summary>
        private readonly string _host = host ?? throw new ArgumentNullException(nameof(host));
        private readonly int _port = port;
        private readonly string? _user = user;
        private readonly string? _pass = pass;

        public async Task<NetworkStream> ConnectAsync(
            IPAddress? destIp,
            string? destDomain,
            ushort destPort,
            CancellationToken ct
        )
        {
            // Declared outside the try so the catch block can dispose it; it is set to null once
            // the caller takes ownership.
            TcpClient? tcp = null;
            ProxyDiagnostics.ConnectionTrace trace = ProxyDiagnostics.Begin(
                "HTTP upstream socket",
                _host,
                _port,
                null,
                "tunnel upstream setting"
            );
            try
            {
                tcp = new TcpClient();
                await tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
                NetworkStream stream = tcp.GetStream();

                // An address wins over destDomain, and IPv6 literals are bracketed so the port
                // suffix stays parseable, e.g. ::1 with port 443 becomes [::1]:443 in the request
                // line.
                string? dest = destIp is { AddressFamily: AddressFamily.InterNetworkV6 } ? $"[{destIp}]" : destIp?.ToString() ?? destDomain;
                if (string.IsNullOrEmpty(dest))
                {
                    throw new ArgumentException(
                        "Either destIp or destDomain must be provided"
                    );
                }

                trace.Stage = "HTTP upstream CONNECT";
                ProxyDiagnostics.Write(
                    $"HTTP upstream CONNECT target={ProxyDiagnostics.Endpoint(dest, destPort)}; "
                        + $"upstream={ProxyDiagnostics.Endpoint(_host, _port)}; auth={(string.IsNullOrEmpty(_user) ? "none" : "Basic")}; destination-DNS=proxy."
                );

                // Stays empty when no user is set, so no auth header line is added to the request.
                string authHeader = string.Empty;
                if (!string.IsNullOrEmpty(_user))
                {
                    // Credentials are user:pass as ASCII, Base64-encoded; a null pass interpolates
                    // as empty, giving "user:".
                    string credentials = Convert.ToBase64String(
                        System.Text.Encoding.ASCII.GetBytes($"{_user}:{_pass}")
                    );
                    authHeader = $"Proxy-Authorization: Basic {credentials}\r\n";
                }

                // The Host header repeats the request target, and the final bare CRLF ends the
                // header block.
                string connectRequest =
                    $"CONNECT {dest}:{destPort} HTTP/1.1\r\n"
                    + $"Host: {dest}:{destPort}\r\n"
                    + authHeader
                    + "Proxy-Connection: Keep-Alive\r\n"
                    + "\r\n";

                byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes(connectRequest);
                await stream.WriteAsync(requestBytes, 0, requestBytes.Length, ct).ConfigureAwait(false);

                string response = await ReadHeadersAsync(stream, ct).ConfigureAwait(false);
                // Only the status line is inspected: text before the first CR split on spaces,
                // e.g. "HTTP/1.1 200 Connection established" gives "HTTP/1.1", "200" and the
                // reason words.
                string[] statusLineParts = response.Split('\r') [0].Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Rejects any reply that is not HTTP/1.0 or 1.1 with a three-digit numeric code
                // from 100 to 599.
                if (statusLineParts.Length < 2
                    || (!statusLineParts[0].Equals("HTTP/1.1", StringComparison.OrdinalIgnoreCase) && !statusLineParts[0].Equals("HTTP/1.0", StringComparison.OrdinalIgnoreCase))
                    || statusLineParts[1].Length != 3
                    || !int.TryParse(statusLineParts[1], out int statusCode)
                    || statusCode < 100
                    || statusCode > 599
                )
                {
                    throw new ProxyProtocolException("Invalid HTTP upstream CONNECT response.");
                }

                // Every status other than 200, including other 2xx codes, is treated as a failed
                // CONNECT.
                if (statusCode != 200)
                {
                    throw new ProxyProtocolException(
                        $"HTTP upstream CONNECT failed (status {statusCode})."
                    );
                }

                ProxyDiagnostics.Write("HTTP upstream CONNECT established.");
                NetworkStream returnedStream = stream;
                // Clearing tcp keeps the catch block from disposing the socket behind the returned
                // stream.
                tcp = null;
                return returnedStream;
            }
            catch (Exception ex)
            {
                trace.Failed(ex);
                tcp?.Dispose();
                throw;
            }
        }

        public Task<(IPEndPoint, IDisposable)> CreateUdpAssociateAsync(
            CancellationToken ct
        )
        {
            throw new NotSupportedException("HTTP proxy does not support UDP ASSOCIATE");
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Reads one byte at a time, so nothing past the blank line ending the headers is taken
        /// from the stream; those later bytes belong to the tunnel.
        /// </summary>
        private static async Task<string> ReadHeadersAsync(
            Stream stream,
            CancellationToken ct
        )
        {
            List<byte> buffer = [];
            byte[] singleByteBuffer = new byte[1];
            // Progress through CR LF CR LF: 0 nothing matched, 1 after CR, 2 after CRLF, 3 after
            // CRLF CR.
            int consecutiveCrLf = 0;

            while (buffer.Count < MaxResponseHeaderBytes)
            {
                ct.ThrowIfCancellationRequested();
                if (
                    await stream.ReadAsync(singleByteBuffer, 0, 1, ct).ConfigureAwait(false)
                    == 0
                )
                {
                    throw new EndOfStreamException(
                        "HTTP upstream closed before the CONNECT response headers completed."
                    );
                }

                byte b = singleByteBuffer[0];
                buffer.Add(b);

                switch (consecutiveCrLf)
                {
                    case 0:
                        consecutiveCrLf = b == 0x0D ? 1 : 0;
                        break;
                    case 1:
                        // A repeated CR stays in state 1, so CR CR LF is still read as one line
                        // ending.
                        consecutiveCrLf = b == 0x0A ? 2 : b == 0x0D ? 1 : 0;
                        break;
                    case 2:
                        consecutiveCrLf = b == 0x0D ? 3 : 0;
                        break;
                    case 3:
                        if (b == 0x0A)
                        {
                            // The returned text includes the terminating blank line.
                            return System.Text.Encoding.ASCII.GetString(buffer.ToArray());
                        }

                        // A stray CR restarts the match at state 1 instead of 0, so it can begin
                        // the next CRLF.
                        consecutiveCrLf = b == 0x0D ? 1 : 0;
                        break;
                }
            }

            // Reached when 8192 bytes have been read without finding the header terminator.
            throw new ProxyProtocolException(
                "HTTP upstream CONNECT response headers exceed 8 KiB."
            );
        }
    }
}
