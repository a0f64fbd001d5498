namespace aldalix.libs;

/// <summary>
/// Process-wide values: the program's folder and the moment the program exits.
/// </summary>
public static class Helper
{
    static Helper()
    {
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => OnAppExit?.Invoke(sender, e);
    }

    /// <summary>Raised once when the process exits.</summary>
    public static event EventHandler? OnAppExit;

    /// <summary>The folder the program runs from.</summary>
    public static string CurrentDirectory { get; } = AppContext.BaseDirectory;
}
