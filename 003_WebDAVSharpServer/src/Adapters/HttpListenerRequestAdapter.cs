using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// Wraps a <see cref="HttpListenerRequest"/>.
    /// </summary>
    internal sealed class HttpListenerRequestAdapter : IHttpListenerRequest
    {
        public HttpListenerRequestAdapter(HttpListenerRequest request)
        {
            AdaptedInstance = request;
        }

        public HttpListenerRequest AdaptedInstance { get; }

        public string HttpMethod => AdaptedInstance.HttpMethod;

        public Uri Url => AdaptedInstance.Url;

        public NameValueCollection Headers => AdaptedInstance.Headers;

        public Stream InputStream => AdaptedInstance.InputStream;

        public IPEndPoint RemoteEndPoint => AdaptedInstance.RemoteEndPoint;
    }
}
