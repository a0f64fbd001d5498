using System.Diagnostics;

namespace WelleLia.Terminal;

/// <summary>
/// Starts what a session asks for as the terminal's account: a login shell or a command on a
/// pseudo-terminal, a command on pipes, or the SFTP helper. When that account is not the agent's,
/// the program is started again as the helper (DeviceTerminalHelper) to switch to it first.
/// </summary>
internal sealed class DeviceTerminalSpawner
{
    private readonly DeviceTerminalOptions options;
    private readonly DeviceUser user;
    private readonly bool switchUser;

    public DeviceTerminalSpawner(DeviceTerminalOptions options)
    {
        this.options = options;
        var current = Environment.UserName;
        user = string.IsNullOrWhiteSpace(options.RunAsUser) ? DeviceUser.Resolve(current) : DeviceUser.Resolve(options.RunAsUser);
        switchUser = !OperatingSystem.IsWindows() && user.Name != current;
        if (user.Uid == 0 && switchUser && !options.AllowPrivilegedShell)
            throw new InvalidOperationException("Sessions as a privileged account are not allowed.");
    }

    public string Describe() => $"running as {user.Name} with {user.Shell}" + (switchUser ? " through the helper" : "");

    public bool SftpNeedsHelper => switchUser;

    public (string root, string user) SftpPaths => (user.Home, user.Name);

    public IDevicePty StartShell(string term, ushort cols, ushort rows, IReadOnlyDictionary<string, string> environment)
        => StartPty(user.Shell, ["-l"], term, cols, rows, environment);

    public IDevicePty StartCommandWithPty(string command, string term, ushort cols, ushort rows, IReadOnlyDictionary<string, string> environment)
        => StartPty(user.Shell, ["-c", command], term, cols, rows, environment);

    public IDeviceProcess StartCommand(string command, IReadOnlyDictionary<string, string> environment)
    {
        var (file, arguments) = Launch(user.Shell, ["-c", command], environment);
        var info = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Directory.Exists(user.Home) ? user.Home : "/",
            UseShellExecute = false,
        };
        info.Environment.Clear();
        foreach (var (name, value) in SessionEnvironment(environment, null)) info.Environment[name] = value;
        return new PipedDeviceProcess(Process.Start(info) ?? throw new IOException("The command did not start."));
    }

    public IDeviceProcess StartSftpHelper()
    {
        var info = new ProcessStartInfo(options.HelperExecutable ?? System.Environment.ProcessPath!)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var argument in HelperPrefix()) info.ArgumentList.Add(argument);
        foreach (var argument in new[] { DeviceTerminalHelper.Flag, "sftp", user.Name, user.Uid.ToString(), user.Gid.ToString(), user.Home, user.Home, user.Name })
            info.ArgumentList.Add(argument);
        return new PipedDeviceProcess(Process.Start(info) ?? throw new IOException("The SFTP helper did not start."));
    }

    private IDevicePty StartPty(string file, string[] arguments, string term, ushort cols, ushort rows, IReadOnlyDictionary<string, string> environment)
    {
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Terminals need a Unix pseudo-terminal.");
        var (program, programArguments) = Launch(file, arguments, environment);
        return UnixPty.Start(program, programArguments, SessionEnvironment(environment, term), user.Home, cols, rows);
    }

    /// <summary>The program to start: the shell itself, or the helper that switches account and then runs it.</summary>
    private (string file, string[] arguments) Launch(string file, string[] arguments, IReadOnlyDictionary<string, string> environment)
    {
        if (!switchUser) return (file, arguments);
        var names = environment.Keys.ToArray();
        string[] helper = [.. HelperPrefix(), DeviceTerminalHelper.Flag, "exec", user.Name, user.Uid.ToString(), user.Gid.ToString(), user.Home, names.Length.ToString(), .. names, file, .. arguments];
        return (options.HelperExecutable ?? System.Environment.ProcessPath!, helper);
    }

    /// <summary>A helper run through the dotnet host needs the entry assembly as its first argument.</summary>
    private string[] HelperPrefix()
    {
        var host = options.HelperExecutable ?? System.Environment.ProcessPath!;
        return Path.GetFileNameWithoutExtension(host) == "dotnet" && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry ? [entry] : [];
    }

    private Dictionary<string, string> SessionEnvironment(IReadOnlyDictionary<string, string> client, string? term)
    {
        var result = new Dictionary<string, string>
        {
            ["HOME"] = user.Home,
            ["USER"] = user.Name,
            ["LOGNAME"] = user.Name,
            ["SHELL"] = user.Shell,
            ["PATH"] = System.Environment.GetEnvironmentVariable("PATH") ?? "/usr/local/bin:/usr/bin:/bin",
        };
        if (term is not null) result["TERM"] = term;
        foreach (var (name, value) in client) result[name] = value;
        return result;
    }
}
