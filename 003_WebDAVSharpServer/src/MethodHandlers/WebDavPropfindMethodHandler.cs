using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Utilities;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV PROPFIND for the live properties of documents and collections.
    /// </summary>
    internal class WebDavPropfindMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "PROPFIND"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var item = context.Request.Url.GetItem(server, store);
                int depth = GetDepthHeader(context.Request);

                // No body means allprop; otherwise prop lists the wanted names, propname asks for names only.
                List<XName> requested = null;
                bool namesOnly = false;
                string body = await SafeXml.ReadBodyAsync(context.Request, 1048576).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var root = Parse(body).Root;
                    if (root == null || root.Name != Dav + "propfind")
                    {
                        throw new WebDavBadRequestException("Expected a propfind element");
                    }
                    var prop = root.Element(Dav + "prop");
                    if (prop != null)
                    {
                        requested = prop.Elements().Select(e => e.Name).ToList();
                    }
                    namesOnly = root.Element(Dav + "propname") != null;
                }

                string path = NormalizePath(context.Request.Url.AbsolutePath);
                var multistatus = new XElement(Dav + "multistatus", Response(server, item, path, requested, namesOnly));
                // Depth infinity is answered like depth 1: the item and its members.
                if (depth != 0 && item is IWebDavStoreCollection collection)
                {
                    foreach (var member in collection.Items)
                    {
                        multistatus.Add(Response(server, member, path + "/" + member.Name, requested, namesOnly));
                    }
                }
                await SendXmlAsync(context, 207, new XDocument(new XDeclaration("1.0", "utf-8", null), multistatus)).ConfigureAwait(false);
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

        /// <summary>
        /// Parses a request body; a DTD or malformed XML is refused with 400.
        /// </summary>
        internal static XDocument Parse(string body)
        {
            if (SafeXml.ContainsDtd(body))
            {
                throw new WebDavBadRequestException("DTD is not allowed");
            }
            try
            {
                return SafeXml.LoadXDocument(body);
            }
            catch (XmlException)
            {
                throw new WebDavBadRequestException("Invalid XML body");
            }
        }

        private static XElement Response(WebDavServer server, IWebDavStoreItem item, string path,
            List<XName> requested, bool namesOnly)
        {
            var properties = Properties(server, item, path);
            bool isCollection = item is IWebDavStoreCollection;
            var response = new XElement(Dav + "response",
                new XElement(Dav + "href", EscapePath(path) + (isCollection && path.Length > 0 ? "/" : "")));
            if (namesOnly)
            {
                response.Add(PropStat(properties.Select(p => new XElement(p.Name)), "200 OK"));
            }
            else if (requested == null)
            {
                response.Add(PropStat(properties, "200 OK"));
            }
            else
            {
                var found = properties.Where(p => requested.Contains(p.Name)).ToList();
                var missing = requested.Where(n => found.All(p => p.Name != n)).Select(n => new XElement(n)).ToList();
                if (found.Count > 0)
                {
                    response.Add(PropStat(found, "200 OK"));
                }
                if (missing.Count > 0)
                {
                    response.Add(PropStat(missing, "404 Not Found"));
                }
            }
            return response;
        }

        private static XElement PropStat(IEnumerable<XElement> properties, string status)
        {
            return new XElement(Dav + "propstat",
                new XElement(Dav + "prop", properties),
                new XElement(Dav + "status", "HTTP/1.1 " + status));
        }

        private static List<XElement> Properties(WebDavServer server, IWebDavStoreItem item, string path)
        {
            var properties = new List<XElement>
            {
                new XElement(Dav + "displayname", item.Name),
                new XElement(Dav + "creationdate", item.CreationDate.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                new XElement(Dav + "getlastmodified", item.ModificationDate.ToString("R", CultureInfo.InvariantCulture)),
                new XElement(Dav + "resourcetype", item is IWebDavStoreCollection ? new XElement(Dav + "collection") : null),
                new XElement(Dav + "supportedlock",
                    new XElement(Dav + "lockentry", new XElement(Dav + "lockscope", new XElement(Dav + "exclusive")), new XElement(Dav + "locktype", new XElement(Dav + "write"))),
                    new XElement(Dav + "lockentry", new XElement(Dav + "lockscope", new XElement(Dav + "shared")), new XElement(Dav + "locktype", new XElement(Dav + "write")))),
                new XElement(Dav + "lockdiscovery", server.Locks.Covering(path, false).Select(l => l.ToXml()))
            };
            if (item is IWebDavStoreDocument document)
            {
                properties.Add(new XElement(Dav + "getcontentlength", document.Size));
                properties.Add(new XElement(Dav + "getcontenttype", document.MimeType));
                properties.Add(new XElement(Dav + "getetag", WebDavGetMethodHandler.ETag(document)));
            }
            return properties;
        }
    }
}
