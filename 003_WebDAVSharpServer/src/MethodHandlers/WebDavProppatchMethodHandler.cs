using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Utilities;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV PROPPATCH.  The stores keep no properties of their
    /// own, so every property named is answered 403 and nothing changes.
    /// </summary>
    internal class WebDavProppatchMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "PROPPATCH"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var item = context.Request.Url.GetItem(server, store);
                string body = await SafeXml.ReadBodyAsync(context.Request, 1048576).ConfigureAwait(false);
                var root = WebDavPropfindMethodHandler.Parse(body).Root;
                if (root == null || root.Name != Dav + "propertyupdate")
                {
                    throw new WebDavBadRequestException("Expected a propertyupdate element");
                }
                var names = root.Elements().Where(e => e.Name == Dav + "set" || e.Name == Dav + "remove")
                    .Elements(Dav + "prop").Elements().Select(e => new XElement(e.Name));

                string path = NormalizePath(context.Request.Url.AbsolutePath);
                var multistatus = new XElement(Dav + "multistatus",
                    new XElement(Dav + "response",
                        new XElement(Dav + "href", EscapePath(path) + (item is IWebDavStoreCollection && path.Length > 0 ? "/" : "")),
                        new XElement(Dav + "propstat",
                            new XElement(Dav + "prop", names),
                            new XElement(Dav + "status", "HTTP/1.1 403 Forbidden"))));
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
    }
}
