using WelleLia.Diagnostics;

namespace VlessServer.Utilities;

/// <summary>The VLESS server's log, written to the agent log; Debug only with verbose logging.</summary>
public class Logger(bool verbose = false)
{
    public void Info(string message) => AppLog.Information("VlessServer", message);

    public void Warning(string message) => AppLog.Warning("VlessServer", message);

    public void Debug(string message)
    {
        if (verbose) AppLog.Information("VlessServer", message);
    }
}
