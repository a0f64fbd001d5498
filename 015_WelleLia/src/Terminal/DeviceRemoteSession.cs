using Jalvolor.ProtocolV3;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Claims;
using WelleLia.Networking;

namespace WelleLia.Terminal;

/// <summary>
/// The viewer's half from the SDK.
/// </summary>
public static class DeviceRemoteSession
{
    /// <summary>
    /// Retries stop once 20 seconds have passed since the first attempt.
    /// </summary>
    static readonly TimeSpan ConnectWindow = TimeSpan.FromSeconds(20);
    static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Carries bytes between the given streams and the rendezvous link
    /// untouched, until either direction ends.
    /// </summary>
    public static async Task PipeAsync(DeviceConnectSession info, Stream input, Stream output, CancellationToken cancellation)
    {
        // The rendezvous is dialled with role 'C', the same as the SSH client path.
        await using var link = await DeviceTerminalRendezvous.ConnectAsync(
            info.Node, info.Port, false, 'C', info.SessionId, cancellation).ConfigureAwait(false);
        // Returns when either copy finishes; the other is left to end when the link is disposed.
        await Task.WhenAny(input.CopyToAsync(link, cancellation), link.CopyToAsync(output, cancellation))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Dials the device node that serves the device, pinning the recorded host key.
    ///
    /// A node still coming up may not be reachable yet, so the dial is retried,
    /// quickly and for only a limited window: a node that stays absent is for
    /// the caller to report, not to be waited on forever.
    /// </summary>
    public static async Task<SshClientSession> ConnectAsync(
        DeviceConnectSession info,
        CancellationToken cancellation)
    {
        // A malformed blob throws here before any dial.
        var pinned = Convert.FromBase64String(info.HostKeyBlob);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Each attempt gets a fresh session, since a failed one is disposed.
            var session = new SshClientSession(
                DeviceTerminalDialer.CreateConfiguration(),
                new TraceSource("JalvolorDeviceClient", SourceLevels.Off));
            DeviceTerminalDialer.WatchKeepAlive(session);

            session.Authenticating += (_, e) =>
                {
                    var presented = e.PublicKey
                        .GetPublicKeyBytes()
                        .ToArray();
                    // Only a byte-for-byte match of the full key blob is accepted.
                    var accepted = presented.AsSpan().SequenceEqual(pinned);
                    e.AuthenticationTask = Task.FromResult(accepted ? new ClaimsPrincipal() : null);
                };

            try
            {
                var stream = await DeviceTerminalRendezvous.ConnectAsync(
                    info.Node, info.Port, false, 'C', info.SessionId, cancellation).ConfigureAwait(false);
                await session.ConnectAsync(stream, cancellation).ConfigureAwait(false);
                // A refusal is not retried: it is not one of the filtered exception types.
                if (!await session.AuthenticateAsync(new SshClientCredentials("device", info.Ticket), cancellation).ConfigureAwait(false))
                    throw new UnauthorizedAccessException("The device refused this session.");
                return session;
            }
            catch (Exception ex) when (ex is IOException or SshConnectionException or System.Net.Sockets.SocketException
                && clock.Elapsed < ConnectWindow)
            {
                // Only connection-level failures inside the window reach here; cancellation during
                // the delay ends the loop.
                session.Dispose();
                await Task.Delay(RetryDelay, cancellation).ConfigureAwait(false);
            }
        }
    }
}
