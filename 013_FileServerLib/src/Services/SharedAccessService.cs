using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Persistent grants that let one account share a folder from its own drive with another account
/// (<c>.fsdata/shared-access.json</c>).
///
/// Effective access of grantee H on path P = the grant's flags, provided that:
/// - the grant itself has not expired and is intact;
/// - H still exists AND was not deleted/recreated under the same name (<see cref="SharedAccessGrant.TargetCreatedUtc"/>);
/// - the granter still exists AND was not deleted/recreated under the same name
///   (<see cref="SharedAccessGrant.GrantedByCreatedUtc"/>);
/// - the granter's own mask still permits the path right now — so downgrading or removing the
///   granter's permissions removes the shared access too.
///
/// View is always part of a shared grant's flags (a folder can never be shared write-only).
/// Reading, except <see cref="ForPath"/>/<see cref="SharedWith"/>/<see cref="Get"/>, is lock-free: the target→grants
/// index is swapped atomically after every mutation, and failed/empty lookups allocate nothing.
/// </summary>
public sealed class SharedAccessService
{
    /// <summary>
    /// Flag bits a grant may carry. This is a positive list, so a newly minted right added to
    /// <see cref="FilePermission"/> is never granted by folder sharing unless deliberately added here.
    /// </summary>
    public const FilePermission GrantableFlags = FilePermission.View
                                               | FilePermission.Download
                                               | FilePermission.Upload
                                               | FilePermission.CreateFolder
                                               | FilePermission.Rename
                                               | FilePermission.Delete;

    /// <summary>
    /// Cap on stored grants. It is checked only when a new (path, grantee, granter) row would be
    /// created, after pruning. Updating an existing grant never hits it.
    /// </summary>
    private const int MaxGrants = 20000;

    /// <summary>
    /// The <c>CreatedAt</c> round-trip through the JSON store is not bit-exact (UTC kind dropped,
    /// sub-microsecond digits lost), so an identity delete/recreate is detected with a tolerance
    /// well below the granularity at which anyone could plausibly recreate a user.
    /// </summary>
    private static readonly TimeSpan AccountStampTolerance = TimeSpan.FromSeconds(2);

    /// <summary>full path of the shared-access.json store file.</summary>
    private readonly string _storePath;

    /// <summary>looks up users by username; injected from the composition root.</summary>
    private readonly Func<string, User?> _findUser;

    /// <summary>
    /// Set when the store file existed but could not be read. Reads then return nothing (no
    /// ambient access through an entry that failed to load) and writes are refused, so a later
    /// grant/revoke can never clobber the unreadable file. Cleared only by a restart.
    /// </summary>
    private bool _storeUnreadable;

    /// <summary>diagnostic channel; the composition root hooks this to the same sink as the other services.</summary>
    public event Action<string>? LogMessage;

    /// <summary>
    /// Guards <see cref="_grants"/>; writers and snapshot readers take it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Every grant, read only under <see cref="_lock"/>. Grants are discarded 24 hours past their
    /// expiry (see <see cref="PruneExpiredLocked"/>), so an expired grant can still be renewed for a while.
    /// </summary>
    private List<SharedAccessGrant> _grants = new();

    /// <summary>
    /// user → the grants targeting them, published atomically by <see cref="RebuildIndexLocked"/>
    /// after every mutation so lookups never contend with writers or each other. Empty lists are
    /// never stored: <see cref="RebuildIndexLocked"/> only creates an entry for a target that has
    /// at least one grant.
    /// </summary>
    private volatile Dictionary<string, SharedAccessGrant[]> _byTarget
        = new(StringComparer.Ordinal);

    /// <param name="rootDirectory">
    /// The storage root. The store lives next to the sibling stores –
    /// <c>&lt;root&gt;/.fsdata/shared-access.json</c> – so it is not a user's drive.
    /// </param>
    /// <param name="findUser">
    /// Username → <see cref="User"/> lookup. Both users are re-checked through it on every lookup
    /// rather than cached, since a grant must die the moment either user is removed, disabled, or replaced.
    /// </param>
    public SharedAccessService(string rootDirectory, Func<string, User?> findUser)
    {
        // For example, root "/srv/files" gives "/srv/files/.fsdata/shared-access.json".
        _storePath = Path.Combine(rootDirectory, ".fsdata", "shared-access.json");
        _findUser = findUser;
        // A store that cannot be read sets _storeUnreadable instead of throwing, so construction
        // succeeds and sharing simply grants nothing.
        Load();
    }

