using System.Collections.Concurrent;
using System.Net;

namespace Jalvolor.ProxyProtocol
{
    /// <summary>
    /// Origins that PROXY protocol headers declared, keyed by the loopback connection that
    /// <see cref="LoopbackProxyFrontend"/> opened to the server's listener for them. An entry
    /// lives as long as that connection.
    /// </summary>
    public static class ConnectionOrigin
    {
        private static readonly ConcurrentDictionary<IPEndPoint, (IPEndPoint Local, IPEndPoint? Origin)> Origins = new();

        /// <summary>
        /// True when the connection seen by the server as <paramref name="remote"/> (and, when
        /// known, <paramref name="local"/>) carried a PROXY header. The origin is null for a
        /// header that names no address (UNKNOWN or LOCAL).
        /// </summary>
        public static bool TryGet(IPEndPoint? remote, IPEndPoint? local, out IPEndPoint? origin)
        {
            origin = null;
            if (remote == null || !Origins.TryGetValue(Normalize(remote), out var entry))
            {
                return false;
            }
            if (local != null && !Normalize(local).Equals(entry.Local))
            {
                return false;
            }
            origin = entry.Origin;
            return true;
        }

        internal static void Register(IPEndPoint connection, IPEndPoint listener, IPEndPoint? origin)
            => Origins[Normalize(connection)] = (Normalize(listener), origin);

        internal static void Remove(IPEndPoint connection)
            => Origins.TryRemove(Normalize(connection), out _);

        private static IPEndPoint Normalize(IPEndPoint endPoint)
            => endPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(endPoint.Address.MapToIPv4(), endPoint.Port) : endPoint;
    }
}
