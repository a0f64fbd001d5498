using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Web;
using Jalvolor.ProxyProtocol;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Security;

namespace WebDAVSharp.Server.Security
{
    /// <summary>
    /// Resolves the client address of a request and whether the request
    /// arrived over TLS.
    /// </summary>
    internal static class ClientAddress
    {
        /// <summary>
        /// The address of the peer that opened the connection, before any
        /// <c>PROXY</c> header is read.
        /// </summary>
        public static string Peer(IHttpListenerContext context)
        {
            // Without a remote endpoint the peer is keyed as "unknown"; otherwise it gets the same
            // IPv6 /64 collapsing as Resolve.
            return Normalize(context.Request.RemoteEndPoint?.Address) ?? "unknown";
        }

        /// <summary>
        /// The identity every per-client control is keyed on: the origin that a
        /// <c>PROXY</c> header declared, otherwise -- only from a loopback
        /// peer -- the rightmost <c>X-Forwarded-For</c> entry, otherwise the
        /// connection address itself.
        /// </summary>
        public static string Resolve(IHttpListenerContext context)
        {
            IPAddress peer = context.Request.RemoteEndPoint?.Address;
            string fallback = Normalize(peer) ?? "unknown";

            // Once a PROXY header has been read, X-Forwarded-For is never consulted. A header that
            // yields no origin falls back to the connection address.
            if (peer != null && ConnectionOrigin.TryGet(
                    context.Request.RemoteEndPoint, LocalEndPoint(context), out IPEndPoint origin))
            {
                return origin == null ? fallback : (Normalize(origin.Address) ?? fallback);
            }

            // Only a loopback peer may speak for the client. A remote client's X-Forwarded-For is
            // ignored.
            if (peer == null || !IPAddress.IsLoopback(peer))
            {
                return fallback;
            }

            // A local reverse proxy: honour the rightmost non-empty X-Forwarded-For entry.
            string header = context.Request.Headers["X-Forwarded-For"];
            // A header longer than 2048 characters is ignored as a whole, not truncated.
            if (string.IsNullOrWhiteSpace(header) || header.Length > 2048)
            {
                return fallback;
            }

            string[] entries = header.Split(',');
            // The rightmost entry is the one the local proxy appended. Entries to its left are
            // whatever the client sent.
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                string candidate = entries[i].Trim();
                if (candidate.Length == 0)
                {
                    continue;
                }
                return TryParse(candidate, out IPAddress parsed) ? (Normalize(parsed) ?? fallback) : fallback;
            }

            return fallback;
        }

        /// <summary>
        /// Whether the request reached the server over TLS.  A loopback peer's
        /// <c>X-Forwarded-Proto</c> may vouch for it, the same way
        /// <see cref="Resolve"/> honours its <c>X-Forwarded-For</c>.
        /// </summary>
        public static bool IsSecure(IHttpListenerContext context)
        {
            if (string.Equals(context.Request.Url?.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An adapter that throws here counts as not secure, and the header check below still
            // runs.
            try
            {
                if (context.Request.AdaptedInstance?.IsSecureConnection == true)
                {
                    return true;
                }
            }
            catch { }

            IPAddress peer = context.Request.RemoteEndPoint?.Address;
            if (peer != null && IPAddress.IsLoopback(peer))
            {
                string proto = context.Request.Headers["X-Forwarded-Proto"];
                if (!string.IsNullOrWhiteSpace(proto))
                {
                    string[] entries = proto.Split(',');
                    // Only the last entry counts, as with X-Forwarded-For: "http, https" is
                    // secure, "https, http" is not.
                    string candidate = entries[entries.Length - 1].Trim();
                    return string.Equals(candidate, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }

        private static IPEndPoint LocalEndPoint(IHttpListenerContext context)
        {
            try
            {
                return context.Request.AdaptedInstance?.LocalEndPoint;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A bare address or a bracketed literal as used inside an <c>[...]</c>
        /// authority; an unbracketed <c>host:port</c> is taken to be IPv4.
        /// </summary>
        private static bool TryParse(string text, out IPAddress address)
        {
            // "[::1]:8080" becomes "::1".
            if (text.StartsWith('[') && text.Contains(']'))
            {
                text = text.Substring(1, text.IndexOf(']') - 1);
            }
            else if (text.Count(c => c == ':') == 1)
            {
                text = text.Substring(0, text.IndexOf(':'));
            }

            return IPAddress.TryParse(text, out address);
        }

        /// <summary>
        /// Unmaps an IPv4-mapped address, and collapses a non-loopback IPv6
        /// address to its /64 prefix, so a host that rotates addresses within
        /// one prefix keeps one key.  A loopback address is left alone, so a
        /// local proxy remains distinguishable from the clients behind it.
        /// </summary>
        private static string Normalize(IPAddress address)
        {
            if (address == null)
            {
                return null;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(address))
            {
                byte[] bytes = address.GetAddressBytes();
                // The first 8 bytes in hex: 2001:db8:1:2::5 gives "20010DB800010002::/64".
                return Convert.ToHexString(bytes, 0, 8) + "::/64";
            }

            return address.ToString();
        }
    }
}
