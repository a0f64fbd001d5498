using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with Forbidden.
    /// </summary>
    public class WebDavForbiddenException : WebDavException
    {
        public WebDavForbiddenException(string message = null, Exception cause = null)
            : base(HttpStatusCode.Forbidden, message, cause)
        {
        }
    }
}
