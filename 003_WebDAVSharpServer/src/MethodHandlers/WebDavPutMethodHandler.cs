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
    /// Implements WebDAV PUT: creates or replaces a document with the request body.
    /// </summary>
    internal class WebDavPutMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "PUT"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var parentCollection = GetParentCollection(server, store, context.Request.Url);
                string name = LastName(context.Request.Url.AbsolutePath);
                var existing = parentCollection.GetItemByName(name);
                if (existing is IWebDavStoreCollection)
                {
                    throw new WebDavMethodNotAllowedException("Cannot PUT to a collection");
                }

                var document = (IWebDavStoreDocument)existing ?? parentCollection.CreateDocument(name);
                using (var requestStream = context.Request.InputStream)
                using (var documentStream = document.OpenWriteStream(false))
                {
                    await requestStream.CopyToAsync(documentStream).ConfigureAwait(false);
                }
                // 201 for a new document, 204 when one was replaced.
                context.SendSimpleResponse(existing == null ? HttpStatusCode.Created : HttpStatusCode.NoContent);
            }
            catch (WebDavException webDavEx)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavEx).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavForbiddenException("Access denied")).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context,
                    new WebDavInternalServerException(cause: ex)).ConfigureAwait(false);
            }
        }
    }
}
