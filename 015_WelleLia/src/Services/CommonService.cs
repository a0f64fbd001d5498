/*
 * Picks how the client reaches its tunnel server, records request logs and builds ready-made HTTP
 * 500 responses for failed upstream connects. SelectConnection has two paths. With an outbound
 * proxy or HTTPS routing it hands the host name on directly. Otherwise it pings the IPv4, IPv6 and
 * domain targets in parallel through SendPing, keeps the first success in that fixed order, and
 * then AlignWithSourceFamily moves the target to the server's pinned source family. SetGlobalIp
 * publishes the chosen interface and local endpoint into StaticValues for other code to read.
 * CreateHttpResponseForSocketException stores its generated bytes in a bounded static dictionary
 * shared by every caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelleLia.Enums;
using WelleLia.Models;
using WelleLia.Networking;
using WelleLia.StaticContent;


namespace WelleLia.Services
{
    public class CommonService
    {
        /// <summary>
        /// One shared HttpClient for the whole process, built by OutboundProxy so outbound HTTP
        /// follows the proxy settings.
        /// </summary>
        public static System.Net.Http.HttpClient client = OutboundProxy.CreateHttpClient();

        /// <summary>Cached HTTP 500 error responses, keyed on the values baked into the body and headers.
        /// The cache is bounded and is cleared once it grows past 64 entries.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>
            httpErrorResponseCache = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// Returns the success flag, the family of the replying address, the connection type it was
        /// given and the original target string, so the caller can tell which of several parallel
        /// pings answered. Empty targets and any exception come back as a failure.
        /// </summary>
        public static async Task<(bool, AddressFamily, ConnectionType, string)> SendPing(string serverIp, ConnectionType connectionType)
        {
            if (!string.IsNullOrEmpty(serverIp))
            {
                try
                {
                    PingReply pingReply = null;
                    using Ping pingSender = new Ping();
                    // A silent host gives up after 5000 ms.
                    pingReply = await pingSender.SendPingAsync(serverIp, 5000).ConfigureAwait(false);
                    // The family comes from the reply address, so a domain target reports
                    // whichever family the name resolved to.
                    return (pingReply.Status == IPStatus.Success, pingReply.Address.AddressFamily, connectionType, serverIp);
                }
                catch { }
            }
            // On failure the family is only a filler; SelectConnection skips failed results and
            // never reads it.
            return (false, AddressFamily.InterNetwork, connectionType, serverIp);
        }
        
        /// <summary>
        /// Populates the tunnel server target. With an outbound proxy or HTTPS-only routing the host name is used;
        /// otherwise the IPv4, IPv6 and domain targets are pinged and the first reachable one is chosen.
        /// </summary>
        public static async Task<ConnectionInfo> SelectConnection(ClientRelayPort clientRelayPort)
        {
            // The ports are copied before the host is chosen, so they are the same on every return
            // path.
            var response = new ConnectionInfo
            {
                Port = clientRelayPort.ServerPort,
                QuicPort = clientRelayPort.ServerQuicPort,
                KcpPort = clientRelayPort.NetManagerPort
            };

            // Routing is looked up for the domain, or for the IP when there is no domain. Through
            // a proxy or in HTTPS mode, an ICMP reply would not reflect the real path, so pinging
            // is skipped.
            if (OutboundProxy.IsConfigured || HttpTransportRouting.ModeFor(
                    clientRelayPort.ServerDomain ?? clientRelayPort.ServerIp, null, clientRelayPort.HttpTransport)
                == HttpTransportMode.Https)
            {
                response.Host = !string.IsNullOrWhiteSpace(clientRelayPort.ServerDomain)
                    ? clientRelayPort.ServerDomain : clientRelayPort.ServerIp;
                // No prior IP knowledge, so prefer IPv4.
                response.AddressFamily = AddressFamily.InterNetwork;
                // Only resolve the host when it is dialed directly and not in HTTPS-only mode.
                if (OutboundProxy.Select(response.Host, "tcp") == null
                    && HttpTransportRouting.ModeFor(response.Host, null, clientRelayPort.HttpTransport) != HttpTransportMode.Https)
                {
                    var resolved = await Dns.GetHostAddressesAsync(response.Host).ConfigureAwait(false);
                    response.AddressFamily = (resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                        ?? resolved.First()).AddressFamily;
                }
                // This path returns without AlignWithSourceFamily, so the pinned source family is
                // not applied to host-name connections.
                response.ConnectionType = ConnectionType.Hostname;
                return response;
            }

            // The three pings run at the same time, so an unreachable set costs about one 5 s
            // timeout rather than three.
            var join = Task.WhenAll(
                SendPing(clientRelayPort.ServerIp, ConnectionType.Ipv4),
                SendPing(clientRelayPort.ServerIPv6, ConnectionType.Ipv6),
                SendPing(clientRelayPort.ServerDomain, ConnectionType.Hostname)
                ).ConfigureAwait(false);

            // WhenAll keeps argument order, so IPv4 beats IPv6, which beats the domain, whenever
            // more than one answers, no matter which replied first.
            foreach (var result in await join)
            {
                if (result.Item1)
                {
                    response.AddressFamily = result.Item2;
                    response.ConnectionType = result.Item3;
                    response.Host = result.Item4;
                    return AlignWithSourceFamily(response, clientRelayPort);
                }
            }
            // When nothing answers, the raw IPv4 string is used, even if it is empty, and
            // alignment still runs.
            response.AddressFamily = AddressFamily.InterNetwork;
            response.ConnectionType = ConnectionType.Ipv4;
            response.Host = clientRelayPort.ServerIp;
            return AlignWithSourceFamily(response, clientRelayPort);
        }

        /// <summary>
        /// A bind IP belongs to a family; mixing them on one datagram fails with WSAEAFNOSUPPORT
        /// (10047). The server's pinned source is authoritative, so the tunnel connect target adopts
        /// that family rather than ICMP order.
        /// </summary>
        private static ConnectionInfo AlignWithSourceFamily(ConnectionInfo info, ClientRelayPort clientRelayPort)
        {
            // A null family means no source is pinned, and the ping result stands.
            var sourceFamily = MySocket.GetServerFamily(clientRelayPort);
            if (sourceFamily == null || info.AddressFamily == sourceFamily)
                return info;

            // Example: the source is IPv6 but the ping chose IPv4. The host becomes ServerIPv6 if
            // it is set, or else the domain.
            var literalForFamily = sourceFamily == AddressFamily.InterNetworkV6
                ? clientRelayPort.ServerIPv6 : clientRelayPort.ServerIp;
            if (!string.IsNullOrWhiteSpace(literalForFamily))
            {
                info.Host = literalForFamily;
                info.ConnectionType = sourceFamily == AddressFamily.InterNetworkV6
                    ? ConnectionType.Ipv6 : ConnectionType.Ipv4;
            }
            else if (!string.IsNullOrWhiteSpace(clientRelayPort.ServerDomain))
            {
                info.Host = clientRelayPort.ServerDomain;
                info.ConnectionType = ConnectionType.Hostname;
            }
            // No literal or domain for the pinned family: the host stays as it is and only the family changes.
            info.AddressFamily = sourceFamily.Value;
            return info;
        }
        
        /// <summary>
        /// Resolve net + source IP into global values. Returns null on success, an
        /// error string otherwise.
        /// </summary>
        public static string SetGlobalIp(string net, string ip)
        {
            // Either value alone is rejected, so a half-configured pair never reaches the globals.
            if (string.IsNullOrWhiteSpace(net) || string.IsNullOrWhiteSpace(ip))
                return "--net and --ip must be given together.";
            // The input is trimmed before parsing, but the error message quotes it untrimmed.
            if (!IPAddress.TryParse(ip.Trim(), out var localIp))
                return $"'{ip}' is not an IP address.";
            // The interface must match both the name and the IP, and the error text from
            // NetworkSelection is returned as it is.
            var networkInterface = NetworkSelection.Find(net.Trim(), localIp, out var error);
            if (networkInterface == null)
                return error;
            // Routing is set up before the globals are published. Port 0 in the endpoint leaves
            // the source port to the OS.
            LinuxPolicyRouting.Ensure(networkInterface, localIp);
            StaticValues.globalLocalIp = new IPEndPoint(localIp, 0);
            StaticValues.globalLocalNetworkInterface = networkInterface;
            return null;
        }

        /// <summary>
        /// Removes the substring starting from the last occurrence of the specified separator to the end of the string.
        /// </summary>
        /// <param name="value">The input string.</param>
        /// <param name="separator">The separator character.</param>
        /// <returns>The string without the trailing segment after the last occurrence of the separator.</returns>
        public static string TrimEndAfter(string value, char separator)
        {
            // Cuts at the last separator only: "a-b-c" gives "a-b". A string without the separator
            // comes back unchanged.
            int index = value.LastIndexOf(separator);
            if (index < 0)
            {
                return value;
            }
            return value.Substring(0, index);
        }

        public static void CreateRequestLogAndAddQueue(Guid guidId, string clientIp, string destination, string requestIp, DateTime dateTime, string token, string protocolType)
        {
            RequestLog createdRequestLog = new RequestLog();
            // The suffix after the last '-' is stripped from the client IP, as shown in
            // TrimEndAfter.
            createdRequestLog.ClientIp = TrimEndAfter(clientIp, '-');
            createdRequestLog.Destination = destination;
            createdRequestLog.RequestIp = requestIp;
            createdRequestLog.DateTime = dateTime;
            createdRequestLog.UserRelayGuidId = guidId;
            createdRequestLog.TokenName = token;
            createdRequestLog.ProtocolType = protocolType;
            // The result of TryWrite is not checked, so an entry the channel refuses is not
            // retried.
            StaticValues.requestLogs.Writer.TryWrite(createdRequestLog);
        }



        // Safe cancel
        public static void SafeCancel(CancellationTokenSource tokenSource)
        {
            // Null is a no-op, and any exception from Cancel is swallowed, which makes this usable
            // in cleanup paths.
            try
            {
                tokenSource?.Cancel();
            }
            catch (Exception)
            {
            }
        }

        // Safe disposable
        public static void SafeDispose(IDisposable disposable)
        {
            // Null is a no-op, and any exception from Dispose is swallowed, so one failing
            // resource does not stop the rest of the cleanup.
            try
            {
                disposable?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a complete raw HTTP/1.1 response, with status line, headers and body, ready to
        /// write straight onto a client socket.
        /// </summary>
        public static byte[] CreateHttpResponseForSocketException(SocketException socketException,ClientRelayPort _clientRelayPort)
        {
            // Keyed only on the values baked into the body and headers, so the cached bytes fit every request.
            string key = $"{socketException.SocketErrorCode}|{socketException.Message}|{_clientRelayPort.LocalIp}|{_clientRelayPort.Port}";
            // A hit returns the same array instance to every caller.
            if (httpErrorResponseCache.TryGetValue(key, out var cached))
                return cached;
            // CSS braces are doubled because this is an interpolated verbatim string; single
            // braces mark the error code, the message and the local endpoint.
            string htmlContent = $@"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Jalvolor Error</title>
    <style>
        /* Global Styling */
        body {{
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background-color: #f4f6f9;
            margin: 0;
            padding: 0;
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            color: #333;
        }}

        .container {{
            width: 90%;
            max-width: 700px;
            background-color: #ffffff;
            padding: 20px;
            border-radius: 10px;
            box-shadow: 0 10px 25px rgba(0, 0, 0, 0.1);
            text-align: center;
        }}

        h1 {{
            color: #d9534f;
            font-size: 28px;
            margin-bottom: 20px;
        }}

        .error-box {{
            background-color: #fbeaea;
            border: 1px solid #d9534f;
            padding: 15px;
            margin-bottom: 30px;
            color: #a94442;
            border-radius: 5px;
        }}

        .error-box pre {{
            background-color: #f9f9f9;
            padding: 15px;
            border-radius: 5px;
            font-family: 'Courier New', Courier, monospace;
            font-size: 14px;
            overflow-x: auto;
            text-align: left;
        }}

        .info-box {{
            text-align: left;
            margin-top: 20px;
        }}

        .info-box h2 {{
            font-size: 18px;
            color: #5a5a5a;
            margin-bottom: 10px;
        }}

        .info-box p {{
            margin-bottom: 15px;
        }}

        .info-box a {{
            color: #337ab7;
            text-decoration: none;
            font-weight: bold;
        }}

        .info-box a:hover {{
            text-decoration: underline;
        }}

        .footer {{
            font-size: 14px;
            color: #888;
            margin-top: 30px;
            border-top: 1px solid #e0e0e0;
            padding-top: 20px;
            text-align: center;
        }}

        .logo img {{
            width: 120px;
            margin-bottom: 20px;
        }}

        .btn {{
            background-color: #337ab7;
            color: #fff;
            padding: 10px 20px;
            text-decoration: none;
            border-radius: 5px;
            font-size: 16px;
            margin-top: 20px;
            display: inline-block;
            transition: background-color 0.3s ease;
        }}

        .btn:hover {{
            background-color: #286090;
        }}

        /* Responsive Styling */
        @media (max-width: 600px) {{
            h1 {{
                font-size: 24px;
            }}

            .container {{
                padding: 15px;
            }}

            .error-box pre {{
                font-size: 12px;
            }}

            .btn {{
                padding: 8px 15px;
                font-size: 14px;
            }}
        }}

    </style>
