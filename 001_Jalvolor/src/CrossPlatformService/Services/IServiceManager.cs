namespace CrossPlatformService.Services;

/// <summary>Registers, removes and queries a background service on the host's service manager.</summary>
public interface IServiceManager
{
    Task InstallAsync(string serviceName, string displayName, string executable, IReadOnlyList<string> arguments);
    Task UninstallAsync(string serviceName);
    Task<ServiceStatus> GetServiceStatusAsync(string serviceName);
}
