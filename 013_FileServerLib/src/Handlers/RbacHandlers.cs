/*
 * Serves per-path permission overrides: it lists all of them or one user's, creates or updates
 * one, deletes by id, and resolves a user's effective permission on a path. Set and resolve both
 * pass the path through PathGuard.NormalizeRelative, so stored and queried paths share one form,
 * and a null result is rejected with 400. Storage and resolution rules stay in
 * PathPermissionService; these handlers validate input, set a status code and write a JSON
 * ApiResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// HTTP handlers for Role Based Access Control: manage per-path permission
    /// overrides and resolve a user's effective permission on a path.
    /// </summary>
    public class RbacHandlers
    {
        /// <summary>
        /// Holds the overrides and resolves permissions; its Groups member also supplies group
        /// names for the resolve response.
        /// </summary>
        private readonly PathPermissionService _svc;

        public RbacHandlers(PathPermissionService svc)
        {
            _svc = svc;
        }

        public async Task HandleListAsync(HttpListenerContext context)
        {
            var username = context.Request.QueryString["username"];
            // A missing or whitespace-only username lists every override; otherwise only that
            // user's overrides are listed.
            IEnumerable<PathPermission> items = string.IsNullOrWhiteSpace(username)
                ? _svc.GetAll()
                : _svc.GetForUser(username);

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<PathPermission>>.Ok(items.ToList()));
        }

        /// <summary>
        /// Shared by every request: property names are written in camelCase, and incoming names
        /// match regardless of case, so "Username" and "username" both bind.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _json = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public async Task HandleSetAsync(HttpListenerContext context)
        {
            // A request with no body is rejected before any read is attempted.
            if (!context.Request.HasEntityBody)
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Body required"));
                return;
            }

            SetPathPermissionRequest? req;
            try
            {
                using var reader = new StreamReader(context.Request.OpenBoundedBody());
                var body = await reader.ReadToEndAsync();
                req = System.Text.Json.JsonSerializer.Deserialize<SetPathPermissionRequest>(body, _json);
            }
            catch (RequestRejectedException)
            {
                // This exception is rethrown so it reaches the caller rather than being reported
                // as invalid JSON.
                throw;
            }
            catch
            {
                // Any other read or parse failure becomes 400 "Invalid JSON".
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid JSON"));
                return;
            }

            // A body that is the JSON literal null deserializes to null and is rejected here along
            // with a blank username.
            if (req == null || string.IsNullOrWhiteSpace(req.Username))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("username is required"));
                return;
            }

            // Normalize the path to a canonical relative form before persisting.
            var normalized = PathGuard.NormalizeRelative(req.Path);
            // A null result means the path was refused, and nothing is stored.
            if (normalized == null)
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid path"));
                return;
            }

            // The request is rewritten with the normalized path and trimmed username, so the
            // service stores canonical values.
            req.Path = normalized;
            req.Username = req.Username.Trim();

            PathPermission perm;
            try
            {
                // An ArgumentException from the service becomes 400 with its message; other
                // exceptions propagate.
                perm = _svc.Set(req);
            }
            catch (ArgumentException ex)
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(ex.Message));
                return;
            }

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<PathPermission>.Ok(perm));
        }

        public async Task HandleDeleteAsync(HttpListenerContext context)
        {
            var id = context.Request.QueryString["id"];
            if (string.IsNullOrWhiteSpace(id))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("id required"));
                return;
            }

            var found = _svc.Delete(id);
            // False means no override had that id, so the request gets 404.
            if (!found)
            {
                context.Response.StatusCode = 404;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Override not found"));
                return;
            }

            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Deleted"));
        }

        public async Task HandleResolveAsync(
            HttpListenerContext context, UserManager userManager)
        {
            var username = context.Request.QueryString["username"];
            // With no path parameter, the root "/" is resolved.
            var path = context.Request.QueryString["path"] ?? "/";

            if (string.IsNullOrWhiteSpace(username))
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("username required"));
                return;
            }

            // The user is checked before the path, so an unknown user with a bad path gets 404
            // rather than 400.
            var user = userManager.GetUser(username);
            if (user == null)
            {
                context.Response.StatusCode = 404;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("User not found"));
                return;
            }

            var normalized = PathGuard.NormalizeRelative(path);
            if (normalized == null)
            {
                context.Response.StatusCode = 400;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error("Invalid path"));
                return;
            }

            path = normalized;
            // Resolution uses the normalized path, and the response echoes that form rather than
            // the raw query value.
            var effective = _svc.Resolve(user, path);
            // group_memberships falls back to an empty list when the service has no Groups.
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
            {
                username,
                path,
                base_permissions = user.Permissions.ToString(),
                effective_permissions = effective.ToString(),
                group_memberships = _svc.Groups?.GroupNamesOf(user.Username) ?? new List<string>(),
                flags = Enum.GetValues<FilePermission>()
                    .Where(f => f != FilePermission.None && !f.ToString().Contains(','))
                    .Select(f => new { name = f.ToString(), enabled = effective.HasFlag(f) })
                    .ToList()
            }));
        }
    }
}
