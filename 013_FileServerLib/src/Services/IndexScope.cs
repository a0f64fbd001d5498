namespace FileServerLib.Services;

/// <summary>
/// Shared eligibility rules so the semantic index and the keyword search
/// agree on which files exist.
/// </summary>
internal static class IndexScope
{
    public const string PrivatePrefix = "__private_";

    // Everything that must agree about a file (tree, walked set, groups) uses the same comparer.
    public static System.StringComparer PathComparer => System.StringComparer.FromComparison(PathComparison);

    private static readonly System.StringComparison PathComparison = StorageRouter.PathComparison;

    /// <summary>
    /// The lowercased owner of a "__private_<owner>" first segment, or null when the
    /// path is not private.
    /// </summary>
    public static string PrivateOwner(string relative)
    {
        // Relative paths here start with '/', so anything else, and "/" alone, has no owner.
        if (relative.Length < 2 || relative[0] != System.IO.Path.AltDirectorySeparatorChar) return null;
        int slash = relative.IndexOf(System.IO.Path.AltDirectorySeparatorChar, 1);
        System.ReadOnlySpan<char> first =
            slash < 0 ? relative.AsSpan(1) : relative.AsSpan(1, slash - 1);
        // The first segment must be strictly longer than the prefix: a bare "__private_" folder
        // has no owner and counts as not private.
        if (first.Length <= PrivatePrefix.Length
            || !first.StartsWith(PrivatePrefix.AsSpan(), System.StringComparison.OrdinalIgnoreCase))
            return null;
        // The prefix matches in any case and the owner is lowercased, so "/__Private_Bob/x" yields
        // "bob".
        return first[PrivatePrefix.Length..].ToString().ToLowerInvariant();
    }

