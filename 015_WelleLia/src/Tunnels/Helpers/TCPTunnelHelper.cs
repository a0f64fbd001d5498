/*
 * Relays each accepted tunnel connection to a local TCP service and copies bytes both ways until
 * either side ends or stays idle too long. The TCPTunnelHelper constructor resolves the local
 * endpoint, creates optional per-direction rate limiters and starts a traffic-reporting loop that
 * drains the shared up and down byte counters. CopyToAsyncWithFlushAsync handles each connection
 * on a background task: it connects with one retry, can prepend a PROXY protocol v1 line and wrap
 * the socket in TLS, then hands both streams to RelayBothDirectionsAsync, whose two copy loops
 * feed those counters. TcpConnectionContext and UpstreamUdpState group per-connection cancellation
 * and UDP relay resources so they can be released together.
 */
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.Services;
using WelleLia.StaticContent;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelleLia.Tunnels.Helpers
{
    /// <summary>
    /// Owns one TCP connection's cancellation source and the UDP relay states attached to it.
    /// Disposal cancels Cts first, so work observing the token stops before each owned state is
    /// disposed, and only then disposes Cts itself.
    /// </summary>
    internal sealed class TcpConnectionContext : IAsyncDisposable
    {
        public string ConnectionId { get; } = Guid.NewGuid().ToString("N");
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public CancellationTokenSource Cts { get; } = new();
        public string? ClientIp {  get; set; }

        /// <summary>
        /// A ConcurrentBag lets AddUdpState be called from several tasks without a lock.
        /// </summary>
        private readonly ConcurrentBag<UpstreamUdpState> _owned = new();

        public void AddUdpState(UpstreamUdpState s) => _owned.Add(s);
        /// <summary>
        /// Exposes the bag itself, so later additions are visible through this property.
        /// </summary>
        public IReadOnlyCollection<UpstreamUdpState> OwnedUdpStates => _owned;

        public async ValueTask DisposeAsync()
        {
            try { Cts.Cancel(); } catch { }

            foreach (var s in _owned)
                await s.DisposeAsync().ConfigureAwait(false);

            Cts.Dispose();
        }
    }

    /// <summary>
    /// Holds one upstream UDP relay: the proxy, the relay endpoint and client, and a cancellation
    /// source. LastActivityUtc is refreshed by Touch and can be compared against an idle limit.
    /// </summary>
    internal sealed class UpstreamUdpState : IAsyncDisposable
    {
        public Interfaces.IUpstreamProxy Proxy = null!;
        public IPEndPoint RelayEp = null!;
        public UdpClient RelayClient = null!;
        public CancellationTokenSource Cts = new();
        public IDisposable? Lifetime;
        public DateTime LastActivityUtc = DateTime.UtcNow;
        public string? TcpConnectionId;

        /// <summary>
        /// 0 means unclaimed and 1 means claimed. CompareExchange flips it atomically, so exactly
        /// one caller of TryClaim gets true and every later caller gets false.
        /// </summary>
        private int _claimed = 0;
        public bool TryClaim() =>
            Interlocked.CompareExchange(ref _claimed, 1, 0) == 0;

        public void Touch() => LastActivityUtc = DateTime.UtcNow;

        /// <summary>
        /// Each step sits in its own try, so a throwing Cancel or Dispose does not stop the
        /// remaining resources from being released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { if (!Cts.IsCancellationRequested) Cts.Cancel(); } catch { }
            try { RelayClient?.Dispose(); } catch { }
            try { Lifetime?.Dispose(); } catch { }

            await Task.CompletedTask.ConfigureAwait(false);
        }
    }

    public class TCPTunnelHelper
    {
        /// <summary>
        /// Bounds how long a relay may go without reading any data. Each successful read in either
        /// copy loop pushes the deadline forward again.
        /// </summary>
        private static readonly TimeSpan RelayIdleTimeout = TimeSpan.FromMinutes(10);
        private CancellationToken token;
        private long requestCountSize;
        private ClientRelayPort _clientRelayPortMain;
        private TcpGlobalRateLimiter _rateLimiterForDownload;
        private TcpGlobalRateLimiter _rateLimiterForUpload;
        private bool _isRateLimiterForDownload;
        private bool _isRateLimiterForUpload;
        private IPEndPoint localEndPoint;
        /// <summary>
        /// Limits the local connect attempts, the PROXY header write and the TLS handshake.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(15);
        private bool _isClientRelay;
        /// <summary>
        /// Running byte totals since the last report. The reporting delegate swaps them back to 0
        /// with Interlocked.Exchange, so each report carries only the delta.
        /// </summary>
        private long _byteCountUp;
        private long _byteCountDown;

        public TCPTunnelHelper(ClientRelayPort clientRelayPort, CancellationToken cancellationToken, bool clientRelay = false)
        {
            _isClientRelay = clientRelay;

            // A limiter exists only for a positive limit, and the matching flag guards every use,
            // so a limit of 0 or less means unthrottled.
            if (clientRelayPort.DownloadRateLimit > 0)
            {
                _rateLimiterForDownload = new TcpGlobalRateLimiter(clientRelayPort.DownloadRateLimit);
                _isRateLimiterForDownload = true;
            }

            if (clientRelayPort.UploadRateLimit > 0)
            {
                _rateLimiterForUpload = new TcpGlobalRateLimiter(clientRelayPort.UploadRateLimit);
                _isRateLimiterForUpload = true;
            }

            _clientRelayPortMain = clientRelayPort;
            token = cancellationToken;

            // IPAddress.Parse throws on a host name, so LocalIp must be a literal address unless
            // it is exactly "localhost".
            if (clientRelayPort.LocalIp != "localhost")
                localEndPoint = new IPEndPoint(IPAddress.Parse(clientRelayPort.LocalIp), clientRelayPort.Port);
            else
            {
                try
                {
                    // Takes the first address DNS returns for localhost, which may be IPv6. If
                    // resolution throws, it falls back to IPv4 loopback.
                    localEndPoint = new IPEndPoint(Dns.GetHostAddresses("localhost")[0], clientRelayPort.Port);
                }
                catch
                {
                    localEndPoint = new IPEndPoint(IPAddress.Loopback, clientRelayPort.Port);
                }
            }

            // Mutates the caller's ClientRelayPort in place, so other holders of the same object
            // also see the resolved address.
            if (clientRelayPort.ServerIp == "localhost")
            {
                try
                {
                    clientRelayPort.ServerIp = Dns.GetHostAddresses("localhost")[0].ToString();
                }
                catch
                {
                    clientRelayPort.ServerIp = IPAddress.Loopback.ToString();
                }
            }

            if (clientRelay)
            {
                // Only client relays are registered. An existing entry under the same
                // UserDomainGuidId is replaced by this port object.
                StaticValues.sessionStatus.UserTunnel.AddOrUpdate(
                    _clientRelayPortMain.UserDomainGuidId,
                    _clientRelayPortMain,
                    (key, existing) => _clientRelayPortMain);
            }

            // The delegate returns the current up and down totals and resets both to zero. For
            // example, 4096 bytes sent since the last call yields (4096, …), and the next call
            // starts from 0.
            TrafficReportingLoop.Start(
                cancellationToken,
                _clientRelayPortMain.UserDomainGuidId,
                _isClientRelay,
                _clientRelayPortMain.UserRelayId,
                () => (Interlocked.Exchange(ref _byteCountUp, 0), Interlocked.Exchange(ref _byteCountDown, 0)));
        }

        /// <summary>
        /// Returns at once and runs the connection on a pool task. The task owns the incoming
        /// stream and disposes it in finally, along with the local stream and the timeout source.
        /// </summary>
        public void CopyToAsyncWithFlushAsync(string ipString, Stream stream)
        {
            _ = Task.Run(async () =>
            {
                // The 15-second timer starts when the task begins. A retry after a SocketException
                // reuses it, while any other failure replaces it with a fresh one.
                var cts = new CancellationTokenSource(timeout);

                Stream? streamForUDP = null;

                // Paired with the Decrement in finally, so the active-connection count drops
                // whether the relay ends normally or faults.
                TunnelConnectionTracker.Increment(_clientRelayPortMain.UserDomainGuidId);

                try
                {
                    SocketException? socketException = null;
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        var socketLocal = MySocket.GetLocalServiceSocket(
                            _clientRelayPortMain.UserDomainGuidId,
                            localEndPoint);

                        var trace = ProxyDiagnostics.Begin(
                            "local TCP",
                            localEndPoint.Address.ToString(),
                            localEndPoint.Port,
                            null,
                            "local service (outbound proxy does not apply)");
                        try
                        {
                            await socketLocal.ConnectAsync(localEndPoint, cts.Token).ConfigureAwait(false);
                            trace.Connected(socketLocal.RemoteEndPoint);
                            // Cleared on success, so it stays set only when an attempt failed with
                            // a SocketException and no later attempt connected.
                            socketException = null;

                            // The NetworkStream owns the socket, so disposing streamForUDP in
                            // finally also closes the socket.
                            streamForUDP = new NetworkStream(socketLocal, ownsSocket: true);

                            break;
                        }
                        catch (SocketException ex)
                        {
                            trace.Failed(ex);
                            socketException = ex;
                            socketLocal.Dispose();
                        }
                        catch (Exception invalidOp)
                        {
                            trace.Failed(invalidOp);
                            socketLocal.Dispose();
                            cts.Dispose();
                            cts = new CancellationTokenSource(timeout);
                        }
                    }

                    // For HTTP tunnels a failed local connect becomes an HTTP error response
                    // written to the client instead of a silent close.
                    if (socketException is not null && _clientRelayPortMain.ProtocolType.ToLowerInvariant() == "http")
                    {
                        await stream.WriteAsync(CommonService.CreateHttpResponseForSocketException(socketException, _clientRelayPortMain)).ConfigureAwait(false);
                    }

                    if (streamForUDP != null)
                    {
                        if (_clientRelayPortMain.IsProxyProtocolHeaderOn)
                        {
                            // The header must be written before any relayed bytes so the local
                            // service can read it first.
                            string proxyHeader = CreateProxyProtocolHeader(ipString, localEndPoint);
                            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(proxyHeader);
                            await streamForUDP.WriteAsync(headerBytes, cts.Token).ConfigureAwait(false);
                        }

                        if (_clientRelayPortMain.IsLogOn)
                        {
                            CommonService.CreateRequestLogAndAddQueue(_clientRelayPortMain.UserDomainGuidId,
                                StaticValues.ipAddress, $"{_clientRelayPortMain.LocalIp}:{_clientRelayPortMain.Port}", ipString, DateTime.Now, StaticValues.userInfoStatic.AuthTokenName, _clientRelayPortMain.ProtocolType.ToString());
                        }

                        if (_clientRelayPortMain.IsSslStream == true)
                        {
                            // leaveInnerStreamOpen keeps the NetworkStream alive after the
                            // SslStream is disposed, and finally disposes it separately.
                            var sslStreamForUDP = new SslStream(streamForUDP, leaveInnerStreamOpen: true);
                            object? fault = null;

                            try
                            {
                                // Linked to the helper's token, so shutdown or the timeout aborts
                                // a stalled handshake.
                                using (var ctsSsl = CancellationTokenSource.CreateLinkedTokenSource(token))
                                {
                                    ctsSsl.CancelAfter(timeout);

                                    await sslStreamForUDP.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                                    {
                                        TargetHost = localEndPoint.Address.ToString(),
                                        RemoteCertificateValidationCallback = (_, _, _, _) => true
                                    }, ctsSsl.Token).ConfigureAwait(false);
                                }

                                await RelayBothDirectionsAsync(stream, sslStreamForUDP).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                fault = ex;
                            }

                            if (sslStreamForUDP is not null)
                                await sslStreamForUDP.DisposeAsync().ConfigureAwait(false);

                            // Rethrows after the SslStream is disposed and keeps the original
                            // stack trace. The outer catch then absorbs it, so finally still runs.
                            if (fault is not null)
                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)fault).Throw();
                        }
                        else
                        {
                            await RelayBothDirectionsAsync(stream, streamForUDP).ConfigureAwait(false);
                        }
                    }
                }
                catch
                {

                }
                finally
                {
                    TunnelConnectionTracker.Decrement(_clientRelayPortMain.UserDomainGuidId);
                    // The key is the UserDomainGuidId text followed directly by the client
                    // endpoint string.
                    StaticValues.FinishDataExhange(_clientRelayPortMain.UserDomainGuidId.ToString() + ipString);
                    cts?.Dispose();
                    stream?.Dispose();
                    streamForUDP?.Dispose();
                }
            });
        }

        private static string CreateProxyProtocolHeader(string sourceEndpoint, IPEndPoint destination)
        {
            if (!TryParseSourceEndpoint(sourceEndpoint, out var sourceAddress, out var sourcePort) || sourcePort == 0)
                return "PROXY UNKNOWN\r\n";

            sourceAddress = NormalizeAddress(sourceAddress);
            var destinationAddress = NormalizeAddress(destination.Address);

            // A loopback destination is switched to the source's family. An IPv6 source such as
            // [2001:db8::1]:443 then gets ::1 and a TCP6 line. A non-loopback destination of a
            // different family falls through to UNKNOWN.
            if (IPAddress.IsLoopback(destinationAddress) && sourceAddress.AddressFamily != destinationAddress.AddressFamily)
                destinationAddress = sourceAddress.AddressFamily == AddressFamily.InterNetwork
                    ? IPAddress.Loopback
                    : IPAddress.IPv6Loopback;

            if (sourceAddress.AddressFamily != destinationAddress.AddressFamily)
                return "PROXY UNKNOWN\r\n";

            var protocol = sourceAddress.AddressFamily == AddressFamily.InterNetworkV6 ? "TCP6" : "TCP4";

            return $"PROXY {protocol} {sourceAddress} {destinationAddress} {sourcePort} {destination.Port}\r\n";
        }

        /// <summary>
        /// Accepts a bare IP, "[v6]:port" or "v4:port". On any failure it returns false with
        /// address None and port 0.
        /// </summary>
        private static bool TryParseSourceEndpoint(string? value, out IPAddress address, out int port)
        {
            address = IPAddress.None;
            port = 0;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();
            // A bare address is tried first, so an unbracketed IPv6 address such as 2001:db8::1 is
            // not split at its last colon.
            if (IPAddress.TryParse(value, out var plainAddress))
            {
                address = plainAddress;
                return true;
            }

            string addressPart;
            string portPart;

            if (value.StartsWith('['))
            {
                var endBracket = value.IndexOf(']');
                // Rejects "[::1]" with no port and "[::1]x". The colon must follow the closing
                // bracket directly.
                if (endBracket < 0 || endBracket + 1 >= value.Length || value[endBracket + 1] != ':')
                    return false;

                addressPart = value[1..endBracket];
                portPart = value[(endBracket + 2)..];
            }
            else
            {
                var separator = value.LastIndexOf(':');
                if (separator <= 0 || separator == value.Length - 1)
                    return false;

                addressPart = value[..separator];
                portPart = value[(separator + 1)..];
            }

            // A port range keeps only its first port, so "51000-51010" gives 51000.
            var rangeSeparator = portPart.IndexOf('-');
            if (rangeSeparator >= 0)
                portPart = portPart[..rangeSeparator];

            if (!IPAddress.TryParse(addressPart, out var parsedAddress) ||
                !int.TryParse(portPart, out port) ||
                port is < 0 or > 65535)
            {
                return false;
            }

            address = parsedAddress;
            return true;
        }

        private static IPAddress NormalizeAddress(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// Runs both copy directions on one linked source. When either direction ends, cancelling
        /// the source stops the other, and WhenAll waits for both to release their buffers. The
        /// copy loops swallow their own exceptions, so the awaits here complete normally.
        /// </summary>
        private async Task RelayBothDirectionsAsync(Stream tunnelStream, Stream localStream)
        {
            using var ctsCopy = CancellationTokenSource.CreateLinkedTokenSource(token);
            ctsCopy.CancelAfter(RelayIdleTimeout);

            int size = RelayBufferPolicy.RelayBufferSize;

            // Download carries tunnel-side bytes to the local service, and upload carries the
            // local service's replies back into the tunnel.
            var download = CopyToAsyncDownload(tunnelStream, localStream, size, ctsCopy.Token, ctsCopy);
            var upload = CopyToAsyncUpload(localStream, tunnelStream, size, ctsCopy.Token, ctsCopy);

            await Task.WhenAny(download, upload).ConfigureAwait(false);
            ctsCopy.Cancel();
            await Task.WhenAll(download, upload).ConfigureAwait(false);
        }

        public async Task CopyToAsyncUpload(Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken, CancellationTokenSource? idleCts = null)
        {
            var pool = ArrayPool<byte>.Shared;
            // Rent may return a larger array than requested, and reads use the whole array, so one
            // chunk can exceed bufferSize.
            byte[] buffer = pool.Rent(bufferSize);

            try
            {
                int bytesRead;

                // A read of 0 means the source reached end of stream, which ends the loop and
                // completes this direction.
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) != 0)
                {
                    // Each chunk restarts the shared idle deadline, so the relay is cut only after
                    // a full RelayIdleTimeout with no reads in either direction.
                    idleCts?.CancelAfter(RelayIdleTimeout);

                    // Throttles before writing, charging the limiter for exactly the bytes read.
                    if (_isRateLimiterForUpload)
                        await _rateLimiterForUpload.WaitAsync(bytesRead, cancellationToken).ConfigureAwait(false);

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    Interlocked.Add(ref _byteCountUp, bytesRead);
                    // Upload bytes go in the second count argument. Download passes them in the
                    // first.
                    TunnelTrafficTracker.RecordBytes(_clientRelayPortMain.UserDomainGuidId, 0, bytesRead);
                }
            }
            catch
            {

            }
            finally
            {
                pool.Return(buffer);
            }
        }

        public async Task CopyToAsyncDownload(Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken, CancellationTokenSource? idleCts = null)
        {
            var pool = ArrayPool<byte>.Shared;
            byte[] buffer = pool.Rent(bufferSize);

            try
            {
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) != 0)
                {
                    // Both loops share this source, so activity in either direction keeps both
                    // alive.
                    idleCts?.CancelAfter(RelayIdleTimeout);

                    if (_isRateLimiterForDownload)
                        await _rateLimiterForDownload.WaitAsync(bytesRead, cancellationToken).ConfigureAwait(false);

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    Interlocked.Add(ref _byteCountDown, bytesRead);
                    TunnelTrafficTracker.RecordBytes(_clientRelayPortMain.UserDomainGuidId, bytesRead, 0);
                }
            }
            catch
            {

            }
            finally
            {
                // Returned in finally, so the buffer goes back to the pool even when cancellation
                // or a stream error ends the loop.
                pool.Return(buffer);
            }
        }
    }
}
