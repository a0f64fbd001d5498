/*
 * Removes the item named by the request URL from its parent collection and replies 200 once the
 * store's Delete returns. Any WebDavException is passed to the server's exception handler. Any
 * other failure is first wrapped as an internal server error, so the handler writes every error
 * response itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV DELETE method
    /// </summary>
    internal class WebDavDeleteMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "DELETE"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var parentCollection = GetParentCollection(server, store, context.Request.Url);
                var item = GetItemFromCollection(parentCollection, context.Request.Url);

                // The success response is sent only after Delete returns, so a throwing store
                // skips it and the catch blocks answer instead.
                parentCollection.Delete(item);
                WebDavExtensions.SendSimpleResponse(context, HttpStatusCode.OK);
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