    /// <summary>
    /// True when the path sits under ANOTHER user's private folder. An unknown
    /// caller is treated as a non-owner. This is not an authorization check on its own.
    /// </summary>
    public static bool IsForeignPrivate(string relative, FileServerLib.Models.User user)
    {
        string owner = PrivateOwner(relative);
        // The owner is already lowercased, so the username is lowercased too before the ordinal
        // compare. A null user makes every private path foreign.
        return owner != null && (user == null
            || !string.Equals(owner, user.Username.ToLowerInvariant(), System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Joining onto the root must not produce "//". Join("/", "a") is "/a" and Join("/a", "b") is
    /// "/a/b".
    /// </summary>
    public static string Join(string parent, string name)
        => parent == System.IO.Path.AltDirectorySeparatorChar.ToString()
            ? System.IO.Path.AltDirectorySeparatorChar + name
            : parent + System.IO.Path.AltDirectorySeparatorChar + name;

    public static string ParentOf(string relative)
    {
        int slash = relative.LastIndexOf(System.IO.Path.AltDirectorySeparatorChar);
        // A slash at index 0 or no slash at all gives the root. ParentOf("/a") is "/" and
        // ParentOf("/a/b") is "/a".
        return slash > 0 ? relative[..slash] : System.IO.Path.AltDirectorySeparatorChar.ToString();
    }

    public static bool IsUnder(string relative, string prefix)
    {
        if (prefix == System.IO.Path.AltDirectorySeparatorChar.ToString()) return true;
        if (relative.Length < prefix.Length || !relative.StartsWith(prefix, PathComparison))
            return false;
        // The separator check keeps "/ab" from counting as under "/a". An equal path counts as
        // under its own prefix.
        return relative.Length == prefix.Length || relative[prefix.Length] == System.IO.Path.AltDirectorySeparatorChar;
    }

    /// <summary>
    /// Leading-dot directories and node_modules are excluded from indexing.
    /// </summary>
    public static bool IsSkippedDirectoryName(string name)
        => name.Length > 0 && (name[0] == '.'
            || name.Equals("node_modules", System.StringComparison.OrdinalIgnoreCase));

    public static bool IsSkippedFileName(string name)
        => name.StartsWith(".fsupload_", System.StringComparison.OrdinalIgnoreCase)
           || name.StartsWith(".fsvault", System.StringComparison.OrdinalIgnoreCase)
           || name.Equals(".users.key", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every ancestor directory is screened through the same rule EnumerateFiles uses
    /// to prune, and the last segment through the file rule. The namespace root is
    /// never eligible.
    /// </summary>
    public static bool IsEligiblePath(string relative)
    {
        if (string.IsNullOrEmpty(relative) || relative == "/") return false;
        if (PathGuard.IsReserved(relative)) return false;
        string[] segments = relative.Split(System.IO.Path.AltDirectorySeparatorChar,
            System.StringSplitOptions.RemoveEmptyEntries);
        // The last segment is left out here because it is screened by the file rule below.
        for (int i = 0; i < segments.Length - 1; i++)
            if (IsSkippedDirectoryName(segments[i])) return false;
        // Paths made only of slashes, such as "//", split to nothing and are not eligible.
        return segments.Length > 0 && !IsSkippedFileName(segments[^1]);
    }

    /// <summary>
    /// Delegates to the filesystem service's physical test so every subtree guard
    /// shares one definition.
    /// </summary>
    public static bool IsInsideVault(string fullPath, System.Collections.Generic.IReadOnlyList<string> roots)
        => FileSystemService.IsInsideVaultPhysical(fullPath, roots);

    /// <summary>
    /// Resolves a logical path to a physical file across all mounted roots and
    /// reports ONLY a regular file; directory-only consumers use ResolveDirectory instead.
    /// </summary>
    public static string ResolveFile(System.Collections.Generic.IReadOnlyList<string> roots, string relative)
    {
        // Roots are tried in order, so the first root holding a regular file wins.
        foreach (string root in roots)
        {
            string full = PathGuard.ResolveUnderRoot(root, relative);
            if (full != null && System.IO.File.Exists(full)) return full;
        }
        return null;
    }

    /// <summary>
    /// Resolves a logical path to a physical directory across all mounted roots.
    /// A same-named FILE in an earlier root must not shadow the
    /// directory in a later root, so the existence test is the directory itself.
    /// </summary>
    public static string ResolveDirectory(System.Collections.Generic.IReadOnlyList<string> roots, string relative)
    {
        foreach (string root in roots)
        {
            string full = PathGuard.ResolveUnderRoot(root, relative);
            if (full != null && System.IO.Directory.Exists(full)) return full;
        }
        return null;
    }

    /// <summary>
    /// One file yielded by EnumerateFiles, which walks the roots directory by
    /// directory with an explicit stack.
    /// </summary>
    public readonly record struct WalkedFile(string Relative, string FullPath, long Size, long MtimeTicks);

    /// <summary>
    /// This is a lazy iterator. Nothing is walked until it is enumerated, and cancellation surfaces
    /// as an exception from MoveNext.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<WalkedFile> EnumerateFiles(
        System.Collections.Generic.IReadOnlyList<string> roots, string baseRelative, bool recursive,
        int maxDepth, System.Func<string, bool> skipDirectory, System.Threading.CancellationToken cancellationToken)
    {
        // Seen paths only exist to resolve root overlaps; a single-root
        // walk does not allocate them.
        var seen = roots.Count > 1 ? new System.Collections.Generic.HashSet<string>(PathComparer) : null;

        // Linked directories are followed at most once per resolved target;
        // dangling links are skipped.
        var visitedLinks = new System.Collections.Generic.HashSet<string>(PathComparer);
        // Recursion is done by hand with the stack so every subdirectory passes the pruning rules
        // below. Entries marked System are skipped.
        var options = new System.IO.EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = System.IO.FileAttributes.System
        };
        foreach (string root in roots)
        {
            string start = PathGuard.ResolveUnderRoot(root, baseRelative);
            if (start == null || !System.IO.Directory.Exists(start)) continue;
            var stack = new System.Collections.Generic.Stack<(string Physical, string Rel, int Depth)>();
            stack.Push((start, baseRelative, 0));
            while (stack.Count > 0)
            {
                // Cancellation is checked once per directory taken from the stack, not once per
                // file.
                cancellationToken.ThrowIfCancellationRequested();
                var (physical, rel, depth) = stack.Pop();
                // A directory holding a ".fsvault" marker is not walked.
                if (System.IO.File.Exists(System.IO.Path.Combine(physical, ".fsvault"))) continue;
                System.Collections.Generic.IEnumerator<System.IO.FileSystemInfo> items;
                // A directory that cannot be opened is skipped, and the walk carries on with the
                // rest of the stack.
                try { items = new System.IO.DirectoryInfo(physical).EnumerateFileSystemInfos("*", options).GetEnumerator(); }
                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { continue; }

                using (items)
                while (true)
                {
                    System.IO.FileSystemInfo item;
                    try
                    {
                        // MoveNext can fail partway through a listing. Breaking out keeps the
                        // files already yielded and drops the rest of that directory only.
                        if (!items.MoveNext()) break;
                        item = items.Current;
                    }
                    catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { break; }

                    string name = item.Name;
                    string childRel = Join(rel, name);
                    if (item is System.IO.DirectoryInfo childDir)
                    {
                        // The base directory is depth 0. With maxDepth 0 only its direct files are
                        // yielded.
                        if (!recursive || depth >= maxDepth || IsSkippedDirectoryName(name)) continue;
                        if (PathGuard.IsReserved(childRel)) continue;
                        if (skipDirectory != null && skipDirectory(childRel)) continue;
                        if ((childDir.Attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                        {
                            string target = null;
                            // Any failure to resolve the link is treated like a dangling link.
                            try { target = childDir.ResolveLinkTarget(returnFinalTarget: true)?.FullName; }
                            catch { }
                            if (target == null) continue;
                            // The trailing separator is trimmed so "x" and "x/" count as one
                            // target. This set is shared across all roots.
                            if (!visitedLinks.Add(System.IO.Path.TrimEndingDirectorySeparator(target))) continue;
                        }
                        // The link's own path is pushed, not its target, so files under it keep
                        // the link's logical path.
                        stack.Push((childDir.FullName, childRel, depth + 1));
                    }
                    else if (item is System.IO.FileInfo file)
                    {
                        if (IsSkippedFileName(name) || PathGuard.IsReserved(childRel)) continue;
                        // Across overlapping roots, the first root to yield a relative path keeps
                        // it.
                        if (seen != null && !seen.Add(childRel)) continue;
                        // A file that vanished (or hit a permission hole) between the parent's listing and the per-file stat must cost only itself, not its siblings.
                        long size; long mtime;
                        try { size = file.Length; mtime = file.LastWriteTimeUtc.Ticks; }
                        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { continue; }
                        yield return new WalkedFile(childRel, file.FullName, size, mtime);
                    }
                }
            }
        }
    }
}
