using Microsoft.Extensions.Hosting;

namespace CrossPlatformService.Auto;

/// <summary>
/// Hosts the program as a service: a generic host that reports to the Windows service control
/// manager or to systemd when started by one, and runs in the foreground otherwise.
/// </summary>
public static class AutoServiceRunner
{
    public static async Task<int> RunAsync(string serviceName, string displayName,
        Func<IHostBuilder, IHostBuilder> configure, CancellationToken cancellationToken)
    {
        var builder = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = serviceName)
            .UseSystemd();
        using var host = configure(builder).Build();
        await host.RunAsync(cancellationToken);
        return Environment.ExitCode;
    }
}
