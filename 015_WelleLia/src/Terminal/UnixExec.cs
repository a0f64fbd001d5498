using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelleLia.Terminal;

[UnsupportedOSPlatform("windows")]
internal static class UnixExec
{
    [DllImport("libc", SetLastError = true)]
    private static extern int chdir([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport("libc", SetLastError = true)]
    private static extern nint signal(int number, nint handler);

    [DllImport("libc")]
    private static extern unsafe int sigemptyset(byte* set);

    [DllImport("libc")]
    private static extern unsafe int pthread_sigmask(int how, byte* set, byte* old);

    /// <summary>SIG_SETMASK is 3 on macOS and 2 on Linux.</summary>
    private static readonly int SIG_SETMASK = OperatingSystem.IsMacOS() ? 3 : 2;

    [DllImport("libc", SetLastError = true)]
    private static extern int execve(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] envp);

    /// <summary>
    /// Changes into the user's directory, restores signal state and replaces
    /// this process.
    /// </summary>
    public static unsafe void Replace(string directory, string file, string[] argv, string[] environment)
    {
        // If the directory cannot be entered, the shell starts in the root directory.
        if (chdir(directory) != 0) chdir("/"); // a missing or unreadable home never blocks the shell
        // Ignored signals survive exec: reset every handler to SIG_DFL and
        // clear the signal mask before replacing the image.
        for (var signal = 1; signal < 32; signal++) UnixExec.signal(signal, 0);
        // 1024 bytes is larger than sigset_t on both Linux and macOS.
        byte* signals = stackalloc byte[1024];
        sigemptyset(signals);
        pthread_sigmask(SIG_SETMASK, signals, null);
        // The extra slot stays null, giving the null-terminated argv execve needs.
        var full = new string[argv.Length + 1];
        Array.Copy(argv, full, argv.Length);
        // The environment array also needs a trailing null terminator.
        var env = new string[environment.Length + 1];
        Array.Copy(environment, env, environment.Length);
        // Returns only on failure; on success this process image is replaced.
        execve(file, full, env);
        Console.Error.WriteLine($"jalvolor terminal: cannot run {file} (errno {Marshal.GetLastPInvokeError()})");
    }
}
