using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelleLia.Terminal;

/// <summary>
/// A pseudo-terminal with a child process in its own session on the slave side (posix_spawn with
/// the slave as standard input, output and error).
/// </summary>
[UnsupportedOSPlatform("windows")]
internal sealed class UnixPty : IDevicePty
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, SIGKILL = 9, EINTR = 4, POSIX_SPAWN_SETSID = 0x80;
    private const ulong TIOCSWINSZ = 0x5414;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern unsafe nint write(int fd, byte* buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, ref WinSize size);
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);
    [DllImport("libc", SetLastError = true)] private static extern int waitpid(int pid, out int status, int options);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawn_file_actions_init(nint actions);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawn_file_actions_adddup2(nint actions, int fd, int newFd);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawn_file_actions_destroy(nint actions);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawnattr_init(nint attributes);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawnattr_setflags(nint attributes, short flags);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawnattr_destroy(nint attributes);
    [DllImport("libc", SetLastError = true)] private static extern int posix_spawnp(out int pid, string file, nint actions, nint attributes, string?[] argv, string?[] envp);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinSize { public ushort Rows, Cols, X, Y; }

    private readonly int master;
    private readonly int pid;
    private int exitCode = -1;
    private int exited;

    public int LastReadError { get; private set; }

    private UnixPty(int master, int pid)
    {
        this.master = master;
        this.pid = pid;
    }

    /// <summary>Starts file with arguments on a new terminal of the given size.</summary>
    public static UnixPty Start(string file, string[] arguments, IDictionary<string, string> environment, string directory, ushort cols, ushort rows)
    {
        int master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException($"No pseudo-terminal (errno {Marshal.GetLastPInvokeError()}).");
        var name = new byte[256];
        if (ptsname_r(master, name, name.Length) != 0) { close(master); throw new IOException("No pseudo-terminal name."); }
        int slave = open(System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)), O_RDWR | O_NOCTTY);
        if (slave < 0) { close(master); throw new IOException("Cannot open the pseudo-terminal."); }
        var size = new WinSize { Cols = cols, Rows = rows };
        ioctl(master, TIOCSWINSZ, ref size);

        nint actions = Marshal.AllocHGlobal(256), attributes = Marshal.AllocHGlobal(512);
        try
        {
            posix_spawn_file_actions_init(actions);
            posix_spawnattr_init(attributes);
            posix_spawnattr_setflags(attributes, POSIX_SPAWN_SETSID);
            for (int fd = 0; fd < 3; fd++) posix_spawn_file_actions_adddup2(actions, slave, fd);
            var env = environment.Select(pair => pair.Key + "=" + pair.Value).Append(null).ToArray();
            var argv = arguments.Cast<string?>().Prepend(file).Append(null).ToArray();
            var previous = Environment.CurrentDirectory;
            int result;
            lock (typeof(UnixPty))
            {
                Environment.CurrentDirectory = Directory.Exists(directory) ? directory : "/";
                try { result = posix_spawnp(out var child, file, actions, attributes, argv, env); if (result == 0) return new UnixPty(master, child); }
                finally { Environment.CurrentDirectory = previous; }
            }
            close(master);
            throw new IOException($"Cannot start {file} (error {result}).");
        }
        finally
        {
            posix_spawn_file_actions_destroy(actions);
            posix_spawnattr_destroy(attributes);
            Marshal.FreeHGlobal(actions);
            Marshal.FreeHGlobal(attributes);
            close(slave);
        }
    }

    public int Read(byte[] buffer)
    {
        while (true)
        {
            var n = read(master, buffer, buffer.Length);
            if (n >= 0) return (int)n;
            var errno = Marshal.GetLastPInvokeError();
            if (errno == EINTR) continue;
            // EIO means the child side is closed: the end of output.
            LastReadError = errno;
            return 0;
        }
    }

    public unsafe void Write(ReadOnlySpan<byte> data)
    {
        fixed (byte* start = data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                var n = write(master, start + offset, data.Length - offset);
                if (n < 0) { if (Marshal.GetLastPInvokeError() == EINTR) continue; throw new IOException("Terminal write failed."); }
                offset += (int)n;
            }
        }
    }

    public void Resize(ushort cols, ushort rows)
    {
        var size = new WinSize { Cols = cols, Rows = rows };
        ioctl(master, TIOCSWINSZ, ref size);
    }

    public int WaitForExit()
    {
        lock (this)
        {
            if (exited == 0)
            {
                int status;
                while (waitpid(pid, out status, 0) < 0 && Marshal.GetLastPInvokeError() == EINTR) { }
                exitCode = (status & 0x7F) == 0 ? (status >> 8) & 0xFF : 128 + (status & 0x7F);
                exited = 1;
            }
            return exitCode;
        }
    }

    public void Kill()
    {
        if (Volatile.Read(ref exited) == 0) kill(pid, SIGKILL);
    }

    /// <summary>The child's state from /proc, for diagnostics.</summary>
    public string DescribeChild()
    {
        try { return $"pid {pid}: " + File.ReadLines($"/proc/{pid}/status").FirstOrDefault(l => l.StartsWith("State:"))?.Trim(); }
        catch { return $"pid {pid}: gone"; }
    }

    public void Dispose()
    {
        Kill();
        close(master);
    }
}

/// <summary>A command run with plain pipes (no terminal).</summary>
internal sealed class PipedDeviceProcess(Process process) : IDeviceProcess
{
    public Stream Input => process.StandardInput.BaseStream;
    public Stream Output => process.StandardOutput.BaseStream;
    public Stream Error => process.StandardError.BaseStream;

    public void CloseInput() => process.StandardInput.Close();

    public async Task<int> WaitForExitAsync(CancellationToken cancellation)
    {
        await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
        return process.ExitCode;
    }

    public void Kill()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
    }

    public void Dispose() => process.Dispose();
}
