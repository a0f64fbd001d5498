/*
 * Handles PATCH by copying the request body into an existing document through the document's write
 * stream, then answering 204 No Content. Targets that are not documents get method-not-allowed.
 * Other non-WebDAV failures become internal server errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Adapters;

namespace WebDAVSharp.Server.MethodHandlers {
    internal class WebDavPatchMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler {
        public IEnumerable<string> Names {
            get { return new[] {"PATCH"}; }
        }

        /// <summary>
        /// Processes a PATCH request.
        /// </summary>
        /// <param name="server">WebDAV Server</param>
        /// <param name="context">Context of the request.</param>
        /// <param name="store">The store.</param>
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store) {
            try {
                var parent = GetParentCollection(server, store, context.Request.Url);
                var item = GetItemFromCollection(parent, context.Request.Url);

                // Collections and unresolved items fall through to the method-not-allowed branch.
                if(item is IWebDavStoreDocument doc) {
                    // Stream the request body into the document instead of buffering it whole in memory.
                    using (var requestStream = context.Request.InputStream)
                    using (var documentStream = doc.OpenWriteStream(false)) {
                        // OpenWriteStream is called with false. Both streams are disposed by the
                        // using blocks before the response is sent, so the document write finishes
                        // first.
                        await requestStream.CopyToAsync(documentStream).ConfigureAwait(false);
                    }
                    // If the copy throws, no 204 is sent; the exception handlers below send the
                    // error response instead.
                    context.SendSimpleResponse(HttpStatusCode.NoContent);
                } else
                    throw new WebDavMethodNotAllowedException(null, null);
            } catch (WebDavException webDavException) {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavException).ConfigureAwait(false);
            } catch (Exception exc) {
                await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavInternalServerException(null, exc)).ConfigureAwait(false);
            }
        }
    }
}
