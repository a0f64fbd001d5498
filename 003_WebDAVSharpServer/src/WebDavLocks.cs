using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.MethodHandlers;

namespace WebDAVSharp.Server
{
    /// <summary>
    /// The locks a server holds, in memory, keyed by token.
    /// </summary>
    public sealed class WebDavLocks
    {
        private readonly ConcurrentDictionary<string, WebDavLock> _locks = new ConcurrentDictionary<string, WebDavLock>(StringComparer.Ordinal);
        private readonly object _sync = new object();

        /// <summary>
        /// A lock on <paramref name="path"/> itself or a deep lock on one of its
        /// ancestors, or null when the path is not locked.
        /// </summary>
        public WebDavLock GetActiveLock(string path)
        {
            return Covering(path, false).FirstOrDefault();
        }

        /// <summary>
        /// The live locks that cover <paramref name="path"/>, and with
        /// <paramref name="withDescendants"/> also those on anything below it.
        /// </summary>
        public IEnumerable<WebDavLock> Covering(string path, bool withDescendants)
        {
            string key = WebDavMethodHandlerBase.NormalizePath(path);
            DateTime now = DateTime.UtcNow;
            foreach (var entry in _locks.Values.ToList())
            {
                if (entry.Expires <= now)
                {
                    _locks.TryRemove(entry.Token, out _);
                    continue;
                }
                if (entry.Path == key
                    || entry.Deep && key.StartsWith(entry.Path + "/", StringComparison.Ordinal)
                    || withDescendants && entry.Path.StartsWith(key + "/", StringComparison.Ordinal))
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Takes a lock on <paramref name="path"/>; 423 when it conflicts with a
        /// lock held already.
        /// </summary>
        public WebDavLock Lock(string path, string owner, System.Xml.Linq.XElement ownerInfo, bool exclusive, bool deep, TimeSpan timeout)
        {
            lock (_sync)
            {
                if (Covering(path, deep).Any(l => exclusive || l.Exclusive))
                {
                    throw new WebDavLockedException("The resource is locked");
                }
                var entry = new WebDavLock
                {
                    Token = "opaquelocktoken:" + Guid.NewGuid().ToString("D"),
                    Path = WebDavMethodHandlerBase.NormalizePath(path),
                    Owner = owner,
                    OwnerInfo = ownerInfo,
                    Exclusive = exclusive,
                    Deep = deep,
                    Timeout = timeout,
                    Expires = DateTime.UtcNow + timeout
                };
                _locks[entry.Token] = entry;
                return entry;
            }
        }

        /// <summary>
        /// Extends the lock <paramref name="token"/> that covers <paramref name="path"/>
        /// and belongs to <paramref name="owner"/>; null when there is none.
        /// </summary>
        public WebDavLock Refresh(string path, string token, string owner, TimeSpan timeout)
        {
            var entry = Covering(path, false).FirstOrDefault(l => l.Token == token && l.Owner == owner);
            if (entry != null)
            {
                entry.Timeout = timeout;
                entry.Expires = DateTime.UtcNow + timeout;
            }
            return entry;
        }

        /// <summary>
        /// Releases the lock <paramref name="token"/> that covers <paramref name="path"/>
        /// and belongs to <paramref name="owner"/>; false when there is none.
        /// </summary>
        public bool Unlock(string path, string token, string owner)
        {
            var entry = Covering(path, false).FirstOrDefault(l => l.Token == token && l.Owner == owner);
            return entry != null && _locks.TryRemove(entry.Token, out _);
        }
    }
}
