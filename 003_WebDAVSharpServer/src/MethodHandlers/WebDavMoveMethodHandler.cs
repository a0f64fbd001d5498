using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using WebDAVSharp.Server.Exceptions;
using WebDAVSharp.Server.Stores;
using WebDAVSharp.Server.Adapters;
using WebDAVSharp.Server.Security;

namespace WebDAVSharp.Server.MethodHandlers {
    internal class WebDavMoveMethodHandler : WebDavMethodHandlerBase, IWebDavMethodHandler {
        public IEnumerable<string> Names {
            get { return new[] {"MOVE"}; }
        }

        /// <summary>
        /// Processes a MOVE request.
        /// </summary>
        /// <param name="server">WebDAV Server</param>
        /// <param name="context">Context of the request.</param>
        /// <param name="store">The store.</param>
        public async Task ProcessRequestAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store) {
            try {
                var item = context.Request.Url.GetItem(server, store);

                await MoveItemAsync(server, context, store, item).ConfigureAwait(false);
            } catch (WebDavException webDavException) {
                await WebDavServer.HandleWebDavExceptionAsync(context, webDavException).ConfigureAwait(false);
            } catch (Exception exc) {
                await WebDavServer.HandleWebDavExceptionAsync(context, new WebDavInternalServerException(null, exc)).ConfigureAwait(false);
            }
        }

        private async Task MoveItemAsync(WebDavServer server, IHttpListenerContext context, IWebDavStore store, IWebDavStoreItem sourceWebDavStoreItem) {
            var sourcePath = context.Request.Url.AbsolutePath;
            // RFC 4918: moving the root collection is forbidden - it has no parent to move into.
            if (UrlPathsEqual(sourcePath, "/")) {
                throw new WebDavForbiddenException("The root cannot be moved", null);
            }
            // Resolve the destination with the same store logic used for other lookups.
            var destination = ResolveDestination(store, context);
            // Stored on the per-request state so later handling of this request sees the resolved
            // destination path.
            RequestState.For(context).Destination = destination.UrlPath;

            bool overwrite = GetOverwriteHeader(context.Request);
            bool isCollection = sourceWebDavStoreItem is IWebDavStoreCollection;

            // Work out what (if anything) already exists at the destination.
            IWebDavStoreItem existing;
            try {
                existing = destination.Parent.GetItemByName(destination.Name);
            } catch (UnauthorizedAccessException) {
                throw new WebDavForbiddenException("Access denied", null);
            }

            // A MOVE must not put a resource on top of itself.
            if (UrlPathsEqual(sourcePath, destination.UrlPath) || (existing != null
                && !string.IsNullOrEmpty(sourceWebDavStoreItem.ItemPath)
                && string.Equals(sourceWebDavStoreItem.ItemPath, existing.ItemPath, StringComparison.Ordinal))) {
                throw new WebDavForbiddenException("Cannot move item to itself", null);
            }
            // RFC 4918: a collection cannot be moved into itself or one of its descendants.
            if (isCollection && (UrlPathIsBelow(destination.UrlPath, sourcePath) || UrlPathIsBelow(sourcePath, destination.UrlPath))) {
                throw new WebDavForbiddenException("Cannot move a collection into itself", null);
            }

            if (existing != null) {
                if (!overwrite) {
                    throw new WebDavPreconditionFailedException(null, null);
                }
                // Replacing the destination is a destructive move - it needs delete rights as well as write rights.
                RequireDeleteAccess(context, "Delete access is required to overwrite an existing item");
            }
            // Locks are checked only after the overwrite and delete-right checks pass. With no
            // existing item, the collection flag is false.
            server.EnforceLocks(context, destination.UrlPath, existing is IWebDavStoreCollection);

            // Move the existing destination item aside, rather than deleting it outright: if the move itself then
            // fails, the destination is put back - a failed overwrite leaves the destination exactly as it was.
            IWebDavStoreItem backup = null;
            try {
                if (existing != null) {
                    // MoveAside returns the relocated item, which serves as the backup to restore
                    // or delete later.
                    backup = await Task.Run(() => MoveAside(destination.Parent, existing)).ConfigureAwait(false);
                }

                try {
                    await Task.Run(() => destination.Parent.MoveItemHere(sourceWebDavStoreItem, destination.Name)).ConfigureAwait(false);
                } catch {
                    if (backup != null) {
                        // A failed restore is swallowed so the original move error is rethrown,
                        // not the rollback error.
                        try { destination.Parent.MoveItemHere(backup, destination.Name); } catch (Exception) { /* best-effort rollback */ }
                        backup = null;
                    }
                    throw;
                }

                // The move succeeded - discard the backup now that the destination holds the new resource.
                if (backup != null) {
                    // Runs only when the move succeeded, so a failed delete never fails the
                    // request.
                    try { destination.Parent.Delete(backup); } catch (Exception) { /* the replaced resource can no longer be reached - nothing more to do */ }
                }
            } catch (WebDavException) {
                throw;
            } catch (UnauthorizedAccessException) {
                throw new WebDavForbiddenException("Access denied", null);
            } catch (Exception exc) {
                throw new WebDavInternalServerException(null, exc);
            }

            // 201 when nothing was replaced, 204 when an existing resource was overwritten.
            context.SendSimpleResponse(existing == null ? HttpStatusCode.Created : HttpStatusCode.NoContent);
        }
    }
}
