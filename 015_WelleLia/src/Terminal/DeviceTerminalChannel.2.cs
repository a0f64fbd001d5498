/*
 * Serves one SSH session channel. It records pty, window-size and environment requests, and on the
 * first accepted shell, exec or sftp subsystem request it starts one program once the reply is
 * sent. Client data goes from DataReceived into an unbounded queue, and at most one consumer
 * drains it: the pty writer, the process stdin pump or the SFTP adapter. That consumer writes each
 * chunk on and then re-opens the flow-control window by the chunk's length. Output returns through
 * SendAsync, and program exit closes the channel with the exit code. Channel close works the other
 * way: it cancels the shared token, completes the queue and kills whatever is running.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using SFTPServer.Services;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// A single 'session' channel. Requests are handled on the channel;
/// a shell or exec request spawns exactly one process and bridges it to bytes.
/// </summary>
internal sealed class DeviceTerminalChannel
{
    /// <summary>
    /// Environment values longer than this many characters are refused by IsAcceptedVariable.
    /// </summary>
    private const int MaxEnvironmentValue = 256;
    private static readonly byte[] EndOfTransmission = [0x04];

    private readonly SshChannel _channel;
    private readonly DeviceTerminalOptions _options;
    private readonly DeviceTerminalSpawner _spawner;
    private readonly Action<int> _trackRunning;
    /// <summary>
    /// Client bytes waiting for the program. SingleReader holds because TryBegin lets only one
    /// start, and so only one consumer, per channel. A zero-length array is the end-of-input marker
    /// that each consumer checks for.
    /// </summary>
    private readonly Channel<byte[]> _input;
    /// <summary>
    /// Cancelled by the Closed handler, which stops pending sends, stream reads and exit waits.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Filled by accepted env requests before the program starts, then handed to the spawner. The
    /// ordinal comparer keeps names that differ only in case apart.
    /// </summary>
    private readonly Dictionary<string, string> _clientEnvironment = new(StringComparer.Ordinal);
    private string _term = "xterm-256color";
    /// <summary>
    /// Guards _cols, _rows and _pty together, so no window-change is lost. If one arrives before
    /// StartPty takes the lock, StartPty's own Resize uses the new size. If it arrives after, it
    /// resizes the stored _pty.
    /// </summary>
    private readonly object _sizeLock = new();
    private ushort _cols = 80;
    private ushort _rows = 24;
    /// <summary>
    /// Set only by pty-req. For exec it chooses a pty-backed command over plain pipes.
    /// </summary>
    private bool _wantPty;
    private int _started;

    private const int ReadBufferSize = 32 * 1024;
    /// <summary>
    /// Set when a program starts, so the Closed handler can kill whichever one exists.
    /// </summary>
    private IDevicePty? _pty;
    private IDeviceProcess? _process;

    /// <summary>
    /// trackRunning receives +1 when a program starts and -1 when it finishes.
    /// </summary>
    public DeviceTerminalChannel(
        SshChannel channel,
        DeviceTerminalOptions options,
        DeviceTerminalSpawner spawner,
        Action<int> trackRunning)
    {
        _channel = channel;
        _options = options;
        _spawner = spawner;
        _trackRunning = trackRunning;
        _input = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    }

    public void Attach()
    {
        _channel.Request += OnRequest;
        _channel.DataReceived += (_, data) =>
            _input.Writer.TryWrite(data.Count == 0 ? [] : data.ToArray());
        _channel.Closed += (_, _) =>
        {
            // The token is cancelled and the queue completed first, so the input pump's
            // ReadAllAsync loop ends and blocked sends stop. Each kill has its own try, so a
            // failed pty kill still lets the process kill run, and failures are only logged.
            _closed.Cancel();
            _input.Writer.TryComplete();
            try { _pty?.Kill(); }
            catch (Exception ex) { _options.Log?.Invoke("Terminal kill failed: " + ex.Message); }
            try { _process?.Kill(); }
            catch (Exception ex) { _options.Log?.Invoke("Terminal kill failed: " + ex.Message); }
        };
    }

    /// <summary>Only one shell, exec or subsystem may start per channel.</summary>
    private bool TryBegin() =>
        Interlocked.Exchange(ref _started, 1) == 0;

    /// <summary>
    /// Any request type not listed, and any second shell, exec or subsystem, falls through to
    /// default and is refused.
    /// </summary>
    private void OnRequest(object? sender, SshRequestEventArgs<ChannelRequestMessage> e)
    {
        switch (e.RequestType)
        {
            case "pty-req":
            {
                var pty = e.Request.ConvertTo<TerminalRequestMessage>();
                if (!string.IsNullOrEmpty(pty.Term)) _term = pty.Term;
                // A zero size falls back to the 80x24 default and large sizes are capped. For
                // example, 0 columns gives 80, 5000 gives 1000 and 132 stays 132.
                _cols = pty.Columns == 0 ? (ushort)80 : (ushort)Math.Min(pty.Columns, 1000);
                _rows = pty.Rows == 0 ? (ushort)24 : (ushort)Math.Min(pty.Rows, 1000);
                _wantPty = true;
                e.IsAuthorized = true;
                break;
            }
            case "shell":
                if (!TryBegin()) goto default;
                e.IsAuthorized = true;
                // The continuation runs after the reply. _term, _cols, _rows and the environment
                // are read then, so requests handled before that point still apply.
                e.ResponseContinuation = _ => Launch(() =>
                    StartPty(() => _spawner.StartShell(_term, _cols, _rows, _clientEnvironment)));
                break;
            case "exec":
            {
                if (!TryBegin()) goto default;
                // A missing command is passed to the spawner as an empty string.
                var command = e.Request.ConvertTo<CommandRequestMessage>().Command ?? "";
                e.IsAuthorized = true;
                e.ResponseContinuation = _ => Launch(() =>
                {
                    if (_wantPty) StartPty(() => _spawner.StartCommandWithPty(
                        command, _term, _cols, _rows, _clientEnvironment));
                    else StartProcess(_spawner.StartCommand(command, _clientEnvironment));
                });
                break;
            }
            case "subsystem":
            {
                var request = e.Request.ConvertTo<CommandRequestMessage>();
                // TryBegin is checked last, so a non-sftp name or disabled file transfer is
                // refused without using up the channel's single start.
                if (_options.AllowFileTransfer && request.Command == "sftp" && TryBegin())
                {
                    e.IsAuthorized = true;
                    e.ResponseContinuation = _ => Launch(StartSftp);
                    break;
                }
                goto default;
            }
            case "window-change":
            {
                var size = e.Request.ConvertTo<WindowChangeRequestMessage>();
                lock (_sizeLock)
                {
                    // Unlike pty-req, zero is raised to 1 rather than mapped to a default. For
                    // example, 0x0 becomes 1x1, and 2000 columns becomes 1000.
                    _cols = (ushort)Math.Clamp(size.Columns, 1u, 1000u);
                    _rows = (ushort)Math.Clamp(size.Rows, 1u, 1000u);
                    _pty?.Resize(_cols, _rows);
                }
                e.IsAuthorized = true;
                break;
            }
            case "env":
            {
                var variable = e.Request.ConvertTo<EnvironmentRequestMessage>();
                // The assignment makes the reply's authorization equal to acceptance. Refused
                // variables are not stored, and a repeated name overwrites its earlier value.
                if (e.IsAuthorized = IsAcceptedVariable(variable.Name, variable.Value))
                    _clientEnvironment[variable.Name] = variable.Value;
                break;
            }
            default:
                e.IsAuthorized = false;
                break;
        }
    }

    /// <summary>The only variables a client may export for the session.</summary>
    private static bool IsAcceptedVariable(string name, string value) =>
        name is not null && value is not null && value.Length <= MaxEnvironmentValue
        && !value.Contains('\0')
        && (name == "LANG" || (name.StartsWith("LC_", StringComparison.Ordinal)
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')));

    /// <summary>
    /// Starts the process once the request has been acknowledged, so the
    /// client never sees output before it considers the channel open.
    /// </summary>
    private Task Launch(Action start)
    {
        // A start failure is logged and reported to the client by FailAsync without being awaited.
        // The continuation always completes normally.
        try { start(); }
        catch (Exception ex)
        {
            _options.Log?.Invoke("Terminal start failed: " + ex.GetType().Name + ": " + ex.Message);
            _ = FailAsync(ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the error text as channel data, then closes with 127. Failures from a channel that is
    /// already closed or cancelled are swallowed.
    /// </summary>
    private async Task FailAsync(string message)
    {
        try
        {
            await _channel.SendAsync(Buffer.From(
                System.Text.Encoding.UTF8.GetBytes("jalvolor: " + message + "\r\n")), _closed.Token)
                .ConfigureAwait(false);
            await _channel.CloseAsync(127).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
            or SshConnectionException or SshChannelException) { }
    }

    private void StartPty(Func<IDevicePty> start)
    {
        // If start throws, nothing is stored and the running count is not touched, because Launch
        // catches the exception before this method goes on.
        var pty = start();
        lock (_sizeLock)
        {
            _pty = pty;
            // Size the pty before the program starts so a shell that queries
            // its window at startup sees the client's dimensions.
            pty.Resize(_cols, _rows);
        }
        // Matched by the -1 on the reader thread once the program has exited.
        _trackRunning(1);

        _ = Task.Run(async () =>
        {
            await foreach (var chunk in _input.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // An empty chunk is client EOF; the pty receives 0x04 for it.
                if (chunk.Length == 0) pty.Write(EndOfTransmission);
                else
                {
                    pty.Write(chunk);
                    // Re-opens the client's send window by the bytes the pty consumed. The
                    // end-of-input marker carries no bytes, so it needs no adjustment.
                    _channel.AdjustWindow((uint)chunk.Length);
                }
            }
        });
        // pty.Read blocks, so output is read on its own background thread. Each send is awaited
        // before the next read, which lets the buffer be reused. The loop ends when a read returns
        // zero or the channel fails.
        new Thread(() =>
        {
            var buffer = new byte[ReadBufferSize];
            try
            {
                int read;
                while ((read = pty.Read(buffer)) > 0)
                    _channel.SendAsync(Buffer.From(buffer, 0, read), _closed.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                or SshConnectionException or SshChannelException) { }
            // Cast to uint for CloseAsync, so a negative code wraps. For example, -1 is sent as
            // 4294967295.
            var code = pty.WaitForExit();
            _trackRunning(-1);
            try { _channel.CloseAsync((uint)code).GetAwaiter().GetResult(); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                or SshConnectionException or SshChannelException) { }
            pty.Dispose();
        }) { IsBackground = true, Name = "device-terminal-pty" }.Start();

        // Safety net on POSIX: kill the pty shortly after the program exits,
        // in case a child keeps it open.
        if (!OperatingSystem.IsWindows())
            _ = Task.Run(async () =>
            {
                pty.WaitForExit();
                await Task.Delay(1000).ConfigureAwait(false); // let normal EOF drain first
                try { pty.Kill(); }
                catch (Exception ex) { _options.Log?.Invoke("Terminal cleanup failed: " + ex.Message); }
            });
    }

    private void StartProcess(IDeviceProcess process)
    {
        _process = process;
        _trackRunning(1);
        _ = Task.Run(async () =>
        {
            await foreach (var chunk in _input.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // End of client input closes the child's stdin, so a program reading to end of
                // file can finish.
                if (chunk.Length == 0) process.CloseInput();
                else
                {
                    try
                    {
                        await process.Input.WriteAsync(chunk).ConfigureAwait(false);
                        await process.Input.FlushAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                    {
                        // The child has already closed its input.
                    }
                    // The window is adjusted even when the child refused the write, so the client
                    // is not left stalled.
                    _channel.AdjustWindow((uint)chunk.Length);
                }
            }
        });

        // Stdout and stderr are pumped at the same time and both sent as ordinary channel data.
        // The exit wait starts only after both streams end, so all output is sent before the
        // close. The finally block decrements the count and disposes the process even on failure.
        _ = Task.Run(async () =>
        {
            try
            {
                var pumps = new[] { PumpAsync(process.Output), PumpAsync(process.Error) };
                await Task.WhenAll(pumps).ConfigureAwait(false);
                var code = await process.WaitForExitAsync(_closed.Token).ConfigureAwait(false);
                await _channel.CloseAsync((uint)code).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                or SshConnectionException or SshChannelException or IOException) { }
            finally
            {
                _trackRunning(-1);
                process.Dispose();
            }
        });
    }

    /// <summary>
    /// Reads until end of stream or cancellation. Each send completes before the next read, so the
    /// single buffer is never overwritten while in use.
    /// </summary>
    private async Task PumpAsync(Stream stream)
    {
        var buffer = new byte[ReadBufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, _closed.Token).ConfigureAwait(false)) > 0)
            await _channel.SendAsync(Buffer.From(buffer, 0, read), _closed.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// SFTP runs through SFTPServer's v3 session, fed by this channel. The
    /// native path hosts it in-process; otherwise a helper process serves it.
    /// </summary>
    private void StartSftp()
    {
        if (_spawner.SftpNeedsHelper)
        {
            // The helper path reuses the plain process bridge, so the SFTP bytes travel over the
            // helper's stdin and stdout.
            StartProcess(_spawner.StartSftpHelper());
            return;
        }
        var (user, home) = _spawner.SftpPaths;
        var adapter = new SshChannelSftpAdapter(_channel, _input.Reader, _closed.Token);
        SFTPServer.Services.SftpSubsystem.CreateForChannel(
            adapter, user, home, "-");
        // Started only after CreateForChannel, so the subsystem has subscribed to the adapter's
        // events before the first chunk is raised. The events are raised with ?.Invoke, so chunks
        // raised earlier would be dropped.
        adapter.Start();
    }
}

/// <summary>
/// Bridges an SSH channel to the channel interface SFTPServer expects.
/// </summary>
internal sealed class SshChannelSftpAdapter : ISftpChannel
{
    private readonly SshChannel _channel;
    private readonly ChannelReader<byte[]> _input;
    private readonly CancellationToken _closed;

    public SshChannelSftpAdapter(SshChannel channel, ChannelReader<byte[]> input, CancellationToken closed)
    {
        _channel = channel;
        _input = input;
        _closed = closed;
    }

    public event EventHandler<byte[]>? DataReceived;
    public event EventHandler? EofReceived;
    public event EventHandler? CloseReceived;

    /// <summary>
    /// Drains the shared queue. An empty chunk raises EofReceived, and a data chunk is raised and
    /// then acknowledged with AdjustWindow. When the queue is completed by channel close,
    /// CloseReceived fires once.
    /// </summary>
    public void Start() => Task.Run(async () =>
    {
        await foreach (var chunk in _input.ReadAllAsync().ConfigureAwait(false))
        {
            if (chunk.Length == 0) EofReceived?.Invoke(this, EventArgs.Empty);
            else
            {
                DataReceived?.Invoke(this, chunk);
                _channel.AdjustWindow((uint)chunk.Length);
            }
        }
        CloseReceived?.Invoke(this, EventArgs.Empty);
    });

    /// <summary>
    /// Blocks the calling thread until the send completes or the channel's token is cancelled.
    /// </summary>
    public void SendData(byte[] data) => _channel.SendAsync(Buffer.From(data), _closed).GetAwaiter().GetResult();

    public void SendEof() => _channel.SendAsync(Buffer.Empty, _closed).GetAwaiter().GetResult();

    /// <summary>
    /// A missing exit code closes the channel with 0.
    /// </summary>
    public void SendClose(uint? exitCode = null) => _channel.CloseAsync(exitCode ?? 0).GetAwaiter().GetResult();
}
