using System.Text.Json;

namespace FileServerLib.Services;

public class UserGroupMember
{
    public string Username { get; set; } = string.Empty;
    /// <summary>Who added the member: "admin", "invite" or "oidc" (memberships the OIDC sync manages).</summary>
    public string Source { get; set; } = "admin";
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

public class UserGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public List<UserGroupMember> Members { get; set; } = new();
}

/// <summary>
/// User groups (<c>.fsdata/groups.json</c>). Group path rules live in PathPermissionService; groups
/// only hold names and members.
/// </summary>
public class GroupService
{
    private const int MaxNameLength = 64;
    private const int MaxDescriptionLength = 500;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _storePath;
    private readonly object _lock = new();
    private List<UserGroup> _groups;

    public event Action<string>? LogMessage;

    public GroupService(string rootDirectory)
    {
        _storePath = Path.Combine(rootDirectory, ".fsdata", "groups.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        _groups = AtomicFile.ReadJson<List<UserGroup>>(_storePath, Json) ?? new();
    }

    private static UserGroup Copy(UserGroup g) => new()
    {
        Id = g.Id,
        Name = g.Name,
        Description = g.Description,
        CreatedUtc = g.CreatedUtc,
        CreatedBy = g.CreatedBy,
        Members = g.Members.Select(m => new UserGroupMember { Username = m.Username, Source = m.Source, AddedUtc = m.AddedUtc }).ToList()
    };

    private void Save() => AtomicFile.WriteJson(_storePath, _groups, Json);

    public List<UserGroup> List()
    {
        lock (_lock) return _groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(Copy).ToList();
    }

    public UserGroup? Get(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (_lock) return _groups.FirstOrDefault(g => g.Id == id) is { } g ? Copy(g) : null;
    }

    public UserGroup? FindByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        lock (_lock) return _groups.FirstOrDefault(g => g.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } g ? Copy(g) : null;
    }

    private static string CleanName(string? name)
    {
        var n = name?.Trim() ?? string.Empty;
        if (n.Length == 0) throw new ArgumentException("Group name is required");
        if (n.Length > MaxNameLength) throw new ArgumentException($"Group name must be at most {MaxNameLength} characters");
        if (n.Any(char.IsControl)) throw new ArgumentException("Group name contains invalid characters");
        return n;
    }

    private static string? CleanDescription(string? description)
    {
        var d = description?.Trim();
        if (string.IsNullOrEmpty(d)) return null;
        return d.Length > MaxDescriptionLength ? d[..MaxDescriptionLength] : d;
    }

    public UserGroup Create(string? name, string? description, string? createdBy)
    {
        var clean = CleanName(name);
        lock (_lock)
        {
            if (_groups.Any(g => g.Name.Equals(clean, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A group named '{clean}' already exists");
            var group = new UserGroup { Name = clean, Description = CleanDescription(description), CreatedBy = createdBy };
            _groups.Add(group);
            Save();
            LogMessage?.Invoke($"[Groups] Created group '{clean}'");
            return Copy(group);
        }
    }

    /// <summary>Null when the group does not exist. A null name keeps the old one; the description changes only when <paramref name="descriptionSet"/>.</summary>
    public UserGroup? Update(string id, string? name, string? description, bool descriptionSet)
    {
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == id);
            if (group == null) return null;
            if (name != null)
            {
                var clean = CleanName(name);
                if (_groups.Any(g => g.Id != id && g.Name.Equals(clean, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A group named '{clean}' already exists");
                group.Name = clean;
            }
            if (descriptionSet) group.Description = CleanDescription(description);
            Save();
            return Copy(group);
        }
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            if (_groups.RemoveAll(g => g.Id == id) == 0) return false;
            Save();
            return true;
        }
    }

    public bool AddMember(string groupId, string username, string source)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username is required");
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            if (group == null || group.Members.Any(m => m.Username.Equals(username, StringComparison.OrdinalIgnoreCase))) return false;
            group.Members.Add(new UserGroupMember { Username = username.Trim(), Source = source });
            Save();
            return true;
        }
    }

    public bool RemoveMember(string groupId, string username)
    {
        lock (_lock)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            if (group == null || group.Members.RemoveAll(m => m.Username.Equals(username, StringComparison.OrdinalIgnoreCase)) == 0) return false;
            Save();
            return true;
        }
    }

    public List<string> GroupNamesOf(string username)
    {
        lock (_lock)
        {
            return _groups.Where(g => g.Members.Any(m => m.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                .Select(g => g.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Ids of the groups a user belongs to.</summary>
    public List<string> GroupIdsOf(string username)
    {
        lock (_lock)
        {
            return _groups.Where(g => g.Members.Any(m => m.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                .Select(g => g.Id).ToList();
        }
    }

    /// <summary>
    /// For groups named in <paramref name="managed"/>: adds the user to those in <paramref name="granted"/>
    /// and removes memberships the sync itself made ("oidc") from the rest. Missing groups are skipped;
    /// memberships an admin added stay.
    /// </summary>
    public void SyncManagedMemberships(string username, List<string> granted, List<string> managed)
    {
        lock (_lock)
        {
            var changed = false;
            foreach (var name in managed)
            {
                var group = _groups.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (group == null) continue;
                var member = group.Members.FirstOrDefault(m => m.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
                var wanted = granted.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (wanted && member == null)
                {
                    group.Members.Add(new UserGroupMember { Username = username, Source = "oidc" });
                    changed = true;
                }
                else if (!wanted && member != null && member.Source == "oidc")
                {
                    group.Members.Remove(member);
                    changed = true;
                }
            }
            if (changed) Save();
        }
    }
}
