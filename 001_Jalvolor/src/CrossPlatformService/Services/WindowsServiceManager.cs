namespace CrossPlatformService.Services;

/// <summary>A service registered with the Windows service control manager through sc.exe.</summary>
public sealed class WindowsServiceManager : IServiceManager
{
    public async Task InstallAsync(string serviceName, string displayName, string executable, IReadOnlyList<string> arguments)
    {
        var command = string.Join(' ', new[] { executable }.Concat(arguments).Select(Quote));
        await Check(ProcessRunner.RunAsync("sc.exe", "create", serviceName, "binPath=", command, "start=", "auto", "DisplayName=", displayName));
        await Check(ProcessRunner.RunAsync("sc.exe", "start", serviceName));
    }

    public async Task UninstallAsync(string serviceName)
    {
        await ProcessRunner.RunAsync("sc.exe", "stop", serviceName);
        await Check(ProcessRunner.RunAsync("sc.exe", "delete", serviceName));
    }

    public async Task<ServiceStatus> GetServiceStatusAsync(string serviceName)
    {
        var (code, output) = await ProcessRunner.RunAsync("sc.exe", "query", serviceName);
        // 1060: the service does not exist.
        if (code == 1060) return ServiceStatus.NotInstalled;
        if (output.Contains("RUNNING")) return ServiceStatus.Running;
        if (output.Contains("STOPPED")) return ServiceStatus.Stopped;
        return ServiceStatus.Unknown;
    }

    private static string Quote(string value) =>
        value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"') ? value : "\"" + value.Replace("\"", "\\\"") + "\"";

    private static async Task Check(Task<(int ExitCode, string Output)> run)
    {
        var (code, output) = await run;
        if (code != 0) throw new InvalidOperationException(output.Trim());
    }
}
