namespace NorvoRio.Services;

/// <summary>Headless mode: the client runs without prompts or dashboard and logs plain lines.</summary>
public static class HeadlessOptions
{
    public const string Flag = "--no-service";

    public static bool IsRequested(string[] args) =>
        args.Any(arg => arg.Equals(Flag, StringComparison.OrdinalIgnoreCase));
}
