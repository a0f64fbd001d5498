/*
 * Handles the MKWORKSPACE method by creating a new collection at the request URL under its parent
 * collection. It refuses with method-not-allowed when an item of that name already exists. Any
 * other non-WebDAV failure is wrapped as an internal server error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Adapters;

namespace WebDAVSharp.Server.MethodHandlers {
    internal class WebDavMkWorkspaceMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler {
        public IEnumerable<string> Names {
            get {
                return new[] {"MKWORKSPACE"};
            }
        }

        /// <summary>
        /// Processes a MKWORKSPACE request.
        /// </summary>
        /// <param name="context">Context of the request.</param>
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store) {
            try {
                var parent = GetParentCollection(server, store, context.Request.Url);
                // The new name is the last URL segment, with trailing slashes stripped and
                // percent-escapes decoded; for /a/new%20ws/ this gives "new ws".
                var name = Uri.UnescapeDataString(context.Request.Url.Segments.Last().TrimEnd('/', '\\'));
                var existing = parent.GetItemByName(name);
                if (existing != null)
                    throw new WebDavMethodNotAllowedException(null, null);

                //create the item
                parent.CreateCollection(name);
                // 201 Created is sent only after CreateCollection returns without throwing.
                context.SendSimpleResponse(HttpStatusCode.Created);
            } catch (WebDavException webDavException) {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavException).ConfigureAwait(false);
            } catch (Exception exc) {
                await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavInternalServerException(null, exc)).ConfigureAwait(false);
            }
        }
    }
}
