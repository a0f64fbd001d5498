using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FileServerLib.Models;

namespace FileServerLib.Services.S3;

// S3 API access keys. A key pairs an "Access key ID" with a generated "Secret access key" and may be
// confined to specific buckets. Storage: <root>/.fsdata/s3-keys.json, the secret sealed with OpsSecretBox.
//
//   . Access key IDs are random and 20 characters long: "LTN" + 17 characters of A-Z and 2-7.
//   . The secret (40 chars of [A-Za-z0-9-_], the first one alphanumeric) is returned once at creation;
//     only a sealed copy is kept so SigV4 can recompute signatures.
//   . Keys are per-user and capped at 20; each key's bucket list is capped at 20.
//   . A key whose owner is missing, inactive or a different account is not usable.
internal sealed record S3PartInfo(int Number, string Md5Hex, long Size, DateTime ModifiedUtc, string FullPath);

// Multipart upload session metadata (parts live beside it, in "<uploadId>.parts/").
internal sealed class S3UploadInfo
{
    public string Id { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Key { get; set; } = "";
    public string Rel { get; set; } = "";
    public string Owner { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public S3ObjectMeta Meta { get; set; } = new();
}

public sealed class S3BucketMapping
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = "/";
}

public sealed class S3KeyRecord
{
    public string Id { get; set; } = string.Empty;
    public string SecretProtected { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    public List<S3BucketMapping> Buckets { get; set; } = new();
    public bool ReadOnly { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    // The owning account's own created-at timestamp, captured at creation. This is what ties a key to
    // ONE account: usernames are reused after a delete, so a key that matched on username alone would
    // be granted to the next account handed the same name.
    // Compared with a 2 s skew budget; a pre-8.7.8 key has no value and is refused until re-created.
    public DateTime OwnerCreatedUtc { get; set; }
    // Null = never expires.
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
}

// The metadata returned by the management API — never the secret.
public sealed class S3KeyInfo
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    public List<S3BucketMapping> Buckets { get; set; } = new();
    public bool ReadOnly { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public bool Expired { get; set; }
}

public sealed class S3KeyService
{
    public const int MaxKeysPerUser = 20;
    public const int MaxBucketsPerKey = 20;
    public const int MaxLabelLength = 64;
    public const string ReservedBucketName = "s3";

    // "LTN" + 17 characters of A-Z and 2-7.
    private const string IdPrefix = "LTN";
    private const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const string SecretAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    private readonly object _lock = new();
    private readonly Dictionary<string, S3KeyRecord> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last persisted Touch time per key ID, not the latest use.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastUsedWritten = new(StringComparer.Ordinal);
    private bool _loaded;
    private bool _unreadable;
    private string? _dummyBlob;

    private static readonly TimeSpan LastUsedWriteInterval = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _storePath;
    private readonly OpsSecretBox _secrets;
    private readonly Func<string, User?> _findUser;

    public event Action<string>? LogMessage;

    public S3KeyService(string rootDirectory, Func<string, User?> findUser)
    {
        var fsdata = Path.Combine(rootDirectory, ".fsdata");
        _storePath = Path.Combine(fsdata, "s3-keys.json");
        _secrets = new OpsSecretBox(fsdata);
        _findUser = findUser;
    }

    // ---- Bucket names ------------------------------------------------------

    // Bucket naming rules: 3-63 chars of a-z, 0-9, '.' and '-', alphanumeric at both ends, no '..',
    // '.-' or '-.', not formatted like an IP address, not starting with "xn--", and not "s3" (reserved).
    private static readonly Regex BucketNamePattern = new(
        "^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex IpLikePattern = new(
        @"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidBucketName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (!BucketNamePattern.IsMatch(name)) return false;
        // The pattern allows consecutive dots, so these separate checks are still needed.
        if (name.Contains("..", StringComparison.Ordinal)) return false;
        if (name.Contains(".-", StringComparison.Ordinal) || name.Contains("-.", StringComparison.Ordinal)) return false;
        if (IpLikePattern.IsMatch(name)) return false;
        if (name.StartsWith("xn--", StringComparison.Ordinal)) return false;
        if (string.Equals(name, ReservedBucketName, StringComparison.Ordinal)) return false;
        return true;
    }

    // ---- Key generation ----------------------------------------------------

    private static string NewId()
    {
        // Three prefix characters plus 17 random ones make a 20-character ID; with 32 symbols each
        // random character carries 5 bits, so 17 of them give 85 random bits.
        Span<char> chars = stackalloc char[IdPrefix.Length + 17];
        IdPrefix.AsSpan().CopyTo(chars);
        for (var i = IdPrefix.Length; i < chars.Length; i++)
            chars[i] = IdAlphabet[RandomNumberGenerator.GetInt32(IdAlphabet.Length)];
        return new string(chars);
    }

    private static string NewSecret()
    {
        Span<char> chars = stackalloc char[40];
        for (var i = 0; i < chars.Length; i++)
        {
            // The first character draws only from the first 62 entries (letters and digits), so a
            // secret never starts with '-' or '_'; the other 39 draw from all 64.
            var bound = i == 0 ? 62 : SecretAlphabet.Length;
            chars[i] = SecretAlphabet[RandomNumberGenerator.GetInt32(bound)];
        }
        return new string(chars);
    }

    // ---- Storage -----------------------------------------------------------

    private void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                var file = AtomicFile.ReadJson<StoreFile>(_storePath, Json);
                if (file != null)
                    foreach (var k in file.Keys)
                        if (!string.IsNullOrEmpty(k.Id)) _keys[k.Id] = k;
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException)
            {
                // Once this is set, Find returns null and every save throws, so a damaged file is
                // never overwritten with an empty store.
                _unreadable = true;
                LogMessage?.Invoke("[S3] s3-keys.json is unreadable; S3 access keys are disabled until it is repaired.");
            }
            // Set even after a failed read: the file is not read again by this instance.
            _loaded = true;
        }
    }

