using System.Runtime.CompilerServices;

namespace SNIAndYarp.Helpers;

/// <summary>
/// Process-wide log: every entry goes to the ProxyMonitor ring buffer (the dashboard's log view);
/// after Initialize() entries are also written to the console. Debug entries are kept only once
/// the console is on, so the lazy overload skips building the message otherwise.
/// </summary>
public static class AppLogger
{
    private static volatile bool _console;

    public static void Initialize() => _console = true;

    public static void LogDebug(string message, string? tunnelId = null, string? domain = null, [CallerFilePath] string? filePath = null)
    {
        if (!_console) return;
        Write("DEBUG", filePath is null ? message : "[" + Path.GetFileNameWithoutExtension(filePath) + "] " + message, tunnelId, domain);
    }

    public static void LogDebug(Func<string> message)
    {
        if (_console) Write("DEBUG", message(), null, null);
    }

    public static void LogInformation(string message, string? tunnelId = null, string? domain = null) =>
        Write("INFO", message, tunnelId, domain);

    public static void LogWarning(string message, string? tunnelId = null, string? sni = null) =>
        Write("WARN", message, tunnelId, sni);

    public static void LogError(Exception ex, string message, string? tunnelId = null, string? sni = null) =>
        Write("ERROR", message + ": " + ex.GetType().Name + ": " + ex.Message, tunnelId, sni);

    private static void Write(string level, string message, string? tunnelId, string? domain)
    {
        ProxyMonitor.PushLog(level, message, tunnelId, domain);
        if (_console)
            Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {level} {message}");
    }
}
