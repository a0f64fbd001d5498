using System.Text;

namespace CrossPlatformService.Services;

/// <summary>A systemd unit in /etc/systemd/system that runs the program with its arguments.</summary>
public sealed class SystemdServiceManager : IServiceManager
{
    private static string UnitPath(string serviceName) => $"/etc/systemd/system/{serviceName}.service";

    public async Task InstallAsync(string serviceName, string displayName, string executable, IReadOnlyList<string> arguments)
    {
        if (!Directory.Exists("/run/systemd/system"))
            throw new PlatformNotSupportedException("systemd is not running on this machine.");
        var unit = new StringBuilder()
            .AppendLine("[Unit]")
            .AppendLine($"Description={displayName}")
            .AppendLine("After=network-online.target")
            .AppendLine("Wants=network-online.target")
            .AppendLine()
            .AppendLine("[Service]")
            .AppendLine("Type=notify")
            .AppendLine($"ExecStart={string.Join(' ', new[] { executable }.Concat(arguments).Select(Quote))}")
            .AppendLine("Restart=always")
            .AppendLine("RestartSec=5")
            .AppendLine()
            .AppendLine("[Install]")
            .AppendLine("WantedBy=multi-user.target");
        await File.WriteAllTextAsync(UnitPath(serviceName), unit.ToString());
        await Check(ProcessRunner.RunAsync("systemctl", "daemon-reload"));
        await Check(ProcessRunner.RunAsync("systemctl", "enable", "--now", serviceName));
    }

    public async Task UninstallAsync(string serviceName)
    {
        await ProcessRunner.RunAsync("systemctl", "disable", "--now", serviceName);
        if (File.Exists(UnitPath(serviceName))) File.Delete(UnitPath(serviceName));
        await ProcessRunner.RunAsync("systemctl", "daemon-reload");
    }

    public async Task<ServiceStatus> GetServiceStatusAsync(string serviceName)
    {
        if (!File.Exists(UnitPath(serviceName))) return ServiceStatus.NotInstalled;
        var (_, output) = await ProcessRunner.RunAsync("systemctl", "is-active", serviceName);
        return output.Trim() switch
        {
            "active" => ServiceStatus.Running,
            "inactive" or "failed" => ServiceStatus.Stopped,
            _ => ServiceStatus.Unknown
        };
    }

    /// <summary>systemd splits ExecStart on spaces; quoted words keep spaces and quotes in a value.</summary>
    private static string Quote(string value) =>
        value.Length > 0 && !value.Any(c => char.IsWhiteSpace(c) || c is '"' or '\\' or '%' or '$')
            ? value
            : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("%", "%%").Replace("$", "$$") + "\"";

    private static async Task Check(Task<(int ExitCode, string Output)> run)
    {
        var (code, output) = await run;
        if (code != 0) throw new InvalidOperationException(output.Trim());
    }
}
