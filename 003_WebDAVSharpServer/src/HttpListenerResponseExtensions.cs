using WebDAVSharp.Server.Adapters;

namespace WebDAVSharp.Server
{
    /// <summary>
    /// Helpers on <see cref="IHttpListenerResponse"/>.
    /// </summary>
    public static class HttpListenerResponseExtensions
    {
        public static void SetContentType(this IHttpListenerResponse response, string contentType)
        {
            response.AppendHeader("Content-Type", contentType);
        }
    }
}