    /// <summary>
    /// The combined flags a grantee holds over a normalized FSD path through shared access, or
    /// <c>null</c> when nothing applies.
    ///
    /// This is the HOT method. A failed TryGetValue allocates nothing, and a grant that doesn't
    /// reference the path allocates nothing either – <see cref="TryGetEffectiveFlags"/> (AND re-checks
    /// of both users) only runs on a grant that actually matched.
    /// </summary>
    public FilePermission? Resolve(User? user, string normalizedPath)
    {
        // While the store is unreadable, no one has shared access at all. An empty path never
        // matches a grant.
        if (_storeUnreadable || user is null || string.IsNullOrEmpty(normalizedPath))
            return null;

        // The index is keyed by exact username with ordinal comparison, so a username differing
        // only in case finds no grants.
        if (!_byTarget.TryGetValue(user.Username, out var grants))
            return null;

        // Stays null unless a grant passes every check. Every effective grant carries View, so a
        // non-null result always includes View.
        FilePermission? combined = null;
        var now = DateTime.UtcNow;
        foreach (var g in grants)
        {
            // The cheap path test runs first, so user lookups and live permission checks only
            // happen for grants that match the path.
            if (!Covers(g.Path, normalizedPath)) continue;
            if (!TryGetEffectiveFlags(g, user, now, out var flags)) continue;
            // Flags from several grants are OR-ed. For example, View|Download on "/a" plus
            // View|Upload on "/a/b" gives View|Download|Upload on "/a/b/c".
            combined = (combined ?? FilePermission.None) | flags;
        }
        return combined;
    }

    /// <summary>
    /// Whether the grantee has any flags over the path through shared access right now.
    /// </summary>
    public bool CoversPath(User user, string path) =>
        PathGuard.NormalizeRelative(path) is { } normalized &&
        Resolve(user, normalized) != null;

    /// <summary>same path or a descendant of it, over the case-mode comparison.</summary>
    private static bool Covers(string grantPath, string path)
    {
        // Length 0 or 1 covers both "/" and an empty path.
        if (grantPath.Length <= 1) return false; // a "/" grant is rejected by Grant(); never match
        var comparison = StorageRouter.PathComparison;
        // Appending "/" keeps "/docs" from covering "/docs2" while still covering "/docs/x".
        return path.Equals(grantPath, comparison) || path.StartsWith(grantPath + "/", comparison);
    }

    private bool TryGetEffectiveFlags(SharedAccessGrant grant, User target, DateTime nowUtc, out FilePermission flags)
    {
        flags = FilePermission.None;

        // An expiry exactly equal to now already counts as expired.
        if (grant.ExpiresUtc is { } expires && expires <= nowUtc)
            return false;                          // expired, still awaiting pruning

        // The grantee is checked before the granter is looked up, so a dead grantee costs no
        // lookup.
        if (!target.IsActive || !SameAccount(target, grant.TargetCreatedUtc))
            return false;                          // deleted, disabled, or recreated under the same name

        if (PathGuard.IsReserved(grant.Path))
            return false;                          // defense in depth: never even shared with

        var granter = _findUser(grant.GrantedBy);
        if (granter == null || !granter.IsActive || !SameAccount(granter, grant.GrantedByCreatedUtc))
            return false;                          // granter deleted, disabled, or recreated under the same name

        // This is evaluated on every call, so narrowing the granter's access takes effect
        // immediately without touching the store.
        if (!granter.CanAccessPath(grant.Path))
            return false;                          // re-checked live: demotion removes the share

        // Stored permissions are masked again, so a stored entry carrying other bits still yields
        // nothing beyond GrantableFlags.
        flags = (grant.Permissions & GrantableFlags) | FilePermission.View;
        return true;
    }

    /// <summary>
    /// True when the account compares equal to the grant's recorded identity stamp: a zero stamp
    /// or a stamp more than a tolerance away from the account is treated as a different account and fails.
    /// </summary>
    private static bool SameAccount(User user, DateTime recordedUtc)
    {
        // A grant read without a stamp deserializes to default and never matches any account.
        if (recordedUtc == default) return false;
        // Only Local is converted. Utc and Unspecified values are taken as already UTC.
        var current = user.CreatedAt.Kind == DateTimeKind.Local ? user.CreatedAt.ToUniversalTime() : user.CreatedAt;
        // Duration makes the tolerance symmetric: 1.5 s off in either direction passes, 2.5 s
        // fails.
        return (current - recordedUtc).Duration() <= AccountStampTolerance;
    }

