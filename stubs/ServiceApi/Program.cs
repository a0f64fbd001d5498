// Runs the service API / certificate authority stand-in on its own:
//   dotnet run --project stubs/ServiceApi -- <port> <edge-http-port> [<edge-certcache-folder>]
// With the edge's certificate folder, the platform's wildcard certificates are installed there.
namespace ServiceApiStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8081;
        var validationPort = args.Length > 1 ? int.Parse(args[1]) : 80;
        await using var host = new ServiceApiHost(port, validationPort);
        await host.StartAsync();
        if (args.Length > 2) host.InstallPlatformCertificates(args[2]);
        Console.WriteLine($"Service API stand-in on http://127.0.0.1:{port} (validation via 127.0.0.1:{validationPort}); access key '{host.AccessKey}', API token '{host.ApiToken}'.");
        await host.WaitForShutdownAsync();
    }
}
