namespace aldalix.tun.host;

/// <summary>Chooses the implementation of <see cref="IHostNetwork"/> for the platform this process
/// runs on. One program serves every desktop build, so the implementation is chosen here rather
/// than by whichever OS the program was compiled for.</summary>
public static class HostNetworkFactory
{
    /// <summary>The implementation for this host, or null where this program has no implementation.</summary>
    public static IHostNetwork? ForCurrentPlatform(IReadOnlyList<string>? macServices = null)
    {
        // Mobile platforms are ruled out first and get no host implementation.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS()
            || OperatingSystem.IsTvOS() || OperatingSystem.IsWatchOS())
        {
            return null;
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxHostNetwork();
        }

        if (OperatingSystem.IsWindows())
        {
            return new WindowsHostNetwork();
        }

        if (OperatingSystem.IsMacOS())
        {
            // Without macServices, this Mac implementation cannot set DNS.
            return new MacHostNetwork(macServices);
        }

        return null;
    }
}
