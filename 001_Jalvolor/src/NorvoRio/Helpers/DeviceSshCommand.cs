/*
 * Connects to a device that runs the terminal. RunAsync reads a device name, an optional key
 * (falling back to an environment variable), --stdio, and a command after "--".
 * RequestSessionAsync then asks the terminal API for a session, polling while approval is pending.
 * With --stdio the session is piped to this process's standard streams. Otherwise an SSH client
 * session is opened and RunRemoteAsync starts one "session" channel running the command or a
 * shell. It copies channel data to stdout and pumps stdin to the device; for an interactive shell
 * it also sets raw console mode and forwards window sizes. One cancellation source stops the pump
 * and the size watcher once the channel closes, and the remote exit status becomes the process
 * exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Jalvolor.ProtocolV3;
using WelleLia.Terminal;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Buffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace NorvoRio.Helpers
{
    /// <summary>
    /// "jalvolor ssh" reaches a device that runs the terminal.
    /// </summary>
    /// <remarks>
    /// With a command it runs the command and prints what it printed; without one
    /// it opens an interactive session.  --stdio instead bridges the terminal to
    /// this process's standard input and output.
    /// </remarks>
    internal static class DeviceSshCommand
    {
        /// <summary>
        /// Delay between approval polls; with the five-minute ApprovalWindow this allows about 150
        /// polls.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Total wait for a pending approval; once it passes, the still-pending response falls
        /// through to the failure message.
        /// </summary>
        private static readonly TimeSpan ApprovalWindow = TimeSpan.FromMinutes(5);

        /// <summary>How often the window size is compared while a shell is open.</summary>
        private static readonly TimeSpan ResizeCheck = TimeSpan.FromMilliseconds(500);

        public static async Task<int> RunAsync(string[] args)
        {
            // The first argument that isn't "--key", its value or "--stdio" becomes the device,
            // and later stray arguments are ignored.
            string device = null, key = null, command = null;
            bool stdio = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Everything after "--" is the remote command joined with single spaces, so "ls"
                // "-l" becomes "ls -l". A bare "--" gives "", which still counts as a command
                // rather than a shell.
                if (args[i] == "--")
                {
                    command = string.Join(' ', args[(i + 1)..]);
                    break;
                }
                if (args[i] == "--key" && i + 1 < args.Length) key = args[++i];
                else if (args[i] == "--stdio") stdio = true;
                else if (device == null) device = args[i];
            }
            // The environment variable is read only when --key was not given.
            key ??= Environment.GetEnvironmentVariable("JALVOLOR_DEVICE_KEY");
            if (string.IsNullOrWhiteSpace(device))
            {
                Console.Error.WriteLine("Usage: jalvolor ssh DEVICE [--key KEY] [--stdio] [-- command]");
                // Exit code 2 marks a usage error; 1 marks a connection or approval failure.
                return 2;
            }

            try
            {
                var session = await RequestSessionAsync(device, key, stdio);
                // A null session means approval failed, and the reason has already been written to
                // standard error.
                if (session == null)
                    return 1;

                if (stdio)
                {
                    using Stream input = Console.OpenStandardInput();
                    using Stream output = Console.OpenStandardOutput();
                    // In --stdio mode the exit code is 0 once piping ends; no remote exit status
                    // is available on this path.
                    await DeviceRemoteSession.PipeAsync(session, input, output, CancellationToken.None);
                    return 0;
                }

                using SshClientSession ssh = await DeviceRemoteSession.ConnectAsync(session, CancellationToken.None);
                // The remote exit status is passed through as this process's exit code.
                return await RunRemoteAsync(ssh, command);
            }
            catch (Exception e) when (
                e is HttpRequestException or IOException or UnauthorizedAccessException
                or SshConnectionException or SshChannelException or InvalidDataException)
            {
                // Only the listed exception types become a message and exit code 1; any other
                // exception propagates.
                Console.Error.WriteLine($"Could not connect to {device}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Opens a connection, waiting out the owner's approval if the device
        /// needs one.  <paramref name="quiet"/> keeps the messages off standard
        /// output, which --stdio needs for the connection itself.
        /// </summary>
        private static async Task<DeviceConnectSession> RequestSessionAsync(
            string device, string key, bool quiet)
        {
            var response = await DeviceTerminalApi.PostAsync<DeviceConnectRequest, DeviceConnectResponse>(
                "connect",
                new DeviceConnectRequest { DeviceName = device, AccessKey = key },
                CancellationToken.None);

            if (response.Status == "pending")
            {
                // With quiet set, prompts go to standard error because standard output carries the
                // connection bytes in --stdio mode.
                var messages = quiet ? Console.Error : Console.Out;
                messages.WriteLine($"Approve this connection in your browser: {response.ApproveUrl}");

                var waiting = System.Diagnostics.Stopwatch.StartNew();
                // The loop ends when a poll reports a non-pending status or the window runs out;
                // at 2 seconds per poll, that is about 150 polls.
                while (response.Status == "pending" && waiting.Elapsed < ApprovalWindow)
                {
                    await Task.Delay(PollInterval);
                    var poll = await DeviceTerminalApi.PostAsync<DeviceConnectPollRequest, DeviceConnectResponse>(
                        "connect/poll",
                        new DeviceConnectPollRequest { RequestId = response.RequestId, PollSecret = response.PollSecret },
                        CancellationToken.None);
                    // A null poll or one still pending leaves the response unchanged, so the loop
                    // keeps waiting.
                    if (poll != null && poll.Status != "pending") response = poll;
                }
            }

            // Approval needs both the status and a session; "approved" without a session is
            // treated as a failure.
            if (response.Status == "approved" && response.Session != null)
                return response.Session;

            Console.Error.WriteLine(response.Error ?? "The connection was not approved.");
            return null;
        }

        private static async Task<int> RunRemoteAsync(SshClientSession ssh, string command)
        {
            SshChannel channel = await ssh.OpenChannelAsync("session");
            // Continuations run asynchronously, so the code after awaiting this task does not run
            // inside the Closed event handler. TrySetResult also tolerates a repeated Closed
            // event.
            var closed = new TaskCompletionSource<uint?>(TaskCreationOptions.RunContinuationsAsynchronously);
            channel.Closed += (_, e) => closed.TrySetResult(e.ExitStatus);

            using Stream stdout = Console.OpenStandardOutput();
            // After each write, AdjustWindow returns the consumed bytes to the SSH flow-control
            // window; without it, the device would stop sending once the window is used up.
            channel.DataReceived += (_, data) =>
            {
                stdout.Write(data.ToArray());
                stdout.Flush();
                channel.AdjustWindow((uint)data.Count);
            };

            // A shell gets a pseudo-terminal only when stdin is a real console; with redirected
            // input the shell runs without one.
            bool interactive = command == null && !Console.IsInputRedirected;
            if (interactive)
            {
                // The terminal request carries the current size, falling back to 80x24 when there
                // is no console, and TERM defaults to xterm-256color when unset.
                await channel.RequestAsync(
                    new TerminalRequestMessage
                    {
                        Term = Environment.GetEnvironmentVariable("TERM") ?? "xterm-256color",
                        Columns = (uint)SafeWidth(),
                        Rows = (uint)SafeHeight(),
                        WantReply = true,
                    },
                    CancellationToken.None);
            }

            // WantReply makes RequestAsync return whether the device accepted, so a refusal ends
            // here with exit code 1.
            bool started = command == null
                ? await channel.RequestAsync(new ShellRequestMessage { WantReply = true }, CancellationToken.None)
                : await channel.RequestAsync(
                    new CommandRequestMessage { Command = command, WantReply = true }, CancellationToken.None);
            if (!started)
            {
                Console.Error.WriteLine("The device refused to start the session.");
                return 1;
            }

            // Raw mode turns keystrokes into bytes the device decides what to
            // do with, including the arrow keys and Tab a shell edits with.
            using RawConsole raw = interactive ? RawConsole.Enter() : null;
            // One token stops both background loops; neither task is awaited, and each swallows
            // its own expected exceptions.
            using var stop = new CancellationTokenSource();
            _ = PumpInputAsync(channel, stop.Token);
            if (interactive) _ = WatchSizeAsync(channel, stop.Token);

            // The channel's exit status decides the result, and a missing status counts as success
            // (0). On return, the using declarations dispose the token source and then restore the
            // console from raw mode.
            uint? status = await closed.Task;
            stop.Cancel();
            return (int)(status ?? 0);
        }

        private static int SafeWidth()
        {
            // Reading the window size throws IOException without a console, hence the 80-column
            // default.
            try { return Console.WindowWidth; } catch (IOException) { return 80; }
        }

        private static int SafeHeight()
        {
            try { return Console.WindowHeight; } catch (IOException) { return 24; }
        }

        private static async Task PumpInputAsync(SshChannel channel, CancellationToken cancellation)
        {
            using Stream stdin = Console.OpenStandardInput();
            // Stdin is forwarded in chunks of at most 16 KiB.
            var buffer = new byte[16 * 1024];
            try
            {
                int count;
                // ReadAsync returns 0 at end of input, which ends the loop.
                while ((count = await stdin.ReadAsync(buffer, cancellation)) > 0)
                {
                    await channel.SendAsync(Buffer.From(buffer, 0, count), cancellation);
                }
                // End of input closes the remote input, which ends a shell
                // reading from it and lets a command that reads stdin finish.
                await channel.SendAsync(Buffer.Empty, cancellation);
            }
            catch (Exception e) when (
                e is OperationCanceledException or ObjectDisposedException or IOException or SshConnectionException)
            {
            }
        }

        /// <summary>
        /// Tells the device when this window is resized, which is what makes a
        /// shell redraw for the new size instead of keeping the old one.
        /// </summary>
        /// <remarks>
        /// The size is polled; half a second is quick enough not to be noticed.
        /// </remarks>
        private static async Task WatchSizeAsync(SshChannel channel, CancellationToken cancellation)
        {
            // The baseline is the size at start, so only later changes produce a request.
            int width = SafeWidth(), height = SafeHeight();
            try
            {
                while (true)
                {
                    // Cancellation makes Delay throw, which the catch below turns into a quiet
                    // exit from the loop.
                    await Task.Delay(ResizeCheck, cancellation);
                    int nowWidth = SafeWidth(), nowHeight = SafeHeight();
                    if (nowWidth == width && nowHeight == height)
                        continue;

                    (width, height) = (nowWidth, nowHeight);
                    // WantReply is false, so a resize costs no round trip and a rejected resize
                    // goes unnoticed.
                    await channel.RequestAsync(
                        new WindowChangeRequestMessage
                        {
                            Columns = (uint)width,
                            Rows = (uint)height,
                            WantReply = false,
                        },
                        cancellation);
                }
            }
            catch (Exception e) when (
                e is OperationCanceledException or ObjectDisposedException
                or SshConnectionException or SshChannelException)
            {
            }
        }

        /// <summary>
        /// Keystrokes without echo or line editing in this program.
        /// </summary>
        /// <remarks>
        /// The remote shell reads and echoes stdin itself; doing it here as well
        /// shows everything twice and makes Tab, Backspace and the arrows behave
        /// as editor commands instead of being sent to the device.  Ctrl+C then
        /// reaches the remote process too, as in ssh.
        /// </remarks>
        private sealed class RawConsole : IDisposable
        {
            /// <summary>
            /// Win32 console handle ids and mode bits. The value 0x0004 appears twice because echo
            /// input applies to the input handle and VT processing to the output handle.
            /// </summary>
            private const int STD_INPUT_HANDLE = -10;
            private const int STD_OUTPUT_HANDLE = -11;
            private const uint ENABLE_PROCESSED_INPUT = 0x0001;
            private const uint ENABLE_LINE_INPUT = 0x0002;
            private const uint ENABLE_ECHO_INPUT = 0x0004;
            private const uint ENABLE_VIRTUAL_TERMINAL_INPUT = 0x0200;

            private const uint ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x0004;

            /// <summary>
            /// Stays null when raw mode could not be entered, so Dispose then changes nothing.
            /// </summary>
            private Action _restore;

            [DllImport("kernel32", SetLastError = true)]
            private static extern IntPtr GetStdHandle(int handle);

            [DllImport("kernel32", SetLastError = true)]
            private static extern bool GetConsoleMode(IntPtr handle, out uint mode);

            [DllImport("kernel32", SetLastError = true)]
            private static extern bool SetConsoleMode(IntPtr handle, uint mode);

            public static RawConsole Enter()
            {
                var console = new RawConsole();
                if (OperatingSystem.IsWindows()) console.EnterWindows();
                else console.EnterUnix();
                return console;
            }

            [SupportedOSPlatform("windows")]
            private void EnterWindows()
            {
                IntPtr input = GetStdHandle(STD_INPUT_HANDLE);
                IntPtr output = GetStdHandle(STD_OUTPUT_HANDLE);
                // If either handle isn't a console, GetConsoleMode fails and both modes are left
                // untouched.
                if (!GetConsoleMode(input, out uint inputMode)
                    || !GetConsoleMode(output, out uint outputMode))
                    return;

                // Clearing processed input lets Ctrl+C arrive as a byte instead of a signal, and
                // VT input turns arrow keys into escape sequences the device understands.
                SetConsoleMode(
                    input,
                    (inputMode & ~(ENABLE_ECHO_INPUT | ENABLE_LINE_INPUT | ENABLE_PROCESSED_INPUT))
                    | ENABLE_VIRTUAL_TERMINAL_INPUT);
                // VT processing makes this console render the escape sequences the remote shell
                // sends.
                SetConsoleMode(output, outputMode | ENABLE_VIRTUAL_TERMINAL_PROCESSING);

                // The captured original modes are put back exactly on Dispose.
                _restore = () =>
                {
                    SetConsoleMode(input, inputMode);
                    SetConsoleMode(output, outputMode);
                };
            }

            [UnsupportedOSPlatform("windows")]
            private void EnterUnix()
            {
                // "stty -g" prints the current settings in a form stty accepts back; empty output
                // leaves the terminal unchanged and _restore null.
                string saved = Stty("-g")?.Trim();
                if (string.IsNullOrEmpty(saved))
                    return;
                Stty("raw -echo");
                _restore = () => Stty(saved);
            }

            private static string Stty(string arguments)
            {
                // Standard input is not redirected, so stty acts on this process's terminal, which
                // is the one it reads.
                var info = new ProcessStartInfo("stty", arguments)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                using var process = System.Diagnostics.Process.Start(info);
                if (process == null) return null;
                // Output is read to the end before WaitForExit so a full pipe cannot block the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }

            public void Dispose()
            {
                _restore?.Invoke();
            }
        }
    }
}
