using System.Runtime.InteropServices;
using WelleLia.Diagnostics;

namespace WelleLia.Services
{
    /// <summary>
    /// Makes the native libraries shipped for this runtime identifier (runtimes/RID/native) loadable
    /// before the client needs them, once per process.
    /// </summary>
    public static class DownloadRidBootstrap
    {
        private static int initialized;

        public static Task InitializeAsync()
        {
            if (Interlocked.Exchange(ref initialized, 1) != 0) return Task.CompletedTask;
            var native = Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native");
            if (Directory.Exists(native))
            {
                var variable = OperatingSystem.IsWindows() ? "PATH" : "LD_LIBRARY_PATH";
                var current = Environment.GetEnvironmentVariable(variable);
                if (current?.Split(Path.PathSeparator).Contains(native) != true)
                    Environment.SetEnvironmentVariable(variable, string.IsNullOrEmpty(current) ? native : native + Path.PathSeparator + current);
                AppLog.Information(nameof(DownloadRidBootstrap), $"Native libraries for {RuntimeInformation.RuntimeIdentifier}: {native}");
            }
            return Task.CompletedTask;
        }
    }
}