    private void SaveLocked()
    {
        if (_unreadable) throw new InvalidOperationException("The S3 key store is unreadable.");
        AtomicFile.WriteJson(_storePath, new StoreFile
        {
            Keys = _keys.Values.OrderBy(k => k.CreatedUtc).ToList()
        }, Json);
    }

    private sealed class StoreFile
    {
        public int Version { get; set; } = 1;
        public List<S3KeyRecord> Keys { get; set; } = new();
    }

    // ---- Lookup ------------------------------------------------------------

    public S3KeyRecord? Find(string? id)
    {
        // Over-long IDs are refused before the store is loaded.
        if (string.IsNullOrEmpty(id) || id.Length > 128) return null;
        EnsureLoaded();
        lock (_lock) return _unreadable ? null : _keys.GetValueOrDefault(id);
    }

    /// <summary>
    /// The purpose string must match the "s3key:" + id used when Create sealed the secret.
    /// </summary>
    public string? GetSecret(S3KeyRecord key) => _secrets.Unprotect(key.SecretProtected, "s3key:" + key.Id);

    // A sealed throwaway so we always attempt a real HMAC before answering "no such key" (timing).
    public string DummySecret()
    {
        // Sealed once and cached; unsealed on each call so an unknown ID costs the same unsealing
        // step as GetSecret.
        var blob = _dummyBlob ??= _secrets.Protect("dummy-secret-for-unknown-access-keys-0000", "s3key:dummy");
        return _secrets.Unprotect(blob, "s3key:dummy") ?? "dummy-secret-for-unknown-access-keys-0000";
    }

    // A key is usable only while it has not expired, its owner still exists (and is active), AND it is
    // the same ACCOUNT the key was issued to. Without that last check a deleted-then-re-created account
    // that happens to share a username would inherit every prior key. `owner` receives the account
    // whose scope the caller re-clamps against on every access.
    public bool IsUsable(S3KeyRecord key, DateTime nowUtc, out User? owner)
    {
        owner = null;
        // Expiry is inclusive: a key whose ExpiresUtc equals now is already unusable, the same
        // rule List uses for Expired.
        if (key.ExpiresUtc is { } exp && exp <= nowUtc) return false;
        var user = _findUser(key.Owner);
        if (user == null || !user.IsActive) return false;
        if (!SameAccount(user, key.OwnerCreatedUtc)) return false;
        owner = user;
        return true;
    }

    // Account equality by creation instant rather than by name. Tolerate small clock/serialisation
    // skew (2 s) but still reject a genuinely different account. A pre-8.7.8 key (OwnerCreatedUtc
    // absent) never matches: that key must be re-created. Treating "absent" as "match" would let the
    // exact username-reuse case this guard exists for straight through.
    private static bool SameAccount(User user, DateTime recordedUtc)
    {
        if (recordedUtc == default) return false;
        // Duration() makes the window symmetric: 1.5 s of skew either way matches, 2.5 s does not.
        return (S3Time.AsUtc(user.CreatedAt) - recordedUtc).Duration() <= TimeSpan.FromSeconds(2);
    }

    // ---- Management --------------------------------------------------------

    public List<S3KeyInfo> List(string? owner)
    {
        EnsureLoaded();
        var now = DateTime.UtcNow;
        lock (_lock)
            return _keys.Values
                .Where(k => owner == null || string.Equals(k.Owner, owner, StringComparison.Ordinal))
                .OrderBy(k => k.CreatedUtc)
                .Select(k => new S3KeyInfo
                {
                    Id = k.Id, Label = k.Label, Owner = k.Owner,
                    Buckets = k.Buckets.Select(b => new S3BucketMapping { Name = b.Name, Path = b.Path }).ToList(),
                    ReadOnly = k.ReadOnly, CreatedUtc = k.CreatedUtc, ExpiresUtc = k.ExpiresUtc,
                    LastUsedUtc = k.LastUsedUtc, Expired = k.ExpiresUtc is { } e && e <= now
                }).ToList();
    }

