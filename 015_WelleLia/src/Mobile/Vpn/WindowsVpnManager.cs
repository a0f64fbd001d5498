using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using linker.tun;
using Jalvolor.Vpn.Shared;
using WelleLia.Helpers;
using WelleLia.Services;
using WelleLia.VPN;

namespace WelleLia.Mobile.Vpn;

/// <summary>
/// Sets up the platform bridge so the shared VPN code can start and stop the Windows tunnel through
/// Wintun.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsVpnManager
{
    public static void Configure()
    {
        VpnPlatformBridge.StartAsync = StartAsync;
        VpnPlatformBridge.StopAsync = VpnFactory.StopVpnAsync;
    }

    private static Task StartAsync(VpnConfig config)
    {
        // Creating the adapter needs administrator rights, so this fails early with a clear
        // message instead of later in the driver.
        using var identity = WindowsIdentity.GetCurrent();
        var isAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        if (!isAdministrator)
            throw new InvalidOperationException("Windows VPN requires administrator access. Restart Jalvolor with Run as administrator.");
        // Yields names like "x64" or "arm64", which must match the runtimes/win-* folder that
        // ships the driver.
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var wintunPath = Path.Combine(AppContext.BaseDirectory, "runtimes", $"win-{architecture}", "native", "wintun.dll");
        var wintunExists = File.Exists(wintunPath);
        if (!wintunExists)
            throw new FileNotFoundException("The Windows VPN driver is missing from this installation.", wintunPath);

        // The Wintun DLL is loaded from this exact path before the adapter is created, so the
        // loader does not search for it elsewhere.
        NativeImportResolver.LoadLibrary(typeof(LinkerTunDeviceAdapter).Assembly, "wintun.dll", wintunPath);
        // Log messages from the VPN are discarded.
        return VpnFactory.CreateVpnAsync(config, null, message => { }, null);
    }
}
