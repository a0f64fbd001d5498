using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WebDAVServer.Models;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Security;

namespace WebDAVSharp.Server.Security
{
    /// <summary>
    /// What kind of access each method implies, and the names the server will
    /// act on at all.
    /// </summary>
    internal static class MethodPolicy
    {
        /// <summary>
        /// Lookups ignore case, so "copy" and "COPY" get the same access. COPY reads the source and
        /// writes the destination. MOVE also needs delete, because the source goes away.
        /// </summary>
        private static readonly Dictionary<string, Access> Core =
            new Dictionary<string, Access>(StringComparer.OrdinalIgnoreCase)
            {
                ["GET"] = Access.Read,
                ["HEAD"] = Access.Read,
                ["PROPFIND"] = Access.Read,
                ["PUT"] = Access.Write,
                ["MKCOL"] = Access.Write,
                ["PROPPATCH"] = Access.Write,
                ["LOCK"] = Access.Write,
                ["UNLOCK"] = Access.Write,
                ["COPY"] = Access.Read | Access.Write,
                ["MOVE"] = Access.Read | Access.Write | Access.Delete,
                ["DELETE"] = Access.Delete
            };

        // Methods included only when the extended set is requested.
        private static readonly Dictionary<string, Access> Extended =
            new Dictionary<string, Access>(StringComparer.OrdinalIgnoreCase)
            {
                ["PATCH"] = Access.Write,
                ["UPDATE"] = Access.Write,
                ["MKWORKSPACE"] = Access.Write,
                ["LABEL"] = Access.Write,
                ["ORDERPATCH"] = Access.Write,
                ["CHECKIN"] = Access.Write,
                ["CHECKOUT"] = Access.Write,
                ["REPORT"] = Access.Read,
                ["SEARCH"] = Access.Read,
                ["ACL"] = Access.Write
            };

        /// <summary>
        /// The requirements of every method this build will act on, keyed by
        /// method name.  Only the names for which <paramref name="hasHandler"/>
        /// returns true are included, so a method nothing handles is absent
        /// from the map.
        /// </summary>
        /// <param name="includeExtended">whether the extended methods are included</param>
        /// <param name="hasHandler">whether the server dispatches this method name</param>
        public static Dictionary<string, Access> Build(bool includeExtended, Func<string, bool> hasHandler)
        {
            // Each call builds a new map, so a caller that changes it never changes the shared
            // tables.
            var map = new Dictionary<string, Access>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in Core)
            {
                // A method with no handler is left out even though it has an access entry here.
                if (hasHandler(kvp.Key))
                {
                    map[kvp.Key] = kvp.Value;
                }
            }

            if (includeExtended)
            {
                foreach (var kvp in Extended)
                {
                    // The indexer overwrites, so a name present in both tables would take its
                    // extended access rather than throw.
                    if (hasHandler(kvp.Key))
                    {
                        map[kvp.Key] = kvp.Value;
                    }
                }
            }

            return map;
        }
    }

    /// <summary>
    /// What a request has established about its caller so far: the identity and
    /// what that identity is allowed to do.  It is stored per request, keyed on
    /// the context, so two in-flight requests never observe one another's result.
    /// </summary>
    internal sealed class RequestState
    {
        /// <summary>
        /// Entries live only as long as their context, so a finished request's state needs no
        /// explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<IHttpListenerContext, RequestState> States =
            new ConditionalWeakTable<IHttpListenerContext, RequestState>();

        /// <summary>the address every per-client control is keyed on</summary>
        public string ClientAddress { get; set; } = "unknown";

        public string Username { get; set; }

        public UserRoleFileServer Role { get; set; }

        public bool CanRead { get; set; }

        public bool CanWrite { get; set; }

        public bool CanDelete { get; set; }

        /// <summary>
        /// The destination URL of a COPY or MOVE.
        /// </summary>
        public string Destination { get; set; }

        /// <summary>The status the authenticator refused with.</summary>
        public int Status { get; set; }

        /// <summary>Whether evaluating the credentials failed.</summary>
        public bool AuthenticationFailed { get; set; }

        /// <summary>The owner recorded on a lock: the identity, or the empty
        /// string for an anonymous caller.</summary>
        public string LockOwner => Username ?? string.Empty;

        public static RequestState Create(IHttpListenerContext context)
        {
            var state = new RequestState();
            // Calling Create again for the same context replaces the earlier state with a fresh
            // one.
            States.AddOrUpdate(context, state);
            return state;
        }

        public static RequestState For(IHttpListenerContext context)
        {
            // Without a prior Create this returns a new, unstored default: "unknown" address and
            // no read, write or delete rights. Writes to that object are not kept.
            return States.TryGetValue(context, out var state) ? state : new RequestState();
        }
    }
}
