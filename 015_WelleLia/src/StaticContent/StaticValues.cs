using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Jalvolor.Vpn.Shared;
using LiteNetLib;
using WelleLia.Event;
using WelleLia.Models;

namespace WelleLia.StaticContent
{
    /// <summary>
    /// Process-wide client state: the session, its tunnels, the access lists the server pushes and
    /// the flags the host app and the control connection share.
    /// </summary>
    public static class StaticValues
    {
        public static string version = "v8.6";
        public static bool IsAdmin;
        public static string authTokenStatic = string.Empty;
        public static string ipAddress = string.Empty;
        public static byte[] deviceId = Array.Empty<byte>();
        public static byte[] fistbuffer = Array.Empty<byte>();
        public static IPEndPoint globalLocalIp;
        public static NetworkInterface globalLocalNetworkInterface;

        public static UserInfo userInfoStatic = new();
        public static SessionStatus sessionStatus = new();

        public static volatile bool stopForce;
        public static volatile bool isServiceStarted;
        public static volatile bool isRefreshListViewStarted;
        public static volatile bool tunnelCountCalled;
        public static bool hostCanAirplaneMode;
        public static bool isCanAirplaneMode;
        public static bool isRooted;
        public static DateTime? lastDisconnectedTime;
        public static DateTime? lastAirplaneModeTime;
        public static int count;
        public static long _lastActivityTicks;

        /// <summary>Access lists by "{tunnelId}-true" (allow) or "{tunnelId}-false" (block).</summary>
        public static ConcurrentDictionary<string, List<IPNetwork2>> accessControlListDic = new();
        public static ConcurrentDictionary<string, List<string>> accessControlDomainListDic = new();

        /// <summary>Per-tunnel source binding set by --net/--ip in the tunnel's arguments.</summary>
        public static ConcurrentDictionary<Guid, (NetworkInterface nic, IPEndPoint clientAddress, DateTime checkedAt)> tunnelsNetwork = new();

        /// <summary>LiteNetLib managers polled by the shared poller, by tunnel id.</summary>
        public static ConcurrentDictionary<Guid, NetManager> _netManagers = new();

        public static Channel<RequestLog> requestLogs = Channel.CreateBounded<RequestLog>(
            new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest });

        public static AirplaneModeSettingWithEvent airPlaneSettings = new();

        /// <summary>Visitor connections in progress, by tunnel id + visitor address.</summary>
        public static ConcurrentDictionary<string, int> _inFlight = new();

        public static ConcurrentDictionary<string, DateTime> ipHistoryDic = new();

        public static event EventHandler changedTunnelCountEvent;
        public static event EventHandler getCurrentIpEvent;
        public static event EventHandler needAirplaneModeActiveEvent;
        public static event EventHandler needRestartPhoneEvent;
        public static event EventHandler<string> needChangeTcpIpFingerprintEvent;

        private static readonly object tunnelCountGate = new();
        private static List<Guid> tunnelCount;

        public static int TunnelCountValue
        {
            get { lock (tunnelCountGate) return tunnelCount?.Count ?? 0; }
        }

        public static bool HasTunnelCount()
        {
            lock (tunnelCountGate) return tunnelCount != null;
        }

        public static void SetTunnelCount(List<Guid> guids)
        {
            lock (tunnelCountGate) tunnelCount = new List<Guid>(guids ?? new List<Guid>());
        }

        public static void ClearTunnelCount()
        {
            lock (tunnelCountGate) tunnelCount = null;
        }

        public static List<Guid> GetTunnelCountSnapshot()
        {
            lock (tunnelCountGate) return tunnelCount == null ? new List<Guid>() : new List<Guid>(tunnelCount);
        }

        public static void ChangedTunnelCountEvent() => changedTunnelCountEvent?.Invoke(null, EventArgs.Empty);

        public static void GetCurrentIpEvent() => getCurrentIpEvent?.Invoke(null, EventArgs.Empty);

        public static void NeedAirplaneModeActive() => needAirplaneModeActiveEvent?.Invoke(null, EventArgs.Empty);

        public static void NeedRestartPhone() => needRestartPhoneEvent?.Invoke(null, EventArgs.Empty);

        public static void NeedChangeTcpIpFingerprint(string os) => needChangeTcpIpFingerprintEvent?.Invoke(null, os);

        public static void AddIpHistoryToDic()
        {
            if (!string.IsNullOrEmpty(ipAddress)) ipHistoryDic[ipAddress] = DateTime.Now;
        }

        /// <summary>
        /// Admits one visitor connection to a tunnel. The key is the tunnel id followed by the
        /// visitor's address ("ip", "ip:port" or "ip:port-generation"). The visitor is refused when
        /// the tunnel has an allow list that does not hold its address, or a block list that does.
        /// </summary>
        public static bool TryStartDataExhange(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 36 || !Guid.TryParse(key.AsSpan(0, 36), out var tunnelId))
                return true;

            var address = VisitorAddress(key.Substring(36));
            if (address != null)
            {
                string id = tunnelId.ToString().ToLowerInvariant();
                if (!Admits(accessControlListDic, id, address) || !Admits(AllowedBlockedIpAdresses.userIpRestriction, id, address))
                    return false;
            }

            _inFlight.AddOrUpdate(key, 1, (_, n) => n + 1);
            return true;
        }

        public static void FinishDataExhange(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (_inFlight.AddOrUpdate(key, 0, (_, n) => n - 1) <= 0)
                ((ICollection<KeyValuePair<string, int>>)_inFlight).Remove(new(key, 0));
        }

        private static bool Admits(ConcurrentDictionary<string, List<IPNetwork2>> lists, string id, IPAddress address)
        {
            if (lists.TryGetValue(id + "-true", out var allowed) && allowed != null && !allowed.Any(n => n.Contains(address)))
                return false;
            if (lists.TryGetValue(id + "-false", out var blocked) && blocked != null && blocked.Any(n => n.Contains(address)))
                return false;
            return true;
        }

        private static IPAddress VisitorAddress(string visitor)
        {
            visitor = visitor.Trim().TrimEnd('\0');
            int generation = visitor.LastIndexOf('-');
            if (generation > 0 && visitor.Substring(generation + 1).All(char.IsDigit))
                visitor = visitor.Substring(0, generation);
            if (IPAddress.TryParse(visitor, out var ip)) return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
            if (IPEndPoint.TryParse(visitor, out var endPoint)) return endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
            return null;
        }

        private static int pollerStarted;

        /// <summary>Starts, once, the loop that polls every registered LiteNetLib manager.</summary>
        public static void StartManagerPoll()
        {
            if (Interlocked.Exchange(ref pollerStarted, 1) != 0) return;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    foreach (var manager in _netManagers.Values)
                    {
                        try { manager.PollEvents(); } catch { }
                    }
                    await Task.Delay(5).ConfigureAwait(false);
                }
            });
        }

        private static (VpnConfig config, DateTime since) vpnState;

        public static (VpnConfig config, DateTime since) GetVpnState() => vpnState;

        public static void SetVpnState(VpnConfig config) => vpnState = (config, DateTime.Now);

        public static void ClearVpnState() => vpnState = default;
    }
}