    /// <summary>the identity stamp stored on a grant – always UTC.</summary>
    private static DateTime Stamp(User user) =>
        user.CreatedAt.Kind == DateTimeKind.Local ? user.CreatedAt.ToUniversalTime() : user.CreatedAt;

    /// <summary>All grants covering the given normalized canonical path (file or folder).</summary>
    public List<SharedAccessGrant> ForPath(string canonicalPath)
    {
        lock (_lock)
            return _grants.Where(g => Covers(g.Path, canonicalPath)).Select(Copy).ToList();
    }

    /// <summary>All grants given by anyone TO the given user ("Shared with me").</summary>
    public List<SharedAccessGrant> SharedWith(string username)
    {
        lock (_lock)
            return _grants.Where(g => string.Equals(g.Username, username, StringComparison.Ordinal)).Select(Copy).ToList();
    }

    /// <summary>One grant by id, or null.</summary>
    public SharedAccessGrant? Get(string id)
    {
        lock (_lock)
        {
            var found = _grants.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal));
            return found == null ? null : Copy(found);
        }
    }

    /// <summary>Whether a grant is currently effective (expired or stale grants are not).</summary>
    public bool IsEffective(SharedAccessGrant grant, out FilePermission flags)
    {
        flags = FilePermission.None;
        // The grantee is looked up fresh by the grant's username. An account that no longer exists
        // makes the grant ineffective.
        var target = _findUser(grant.Username);
        return target is not null && TryGetEffectiveFlags(grant, target, DateTime.UtcNow, out flags);
    }

    /// <summary>
    /// Creates or updates the grant for (path, target user), stamped with BOTH accounts' identity
    /// at grant time – the grantee record is checked so a deleted-and-recreated username can never
    /// inherit another grantee's share, and the granter record so a deleted-and-recreated granter
    /// can never keep honoring shares issued by the previous account.
    /// </summary>
    public SharedAccessGrant Grant(User granter, string path, User target, FilePermission flags, int? expiresInDays)
    {
        var canonical = PathGuard.NormalizeRelative(path);
        // A null result means normalization rejected the path.
        if (canonical == null || canonical == "/")
            throw new ArgumentException("A folder other than the root must be given");
        if (PathGuard.IsReserved(canonical))
            throw new ArgumentException("This folder cannot be shared");
        // Bits outside GrantableFlags are rejected with an error rather than silently dropped.
        if ((flags & ~ GrantableFlags) != 0)
            throw new ArgumentException("These permissions cannot be shared");
        // View is always added, so a request for Download alone is stored as View|Download.
        flags = (flags & GrantableFlags) | FilePermission.View;
        if (string.Equals(granter.Username, target.Username, StringComparison.Ordinal))
            throw new ArgumentException("You cannot share a folder with yourself");
        // Null passes (no expiry). Values 0, negative or above 3650 are rejected.
        if (expiresInDays is < 1 or > 3650)
            throw new ArgumentException("expiresInDays must be between 1 and 3650");

        lock (_lock)
        {
            if (_storeUnreadable)
                throw new InvalidOperationException("The sharing store is unreadable; refusing to change it");
            var comparison = StorageRouter.PathComparison;
            // A grant is identified by path, grantee and granter. Two granters sharing the same
            // folder with the same account keep separate rows. Re-granting replaces flags and
            // expiry instead of adding a row.
            var grant = _grants.FirstOrDefault(g =>
                g.Path.Equals(canonical, comparison) &&
                string.Equals(g.Username, target.Username, StringComparison.Ordinal) &&
                string.Equals(g.GrantedBy, granter.Username, StringComparison.Ordinal));

            var now = DateTime.UtcNow;
            if (grant == null)
            {
                // Pruning happens only when a row would be added, so expired rows never hold a
                // place under the cap.
                PruneExpiredLocked(now);            // don't let expired rows count toward the cap
                if (_grants.Count >= MaxGrants)
                    throw new InvalidOperationException("Too many shares exist on this server");
                grant = new SharedAccessGrant { Path = canonical, Username = target.Username, GrantedBy = granter.Username };
                _grants.Add(grant);
            }

            grant.Permissions = flags;
            // CreatedUtc is reset on every re-grant, not only on creation.
            grant.CreatedUtc = now;
            // For example, 30 days requested now expires now + 30 days. Null clears any earlier
            // expiry.
            grant.ExpiresUtc = expiresInDays is { } days ? now.AddDays(days) : null;
            // Both stamps are refreshed on every re-grant, so granting again after an account is
            // recreated binds the row to the new account.
            grant.TargetCreatedUtc = Stamp(target);
            grant.GrantedByCreatedUtc = Stamp(granter);

            SaveLocked();
            return Copy(grant);
        }
    }

    /// <summary>Deletes a grant by id.</summary>
    public bool Revoke(string id)
    {
        lock (_lock)
        {
            if (_storeUnreadable) return false;     // refuse to write over an unreadable store
            // Matching is by exact ordinal id. Zero matches leaves the store untouched.
            var removed = _grants.RemoveAll(g => string.Equals(g.Id, id, StringComparison.Ordinal));
            if (removed == 0) return false;
            SaveLocked();
            return true;
        }
    }

    private void Load()
    {
        try
        {
            // A null result yields an empty grant list.
            var data = AtomicFile.ReadJson<StoreFile>(_storePath, JsonOptions);
            lock (_lock)
            {
                _grants = data?.Grants ?? new List<SharedAccessGrant>();
                // Pruned rows are dropped only in memory here. The file keeps them until the next
                // save.
                PruneExpiredLocked(DateTime.UtcNow);
                RebuildIndexLocked();
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only these exception types disable sharing. Any other exception propagates out of
            // the constructor.
            _storeUnreadable = true;
            LogMessage?.Invoke($"[Sharing] shared-access.json is unreadable ({ex.Message}); folder shares are disabled until it is repaired.");
        }
    }

    /// <summary>
    /// Physically removes grants 24 hours past their expiry (so a just-expired share stays
    /// visible and renewable rather than disappearing outright).
    /// </summary>
    private void PruneExpiredLocked(DateTime nowUtc) =>
        _grants.RemoveAll(g => g.ExpiresUtc is { } expires && expires <= nowUtc.AddDays(-1));

    /// <summary>call only under <see cref="_lock"/>; readers see either the old or the new index, never a partial one.</summary>
    private void SaveLocked()
    {
        // The file is written before the index is rebuilt. If the write throws, readers keep the
        // previous index.
        AtomicFile.WriteJson(_storePath, new StoreFile { Grants = _grants }, JsonOptions);
        RebuildIndexLocked();
    }

    /// <summary>
    /// Publishes a fresh target→grants index as an immutable array per user (snapshot-on-read).
    /// Called under <see cref="_lock"/>, so it reads <see cref="_grants"/> directly.
    /// </summary>
    private void RebuildIndexLocked()
    {
        // Each grant is copied, so later in-place updates to _grants never show through the
        // published index. The single volatile write swaps the whole dictionary at once.
        _byTarget = _grants.GroupBy(g => g.Username, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(Copy).ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// A defensive copy handed to callers; stored grants are mutated in place
    /// (<see cref="Grant"/>'s create-or-update branch) after a snapshot has already left the lock.
    /// </summary>
    private static SharedAccessGrant Copy(SharedAccessGrant g) => new()
    {
        Id = g.Id,
        Path = g.Path,
        Username = g.Username,
        GrantedBy = g.GrantedBy,
        Permissions = g.Permissions,
        CreatedUtc = g.CreatedUtc,
        ExpiresUtc = g.ExpiresUtc,
        TargetCreatedUtc = g.TargetCreatedUtc,
        GrantedByCreatedUtc = g.GrantedByCreatedUtc
    };

    /// <summary>on-disk shape of shared-access.json: { "version": 1, "grants": [...] }.</summary>
    private sealed class StoreFile
    {
        /// <summary>on-disk format version.</summary>
        public int Version { get; set; } = 1;
        /// <summary>every grant, in grant-creation order.</summary>
        public List<SharedAccessGrant> Grants { get; set; } = new();
    }

    /// <summary>
    /// Camel-cased, indented JSON with case-insensitive property reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
