using System.Diagnostics;

namespace NorvoRio.Services;

/// <summary>
/// With --debug on the command line, trace output and the client's diagnostics go to the console's
/// error stream for as long as this object lives.
/// </summary>
public sealed class DebugConsoleOutput : IDisposable
{
    private readonly TraceListener? listener;

    public DebugConsoleOutput()
    {
        if (!Environment.GetCommandLineArgs().Any(arg => arg.Equals("--debug", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        listener = new ConsoleTraceListener(useErrorStream: true);
        Trace.Listeners.Add(listener);
        Trace.AutoFlush = true;
    }

    public void Dispose()
    {
        if (listener == null) return;
        Trace.Listeners.Remove(listener);
        listener.Dispose();
    }
}
