using System;
using System.Net;

namespace WebDAVSharp.Server.Exceptions
{
    /// <summary>
    /// Answered with BadRequest.
    /// </summary>
    public class WebDavBadRequestException : WebDavException
    {
        public WebDavBadRequestException(string message = null, Exception cause = null)
            : base(HttpStatusCode.BadRequest, message, cause)
        {
        }
    }
}
