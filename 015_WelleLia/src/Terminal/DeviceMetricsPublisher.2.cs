using Jalvolor.ProtocolV3;
using System.Runtime.InteropServices;
using System.Text.Json;
using WelleLia.Services;

namespace WelleLia.Terminal;

/// <summary>
/// The device-metrics loop: host vitals sent to the web side on a fixed
/// interval while the terminal endpoint is paired.
/// </summary>
internal static class DeviceMetricsPublisher
{
    /// <summary>Twice a minute.</summary>
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs for the life of the process; the delay comes first, so the first report is 30 seconds
    /// after start.
    /// </summary>
    public static async Task RunAsync()
    {
        var sampler = new DeviceMetricsSampler();
        while (true)
        {
            try
            {
                // ConfigureAwait(false): the continuation samples and
                // serializes on a threadpool thread.
                await Task.Delay(Interval).ConfigureAwait(false);
                // Nothing is sent while the endpoint is unpaired.
                if (!DeviceTerminalRuntime.Refresh())
                    continue;
                SocketClientToWeb.SendToWebOnly("DeviceMetrics",
                    JsonSerializer.Serialize(sampler.Sample()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or FormatException or InvalidOperationException)
            {
            }
        }
    }
}

/// <summary>
/// The host's vitals, read separately on each platform over a common shape.
///
/// CPU comes from the tick counters /proc/stat and GetSystemTimes provide, so a
/// sample is the busy fraction since the previous one, not an instantaneous
/// sliver. A sample with no elapsed ticks returns null.
/// </summary>
internal sealed class DeviceMetricsSampler
{
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    private long _lastIdle, _lastTotal;

    /// <summary>
    /// Primes the counters so the first Sample reports a delta rather than usage since boot.
    /// </summary>
    public DeviceMetricsSampler() => ReadCpu();

    public DeviceMetricsReport Sample()
    {
        var report = new DeviceMetricsReport
        {
            CpuPercent = ReadCpu(),
            // The monotonic tick counter, so a wall-clock step cannot skew it.
            UptimeSeconds = Environment.TickCount64 / 1000
        };
        ReadMemory(report);
        ReadDisk(report);
        // The 1-minute load average, on Linux only; elsewhere it stays null.
        if (OperatingSystem.IsLinux() && File.Exists("/proc/loadavg")
            && double.TryParse(File.ReadAllText("/proc/loadavg").Split(' ')[0],
                System.Globalization.CultureInfo.InvariantCulture, out var load))
            report.Load1 = load;
        return report;
    }

    private double? ReadCpu()
    {
        // Example: last idle 100, total 1000; now idle 150, total 1200. Busy = 100 * (200 - 50) /
        // 200 = 75.0.
        long idle, total;
        if (OperatingSystem.IsWindows())
        {
            if (!GetSystemTimes(out idle, out var kernel, out var user))
                return null;
            // GetSystemTimes's kernel figure already contains idle.
            total = kernel + user;
        }
        else if (OperatingSystem.IsLinux())
        {
            // Only the first line, the aggregate across all CPUs, is used.
            var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Select(long.Parse).ToArray();
            // user nice system idle iowait irq softirq [steal ...] - idle and
            // iowait both count as idle.
            idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);
            // Every field, including steal and guest where present, counts toward the total.
            total = fields.Sum();
        }
        else
            return null;

        var diffIdle = idle - _lastIdle;
        var diffTotal = total - _lastTotal;
        (_lastIdle, _lastTotal) = (idle, total);
        // Counters that did not advance return null instead of dividing by zero.
        return diffTotal <= 0 ? null : Math.Round(100.0 * (diffTotal - diffIdle) / diffTotal, 1);
    }

    private static unsafe void ReadMemory(DeviceMetricsReport report)
    {
        if (OperatingSystem.IsWindows())
        {
            // The struct size must be set before the call or the call fails.
            var status = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
            if (!GlobalMemoryStatusEx(ref status))
                return;
            report.MemoryTotalBytes = (long)status.ullTotalPhys;
            report.MemoryUsedBytes = (long)(status.ullTotalPhys - status.ullAvailPhys);
        }
        else if (OperatingSystem.IsLinux())
        {
            long total = 0, available = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = KiloBytes(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = KiloBytes(line);
                // Stops once both lines are found; if MemAvailable is absent, used equals total.
                if (total > 0 && available > 0)
                    break;
            }
            report.MemoryTotalBytes = total;
            report.MemoryUsedBytes = total - available;
        }
        else
        {
            // Elsewhere the runtime's own view of available memory stands in.
            report.MemoryTotalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }
    }

    /// <summary>
    /// meminfo values are in kB, so 2048 kB becomes 2097152 bytes.
    /// </summary>
    private static long KiloBytes(string line) =>
        long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;

    private static void ReadDisk(DeviceMetricsReport report)
    {
        // The drive holding the system directory on Windows, the root filesystem elsewhere.
        var root = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\" : "/";
        var drive = new DriveInfo(root);
        report.DiskTotalBytes = drive.TotalSize;
        report.DiskUsedBytes = drive.TotalSize - drive.TotalFreeSpace;
    }
}
