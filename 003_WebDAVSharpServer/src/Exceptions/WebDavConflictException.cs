using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with Conflict.
    /// </summary>
    public class WebDavConflictException : WebDavException
    {
        public WebDavConflictException(string message = null, Exception cause = null)
            : base(HttpStatusCode.Conflict, message, cause)
        {
        }
    }
}
