using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace aldalix.tun.host;

/// <summary>Asks the OS what is true now: which interface routes to a peer, which its address belongs
/// to, and the route out that interface.</summary>
public static class PhysicalRoute
{
    /// <summary>The route, interface and source address the system would use for this destination.</summary>
    public static HostBypass? Find(IPAddress target, string? exceptInterface = null)
    {
        try
        {
            // Only IPv4 targets are looked up; anything else returns null.
            if (target is null || target.AddressFamily != AddressFamily.InterNetwork) return null;
            // UDP connect sends nothing; it asks the OS which route would be used.
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(new IPEndPoint(target, 9));
            var local = ((IPEndPoint)probe.LocalEndPoint!).Address;
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skipping exceptInterface means that, when the route already points at that
                // interface, no other interface holds the source address and the result is null.
                if (network.OperationalStatus != OperationalStatus.Up || network.Name == exceptInterface) continue;
                var properties = network.GetIPProperties();
                if (!properties.UnicastAddresses.Any(address => address.Address.Equals(local))) continue;
                // First IPv4 gateway other than 0.0.0.0. When there is none, Gateway stays null
                // and a bypass routes by interface instead.
                var gateway = properties.GatewayAddresses.Select(address => address.Address)
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                        && !address.Equals(IPAddress.Any));
                var index = 0;
                // The index stays 0 when the OS cannot report IPv4 properties for this interface.
                try { index = properties.GetIPv4Properties()?.Index ?? 0; }
                catch (NetworkInformationException) { }
                return new HostBypass
                {
                    Destination = target.ToString(), Gateway = gateway?.ToString(),
                    Interface = new HostInterface { Name = network.Name, Index = index },
                };
            }
        }
        catch (Exception error) when (error is SocketException or NetworkInformationException)
        {
            return null;
        }

        return null;
    }

    /// <summary>What the OS knows about an interface by name, taken before it is removed.</summary>
    public static HostInterface Describe(string name)
    {
        try
        {
            var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(candidate => candidate.Name == name);
            // An unknown name still yields a descriptor, with index 0.
            if (network is null) return new HostInterface { Name = name };
            var index = 0;
            try { index = network.GetIPProperties().GetIPv4Properties()?.Index ?? 0; }
            catch (NetworkInformationException) { }
            return new HostInterface { Name = name, Index = index };
        }
        catch (NetworkInformationException)
        {
            return new HostInterface { Name = name };
        }
    }

    /// <summary>An IPv4 address, from a literal or a name; null when there is none.</summary>
    public static IPAddress? ResolveV4(string host)
    {
        // An IPv6 literal gives null rather than being resolved as a name.
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
        try
        {
            // A name with only IPv6 addresses gives null.
            return Dns.GetHostAddresses(host).FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
