using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Security;

namespace WebDAVSharp.Server.MethodHandlers
{
    /// <summary>
    /// Implements WebDAV COPY method
    /// </summary>
    internal class WebDavCopyMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler
    {
        /// <inheritdoc />
        public IEnumerable<string> Names { get { yield return "COPY"; } }

        /// <inheritdoc />
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store)
        {
            // With no context there is nothing to answer, so no response is sent.
            if (context == null)
            {
                return;
            }

            try
            {
                var item = context.Request.Url.GetItem(server, store);

                if (item == null)
                {
                    throw new WebDavNotFoundException("Source item not found");
                }

                // Items that are neither document nor collection are refused as method not
                // allowed.
                if (item is IWebDavStoreDocument || item is IWebDavStoreCollection)
                {
                    await CopyItemAsync(server, context, store, item).ConfigureAwait(false);
                }
                else
                {
                    throw new WebDavMethodNotAllowedException("Cannot copy this type of resource");
                }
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

        private async Task CopyItemAsync(WebDavServer server, IHttpListenerContext context,
            IWebDavStore store, IWebDavStoreItem source)
        {
            var destination = ResolveDestination(store, context);
            // The destination URL is kept on the request's own state, not on a shared handler.
            RequestState.For(context).Destination = destination.UrlPath;
            // Depth 0 copies a collection without its members. Any other depth copies its
            // contents.
            bool copyContent = GetDepthHeader(context.Request) != 0;
            bool overwrite = GetOverwriteHeader(context.Request);
            bool sourceIsCollection = source is IWebDavStoreCollection;

            // Looking up what already sits at the destination name.
            IWebDavStoreItem existing;
            try
            {
                // A lookup the store denies becomes 403, not 500.
                existing = destination.Parent.GetItemByName(destination.Name);
            }
            catch (UnauthorizedAccessException)
            {
                throw new WebDavForbiddenException("Access denied");
            }

            // The same URL, or the same stored item under another spelling, is a copy onto itself.
            if (UrlPathsEqual(context.Request.Url.AbsolutePath, destination.UrlPath)
                || existing != null && !string.IsNullOrEmpty(source.ItemPath)
                    && string.Equals(source.ItemPath, existing.ItemPath, StringComparison.Ordinal))
            {
                throw new WebDavForbiddenException("Cannot copy item to itself");
            }

            // A collection may be copied neither into its own subtree nor over one of its ancestors.
            if (sourceIsCollection)
            {
                // Both directions are refused: /a to /a/b copies into its own subtree, and /a/b to
                // /a overwrites its ancestor.
                if (UrlPathIsBelow(destination.UrlPath, context.Request.Url.AbsolutePath)
                    || UrlPathIsBelow(context.Request.Url.AbsolutePath, destination.UrlPath))
                {
                    throw new WebDavForbiddenException("Cannot copy a collection into itself");
                }
            }

            // Replacing a collection, or replacing anything with a collection, moves the existing
            // item aside first, which requires delete access.
            bool removesExisting = false;
            if (existing != null)
            {
                if (!overwrite)
                {
                    throw new WebDavPreconditionFailedException("Destination already exists and Overwrite header is not set");
                }
                // A document over a document is left in place for CopyItemHere to overwrite, which
                // needs only the write access the method already implies.
                removesExisting = existing is IWebDavStoreCollection || sourceIsCollection;
                if (removesExisting)
                {
                    RequireDeleteAccess(context, "Delete access is required to overwrite an existing collection");
                }
            }

            // Locks are checked after every validation and before anything in the store changes.
            server.EnforceLocks(context, destination.UrlPath, existing is IWebDavStoreCollection);

            IWebDavStoreItem backup = null;
            try
            {
                // Moving the existing item aside runs off the request thread.
                if (existing != null && removesExisting)
                {
                    // backup is set only once the move has succeeded. If MoveAside throws, there
                    // is nothing to restore and the outer handlers map the error.
                    backup = await Task.Run(() => MoveAside(destination.Parent, existing)).ConfigureAwait(false);
                }

                try
                {
                    // The copy runs off the request thread; the backup is only dropped after it has succeeded.
                    await Task.Run(() => destination.Parent.CopyItemHere(source, destination.Name, copyContent)).ConfigureAwait(false);
                }
                catch
                {
                    // Put the previous destination back so a failed overwrite loses nothing.
                    if (backup != null)
                    {
                        // The restore cannot throw, so the original copy failure is what
                        // propagates.
                        RestoreBackup(destination.Parent, destination.Name, backup);
                        backup = null;
                    }
                    throw;
                }

                if (backup != null)
                {
                    // The copy has landed; failing to remove the backup does not fail the request.
                    try
                    {
                        // The backup is deleted only after the copy succeeds. If deletion fails,
                        // the backup stays.
                        destination.Parent.Delete(backup);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (WebDavException)
            {
                // WebDav exceptions from inside, such as 403 or 412 results, keep their own status
                // instead of becoming 500.
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw new WebDavForbiddenException("Access denied");
            }
            catch (ObjectDisposedException)
            {
                throw new WebDavInternalServerException("A required resource was disposed during copy operation");
            }
            catch (Exception ex)
            {
                throw new WebDavInternalServerException("Error during copy operation", ex);
            }

            // 201 when the destination did not exist, 204 when it was replaced.
            WebDavExtensions.SendSimpleResponse(context, existing == null ? HttpStatusCode.Created : HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Puts the previous destination back under its name after a failed
        /// overwrite, removing any partial copy first.  Both steps are best
        /// effort.
        /// </summary>
        private static void RestoreBackup(IWebDavStoreCollection parent, string name, IWebDavStoreItem backup)
        {
            try
            {
                // The partial copy is removed first so the name is free for the backup to move
                // back.
                var partial = parent.GetItemByName(name);
                if (partial != null)
                {
                    parent.Delete(partial);
                }
            }
            catch (Exception) { } // best effort

            try
            {
                parent.MoveItemHere(backup, name);
            }
            catch (Exception) { } // best effort
        }
    }
}
