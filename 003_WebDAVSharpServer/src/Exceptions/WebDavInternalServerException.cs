using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with InternalServerError.
    /// </summary>
    public class WebDavInternalServerException : WebDavException
    {
        public WebDavInternalServerException(string message = null, Exception cause = null)
            : base(HttpStatusCode.InternalServerError, message, cause)
        {
        }
    }
}
