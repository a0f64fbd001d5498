using System.Collections.Concurrent;

namespace WelleLia.Models
{
    /// <summary>The tunnels this client runs, by tunnel id.</summary>
    public class SessionStatus
    {
        public ConcurrentDictionary<Guid, ClientRelayPort> UserTunnel { get; set; } = new();
    }
}
