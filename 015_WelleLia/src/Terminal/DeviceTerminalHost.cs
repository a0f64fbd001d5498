using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;

namespace WelleLia.Terminal;

/// <summary>
/// The device's SSH server: each session is reached through the rendezvous node, authenticated with
/// the session's ticket (user "device", ticket as password) or a viewer key named in the signed open
/// command, and serves shell, exec, SFTP and direct-tcpip channels.
/// </summary>
internal sealed class DeviceTerminalHost : IAsyncDisposable
{
    private readonly DeviceTerminalOptions options;
    private readonly DeviceTerminalSpawner spawner;
    private readonly CancellationTokenSource lifetime = new();
    private readonly ConcurrentDictionary<SshServerSession, byte> sessions = new();
    private int running;

    public DeviceTerminalHost(DeviceTerminalOptions options)
    {
        this.options = options;
        spawner = new DeviceTerminalSpawner(options);
    }

    public static DeviceTerminalHost? Active { get; set; }

    /// <summary>Dials the rendezvous node as the device and serves one SSH session until it closes.</summary>
    public async Task ServeRendezvousAsync(string server, int port, bool useTls, string sessionId, CancellationToken cancellation, byte[][] keys)
    {
        if (sessions.Count >= options.MaxConnections) throw new InvalidOperationException("Too many terminal sessions.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        var stream = await DeviceTerminalRendezvous.ConnectAsync(server, port, useTls, 'D', sessionId, linked.Token).ConfigureAwait(false);
        var session = new SshServerSession(DeviceTerminalSsh.CreateServerConfiguration(), DeviceTerminalTrace.CreateSshTrace());
        session.Credentials = new SshServerCredentials { PublicKeys = { options.Identity.KeyPair } };
        session.Authenticating += (_, e) => Authenticate(e, sessionId, keys, linked.Token);
        session.ChannelOpening += (_, e) => OnChannelOpening(e);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Closed += (_, _) => closed.TrySetResult();
        sessions[session] = 0;
        try
        {
            await session.ConnectAsync(stream, linked.Token).ConfigureAwait(false);
            await closed.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        finally
        {
            sessions.TryRemove(session, out _);
            session.Dispose();
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void Authenticate(SshAuthenticatingEventArgs e, string sessionId, byte[][] keys, CancellationToken cancellation)
    {
        switch (e.AuthenticationType)
        {
            case SshAuthenticationType.ClientPassword when e.Username == "device" && options.ValidateTicket is { } validate:
                e.AuthenticationTask = CheckTicketAsync(validate, sessionId, e.Password ?? "", cancellation);
                break;
            case SshAuthenticationType.ClientPublicKeyQuery:
            case SshAuthenticationType.ClientPublicKey:
                var presented = e.PublicKey?.GetPublicKeyBytes().ToArray();
                if (presented is not null && keys.Any(key => key.AsSpan().SequenceEqual(presented)))
                    e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("publickey")));
                break;
        }
    }

    private static async Task<ClaimsPrincipal?> CheckTicketAsync(DeviceTicketValidator validate, string sessionId, string ticket, CancellationToken cancellation)
        => await validate(sessionId, ticket, cancellation).ConfigureAwait(false) ? new ClaimsPrincipal(new ClaimsIdentity("ticket")) : null;

    private void OnChannelOpening(SshChannelOpeningEventArgs e)
    {
        if (e.Channel.ChannelType == SshChannel.SessionChannelType)
        {
            new DeviceTerminalChannel(e.Channel, options, spawner, delta => Interlocked.Add(ref running, delta)).Attach();
            return;
        }
        if (e.Channel.ChannelType == DirectTcpipOpenMessage.TypeName && options.AllowPortForwarding)
        {
            var request = e.Request.ConvertTo<DirectTcpipOpenMessage>(false);
            e.OpeningTask = ForwardAsync(e.Channel, request.Host, (int)request.Port);
            return;
        }
        e.FailureReason = SshChannelOpenFailureReason.AdministrativelyProhibited;
    }

    /// <summary>Connects the forwarded target, then pipes it with the channel in the background.</summary>
    private async Task<ChannelMessage> ForwardAsync(SshChannel channel, string host, int port)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            client.Dispose();
            options.Log?.Invoke($"Forward to {host}:{port} failed: {ex.Message}");
            return new ChannelOpenFailureMessage { ReasonCode = SshChannelOpenFailureReason.ConnectFailed, Description = ex.Message };
        }
        _ = Task.Run(async () =>
        {
            using (client)
            await using (var target = client.GetStream())
            await using (var stream = new SshStream(channel))
            {
                await Task.WhenAny(target.CopyToAsync(stream), stream.CopyToAsync(target)).ConfigureAwait(false);
            }
        });
        return new ChannelOpenConfirmationMessage();
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        foreach (var session in sessions.Keys)
        {
            try { await session.CloseAsync(SshDisconnectReason.ByApplication).ConfigureAwait(false); } catch { }
            session.Dispose();
        }
        options.Identity.Dispose();
        lifetime.Dispose();
    }
}
