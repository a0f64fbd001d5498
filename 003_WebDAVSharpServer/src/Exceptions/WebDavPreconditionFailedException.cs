using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with PreconditionFailed.
    /// </summary>
    public class WebDavPreconditionFailedException : WebDavException
    {
        public WebDavPreconditionFailedException(string message = null, Exception cause = null)
            : base(HttpStatusCode.PreconditionFailed, message, cause)
        {
        }
    }
}
