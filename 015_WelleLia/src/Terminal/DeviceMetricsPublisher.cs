using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Jalvolor.ProtocolV3;
using WelleLia.Services;

namespace WelleLia.Terminal;

/// <summary>
/// Reports the machine's own resource use over the agent's existing relay connection while the
/// terminal is enabled.
/// </summary>
internal static class DeviceMetricsPublisher
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    public static async Task RunAsync()
    {
        DeviceMetricsSampler sampler = new();

        while (true)
        {
            try
            {
                // The delay comes first, so the first report follows the constructor's baseline
                // reading by one full interval.
                await Task.Delay(Interval).ConfigureAwait(false);

                // Nothing is sent while the terminal is not enabled.
                if (!DeviceTerminalRuntime.Refresh())
                {
                    continue;
                }

                SocketClientToWeb.SendToWebOnly("DeviceMetrics", JsonSerializer.Serialize(sampler.Sample()));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
            {
                // A platform counter that cannot be read must not end the loop: the next sample may well succeed.
            }
        }
    }
}

internal sealed class DeviceMetricsSampler
{
    private long _lastIdle;
    private long _lastTotal;

    public DeviceMetricsSampler()
    {
        // CPU use is the change between two readings, so the first reading only seeds the baseline.
        _ = Safe(ReadCpu);
    }

    public DeviceMetricsReport Sample()
    {
        DeviceMetricsReport report = new()
        {
            CpuPercent = Safe(ReadCpu),
            UptimeSeconds = Environment.TickCount64 / 1000,
        };

        // Each reading is isolated, so a counter that fails leaves only its own fields unset.
        _ = Safe(() => { ReadMemory(report); return 0; });
        _ = Safe(() => { ReadDisk(report); return 0; });
        _ = Safe(() =>
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/loadavg")
                && double.TryParse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture, out double load))
            {
                report.Load1 = load;
            }
            return 0;
        });

        return report;
    }

    private static T? Safe<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
        {
            return default;
        }
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    // The two counters are kept in the same unit and the percentage is only ever the ratio of their differences.
    private double? ReadCpu()
    {
        long idle;
        long total;

        if (OperatingSystem.IsWindows())
        {
            if (!GetSystemTimes(out idle, out long kernel, out long user))
            {
                return null;
            }
            // Kernel time already includes the time the kernel spent idle.
            total = kernel + user;
        }
        else if (OperatingSystem.IsLinux())
        {
            // The first line of /proc/stat is the aggregate "cpu" line; Skip(1) drops that label,
            // leaving counts in clock ticks.
            long[] fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Select(long.Parse).ToArray();
            // Field four is idle time, field five (when present) is time spent waiting on the disk.
            idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);
            total = fields.Sum();
        }
        else
        {
            return null;
        }

        // Example: a baseline of idle 1000 and total 5000, then 1300 and 5400, gives 100 × (400 −
        // 300) / 400 = 25.0 percent.
        long idleDelta = idle - _lastIdle;
        long totalDelta = total - _lastTotal;
        (_lastIdle, _lastTotal) = (idle, total);

        // A zero or negative change yields null instead of dividing by zero.
        return totalDelta > 0 ? Math.Round(100.0 * (totalDelta - idleDelta) / totalDelta, 1) : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    private static unsafe void ReadMemory(DeviceMetricsReport report)
    {
        if (OperatingSystem.IsWindows())
        {
            // GlobalMemoryStatusEx requires dwLength to equal the structure size: 4 + 4 + 7 × 8 =
            // 64 bytes.
            MEMORYSTATUSEX status = new() { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
            if (!GlobalMemoryStatusEx(ref status))
            {
                return;
            }

            report.MemoryTotalBytes = (long)status.ullTotalPhys;
            report.MemoryUsedBytes = (long)(status.ullTotalPhys - status.ullAvailPhys);
        }
        else if (OperatingSystem.IsLinux())
        {
            long total = 0;
            long available = 0;
            foreach (string line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    total = KiloBytes(line);
                }
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                {
                    available = KiloBytes(line);
                }

                // Reading stops once both values are found. If MemAvailable is absent, available
                // stays 0 and used equals total.
                if (total > 0 && available > 0)
                {
                    break;
                }
            }

            report.MemoryTotalBytes = total;
            report.MemoryUsedBytes = total - available;
        }
        else
        {
            // Only the total is reported here, as the GC sees it; used memory is left unset.
            report.MemoryTotalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }
    }

    /// <summary>
    /// Example: "MemTotal:  16384 kB" gives 16384 × 1024 = 16777216 bytes.
    /// </summary>
    private static long KiloBytes(string line) => long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;

    private static void ReadDisk(DeviceMetricsReport report)
    {
        // The system drive on Windows, the root file system elsewhere.
        string root = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\"
            : "/";

        DriveInfo drive = new(root);
        report.DiskTotalBytes = drive.TotalSize;
        // Used space is total minus all free space, not minus the space available to the current
        // user.
        report.DiskUsedBytes = drive.TotalSize - drive.TotalFreeSpace;
    }
}
