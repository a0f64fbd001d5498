using System;
using System.Collections.Generic;
using System.IO;

namespace FileServerLib.Services;

/// <summary>
/// Normalizes the virtual paths clients send ("/a/b", root "/") and keeps them away from the
/// server's own data folders under the storage root.
/// </summary>
public static class PathGuard
{
    // Backend data kept next to the user files; never served or written through the API.
    private static readonly HashSet<string> ReservedSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fsdata", ".mobile_assets", ".fsvault", ".recycle", ".versions", ".thumbnails", ".shared_zips"
    };

    private static readonly StringComparison Comparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Returns the canonical form "/a/b" ("/" for the root), or null when the path climbs out
    /// with "..", names "." segments only in a way that cannot be resolved, or holds control characters.
    /// </summary>
    public static string? NormalizeRelative(string? path)
    {
        if (path == null) return null;
        var parts = new List<string>();
        foreach (var raw in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = raw;
            if (segment == ".") continue;
            if (segment == "..") return null;
            foreach (var c in segment)
            {
                if (char.IsControl(c)) return null;
            }
            if (segment.Trim().Length == 0) return null;
            parts.Add(segment);
        }
        return "/" + string.Join('/', parts);
    }

    /// <summary>
    /// True for the server's data folders: any dot-prefixed name at the top level and the
    /// recycle, version, thumbnail and vault folders at any depth.
    /// </summary>
    public static bool IsReserved(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return false;
        if (segments[0].StartsWith('.')) return true;
        foreach (var segment in segments)
        {
            if (ReservedSegments.Contains(segment)) return true;
        }
        return false;
    }

    /// <summary>True for a single file or folder name that cannot leave its folder.</summary>
    public static bool IsSafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255) return false;
        if (name == "." || name == "..") return false;
        if (name != name.Trim()) return false;
        foreach (var c in name)
        {
            if (c == '/' || c == '\\' || char.IsControl(c)) return false;
        }
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>Joins a virtual folder and a child name; null when the result is not a valid path.</summary>
    public static string? Combine(string folder, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\')) return null;
        return NormalizeRelative((folder ?? "/").TrimEnd('/') + "/" + name);
    }

    /// <summary>Maps a virtual path under <paramref name="root"/>; null when it would leave the root.</summary>
    public static string? ResolveUnderRoot(string root, string? relative)
    {
        var normalized = NormalizeRelative(relative);
        if (normalized == null) return null;
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(fullRoot, normalized.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        return IsWithin(full, fullRoot) ? full : null;
    }

    /// <summary>True when <paramref name="fullPath"/> is <paramref name="root"/> or lies below it.</summary>
    public static bool IsWithin(string fullPath, string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return full.Equals(baseDir, Comparison)
            || full.StartsWith(baseDir + Path.DirectorySeparatorChar, Comparison);
    }
}
