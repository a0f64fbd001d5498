using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Claims;
using Jalvolor.ProtocolV3;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;

namespace WelleLia.Terminal;

/// <summary>
/// Opens an SSH session on the device's side from the parameters the dispatching connection sent.
/// </summary>
public static class DeviceTerminalDialer
{
    /// <summary>
    /// Sends a keep-alive this often while a session is open. Without it, a client that simply disappears leaves
    /// its shell running and nothing is reaping it.
    /// </summary>
    private const int KeepAliveSeconds = 20;

    /// <summary>
    /// How many unanswered keep-alives end a session. Three, not two: an answer delayed a little by load has to
    /// be waited for, not mistaken for the peer being gone.
    /// </summary>
    private const int MaxMissedKeepAlives = 3;

    /// <summary>
    /// How long to keep redialing when the rendezvous port refuses the connection. This window is for riding out
    /// an already accepted session being torn down ahead of this one.
    /// </summary>
    private static readonly TimeSpan ConnectWindow = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The pause between two attempts to reach the rendezvous port.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The session configuration used for the device's side, with keep-alives enabled.
    /// </summary>
    public static SshSessionConfiguration CreateConfiguration()
    {
        // Keep-alive every 20 seconds. Together with three allowed misses, a silent peer is
        // dropped after about 60 seconds.
        return DeviceTerminalSsh.CreateClientConfiguration();
    }

    /// <summary>
    /// Ends a session when the peer stops answering, instead of leaving a shell or process running into the void.
    /// </summary>
    public static void WatchKeepAlive(SshClientSession session)
    {
        // The SSH library has no keep-alive of its own: a keepalive@openssh.com request is sent
        // every 20 seconds and an unanswered one counts as missed.
        _ = Task.Run(async () =>
        {
            int missed = 0;
            while (!session.IsClosed)
            {
                await Task.Delay(TimeSpan.FromSeconds(KeepAliveSeconds)).ConfigureAwait(false);
                if (!session.IsConnected) continue;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(KeepAliveSeconds));
                try { await session.RequestAsync(new Microsoft.DevTunnels.Ssh.Messages.SessionRequestMessage { RequestType = "keepalive@openssh.com", WantReply = true }, timeout.Token).ConfigureAwait(false); missed = 0; }
                catch (OperationCanceledException) { missed++; }
                catch (Exception) { }
                if (missed >= MaxMissedKeepAlives)
                {
                    _ = session.CloseAsync(SshDisconnectReason.ConnectionLost, "The device stopped responding.");
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Dials the server's rendezvous port, announces which session this connection is for, and runs the SSH
    /// session on top. The announcement is only the way a connection tells two sessions apart; what is shown and
    /// accepted remains what the server approved, so nothing in it needs to be checked here.
    /// </summary>
    public static async Task<SshClientSession> ConnectAsync(DeviceConnectSession info, string host, CancellationToken cancellation)
    {
        // Malformed base64 throws here, before any dialing, and is not retried.
        var pinned = Convert.FromBase64String(info.HostKeyBlob);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // A new session for every attempt: once one has failed or been disposed there is nothing to reuse.
            var session = new SshClientSession(CreateConfiguration(), new TraceSource("JalvolorDeviceDialer", SourceLevels.Off));
            WatchKeepAlive(session);
            // Only the host key the server announced for this session is accepted.
            session.Authenticating += (_, e) => e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(
                e.PublicKey != null && e.PublicKey.GetPublicKeyBytes().ToArray().AsSpan().SequenceEqual(pinned) ? new ClaimsPrincipal() : null);
            try
            {
                var stream = await DialAsync(host, info, cancellation).ConfigureAwait(false);
                await session.ConnectAsync(stream, cancellation).ConfigureAwait(false);
                // The ticket goes as the password for the user "device". A refusal is not retried,
                // because it falls to the last catch.
                if (!await session.AuthenticateAsync(new SshClientCredentials("device", info.Ticket), cancellation).ConfigureAwait(false))
                    throw new UnauthorizedAccessException("The device refused this session.");
                return session;
            }
            catch (Exception ex) when ((ex is IOException || ex is SshConnectionException || ex is SocketException) && clock.Elapsed < ConnectWindow)
            {
                // Disposed before the pause, so a failed attempt holds nothing while waiting.
                session.Dispose();
                await Task.Delay(RetryDelay, cancellation).ConfigureAwait(false);
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }
    }

    private static async Task<Stream> DialAsync(string host, DeviceConnectSession info, CancellationToken cancellation)
    {
        // NoDelay sends small keystroke packets at once instead of holding them back to coalesce.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, info.Port, cancellation).ConfigureAwait(false);
            var stream = client.GetStream();
            // The preface goes out before any SSH bytes, so the server can route the connection
            // before the handshake.
            await stream.WriteAsync(TerminalRendezvousProtocol.CreatePreface('C', info.SessionId), cancellation).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
