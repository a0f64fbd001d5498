using System.Collections.Concurrent;
using System.Net;

namespace WelleLia.StaticContent
{
    /// <summary>Server IP restrictions by "{tunnelId}-true" (allow) or "{tunnelId}-false" (block), lowercase.</summary>
    public static class AllowedBlockedIpAdresses
    {
        public static ConcurrentDictionary<string, List<IPNetwork2>> userIpRestriction = new();
    }
}
