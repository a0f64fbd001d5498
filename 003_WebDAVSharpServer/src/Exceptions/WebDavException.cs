using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// A failure that the server answers with its <see cref="StatusCode"/>.
    /// </summary>
    public class WebDavException : Exception
    {
        public WebDavException(HttpStatusCode statusCode, string message = null, Exception cause = null)
            : base(message ?? statusCode.ToString(), cause)
        {
            StatusCode = (int)statusCode;
        }

        /// <summary>The HTTP status code the request is answered with.</summary>
        public int StatusCode { get; }
    }
}
