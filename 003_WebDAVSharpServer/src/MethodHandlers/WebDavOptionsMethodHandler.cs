using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Adapters;

namespace WebDAVSharp.Server.MethodHandlers {
    internal class WebDavOptionsMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler {
        public IEnumerable<string> Names {
            get { return new[] {"OPTIONS"}; }
        }

        /// <summary>
        /// Processes a OPTIONS request.
        /// </summary>
        /// <param name="server">WebDAV Server</param>
        /// <param name="context">Context of the request.</param>
        /// <param name="store">The store.</param>
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store) {
            try {
                // Advertise only the methods that were actually enabled - OPTIONS must never promise more
                // than the server delivers.
                var allowedMethods = server.AllowedMethods;
                // The same list goes into Allow and Public, so the two headers always agree.
                context.Response.AppendHeader("Allow", string.Join(", ", allowedMethods));
                context.Response.AppendHeader("Public", string.Join(", ", allowedMethods));
                // This tells Microsoft Office clients to author through WebDAV.
                context.Response.AppendHeader("MS-Author-Via", "DAV");
                // This advertises byte-range support to clients.
                context.Response.AppendHeader("Accept-Ranges", "bytes");
                context.SendSimpleResponse(HttpStatusCode.OK);
            } catch (WebDavException webDavException) {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavException).ConfigureAwait(false);
            } catch (Exception exc) {
                await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavInternalServerException(null, exc)).ConfigureAwait(false);
            }
        }
    }
}
