using System;
using System.Xml.Linq;
using WebDAVSharp.Server.MethodHandlers;

namespace WebDAVSharp.Server
{
    /// <summary>
    /// A write lock taken with LOCK.
    /// </summary>
    public sealed class WebDavLock
    {
        public string Token { get; init; }

        /// <summary>The locked URL path, normalised as by <see cref="WebDavMethodHandlerBase.NormalizePath"/>.</summary>
        public string Path { get; init; }

        /// <summary>Who took the lock: the user name, or "" for an anonymous caller.</summary>
        public string Owner { get; init; }

        /// <summary>The owner element the client sent, returned as it came.</summary>
        public XElement OwnerInfo { get; init; }

        public bool Exclusive { get; init; }

        /// <summary>Whether the lock also covers everything below <see cref="Path"/>.</summary>
        public bool Deep { get; init; }

        public TimeSpan Timeout { get; set; }

        public DateTime Expires { get; set; }

        /// <summary>The activelock element of a lockdiscovery property.</summary>
        internal XElement ToXml()
        {
            XNamespace d = WebDavMethodHandlerBase.Dav;
            return new XElement(d + "activelock",
                new XElement(d + "locktype", new XElement(d + "write")),
                new XElement(d + "lockscope", new XElement(d + (Exclusive ? "exclusive" : "shared"))),
                new XElement(d + "depth", Deep ? "infinity" : "0"),
                OwnerInfo,
                new XElement(d + "timeout", "Second-" + (long)Timeout.TotalSeconds),
                new XElement(d + "locktoken", new XElement(d + "href", Token)),
                new XElement(d + "lockroot", new XElement(d + "href", WebDavMethodHandlerBase.EscapePath(Path))));
        }
    }
}
