namespace WelleLia.Services
{
    /// <summary>Whether the client sends traffic reports: on while a control session runs, off once the client stops.</summary>
    public static class TelemetryService
    {
        public static bool IsEnabled { get; private set; } = true;

        public static void Enable() => IsEnabled = true;

        public static void Disable() => IsEnabled = false;
    }
}
