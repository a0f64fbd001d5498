/*
 * Forces full garbage collections and, on Windows, trims the process working set; EmptyWorkingSet
 * schedules a periodic check that runs this flush once the working set exceeds 200 MB.
 */
using aldalix.libs.timer;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace aldalix.libs
{
    /// <summary>
    /// 垃圾回收帮助
    /// </summary>
    public static class GCHelper
    {

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessWorkingSetSize(IntPtr proc, Int32 min, Int32 max);

        [DllImport("psapi.dll", SetLastError = true)]
        static extern bool EmptyWorkingSet(IntPtr hProcess);

        public static void FlushMemory()
        {
            // Android, iOS and Mac Catalyst skip the whole flush, including the debug log.
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst())
            {
                return;
            }
            try
            {
                // Any exception here is ignored, so the collections below still run.
                GC.RefreshMemoryLimit();
            }
            catch (Exception)
            {
            }

            GC.Collect();
            GC.Collect(2, GCCollectionMode.Aggressive);
            GC.WaitForPendingFinalizers();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Passing -1 for both sizes asks Windows to trim the working set, then
                // EmptyWorkingSet removes as many pages as it can.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            }
            if (LoggerHelper.Instance.LoggerLevel <= LoggerTypes.DEBUG)
            {
                LoggerHelper.Instance.Debug($"Flush Memory");
            }
        }



        /// <summary>
        /// 清除过大的内存
        /// </summary>
        public static void EmptyWorkingSet()
        {
            Action action = () =>
            {
                Process currentProcess = Process.GetCurrentProcess();
                long totalBytesOfMemoryUsed = currentProcess.WorkingSet64;
                // Bytes become whole megabytes by integer division: 209,715,200 bytes gives 200,
                // which does not trigger a flush.
                long memory = totalBytesOfMemoryUsed / 1024 / 1024;
                if (memory > 200)
                {
                    FlushMemory();
                }
            };
            TimerHelper.SetIntervalLong(action, 30000);
        }
    }
}
