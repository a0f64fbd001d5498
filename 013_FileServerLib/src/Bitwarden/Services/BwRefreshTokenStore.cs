using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Services;

namespace FileServerLib.Bitwarden.Services;

/// <summary>
/// Persistent refresh-token rotation state for the Bitwarden-compatible server.
///
/// - Every login starts a rotation family for one (account, device) pair; an
///   existing family for the same pair is dropped.
/// - Every refresh rotates the family's current jti. The jti it replaced stays
///   accepted for a short grace period so a lost response can be retried.
/// - Presenting a superseded jti outside that grace period is treated as token
///   theft and the whole family is revoked.
/// - Revoking an account drops every family belonging to it.
///
/// Storage: one JSON file under the vault root. All access goes through the
/// public methods, serialized by a single lock.
/// </summary>
public sealed class BwRefreshTokenStore
{
    /// <summary>
    /// One rotation family, keyed by its id in State.Families. All times are Unix seconds. Previous
    /// stays null until the first rotation.
    /// </summary>
    public sealed class Family
    {
        public string Sub { get; set; } = "";
        public string Device { get; set; } = "";
        public string Current { get; set; } = "";
        public long CurrentIssuedAt { get; set; }
        public string? Previous { get; set; }
        public long PreviousRetiredAt { get; set; }
        public long Expires { get; set; }
        public long Created { get; set; }
    }
    private sealed class State
    {
        public Dictionary<string, Family> Families { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps the Base64 SHA-256 of a legacy token to that token's expiry. A key being present
        /// means the token has already been used once.
        /// </summary>
        public Dictionary<string, long> LegacyUsed { get; set; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Cap on live families per account. StartFamily evicts the oldest by Created to stay within
    /// it.
    /// </summary>
    private const int MaxFamiliesPerAccount = 50;

    private readonly string _file;
    private readonly object _lock = new();
    /// <summary>
    /// Loaded from the file on first use and then kept in memory. Every later call works on this
    /// copy.
    /// </summary>
    private State? _state;

    public BwRefreshTokenStore(string vaultRoot)
    {
        Directory.CreateDirectory(vaultRoot);
        _file = Path.Combine(vaultRoot, "refresh_tokens.json");
    }

    /// <summary>Start a new rotation family (fresh login). Returns the family id
    /// (embedded in the refresh JWT) and the current jti.</summary>
    public (string FamilyId, string Jti, DateTimeOffset IssuedAt) StartFamily(string accountId, string deviceId)
    {
        lock (_lock)
        {
            var s = Load();
            var now = DateTimeOffset.UtcNow;
            // One (account, device) slot: revoke any existing family for that pair.
            foreach (var k in s.Families.Where(f => f.Value.Sub == accountId && f.Value.Device == deviceId).Select(f => f.Key).ToList())
                s.Families.Remove(k);
            // Per-account cap: drop the oldest families so the new one stays within the limit.
            var old = s.Families.Where(f => f.Value.Sub == accountId).OrderBy(f => f.Value.Created).ToList();
            // With 50 existing families the loop removes only index 0, which leaves 49 plus the
            // new one. With 49 or fewer it removes nothing.
            for (int i = 0; i <= old.Count - MaxFamiliesPerAccount; i++)
                s.Families.Remove(old[i].Key);
            var family = NewId();
            var jti = NewId();
            s.Families[family] = new Family
            {
                Sub = accountId, Device = deviceId, Current = jti,
                CurrentIssuedAt = now.ToUnixTimeSeconds(),
                Expires = now.Add(BitwardenTokenService.RefreshLifetime).ToUnixTimeSeconds(),
                Created = now.ToUnixTimeSeconds(),
            };
            Save(s);
            return (family, jti, now);
        }
    }

    public enum RotateResult { Ok, Unknown, Reused }

    /// <summary>Rotate with a short grace period: the immediately-retired jti
    /// stays valid for 60s so a client can retry a refresh response it never
    /// saw (timeout / crash mid-parse) without being logged out. A jti older
    /// than that which has been superseded is treated as theft.</summary>
    public RotateResult TryRotate(string familyId, string jti, string accountId, out string newJti, out DateTimeOffset issuedAt)
    {
        newJti = string.Empty;
        // Set before the lock so issuedAt is defined on every non-Ok return.
        issuedAt = DateTimeOffset.UtcNow;
        lock (_lock)
        {
            var s = Load();
            var now = DateTimeOffset.UtcNow;
            if (!s.Families.TryGetValue(familyId, out var fam) || fam.Sub != accountId)
                return RotateResult.Unknown;
            // An expired family is removed on sight and reported as Unknown, not as reuse.
            if (fam.Expires <= now.ToUnixTimeSeconds())
            {
                s.Families.Remove(familyId);
                Save(s);
                return RotateResult.Unknown;
            }
            if (BwIds.FixedEquals(jti, fam.Current))
            {
                fam.Previous = fam.Current;
                fam.PreviousRetiredAt = now.ToUnixTimeSeconds();
                fam.Current = NewId();
                fam.CurrentIssuedAt = now.ToUnixTimeSeconds();
                fam.Expires = now.Add(BitwardenTokenService.RefreshLifetime).ToUnixTimeSeconds();
                Save(s);
                newJti = fam.Current;
                issuedAt = now;
                return RotateResult.Ok;
            }
            // On this grace path the retried jti gets back the current jti already issued, not a
            // new one. Nothing is saved, so repeated retries within 60 s all get the same answer.
            if (fam.Previous != null && BwIds.FixedEquals(jti, fam.Previous)
                && now.ToUnixTimeSeconds() - fam.PreviousRetiredAt <= (long)ReplayGrace.TotalSeconds)
            {
                newJti = fam.Current;
                issuedAt = DateTimeOffset.FromUnixTimeSeconds(fam.CurrentIssuedAt);
                return RotateResult.Ok;
            }
            // Replay of an expired/rotated-out jti → treat as theft.
            s.Families.Remove(familyId);
            Save(s);
            return RotateResult.Reused;
        }
    }

    /// <summary>One-shot support for tokens issued before families existed.</summary>
    public bool TryConsumeLegacy(string token, long expiresUnix)
    {
        // Only a hash of the token is stored. It is computed outside the lock because it touches
        // no shared state.
        var key = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        lock (_lock)
        {
            var s = Load();
            // A second presentation of the same token returns false.
            if (s.LegacyUsed.ContainsKey(key)) return false;
            s.LegacyUsed[key] = expiresUnix;
            Save(s);
            return true;
        }
    }

    public void RevokeAccount(string accountId)
    {
        lock (_lock)
        {
            var s = Load();
            var drop = s.Families.Where(f => f.Value.Sub == accountId).Select(f => f.Key).ToList();
            bool mut = false;
            // Saves only if something was actually removed.
            foreach (var k in drop) mut |= s.Families.Remove(k);
            if (mut) Save(s);
        }
    }

    public void RevokeFamily(string familyId)
    {
        lock (_lock)
        {
            var s = Load();
            if (s.Families.Remove(familyId)) Save(s);
        }
    }

    private State Load()
    {
        if (_state != null) return _state;
        State? s = null;
        // A null result and a corrupt file both start from an empty table. In the corrupt case
        // every stored family is dropped.
        try { s = AtomicFile.ReadJson<State>(_file, FileJson); }
        catch (InvalidDataException) { /* corrupt — fall back to an empty table */ }
        _state = s ?? new State();
        // Covers JSON that has an explicit null for either map.
        _state.Families ??= new Dictionary<string, Family>(StringComparer.Ordinal);
        _state.LegacyUsed ??= new Dictionary<string, long>(StringComparer.Ordinal);
        return _state;
    }

    /// <summary>How long a retired refresh token remains accepted as a replay of
    /// itself (to paper over a client that lost a response then retried).</summary>
    private static readonly TimeSpan ReplayGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Pruning mutates the cached state too, so expired entries leave memory as well as the file. A
    /// LegacyUsed entry lives only until its token's own expiry.
    /// </summary>
    private void Save(State state)
    {
        // Drop already-expired entries so a long-lived family doesn't keep
        // re-saving dead state.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var k in state.Families.Where(f => f.Value.Expires <= now).Select(f => f.Key).ToList())
            state.Families.Remove(k);
        foreach (var k in state.LegacyUsed.Where(f => f.Value <= now).Select(f => f.Key).ToList())
            state.LegacyUsed.Remove(k);
        AtomicFile.WriteJson(_file, state, FileJson);
    }

    private static readonly JsonSerializerOptions FileJson =
        new() { WriteIndented = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex id.
    /// </summary>
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
