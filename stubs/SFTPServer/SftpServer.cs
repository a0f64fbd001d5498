// Stand-in for the SFTP server library's host (SFTPServer.Services.SftpServer): an SSH server on
// Microsoft.DevTunnels.Ssh that accepts the UserManager's password logins and serves the "sftp"
// subsystem in each account's home folder.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;

namespace SFTPServer.Services;

public sealed class SftpServerConfiguration
{
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 2222;
    public bool EnableLogging { get; set; }
    public int MaxConnections { get; set; } = 100;
    public string RootDirectory { get; set; } = ".";
    public string ServerBanner { get; set; } = "SSH-2.0-SFTP";
}

public sealed class SftpServer(SftpServerConfiguration configuration, UserManager users)
{
    private readonly IKeyPair hostKey = SshAlgorithms.PublicKey.ECDsaSha2Nistp256!.GenerateKeyPair();
    private TcpListener? listener;
    private int connections;

    /// <summary>Accepts connections until the token is cancelled or Stop is called.</summary>
    public void Start(CancellationToken token)
    {
        listener = new TcpListener(IPAddress.Parse(configuration.ListenAddress), configuration.Port);
        listener.Start();
        using var registration = token.Register(Stop);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = listener.AcceptTcpClient();
                if (Interlocked.Increment(ref connections) > configuration.MaxConnections)
                {
                    Interlocked.Decrement(ref connections);
                    client.Dispose();
                    continue;
                }
                _ = Task.Run(() => ServeAsync(client, token));
            }
        }
        catch (SocketException) when (token.IsCancellationRequested || listener is null) { }
        catch (ObjectDisposedException) { }
    }

    public void Stop()
    {
        var current = Interlocked.Exchange(ref listener, null);
        current?.Stop();
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        var config = new SshSessionConfiguration();
        var session = new SshServerSession(config, new TraceSource("SftpServer", configuration.EnableLogging ? SourceLevels.Warning : SourceLevels.Off));
        session.Credentials = new SshServerCredentials { PublicKeys = { hostKey } };
        UserAccount? account = null;
        session.Authenticating += (_, e) =>
        {
            if (e.AuthenticationType == SshAuthenticationType.ClientPassword && users.Authenticate(e.Username ?? "", e.Password ?? "") is { } found)
            {
                account = found;
                e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, found.UserName)], "password")));
            }
        };
        session.ChannelOpening += (_, e) =>
        {
            if (e.Channel.ChannelType != SshChannel.SessionChannelType) { e.FailureReason = SshChannelOpenFailureReason.UnknownChannelType; return; }
            e.Channel.Request += (_, request) =>
            {
                if (request.RequestType == "subsystem" && account is { } user
                    && request.Request.ConvertTo<CommandRequestMessage>(false).Command == "sftp")
                {
                    request.IsAuthorized = true;
                    var adapter = new ChannelAdapter(e.Channel);
                    SftpSubsystem.CreateForAccount(adapter, user);
                }
            };
        };
        try
        {
            await using var stream = client.GetStream();
            await session.ConnectAsync(stream, token).ConfigureAwait(false);
            var closed = new TaskCompletionSource();
            session.Closed += (_, _) => closed.TrySetResult();
            await closed.Task.WaitAsync(token).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            session.Dispose();
            client.Dispose();
            Interlocked.Decrement(ref connections);
        }
    }

    private sealed class ChannelAdapter : ISftpChannel
    {
        private readonly SshChannel channel;
        private readonly SemaphoreSlim order = new(1, 1);

        public ChannelAdapter(SshChannel channel)
        {
            this.channel = channel;
            channel.DataReceived += (_, data) =>
            {
                var copy = data.ToArray();
                channel.AdjustWindow((uint)copy.Length);
                order.Wait();
                try { DataReceived?.Invoke(this, copy); } finally { order.Release(); }
            };
            channel.Closed += (_, _) => CloseReceived?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<byte[]>? DataReceived;
        public event EventHandler? EofReceived;
        public event EventHandler? CloseReceived;

        public void SendData(byte[] data) => _ = channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(data), CancellationToken.None);
        public void SendEof() => _ = channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.Empty, CancellationToken.None);
        public void SendClose(uint? exitCode = null) => _ = channel.CloseAsync(exitCode.GetValueOrDefault());
    }
}
