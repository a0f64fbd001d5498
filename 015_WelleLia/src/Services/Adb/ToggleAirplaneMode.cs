using System.Diagnostics;
using WelleLia.Diagnostics;
using WelleLia.Mobile.Airplane;
using WelleLia.StaticContent;

namespace WelleLia.Services.Adb
{
    /// <summary>
    /// Airplane-mode rotation on a host that can toggle it (a rooted Android phone): a rotation
    /// request from the server (ToogleAirplaneMode, StaticValues.NeedAirplaneModeActive) turns airplane
    /// mode on for the set delay and off again through the root shell.
    /// </summary>
    public static class ToggleAirplaneMode
    {
        /// <summary>Runs one root shell command with a timeout; true when it exits with 0.</summary>
        public static Func<string, int, Task<bool>> RunRootCommand { get; set; } = RunSuAsync;

        /// <summary>Reads airplane mode; null when it cannot be read.</summary>
        public static Func<bool?> ReadAirplaneMode { get; set; } = ReadSettings;

        private static AirplaneModeRotation rotation;
        private static bool preferLegacy;

        public static void AutoIsAirPlaneModeOn()
        {
            if (!StaticValues.hostCanAirplaneMode) return;
            var commands = new RootAirplaneModeCommands((command, timeout) => RunRootCommand(command, timeout), () => ReadAirplaneMode(),
                legacy => preferLegacy = legacy, preferLegacy);
            rotation ??= new AirplaneModeRotation(() => ReadAirplaneMode(), commands.SetEnabledAsync, _ => { }, _ => { },
                message => AppLog.Information(nameof(ToggleAirplaneMode), message));
            StaticValues.needAirplaneModeActiveEvent -= OnAirplaneModeRequested;
            StaticValues.needAirplaneModeActiveEvent += OnAirplaneModeRequested;
        }

        private static void OnAirplaneModeRequested(object sender, EventArgs e)
        {
            var current = rotation;
            if (current is null || !AirplaneRotationGuard.CanRotate()) return;
            _ = Task.Run(async () =>
            {
                var done = await current.RotateAsync(StaticValues.airPlaneSettings.Delay, AirplaneRotationGuard.ReleaseTunnelSockets).ConfigureAwait(false);
                AppLog.Information(nameof(ToggleAirplaneMode), done ? "Airplane mode rotated." : "Airplane mode rotation did not complete.");
            });
        }

        private static async Task<bool> RunSuAsync(string command, int timeoutMilliseconds)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("su", new[] { "-c", command }) { RedirectStandardOutput = true, RedirectStandardError = true });
                if (process is null) return false;
                using var timeout = new CancellationTokenSource(timeoutMilliseconds);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                return process.ExitCode == 0;
            }
            catch { return false; }
        }

        private static bool? ReadSettings()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("su", new[] { "-c", "settings get global airplane_mode_on" }) { RedirectStandardOutput = true });
                if (process is null) return null;
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit(2000);
                return output switch { "1" => true, "0" => false, _ => null };
            }
            catch { return null; }
        }
    }
}
