/*
 * Answers a CHECKIN request on a stored document with a small DAV:response XML body and version
 * headers. The request path is resolved to an item through the shared handler helpers. Anything
 * that is not a document, or a path with an active lock, ends the request early, before any header
 * or body is written. WebDAV exceptions become a bare status code, while access-denied and other
 * failures are rethrown as WebDAV exceptions for the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements RFC 3253 CHECKIN method.
    /// </summary>
    public class WebDAVCheckinMethodHandler : IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "CHECKIN"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                var itemUrl = new Uri(context.Request.Url.GetLeftPart(UriPartial.Path));

                var parentCollection = WebDavMethodHandlerBase.GetParentCollection(server, store, itemUrl);
                var item = WebDavMethodHandlerBase.GetItemFromCollection(parentCollection, itemUrl);
                if (!(item is IWebDavStoreDocument))
                {
                    throw new WebDavConflictException("Resource is not a document");
                }

                var response = new XmlDocument();
                // SecurityElement.Escape turns markup characters into entities, so /a&b.txt is
                // written as /a&amp;b.txt and LoadXml still receives well-formed XML.
                response.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:response xmlns:D=\"DAV:\"><D:href>"
                    + SecurityElement.Escape(context.Request.Url.AbsolutePath)
                    + "</D:href><D:status>HTTP/1.1 200 OK</D:status><D:checkin-response/></D:response>");

                // Any active lock on the path throws, and the WebDavException handler below turns
                // that into its status code with no body.
                if (server.Locks.GetActiveLock(context.Request.Url.AbsolutePath) != null)
                {
                    throw new WebDavLockedException();
                }

                XmlElement versionControl = response.CreateElement("D", "version-control", "DAV:");
                versionControl.InnerText = "1.0";
                response.DocumentElement.AppendChild(versionControl);

                string checkinDate = DateTime.UtcNow.ToString("R");
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.AppendHeader("Checkin-Date", checkinDate);
                context.Response.AppendHeader("DAV", "version-control");
                // The length comes from the UTF-8 bytes rather than the string, because a
                // character such as é takes two bytes.
                byte[] body = Encoding.UTF8.GetBytes(response.OuterXml);
                context.Response.ContentLength64 = body.Length;
                HttpListenerResponseExtensions.SetContentType(context.Response, "text/xml");
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
            catch (WebDavException webDavEx)
            {
                context.Response.StatusCode = webDavEx.StatusCode;
            }
            catch (UnauthorizedAccessException)
            {
                throw new WebDavUnauthorizedException();
            }
            catch (Exception ex)
            {
                throw new WebDavInternalServerException(cause: ex);
            }
        }
    }
}
