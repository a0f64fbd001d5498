/*
 * Relays one HTTP proxy connection per call, either as a CONNECT tunnel or as forwarded plain
 * HTTP, over a client stream that is already accepted. HandleTCPRequestAsync reads the request
 * headers into a pooled buffer under a 30-second handshake deadline and passes them on to
 * ProcessRequestAsync. Plain HTTP requests have their headers rewritten on the way to the server,
 * and the response headers are rewritten on the way back. After that, RelayAsync pumps raw bytes
 * in each direction. Byte counters are shared by every connection on the instance and are drained
 * by the reporting loop started in the constructor, and each pump cancels the shared relay token
 * when it ends so its partner stops too.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using WelleLia.Interfaces;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace WelleLia.Tunnels.Helpers;

/// <summary>
/// Agent HTTP/HTTPS proxy relay over pre-connected client streams.
/// </summary>
public sealed partial class HttpProxyHelper
{
    /// <summary>
    /// Stored as given, including null; when the constructor gets no egress, this field is null.
    /// </summary>
    private readonly IProxyEgress _egress;

    private readonly CancellationToken _token;
    private readonly Guid _userRelayGuidId;
    private readonly ClientRelayPort _clientRelayPort;
    private readonly bool _isAuth;
    private readonly bool _isClientRelay;
    private readonly TcpGlobalRateLimiter? _dlLimiter;
    private readonly TcpGlobalRateLimiter? _ulLimiter;
    private readonly byte[] _credUser;
    private readonly byte[] _credPass;
    private readonly byte[]? _sepBytes;

    /// <summary>
    /// Upload and download byte totals since the last traffic report. They are only added to or
    /// swapped out with Interlocked because several connections update them at once.
    /// </summary>
    private long _byteCountUp;
    private long _byteCountDown;

    private const int RelayBufferSize = 65536;
    private const int MaxHeaderBytes = 16384;
    private const string ForbiddenBody = "<html><body><h1>403 Forbidden</h1><p>Access denied.</p></body></html>";

    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DnsResolveTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reply to CONNECT. It has no body and no Connection header, because the socket then carries
    /// raw tunnel bytes.
    /// </summary>
    private static readonly byte[] Response200 =
        "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray();
    private static readonly byte[] Response400 =
        "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
    /// <summary>
    /// The Content-Length is the ASCII byte count of ForbiddenBody, so the header and body stay in
    /// step if the body text changes.
    /// </summary>
    private static readonly byte[] Response403 = Encoding.ASCII.GetBytes(
        "HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=UTF-8\r\n"
         + $"Content-Length: {Encoding.ASCII.GetByteCount(ForbiddenBody)}\r\n"
         + "Connection: close\r\n\r\n"
         + ForbiddenBody);
    /// <summary>
    /// Unlike the other error replies, this one keeps the connection alive so the client can resend
    /// the request with credentials on the same socket.
    /// </summary>
    private static readonly byte[] Response407 =
        "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"Proxy\"\r\nContent-Length: 0\r\nConnection: keep-alive\r\n\r\n"u8.ToArray();
    private static readonly byte[] Response431 =
        "HTTP/1.1 431 Request Header Fields Too Large\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
    private static readonly byte[] Response502 =
        "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();
    private static readonly byte[] Response504 =
        "HTTP/1.1 504 Gateway Timeout\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();

    /// <summary>
    /// Builds lowercase, colon-terminated prefixes for headers that must not be forwarded past this
    /// hop. The colon makes each prefix match only that exact header name, not a longer name that
    /// starts with it.
    /// </summary>
    private static byte[][] BuildHopByHopPrefixes()
    {
        string[] headers = ["proxy-authorization:", "proxy-connection:", "connection:", "keep-alive:", "te:", "upgrade:"];
        byte[][] prefixes = new byte[headers.Length][];
        for (var i = 0; i < headers.Length; i++)
        {
            prefixes[i] = Encoding.ASCII.GetBytes(headers[i]);
        }

        return prefixes;
    }

    private static readonly byte[][] s_hopByHopPrefixes = BuildHopByHopPrefixes();

    /// <summary>
    /// Added to rewritten response headers after the client's own connection-control headers are
    /// stripped.
    /// </summary>
    private static readonly byte[] s_closeHeaders =
        "Connection: close\r\nProxy-Connection: close\r\n"u8.ToArray();

    /// <summary>
    /// Precomputes everything each connection needs: credential bytes, separator bytes and the
    /// optional rate limiters. It then starts the periodic traffic report. Throws if
    /// clientRelayPort is null.
    /// </summary>
    public HttpProxyHelper(ClientRelayPort clientRelayPort, CancellationToken cancellationToken,
        bool clientRelay = false, IProxyEgress? egress = null)
    {
        _egress = egress;

        _clientRelayPort = clientRelayPort ?? throw new ArgumentNullException(nameof(clientRelayPort));
        _token = cancellationToken;
        _isClientRelay = clientRelay;
        _userRelayGuidId = clientRelayPort.UserDomainGuidId;
        _isAuth = clientRelayPort.BasicAuthentication;
        // A null username or password becomes an empty byte array, so later comparisons never see
        // null.
        _credUser = Encoding.UTF8.GetBytes(clientRelayPort.BasicAuthenticationUsername ?? string.Empty);
        _credPass = Encoding.UTF8.GetBytes(clientRelayPort.BasicAuthenticationPassword ?? string.Empty);
        var sep = clientRelayPort.UpstreamSeperator;
        // _sepBytes stays null when the separator is null or empty, so checking for null alone
        // tells whether a separator is set.
        _sepBytes = !string.IsNullOrEmpty(sep) ? Encoding.UTF8.GetBytes(sep) : null;

        // A limit of zero or less means no limiter. RelayAsync skips throttling when its limiter
        // is null.
        if (clientRelayPort.DownloadRateLimit > 0)
            _dlLimiter = new TcpGlobalRateLimiter(clientRelayPort.DownloadRateLimit);
        if (clientRelayPort.UploadRateLimit > 0)
            _ulLimiter = new TcpGlobalRateLimiter(clientRelayPort.UploadRateLimit);

        // In client-relay mode, the port is registered under its domain GUID, replacing any
        // earlier entry for the same GUID.
        if (clientRelay)
            StaticValues.sessionStatus.UserTunnel.AddOrUpdate(_clientRelayPort.UserDomainGuidId,
                _clientRelayPort, (_, _) => clientRelayPort);

        // The callback swaps both counters to zero atomically, so each report carries only the
        // bytes moved since the previous one.
        TrafficReportingLoop.Start(_token, _userRelayGuidId, _isClientRelay, _clientRelayPort.UserRelayId,
            () => (Interlocked.Exchange(ref _byteCountUp, 0), Interlocked.Exchange(ref _byteCountDown, 0)));
    }

    /// <summary>
    /// Handles an HTTP CONNECT (tunnel) or plain HTTP proxy request.
    /// The clientStream is the already-accepted client stream.
    /// </summary>
    public Task HandleTCPRequestAsync(string clientIp, Stream clientStream)
    {
        // Overload with no per-connection cancellation; only the instance token and the handshake
        // deadline can stop it.
        return HandleTCPRequestAsync(clientIp, clientStream, CancellationToken.None);
    }

    /// <summary>
    /// connectionToken: per-connection cancellation.
    /// </summary>
    public async Task HandleTCPRequestAsync(string clientIp, Stream clientStream,
        CancellationToken connectionToken)
    {
        // Two linked sources are used. The handshake source gets a 30-second deadline for reading
        // and answering headers. The relay source has no deadline, so long transfers are not cut
        // off, and it is cancelled to stop both pump directions.
        using var ctsHandshake = CancellationTokenSource.CreateLinkedTokenSource(_token, connectionToken);
        ctsHandshake.CancelAfter(HandshakeTimeout);
        using var ctsRelay = CancellationTokenSource.CreateLinkedTokenSource(_token, connectionToken);
        // Incremented before the try so that the Decrement in finally is always paired with it.
        TunnelConnectionTracker.Increment(_userRelayGuidId);
        try
        {
            ProxyDiagnostics.Write($"HTTP proxy tunnel request reached agent; tunnel={_userRelayGuidId}; stage=request headers.");
            // The rented array may be larger than MaxHeaderBytes. The reads are capped at
            // MaxHeaderBytes, so header size is limited by the constant, not by the array length.
            byte[] headerBuf = ArrayPool<byte>.Shared.Rent(MaxHeaderBytes);

            int headerLen;
            int headerEndPos;

            try
            {
                (headerLen, headerEndPos) =
                    await ReadHttpHeadersAsync(clientStream, headerBuf, MaxHeaderBytes, ctsHandshake.Token)
                        .ConfigureAwait(false);
            }
            catch
            {
                // Returns the buffer only on a failed read. On the success paths below, each
                // branch returns the buffer itself exactly once.
                ArrayPool<byte>.Shared.Return(headerBuf);
                throw;
            }

            // A length of 0 means the client closed before sending any byte, so the connection
            // ends with no reply.
            if (headerLen <= 0) { ArrayPool<byte>.Shared.Return(headerBuf); return; }
            // A negative end means no blank line was found within 16384 bytes, or the client
            // closed mid-headers. Both cases get 431.
            if (headerEndPos < 0) { await WriteResponseAsync(clientStream, Response431, ctsHandshake.Token).ConfigureAwait(false); ArrayPool<byte>.Shared.Return(headerBuf); return; }

            try
            {
                await ProcessRequestAsync(clientIp, clientStream, headerBuf, headerLen, headerEndPos, ctsHandshake, ctsRelay)
                    .ConfigureAwait(false);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(headerBuf);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is answered with a best-effort 502. The write runs on the relay
            // token because the handshake deadline may already have passed.
            _ = ex;
            try { await WriteResponseAsync(clientStream, Response502, ctsRelay.Token).ConfigureAwait(false); } catch { }
        }
        finally
        {
            TunnelConnectionTracker.Decrement(_userRelayGuidId);
            // The key is the domain GUID string followed directly by the client IP.
            StaticValues.FinishDataExhange(_clientRelayPort.UserDomainGuidId.ToString() + clientIp);
            // Cancelling the relay source here stops any pump task that is still reading, then the
            // client stream is disposed. Errors from either step are ignored so cleanup always
            // finishes.
            try { ctsRelay.Cancel(); } catch { }
            try { clientStream.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Picks a route from proxy settings read from environment variables. The "tcp" scheme is used
    /// for CONNECT targets and "http" for plain requests. A null selection, shown in the log as a
    /// NO_PROXY bypass, connects directly.
    /// </summary>
    private async Task<Stream> ConnectEnvironmentUpstreamAsync(string host, int port, bool isConnect, CancellationToken ct)
    {
        var configuration = ProxyConfiguration.FromEnvironment(Environment.GetEnvironmentVariable);
        var scheme = isConnect ? "tcp" : "http";
        var envProxy = configuration.Select(host, scheme);
        var source = configuration.SourceFor(host, scheme);
        ProxyDiagnostics.Write($"HTTP proxy tunnel environment upstream selected; tunnel={_userRelayGuidId}; " +
                               $"target={ProxyDiagnostics.Endpoint(host, port)}; source={source}; " +
                               $"route={(envProxy is null ? "DIRECT (NO_PROXY bypass)" : envProxy.ToString())}.");
        if (envProxy is null) return await ConnectDirectAsync(host, port, ct).ConfigureAwait(false);
        var socket = MySocket.GetSocket();
        try
        {
            return await ProxyConnector.ConnectAsync(
                socket, envProxy, host, port, ct, "tunnel upstream environment: " + source, true).ConfigureAwait(false);
        }
        catch
        {
            // The socket is disposed only when ProxyConnector.ConnectAsync throws. On success it
            // belongs to the returned stream.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The rewritten request headers go out under the handshake token. After that, the response
    /// path and the client-to-server upload run at the same time on the relay token. Whichever
    /// direction ends first cancels ctsRelay, which also ends the other.
    /// </summary>
    private async Task HandlePlainHttpAsync(
        Stream clientStream,
        Stream serverStream,
        byte[] headerBuf,
        int headerLen,
        int headerEndPos,
        CancellationTokenSource ctsHandshake,
        CancellationTokenSource ctsRelay)
    {
        await ForwardRequestBytesAsync(serverStream, headerBuf, headerLen, headerEndPos, ctsHandshake.Token)
            .ConfigureAwait(false);

        Task[] tasks =
        [
            ForwardResponseAsync(serverStream, clientStream, ctsRelay),
            RelayAsync(clientStream, serverStream, _ulLimiter, ctsRelay, isUpload: true)
        ];
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads response headers from the server. Up to 8 interim 1xx responses are forwarded
    /// unchanged. The final header block is rewritten by WriteFinalHeadersAsync, and then the body
    /// is streamed with the download limiter.
    /// </summary>
    private async Task ForwardResponseAsync(Stream serverStream, Stream clientStream, CancellationTokenSource ctsRelay)
    {
        byte[] buf = ArrayPool<byte>.Shared.Rent(MaxHeaderBytes);

        try
        {
            int have = 0;
            var interim = 0;
            while (true)
            {
                (int len, int end) = await ReadMoreHeadersAsync(serverStream, buf, have, ctsRelay.Token).ConfigureAwait(false);
                // The server closed before any header byte, or before more arrived, so the whole
                // relay is cancelled and the body relay is never started.
                if (len <= 0) { try { ctsRelay.Cancel(); } catch { } return; }

                // Only len - have is counted, because the have bytes left over from the previous
                // block were already counted when they were read.
                Interlocked.Add(ref _byteCountDown, len - have);
                TunnelTrafficTracker.RecordBytes(_userRelayGuidId, 0, len - have);

                // For "HTTP/1.1 100 Continue", index 9 holds the first status digit, '1'.
                // Requiring end >= 12 keeps that index inside the header block.
                var isInterim = end >= 12 && buf[9] == (byte)'1' && SpanStartsWithAscii(buf.AsSpan(0, end), "HTTP/1.");
                // Negative end, a non-1xx status, or a ninth interim block all go to
                // WriteFinalHeadersAsync. The loop then exits and the body relay takes over.
                if (end < 0 || !isInterim || interim >= 8) { await WriteFinalHeadersAsync(clientStream, buf, len, end, ctsRelay.Token).ConfigureAwait(false); break; }

                await clientStream.WriteAsync(buf.AsMemory(0, end), ctsRelay.Token).ConfigureAwait(false);
                // Bytes read past this interim block belong to the next response. They are moved
                // to the start of the buffer and passed as have on the next read.
                have = len - end;
                if (have > 0) Buffer.BlockCopy(buf, end, buf, 0, have);
                interim++;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            // Errors other than cancellation also cancel the relay, so the upload pump does not
            // keep running alone.
            try { ctsRelay.Cancel(); } catch { } return;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }

        // Reached only after the final headers are written. The pooled header buffer has already
        // been returned by then.
        await RelayAsync(serverStream, clientStream, _dlLimiter, ctsRelay, isUpload: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Like ReadHttpHeadersAsync, but first searches the have bytes already in the buffer. A second
    /// response that is already fully buffered is returned with no read.
    /// </summary>
    private static async ValueTask<(int length, int endPos)> ReadMoreHeadersAsync(Stream stream, byte[] buf,
        int have, CancellationToken ct)
    {
        int endPos = have > 0 ? FindDoubleCrLf(buf, 0, have) : -1;
        if (endPos >= 0) return (have, endPos);

        int total = have;
        while (total < MaxHeaderBytes)
        {
            int n = await stream.ReadAsync(buf.AsMemory(total, MaxHeaderBytes - total), ct).ConfigureAwait(false);
            // A return of (0, 0) means a clean close with nothing buffered. (n, -1) means the
            // stream ended partway through a header block.
            if (n == 0) return (total, total > 0 ? -1 : 0);
            // Searching resumes three bytes back, so a terminator split across reads is still
            // found. For example, if the last read ended in "\r\n\r" at total 100, the search
            // starts at 97.
            int searchFrom = Math.Max(0, total - 3);
            total += n;
            endPos = FindDoubleCrLf(buf, searchFrom, total);
            if (endPos >= 0) return (total, endPos);
        }

        return (total, -1);
    }

    /// <summary>
    /// Writes the final response headers with Connection, Proxy-Connection and Keep-Alive removed
    /// and close headers added, so the client treats the connection as single-use. Any body bytes
    /// already read follow the headers.
    /// </summary>
    private static async Task WriteFinalHeadersAsync(Stream clientStream, byte[] buf, int len, int end,
        CancellationToken ct)
    {
        // With no complete header block (end < 0), the bytes are passed through untouched.
        if (end < 0) { await clientStream.WriteAsync(buf.AsMemory(0, len), ct).ConfigureAwait(false); return; }

        // The output cannot exceed end bytes plus the added close headers and CRLF, because lines
        // are only removed, never lengthened.
        var outBuf = ArrayPool<byte>.Shared.Rent(end + s_closeHeaders.Length + 2);
        int outPos = 0;

        try
        {
            var span = buf.AsSpan(0, end);
            var lineStart = 0;
            var first = true;
            while (lineStart < span.Length)
            {
                int lineEnd = FindCrLf(span, lineStart);
                if (lineEnd < 0) break;

                var line = span.Slice(lineStart, lineEnd - lineStart);

                // The empty line ends the header block. The close headers go just before it, and
                // then the closing CRLF is written.
                if (line.IsEmpty)
                {
                    s_closeHeaders.CopyTo(outBuf.AsSpan(outPos));
                    outPos += s_closeHeaders.Length;
                    outBuf[outPos++] = 13; outBuf[outPos++] = 10;
                    break;
                }

                // The status line is always kept, even if its text happens to start like a header
                // name.
                if (first ||
                    (!StartsWithIgnoreCaseAscii(line, "connection:"u8) &&
                     !StartsWithIgnoreCaseAscii(line, "proxy-connection:"u8) &&
                     !StartsWithIgnoreCaseAscii(line, "keep-alive:"u8)))
                {
                    line.CopyTo(outBuf.AsSpan(outPos));
                    outPos += line.Length;
                    outBuf[outPos++] = 13; outBuf[outPos++] = 10;
                }

                first = false;
                lineStart = lineEnd + 2;
            }

            await clientStream.WriteAsync(outBuf.AsMemory(0, outPos), ct).ConfigureAwait(false);

            if (len > end)
                await clientStream.WriteAsync(buf.AsMemory(end, len - end), ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(outBuf);
        }
    }

    /// <summary>
    /// Sends the request headers to the server in rewritten form: the request line moves from
    /// absolute URI to origin form, hop-by-hop headers are dropped, and "Connection: close" is
    /// added. Then any body bytes that arrived with the headers are sent.
    /// </summary>
    private static async Task ForwardRequestBytesAsync(Stream serverStream, byte[] headerBuf, int headerLen,
        int headerEndPos, CancellationToken ct)
    {
        // The 64 spare bytes cover the added "Connection: close" line. The request-line rewrite
        // cannot grow the line, since it drops at least the 7-byte scheme and adds at most one
        // '/'.
        byte[] rented = ArrayPool<byte>.Shared.Rent(headerLen + 64);

        try
        {
            int outPos = 0;
            var span = new ReadOnlySpan<byte>(headerBuf, 0, headerEndPos);
            int lineStart = 0;
            var firstLine = true;

            while (lineStart < span.Length)
            {
                int lineEnd = FindCrLf(span, lineStart);
                // A final line with no CRLF is copied as is. This cannot happen when headerEndPos
                // comes from FindDoubleCrLf, but the copy keeps the output complete.
                if (lineEnd < 0)
                {
                    var remaining = span.Length - lineStart;
                    span.Slice(lineStart, remaining).CopyTo(rented.AsSpan(outPos));
                    outPos += remaining;
                    break;
                }

                var line = span.Slice(lineStart, lineEnd - lineStart);

                if (firstLine)
                {
                    outPos = RewriteRequestLine(line, rented, outPos);
                    rented[outPos++] = 13; rented[outPos++] = 10;
                    firstLine = false;
                }
                else
                {
                    // The client's own connection headers were stripped as hop-by-hop, so this
                    // inserted close line is the only one the server sees.
                    if (line.IsEmpty)
                    {
                        "Connection: close\r\n"u8.CopyTo(rented.AsSpan(outPos));
                        outPos += "Connection: close\r\n"u8.Length;
                        rented[outPos++] = 13; rented[outPos++] = 10;
                        break;
                    }

                    if (!IsHopByHopHeader(line))
                    {
                        line.CopyTo(rented.AsSpan(outPos));
                        outPos += line.Length;
                        rented[outPos++] = 13; rented[outPos++] = 10;
                    }
                }

                lineStart = lineEnd + 2;
            }

            if (outPos > 0)
                await serverStream.WriteAsync(rented.AsMemory(0, outPos), ct).ConfigureAwait(false);

            // Bytes after the header terminator are the start of the request body. They are
            // forwarded unchanged; the rest of the body comes through the upload relay.
            if (headerLen > headerEndPos)
                await serverStream
                    .WriteAsync(
                        headerBuf.AsMemory(headerEndPos, headerLen - headerEndPos),
                        ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private static int RewriteRequestLine(ReadOnlySpan<byte> line, byte[] outBuf, int outPos)
    {
        var spaceIdx = line.IndexOf((byte)' ');
        if (spaceIdx <= 0)
        {
            line.CopyTo(outBuf.AsSpan(outPos));
            return outPos + line.Length;
        }

        var method = line[..spaceIdx];

        var rest = line[(spaceIdx + 1)..];

        var http = "http://"u8;
        var https = "https://"u8;

        var schemeLen = 0;
        if (StartsWithIgnoreCaseAscii(rest, http))
            schemeLen = http.Length;
        else if (StartsWithIgnoreCaseAscii(rest, https))
            schemeLen = https.Length;

        if (schemeLen == 0)
        {
            line.CopyTo(outBuf.AsSpan(outPos));
            return outPos + line.Length;
        }

        var afterSchemeFull = rest[schemeLen..];

        var slashIdx = -1;
        var spaceEnd = -1;

        // Scans the host part only up to the first '/' or ' ', whichever comes first. That byte
        // decides whether the path is taken from the line or a '/' is made up.
        for (var i = 0; i < afterSchemeFull.Length; i++)
        {
            var b = afterSchemeFull[i];
            if (b == (byte)'/' && slashIdx < 0) { slashIdx = i; break; }
            if (b == (byte)' ' && spaceEnd < 0) { spaceEnd = i; break; }
        }

        method.CopyTo(outBuf.AsSpan(outPos));
        outPos += method.Length;
        outBuf[outPos++] = (byte)' ';

        if (slashIdx >= 0)
        {
            var path = afterSchemeFull[slashIdx..];
            path.CopyTo(outBuf.AsSpan(outPos));
            outPos += path.Length;
        }
        else
        {
            if (spaceEnd >= 0)
            {
                outBuf[outPos++] = (byte)'/';
                var rest2 = afterSchemeFull[spaceEnd..];
                rest2.CopyTo(outBuf.AsSpan(outPos));
                outPos += rest2.Length;
            }
            else
            {
                outBuf[outPos++] = (byte)'/';
            }
        }

        return outPos;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsHopByHopHeader(ReadOnlySpan<byte> line)
    {
        foreach (var prefix in s_hopByHopPrefixes)
        {
            if (line.Length >= prefix.Length && StartsWithIgnoreCaseAscii(line, prefix)) return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive prefix test that folds only ASCII A–Z to lowercase on both sides. Other
    /// bytes, including UTF-8 sequences, must match exactly.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsWithIgnoreCaseAscii(ReadOnlySpan<byte> span, ReadOnlySpan<byte> prefix)
    {
        if (span.Length < prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++)
        {
            var a = span[i];
            var b = prefix[i];
            if (a is >= 65 and <= 90) a += 32;
            if (b is >= 65 and <= 90) b += 32;
            if (a != b) return false;
        }

        return true;
    }

    /// <summary>
    /// Opens a direct TCP connection. The socket is IPv4-only when JustConnectWithIpv4 is set.
    /// Hostnames are resolved through TunnelDns with a 10-second limit, and only the addresses the
    /// socket's family can reach are tried.
    /// </summary>
    private async Task<Stream> ConnectDirectAsync(string host, int port,
        CancellationToken ct)
    {
        Socket socket = _clientRelayPort.JustConnectWithIpv4
            ? MySocket.GetSocket(_clientRelayPort.UserDomainGuidId, AddressFamily.InterNetwork)
            : MySocket.GetSocket(_clientRelayPort.UserDomainGuidId);

        socket.NoDelay = true;
        TrySetSocketBuffers(socket);

        try
        {
            if (!IPAddress.TryParse(host, out var ipAddress))
            {
                using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                dnsCts.CancelAfter(DnsResolveTimeout);
                try
                {
                    var addresses = await TunnelDns.ResolveAsync(_clientRelayPort.UserDomainGuidId, host, dnsCts.Token).ConfigureAwait(false);
                    // No addresses becomes HostNotFound. Addresses that exist but don't fit the
                    // socket's family become AddressFamilyNotSupported. The caller gets a
                    // SocketException either way.
                    if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
                    var compatible = Array.FindAll(addresses, a => TunnelDns.CanConnect(socket, a));
                    if (compatible.Length == 0) throw new SocketException((int)SocketError.AddressFamilyNotSupported);
                    await socket.ConnectAsync(compatible, port, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("DNS resolve timeout for " + host);
                }
            }
            else
            {
                await socket.ConnectAsync(ipAddress, port, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            try
            {
                // The socket is disposed on every failure path before rethrowing, so a failed
                // connect leaves nothing open.
                socket.Dispose();
            }
            catch
            {
            }

            throw;
        }

        // The stream owns the socket, so disposing the stream closes the connection.
        return new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// Copies bytes one way until end of stream, cancellation or any error. Each chunk is throttled
    /// before it is written and counted only after a successful write. All exceptions are
    /// swallowed.
    /// </summary>
    private async Task RelayAsync(Stream src, Stream dst, TcpGlobalRateLimiter? limiter,
        CancellationTokenSource ctsRelay, bool isUpload)
    {
        byte[]? rentedBuf = null;
        try
        {
            rentedBuf = ArrayPool<byte>.Shared.Rent(RelayBufferSize);
            int n;

            // The direction is chosen once, outside the loop, so the up or down counter is picked
            // per stream instead of per chunk.
            if (isUpload)
            {
                while ((n = await src.ReadAsync(rentedBuf.AsMemory(0, RelayBufferSize), ctsRelay.Token)
                           .ConfigureAwait(false)) > 0)
                {
                    if (limiter is not null)
                        await limiter.ThrottleAsync(n, ctsRelay.Token).ConfigureAwait(false);
                    await dst.WriteAsync(rentedBuf.AsMemory(0, n), ctsRelay.Token).ConfigureAwait(false);
                    Interlocked.Add(ref _byteCountUp, n);
                    TunnelTrafficTracker.RecordBytes(_userRelayGuidId, n, 0);
                }
            }
            else
            {
                while ((n = await src.ReadAsync(rentedBuf.AsMemory(0, RelayBufferSize), ctsRelay.Token)
                           .ConfigureAwait(false)) > 0)
                {
                    if (limiter is not null)
                        await limiter.ThrottleAsync(n, ctsRelay.Token).ConfigureAwait(false);
                    await dst.WriteAsync(rentedBuf.AsMemory(0, n), ctsRelay.Token).ConfigureAwait(false);
                    Interlocked.Add(ref _byteCountDown, n);
                    TunnelTrafficTracker.RecordBytes(_userRelayGuidId, 0, n);
                }
            }
        }
        catch
        {
        } // OperationCanceled or IO error — normal relay termination
        finally
        {
            if (rentedBuf is not null) ArrayPool<byte>.Shared.Return(rentedBuf);
            // Whatever ends this direction, cancelling the shared source makes the opposite pump's
            // pending read throw and end too.
            try { ctsRelay.Cancel(); } catch { }
        }
    }

    /// <summary>
    /// Reads until "\r\n\r\n" is found or maxBytes is filled. It returns the total bytes read and
    /// the position just past the terminator. Bytes past that position may already be body data.
    /// </summary>
    private static async ValueTask<(int length, int endPos)> ReadHttpHeadersAsync(Stream stream, byte[] buf,
        int maxBytes, CancellationToken ct)
    {
        int total = 0;
        while (total < maxBytes)
        {
            int bytesRead =
                await stream.ReadAsync(buf.AsMemory(total, maxBytes - total), ct).ConfigureAwait(false);
            if (bytesRead == 0) return (total, total > 0 ? -1 : 0);

            int searchFrom = Math.Max(0, total - 3);
            total += bytesRead;

            int endPos = FindDoubleCrLf(buf, searchFrom, total);
            if (endPos >= 0) return (total, endPos);
        }

        return (total, -1);
    }

    /// <summary>Finds "\r\n\r\n" in buf[start..end]; returns index AFTER the sequence.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FindDoubleCrLf(byte[] buf, int start, int end)
    {
        // For example, with bytes "A\r\n\r\n" and end 5, i = 1 matches, so the method returns 5.
        for (int i = start; i <= end - 4; i++)
            if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10)
                return i + 4;
        return -1;
    }

    /// <summary>Finds "\r\n" in span[from..]; returns -1 if not found.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FindCrLf(ReadOnlySpan<byte> span, int from)
    {
        // Returns the index of the '\r', not the position after it. Callers add 2 to reach the
        // next line.
        for (int i = from; i < span.Length - 1; i++)
            if (span[i] == 13 && span[i + 1] == 10) return i;
        return -1;
    }

    /// <summary>
    /// Returns the credential token from the first Proxy-Authorization or Authorization header that
    /// uses the Basic scheme, with spaces trimmed on both sides. It returns an empty span when
    /// there is none. Scanning stops at the first empty line, so body bytes are never searched.
    /// </summary>
    private static ReadOnlySpan<byte> FindAuthHeaderValue(ReadOnlySpan<byte> header)
    {
        var proxyAuthPrefix = "proxy-authorization:"u8;
        var authPrefix = "authorization:"u8;
        var basicPrefix = "basic "u8;
        var pos = 0;

        while (pos < header.Length)
        {
            var lineEnd = FindCrLf(header, pos);
            var line = lineEnd >= 0 ? header[pos..lineEnd] : header[pos..];
            if (line.IsEmpty) break;

            ReadOnlySpan<byte> valuePart = default;
            if (StartsWithIgnoreCaseAscii(line, proxyAuthPrefix))
                valuePart = line[proxyAuthPrefix.Length..];
            else if (StartsWithIgnoreCaseAscii(line, authPrefix))
                valuePart = line[authPrefix.Length..];

            if (!valuePart.IsEmpty)
            {
                while (valuePart.Length > 0 && valuePart[0] == (byte)' ')
                    valuePart = valuePart[1..];

                if (StartsWithIgnoreCaseAscii(valuePart, basicPrefix))
                {
                    var encoded = valuePart[basicPrefix.Length..];

                    while (encoded.Length > 0 && encoded[^1] == (byte)' ')
                        encoded = encoded[..^1];
                    return encoded;
                }
            }

            if (lineEnd < 0) break;
            pos = lineEnd + 2;
        }

        return default;
    }

    /// <summary>
    /// Finds the target host and port. For CONNECT, it reads the authority after the 8-byte
    /// "CONNECT " prefix. Otherwise it tries an absolute http/https URI in the request line, and
    /// then falls back to the Host header. A port of 0 means none was given or it was invalid.
    /// </summary>
    private static (string host, int port) ExtractTargetFromBytes(ReadOnlySpan<byte> header, bool isConnect)
    {
        var firstLineEnd = FindCrLf(header, 0);
        if (firstLineEnd < 0) return (string.Empty, 0);

        var requestLine = header[..firstLineEnd];

        if (isConnect)
        {
            // Assumes the line starts with "CONNECT " when isConnect is true. For "CONNECT
            // example.com:443 HTTP/1.1", the text after the space is cut down to
            // "example.com:443".
            if (requestLine.Length <= 8) return (string.Empty, 0);
            var after = requestLine[8..];
            var space = after.IndexOf((byte)' ');
            if (space > 0) after = after[..space];
            return SplitHostPortBytes(after);
        }

        var firstSpace = requestLine.IndexOf((byte)' ');
        if (firstSpace > 0)
        {
            var urlPart = requestLine[(firstSpace + 1)..];
            var http = "http://"u8;
            var https = "https://"u8;
            int schemeLen = 0;
            if (StartsWithIgnoreCaseAscii(urlPart, http))
                schemeLen = http.Length;
            else if (StartsWithIgnoreCaseAscii(urlPart, https))
                schemeLen = https.Length;

            if (schemeLen > 0)
            {
                var afterScheme = urlPart[schemeLen..];
                int end = -1;
                for (var i = 0; i < afterScheme.Length; i++)
                {
                    var b = afterScheme[i];
                    if (b == (byte)'/' || b == (byte)' ' || b == (byte)'?') { end = i; break; }
                }

                var hpSpan = end >= 0 ? afterScheme[..end] : afterScheme;
                if (!hpSpan.IsEmpty)
                    return SplitHostPortBytes(hpSpan);
            }
        }

        var hostPrefix = "host:"u8;
        var pos = firstLineEnd + 2;

        while (pos < header.Length)
        {
            var lineEnd = FindCrLf(header, pos);
            var line = lineEnd >= 0 ? header[pos..lineEnd] : header[pos..];
            if (line.IsEmpty) break;

            if (StartsWithIgnoreCaseAscii(line, hostPrefix))
            {
                // Surrounding spaces are trimmed, so "Host:  example.com:8080 " gives
                // ("example.com", 8080).
                var hostVal = line[hostPrefix.Length..];
                while (hostVal.Length > 0 && hostVal[0] == (byte)' ') hostVal = hostVal[1..];
                while (hostVal.Length > 0 && hostVal[^1] == (byte)' ') hostVal = hostVal[..^1];
                if (!hostVal.IsEmpty)
                    return SplitHostPortBytes(hostVal);
            }

            if (lineEnd < 0) break;
            pos = lineEnd + 2;
        }

        return (string.Empty, 0);
    }

    /// <summary>
    /// Splits "host:port". "[::1]:8080" gives ("::1", 8080) and "example.com:443" gives
    /// ("example.com", 443). A bare IPv6 address such as "::1" has more than one colon, so it is
    /// returned whole with port 0.
    /// </summary>
    private static (string host, int port) SplitHostPortBytes(ReadOnlySpan<byte> hp)
    {
        if (hp.IsEmpty) return (string.Empty, 0);

        if (hp[0] == (byte)'[')
        {
            var closeBracket = hp.IndexOf((byte)']');
            if (closeBracket > 0)
            {
                var h = System.Text.Encoding.ASCII.GetString(hp.Slice(1, closeBracket - 1));
                var rest = hp[(closeBracket + 1)..];
                if (rest.Length > 1 && rest[0] == (byte)':' && TryParsePortBytes(rest[1..], out var p))
                    return (h, p);
                return (h, 0);
            }
        }

        int lastColon = -1;
        var numColons = 0;
        for (int i = 0; i < hp.Length; i++)
            if (hp[i] == (byte)':') { lastColon = i; numColons++; }

        if (numColons == 1 && lastColon > 0 && TryParsePortBytes(hp[(lastColon + 1)..], out int port))
            return (System.Text.Encoding.ASCII.GetString(hp[..lastColon]), port);

        return (System.Text.Encoding.ASCII.GetString(hp), 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryParsePortBytes(ReadOnlySpan<byte> bytes, out int port)
    {
        port = 0;
        // At most five digits, so the value cannot overflow int before the range check. "0" and
        // "70000" both fail the 1–65535 check.
        if (bytes.IsEmpty || bytes.Length > 5) return false;
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            if (b is < (byte)'0' or > (byte)'9') return false;
            port = port * 10 + (b - (byte)'0');
        }

        return port is > 0 and <= 65535;
    }

    /// <summary>ASCII prefixin (büyük/küçük harf yoksayan). Span</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool SpanStartsWithAscii(ReadOnlySpan<byte> span, string prefix)
    {
        if (span.Length < prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++)
        {
            var a = span[i];
            var b = (byte)prefix[i];
            if (a is >= 65 and <= 90) a += 32;
            if (b is >= 65 and <= 90) b += 32;
            if (a != b) return false;
        }

        return true;
    }

    /// <summary>
    /// Best-effort write of a canned reply. Failures are ignored because the client may already
    /// have gone.
    /// </summary>
    private static async ValueTask WriteResponseAsync(
        Stream stream,
        byte[] response,
        CancellationToken ct)
    {
        try
        {
            await stream.WriteAsync(response, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets 1 MiB send and receive buffers and turns on TCP keep-alive. If the platform rejects an
    /// option, the connection goes ahead with the defaults.
    /// </summary>
    private static void TrySetSocketBuffers(Socket socket)
    {
        try
        {
            socket.SendBufferSize = 1048576; socket.ReceiveBufferSize = 1048576;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
        catch
        {
        }
    }
}
