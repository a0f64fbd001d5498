using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with 423 Locked.
    /// </summary>
    public class WebDavLockedException : WebDavException
    {
        public WebDavLockedException(string message = null, Exception cause = null)
            : base(HttpStatusCode.Locked, message, cause)
        {
        }
    }
}
