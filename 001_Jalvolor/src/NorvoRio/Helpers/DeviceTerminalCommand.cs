/*
 * Handles the --terminal enable, disable and status actions. Enabling loads or creates a host key
 * identity and posts it with machine details to "pair/start". Unless the response already holds a
 * ticket secret, it shows an approval code and polls "pair/poll" until the device is approved or
 * expired, or fifteen minutes pass. The device id, secret and chosen shell account are then saved
 * as DeviceTerminalConfig. Disabling deletes that config before telling the server "unpair";
 * status only reads it. ShouldKeepRunningAsync decides whether an enable goes on to run the agent,
 * and RemoveOptions strips this command's options from argument collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Jalvolor.ProtocolV3;
using WelleLia.Terminal;
using CrossPlatformService.Services;
using Spectre.Console;

namespace NorvoRio.Helpers
{
    /// <summary>
    /// "jalvolor --terminal enable/disable/status".
    /// </summary>
    internal static class DeviceTerminalCommand
    {
        /// <summary>
        /// Three seconds between pairing polls; over the 15-minute window that is at most about 300
        /// polls.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

        private static readonly TimeSpan PairingWindow = TimeSpan.FromMinutes(15);

        /// <summary>Options that are this command's even with the terminal disabled.</summary>
        private static readonly HashSet<string> OwnOptions = new(
            new[] { "--terminal", "--terminal-user", "--pairing-key" },
            StringComparer.OrdinalIgnoreCase);

        public static async Task<int> RunAsync(string action, string token, Dictionary<string, string> arguments)
        {
            try
            {
                // The action is trimmed and lowercased, so " Enable " selects enable; anything
                // else prints usage and returns 2.
                switch (action.Trim().ToLowerInvariant())
                {
                    case "enable": return await EnableAsync(token, arguments);
                    case "disable": return await DisableAsync(token);
                    case "status": return Status();
                    default:
                        Console.Error.WriteLine("Use --terminal enable, --terminal disable or --terminal status.");
                        return 2;
                }
            }
            catch (Exception e) when (
                e is HttpRequestException or TaskCanceledException or IOException
                or InvalidOperationException or UnauthorizedAccessException)
            {
                // Only the listed exception types are reported with exit code 1; others propagate
                // to the caller.
                Console.Error.WriteLine($"The terminal could not be {action}d: {e.Message}");
                return 1;
            }
        }

        public static bool IsEnable(string action) =>
            action.Trim().Equals("enable", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Decides whether enabling should go on to run as the agent.
        /// </summary>
        /// <remarks>
        /// Only an interactive console keeps going, and never when this token
        /// already runs here or as a running service.
        /// </remarks>
        public static async Task<bool> ShouldKeepRunningAsync(string token, bool alreadyRunningHere)
        {
            if (Console.IsInputRedirected || Console.IsOutputRedirected)
                return false;

            // The short-circuit skips the service query when the caller already knows the token
            // runs in this process.
            bool taken = alreadyRunningHere || await IsServiceRunningAsync(token);
            if (!taken)
                return true;

            Console.WriteLine("Jalvolor is already running on this device with this token.");
            return false;
        }

        /// <summary>
        /// Whether a service registered for this token is running right now.
        /// </summary>
        /// <remarks>
        /// The service name is derived from the token.  Failing to look means
        /// "not running".
        /// </remarks>
        private static async Task<bool> IsServiceRunningAsync(string token)
        {
            try
            {
                // Example: token "abcdefghijkl" gives "Jalvolor_abcdefghi"; a token shorter than
                // nine characters is used whole.
                string serviceName = "Jalvolor_" + token[..Math.Min(9, token.Length)];
                var status = await ServiceManagerFactory.Create().GetServiceStatusAsync(serviceName);
                return status == ServiceStatus.Running;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes --terminal options from arguments that are passed on elsewhere.
        /// </summary>
        public static void RemoveOptions(Dictionary<string, string> arguments, List<string> argsList)
        {
            // The dictionary entries go first; the raw list is handled separately because it keeps
            // names and values as separate elements.
            foreach (var name in OwnOptions)
                arguments.Remove(name);

            // Walking backwards keeps removals from shifting unvisited indices. Example: ["--x",
            // "--terminal", "enable"] at i = 1 removes "--terminal" and "enable"; Math.Min keeps
            // the range valid when the option is the last element.
            for (int i = argsList.Count - 1; i >= 0; i--)
            {
                if (OwnOptions.Contains(argsList[i]))
                    argsList.RemoveRange(i, Math.Min(2, argsList.Count - i));
                else if (OwnOptions.Any(name => argsList[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)))
                    argsList.RemoveAt(i);
            }
        }

        private static async Task<int> EnableAsync(string token, Dictionary<string, string> arguments)
        {
            // An existing config ends here with success and no server call.
            if (DeviceTerminalConfig.Load() != null)
            {
                Console.WriteLine("The terminal is already enabled on this device.");
                return 0;
            }

            // A null account means none could be chosen without a prompt; exit code 2 follows
            // RunAsync's usage code.
            string account = ChooseAccount(arguments);
            if (account == null)
                return 2;

            string directory = DeviceTerminalConfig.TargetDirectory;
            // The identity is disposed when this method returns; only its algorithm and base64
            // public blob are sent.
            using var identity = DeviceTerminalIdentity.LoadOrCreate(directory);

            // Without --pairing-key, pairingKey is null and is sent as such.
            arguments.TryGetValue("--pairing-key", out var pairingKey);
            var started = await DeviceTerminalApi.PostAsync<DevicePairStartRequest, DevicePairStartResponse>(
                "pair/start",
                new DevicePairStartRequest
                {
                    AuthToken = token,
                    HostKeyAlgorithm = identity.HostKeyAlgorithm,
                    HostKeyBlob = Convert.ToBase64String(identity.HostKeyBlob),
                    MachineName = Environment.MachineName,
                    OsDescription = RuntimeInformation.OSDescription,
                    Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    AgentVersion = WelleLia.StaticContent.StaticValues.version,
                    RunAsUser = account,
                    PairingKey = pairingKey,
                },
                CancellationToken.None);

            // A server error stops here before anything is saved, so enable can be run again
            // cleanly.
            if (!string.IsNullOrEmpty(started.Error))
            {
                Console.Error.WriteLine(started.Error);
                return 1;
            }

            // A ticket secret in the start response skips the approval code and the wait.
            string secret = started.TicketSecret;
            if (secret == null)
            {
                // Escape keeps brackets in the code from being read as markup, and a null code
                // prints as empty.
                AnsiConsole.MarkupLine("Approval code: [bold green]" + Markup.Escape(started.Code ?? "") + "[/]");
                AnsiConsole.MarkupLine("Open [blue]https://jalvolor.com/devices[/], choose [bold]Add device[/] and enter this code.");
                Console.WriteLine("Waiting for approval...");

                // Null from the wait covers both an "expired" status and the 15-minute window
                // running out.
                secret = await WaitForApprovalAsync(token, started.DeviceId);
                if (secret == null)
                {
                    Console.Error.WriteLine("The approval code expired. Run the command again.");
                    return 1;
                }
            }

            // The config is written only once a secret exists, so a half-paired device leaves no
            // config behind.
            new DeviceTerminalConfig
            {
                DeviceId = started.DeviceId,
                TicketSecret = secret,
                RunAsUser = account,
            }.Save(directory);

            AnsiConsole.MarkupLine($"[green]Terminal enabled.[/] Shells will run as [bold]{Markup.Escape(account)}[/].");
            if (!DeviceTerminalRuntime.IsElevated)
                Console.WriteLine("If Jalvolor runs as a service here, run this command as administrator or with sudo instead.");
            return 0;
        }

        /// <summary>--terminal-user wins; an elevated console asks; otherwise the current user is used.</summary>
        private static string ChooseAccount(Dictionary<string, string> arguments)
        {
            // An explicit --terminal-user skips any prompt and is validated only off Windows, the
            // same as a prompted name.
            if (arguments.TryGetValue("--terminal-user", out var user))
            {
                if (!OperatingSystem.IsWindows()) DeviceTerminalRuntime.ValidateAccount(user);
                return user;
            }

            bool elevated = DeviceTerminalRuntime.IsElevated;
            // Under sudo, SUDO_USER names the invoking account, so the prompt defaults to that
            // user rather than root.
            string suggestion = Environment.GetEnvironmentVariable("SUDO_USER");
            if (string.IsNullOrEmpty(suggestion))
                suggestion = Environment.UserName;

            // A non-elevated console never prompts and always uses the current user, ignoring the
            // suggestion.
            if (!elevated)
                return Environment.UserName;

            // An elevated run without console input cannot prompt, so it returns null and the
            // caller exits with 2.
            if (Console.IsInputRedirected)
            {
                Console.Error.WriteLine("Choose the account for shells with --terminal-user.");
                return null;
            }

            // Pressing Enter accepts the suggested account.
            string chosen = AnsiConsole.Prompt(
                new TextPrompt<string>("Run shells as user:").DefaultValue(suggestion));
            if (!OperatingSystem.IsWindows()) DeviceTerminalRuntime.ValidateAccount(chosen);
            return chosen;
        }

        private static async Task<string> WaitForApprovalAsync(string token, string deviceId)
        {
            var waiting = Stopwatch.StartNew();
            // The delay comes before each poll, so the first check happens three seconds after
            // pair/start.
            while (waiting.Elapsed < PairingWindow)
            {
                await Task.Delay(PollInterval);
                var poll = await DeviceTerminalApi.PostAsync<DevicePairPollRequest, DevicePairPollResponse>(
                    "pair/poll",
                    new DevicePairPollRequest { AuthToken = token, DeviceId = deviceId },
                    CancellationToken.None);

                // Any status other than "approved" or "expired" keeps the loop polling until the
                // window ends.
                switch (poll.Status)
                {
                    case "approved":
                        return poll.TicketSecret;
                    case "expired":
                        return null;
                }
            }
            return null;
        }

        private static async Task<int> DisableAsync(string token)
        {
            var config = DeviceTerminalConfig.Load();
            if (config == null)
            {
                Console.WriteLine("The terminal is not enabled on this device.");
                return 0;
            }
            // The local config is deleted before the server call, so the device stops locally even
            // when the server is unreachable; config.DeviceId is still read from the loaded object
            // afterwards.
            config.Delete();

            try
            {
                await DeviceTerminalApi.PostAsync<DevicePairPollRequest, DevicePairPollResponse>(
                    "unpair",
                    new DevicePairPollRequest { AuthToken = token, DeviceId = config.DeviceId },
                    CancellationToken.None);
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException is caught here; other failures reach RunAsync's
                // handler after the config is already gone.
                Console.WriteLine("The dashboard could not be reached; remove this device there too.");
            }
            Console.WriteLine("Terminal disabled.");
            return 0;
        }

        private static int Status()
        {
            var config = DeviceTerminalConfig.Load();
            Console.WriteLine(config == null
                ? "The terminal is not enabled on this device."
                : $"The terminal is enabled. Shells run as {config.RunAsUser}.");
            return 0;
        }
    }
}
