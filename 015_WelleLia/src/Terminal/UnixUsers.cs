using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelleLia.Terminal;

/// <summary>Drops the process to another account: its groups, then group id, then user id.</summary>
[UnsupportedOSPlatform("windows")]
internal static class UnixUsers
{
    [DllImport("libc", SetLastError = true)] private static extern int initgroups(string user, uint group);
    [DllImport("libc", SetLastError = true)] private static extern int setgid(uint gid);
    [DllImport("libc", SetLastError = true)] private static extern int setuid(uint uid);
    [DllImport("libc")] private static extern uint getuid();

    public static void SwitchTo(string user, uint uid, uint gid)
    {
        if (getuid() == uid) return;
        if (initgroups(user, gid) != 0 || setgid(gid) != 0 || setuid(uid) != 0)
            throw new UnauthorizedAccessException($"Cannot switch to the account '{user}' (errno {Marshal.GetLastPInvokeError()}).");
    }
}
