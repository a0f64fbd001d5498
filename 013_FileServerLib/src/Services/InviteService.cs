using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Invitation links: single-purpose accounts. A link carries a command to create one
/// user with fixed permissions (restricted to a folder), a lifetime and a number of
/// uses. Tokens are random; only their SHA-256 is stored.
///
/// Deliberately separate from share links: an invitation creates an account on whoever
/// opens it, so it should be limited to few uses.
/// </summary>
public sealed class InviteService
{
    /// <summary>
    /// The ceiling counts every record still kept, finished ones included, until PurgeLocked drops
    /// them.
    /// </summary>
    public const int MaxInvites = 2000;
    public const int MaxLifetimeDays = 90;
    public const int DefaultLifetimeHours = 168;
    public const int MaxUsesLimit = 1000;
    public const int TokenChars = 43;

    private readonly string _path;
    private bool _unreadable;
    public event Action<string>? LogMessage;
    private readonly object _lock = new();
    private List<InviteRecord> _invites = new();

    public InviteService(string rootDirectory)
    {
        _path = Path.Combine(rootDirectory, ".fsdata", "invites.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        Load();
    }

    /// <summary>
    /// True when invites.json could not be parsed. It is not treated as empty (that
    /// would document every outstanding token as gone and let SaveLocked wipe all of
    /// them); invitation links are refused until the file is repaired. Share links and
    /// accounts in users.json are stored separately and keep working.
    /// </summary>
    public bool IsUnreadable => _unreadable;

    /// <summary>Number of invitations kept.</summary>
    public int Count
    {
        get { lock (_lock) return _invites.Count; }
    }

    private void Load()
    {
        try
        {
            _invites = AtomicFile.ReadJson<Store>(_path, Json)?.Invites ?? new();
            // Records may be stored without collections at all; leaving them null
            // would throw on use.
            foreach (var i in _invites)
            {
                i.Groups ??= new();
                i.Accepted ??= new();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _unreadable = true;
            _invites = new();
            LogMessage?.Invoke($"[Invites] invites.json is unreadable ({ex.GetType().Name}); invitation links are refused and cannot be changed until it is repaired.");
        }
    }

    private void SaveLocked()
    {
        if (_unreadable) throw new InvalidOperationException("The invitation store is unreadable; refusing to change it");
        AtomicFile.WriteJson(_path, new Store { Invites = _invites }, Json);
    }

    // ------------------------------------------------------------------
    // Creating / reading
    // ------------------------------------------------------------------

    /// <summary>A token that is not 43 url-safe characters is not one of ours.</summary>
    public static bool LooksLikeToken(string? token) =>
        token != null && token.Length == TokenChars
        && token.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it leaves the 43
    /// that TokenChars and LooksLikeToken expect, and the two replacements make the token URL-safe.
    /// </summary>
    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
               .TrimEnd('=')
               .Replace('+', '-')
               .Replace('/', '_');

    /// <summary>
    /// Only this uppercase hex digest is stored and compared; Create never puts the token itself in
    /// a record.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(token)));

    public (InviteRecord Invite, string Token) Create(string? note, string createdBy,
        TimeSpan lifetime, int maxUses, FilePermission permissions,
        string? rootPath, long quotaBytes, IEnumerable<string>? groups)
    {
        // Zero and negative lifetimes are refused, and the upper bound is inclusive, so exactly 90
        // days passes.
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromDays(MaxLifetimeDays))
            throw new ArgumentException($"The lifetime must be between 1 hour and {MaxLifetimeDays} days");
        if (maxUses < 1 || maxUses > MaxUsesLimit)
            throw new ArgumentException($"The number of uses must be between 1 and {MaxUsesLimit}");
        if (quotaBytes < 0) throw new ArgumentException("The quota cannot be negative");

        // Validated before the lock and before anything is stored, so a bad template throws
        // without touching the list.
        permissions = ValidateTemplate(permissions);
        var root = NormalizeRootTemplate(rootPath);
        var token = NewToken();
        var now = DateTime.UtcNow;
        var inv = new InviteRecord
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            TokenHash = HashToken(token),
            Note = CleanNote(note),
            CreatedBy = createdBy,
            CreatedUtc = now,
            ExpiresUtc = now.Add(lifetime),
            MaxUses = maxUses,
            Permissions = permissions,
            RootPath = root,
            QuotaBytes = quotaBytes,
            Groups = (groups ?? Array.Empty<string>()).Select(g => g.Trim())
                                                      .Where(g => g.Length > 0)
                                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                                      .Take(20)
                                                      .ToList(),
        };

        lock (_lock)
        {
            // Purging first lets aged-out finished records free room before the MaxInvites check.
            PurgeLocked(now);
            if (_invites.Count >= MaxInvites)
                throw new ArgumentException($"At most {MaxInvites} invitations are kept; revoke or wait for old ones to be cleaned up");
            _invites.Add(inv);
            // On a failed save the record also leaves memory, and the token is never returned, so
            // no link exists for a record that is not on disk.
            try { SaveLocked(); }
            catch { _invites.Remove(inv); throw; }
            // The token is returned only here; afterwards only its hash exists.
            return (Copy(inv), token);
        }
    }

