namespace CrossPlatformService.Services;

public static class ServiceManagerFactory
{
    /// <summary>The manager of this operating system: the Windows service control manager or systemd.</summary>
    public static IServiceManager Create()
    {
        if (OperatingSystem.IsWindows()) return new WindowsServiceManager();
        if (OperatingSystem.IsLinux()) return new SystemdServiceManager();
        throw new PlatformNotSupportedException("Services are supported on Windows and on Linux with systemd.");
    }
}
