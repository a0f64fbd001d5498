using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Security;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Utilities;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV LOCK: takes a write lock, or refreshes one when the
    /// body is empty.  Locking an unmapped URL creates an empty document.
    /// </summary>
    internal class WebDavLockMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromHours(1);
        private static readonly TimeSpan MaxTimeout = TimeSpan.FromDays(7);

        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "LOCK"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string owner = RequestState.For(context).LockOwner;
                TimeSpan timeout = ParseTimeout(context.Request.Headers["Timeout"]);
                string body = await SafeXml.ReadBodyAsync(context.Request, 65536).ConfigureAwait(false);
                WebDavLock entry;
                bool created = false;

                if (string.IsNullOrWhiteSpace(body))
                {
                    // A refresh names its lock in the If header.
                    var token = Regex.Match(context.Request.Headers["If"] ?? "", "<(opaquelocktoken:[^>]+)>");
                    entry = token.Success ? server.Locks.Refresh(path, token.Groups[1].Value, owner, timeout) : null;
                    if (entry == null)
                    {
                        throw new WebDavPreconditionFailedException("No lock to refresh");
                    }
                }
                else
                {
                    var root = WebDavPropfindMethodHandler.Parse(body).Root;
                    if (root == null || root.Name != Dav + "lockinfo")
                    {
                        throw new WebDavBadRequestException("Expected a lockinfo element");
                    }
                    bool exclusive = root.Element(Dav + "lockscope")?.Element(Dav + "shared") == null;
                    int depth = GetDepthHeader(context.Request);
                    if (depth == 1)
                    {
                        throw new WebDavBadRequestException("Depth 1 is not valid for LOCK");
                    }

                    IWebDavStoreCollection parent = null;
                    string name = null;
                    if (!ItemExists(server, store, context.Request.Url))
                    {
                        parent = GetParentCollection(server, store, context.Request.Url);
                        name = LastName(path);
                    }
                    entry = server.Locks.Lock(path, owner, root.Element(Dav + "owner"), exclusive, depth != 0, timeout);
                    if (parent != null)
                    {
                        try
                        {
                            parent.CreateDocument(name);
                        }
                        catch
                        {
                            server.Locks.Unlock(path, entry.Token, owner);
                            throw;
                        }
                        created = true;
                    }
                    context.Response.AppendHeader("Lock-Token", "<" + entry.Token + ">");
                }

                var prop = new XElement(Dav + "prop", new XElement(Dav + "lockdiscovery", entry.ToXml()));
                await SendXmlAsync(context, created ? 201 : 200, new XDocument(new XDeclaration("1.0", "utf-8", null), prop)).ConfigureAwait(false);
            }
            catch (WebDavException webDavEx)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavEx).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context,
                    new WebDavInternalServerException(cause: ex)).ConfigureAwait(false);
            }
        }

        private static bool ItemExists(WebDavServer server, IWebDavStore store, Uri url)
        {
            try
            {
                url.GetItem(server, store);
                return true;
            }
            catch (WebDavNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// The first entry of "Second-n, Infinite", at most <see cref="MaxTimeout"/>.
        /// </summary>
        private static TimeSpan ParseTimeout(string header)
        {
            string first = (header ?? "").Split(',')[0].Trim();
            if (first.Equals("Infinite", StringComparison.OrdinalIgnoreCase))
            {
                return MaxTimeout;
            }
            if (first.StartsWith("Second-", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(first.Substring(7), NumberStyles.None, CultureInfo.InvariantCulture, out long seconds) && seconds > 0)
            {
                return seconds > MaxTimeout.TotalSeconds ? MaxTimeout : TimeSpan.FromSeconds(seconds);
            }
            return DefaultTimeout;
        }
    }
}
