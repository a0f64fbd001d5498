using System.Runtime.InteropServices;

namespace WelleLia.Terminal;

/// <summary>A local account the terminal runs sessions as, read from the passwd database.</summary>
internal sealed record DeviceUser(string Name, uint Uid, uint Gid, string Home, string Shell)
{
    [DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    public static bool IsPrivilegedProcess => !OperatingSystem.IsWindows() && geteuid() == 0;

    /// <summary>The account running this process.</summary>
    public static DeviceUser Current => Resolve(Environment.UserName);

    /// <exception cref="InvalidOperationException">The account does not exist here.</exception>
    public static DeviceUser Resolve(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) throw new InvalidOperationException("No account was named.");
        if (OperatingSystem.IsWindows())
            return new DeviceUser(account, 0, 0, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cmd.exe");
        foreach (var line in File.ReadLines("/etc/passwd"))
        {
            var fields = line.Split(':');
            if (fields.Length >= 7 && fields[0] == account)
                return new DeviceUser(fields[0], uint.Parse(fields[2]), uint.Parse(fields[3]), fields[5],
                    string.IsNullOrEmpty(fields[6]) ? "/bin/sh" : fields[6]);
        }
        throw new InvalidOperationException($"The account '{account}' does not exist on this device.");
    }
}
