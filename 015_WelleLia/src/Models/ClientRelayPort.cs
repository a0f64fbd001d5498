using Jalvolor.HttpTransport;

namespace WelleLia.Models
{
    /// <summary>
    /// One tunnel as the server hands it in StartRelay: where the relay server listens, which
    /// local service or proxy kind it serves, and its limits. Read with Newtonsoft and System.Text.Json.
    /// </summary>
    public class ClientRelayPort
    {
        public Guid UserDomainGuidId { get; set; }
        public string UserRelayId { get; set; }
        /// <summary>Tunnel front end: "tcp", "http", "tls", "proxyhttp", "proxysocks", "proxyshadowsocks", "udp", "clientrelay…".</summary>
        public string ProtocolType { get; set; }
        /// <summary>Acceptor: "V1" (default) … "V6", see AcceptorHelper.</summary>
        public string TcpModel { get; set; }
        public ConnectionInfo ConnectionInfo { get; set; }
        public string ServerIp { get; set; }
        public string ServerIPv6 { get; set; }
        public string ServerDomain { get; set; }
        public int ServerPort { get; set; }
        public int ServerQuicPort { get; set; }
        public int NetManagerPort { get; set; }
        public string LocalIp { get; set; }
        public int Port { get; set; }
        public int MaxConnectionForSocket { get; set; }
        public HttpTransportEndpoint HttpTransport { get; set; }
        public string TunnelStatus { get; set; }
        public long Ping { get; set; }
        public bool? IsSslStream { get; set; }
        public bool IsProxyProtocolHeaderOn { get; set; }
        public bool IsLogOn { get; set; }
        public bool? IsSFTP { get; set; }
        public bool? IsWebDav { get; set; }
        public bool IsWifiSplitOn { get; set; }
        public bool IsPoolBackend { get; set; }
        public string Path { get; set; }
        public bool BasicAuthentication { get; set; }
        public string BasicAuthenticationUsername { get; set; }
        public string BasicAuthenticationPassword { get; set; }
        public string UpstreamSeperator { get; set; }
        public bool UpstreamEnabled { get; set; }
        public long DownloadRateLimit { get; set; }
        public long UploadRateLimit { get; set; }
        public bool JustConnectWithIpv4 { get; set; }
        public string GatewayAdminToken { get; set; }
        public VlessInfo VlessInfo { get; set; }
    }

    public class VlessInfo
    {
        public string PrivateKey { get; set; }
        public string ServerName { get; set; }
        public string ShortId { get; set; }
    }
}
