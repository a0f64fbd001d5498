using WelleLia.Diagnostics;

namespace WelleLia.Services
{
    /// <summary>
    /// Hands each command the server sends (and the client's own jobs) to its CommandService method.
    /// The body is the command's JSON; tuples travel as Item1, Item2, ….
    /// </summary>
    public static partial class CommandCheckService
    {
        public static void StartJob(string process, string json, DateTime commandDate)
        {
            try
            {
                bool handled = false;
                Dispatch(process, json ?? string.Empty, commandDate, ref handled);
                if (!handled) AppLog.Warning(nameof(CommandCheckService), $"Unknown command '{process}'.");
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(CommandCheckService), ex, $"Command '{process}' failed");
            }
        }

        static partial void Dispatch(string process, string json, DateTime commandDate, ref bool handled);
    }
}
