/*
 * Relays UDP datagrams both ways between a VLESS stream (each packet framed as a big-endian 16-bit
 * length and then the payload) and one UDP target, reached either through a proxy egress session
 * or through a local UdpClient. RelayAsync chooses and opens the transport, then runs two pump
 * loops side by side: one reads the stream and sends datagrams, the other receives datagrams and
 * writes them framed to the stream. When either loop ends, the other is cancelled and both are
 * awaited before the transport is closed. The transport fields are set before the loops start, and
 * the write lock is disposed at the end, so an instance can run RelayAsync only once.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using WelleLia.Interfaces;
using WelleLia.Networking;
using WelleLia.StaticContent;
using VlessServer.Configuration;
using VlessServer.Utilities;

namespace VlessServer.Relay;

public class UdpRelay
{
    private readonly Stream _wsStream;
    private readonly string _targetAddress;
    private readonly ushort _targetPort;
    private readonly VlessServerOptions? _options;
    private readonly Logger? _logger;
    /// <summary>
    /// Held around every framed write to the stream; RelayAsync disposes it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// RelayAsync sets just one of these two: the egress session when ProxyEgress is configured,
    /// otherwise the UdpClient. The loops test _egressUdp to pick the path.
    /// </summary>
    private UdpClient? _udpClient;
    private IProxyUdpSession? _egressUdp;

    public UdpRelay(Stream wsStream, string targetAddress, ushort targetPort, VlessServerOptions? options = null, Logger? logger = null)
    {
        _wsStream = wsStream;
        _targetAddress = targetAddress;
        _targetPort = targetPort;
        _options = options;
        _logger = logger;
    }

    public async Task RelayAsync(CancellationToken cancellationToken = default)
    {
        // When a client relay port is configured, its UserDomainGuidId picks both the TunnelDns
        // resolver and the socket from MySocket; otherwise system DNS and a new UdpClient are
        // used.
        var crp = _options?.ClientRelayPort;
        IPEndPoint? targetEndpoint = null;
        try
        {
            if (_options?.ProxyEgress is not null)
            {
                _egressUdp = await _options.ProxyEgress.OpenUdpAsync(
                    _targetAddress, _targetPort, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var addresses = crp is not null
                    ? await TunnelDns.ResolveAsync(crp.UserDomainGuidId, _targetAddress, cancellationToken).ConfigureAwait(false)
                    : await Dns.GetHostAddressesAsync(_targetAddress, cancellationToken);
                if (addresses.Length == 0)
                {
                    _logger?.Warning($"UdpRelay: DNS resolution failed for {_targetAddress}");
                    return;
                }
                _udpClient = crp is not null
                    ? MySocket.GetUdpClient(crp.UserDomainGuidId)
                    : new UdpClient(addresses[0].AddressFamily);
                // Takes the first resolved address that TunnelDns.CanConnect accepts for this
                // socket, not simply addresses[0].
                var address = Array.Find(addresses, a => TunnelDns.CanConnect(_udpClient!.Client, a));
                if (address is null)
                {
                    _logger?.Warning($"UdpRelay: no address of {_targetAddress} is reachable from the tunnel's network");
                    return;
                }
                // On the egress path this stays null; that path never reads the endpoint.
                targetEndpoint = new IPEndPoint(address, _targetPort);
                // A socket that has not sent yet has no local port; it is bound here so that
                // receiving can start before the first datagram goes out.
                if (!_udpClient.Client.IsBound)
                    _udpClient.Client.Bind(new IPEndPoint(_udpClient.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            _logger?.Info($"UdpRelay started: {_targetAddress}:{_targetPort} → {targetEndpoint}");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var relayVlessToUdp = RelayVlessToUdpAsync(targetEndpoint, cts.Token);
            var relayUdpToVless = RelayUdpToVlessAsync(cts.Token);

            // Either direction can end alone, for example on stream EOF; cancelling the shared
            // token then stops the other direction so the relay ends as a whole.
            await Task.WhenAny(relayVlessToUdp, relayUdpToVless);
            cts.Cancel();

            try
            {
                // Each loop catches its own exceptions, so this mostly just waits for the
                // cancelled loop to finish before the finally block closes the transport under it.
                await Task.WhenAll(relayVlessToUdp, relayUdpToVless).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger?.Debug($"UdpRelay error: {ex.Message}");
        }
        finally
        {
            // Runs also when setup returned early or threw, in which case the loops never started.
            _udpClient?.Close();
            if (_egressUdp is not null)
                await _egressUdp.DisposeAsync().ConfigureAwait(false);
            _writeLock.Dispose();
        }
    }

    /// <summary>
    /// VLESS-UDP packets arrive as <c>u16BE length + payload</c>, but over a
    /// ws frame boundary that's a read of whatever the relay returns — an
    /// odd split sees half a prefix. This accumulates the bytes and only
    /// forwards complete packets to the target.
    /// </summary>
    private async Task RelayVlessToUdpAsync(IPEndPoint? targetEndpoint, CancellationToken cancellationToken)
    {
        // The 128 KB accumulator is larger than one 64 KB read, so after an overflow reset the
        // current read always fits.
        var accumulator = ArrayPool<byte>.Shared.Rent(128 * 1024);
        var accLen = 0;
        var readBuf = ArrayPool<byte>.Shared.Rent(65535);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await _wsStream.ReadAsync(readBuf.AsMemory(), cancellationToken);
                if (read == 0) break;

                // On overflow every buffered byte is discarded, including any partial packet.
                if (accLen + read > accumulator.Length)
                {
                    _logger?.Debug("UdpRelay: accumulator overflow, resetting");
                    accLen = 0;
                }
                Buffer.BlockCopy(readBuf, 0, accumulator, accLen, read);
                accLen += read;

                var offset = 0;
                // Example: with accLen 7 and bytes 00 03 a b c 00 05, a 3-byte packet is sent and
                // offset becomes 5; the next prefix asks for 5 bytes but 5+2+5 exceeds 7, so the
                // loop breaks and the 2-byte tail is kept.
                while (offset + 2 <= accLen)
                {
                    var packetLen = BinaryPrimitives.ReadUInt16BigEndian(accumulator.AsSpan(offset, 2));
                    // A zero length prefix is skipped without sending anything.
                    if (packetLen == 0) { offset += 2; continue; }
                    if (offset + 2 + packetLen > accLen) break;

                    offset += 2;
                    try
                    {
                        if (_egressUdp is not null)
                        {
                            await _egressUdp.SendAsync(
                                accumulator.AsMemory(offset, (int)packetLen),
                                cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await _udpClient!.SendAsync(accumulator.AsMemory(offset, (int)packetLen), targetEndpoint!, cancellationToken);
                        }
                        // Counts payload bytes only, not the 2-byte prefix; without a relay port
                        // they are recorded under Guid.Empty.
                        TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, packetLen, 0);
                    }
                    catch (SocketException ex)
                    {
                        _logger?.Debug($"UdpRelay send failed: {ex.Message}");
                    }

                    offset += (int)packetLen;
                }

                // shift the unconsumed tail back to the front (a partial packet awaiting more bytes)
                if (offset > 0 && offset < accLen)
                {
                    Buffer.BlockCopy(accumulator, offset, accumulator, 0, accLen - offset);
                    accLen -= offset;
                }
                else if (offset >= accLen)
                {
                    accLen = 0;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger?.Debug($"UdpRelay ws→udp ended: {ex.Message}");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(accumulator);
            ArrayPool<byte>.Shared.Return(readBuf);
        }
    }

    private async Task RelayUdpToVlessAsync(CancellationToken cancellationToken)
    {
        // Bytes 0 and 1 are kept for the length prefix and the payload lands at offset 2, so
        // prefix and payload go out in a single write.
        var buffer = ArrayPool<byte>.Shared.Rent(65537); // u16 length + up to 64 KB payload
        // Null on the egress path, where the socket is never used.
        var socket = _udpClient?.Client;
        // Datagrams are received from any sender; the sender address is neither checked nor used.
        EndPoint remote = new IPEndPoint(
            socket?.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int packetLen;
                if (_egressUdp is not null)
                {
                    var datagram = await _egressUdp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    packetLen = datagram.Payload.Length;
                    datagram.Payload.CopyTo(buffer.AsMemory(2));
                }
                else
                {
                    var r = await socket!.ReceiveFromAsync(buffer.AsMemory(2), SocketFlags.None, remote, cancellationToken);
                    packetLen = r.ReceivedBytes;
                }
                // Empty datagrams are not forwarded, because a zero prefix is skipped on the other
                // side anyway.
                if (packetLen == 0) continue;

                // The cast fits because a UDP payload is at most 65535 bytes.
                BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(0, 2), (ushort)packetLen);

                await _writeLock.WaitAsync(cancellationToken);
                try
                {
                    await _wsStream.WriteAsync(buffer.AsMemory(0, 2 + packetLen), cancellationToken);
                    // Payload bytes are counted once the write returns, before the flush.
                    TunnelTrafficTracker.RecordBytes(_options?.ClientRelayPort?.UserDomainGuidId ?? Guid.Empty, 0, packetLen);
                    await _wsStream.FlushAsync(cancellationToken);
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger?.Debug($"UdpRelay udp→ws ended: {ex.Message}");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
