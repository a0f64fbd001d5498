using System.Collections.Generic;
using System.Threading.Tasks;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Answers the requests of the HTTP methods it <see cref="Names"/>.
    /// </summary>
    public interface IWebDavMethodHandler
    {
        /// <summary>The HTTP methods this handler answers.</summary>
        IEnumerable<string> Names { get; }

        Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store);
    }
}
