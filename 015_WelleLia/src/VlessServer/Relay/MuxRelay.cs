/*
 * Runs a Mux.Cool relay over one client stream, carrying many TCP and UDP sub-connections on it.
 * RelayAsync reads the stream into a growable accumulator and passes it to ProcessMuxFramesAsync.
 * That method parses whole frames, opens, feeds or closes the matching MuxSession, and returns how
 * far it got, so a partial frame waits for the next read. Each open session starts a background
 * loop that reads from its target and writes Keep or End frames back through WriteLocked. The
 * session map is shared by the parser and all those loops. Everything is disposed when RelayAsync
 * exits.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Relay;

/// <summary>
/// Xray Mux.Cool (mux-v2) relay for VLESS server.
/// Client sends "New" frames with the target in metadata to open sub-connections.
/// Client sends "Keep" frames with data, "End" frames to close.
/// </summary>
public class MuxRelay(Stream wsStream, Logger? logger = null, VlessServerOptions? options = null)
{
    private readonly Stream _wsStream = wsStream;
    private readonly Logger? _logger = logger;
    private readonly VlessServerOptions? _options = options;
    /// <summary>
    /// Live sub-connections keyed by the client's 16-bit session id. The parser adds and removes
    /// entries while background response loops remove their own entries, so a concurrent dictionary
    /// is used.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, MuxSession> _sessions = new();
    /// <summary>
    /// Several response loops can send frames at the same moment; this one-slot semaphore keeps
    /// each frame's bytes contiguous on the shared stream so frames of different sessions cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Holds received bytes not yet parsed, from 131072 bytes up to a 262144-byte limit; _accLen
    /// counts the valid bytes from index zero.
    /// </summary>
    private byte[] _accumulator = ArrayPool<byte>.Shared.Rent(131072);
    private int _accLen;

    /// <summary>
    /// Upload means client-to-target bytes and download means target-to-client bytes, attributed to
    /// the ClientRelayPort's UserDomainGuidId, or Guid.Empty when none is configured.
    /// </summary>
    private void RecordTraffic(long upload, long download)
    {
        WelleLia.StaticContent.TunnelTrafficTracker.RecordBytes(
            _options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty,
            upload,
            download);
    }

    /// <summary>
    /// Runs until the client stream ends, the token is cancelled or any exception occurs; every
    /// exception is only logged at debug level, and the finally block tears down all sessions.
    /// </summary>
    public async Task RelayAsync(CancellationToken cancellationToken = default)
    {
        var readBuf = ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Reads at most 65536 bytes even though the rented buffer may be larger, which
                // keeps one read within the growth arithmetic below.
                var n = await _wsStream.ReadAsync(readBuf.AsMemory(0, 65536), cancellationToken);
                if (n == 0) break;

                // Example: with 100000 bytes buffered and 40000 read, 140000 exceeds 131072 but
                // not 262144, so a buffer of at least 205536 bytes is rented and the old bytes
                // copied. Past 262144 the buffered bytes are dropped and the new read starts at
                // index zero.
                if (_accLen + n > _accumulator.Length)
                {
                    if (_accLen + n <= 262144)
                    {
                        var newAcc = ArrayPool<byte>.Shared.Rent(_accLen + n + 65536);
                        Buffer.BlockCopy(_accumulator, 0, newAcc, 0, _accLen);
                        ArrayPool<byte>.Shared.Return(_accumulator);
                        _accumulator = newAcc;
                    }
                    else
                    {
                        _accLen = 0;
                    }
                }

                Buffer.BlockCopy(readBuf, 0, _accumulator, _accLen, n);
                _accLen += n;

                // The return value is the index of the first byte that was not parsed; zero means
                // nothing in the buffer formed a complete frame yet.
                var consumed = await ProcessMuxFramesAsync(_accumulator, _accLen, cancellationToken);
                // Moves the unparsed tail to the front. Example: 1000 bytes buffered and 600
                // consumed leaves 400 bytes at index zero with _accLen 400; when consumed is zero
                // the buffer is left as it is.
                if (consumed > 0 && consumed < _accLen)
                {
                    Buffer.BlockCopy(_accumulator, consumed, _accumulator, 0, _accLen - consumed);
                    _accLen -= consumed;
                }
                else if (consumed >= _accLen)
                {
                    _accLen = 0;
                }
            }
        }
        catch (Exception ex) { _logger?.Debug($"Mux relay ended: {ex.Message}"); }
        finally
        {
            ArrayPool<byte>.Shared.Return(readBuf);
            ArrayPool<byte>.Shared.Return(_accumulator);
            // The pooled array has already been returned, so the field is pointed at an empty
            // array rather than left holding it.
            _accumulator = [];
            _accLen = 0;
            // Disposing each remaining session closes its sockets or streams, which in turn ends
            // its background response loop.
            foreach (var session in _sessions.Values)
                session.Dispose();
            _sessions.Clear();
        }
    }

    /// <summary>
    /// Parse Xray Mux.Cool frames.
    /// Frame: [2-byte length] [metadata: SessionID(2) Status(1) Option(1) [Network(1) PortThenAddr(...)]] [optData(2+data)]
    /// PortThenAddr: [2-byte port] [1-byte addr type] [addr bytes]
    /// </summary>
    private async Task<int> ProcessMuxFramesAsync(byte[] buf, int length, CancellationToken ct)
    {
        // Parses frame after frame and returns the start of the first frame it cannot finish, so
        // the caller keeps that frame's bytes for the next read.
        var offset = 0;
        while (offset < length)
        {
            var frameStart = offset;
            if (offset + 2 > length) break;
            // The leading 2 bytes give the metadata length, which excludes the optional payload.
            // Anything under 4 cannot hold session id, status and option, and such a frame is
            // handled like an unfinished one.
            var metadataLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
            offset += 2;
            if (metadataLen < 4 || offset + metadataLen > length)
            {
                offset = frameStart;
                break;
            }
            var frameEnd = offset + metadataLen;

            var sessionId = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset)); offset += 2;
            var status = buf[offset++];
            var option = buf[offset++];
            // Bit 0x01 of the option byte means a payload follows the metadata as a 2-byte
            // big-endian length and that many bytes.
            var hasData = (option & 0x01) != 0;

            // Validate optData length before processing
            if (hasData)
            {
                // Checks that the whole payload is buffered before any side effect. Otherwise a
                // New frame could open a connection and then be parsed again from frameStart on
                // the next read.
                if (frameEnd + 2 > length) return frameStart;
                var testLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(frameEnd));
                if (frameEnd + 2 + testLen > length) return frameStart;
            }

            _logger?.Debug($"Mux frame: session={sessionId} status={status} option=0x{option:X2} metaLen={metadataLen}");

            switch (status)
            {
                case 1: // New sub-connection
                    {
                        // Xray client sends metadata: [network][port][addrType][addr]
                        if (offset >= frameEnd) { offset = frameEnd; break; }
                        // Network byte: 2 is taken as UDP and any other value as TCP.
                        var netw = buf[offset++];
                        var remaining = frameEnd - offset;
                        var (host, port, _) = ParsePortThenAddress(buf, offset, remaining);
                        _logger?.Info($"Mux new session {sessionId}: {(netw == 2 ? "UDP" : "TCP")} → {host}:{port}");

                        // Moves to the end of the metadata so that the payload, when present, is
                        // read from its first byte.
                        offset = frameEnd; // Skip any rest of metadata

                        var session = new MuxSession(sessionId, host, port, netw == 2);
                        // Disposes any earlier session that used the same id before the new one is
                        // stored, so the same id is never served by two live sessions.
                        HandleEndSession(sessionId);
                        _sessions[sessionId] = session;

                        try
                        {
                            var kp = _options?.ClientRelayPort;
                            // Direct UDP is used only when no ProxyEgress is set. With egress, a
                            // UDP session opens nothing here, and SendEgressUdpAsync opens one
                            // egress channel per destination when its first payload arrives.
                            if (session.IsUdp && _options?.ProxyEgress is null)
                            {
                                session.UdpClient = kp != null
                                    ? MySocket.GetUdpClient(kp.UserDomainGuidId)
                                    : new UdpClient(AddressFamily.InterNetwork);
                                // Port zero or a wildcard host leaves RemoteEndPoint null, so
                                // later datagrams go out only when a Keep frame names its own
                                // target.
                                if (port > 0 && host != "0.0.0.0" && host != "::")
                                {
                                    var resolvedEndPoint = await ResolveUdpAsync(session.UdpClient, host, port, ct)
                                        .ConfigureAwait(false);
                                    session.RemoteEndPoint = resolvedEndPoint;
                                }

                                // First UDP packet may be inline in New frame's optData
                                if (hasData && offset + 2 <= length)
                                {
                                    var dlen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                                    if (dlen > 0 && offset + 2 + dlen <= length)
                                    {
                                        var target = session.RemoteEndPoint;
                                        if (target != null)
                                        {
                                            await session.UdpClient.SendAsync(
                                                buf.AsMemory(offset + 2, dlen), target, ct);
                                            RecordTraffic(dlen, 0);
                                            _logger?.Info($"Mux session {sessionId}: sent initial UDP {dlen}b to {target}");
                                        }
                                        offset += 2 + dlen;
                                        hasData = false;
                                    }
                                }
                                // Start response relay
                                _ = RelayUdpResponsesAsync(session, ct);
                            }
                            else if (!session.IsUdp)
                            {
                                // TCP targets are tried in a fixed order: ProxyEgress when
                                // configured, then an upstream proxy when the relay port enables
                                // one, then a direct socket.
                                if (_options?.ProxyEgress is { } egress)
                                {
                                    session.TargetStream = await egress.ConnectAsync(host, port, ct)
                                        .ConfigureAwait(false);
                                }
                                else if (kp?.UpstreamEnabled == true)
                                {
                                    var upstream = WelleLia.Helpers.UpstreamHelper.CreateUpstream(kp);
                                    session.UpstreamProxy = upstream;
                                    // An IP literal is passed as an address with an empty host
                                    // name; any other host is passed as a name with a null
                                    // address.
                                    var targetIp = IPAddress.TryParse(host, out var parsedIp) ? parsedIp : null;
                                    var targetHost = targetIp == null ? host : string.Empty;
                                    session.TargetStream = await upstream.ConnectAsync(targetIp, targetHost, port, ct);
                                }
                                else
                                {
                                    session.TcpClient = kp != null
                                        ? MySocket.GetTcpClient(kp.UserDomainGuidId)
                                        : new TcpClient();
                                    session.TcpClient.NoDelay = true;
                                    session.TcpClient.ReceiveBufferSize = 65536;
                                    session.TcpClient.SendBufferSize = 65536;
                                    // With a relay port the connection goes through TunnelDns for
                                    // that user id; without one it is a plain TcpClient connect.
                                    if (kp != null)
                                        await WelleLia.Networking.TunnelDns.ConnectAsync(
                                            session.TcpClient.Client,
                                            kp.UserDomainGuidId,
                                            host,
                                            port,
                                            ct).ConfigureAwait(false);
                                    else
                                        await session.TcpClient.ConnectAsync(host, port, ct);
                                    session.TargetStream = session.TcpClient.GetStream();
                                }
                                _ = RelayTcpResponsesAsync(session, ct);
                            }
                        }
                        catch (Exception connEx)
                        {
                            // A failed connect only ends this session; the relay and the other
                            // sessions go on, and the payload block below still consumes the
                            // frame's data.
                            _logger?.Debug($"Mux session {sessionId} connect failed: {connEx.Message}");
                            HandleEndSession(sessionId);
                        }

                        // Process optData for New
                        if (hasData)
                        {
                            if (offset + 2 > length) return frameStart;
                            var dlen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                            offset += 2;
                            if (dlen > 0)
                            {
                                if (offset + dlen > length) return frameStart;
                                await ForwardDataToSession(session, buf, offset, dlen, ct);
                                offset += dlen;
                            }
                        }
                        break;
                    }

                case 2: // Keep — subsequent data for existing sub-connection
                    {
                        // Keep frames have optional target fields, not plain socks metadata.
                        string? targetHost = null;
                        ushort targetPort = 0;
                        if (offset < frameEnd && buf[offset] == 2)
                        {
                            offset++;
                            var targetRemaining = frameEnd - offset;
                            var (responseHost, responsePort, _) = ParsePortThenAddress(buf, offset, targetRemaining);
                            if (responsePort > 0 && responseHost != "0.0.0.0")
                            {
                                targetHost = responseHost;
                                targetPort = responsePort;
                            }
                        }
                        offset = frameEnd; // skip any remaining metadata

                        // A Keep frame without a payload, or with a zero-length one, needs no
                        // action after its metadata is skipped.
                        if (!hasData) break;
                        if (offset + 2 > length) return frameStart;
                        var dataLen = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
                        offset += 2;
                        if (dataLen == 0) break;
                        if (offset + dataLen > length) return frameStart;

                        // Data for an unknown or already closed session id is skipped so that
                        // parsing stays aligned with the next frame.
                        if (!_sessions.TryGetValue(sessionId, out var session)) { offset += dataLen; break; }
                        try
                        {
                            if (session.IsUdp && _options?.ProxyEgress is not null)
                            {
                                await SendEgressUdpAsync(
                                    session,
                                    targetHost ?? session.Address,
                                    targetHost is null ? session.Port : targetPort,
                                    buf.AsMemory(offset, dataLen),
                                    ct).ConfigureAwait(false);
                            }
                            else if (session.IsUdp && session.UdpClient is not null)
                            {
                                // A per-packet target is resolved again for every frame; a failed
                                // lookup yields null and the datagram is not sent.
                                IPEndPoint? sendTarget = null;
                                if (targetHost is not null)
                                    sendTarget = await ResolveUdpAsync(
                                        session.UdpClient,
                                        targetHost,
                                        targetPort,
                                        ct).ConfigureAwait(false);
                                else
                                    sendTarget = session.RemoteEndPoint;
                                if (sendTarget != null)
                                {
                                    await session.UdpClient.SendAsync(buf.AsMemory(offset, dataLen), sendTarget, ct);
                                    RecordTraffic(dataLen, 0);
                                }
                                else
                                {
                                    _logger?.Debug($"Mux session {sessionId}: no UDP destination");
                                }
                            }
                            else if (!session.IsUdp)
                            {
                                // Uses the proxy or egress stream when there is one, otherwise the
                                // direct socket's network stream.
                                var stream = session.TargetStream ?? session.TcpClient?.GetStream();
                                if (stream != null)
                                {
                                    await stream.WriteAsync(buf.AsMemory(offset, dataLen), ct);
                                    RecordTraffic(dataLen, 0);
                                    await stream.FlushAsync(ct);
                                }
                            }
                        }
                        catch (Exception fe) { _logger?.Debug($"Mux session {sessionId} forward err: {fe.Message}"); HandleEndSession(sessionId); }
                        offset += dataLen;
                        break;
                    }

                case 3: // End
                    offset = frameEnd;
                    // Any payload sent with End is skipped rather than forwarded.
                    HandleEndSession(sessionId);
                    if (hasData) SkipData(buf, ref offset, length);
                    break;

                // Keep-alive frames carry nothing to act on; their metadata and any payload are
                // skipped.
                case 4: // Keep-Alive
                    offset = frameEnd;
                    if (hasData) SkipData(buf, ref offset, length);
                    break;

                default:
                    // An unknown status stops parsing at this frame's start; the bytes from that
                    // frame on stay in the accumulator.
                    _logger?.Debug($"Mux: unknown status 0x{status:X2}");
                    return frameStart;
            }
        }
        return offset;
    }

    /// <summary>
    /// Resolves with system DNS when no relay port is configured, otherwise through TunnelDns for
    /// the user. It picks the first address TunnelDns.CanConnect accepts for this socket and
    /// returns null when none qualifies or a socket or IO error occurs; other exceptions reach the
    /// caller.
    /// </summary>
    private async ValueTask<IPEndPoint?> ResolveUdpAsync(
        UdpClient client,
        string host,
        ushort port,
        CancellationToken ct)
    {
        try
        {
            var keyPort = _options?.ClientRelayPort;
            var addresses = keyPort is null
                ? await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false)
                : await WelleLia.Networking.TunnelDns.ResolveAsync(
                    keyPort.UserDomainGuidId,
                    host,
                    ct).ConfigureAwait(false);
            var address = Array.Find(addresses, item =>
                WelleLia.Networking.TunnelDns.CanConnect(client.Client, item));
            return address is null ? null : new IPEndPoint(address, port);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            _logger?.Debug($"Mux: cannot resolve {host}: {ex.Message}");
            return null;
        }
    }

    private static void SkipData(byte[] buf, ref int offset, int length)
    {
        if (offset + 2 > length) return;
        var n = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
        // The skip is clamped to what is buffered. Example: offset 10, length 20 and a stated size
        // of 50 give offset 10 + 2 + min(50, 8) = 20.
        offset += 2 + Math.Min(n, length - offset - 2);
    }

    /// <summary>
    /// Sends a New frame's payload to the session's fixed target; unlike Keep frames there is no
    /// per-packet target here. Any error ends the session.
    /// </summary>
    private async Task ForwardDataToSession(MuxSession session, byte[] buf, int offset, int dataLen, CancellationToken ct)
    {
        try
        {
            if (session.IsUdp && _options?.ProxyEgress is not null)
            {
                await SendEgressUdpAsync(
                    session,
                    session.Address,
                    session.Port,
                    buf.AsMemory(offset, dataLen),
                    ct).ConfigureAwait(false);
                return;
            }
            if (session.IsUdp && session.UdpClient != null)
            {
                var remote = session.RemoteEndPoint;
                if (remote != null)
                {
                    await session.UdpClient.SendAsync(buf.AsMemory(offset, dataLen), remote, ct);
                    RecordTraffic(dataLen, 0);
                }
            }
            else if (!session.IsUdp)
            {
                var stream = session.TargetStream ?? session.TcpClient?.GetStream();
                if (stream != null)
                {
                    await stream.WriteAsync(buf.AsMemory(offset, dataLen), ct);
                    RecordTraffic(dataLen, 0);
                    await stream.FlushAsync(ct);
                }
            }
        }
        catch (Exception ex) { _logger?.Debug($"Mux session {session.SessionId} data forward err: {ex.Message}"); HandleEndSession(session.SessionId); }
    }

    private async Task SendEgressUdpAsync(
        MuxSession session,
        string host,
        ushort port,
        ReadOnlyMemory<byte> payload,
        CancellationToken token)
    {
        // Port zero or a wildcard host has no real destination, so the payload is dropped without
        // error.
        if (port == 0 || host is "0.0.0.0" or "::") return;
        // Linking the session's Closed token means disposing the session cancels a pending open or
        // send.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, session.Closed);
        // One egress UDP channel per distinct host and port, created on first use and capped at
        // 256 per session; exceeding the cap throws, which the callers treat as a forwarding error
        // that ends the session.
        var key = $"{host}|{port}";
        if (!session.EgressUdp.TryGetValue(key, out var udp))
        {
            if (session.EgressUdp.Count >= 256)
                throw new IOException("Too many UDP destinations in one mux session.");
            udp = await _options!.ProxyEgress!.OpenUdpAsync(host, port, operation.Token).ConfigureAwait(false);
            session.EgressUdp[key] = udp;
            // The receive loop gets the outer token and links session.Closed itself, because this
            // method's linked source is disposed when it returns.
            _ = ReceiveEgressUdpAsync(session, key, udp, token);
        }
        await udp.SendAsync(payload, operation.Token).ConfigureAwait(false);
        RecordTraffic(payload.Length, 0);
    }

    private async Task ReceiveEgressUdpAsync(
        MuxSession session,
        string key,
        WelleLia.Interfaces.IProxyUdpSession udp,
        CancellationToken token)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, session.Closed);
        try
        {
            while (true)
            {
                var datagram = await udp.ReceiveAsync(operation.Token).ConfigureAwait(false);
                // Stops once this session is no longer the one stored under its id, so replies
                // never reach a replacement session that reuses the id.
                if (!_sessions.TryGetValue(session.SessionId, out var current) || current != session) break;
                await SendUdpKeepFrameAsync(
                    session.SessionId,
                    datagram.RemoteEndPoint,
                    datagram.Payload.ToArray(),
                    0,
                    datagram.Payload.Length,
                    operation.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { _logger?.Debug($"Mux egress UDP ended: {ex.GetType().Name}"); }
        finally
        {
            // Removes the entry only if it still maps to this channel, then disposes the channel
            // whichever way the loop ended.
            session.EgressUdp.TryRemove(new KeyValuePair<string, WelleLia.Interfaces.IProxyUdpSession>(key, udp));
            await udp.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static (string host, ushort port, int bytesConsumed) ParsePortThenAddress(byte[] buf, int offset, int available)
    {
        // Four bytes is the least any form needs: a 2-byte port, a type byte and at least one
        // address byte.
        if (available < 4) return ("0.0.0.0", 0, 0);
        var start = offset;

        var port = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset));
        offset += 2;

        var addrType = buf[offset++];
        string host;
        switch (addrType)
        {
            case 1: // IPv4
                if (offset + 4 > start + available) return ("0.0.0.0", port, 0);
                host = $"{buf[offset]}.{buf[offset+1]}.{buf[offset+2]}.{buf[offset+3]}";
                offset += 4;
                break;
            case 3: // IPv6
                if (offset + 16 > start + available) return ("::", port, 0);
                host = new IPAddress(buf.AsSpan(offset, 16)).ToString();
                offset += 16;
                break;
            case 2: // Domain
                // A domain is a 1-byte length followed by that many UTF-8 bytes; a zero length or
                // one that runs past the available bytes yields "unknown".
                if (offset >= start + available) return ("unknown", port, 0);
                var dlen = buf[offset++];
                if (dlen == 0 || offset + dlen > start + available) return ("unknown", port, 0);
                host = Encoding.UTF8.GetString(buf, offset, dlen);
                offset += dlen;
                break;
            default:
                // An unknown address type also sets the port to zero, which callers treat as
                // having no usable target.
                return ("0.0.0.0", 0, 0);
        }

        return (host, port, offset - start);
    }

    /// <summary>
    /// Write port first, then addr type, then address — Xray "PortThenAddress" format.
    /// </summary>
    private static int WritePortThenAddress(byte[] buf, int offset, IPEndPoint ep)
    {
        // The caller must leave room for 7 bytes for IPv4 or 19 for any other family; the return
        // value is the count written.
        var start = offset;
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(offset), (ushort)ep.Port);
        offset += 2;
        if (ep.AddressFamily == AddressFamily.InterNetwork)
        {
            buf[offset++] = 1;
            ep.Address.GetAddressBytes().CopyTo(buf.AsSpan(offset));
            offset += 4;
        }
        else
        {
            buf[offset++] = 3;
            ep.Address.GetAddressBytes().CopyTo(buf.AsSpan(offset));
            offset += 16;
        }
        return offset - start;
    }

    /// <summary>
    /// Removes whatever session currently holds the id; used by the parser for New and End frames
    /// and for forwarding errors.
    /// </summary>
    private void HandleEndSession(ushort sessionId)
    {
        if (_sessions.TryRemove(sessionId, out var session))
            session.Dispose();
    }

    /// <summary>
    /// Removes the entry only if the id still maps to this exact instance, so an old session's
    /// ending loop cannot dispose a newer session that reuses the id. The cast exposes the
    /// key-and-value Remove of the dictionary.
    /// </summary>
    private void HandleEndSession(MuxSession session)
    {
        if (((ICollection<KeyValuePair<ushort, MuxSession>>)_sessions).Remove(
                new KeyValuePair<ushort, MuxSession>(session.SessionId, session)))
        {
            session.Dispose();
        }
    }

    /// <summary>
    /// Copies the target's bytes back to the client in chunks of at most 32 KiB, each wrapped in a
    /// Keep frame. An End frame is sent only when the target closes normally; errors are swallowed,
    /// and in every case the session is removed.
    /// </summary>
    private async Task RelayTcpResponsesAsync(MuxSession session, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(32 * 1024);
        try
        {
            var stream = session.TargetStream ?? session.TcpClient!.GetStream();
            while (!ct.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(0, 32 * 1024), ct);
                if (n == 0) break;
                await SendTcpKeepFrameAsync(session.SessionId, buffer, 0, n, ct);
            }
            await SendEndFrameAsync(session.SessionId, ct);
        }
        catch { }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            HandleEndSession(session);
        }
    }

    private async Task RelayUdpResponsesAsync(MuxSession session, CancellationToken ct)
    {
        // A session without a UdpClient, such as one using ProxyEgress, has nothing to read here
        // and is removed at once.
        var socket = session.UdpClient?.Client;
        if (socket == null)
        {
            HandleEndSession(session);
            return;
        }
        var buffer = ArrayPool<byte>.Shared.Rent(65535);
        // The wildcard endpoint matches the socket's address family; it is both the local bind
        // address and the placeholder that ReceiveFromAsync fills with each sender.
        EndPoint remote = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try
        {
            // A socket that has not sent yet has no local port; it is bound here so that
            // receiving can start before the first datagram goes out.
            if (!socket.IsBound)
                socket.Bind(remote);
            // Each datagram is wrapped in a Keep frame that names its sender, so the client can
            // tell replies from different hosts apart.
            while (!ct.IsCancellationRequested && session.UdpClient != null)
            {
                var result = await socket.ReceiveFromAsync(
                    buffer.AsMemory(),
                    SocketFlags.None,
                    remote,
                    ct);
                if (result.RemoteEndPoint is IPEndPoint sourceEndPoint)
                {
                    await SendUdpKeepFrameAsync(
                        session.SessionId,
                        sourceEndPoint,
                        buffer,
                        0,
                        result.ReceivedBytes,
                        ct);
                }
            }
        }
        catch (Exception ex) { _logger?.Debug($"Mux session {session.SessionId} UDP relay ended: {ex.Message}"); }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            HandleEndSession(session);
        }
    }

    /// <summary>
    /// Writes an 8-byte header of metadata length 4, session id, status 2 (Keep), option 1 (payload
    /// present) and the 2-byte payload length; count must fit in 16 bits, which the 32 KiB reads
    /// from the TCP loop do.
    /// </summary>
    private async Task SendTcpKeepFrameAsync(ushort sessionId, byte[] data, int off, int count, CancellationToken ct)
    {
        var frame = ArrayPool<byte>.Shared.Rent(8 + count);
        try
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), 4); // 2 (sessionId) + 1 (status) + 1 (option)
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
            frame[4] = 2; // Keep
            frame[5] = 1; // hasData
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), (ushort)count);
            Buffer.BlockCopy(data, off, frame, 8, count);
            await WriteLocked(frame, 8 + count, ct);
            RecordTraffic(0, count);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame);
        }
    }

    /// <summary>
    /// Unlike the TCP form, the metadata carries the network byte and the sender's address. Example
    /// for IPv4: target 7 bytes, metadata 12, header 16, so the payload starts at index 16; for
    /// IPv6 it starts at index 28.
    /// </summary>
    private async Task SendUdpKeepFrameAsync(
        ushort sessionId,
        IPEndPoint source,
        byte[] data,
        int off,
        int count,
        CancellationToken ct)
    {
        var targetLength = 3 + (source.AddressFamily == AddressFamily.InterNetwork ? 4 : 16);
        var metadataLength = 5 + targetLength; // sessionId + status + option + network + target
        var frameLength = 2 + metadataLength + 2;
        var frame = ArrayPool<byte>.Shared.Rent(frameLength + count);
        try
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), (ushort)metadataLength);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
            frame[4] = 2; // Keep
            frame[5] = 1; // hasData
            // Network byte 2 marks UDP, the same marker the parser looks for in incoming Keep
            // frames.
            frame[6] = 2; // has target in metadata
            var index = 7;
            var targetWritten = WritePortThenAddress(frame, index, source);
            index += targetWritten;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(index), (ushort)count);
            Buffer.BlockCopy(data, off, frame, index + 2, count);
            await WriteLocked(frame, index + 2 + count, ct);
            RecordTraffic(0, count);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(frame);
        }
    }

    /// <summary>
    /// A 6-byte frame with metadata length 4, status 3 (End) and option 0, so no payload follows.
    /// </summary>
    private async Task SendEndFrameAsync(ushort sessionId, CancellationToken ct)
    {
        var frame = new byte[6];
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(0), 4);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), sessionId);
        frame[4] = 3; frame[5] = 0;
        await WriteLocked(frame, 6, ct);
    }

    /// <summary>
    /// Writes and flushes one whole frame while holding the lock; cancellation while waiting throws
    /// before anything is written.
    /// </summary>
    private async Task WriteLocked(byte[] frame, int len, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try { await _wsStream.WriteAsync(frame.AsMemory(0, len), ct); await _wsStream.FlushAsync(ct); }
        finally { _writeLock.Release(); }
    }
}
