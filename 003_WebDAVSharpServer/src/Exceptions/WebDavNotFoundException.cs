using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with NotFound.
    /// </summary>
    public class WebDavNotFoundException : WebDavException
    {
        public WebDavNotFoundException(string message = null, Exception cause = null)
            : base(HttpStatusCode.NotFound, message, cause)
        {
        }
    }
}
