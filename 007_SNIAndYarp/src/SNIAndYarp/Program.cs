using SNIAndYarp.Services;

namespace SNIAndYarp;

/// <summary>
/// Edge server entry: runs as the YARP node (node id from serverId.txt) and blocks in
/// StartService.Start until the host shuts down. "--log" turns on console logging.
/// </summary>
public static class Program
{
    public static Task Main(string[] args)
    {
        StaticValues.isYarpServer = true;
        StaticValues._serverId = CommonService.LoadServerIdFromTextFile();
        return StartService.Start(withLogger: args.Contains("--log"));
    }
}
