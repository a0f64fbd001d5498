using System.IO;

namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// The response side of an <see cref="IHttpListenerContext"/>.
    /// </summary>
    public interface IHttpListenerResponse
    {
        int StatusCode { get; set; }

        long ContentLength64 { get; set; }

        Stream OutputStream { get; }

        void AppendHeader(string name, string value);

        void Close();
    }
}
