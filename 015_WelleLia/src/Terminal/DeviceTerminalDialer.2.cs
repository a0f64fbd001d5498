using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Jalvolor.ProtocolV3;

namespace WelleLia.Terminal;

/// <summary>
/// Helper side of the shell. The helper dials the relay over TCP, sends the
/// preface ('C', session id) and then opens an ordinary SSH client session to
/// the device. Three missed keep-alives close the session.
/// </summary>
public static class DeviceTerminalDialer
{
    private const int KeepAliveSeconds = 20;
    private const int MaxMissedKeepAlives = 3;
    private static readonly TimeSpan ConnectWindow = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400);

    public static SshSessionConfiguration CreateConfiguration() =>
        new(true, false, false)
        {
            KeepAliveTimeoutInSeconds = KeepAliveSeconds,
        };

    /// <summary>Wires the missed-keep-alive rule shared by every relayed dial path.</summary>
    public static void WatchKeepAlive(SshClientSession session) =>
        session.KeepAliveFailed += (_, e) =>
        {
            // The close is fire-and-forget; with KeepAliveSeconds of 20 and a limit of 3, this is
            // about 60 seconds of silence.
            if (e.Count >= MaxMissedKeepAlives)
                _ = session.CloseAsync(SshDisconnectReason.ConnectionLost, "The device stopped responding.");
        };

    /// <summary>
    /// Dials the device through the relay, retrying briefly while the
    /// connection fails within the connect window.
    /// </summary>
    public static async Task<SshClientSession> ConnectAsync(
        DeviceConnectSession info, string host, CancellationToken cancellation)
    {
        // Pin the host key the relay named.
        var expectedBlob = Convert.FromBase64String(info.HostKeyBlob);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Each attempt builds a fresh session, because a session that failed to connect is
            // disposed and not reused.
            var session = new SshClientSession(CreateConfiguration(),
                new TraceSource("JalvolorDeviceDialer", SourceLevels.Off));
            WatchKeepAlive(session);
            session.Authenticating += (_, e) =>
            {
                // The host is accepted only if its public key bytes equal the pinned blob exactly;
                // a missing key fails.
                var matches = e.PublicKey?.GetPublicKeyBytes().ToArray() is { } blob
                    && blob.AsSpan().SequenceEqual(expectedBlob);
                e.AuthenticationTask = Task.FromResult(matches ? new ClaimsPrincipal() : null);
            };
            try
            {
                // DialAsync writes the preface before the SSH handshake, so the relay can pair the
                // legs before any SSH bytes.
                var connection = await DialAsync(host, info, cancellation).ConfigureAwait(false);
                await session.ConnectAsync(connection, cancellation).ConfigureAwait(false);
                if (!await session.AuthenticateAsync(
                        new SshClientCredentials("device", info.Ticket), cancellation).ConfigureAwait(false))
                    throw new UnauthorizedAccessException("The device refused this session.");
                return session;
            }
            // The device's leg may still be in flight when the helper's fails;
            // retry with a fresh session inside the connect window.
            catch (Exception ex) when ((ex is IOException or SshConnectionException or SocketException)
                && clock.Elapsed < ConnectWindow)
            {
                // Only IO, connection and socket errors inside the 20-second window are retried,
                // with 400 ms between attempts.
                session.Dispose();
                // Cancellation during the delay ends the loop with OperationCanceledException.
                await Task.Delay(RetryDelay, cancellation).ConfigureAwait(false);
            }
            catch { session.Dispose(); throw; }
        }
    }

    private static async Task<Stream> DialAsync(
        string host, DeviceConnectSession info, CancellationToken cancellation)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, info.Port, cancellation).ConfigureAwait(false);
            var stream = client.GetStream();
            await stream.WriteAsync(TerminalRendezvousProtocol.CreatePreface('C', info.SessionId),
                cancellation).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            // Disposing the client on any failure, including a failed preface write, keeps the
            // socket from leaking.
            client.Dispose();
            throw;
        }
    }
}
