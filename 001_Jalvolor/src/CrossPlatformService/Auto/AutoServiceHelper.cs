using CrossPlatformService.Services;
using Spectre.Console;

namespace CrossPlatformService.Auto;

/// <summary>
/// Handles the service options of the command line: --install-service registers this program,
/// started with the same arguments plus --iamservice, as a service of the host; --uninstall-service
/// removes it. The service is named after the token, as AutoServiceRunner names it.
/// </summary>
public static class AutoServiceHelper
{
    public const string DisplayName = "Jalvolor Service";

    public static string ServiceName(string token) => "Jalvolor_" + token[..Math.Min(9, token.Length)];

    /// <summary>True when a service option was handled and the caller should exit.</summary>
    public static async Task<bool> Service(Dictionary<string, string> arguments, List<string> argsList, string token)
    {
        bool install = arguments.ContainsKey("--install-service");
        bool uninstall = arguments.ContainsKey("--uninstall-service");
        if (!install && !uninstall)
        {
            return false;
        }
        if (!CrossPlatformElevation.IsElevated())
        {
            AnsiConsole.MarkupLine("[red]Run jalvolor as administrator (or with sudo) to change the service.[/]");
            return true;
        }
        try
        {
            var manager = ServiceManagerFactory.Create();
            string name = ServiceName(token);
            if (uninstall)
            {
                await manager.UninstallAsync(name);
                AnsiConsole.MarkupLine($"[green]Service {name} removed.[/]");
                return true;
            }

            var serviceArguments = argsList
                .Where(a => !a.Equals("--install-service", StringComparison.OrdinalIgnoreCase)
                            && !a.Equals("--iamservice", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The service must start without a prompt, so it always carries the token.
            if (!serviceArguments.Any(a => a.Equals("--authtoken", StringComparison.OrdinalIgnoreCase)
                                           || a.Equals("authtoken", StringComparison.OrdinalIgnoreCase)))
            {
                serviceArguments.Add("--authtoken");
                serviceArguments.Add(token);
            }
            serviceArguments.Add("--iamservice");
            // Started through the dotnet host, the service needs the program's assembly as its first argument.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet"
                && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry)
                serviceArguments.Insert(0, entry);
            await manager.InstallAsync(name, DisplayName, Environment.ProcessPath!, serviceArguments);
            AnsiConsole.MarkupLine($"[green]Service {name} installed and started.[/]");
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException
                                       or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            AnsiConsole.MarkupLine($"[red]The service could not be changed:[/] {Markup.Escape(ex.Message)}");
            if (ex is PlatformNotSupportedException)
                AnsiConsole.MarkupLine("Start it in the foreground instead with [bold]--iamservice[/].");
        }
        return true;
    }
}
