using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace WelleLia.Terminal;

/// <summary>
/// One terminal session channel: runs a shell or a single command over a pseudo-terminal, or the SFTP subsystem.
/// </summary>
internal sealed class DeviceTerminalChannel
{
    /// <summary>
    /// Longest accepted environment value, in characters; a longer value is refused rather than cut
    /// short.
    /// </summary>
    private const int MaxEnvironmentValue = 256;
    private const int ReadBufferSize = 32768;

    /// <summary>
    /// Placed on the input queue to ask the process to stop reading its standard input.
    /// </summary>
    private static readonly byte[] EndOfTransmission = [0x04];

    /// <summary>
    /// Unbounded, so the SSH data callback never blocks. The client's window is what limits the
    /// backlog, because each consumer returns space only after it has passed a chunk on. One reader
    /// only: the shell, the command or the file transfer drains it.
    /// </summary>
    private readonly Channel<byte[]> _input = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    private readonly CancellationTokenSource _closed = new();
    private readonly SshChannel _channel;
    private readonly DeviceTerminalOptions _options;
    private readonly DeviceTerminalSpawner _spawner;
    private readonly Action<int> _trackRunning;
    private readonly Dictionary<string, string> _clientEnvironment = new(StringComparer.Ordinal);
    private string _term = "xterm-256color";
    private readonly object _sizeLock = new();
    private ushort _cols = 80;
    private ushort _rows = 24;
    private bool _wantPty;
    private int _started;
    private IDevicePty? _pty;
    private IDeviceProcess? _process;

    public DeviceTerminalChannel(SshChannel channel, DeviceTerminalOptions options, DeviceTerminalSpawner spawner, Action<int> trackRunning)
    {
        _channel = channel;
        _options = options;
        _spawner = spawner;
        _trackRunning = trackRunning;
    }

    /// <summary>
    /// Wires the channel to its source: requests are acted on here, standard input is fed into a queue.
    /// </summary>
    public void Attach()
    {
        _channel.Request += OnRequest;
        // An empty chunk is kept as the marker that every consumer treats as the end of input.
        _channel.DataReceived += (_, data) => _input.Writer.TryWrite(data.Count == 0 ? [] : data.ToArray());
        // Cancel the pending sends, complete the queue so the input loops finish, then kill
        // whatever was started. Each kill is guarded separately, so one that throws does not stop
        // the other.
        _channel.Closed += (_, _) =>
        {
            _closed.Cancel();
            _input.Writer.TryComplete();
            try { _pty?.Kill(); } catch (Exception ex) { _options.Log?.Invoke($"Terminal kill failed: {ex.Message}"); }
            try { _process?.Kill(); } catch (Exception ex) { _options.Log?.Invoke($"Terminal kill failed: {ex.Message}"); }
        };
    }

    /// <summary>
    /// A channel starts exactly once: a second request for a shell or a command is refused.
    /// </summary>
    private bool TryBegin()
    {
        return Interlocked.Exchange(ref _started, 1) == 0;
    }

