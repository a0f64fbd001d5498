using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Http;

/// <summary>
/// The caller and the permission the matched route needs, for the length of one API request.
/// Handlers pass every path they touch through <see cref="Require"/>.
/// </summary>
public static class RequestAccess
{
    private sealed class Scope
    {
        public User? User;
        public FilePermission? Permission;
        public PathPermissionService? Rbac;
    }

    private static readonly AsyncLocal<Scope?> Current = new();

    public static User? CurrentUser => Current.Value?.User;

    public static void Begin(User? user, FilePermission? requiredPermission, PathPermissionService rbac)
    {
        Current.Value = new Scope { User = user, Permission = requiredPermission, Rbac = rbac };
    }

    public static void End()
    {
        Current.Value = null;
    }

    /// <summary>
    /// Returns the canonical form of <paramref name="path"/> when the caller may use it with
    /// <paramref name="permission"/> (default: the route's permission); otherwise throws a
    /// <see cref="RequestRejectedException"/> with 400 or 403.
    /// </summary>
    public static string Require(string? path, FilePermission? permission = null, bool allowInternalRecycledPath = false)
    {
        var normalized = PathGuard.NormalizeRelative(path)
            ?? throw new RequestRejectedException(400, "Invalid path");
        var recycled = allowInternalRecycledPath && normalized.StartsWith("/.recycle/", StringComparison.OrdinalIgnoreCase);
        if (PathGuard.IsReserved(normalized) && !recycled)
            throw new RequestRejectedException(403, "Access denied");

        var scope = Current.Value;
        if (scope == null) return normalized;
        var needed = permission ?? scope.Permission;
        if (needed == null || needed == FilePermission.None) return normalized;
        var user = scope.User ?? throw new RequestRejectedException(401, "Authentication required");
        if (!recycled && !user.CanAccessPath(normalized))
            throw new RequestRejectedException(403, "Access denied: path is outside your allowed directory");
        var granted = scope.Rbac != null ? scope.Rbac.Resolve(user, normalized) : user.Permissions;
        if ((granted & needed.Value) != needed.Value)
            throw new RequestRejectedException(403, "Insufficient permissions");
        return normalized;
    }

    /// <summary>
    /// True when <see cref="Require"/> lets the caller view <paramref name="path"/>; listings, searches
    /// and scans use it to leave out what the caller may not see instead of failing the request.
    /// </summary>
    public static bool CanView(string path)
    {
        try
        {
            Require(path, FilePermission.View);
            return true;
        }
        catch (RequestRejectedException)
        {
            return false;
        }
    }

    /// <summary>Checks a bare file name (no folders) and returns it.</summary>
    public static string RequireName(string? fileName)
    {
        if (!PathGuard.IsSafeFileName(fileName))
            throw new RequestRejectedException(400, "Invalid file name");
        return fileName!;
    }
}
