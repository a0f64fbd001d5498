/*
 * Keeps per-user and per-group path rules in two JSON files under .fsdata in the root directory,
 * and resolves a user's effective FilePermission on a path. Changes are read-modify-write under
 * one per-instance lock. The public readers GetAll and GetGroupPermissions turn read or parse
 * errors into an empty list, while ReadStore, used by writes, lets them propagate. Resolve merges
 * the user's rules with their groups' rules, picks the deepest matching rule, applies its allow
 * and deny flags to the base permissions, then adds any Shared grants. Shared and Groups are
 * optional; when either is null its source is skipped.
 */
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class PathPermissionService
{
    private readonly string _storePath;
    /// <summary>
    /// Names are written in camelCase and matched case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// One lock guards both files, but only serializes calls on this instance.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _groupStorePath;

    /// <summary>User-to-user grants; their flags are added on the paths they cover.</summary>
    public SharedAccessService? Shared { get; set; }

    /// <summary>Group memberships; the rules of a user's groups apply like the user's own.</summary>
    public GroupService? Groups { get; set; }

    public PathPermissionService(string rootDirectory)
    {
        _storePath = Path.Combine(rootDirectory, ".fsdata", "path-permissions.json");
        _groupStorePath = Path.Combine(rootDirectory, ".fsdata", "group-path-permissions.json");
        // Creating the folder up front lets later writes succeed on a fresh root.
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
    }

    public List<PathPermission> GetAll()
    {
        lock (_lock)
        {
            if (!File.Exists(_storePath)) return [];
            try
            {
                var json = File.ReadAllText(_storePath);
                return JsonSerializer.Deserialize<List<PathPermission>>(json, _json) ?? [];
            }
            catch { return []; }
        }
    }

    /// <summary>
    /// Re-reads the whole store on each call and matches the name ignoring case. The returned list
    /// is new, so callers may add to it.
    /// </summary>
    public List<PathPermission> GetForUser(string username) =>
        GetAll().Where(p => p.Username.Equals(username, StringComparison.OrdinalIgnoreCase)).ToList();

    public PathPermission Set(SetPathPermissionRequest req)
    {
        lock (_lock)
        {
            var all = ReadStore<PathPermission>(_storePath);
            // Paths compare after normalizing and ignoring case. For example, "docs" and "/Docs/"
            // both become a form that hits the same rule.
            var existing = all.Find(p =>
                p.Username.Equals(req.Username, StringComparison.OrdinalIgnoreCase) &&
                p.Path.Equals(NormalizePath(req.Path), StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                existing.Allow = req.Allow;
                existing.Deny = req.Deny;
                // An updated rule keeps its Id and Username; only the flags and the timestamp
                // change.
                existing.CreatedUtc = DateTime.UtcNow;
                Save(all);
                return existing;
            }

            var perm = new PathPermission
            {
                Username = req.Username.Trim(),
                Path = NormalizePath(req.Path),
                Allow = req.Allow,
                Deny = req.Deny
            };
            all.Add(perm);
            Save(all);
            return perm;
        }
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            var all = ReadStore<PathPermission>(_storePath);
            var idx = all.FindIndex(p => p.Id == id);
            if (idx < 0) return false;
            all.RemoveAt(idx);
            Save(all);
            return true;
        }
    }

    /// <summary>
    /// Resolve effective permission for a user on a given relative path.
    /// Checks most-specific path first, falls back to user's base permissions.
    /// </summary>
    public FilePermission Resolve(User user, string relativePath)
    {
        var perms = GetForUser(user.Username);
        // Group rules join the user's own rules; a user rule wins over a group rule of the same depth.
        if (Groups?.GroupIdsOf(user.Username) is { Count: > 0 } groupIds)
        {
            // Group rules are copied as user rules and appended after the user's own. Because the
            // depth test below uses a strict comparison, the earlier user rule wins a tie.
            perms.AddRange(GetGroupPermissions(null).Where(g => groupIds.Contains(g.GroupId))
                .Select(g => new PathPermission { Id = g.Id, Username = user.Username, Path = g.Path, Allow = g.Allow, Deny = g.Deny }));
        }
        // Computed before any early return so that all three exits add the shared grants. A path
        // that does not normalize falls back to the root.
        var shared = Shared?.Resolve(user, PathGuard.NormalizeRelative(relativePath) ?? "/");
        if (perms.Count == 0) return user.Permissions | (shared ?? FilePermission.None);

        var normalized = NormalizePath(relativePath);

        // Find the most specific matching rule
        PathPermission? best = null;
        var bestLen = -1;

        foreach (var p in perms)
        {
            // Trailing slashes are dropped, so the root rule becomes empty and matches every
            // normalized path through the prefix test.
            var rule = p.Path.TrimEnd('/');
            // Appending "/" keeps a "/doc" rule from matching "/docs".
            if (normalized.Equals(rule, StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith(rule + "/", StringComparison.OrdinalIgnoreCase) ||
                rule == "/")
            {
                // For example, "" splits into 1 part, "/docs" into 2, and "/docs/a" into 3.
                var depth = rule.Split('/').Length; // more segments = more specific
                if (depth > bestLen) { bestLen = depth; best = p; }
            }
        }

        if (best == null) return user.Permissions | (shared ?? FilePermission.None);

        // Apply: allow adds bits, deny removes bits
        var result = user.Permissions | best.Allow;
        result = result & ~best.Deny;
        return result | (shared ?? FilePermission.None);
    }

    /// <summary>Group rules, all of them when <paramref name="groupId"/> is null.</summary>
    public List<GroupPathPermission> GetGroupPermissions(string? groupId)
    {
        lock (_lock)
        {
            List<GroupPathPermission> all;
            try
            {
                all = File.Exists(_groupStorePath)
                    ? JsonSerializer.Deserialize<List<GroupPathPermission>>(File.ReadAllText(_groupStorePath), _json) ?? []
                    : [];
            }
            catch { all = []; }
            // Group ids compare case-sensitively, unlike usernames and paths.
            return groupId == null ? all : all.Where(g => g.GroupId == groupId).ToList();
        }
    }

    public GroupPathPermission SetGroupPermission(SetGroupPathPermissionRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.GroupId)) throw new ArgumentException("groupId is required");
        // Group existence is checked only when Groups is set; otherwise any non-blank id is
        // stored.
        if (Groups != null && Groups.Get(req.GroupId) == null) throw new ArgumentException("Group not found");
        lock (_lock)
        {
            var all = ReadStore<GroupPathPermission>(_groupStorePath);
            // A null path means the root.
            var path = NormalizePath(req.Path ?? "/");
            var rule = all.Find(p => p.GroupId == req.GroupId && p.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (rule == null)
            {
                rule = new GroupPathPermission { GroupId = req.GroupId, Path = path };
                all.Add(rule);
            }
            rule.Allow = req.Allow;
            rule.Deny = req.Deny;
            rule.CreatedUtc = DateTime.UtcNow;
            File.WriteAllText(_groupStorePath, JsonSerializer.Serialize(all, _json));
            return rule;
        }
    }

    public bool DeleteGroupPermission(string id)
    {
        lock (_lock)
        {
            var all = ReadStore<GroupPathPermission>(_groupStorePath);
            if (all.RemoveAll(p => p.Id == id) == 0) return false;
            File.WriteAllText(_groupStorePath, JsonSerializer.Serialize(all, _json));
            return true;
        }
    }

    /// <summary>
    /// Trims spaces, adds a leading slash and drops trailing slashes unless the path is just "/".
    /// For example, " docs/ " gives "/docs" and "" gives "/".
    /// </summary>
    private static string NormalizePath(string path)
    {
        path = path.Trim();
        if (!path.StartsWith('/')) path = "/" + path;
        if (path.Length > 1) path = path.TrimEnd('/');
        return path;
    }

    // Read errors propagate here, so a write never replaces a store that could not be read.
    private static List<T> ReadStore<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), _json) ?? [] : [];

    /// <summary>
    /// Overwrites the whole user store with the given list. Callers hold the lock.
    /// </summary>
    private void Save(List<PathPermission> perms)
    {
        File.WriteAllText(_storePath, JsonSerializer.Serialize(perms, _json));
    }
}
