using System.Security.Principal;

namespace CrossPlatformService;

/// <summary>Whether this process runs with administrator (Windows) or root (Unix) rights.</summary>
public static class CrossPlatformElevation
{
    public static bool IsElevated()
    {
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        return Environment.IsPrivilegedProcess;
    }
}