</head>
<body>

    <div class=""container"">
        <div class=""logo"">
            <img src=""https://jalvolor.com/homepage/logoblue.png"" alt=""Jalvolor Logo"">
        </div>
        <h1>{socketException.SocketErrorCode}</h1>
        <div class=""error-box"">
            <p>Traffic was successfully tunneled to the Jalvolor agent, but the agent failed to establish a connection to the upstream service at <strong>{_clientRelayPort.LocalIp}:{_clientRelayPort.Port}</strong>. The error encountered was:</p>
            <pre>{socketException.Message}</pre>
        </div>

        <div class=""info-box"">
            <h2>If you're the developer of this page:</h2>
            <p>Make sure a web service is running on <strong>{_clientRelayPort.LocalIp}:{_clientRelayPort.Port}</strong>. You can test this by opening the address in a browser or using cURL to ensure the correct response is returned.</p>
            <p>For more details, check the <a href=""https://jalvolor.com/documents"">Jalvolor documentation</a>.</p>

            <h2>If you're a visitor of this page:</h2>
            <p>Please wait a few minutes and <a href="""">refresh the page</a>. If the issue persists, contact the developer of this page for further assistance.</p>
        </div>

        <div class=""footer"">
            <p>&copy; Jalvolor. All rights reserved.</p>
        </div>
    </div>

</body>
</html>
";

            string responseLine = "HTTP/1.1 500 Internal Server Error\r\n";
            // Content-Length counts UTF-8 bytes rather than characters, because the exception
            // message may hold non-ASCII text. Connection: close tells the client not to reuse the
            // socket.
            string headers = $"Content-Type: text/html; charset=UTF-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(htmlContent)}\r\nConnection: close\r\n\r\n";
            string responseContent = responseLine + headers + htmlContent;
            byte[] bytes = Encoding.UTF8.GetBytes(responseContent);

            // The size is checked before inserting, so the cache can hold 65 entries. The next new
            // key wipes it all and then stores itself, leaving one entry. Two threads that miss on
            // the same key each build equal bytes, and the later write wins.
            if (httpErrorResponseCache.Count > 64)
                httpErrorResponseCache.Clear();
            httpErrorResponseCache[key] = bytes;
            return bytes;
        }


    }
}
