using System.IO;
using System.Net;

namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// Wraps a <see cref="HttpListenerResponse"/>.
    /// </summary>
    internal sealed class HttpListenerResponseAdapter : IHttpListenerResponse
    {
        private readonly HttpListenerResponse _response;

        public HttpListenerResponseAdapter(HttpListenerResponse response)
        {
            _response = response;
        }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public long ContentLength64
        {
            get { return _response.ContentLength64; }
            set { _response.ContentLength64 = value; }
        }

        public Stream OutputStream => _response.OutputStream;

        public void AppendHeader(string name, string value)
        {
            _response.AppendHeader(name, value);
        }

        public void Close()
        {
            _response.Close();
        }
    }
}
