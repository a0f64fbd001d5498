/*
 * HTTP handlers for smart collections: listing, creating, deleting and running a collection's
 * query, each taking the caller from RequestAccess and delegating storage and matching to
 * SmartCollectionService. Delete and query look the collection up by id and check
 * SmartCollectionService.CanSee before acting. Creation reads a size-capped JSON body and records
 * the caller as owner. A query walks the file tree from the caller's root on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using static FileServerLib.Http.HttpHelpers;

namespace FileServerLib.Handlers
{
    public class CollectionHandlers
    {
        private readonly SmartCollectionService _svc;
        /// <summary>
        /// Byte cap handed to OpenBoundedBody when reading a create request, so a body can be at
        /// most 64 KiB.
        /// </summary>
        private const long MaxCreateBodyBytes = 65536L;

        /// <summary>
        /// Case-insensitive matching lets both "name" and "Name" in the JSON bind to the Name
        /// property.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public CollectionHandlers(SmartCollectionService svc)
        {
            _svc = svc;
        }

        public async Task HandleListAsync(HttpListenerContext context)
        {
            var all = _svc.GetVisibleTo(RequestAccess.CurrentUser);
            await SendJsonAsync(context.Response, ApiResponse<List<SmartCollection>>.Ok(all));
        }

        public async Task HandleCreateAsync(HttpListenerContext context)
        {
            // A request with no entity body gets a 400 before any reading or parsing.
            if (!context.Request.HasEntityBody)
            {
                context.Response.StatusCode = 400;
                await SendJsonAsync(context.Response, ApiResponse.Error("Request body required"));
                return;
            }

            CreateCollectionRequest? req;
            try
            {
                using var reader = new StreamReader(OpenBoundedBody(context.Request, MaxCreateBodyBytes));
                var body = await reader.ReadToEndAsync();
                req = JsonSerializer.Deserialize<CreateCollectionRequest>(body, _json);
            }
            catch (RequestRejectedException)
            {
                // Rethrown so it reaches this handler's caller; without this clause the catch-all
                // below would turn it into an "Invalid JSON" 400.
                throw;
            }
            catch
            {
                context.Response.StatusCode = 400;
                await SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
                return;
            }

            // Deserialize yields null for a body of literal JSON null, and a name of only spaces
            // counts as missing.
            if (req == null || string.IsNullOrWhiteSpace(req.Name))
            {
                context.Response.StatusCode = 400;
                await SendJsonAsync(context.Response, ApiResponse.Error("Name is required"));
                return;
            }

            var user = RequestAccess.CurrentUser;
            // No user, or a username equal to "anonymous" in any casing (for example "Anonymous"),
            // gives a collection with a null owner.
            var ownerId = user == null || user.Username.Equals("anonymous", StringComparison.OrdinalIgnoreCase) ? null : user.Username;
            var created = _svc.Create(req, ownerId);

            context.Response.StatusCode = 201;
            await SendJsonAsync(context.Response, ApiResponse<SmartCollection>.Ok(created));
        }

        public async Task HandleDeleteAsync(HttpListenerContext context)
        {
            var id = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(id))
            {
                context.Response.StatusCode = 400;
                await SendJsonAsync(context.Response, ApiResponse.Error("id parameter required"));
                return;
            }

            var col = _svc.GetById(id);
            // A collection the caller cannot see gets the same 404 as one that does not exist, so
            // the answer does not show whether the id is in use.
            if (col == null || !SmartCollectionService.CanSee(col, RequestAccess.CurrentUser))
            {
                context.Response.StatusCode = 404;
                await SendJsonAsync(context.Response, ApiResponse.Error("Collection not found"));
                return;
            }

            // Delete can still report failure after the lookup succeeded; that case is answered
            // with the same 404.
            var ok = _svc.Delete(id);
            if (!ok)
            {
                context.Response.StatusCode = 404;
                await SendJsonAsync(context.Response, ApiResponse.Error("Collection not found"));
                return;
            }
            await SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
        }

        public async Task HandleQueryAsync(HttpListenerContext context)
        {
            var id = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(id))
            {
                context.Response.StatusCode = 400;
                await SendJsonAsync(context.Response, ApiResponse.Error("id parameter required"));
                return;
            }

            var viewer = RequestAccess.CurrentUser;
            var col = _svc.GetById(id);
            if (col == null || !SmartCollectionService.CanSee(col, viewer))
            {
                context.Response.StatusCode = 404;
                await SendJsonAsync(context.Response, ApiResponse.Error("Collection not found"));
                return;
            }

            // A viewer with a null or empty RootPath, or no viewer at all, starts the walk at "/".
            var startPath = string.IsNullOrEmpty(viewer?.RootPath) ? "/" : viewer!.RootPath;
            // The query walks the tree, so it runs off the request thread.
            // Collection queries soft-skip paths the caller may not view rather
            // than failing the whole request — the result set just omits them.
            var matches = await Task.Run(() => _svc.Query(col, RequestAccess.CanView, startPath));
            await SendJsonAsync(context.Response, ApiResponse<List<FileItem>>.Ok(matches));
        }
    }
}
