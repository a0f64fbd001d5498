using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// The request side of an <see cref="IHttpListenerContext"/>.
    /// </summary>
    public interface IHttpListenerRequest
    {
        /// <summary>The request wrapped by this adapter.</summary>
        HttpListenerRequest AdaptedInstance { get; }

        string HttpMethod { get; }

        Uri Url { get; }

        NameValueCollection Headers { get; }

        Stream InputStream { get; }

        IPEndPoint RemoteEndPoint { get; }
    }
}
