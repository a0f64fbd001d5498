/*
 * Runs the process in a helper mode when the first argument is the flag and a mode follows. In
 * exec mode it switches to the given Unix user and replaces the process image with the requested
 * program. In sftp mode it may switch user, then serves SFTP over its standard input and output
 * until input ends. The exit code is 64 for an unknown mode, 127 when a mode throws, and 126 when
 * exec returns.
 */
using System.Runtime.Versioning;
using SFTPServer.Services;

namespace WelleLia.Terminal;

public static class DeviceTerminalHelper
{
    internal const string Flag = "--jalvolor-terminal-helper";

    /// <summary>
    /// True when argv[1] selects a helper mode. Returns the process exit code
    /// through <paramref name="exitCode"/>; exec never returns on success.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Returns false with exit code 0 when the arguments are not for a helper mode.
        if (args.Length < 2 || args[0] != Flag) return false;
        try
        {
            exitCode = args[1] switch
            {
                "exec" when !OperatingSystem.IsWindows() => RunExec(args),
                "sftp" => RunSftp(args),
                _ => 64,
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("jalvolor terminal: " + ex.Message);
            exitCode = 127;
        }
        return true;
    }

    /// <summary>exec user uid gid directory count variables… path args…</summary>
    [UnsupportedOSPlatform("windows")]
    private static int RunExec(string[] args)
    {
        var user = args[2];
        var uid = uint.Parse(args[3]);
        var gid = uint.Parse(args[4]);
        var directory = args[5];
        var count = int.Parse(args[6]);
        // The count gives how many variable entries follow the fixed arguments. For example, with
        // a count of 2, args[7] and args[8] are the environment, args[9] is the program path, and
        // args[9..] becomes the program's argv, starting with that path.
        var pathIndex = 7 + count;

        UnixUsers.SwitchTo(user, uid, gid);
        UnixExec.Replace(directory, args[pathIndex], args[pathIndex..], args[7..pathIndex]);
        // Replace returns only when execve failed, so reaching this line reports 126.
        return 126;
    }

    /// <summary>sftp user uid gid home resourcesDir rootDir</summary>
    private static int RunSftp(string[] args)
    {
        var user = args[2];
        var home = args[5];
        var resources = args[6];
        var root = args[7];
        // On Windows, or when the user argument is "-", the helper keeps its current identity and
        // HOME.
        if (!OperatingSystem.IsWindows() && user != "-")
        {
            SwitchUnix(user, uint.Parse(args[3]), uint.Parse(args[4]));
            Environment.SetEnvironmentVariable("HOME", home);
        }

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        var channel = new StreamSftpChannel(input, output);
        SftpSubsystem.CreateForChannel(channel, resources, root, user);
        channel.Run();
        return 0;
    }

    [UnsupportedOSPlatform("windows")]
    private static void SwitchUnix(string user, uint uid, uint gid) =>
        UnixUsers.SwitchTo(user, uid, gid);

}
