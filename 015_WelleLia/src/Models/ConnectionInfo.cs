using System.Net;
using System.Net.Sockets;
using WelleLia.Enums;

namespace WelleLia.Models
{
    /// <summary>The relay target CommonService.SelectConnection picked for a tunnel, with its datagram routes.</summary>
    public class ConnectionInfo
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public int KcpPort { get; set; }
        public int QuicPort { get; set; }
        public AddressFamily AddressFamily { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public string KcpHostOverride { get; set; }
        public string QuicHostOverride { get; set; }
        public IPEndPoint UdpProxyEndPoint { get; set; }
        public bool DisableDatagramTransports { get; set; }
    }
}
