using System;
using System.Net;

namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// Wraps a <see cref="HttpListenerContext"/> of <see cref="System.Net.HttpListener"/>.
    /// </summary>
    internal sealed class HttpListenerContextAdapter : IHttpListenerContext
    {
        public HttpListenerContextAdapter(HttpListenerContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            Request = new HttpListenerRequestAdapter(context.Request);
            Response = new HttpListenerResponseAdapter(context.Response);
        }

        public IHttpListenerRequest Request { get; }

        public IHttpListenerResponse Response { get; }
    }
}
