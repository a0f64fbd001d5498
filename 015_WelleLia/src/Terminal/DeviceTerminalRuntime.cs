using System.Diagnostics;
using System.Threading;
using Jalvolor.ProtocolV3;
using WelleLia.Diagnostics;
using WelleLia.Networking;
using WelleLia.Services;

namespace WelleLia.Terminal;

/// <summary>
/// Keeps the embedded terminal server running in the agent process, so no separate service is installed.
/// </summary>
/// <remarks>
/// The agent reaches the rendezvous server over an outbound connection per session, so no port is bound.
/// </remarks>
public static class DeviceTerminalRuntime
{
    private static readonly object Gate = new();
    private static DeviceTerminalConfig? _active;
    private static byte[]? _secret;
    private static int _started;

    /// <summary>Whether this process has the rights an installed service has, which only then may run the terminal.</summary>
    public static bool IsElevated
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
                    System.Security.Principal.WindowsBuiltInRole.Administrator);
            }

            return DeviceUser.IsPrivilegedProcess;
        }
    }

    /// <summary>Logs a refusal at the point the command is issued, so that the failure appears immediately.</summary>
    /// <exception cref="InvalidOperationException">The reason, surfaced to the requester.</exception>
    public static void ValidateAccount(string account) => DeviceUser.Resolve(account);

    /// <summary>Reads the configuration and starts the metrics reports, the first time it is called.</summary>
    public static void Start()
    {
        // Exchange makes only the first caller continue, even when callers race; every later call
        // returns at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        Refresh();
        // The metrics loop runs for the life of the process and is started only once.
        _ = Task.Run(DeviceMetricsPublisher.RunAsync);
    }

    /// <summary>
    /// Applies the committed configuration: reads it, rebuilds the host each time it changes,
    /// and tears a running host down when the terminal is no longer enabled.
    /// </summary>
    /// <returns>Whether the terminal is currently enabled.</returns>
    public static bool Refresh()
    {
        lock (Gate)
        {
            DeviceTerminalConfig? configuration = DeviceTerminalConfig.Load();
            // An unchanged configuration keeps the running host and its sessions. A change to any
            // of these three fields rebuilds the host; a change of directory alone does not.
            if (_active is not null && configuration is not null
                && configuration.DeviceId == _active.DeviceId && configuration.TicketSecret == _active.TicketSecret && configuration.RunAsUser == _active.RunAsUser)
            {
                return true;
            }

            DeviceTerminalHost? previous = DeviceTerminalHost.Active;
            if (previous is not null)
            {
                // Disposal is started but not awaited, since no await may occur inside a lock; the
                // old host may still be closing when the new one is built.
                _ = previous.DisposeAsync().AsTask();
            }

            // State is cleared before the new configuration is tried, so a failed start leaves no
            // host and Open ignores requests.
            DeviceTerminalHost.Active = null;
            _active = null;
            _secret = null;

            if (configuration is null)
            {
                return false;
            }

            try
            {
                // A secret that is not valid base64 throws here, and the catch below leaves the
                // terminal off.
                byte[] secret = Convert.FromBase64String(configuration.TicketSecret);

                DeviceTerminalHost.Active = new DeviceTerminalHost(new DeviceTerminalOptions
                {
                    Identity = DeviceTerminalIdentity.LoadOrCreate(configuration.Directory),
                    ValidateTicket = (sessionId, ticket, _) => ValueTask.FromResult(TerminalRendezvousProtocol.VerifyTicket(secret, sessionId, ticket)),
                    RunAsUser = configuration.RunAsUser,
                    AllowPortForwarding = true,
                    AllowFileTransfer = true,
                    Log = DeviceTerminalTrace.Write,
                });
                // These are set only after the host is built, so they never describe a host that
                // failed to start.
                _secret = secret;
                _active = configuration;
                return true;
            }
            catch (Exception error)
            {
                AppLog.Error("DeviceTerminalRuntime", error, "Device terminal not started");
                DeviceTerminalTrace.Write("The terminal could not start: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Handles a terminal open request delivered by the relay: refreshes the configuration, verifies the
    /// signed open command, and serves the session through the named rendezvous server in the background.
    /// </summary>
    internal static void Open(string body, string server, int port, bool useTls)
    {
        byte[][] keys;

        DeviceTerminalTrace.Write("A terminal session was requested.");
        if (!Refresh())
        {
            DeviceTerminalTrace.Write("Ignored: the terminal is not enabled on this device, or it could not start (see the line above).");
            return;
        }

        DeviceTerminalHost? host = DeviceTerminalHost.Active;
        // Another Refresh may have cleared the host or secret since the one above returned, hence
        // the null check.
        byte[]? secret = _secret;
        if (host is null || secret is null)
        {
            return;
        }

        TerminalOpenCommand? command = TerminalRendezvousProtocol.ParseOpenCommand(body);
        if (command is null)
        {
            DeviceTerminalTrace.Write("Ignored: the request could not be read.");
            return;
        }

        // Requests not signed with this device's secret are dropped before any key is decoded.
        if (!TerminalRendezvousProtocol.VerifyOpenCommand(secret, command))
        {
            DeviceTerminalTrace.Write("Ignored: the request is not signed with this device's secret. Disable and enable the terminal again to pair anew.");
            return;
        }

        try
        {
            // One undecodable key rejects the whole request.
            keys = command.K.Select(static key => Convert.FromBase64String(key)).ToArray();
        }
        catch (FormatException)
        {
            DeviceTerminalTrace.Write("Ignored: the request holds an unreadable key.");
            return;
        }

        DeviceTerminalTrace.Write($"Opening the session through {ProxyDiagnostics.Endpoint(server, port)} ({(useTls ? "TLS" : "TCP")}).");

        // The session is served in the background, so Open returns at once; a failure is only
        // written to the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await host.ServeRendezvousAsync(server, port, useTls, command.S, CancellationToken.None,
                    keys).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                DeviceTerminalTrace.Write("The session failed: " + error.GetType().Name + ": " + error.Message);
            }
        });
    }
}

/// <summary>Writes terminal diagnostics to the agent's own log file.</summary>
internal static class DeviceTerminalTrace
{
    public static void Write(string message) => ProxyDiagnostics.Write("terminal", message);

    // Silent unless proxy diagnostics are enabled, since SSH traces may hold session metadata.
    public static TraceSource CreateSshTrace()
    {
        if (!ProxyDiagnostics.Enabled)
        {
            // A source that is switched off is still returned, so callers never need a null check.
            return new TraceSource("JalvolorDeviceTerminal", SourceLevels.Off);
        }

        TraceSource trace = new("JalvolorDeviceTerminal", SourceLevels.Verbose);
        // The default listener is removed, so SSH traces go only to the agent's log.
        trace.Listeners.Clear();
        trace.Listeners.Add(new SshTraceListener());
        return trace;
    }

    private sealed class SshTraceListener : TraceListener
    {
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message) => DeviceTerminalTrace.Write("ssh: " + message);

        public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message) =>
            DeviceTerminalTrace.Write($"ssh {eventType}: {message}");

        public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args) =>
            DeviceTerminalTrace.Write($"ssh {eventType}: {(args is { Length: > 0 } && format is not null ? string.Format(format, args) : format)}");
    }
}