    // Create a key. Returns the record together with the plaintext secret, which the caller shows to
    // the user exactly once; only a sealed copy is persisted.
    public (S3KeyRecord Key, string Secret) Create(User owner, string? label, IReadOnlyList<S3BucketMapping> buckets,
                                                   bool readOnly, int? expiresInDays)
    {
        EnsureLoaded();

        label = (label ?? string.Empty).Trim();
        // Trimmed before truncating, so a 70-character label keeps its first 64 characters; the
        // control-character check applies only to what is kept.
        if (label.Length > MaxLabelLength) label = label[..MaxLabelLength];
        // No control characters — the label is rendered back to the client.
        if (label.Any(char.IsControl)) throw new ArgumentException("The name contains invalid characters.");

        if (buckets.Count == 0) throw new ArgumentException("A key needs at least one bucket.");
        if (buckets.Count > MaxBucketsPerKey)
            throw new ArgumentException($"A key can have at most {MaxBucketsPerKey} buckets.");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in buckets)
        {
            if (!IsValidBucketName(b.Name))
                throw new ArgumentException("Bucket names are 3-63 characters of a-z, 0-9, '-' and '.', start and " +
                                            "end with a letter or digit, and are not \"s3\".");
            // Ordinal comparison is enough because a valid name contains no upper-case letters.
            if (!seen.Add(b.Name)) throw new ArgumentException("Two buckets have the same name.");
        }

        // Null means the key never expires; otherwise 1 to 3650 days.
        if (expiresInDays is { } days && (days < 1 || days > 3650))
            throw new ArgumentException("The expiry must be between 1 and 3650 days.");

        var secret = NewSecret();

        lock (_lock)
        {
            if (_unreadable) throw new InvalidOperationException("The S3 key store is unreadable.");

            // Counts every key stored under this username, expired ones and those left by an
            // earlier account of the same name included.
            var existing = _keys.Values.Count(k => string.Equals(k.Owner, owner.Username, StringComparison.Ordinal));
            if (existing >= MaxKeysPerUser)
                throw new InvalidOperationException($"You can have at most {MaxKeysPerUser} S3 access keys. Revoke one you no longer use.");

            string id;
            // Drawn again on a collision so an existing ID is never handed to a new key.
            do { id = NewId(); } while (_keys.ContainsKey(id));

            var record = new S3KeyRecord
            {
                Id = id,
                SecretProtected = _secrets.Protect(secret, "s3key:" + id),
                Label = label,
                Owner = owner.Username,
                OwnerCreatedUtc = S3Time.AsUtc(owner.CreatedAt),
                Buckets = buckets.Select(b => new S3BucketMapping { Name = b.Name, Path = b.Path }).ToList(),
                ReadOnly = readOnly,
                CreatedUtc = DateTime.UtcNow,
                ExpiresUtc = expiresInDays.HasValue ? DateTime.UtcNow.AddDays(expiresInDays.Value) : null
            };
            // Added before saving so SaveLocked writes it; removed again if the write throws, so
            // memory matches the file.
            _keys[id] = record;
            try { SaveLocked(); }
            catch { _keys.Remove(id); throw; }
            return (record, secret);
        }
    }

    // ---- Revocation --------------------------------------------------------

    public bool Revoke(string? id, string? requester, bool isAdmin)
    {
        EnsureLoaded();
        lock (_lock)
        {
            if (_unreadable || !_keys.TryGetValue(id!, out var key)) return false;
            // A key owned by someone else returns false just like an unknown ID, so the caller
            // cannot tell the two apart.
            if (!isAdmin && !string.Equals(key.Owner, requester, StringComparison.Ordinal)) return false;
            _keys.Remove(id!);
            _lastUsedWritten.Remove(id!);
            try { SaveLocked(); }
            catch { _keys[id!] = key; throw; }
            return true;
        }
    }

    // Record that a key was just used. In-memory always; persisted at most every
    // 'LastUsedWriteInterval' so high-rate S3 clients don't force a full JSON rewrite
    // on every request. Lost updates are harmless for a display-only "last used" timestamp.
    public void Touch(S3KeyRecord key)
    {
        var now = DateTime.UtcNow;
        key.LastUsedUtc = now;
        lock (_lock)
        {
            if (_unreadable) return;
            // Only the in-memory value changes within 5 minutes of the last persisted write: uses
            // at 0, 3 and 6 minutes save at 0 and 6.
            if (_lastUsedWritten.TryGetValue(key.Id, out var lastWritten) && now - lastWritten < LastUsedWriteInterval)
                return;
            // Recorded before the save attempt, so a failed write still waits a full interval
            // before the next try.
            _lastUsedWritten[key.Id] = now;
            try { SaveLocked(); }
            catch { /* best-effort */ }
        }
    }
}
