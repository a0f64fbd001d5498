using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelleLia.Terminal;

/// <summary>
/// The second stage run after dropping from the agent's account: either running an SSH session's command, or
/// running its data transfer tool. It is the same program, started again, because a command or a tool needs to
/// run as the user rather than inside the agent's process, and the program's standard input and output are the
/// session's channel.
/// </summary>
public static class DeviceTerminalHelper
{
    /// <summary>
    /// Recognizes the second-stage invocation.
    /// </summary>
    internal const string Flag = "--jalvolor-terminal-helper";

    /// <summary>
    /// Handles the second-stage invocation if the command line is one.
    /// </summary>
    /// <returns>True if it was recognized; the exit code is then the one its work ended with.</returns>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Without the flag and a subcommand, the command line belongs to the normal program.
        if (args.Length < 2 || args[0] != Flag) return false;
        try
        {
            switch (args[1])
            {
                // On Windows, exec falls to the default branch and ends with 64.
                case "exec" when !OperatingSystem.IsWindows():
                    exitCode = RunExec(args);
                    return true;
                case "sftp":
                    exitCode = RunSftp(args);
                    return true;
                default:
                    exitCode = 64;
                    return true;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a missing or malformed argument, is printed to standard error
            // and ends with 127.
            Console.Error.WriteLine($"jalvolor terminal: {ex.Message}");
            exitCode = 127;
            return true;
        }
    }

    /// <summary>
    /// exec &lt;user&gt; &lt;uid&gt; &lt;gid&gt; &lt;dir&gt; &lt;nenv&gt; [names...] &lt;command&gt; [args...]
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private static int RunExec(string[] args)
    {
        var user = args[2];
        var uid = uint.Parse(args[3]);
        var gid = uint.Parse(args[4]);
        var directory = args[5];
        var environmentCount = int.Parse(args[6]);
        // E.g. nenv 2: names at args[7] and args[8], the command at args[9], and the arguments
        // passed on from args[10].
        var environmentStart = 7 + environmentCount;

        // As with sftp, what runs from here runs as the user, not as the device agent.
        UnixUsers.SwitchTo(user, uid, gid);
        UnixExec.Replace(directory, args[environmentStart], args[environmentStart..], args[7..environmentStart]);
        // Reached only when execve returned, i.e. the command could not be run.
        return 126;
    }

    /// <summary>
    /// sftp &lt;user&gt; &lt;uid&gt; &lt;gid&gt; &lt;home&gt; &lt;root&gt; &lt;client-user&gt;
    /// </summary>
    private static int RunSftp(string[] args)
    {
        var user = args[2];
        var home = args[5];
        var root = args[6];
        var clientUser = args[7];

        // "-" stands for no account to switch to: the helper then keeps running under the current one.
        if (!OperatingSystem.IsWindows() && user != "-")
        {
            // HOME is set only when the account actually changes.
            SwitchUnix(user, uint.Parse(args[3]), uint.Parse(args[4]));
            Environment.SetEnvironmentVariable("HOME", home);
        }

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        var channel = new StreamSftpChannel(input, output);
        SFTPServer.Services.SftpSubsystem.CreateForChannel(channel, root, clientUser, user);
        // Returns 0 once Run returns, whatever happened during the transfer.
        channel.Run();
        return 0;
    }

    [UnsupportedOSPlatform("windows")]
    private static void SwitchUnix(string user, uint uid, uint gid)
    {
        UnixUsers.SwitchTo(user, uid, gid);
    }
}

/// <summary>
/// Replacing the current process with the command, so it is the program a shell reaps on exit rather than a
/// helper around it.
/// </summary>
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
    private static extern unsafe int sigprocmask(int how, byte* set, byte* old);

    [DllImport("libc", SetLastError = true)]
    private static extern int execve([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] envp);

    /// <param name="environment">
    /// Passed on exactly, rather than being added to the inherited environment: the device agent's own environment
    /// is the last place anything should come from once the command has to run as another user.
    /// </param>
    public static unsafe void Replace(string directory, string file, string[] argv, string[] environment)
    {
        // An unusable directory falls back to the root, and the command still runs.
        if (chdir(directory) != 0) _ = chdir("/");

        // The .NET runtime sets its own disposition for signals it handles, and this runs as the second half of a
        // .NET process. Returning every disposition to its system default before replacing the program restores
        // the behaviour of a process that was never a host at all.
        for (var number = 1; number < 32; number++)
        {
            // Handler 0 is the default disposition. Signals whose disposition cannot be changed
            // simply fail, and the result is ignored.
            _ = signal(number, 0);
        }
        // Every signal should be deliverable to whatever runs from here, with none blocked from before.
        byte* signals = stackalloc byte[1024];
        _ = sigemptyset(signals);
        _ = sigprocmask(SIG_SETMASK, signals, null);

        // Each array gets one extra slot left null, the terminator execve expects at the end of
        // argv and envp.
        var arguments = new string[argv.Length + 1];
        Array.Copy(argv, arguments, argv.Length);
        var variables = new string[environment.Length + 1];
        Array.Copy(environment, variables, environment.Length);
        _ = execve(file, arguments, variables);
        // execve returns only on failure, and the error is read straight away, before another call
        // can overwrite it.
        Console.Error.WriteLine($"jalvolor terminal: cannot run {file} (errno {Marshal.GetLastPInvokeError()})");
    }

    /// <summary>
    /// The value of SIG_SETMASK differs between macOS and other Unix systems.
    /// </summary>
    private static readonly int SIG_SETMASK = OperatingSystem.IsMacOS() ? 3 : 2;
}
