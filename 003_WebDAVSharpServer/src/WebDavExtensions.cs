using System;
using System.Net;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.MethodHandlers;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server
{
    /// <summary>
    /// Helpers the method handlers share.
    /// </summary>
    public static class WebDavExtensions
    {
        /// <summary>
        /// Answers with <paramref name="statusCode"/> and an empty body.
        /// </summary>
        public static void SendSimpleResponse(this IHttpListenerContext context, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentLength64 = 0;
        }

        /// <summary>
        /// The item at the path of <paramref name="uri"/>; throws
        /// <see cref="WebDavNotFoundException"/> when there is none.
        /// </summary>
        public static IWebDavStoreItem GetItem(this Uri uri, WebDavServer server, IWebDavStore store)
        {
            IWebDavStoreItem item = store.Root;
            foreach (string name in WebDavMethodHandlerBase.PathSegments(uri.AbsolutePath))
            {
                item = (item as IWebDavStoreCollection)?.GetItemByName(name);
                if (item == null)
                {
                    throw new WebDavNotFoundException("Not found: " + uri.AbsolutePath);
                }
            }
            return item;
        }
    }
}
