/*
 * Handles ORDERPATCH by reading a size-capped XML body, rejecting DTDs and malformed XML, and
 * passing the requested segment and position to a collection that supports ordering. The target
 * must resolve to a collection. A collection without ordering support yields method-not-allowed.
 * Every path ends by closing the response in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Utilities;

namespace WebDAVSharp.Server.MethodHandlers;

internal sealed class WebDavOrderpatchMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler {
    public IEnumerable<string> Names {
        get { return new[] {"ORDERPATCH"}; }
    }

    /// <summary>
    /// Processes an ORDERPATCH request.
    /// </summary>
    /// <param name="server">WebDAV Server</param>
    /// <param name="context">Context of the request.</param>
    /// <param name="store">The store.</param>
    public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store) {
        try {
            var parent = GetParentCollection(server, store, context.Request.Url);
            var item = GetItemFromCollection(parent, context.Request.Url);
            // A resolved item that is not a collection, including null, is reported as not found.
            if (item is not IWebDavStoreCollection targetCollection)
                throw new WebDavNotFoundException(null, null);

            // The body is read with a cap of 1048576, and the DTD check runs on the raw text
            // before anything parses it.
            var body = await SafeXml.ReadBodyAsync(context.Request, 1048576).ConfigureAwait(false);
            if (SafeXml.ContainsDtd(body))
                throw new WebDavBadRequestException("DTD is not allowed");
            XDocument requestDoc;
            try {
                requestDoc = SafeXml.LoadXDocument(body);
            } catch (XmlException) {
                throw new WebDavBadRequestException("Invalid XML body");
            }

            XNamespace nsDoc = XNamespace.Get("DAV:");
            // ordering-type must be present and non-empty, but its value is not otherwise checked
            // or used.
            string orderingType = requestDoc.Root?.Element(nsDoc + "ordering-type")?.Value;
            if (string.IsNullOrEmpty(orderingType))
                throw new WebDavBadRequestException("Missing ordering-type element");

            if (targetCollection is IWebDavOrderedStoreCollection orderedCollection) {
                // Without an order-member wrapper, position and segment are looked up directly
                // under the root.
                XElement orderMember = requestDoc.Root?.Element(nsDoc + "order-member") ?? requestDoc.Root;
                // The position holds first, last, before or after; before and after name a segment.
                XElement place = orderMember?.Element(nsDoc + "position")?.Elements().FirstOrDefault();
                // The first child of position becomes its local name plus its text, trimmed;
                // <D:first/> gives "first", and <D:after>b.txt</D:after> gives "after b.txt".
                string position = place == null ? null : (place.Name.LocalName + " " + place.Value).Trim();
                string segment = orderMember?.Element(nsDoc + "segment")?.Value;

                if (string.IsNullOrEmpty(position) || string.IsNullOrEmpty(segment))
                    throw new WebDavBadRequestException("Missing position or segment element");

                await orderedCollection.ReorderItemAsync(segment, position).ConfigureAwait(false);

                // Only the status code is set here; the finally block closes the response.
                context.Response.StatusCode = 200;
            } else {
                throw new WebDavMethodNotAllowedException("Collection does not support ordering", null);
            }
        } catch (WebDavException webDavException) {
            await WebDavServer.HandleWebDavExceptionAsync(context, webDavException).ConfigureAwait(false);
        } catch (Exception exc) {
            await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavInternalServerException(null, exc)).ConfigureAwait(false);
        } finally {
            context.Response.Close();
        }
    }
}
