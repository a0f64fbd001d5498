/*
 * Sends proxy log text through the server's general log path with a "[PROXY]" prefix.
 */
using Jalvolor.ProxyProtocol;

namespace FileServerLib;

public partial class FileServer
{
    private void LogProxyMessage(string message)
    {
        OnLog("[PROXY] " + message);
    }
}
