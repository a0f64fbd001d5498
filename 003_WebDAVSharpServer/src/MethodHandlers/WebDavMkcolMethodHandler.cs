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
    /// Implements WebDAV MKCOL: creates a collection.
    /// </summary>
    internal class WebDavMkcolMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "MKCOL"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                // A missing parent is 409, per RFC 4918.
                var parentCollection = GetParentCollection(server, store, context.Request.Url);
                string name = LastName(context.Request.Url.AbsolutePath);
                if (parentCollection.GetItemByName(name) != null)
                {
                    throw new WebDavMethodNotAllowedException("The resource already exists");
                }
                // No MKCOL body format is supported (RFC 4918 9.3.1).
                if (context.Request.AdaptedInstance?.HasEntityBody == true)
                {
                    throw new WebDavException(HttpStatusCode.UnsupportedMediaType, "MKCOL bodies are not supported");
                }
                parentCollection.CreateCollection(name);
                context.SendSimpleResponse(HttpStatusCode.Created);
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