    private void OnRequest(object? sender, Microsoft.DevTunnels.Ssh.Events.SshRequestEventArgs<ChannelRequestMessage> e)
    {
        switch (e.RequestType)
        {
            case "pty-req":
                var terminal = e.Request.ConvertTo<TerminalRequestMessage>(false);
                if (!string.IsNullOrEmpty(terminal.Term)) _term = terminal.Term;
                // Zero means the client left the size unset, so the default applies. Anything
                // larger is capped, e.g. 5000 columns becomes 1000.
                _cols = terminal.Columns == 0 ? (ushort)80 : (ushort)Math.Min(terminal.Columns, 1000);
                _rows = terminal.Rows == 0 ? (ushort)24 : (ushort)Math.Min(terminal.Rows, 1000);
                _wantPty = true;
                _options.Log?.Invoke($"Terminal size {_cols}x{_rows} requested (TERM={_term}).");
                e.IsAuthorized = true;
                break;

            case "shell":
                if (!TryBegin())
                {
                    e.IsAuthorized = false;
                    break;
                }
                _options.Log?.Invoke($"A shell was requested, {_spawner.Describe()}.");
                e.IsAuthorized = true;
                // Runs after the reply, with the terminal type, size and environment as they stand
                // at that moment.
                e.ResponseContinuation = _ => Launch(() => StartPty(() => _spawner.StartShell(_term, _cols, _rows, _clientEnvironment)));
                break;

            case "subsystem":
                // TryBegin is checked last, so a refused subsystem does not use up the channel's
                // one start.
                if (!_options.AllowFileTransfer || e.Request.ConvertTo<CommandRequestMessage>(false).Command != "sftp" || !TryBegin())
                {
                    e.IsAuthorized = false;
                    break;
                }
                e.IsAuthorized = true;
                e.ResponseContinuation = _ => Launch(StartSftp);
                break;

            case "window-change":
                var change = e.Request.ConvertTo<WindowChangeRequestMessage>(false);
                // Same lock as StartPty, so a resize arriving during startup is applied either
                // here or by the Resize there.
                lock (_sizeLock)
                {
                    // Clamped to 1..1000 rather than defaulted: a zero width here becomes 1, not
                    // 80.
                    _cols = (ushort)Math.Clamp(change.Columns, 1u, 1000u);
                    _rows = (ushort)Math.Clamp(change.Rows, 1u, 1000u);
                    _pty?.Resize(_cols, _rows);
                }
                e.IsAuthorized = true;
                break;

            case "env":
                var variable = e.Request.ConvertTo<EnvironmentRequestMessage>(false);
                // Only a few variables, none that could steer a dynamic linker, and only clean values.
                e.IsAuthorized = IsAcceptedVariable(variable.Name, variable.Value);
                // A repeated name replaces the earlier value.
                if (e.IsAuthorized) _clientEnvironment[variable.Name] = variable.Value;
                break;

            case "exec":
                if (!TryBegin())
                {
                    e.IsAuthorized = false;
                    break;
                }
                // A missing command is passed on as an empty string.
                var execute = e.Request.ConvertTo<CommandRequestMessage>(false).Command ?? "";
                e.IsAuthorized = true;
                e.ResponseContinuation = _ => Launch(() =>
                {
                    // Only a pty-req received before this runs selects the pseudo-terminal.
                    if (_wantPty) StartPty(() => _spawner.StartCommandWithPty(execute, _term, _cols, _rows, _clientEnvironment));
                    else StartProcess(_spawner.StartCommand(execute, _clientEnvironment));
                });
                break;

            default:
                e.IsAuthorized = false;
                break;
        }
    }

