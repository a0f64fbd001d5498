namespace aldalix.libs;

/// <summary>
/// Log levels in rising severity, so "level &lt;= DEBUG" means debug output is on.
/// </summary>
public enum LoggerTypes
{
    DEBUG = 0,
    INFO = 1,
    WARNING = 2,
    ERROR = 3,
}
