namespace aldalix.libs;

/// <summary>
/// Process-wide logger. Entries below <see cref="LoggerLevel"/> are dropped; the rest are written
/// to the console as "time [TYPE] content".
/// </summary>
public sealed class LoggerHelper
{
    public static LoggerHelper Instance { get; } = new LoggerHelper();

    public LoggerTypes LoggerLevel { get; set; } = LoggerTypes.INFO;

    private LoggerHelper() { }

    public void Debug(string content) => Write(LoggerTypes.DEBUG, content);
    public void Info(string content) => Write(LoggerTypes.INFO, content);
    public void Warning(string content) => Write(LoggerTypes.WARNING, content);
    public void Error(string content) => Write(LoggerTypes.ERROR, content);

    private void Write(LoggerTypes type, string content)
    {
        if (type < LoggerLevel) return;
        var model = new LoggerModel { Type = type, Content = content };
        Console.WriteLine($"{model.Time:yyyy-MM-dd HH:mm:ss} [{model.Type}] {model.Content}");
    }
}
