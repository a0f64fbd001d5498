using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with Unauthorized.
    /// </summary>
    public class WebDavUnauthorizedException : WebDavException
    {
        public WebDavUnauthorizedException(string message = null, Exception cause = null)
            : base(HttpStatusCode.Unauthorized, message, cause)
        {
        }
    }
}
