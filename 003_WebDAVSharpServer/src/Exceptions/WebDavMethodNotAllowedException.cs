using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with MethodNotAllowed.
    /// </summary>
    public class WebDavMethodNotAllowedException : WebDavException
    {
        public WebDavMethodNotAllowedException(string message = null, Exception cause = null)
            : base(HttpStatusCode.MethodNotAllowed, message, cause)
        {
        }
    }
}
