using System.Security.Cryptography;
using System.Text.Json;

namespace FileServerLib.Services.Passkeys;

/// <summary>What the manage page shows of one passkey; never the key itself.</summary>
public sealed class PasskeyInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime? LastUsedAt { get; init; }
    public bool BackupEligible { get; init; }
    public bool BackupState { get; init; }
    public bool? Discoverable { get; init; }
    public string? Attachment { get; init; }
    public List<string> Transports { get; init; } = new();
}

/// <summary>
/// Registered passkeys and each account's WebAuthn user handle, in <c>.fsdata/passkeys.json</c>.
/// A file that exists but cannot be read marks the store unreadable: nothing is then added or
/// signed in, and the file is not overwritten.
/// </summary>
public sealed class PasskeyStore
{
    public enum AddResult
    {
        Added,
        Duplicate,
        LimitReached,
        Unavailable
    }

    private sealed class StoreFile
    {
        public List<PasskeyRecord> Records { get; set; } = new();
        /// <summary>username → base64url user handle.</summary>
        public Dictionary<string, string> UserHandles { get; set; } = new(StringComparer.Ordinal);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly object _lock = new();
    private StoreFile _data = new();

    public event Action<string>? LogMessage;

    public bool IsUnreadable { get; private set; }

    public PasskeyStore(string rootDirectory)
    {
        _path = Path.Combine(rootDirectory, ".fsdata", "passkeys.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        try
        {
            _data = AtomicFile.ReadJson<StoreFile>(_path, Json) ?? new StoreFile();
            _data.UserHandles = new Dictionary<string, string>(_data.UserHandles ?? new(), StringComparer.Ordinal);
            _data.Records ??= new();
        }
        catch (Exception ex)
        {
            IsUnreadable = true;
            LogMessage?.Invoke($"[Passkeys] passkeys.json could not be read; passkeys are unavailable: {ex.Message}");
        }
    }

    private bool Save()
    {
        try
        {
            AtomicFile.WriteJson(_path, _data, Json);
            return true;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"[Passkeys] passkeys.json could not be saved: {ex.Message}");
            return false;
        }
    }

    public int Count { get { lock (_lock) return _data.Records.Count; } }

    public int CountFor(string username)
    {
        lock (_lock) return _data.Records.Count(r => r.Username == username);
    }

    public List<PasskeyRecord> ListFor(string username)
    {
        lock (_lock) return _data.Records.Where(r => r.Username == username).OrderBy(r => r.CreatedAt).ToList();
    }

    public PasskeyRecord? Find(string credentialId)
    {
        lock (_lock) return _data.Records.FirstOrDefault(r => r.Id == credentialId);
    }

    public string? FindUserByHandle(byte[] handle)
    {
        var encoded = Base64Url.Encode(handle);
        lock (_lock)
        {
            foreach (var kv in _data.UserHandles)
                if (CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(kv.Value), System.Text.Encoding.ASCII.GetBytes(encoded)))
                    return kv.Key;
        }
        return null;
    }

    /// <summary>A random 32-byte handle per account, made once and kept, so it never reveals the name.</summary>
    public byte[] GetOrCreateUserHandle(string username)
    {
        lock (_lock)
        {
            if (_data.UserHandles.TryGetValue(username, out var existing) && Base64Url.TryDecode(existing, 64) is { } bytes)
                return bytes;
            var handle = RandomNumberGenerator.GetBytes(32);
            _data.UserHandles[username] = Base64Url.Encode(handle);
            if (!IsUnreadable) Save();
            return handle;
        }
    }

    public AddResult Add(PasskeyRecord record, int maxPerUser)
    {
        lock (_lock)
        {
            if (IsUnreadable) return AddResult.Unavailable;
            if (_data.Records.Any(r => r.Id == record.Id)) return AddResult.Duplicate;
            if (maxPerUser > 0 && _data.Records.Count(r => r.Username == record.Username) >= maxPerUser) return AddResult.LimitReached;
            _data.Records.Add(record);
            if (!Save())
            {
                _data.Records.Remove(record);
                return AddResult.Unavailable;
            }
            return AddResult.Added;
        }
    }

    public PasskeyRecord? Remove(string username, string id)
    {
        lock (_lock)
        {
            if (IsUnreadable) return null;
            var record = _data.Records.FirstOrDefault(r => r.Id == id && r.Username == username);
            if (record == null) return null;
            _data.Records.Remove(record);
            Save();
            return record;
        }
    }

    public bool Rename(string username, string id, string name)
    {
        lock (_lock)
        {
            if (IsUnreadable) return false;
            var record = _data.Records.FirstOrDefault(r => r.Id == id && r.Username == username);
            if (record == null) return false;
            record.Name = name;
            return Save();
        }
    }

    /// <summary>Drops an account's keys and its user handle.</summary>
    public void RemoveAll(string username)
    {
        lock (_lock)
        {
            if (IsUnreadable) return;
            var removed = _data.Records.RemoveAll(r => r.Username == username);
            var handle = _data.UserHandles.Remove(username);
            if (removed > 0 || handle) Save();
        }
    }

    /// <summary>
    /// Stores a successful use. False with <paramref name="cloned"/> when a counting authenticator's
    /// counter did not move forward (WebAuthn §6.1.1); false otherwise when the key is gone.
    /// </summary>
    public bool TryRecordUse(string credentialId, long signCount, bool backupState, out bool cloned)
    {
        cloned = false;
        lock (_lock)
        {
            if (IsUnreadable) return false;
            var record = _data.Records.FirstOrDefault(r => r.Id == credentialId);
            if (record == null) return false;
            if ((signCount != 0 || record.SignCount != 0) && signCount <= record.SignCount)
            {
                cloned = true;
                return false;
            }
            record.SignCount = signCount;
            record.BackupState = backupState;
            record.LastUsedAt = DateTime.UtcNow;
            return Save();
        }
    }

    public static PasskeyInfo ToInfo(PasskeyRecord record) => new()
    {
        Id = record.Id,
        Name = record.Name,
        CreatedAt = record.CreatedAt,
        LastUsedAt = record.LastUsedAt,
        BackupEligible = record.BackupEligible,
        BackupState = record.BackupState,
        Discoverable = record.Discoverable,
        Attachment = record.Attachment,
        Transports = record.Transports.ToList(),
    };
}
