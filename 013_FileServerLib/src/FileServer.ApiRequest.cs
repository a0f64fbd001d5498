/*
 * Dispatches one API request through a fixed chain of checks before its handler runs. It gathers
 * every path query parameter the request carries, stores the first one as the current permission
 * path and records the caller as the file-handler actor. It then resolves the route and applies,
 * in order, rate limiting, the cross-site check, the permission checks and the optional
 * data-safety gate. The caller's access is bound with RequestAccess.Begin, each resource path is
 * checked, the handler runs, and RequestAccess.End always releases the binding.
 */
using System.Collections.Generic;
using System.Net;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Http;
using System.Linq;
using System.Threading.Tasks;

namespace FileServerLib;

public partial class FileServer : IDisposable
{
    private async Task HandleApiRequestAsync(HttpListenerContext context, string requestId)
    {
        var request = context.Request;
        var response = context.Response;
        // A request with no Url becomes an empty path and still goes through route resolution.
        var path = request.Url?.AbsolutePath ?? "";
        var localApiPath = NormalizeLocalApiPath(path);

        // Resolve the resource path up front so authorization works for every
        // path-scoped API endpoint, not just the file-management ones.
        var currentUser = _requestUsers.GetValueOrDefault(requestId);
        // Keeps every non-empty value in PathQueryKeys order. If two keys are supplied, both
        // values are checked in the loop below, but only the first becomes the permission path.
        var resourcePaths = PathQueryKeys
            .Select(key => GetOptionalQueryParameter(request, key))
            .Where(value => !string.IsNullOrEmpty(value))
            .Select(value => value!)
            .ToList();

        // Stays null when the request names no path.
        _currentPermissionPath.Value = resourcePaths.FirstOrDefault();
        // Null for a request without a resolved user.
        _fileHandlers.SetRequestActor(currentUser?.Username);

        var routeMatch = _localApiRoutes.Resolve(request.HttpMethod, localApiPath);
        switch (routeMatch.Kind)
        {
            case RouteMatchKind.MethodNotAllowed:
                response.StatusCode = 405;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Method not allowed"));
                return;
            case RouteMatchKind.Found:
                var route = routeMatch.Route;
                if (!IsLocalApiRoute(path))
                {
                    // Compares the raw path, not localApiPath, ignoring case.
                    var isUploadEndpoint = path.Equals("/api/upload/resumable", StringComparison.OrdinalIgnoreCase);
                    var limit = isUploadEndpoint
                        ? _config.UploadChunkRateLimitPerMinute
                        : _config.ApiRateLimitPerMinute;
                    // Resumable upload chunks get their own bucket and limit, so they are counted
                    // apart from general API calls.
                    var bucket = isUploadEndpoint ? "upload-chunks" : "api";

                    if (IsRateLimited(request, bucket, limit, out var retryAfter))
                    {
                        response.StatusCode = 429;
                        // Tells the client how long to wait, using the value IsRateLimited
                        // returned.
                        response.Headers["Retry-After"] = retryAfter.ToString();
                        await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Too many requests. Please try again shortly."));
                        return;
                    }
                }

                // Runs before any permission check, so a blocked request gets 403 whatever the
                // caller's rights.
                if (IsBlockedCrossSiteRequest(request, route.RequiredPermission))
                {
                    response.StatusCode = 403;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Cross-site request blocked"));
                    return;
                }

                // Admin routes need an admin user even when they carry paths; a request without a
                // user is refused. Non-admin routes that carry paths skip the blanket check below
                // and are checked per path in the loop instead.
                if (route.RequiredPermission == FilePermission.Admin)
                {
                    if (currentUser == null || !currentUser.HasPermission(FilePermission.Admin))
                    {
                        response.StatusCode = 403;
                        await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Insufficient permissions"));
                        return;
                    }
                }
                else if (route.RequiredPermission.HasValue && resourcePaths.Count == 0
                    && !HasPermission(currentUser, route.RequiredPermission.Value))
                {
                    // Endpoints with no path argument demand the blanket user
                    // permission outright.
                    response.StatusCode = 403;
                    await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("Insufficient permissions"));
                    return;
                }

                // Encryption / 2FA / per-path role gate, outside the
                // route-permission try so a denial doesn't get mislabelled as a
                // handler failure.
                if (_dataSafety != null && await _dataSafety.GateAsync(context, route, currentUser))
                    return;

                // Bind the caller's identity + required permission for the
                // duration of this request.
                RequestAccess.Begin(currentUser,
                    route.RequiredPermission == FilePermission.Admin ? null : route.RequiredPermission,
                    _pathPermissionService);
                // The finally makes End run even if Require or the handler throws.
                try
                {
                    // Admin routes skip the per-path checks, which matches the null permission
                    // given to Begin.
                    if (route.RequiredPermission != FilePermission.Admin)
                    {
                        // File content streaming may read from the recycle bin.
                        var recycledContentMode = localApiPath.Equals("/api/file/content", StringComparison.OrdinalIgnoreCase);
                        foreach (var resourcePath in resourcePaths)
                        {
                            // For example, "/.recycle/a.txt" on /api/file/content gives true. The
                            // same path on any other endpoint gives false, as does a path
                            // NormalizeRelative turns into null.
                            var allow = recycledContentMode
                                && PathGuard.NormalizeRelative(resourcePath) is { } normalizedContentSource
                                && normalizedContentSource.StartsWith("/.recycle/", StringComparison.OrdinalIgnoreCase);
                            RequestAccess.Require(resourcePath, allowInternalRecycledPath: allow);
                        }
                    }
                    // Reached only after every Require call has returned.
                    await route.Handler(context, currentUser);
                }
                finally
                {
                    RequestAccess.End();
                }
                return;
            // Any other match kind answers 404.
            default:
                response.StatusCode = 404;
                await HttpHelpers.SendJsonAsync(response, ApiResponse.Error("API endpoint not found"));
                return;
        }
    }
}
