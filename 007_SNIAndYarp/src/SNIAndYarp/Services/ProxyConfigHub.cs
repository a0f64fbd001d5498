using SNIAndYarp.Helpers;
using Yarp.ReverseProxy.Configuration;

namespace SNIAndYarp.Services;

/// <summary>
/// Feeds YARP's in-memory configuration from StaticValues.domainConfigurations. Startup hands in
/// the provider; UpdateAsync rebuilds every route and cluster (pool clusters go through
/// PoolHttpRouting.Overlay) and swaps them in at once.
/// </summary>
public static class ProxyConfigHub
{
    private static InMemoryConfigProvider? _provider;
    private static readonly SemaphoreSlim _lock = new(1, 1);

    internal static void Attach(InMemoryConfigProvider provider) => _provider = provider;

    public static async Task UpdateAsync()
    {
        await StartService.WaitUntilRunningAsync(() => _provider != null, "YARP");
        await _lock.WaitAsync();
        try
        {
            var configurations = StaticValues.domainConfigurations.Values
                .Where(c => c.RouteConfig != null && c.ClusterConfig != null)
                .ToList();
            var routes = configurations.Select(c => c.RouteConfig).ToList();
            var clusters = configurations.Select(c => PoolHttpRouting.Overlay(c.ClusterConfig)).ToList();
            _provider!.Update(routes, clusters);
            AppLogger.LogInformation($"ProxyConfigHub: {routes.Count} route, {clusters.Count} cluster uygulandı.");
        }
        finally
        {
            _lock.Release();
        }
    }
}