    /// <summary>
    /// Accepts the variables a shell is normally started with: locale settings, and those only.
    /// </summary>
    private static bool IsAcceptedVariable(string name, string value)
    {
        // Refused: a null name or value, a value over 256 characters, or one containing NUL.
        if (name == null || value == null || value.Length > MaxEnvironmentValue || value.Contains('\0')) return false;
        if (name == "LANG") return true;
        // LC_ followed only by ASCII letters, digits or underscores, e.g. LC_ALL or LC_TIME. LC_
        // alone passes too.
        return name.StartsWith("LC_", StringComparison.Ordinal) && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Starts the pending shell or command only after the client has been answered, otherwise the answer could
    /// arrive after the session was already closing.
    /// </summary>
    private Task Launch(Action start)
    {
        try
        {
            // The returned task is always completed, so a start failure never reaches the SSH
            // layer; it reaches the client through FailAsync instead.
            start();
        }
        catch (Exception ex)
        {
            _options.Log?.Invoke($"Terminal start failed: {ex.GetType().Name}: {ex.Message}");
            _ = FailAsync(ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a line to the client's terminal and ends the channel, so the session does not look as though nothing
    /// happened.
    /// </summary>
    private async Task FailAsync(string message)
    {
        try
        {
            await _channel.SendAsync(Buffer.From(System.Text.Encoding.UTF8.GetBytes($"jalvolor: {message}\r\n")), _closed.Token).ConfigureAwait(false);
            // Every failure sent this way closes the channel with exit status 127.
            await _channel.CloseAsync(127).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (SshConnectionException) { }
        catch (SshChannelException) { }
    }

    private void StartPty(Func<IDevicePty> start)
    {
        // If this throws, nothing has been counted as running yet.
        var pty = start();
        // Diagnostics: without this line, a startup that printed nothing would be indistinguishable from one
        // that failed.
        _options.Log?.Invoke("The shell process started.");
        // The client may have resized the window between its request and the shell's start.
        lock (_sizeLock)
        {
            _pty = pty;
            pty.Resize(_cols, _rows);
        }
        _trackRunning(1);

        // Standard input is fed to the process from its own task, so a shell that is not reading right now cannot
        // hold up the pump reading the shell's answer. The initial size is set on the pseudo-terminal above.
        _ = Task.Run(async () =>
        {
            await foreach (var chunk in _input.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (chunk.Length == 0)
                {
                    // The end-of-input marker becomes an end-of-transmission byte. It returns no
                    // window space, because it carries no data.
                    pty.Write(EndOfTransmission);
                    continue;
                }
                pty.Write(chunk);
                // Space is returned only after the pseudo-terminal has taken the bytes, so a shell
                // that stops reading stalls the client instead of growing the queue.
                _channel.AdjustWindow((uint)chunk.Length);
            }
        });

        long received = 0;
        int outputEnded = 0;
        string? firstOutput = null;
        var sinceStart = Stopwatch.StartNew();
        if (!OperatingSystem.IsWindows() && pty is UnixPty probe)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000).ConfigureAwait(false);
                if (Interlocked.Read(ref received) == 0)
                {
                    _options.Log?.Invoke($"The shell has printed nothing for 3 seconds. Process: {probe.DescribeChild()}");
                }
            });
        }

        // A plain thread-pool task here could be starved by the pumps writing other terminal sessions' output, and
        // that would leave the shell waiting while its output simply went unread.
        var pump = new Thread(() =>
        {
            var buffer = new byte[ReadBufferSize];
            try
            {
                int read;
                while ((read = pty.Read(buffer)) > 0)
                {
                    // Add returns the new total, which equals read only when nothing had arrived
                    // before, so the first output is recorded once.
                    if (Interlocked.Add(ref received, read) == read)
                    {
                        _options.Log?.Invoke($"The shell printed its first {read} bytes.");
                        // Keeps at most the first 240 bytes. A character cut at that edge decodes
                        // as a replacement character.
                        firstOutput = System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Min(read, 240));
                    }
                    // One burst per read: sent as separate messages, a full-screen application's screen update
                    // arrived in several pieces and the screen came out incomplete, broken further at every new
                    // word.
                    _channel.SendAsync(Buffer.From(buffer, 0, read), _closed.Token).GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SshConnectionException) { }
            catch (SshChannelException) { }
            // Tells the exit watcher below that the read loop ended on its own.
            Volatile.Write(ref outputEnded, 1);
            _options.Log?.Invoke($"The shell's output ended after {Interlocked.Read(ref received)} bytes" + (OperatingSystem.IsWindows() || pty is not UnixPty leftover || leftover.LastReadError == 0 ? "." : $" (read error {leftover.LastReadError})."));
            var code = pty.WaitForExit();
            // Pairs with the increment made when the shell started.
            _trackRunning(-1);
            try
            {
                _channel.CloseAsync((uint)code).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SshConnectionException) { }
            catch (SshChannelException) { }
            // Disposed only after the channel has been closed.
            pty.Dispose();
        })
        {
            IsBackground = true,
            Name = "device-terminal-pty"
        };
        pump.Start();

        if (!OperatingSystem.IsWindows())
        {
            // Some systems keep a pseudo-terminal's reading end open after the process has exited, so the read
            // above does not return. The output is still all there; this closes the channel once the process has
            // actually ended.
            _ = Task.Run(async () =>
            {
                // Runs alongside the pump thread; both wait for the same exit.
                var code = pty.WaitForExit();
                _options.Log?.Invoke($"The shell exited with code {code}.");
                // The output itself still travels through the pseudo-terminal after the process has ended, so this
                // wait is what lets a command's last line out before the channel is closed.
                await Task.Delay(1000).ConfigureAwait(false);
                // Killed only after the one-second grace for trailing output.
                try { pty.Kill(); } catch (Exception ex) { _options.Log?.Invoke($"Terminal cleanup failed: {ex.Message}"); }
                // A command's failure, a misspelled name or a missing file, is usually printed by its own runtime
                // on its own way out; here it would only show through the channel closure.
                if (code != 0 && sinceStart.Elapsed < TimeSpan.FromSeconds(3) && firstOutput != null)
                {
                    var text = firstOutput;
                    _options.Log?.Invoke($"The shell, which ended at once, said: {text.Replace("\r", "").Replace("\n", " | ").Trim()}");
                }
                // If the pump is no longer reading, it closes the channel itself with the exit
                // code, so this stays out of the way.
                if (Volatile.Read(ref outputEnded) == 0)
                {
                    _options.Log?.Invoke("The terminal did not end by itself; closing the session.");
                    if (Interlocked.Read(ref received) == 0)
                    {
                        await FailAsync(code == 127 ? "the shell could not be started (exit code 127)." : $"the shell exited with code {code} without printing anything.").ConfigureAwait(false);
                        return;
                    }
                    try
                    {
                        await _channel.CloseAsync((uint)code).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    catch (ObjectDisposedException) { }
                    catch (SshConnectionException) { }
                    catch (SshChannelException) { }
                }
            });
        }
    }

    private void StartProcess(IDeviceProcess process)
    {
        _process = process;
        // Counted before any pump starts. The finally block below always undoes it.
        _trackRunning(1);

        // Standard input is fed from its own task, so a command that is not reading right now cannot hold up the
        // pump reading its answer.
        _ = Task.Run(async () =>
        {
            await foreach (var chunk in _input.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (chunk.Length == 0)
                {
                    // The end-of-input marker closes the command's standard input, so it reads end
                    // of file.
                    process.CloseInput();
                    continue;
                }
                try
                {
                    await process.Input.WriteAsync(chunk).ConfigureAwait(false);
                    await process.Input.FlushAsync().ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // The command has gone away; the rest of its input is simply dropped.
                }
                catch (ObjectDisposedException) { }
                // Space is returned even when the write failed, so a command that has exited does
                // not leave the client waiting.
                _channel.AdjustWindow((uint)chunk.Length);
            }
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // Output and error are sent as the same channel data and drained together, so a
                // command filling one stream cannot block on the other. The exit code is taken
                // only after both end, so nothing follows the close.
                var pumps = new[] { PumpAsync(process.Output), PumpAsync(process.Error) };
                await Task.WhenAll(pumps).ConfigureAwait(false);
                var code = await process.WaitForExitAsync(_closed.Token).ConfigureAwait(false);
                await _channel.CloseAsync((uint)code).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SshConnectionException) { }
            catch (SshChannelException) { }
            catch (IOException) { }
            finally
            {
                _trackRunning(-1);
                process.Dispose();
            }
        });
    }

    private async Task PumpAsync(Stream stream)
    {
        var buffer = new byte[ReadBufferSize];
        int read;
        // Both the read and the send stop once the channel closes.
        while ((read = await stream.ReadAsync(buffer, _closed.Token).ConfigureAwait(false)) > 0)
        {
            await _channel.SendAsync(Buffer.From(buffer, 0, read), _closed.Token).ConfigureAwait(false);
        }
    }

    private void StartSftp()
    {
        if (_spawner.SftpNeedsHelper)
        {
            // The helper process serves file transfer through its standard streams, driven exactly
            // like a command.
            StartProcess(_spawner.StartSftpHelper());
            return;
        }

        var (root, user) = _spawner.SftpPaths;
        // The adapter reads this channel's input queue. TryBegin ensures that nothing else has
        // been started to read it too.
        var adapter = new SshChannelSftpAdapter(_channel, _input.Reader, _closed.Token);
        // "-" sits where the helper passes its account name, and there it stands for no account to
        // switch to.
        SFTPServer.Services.SftpSubsystem.CreateForChannel(adapter, root, user, "-");
        adapter.Start();
    }
}
