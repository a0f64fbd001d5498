using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
namespace WelleLia.Services;

public class NetworkCheckService
{
    /// <summary>
    /// Probed over plain HTTP at /serverip; JALVOLOR_WEB_URL points it at another web API, as it does the device API.
    /// </summary>
    private static readonly Uri ProbeServer = new(Environment.GetEnvironmentVariable("JALVOLOR_WEB_URL") ?? "http://api.jalvolor.com");

    /// <summary>
    /// Linux SOL_SOCKET and SO_BINDTODEVICE, set through a raw socket option.
    /// </summary>
    private const int SolSocket = 1;

    private const int SoBindToDevice = 25;

    /// <summary>
    /// Network check, printed to the console.
    /// </summary>
    public static void CheckNetwork()
    {
        CheckNetworkAsync(System.Console.Out).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The IPv4 addresses of every active interface are probed at once, and the answers are printed in listing order when they
    /// are all in; per address the public IP it connects out with, or none, is shown.
    /// </summary>
    public static async System.Threading.Tasks.Task CheckNetworkAsync(System.IO.TextWriter output, System.Threading.CancellationToken cancellationToken = default)
    {
        // Only interfaces that are up or of unknown state and have a non-loopback IPv4 or
        // non-link-local IPv6 address are listed.
        var interfaces = new System.Collections.Generic.List<(NetworkInterface nic, IPAddress[] addresses)>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            if (nic.OperationalStatus != OperationalStatus.Up && nic.OperationalStatus != OperationalStatus.Unknown)
            {
                continue;
            }
            IPAddress[] addresses;
            try
            {
                addresses = nic.GetIPProperties().UnicastAddresses
                    .Select(x => x.Address)
                    .Where(a => !IPAddress.IsLoopback(a)
                        && (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            || (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal)))
                    .ToArray();
            }
            catch (NetworkInformationException)
            {
                continue;
            }
            if (addresses.Length == 0)
            {
                continue;
            }
            interfaces.Add((nic, addresses));
        }
        // One probe per IPv4 address
        var probes = new System.Collections.Generic.Dictionary<(string nic, IPAddress address), System.Threading.Tasks.Task<string>>();
        foreach ((NetworkInterface nic, IPAddress[] addresses) in interfaces)
        {
            foreach (var source in addresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            {
                // Keyed by interface name and address, so the same address listed twice under one
                // name shares a probe.
                probes[(nic.Name, source)] = ProbeAsync(nic, source, cancellationToken);
            }
        }
        // All probes run in parallel, so the whole check takes about one probe timeout, not one
        // per address.
        await System.Threading.Tasks.Task.WhenAll(probes.Values).ConfigureAwait(false);
        if (interfaces.Count == 0)
        {
            output.WriteLine("No active network interface with an IP address was found.");
        }
        foreach ((NetworkInterface nic, IPAddress[] addresses) in interfaces)
        {
            output.WriteLine("NetworkName: " + nic.Name);
            foreach (IPAddress address in addresses)
            {
                string verdict = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? "--> IPv6, internet check not available"
                    : probes[(nic.Name, address)].Result is { } publicIp
                        ? "--> Internet available (public IP " + publicIp + ")"
                        : "--> No internet access";
                output.WriteLine($"--net {nic.Name} --ip {address}   {verdict}");
            }
            output.WriteLine(new string('-', 50));
        }
    }

    /// <summary>
    /// Covers connect, send and receive together for one probe.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bound to one address before it connects, so the route taken out - and whether there is internet at all - is that of the
    /// chosen interface, not of the default route. On Linux the socket is also bound to the device.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> ProbeAsync(NetworkInterface nic, IPAddress localIp, System.Threading.CancellationToken cancellationToken)
    {
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ProbeTimeout);
        try
        {
            using var socket = new System.Net.Sockets.Socket(localIp.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // The device name must be NUL-terminated for the kernel.
                    socket.SetRawSocketOption(SolSocket, SoBindToDevice, System.Text.Encoding.ASCII.GetBytes(nic.Name + "\0"));
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // The bind carries the traffic instead
                }
            }
            socket.Bind(new IPEndPoint(localIp, 0));
            await socket.ConnectAsync(ProbeServer.Host, ProbeServer.Port, timeout.Token).ConfigureAwait(false);
            byte[] request = System.Text.Encoding.ASCII.GetBytes("GET /serverip HTTP/1.1\r\nHost: " + ProbeServer.Authority + "\r\nConnection: close\r\n\r\n");
            await socket.SendAsync(request, System.Net.Sockets.SocketFlags.None, timeout.Token).ConfigureAwait(false);
            var buffer = new byte[4096];
            int total = 0;
            // At most 4096 bytes are read; a longer answer is cut and only its start is parsed.
            while (total < buffer.Length)
            {
                int read = await socket.ReceiveAsync(buffer.AsMemory(total), System.Net.Sockets.SocketFlags.None, timeout.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            // Connection: close lets the read end on the server's close instead of on the timeout.
            return ParsePublicIpFromResponse(System.Text.Encoding.ASCII.GetString(buffer, 0, total));
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Every network failure or timeout is reported as no internet, not as an error.
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The only two things read from the answer: that it is HTTP with a 200, and the first line of the body that is an IP address.
    /// </summary>
    internal static string ParsePublicIpFromResponse(string response)
    {
        // Null when headers are incomplete or the status line is not HTTP/1.x; e.g. "HTTP/1.1 200
        // OK" passes, "HTTP/1.1 404" does not.
        int bodyStart = response.IndexOf("\r\n\r\n", System.StringComparison.Ordinal);
        if (bodyStart < 0 || !response.StartsWith("HTTP/1.", System.StringComparison.Ordinal))
        {
            return null;
        }
        if (!response.Substring(0, response.IndexOf("\r\n", System.StringComparison.Ordinal)).Contains(" 200", System.StringComparison.Ordinal))
        {
            return null;
        }
        // Body lines are trimmed and the first with a dot or colon that parses as an address wins;
        // null when none does.
        return response.Substring(bodyStart + 4)
            .Split("\r\n", System.StringSplitOptions.None)
            .Select(x => x.Trim())
            .FirstOrDefault(x => (x.Contains('.') || x.Contains(':')) && IPAddress.TryParse(x, out _));
    }
}