    /// <summary>Admin is never granted through an invitation.</summary>
    public static FilePermission ValidateTemplate(FilePermission permissions)
    {
        // Masking with Admin keeps only the bits Admin covers, so any flag outside it makes perms
        // differ and is rejected.
        var perms = permissions & FilePermission.Admin;
        if (perms != permissions) throw new ArgumentException("Invalid permission flags");
        if (perms == FilePermission.None) throw new ArgumentException("Choose at least one permission");
        // Only holding every Admin bit at once is refused; any strict subset passes.
        if ((perms & FilePermission.Admin) == FilePermission.Admin) throw new ArgumentException("An invitation cannot grant administrator rights (leave at least one permission unchecked)");
        return perms;
    }

    /// <summary>
    /// A per-new-user inbox such as <c>users/{username}</c>; null or root itself means
    /// the volume root. Only {username} is a placeholder: an unexpanded {XYZ} would
    /// otherwise become a literal path shared by every account made from the invitation.
    /// </summary>
    public static string? NormalizeRootTemplate(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || rootPath.Trim() == "/") return null;
        // Checked with a sample name so the brace and reserved-path tests see a realistic path;
        // the stored value keeps the placeholder.
        var expanded = rootPath.Replace("{username}", "user", StringComparison.Ordinal);
        if (expanded.Contains('{') || expanded.Contains('}'))
            throw new ArgumentException("Only {username} may be used as a placeholder in the root folder");
        var norm = PathGuard.NormalizeRelative(expanded) ?? throw new ArgumentException("Invalid root folder");
        if (norm == "/" || PathGuard.IsReserved(norm)) throw new ArgumentException("Invalid root folder");
        // The template itself is returned; ExpandRoot checks it again for each real username,
        // since the name changes the result.
        var t = PathGuard.NormalizeRelative(rootPath) ?? throw new ArgumentException("Invalid root folder");
        return t == "/" ? null : t;
    }

    /// <summary>
    /// Resolves the stored template for a concrete username; null when the result leaves
    /// the volume, is the volume root or is reserved.
    /// </summary>
    public static string? ExpandRoot(string? template, string username)
    {
        if (string.IsNullOrEmpty(template)) return null;
        var expanded = template.Replace("{username}", username, StringComparison.Ordinal);
        var norm = PathGuard.NormalizeRelative(expanded);
        return norm == null || norm == "/" || PathGuard.IsReserved(norm) ? null : norm;
    }

    private static string? CleanNote(string? note)
    {
        if (string.IsNullOrWhiteSpace(note)) return null;
        // Control characters are stripped before trimming and cutting to 200 characters, so a note
        // of only control characters becomes null.
        var cleaned = new string(note.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length == 0) return null;
        return cleaned.Length <= 200 ? cleaned : cleaned[..200];
    }

    /// <returns>Did anything change.</returns>
    public bool Revoke(string id)
    {
        lock (_lock)
        {
            var inv = _invites.Find(i => string.Equals(i.Id, id, StringComparison.Ordinal));
            // Revoking twice returns false and keeps the first RevokedUtc.
            if (inv == null || inv.Revoked) return false;
            inv.Revoked = true;
            inv.RevokedUtc = DateTime.UtcNow;
            try { SaveLocked(); }
            catch { inv.Revoked = false; inv.RevokedUtc = null; throw; }
            return true;
        }
    }

    /// <summary>Newest first.</summary>
    public List<InviteRecord> List()
    {
        lock (_lock)
        {
            PurgeLocked(DateTime.UtcNow);
            return _invites.OrderByDescending(i => i.CreatedUtc).Select(Copy).ToList();
        }
    }

    /// <summary>
    /// Order matters: a revoked record reports Revoked even when also used up or expired, and a
    /// used-up one reports UsedUp even after expiry.
    /// </summary>
    public static InviteState StateOf(InviteRecord record, DateTime nowUtc)
    {
        if (record.Revoked) return InviteState.Revoked;
        if (record.Used >= record.MaxUses) return InviteState.UsedUp;
        if (record.ExpiresUtc <= nowUtc) return InviteState.Expired;
        return InviteState.Active;
    }

    /// <summary>A copy by token, without consuming; for showing what a link is for.</summary>
    public InviteRecord? Find(string token)
    {
        if (!LooksLikeToken(token)) return null;
        var hash = HashToken(token);
        lock (_lock)
        {
            var inv = _invites.Find(i => string.Equals(i.TokenHash, hash, StringComparison.Ordinal));
            return inv == null ? null : Copy(inv);
        }
    }

    /// <summary>Counts one use. The caller names the account it created right away.</summary>
    public InviteConsumeResult TryConsume(string token, out InviteRecord? invite)
    {
        invite = null;
        // An unreadable store answers NotFound, so every link is refused the same way.
        if (!LooksLikeToken(token) || _unreadable) return InviteConsumeResult.NotFound;
        var hash = HashToken(token);
        lock (_lock)
        {
            var inv = _invites.Find(i => string.Equals(i.TokenHash, hash, StringComparison.Ordinal));
            if (inv == null) return InviteConsumeResult.NotFound;
            var state = StateOf(inv, DateTime.UtcNow);
            switch (state)
            {
                case InviteState.Revoked: return InviteConsumeResult.Revoked;
                case InviteState.Expired: return InviteConsumeResult.Expired;
                case InviteState.UsedUp: return InviteConsumeResult.UsedUp;
            }
            // The use is counted and saved under the lock before the caller creates the account,
            // so two concurrent accepts cannot both take the last use.
            inv.Used++;
            try { SaveLocked(); }
            catch { inv.Used--; throw; }
            invite = Copy(inv);
            return InviteConsumeResult.Ok;
        }
    }

    /// <summary>Refunds one use after the account could not be created.</summary>
    public void Refund(string id)
    {
        lock (_lock)
        {
            var inv = _invites.Find(i => string.Equals(i.Id, id, StringComparison.Ordinal));
            // Used never goes below zero. A failed save restores the count without telling the
            // caller.
            if (inv == null || inv.Used <= 0) return;
            inv.Used--;
            try { SaveLocked(); }
            catch { inv.Used++; }
        }
    }

    public void RecordAccepted(string id, string username)
    {
        lock (_lock)
        {
            var inv = _invites.Find(i => string.Equals(i.Id, id, StringComparison.Ordinal));
            if (inv == null) return;
            inv.Accepted.Add(new InviteUse { Username = username, AtUtc = DateTime.UtcNow });
            try { SaveLocked(); }
            catch { inv.Accepted.RemoveAt(inv.Accepted.Count - 1); }
        }
    }

    // ------------------------------------------------------------------
    // Housekeeping
    // ------------------------------------------------------------------

    /// <summary>
    /// How long a finished invitation (expired, revoked or used up) stays in the list and on
    /// disk, counted from its revocation or else from its expiry.
    /// </summary>
    private static readonly TimeSpan KeepFinishedFor = TimeSpan.FromDays(30);

    private void PurgeLocked(DateTime now)
    {
        var removed = _invites.RemoveAll(i =>
        {
            if (StateOf(i, now) == InviteState.Active) return false;
            // A used-up record that was never revoked is counted from ExpiresUtc: with a 7-day
            // lifetime it stays kept until about 37 days after creation, however early it was used
            // up.
            var finishedAt = i.Revoked ? i.RevokedUtc ?? i.ExpiresUtc : i.ExpiresUtc;
            return now - finishedAt > KeepFinishedFor;
        });
        // A failed save is ignored; the records are already gone from memory and leave the file
        // with the next successful save.
        if (removed > 0 && !_unreadable) { try { SaveLocked(); } catch { } }
    }

    /// <summary>
    /// Deep copy, lists included, so callers cannot change kept records outside the lock.
    /// </summary>
    private static InviteRecord Copy(InviteRecord r) => new()
    {
        Id = r.Id,
        TokenHash = r.TokenHash,
        Note = r.Note,
        CreatedBy = r.CreatedBy,
        CreatedUtc = r.CreatedUtc,
        ExpiresUtc = r.ExpiresUtc,
        MaxUses = r.MaxUses,
        Used = r.Used,
        Revoked = r.Revoked,
        RevokedUtc = r.RevokedUtc,
        Permissions = r.Permissions,
        RootPath = r.RootPath,
        QuotaBytes = r.QuotaBytes,
        Groups = r.Groups.ToList(),
        Accepted = r.Accepted.Select(a => new InviteUse { Username = a.Username, AtUtc = a.AtUtc }).ToList(),
    };

    private sealed class Store
    {
        public int Version { get; set; } = 1;
        public List<InviteRecord> Invites { get; set; } = new();
    }

    /// <summary>
    /// Case-insensitive property names let a file with differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
