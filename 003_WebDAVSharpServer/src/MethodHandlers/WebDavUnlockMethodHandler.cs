using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Security;
using WebDAVSharp.Server.Stores;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV UNLOCK: releases the lock named by the Lock-Token header.
    /// </summary>
    internal class WebDavUnlockMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "UNLOCK"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            try
            {
                string token = context.Request.Headers["Lock-Token"]?.Trim().TrimStart('<').TrimEnd('>');
                if (string.IsNullOrEmpty(token))
                {
                    throw new WebDavBadRequestException("Missing Lock-Token header");
                }
                // Only the owner may release a lock, and only through a path it covers.
                if (!server.Locks.Unlock(context.Request.Url.AbsolutePath, token, RequestState.For(context).LockOwner))
                {
                    throw new WebDavConflictException("The lock token does not match a lock on this resource");
                }
                context.SendSimpleResponse(HttpStatusCode.NoContent);
            }
            catch (WebDavException webDavEx)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavEx).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await WebDavServer.HandleWebDavExceptionAsync(context,
                    new WebDavInternalServerException(cause: ex)).ConfigureAwait(false);
            }
        }
    }
}
