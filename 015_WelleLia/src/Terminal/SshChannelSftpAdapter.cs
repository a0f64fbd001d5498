using System.Threading.Channels;
using Microsoft.DevTunnels.Ssh;
using SFTPServer.Services;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// Feeds the subsystem's side of an SSH session's channel to the SFTP server.
/// </summary>
internal sealed class SshChannelSftpAdapter : ISftpChannel
{
    private readonly SshChannel _channel;
    private readonly ChannelReader<byte[]> _input;
    private readonly CancellationToken _closed;

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? EofReceived;
    public event EventHandler? CloseReceived;

    public SshChannelSftpAdapter(SshChannel channel, ChannelReader<byte[]> input, CancellationToken closed)
    {
        _channel = channel;
        _input = input;
        _closed = closed;
    }

    /// <summary>
    /// Starts forwarding the channel's input. Called once the server is wired up to this adapter.
    /// </summary>
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            await foreach (var chunk in _input.ReadAllAsync().ConfigureAwait(false))
            {
                // The end-of-input marker raises EofReceived and returns no window space.
                if (chunk.Length == 0) EofReceived?.Invoke(this, EventArgs.Empty);
                else
                {
                    DataReceived?.Invoke(this, chunk);
                    // Incoming channel data occupies the client's send window until it is read, and this input is a
                    // queue the server reads only between its replies; returning the space keeps the client from
                    // filling it and then waiting for a resize that will never arrive.
                    _channel.AdjustWindow((uint)chunk.Length);
                }
            }
            // Raised once the queue completes, which happens when the channel closes.
            CloseReceived?.Invoke(this, EventArgs.Empty);
        });
    }

    public void SendData(byte[] data)
    {
        // Blocks the caller until sent. Cancelled once the channel closes.
        _channel.SendAsync(Buffer.From(data), _closed).GetAwaiter().GetResult();
    }

    public void SendEof()
    {
        _channel.SendAsync(Buffer.Empty, _closed).GetAwaiter().GetResult();
    }

    public void SendClose(uint? exitCode = null)
    {
        // No exit code closes the channel with 0.
        _channel.CloseAsync(exitCode.GetValueOrDefault()).GetAwaiter().GetResult();
    }
}
