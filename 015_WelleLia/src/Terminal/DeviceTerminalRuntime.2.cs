using Jalvolor.ProtocolV3;
using System.Security.Principal;
using WelleLia.Diagnostics;

namespace WelleLia.Terminal;

/// <summary>
/// The agent's view of the device terminal endpoint: it starts and restarts
/// the endpoint from the saved pairing and answers the web viewer's requests.
/// </summary>
public static class DeviceTerminalRuntime
{
    static readonly object Gate = new();
    static DeviceTerminalConfig? _active;
    static byte[]? _secret;
    static int _started;

    public static bool IsElevated
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            return DeviceUser.IsPrivilegedProcess;
        }
    }

    /// <summary>
    /// Refuses an account other than the terminal's own unless this process is
    /// privileged enough to change identities - root or LocalSystem - and the
    /// account exists.
    /// </summary>
    public static void ValidateAccount(string account) => DeviceUser.Resolve(account);

    /// <summary>
    /// Starts the outbound terminal endpoint once, together with the metrics loop.
    /// </summary>
    public static void Start()
    {
        // Only the first call starts anything; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;
        Refresh();
        _ = Task.Run(DeviceMetricsPublisher.RunAsync);
    }

    public static bool Refresh()
    {
        lock (Gate)
        {
            var config = DeviceTerminalConfig.Load();
            // Unchanged pairing keeps the running host; any difference in the three fields
            // rebuilds it.
            if (_active is not null && config is not null && config.DeviceId == _active.DeviceId
                && config.TicketSecret == _active.TicketSecret && config.RunAsUser == _active.RunAsUser)
                return true;

            // The old host is torn down before the new one is created, and disposal is not
            // awaited.
            var stopping = DeviceTerminalHost.Active;
            if (stopping is not null)
                _ = stopping.DisposeAsync().AsTask();
            DeviceTerminalHost.Active = null;
            _active = null;
            _secret = null;

            // No configuration leaves the endpoint stopped and reports false.
            if (config is null)
                return false;

            try
            {
                // A secret that is not valid base64 throws here and the endpoint stays stopped.
                var secret = Convert.FromBase64String(config.TicketSecret);
                DeviceTerminalHost.Active = new DeviceTerminalHost(new DeviceTerminalOptions
                {
                    Identity = DeviceTerminalIdentity.LoadOrCreate(config.Directory),
                    ValidateTicket = (sessionId, ticket, _) =>
                        ValueTask.FromResult(TerminalRendezvousProtocol.VerifyTicket(secret, sessionId, ticket)),
                    RunAsUser = config.RunAsUser,
                    AllowPortForwarding = true,
                    AllowFileTransfer = true,
                    Log = _ => { }
                });
                // The secret and config are recorded only after the host is built, so a failure
                // leaves both null.
                _secret = secret;
                _active = config;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("DeviceTerminalRuntime", ex, "Device terminal not started");
                return false;
            }
        }
    }

    /// <summary>The web viewer asked for a shell.</summary>
    internal static void Open(string body, string server, int port, bool useTls)
    {
        // Refresh first so the command is checked against the current pairing.
        if (!Refresh())
            return;
        var host = DeviceTerminalHost.Active;
        // Read outside the lock; the host and secret taken here are used even if a later refresh
        // replaces them.
        var secret = _secret;
        if (host is null || secret is null || TerminalRendezvousProtocol.ParseOpenCommand(body) is not { } open
            || !TerminalRendezvousProtocol.VerifyOpenCommand(secret, open))
            return;

        byte[][] keys;
        try
        {
            // Any key that is not valid base64 drops the whole request.
            keys = open.K.Select(Convert.FromBase64String).ToArray();
        }
        catch (FormatException)
        {
            return;
        }

        // Served in the background so the caller returns at once; it is not cancelled from here.
        _ = Task.Run(() => host.ServeRendezvousAsync(server, port, useTls, open.S, CancellationToken.None, keys));
    }
}
