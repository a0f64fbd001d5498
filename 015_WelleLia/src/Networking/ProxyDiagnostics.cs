using System.Net;
using WelleLia.Diagnostics;

namespace WelleLia.Networking;

/// <summary>
/// Route diagnostics for outbound connections, written to the agent log when enabled
/// (JALVOLOR_PROXY_DEBUG=1 or the program's --debug).
/// </summary>
public static class ProxyDiagnostics
{
    public static bool Enabled { get; set; } = Environment.GetEnvironmentVariable("JALVOLOR_PROXY_DEBUG") == "1";

    public static void Write(string message) => Write("proxy", message);

    public static void Write(string category, string message)
    {
        if (Enabled) AppLog.Information(category, message);
    }

    public static string Endpoint(string host, int port)
        => (host?.Contains(':') == true && !host.StartsWith('[') ? "[" + host + "]" : host) + ":" + port;

    public static string Error(Exception error)
        => error is System.Net.Sockets.SocketException socket ? $"socket error={socket.SocketErrorCode}" : $"message={error.Message}";

    internal static void Configuration(ProxyConfiguration configuration)
        => Write($"Outbound proxy mode={configuration.Mode}.");

    internal static ConnectionTrace Begin(string kind, string host, int port, ProxyOptions? proxy, string source)
    {
        var trace = new ConnectionTrace(kind, host, port, proxy, source);
        Write($"{kind} connecting to {Endpoint(host, port)} via {(proxy is null ? "direct" : proxy.ToString())}; source={source}.");
        return trace;
    }

    internal sealed class ConnectionTrace(string kind, string host, int port, ProxyOptions? proxy, string source)
    {
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public string Stage { get; set; } = "connect";

        public void Connected(EndPoint? remote)
            => Write($"{kind} {Endpoint(host, port)} connected to {remote} after {clock.ElapsedMilliseconds} ms ({Stage}).");

        public void Failed(Exception error)
            => Write($"{kind} {Endpoint(host, port)} failed at {Stage} after {clock.ElapsedMilliseconds} ms via {(proxy is null ? "direct" : proxy.ToString())}; source={source}; {Error(error)}.");
    }
}
