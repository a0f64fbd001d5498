/*
 * Implements password-protected folders under a storage root. A folder becomes a vault by writing
 * a meta file that holds a PBKDF2 salt, an iteration count and a verifier, and then encrypting the
 * files beneath it in place. Unlocking re-derives the master key from the password, checks it
 * against the meta file, and issues a random token. The token is held in two lock-guarded
 * dictionaries together with the vault path and, optionally, the vault key. Later requests pass
 * that token to IsUnlocked or TryGetKeyFromToken, which accept it only while it is unexpired and
 * for paths the unlocked folder covers. File contents become chunked AES-GCM frames under a
 * per-file key derived from the vault key, and an AES-CBC format is still read and is written
 * where AES-GCM is unavailable.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Http;

namespace FileServerLib.Services;

/// <summary>
/// Encrypted folders ("vaults").
///
/// Each encrypted folder contains a <c>.fsvault</c> JSON meta file with:
///   Version    – 2 for the current format
///   Iterations – PBKDF2 iteration count (600 000 for new vaults)
///   Salt       – base64 random 32-byte salt
///   Verifier   – base64 HMAC-SHA256(master, "fsvault-verify-v2")
/// The vault key is HMAC-SHA256(master, "fsvault-key-v2").
///
/// File encryption format version 2 (vault file magic "FSVAULT2"):
///   [8 bytes magic][uint32_le chunk size][16 bytes file salt]
///   then for each chunk: [ciphertext][16 bytes GCM tag]
///   The 28-byte header is bound as AAD to every frame; the per-file key is
///   HMAC-SHA256(vault key, "fsvault-file-v2" || file salt). Frames are
///   authenticated and decrypted one at a time, keeping memory bounded.
///
/// Legacy files (16-byte IV followed by AES-CBC ciphertext) remain decryptable,
/// and version 0 meta files ({PasswordHash, Salt}) still unlock. A version 0
/// vault is resealed as version 1 after its next successful unlock.
///
/// Unlock tokens are kept only in server memory, optionally together with the
/// vault key.
/// </summary>
public class EncryptedFolderService : IDisposable
{
    private const string MetaFileName   = ".fsvault";
    /// <summary>
    /// Iterations used when a meta file has no positive Iterations value, as in version 0 files;
    /// new vaults always get CurrentIterations.
    /// </summary>
    private const int LegacyIterations  = 100_000;
    private const int CurrentIterations = 600_000;
    /// <summary>
    /// Upper bound on the iteration count read from a meta file, so a meta file with a huge value
    /// cannot make one unlock run PBKDF2 for an unbounded time.
    /// </summary>
    private const int MaxIterations     = 5_000_000;
    private const int KeySize           = 32;
    private const int IvSize            = 16;
    private const string KeyLabel       = "fsvault-key-v2";
    private const string VerifyLabel    = "fsvault-verify-v2";

    // v2 file format
    private const string FileKeyLabel = "fsvault-file-v2";
    /// <summary>
    /// Plaintext bytes per frame written by this code; each frame on disk is this plus the 16-byte
    /// tag, so a full chunk becomes 65552 bytes.
    /// </summary>
    private const int V2ChunkSize     = 65536;
    private const int V2TagSize       = 16;
    private const int V2SaltSize      = 16;
    /// <summary>
    /// 8 magic bytes + 4 chunk-size bytes + 16 salt bytes = 28, so the salt starts at offset 12,
    /// which the span slices below rely on.
    /// </summary>
    private const int V2HeaderSize    = 8 + 4 + V2SaltSize;
    /// <summary>
    /// Range accepted for the chunk size read from a file header; it bounds the buffers
    /// DecryptV2Async allocates to at most 4 MiB plus tag plus one byte.
    /// </summary>
    private const int V2MinChunkSize  = 4 * 1024;
    private const int V2MaxChunkSize  = 4 * 1024 * 1024;
    private static readonly byte[] V2Magic = Encoding.ASCII.GetBytes("FSVAULT2");

    /// <summary>
    /// Cap on stored tokens; AddToken evicts entries before adding once this many exist.
    /// </summary>
    private const int MaxTokens = 5000;
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Static, so it is shared by every instance; with 8 processors at most 4 PBKDF2 runs proceed
    /// at once, and Math.Max keeps a single-processor machine at 1.
    /// </summary>
    private static readonly SemaphoreSlim KdfGate =
        new(Math.Max(1, Environment.ProcessorCount / 2));

    /// <summary>
    /// Storage root; every relative path is resolved against its full path.
    /// </summary>
    private readonly string _rootDirectory;
    private readonly System.Threading.Timer _tokenCleanupTimer;

    // token → (absoluteFolderPath, expiresUtc)
    private readonly Dictionary<string, (string folder, DateTime expires)> _unlockTokens = new();
    // token → vault key (not stored in cookie, server-only)
    private readonly Dictionary<string, byte[]> _tokenKeys = new();
    /// <summary>
    /// Guards both token dictionaries, which share token keys and are always changed together under
    /// it.
    /// </summary>
    private readonly object _lock = new();

    public EncryptedFolderService(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
        // The first sweep runs five minutes after construction and then every five minutes;
        // expired tokens are also dropped lazily when IsUnlocked or TryGetKeyFromToken meets them.
        _tokenCleanupTimer = new System.Threading.Timer(
            _ => CleanupExpiredTokens(),
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Stops only the sweep timer; tokens stay in memory for as long as the instance does.
    /// </summary>
    public void Dispose() => _tokenCleanupTimer.Dispose();

    /// <summary>
    /// Runs on a timer thread, so it takes _lock like every other token access.
    /// </summary>
    private void CleanupExpiredTokens()
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // Materialised with ToList before removing, because removing from a dictionary while
            // enumerating it would throw.
            var expired = _unlockTokens
                .Where(kv => kv.Value.expires < now)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var token in expired)
                RemoveTokenNoLock(token);

            // Drops any cached key whose token no longer has an entry in _unlockTokens.
            foreach (var orphan in _tokenKeys.Keys.Where(k => !_unlockTokens.ContainsKey(k)).ToList())
                _tokenKeys.Remove(orphan);
        }
    }

    /// <summary>
    /// Caller must already hold _lock; removes the token from both dictionaries so the folder entry
    /// and its cached key leave together.
    /// </summary>
    private void RemoveTokenNoLock(string token)
    {
        _unlockTokens.Remove(token);
        _tokenKeys.Remove(token);
    }

    /// <summary>
    /// Registers a token for 30 minutes from now; a null key grants folder access only, so
    /// TryGetKeyFromToken later returns false for it.
    /// </summary>
    private void AddToken(string token, string absFolder, byte[]? key)
    {
        lock (_lock)
        {
            // Eviction runs only at the cap: expired tokens go first, then enough of those with
            // the earliest expiry to leave room for one more.
            if (_unlockTokens.Count >= MaxTokens)
            {
                var now = DateTime.UtcNow;
                foreach (var stale in _unlockTokens
                    .Where(kv => kv.Value.expires < now)
                    .Select(kv => kv.Key).ToList())
                {
                    RemoveTokenNoLock(stale);
                }

                // Example: 5000 live tokens with none expired gives Take(1), so the one expiring
                // soonest is removed and the count after adding is 5000 again; if the first pass
                // freed space, the count is zero or negative and Take removes nothing.
                foreach (var oldest in _unlockTokens
                    .OrderBy(kv => kv.Value.expires)
                    .Take(_unlockTokens.Count - MaxTokens + 1)
                    .Select(kv => kv.Key).ToList())
                {
                    RemoveTokenNoLock(oldest);
                }
            }

            // Indexer assignment overwrites an existing entry rather than throwing.
            _unlockTokens[token] = (absFolder, DateTime.UtcNow.Add(TokenLifetime));
            if (key is not null)
                _tokenKeys[token] = key;
        }
    }

    // ── Encrypt folder in place ───────────────────────────────────────────────

    public async Task<bool> EncryptFolderAsync(string relativeFolderPath, string password)
    {
        // Throws RequestRejectedException for invalid, reserved or root paths before any file is
        // touched.
        var absFolder = ResolveForEncrypt(relativeFolderPath);
        if (!Directory.Exists(absFolder)) return false;

        var metaPath = Path.Combine(absFolder, MetaFileName);
        // An existing meta file means the folder is already a vault, so it returns false instead
        // of encrypting twice.
        if (File.Exists(metaPath)) return false;

        // Checked after the folder checks, so a missing folder returns false even with an empty
        // password.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A password is required", nameof(password));

        var salt = RandomNumberGenerator.GetBytes(KeySize);
        var master = await DeriveMasterAsync(password, salt, CurrentIterations);
        // The vault key is a label HMAC of the master key rather than the master itself, so the
        // stored verifier and the key come from separate derivations.
        var key = HmacWithLabel(master, KeyLabel);

        var meta = new VaultMeta
        {
            Version = 2,
            Iterations = CurrentIterations,
            Salt = Convert.ToBase64String(salt),
            Verifier = Convert.ToBase64String(HmacWithLabel(master, VerifyLabel)),
            PasswordHash = string.Empty
        };
        // The meta file is written before any file, so IsEncryptedFolder reports the folder as a
        // vault from here on and a second call returns false.
        await WriteMetaAsync(absFolder, meta);

        // Each file is encrypted to a temp file and moved over the original; an exception from one
        // file propagates and ends the loop.
        foreach (var absFile in EnumerateEncryptableFiles(absFolder))
            await EncryptFileInPlaceAsync(absFile, key);

        return true;
    }

    /// <summary>
    /// Creates the folder if needed and turns it into a vault with encKey used as the password; an
    /// existing vault is left as it is.
    /// </summary>
    public async Task EnsurePrivateFolderAsync(string relativeFolderPath, string encKey)
    {
        var absFolder = ResolveForEncrypt(relativeFolderPath);
        Directory.CreateDirectory(absFolder);
        if (!IsEncryptedFolder(relativeFolderPath))
            await EncryptFolderAsync(relativeFolderPath, encKey);
    }

    /// <summary>
    /// Checks the path in stages, each failure mapping to a 400 or 403 rejection, and returns the
    /// absolute folder path without a trailing separator.
    /// </summary>
    private string ResolveForEncrypt(string? relativeFolderPath)
    {
        var normalized = PathGuard.NormalizeRelative(relativeFolderPath)
            ?? throw new RequestRejectedException(400, "Invalid folder path");
        if (normalized == "/")
            throw new RequestRejectedException(400, "The root folder cannot be encrypted");
        if (PathGuard.IsReserved(normalized))
            throw new RequestRejectedException(403, "Access denied");
        var absPath = PathGuard.ResolveUnderRoot(_rootDirectory, normalized)
            ?? throw new RequestRejectedException(400, "Folder is outside the storage root");
        // Second root check on the resolved absolute path, so an input that resolves to the root
        // is refused even when its normalized form is not "/".
        if (string.Equals(Path.TrimEndingDirectorySeparator(absPath),
                          Path.TrimEndingDirectorySeparator(Path.GetFullPath(_rootDirectory)),
                          StorageRouter.PathComparison))
            throw new RequestRejectedException(400, "The root folder cannot be encrypted");
        return Path.TrimEndingDirectorySeparator(absPath);
    }

    /// <summary>
    /// Walks the tree depth first with an explicit stack and yields files lazily; each directory's
    /// file list is fetched in full before any of its files is yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateEncryptableFiles(string absFolder)
    {
        var pending = new Stack<string>();
        pending.Push(absFolder);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var f in Directory.GetFiles(current))
            {
                var name = Path.GetFileName(f);
                // Skips the meta file and any file carrying the temp-name prefix this class uses
                // for meta writes and in-place encryption.
                if (name != MetaFileName &&
                    !name.StartsWith(".fsvault_encrypt_", StringComparison.OrdinalIgnoreCase))
                    yield return f;
            }

            foreach (var d in Directory.GetDirectories(current))
            {
                // A subfolder with its own meta file is a separate vault with its own key, so
                // neither it nor anything below it is encrypted here.
                if (File.Exists(Path.Combine(d, MetaFileName))) continue; // nested vault
                pending.Push(d);
            }
        }
    }

    // ── Unlock ────────────────────────────────────────────────────────────────

    public bool IsEncryptedFolder(string relativeFolderPath)
    {
        // TryAbsPath returns null for paths outside the root, which are then reported as not
        // encrypted.
        var absPath = TryAbsPath(relativeFolderPath);
        return absPath is not null && File.Exists(Path.Combine(absPath, MetaFileName));
    }

    /// <summary>Returns true if the given path is inside an unlocked encrypted folder.</summary>
    public bool IsUnlocked(string relativePath, string? unlockToken)
    {
        if (string.IsNullOrEmpty(unlockToken)) return false;
        var absPath = TryAbsPath(relativePath);
        if (absPath is null) return false;
        lock (_lock)
        {
            if (!_unlockTokens.TryGetValue(unlockToken, out var info)) return false;
            // Expired tokens are removed on sight, not only by the timer.
            if (info.expires < DateTime.UtcNow) { RemoveTokenNoLock(unlockToken); return false; }
            // Access covers every path StorageRouter.IsWithinRoot places under the token's folder,
            // not just the folder itself.
            return StorageRouter.IsWithinRoot(absPath, info.folder);
        }
    }

    /// <summary>
    /// Returns the deepest ancestor (or self) of <paramref name="relativePath"/>
    /// that is an encrypted folder, within the storage root.  Returns null if
    /// none exist.
    /// </summary>
    public string? FindEncryptedAncestor(string relativePath)
    {
        // Only slashes are normalized here; each candidate is resolved and checked through
        // IsEncryptedFolder and hence TryAbsPath.
        var trimmed = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (IsEncryptedFolder(trimmed)) return trimmed;
        var parts = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        // Example: "a/b/c" checks "a/b/c" above, then "a/b" and "a" here; the loop stops at i = 1,
        // so the empty prefix, the storage root, is never tested.
        for (int i = parts.Length - 1; i >= 1; i--)
        {
            var ancestor = string.Join("/", parts.Take(i));
            if (IsEncryptedFolder(ancestor)) return ancestor;
        }
        return null;
    }

    /// <summary>
    /// Grants folder access only; no key is cached, so TryGetKeyFromToken fails for this token.
    /// </summary>
    public async Task<string?> UnlockAsync(string relativeFolderPath, string password)
    {
        var vault = await OpenVaultAsync(relativeFolderPath, password);
        if (vault is null) return null;
        var token = GenerateToken();
        AddToken(token, vault.Value.absFolder, key: null);
        return token;
    }

    /// <summary>
    /// Like UnlockAsync, but caches the vault key server-side under the token, so later requests
    /// can decrypt through TryGetKeyFromToken without the password.
    /// </summary>
    public async Task<string?> UnlockWithKeyAsync(string relativeFolderPath, string password)
    {
        var vault = await OpenVaultAsync(relativeFolderPath, password);
        if (vault is null) return null;
        var token = GenerateToken();
        AddToken(token, vault.Value.absFolder, vault.Value.key);
        return token;
    }

    /// <summary>
    /// Verifies the password and returns the key and vault salt directly, without creating a token.
    /// </summary>
    public async Task<(byte[] key, byte[] salt)?> GetFolderKeyAsync(string relativeFolderPath, string password)
    {
        var vault = await OpenVaultAsync(relativeFolderPath, password);
        return vault is null ? null : (vault.Value.key, vault.Value.salt);
    }

    /// <summary>Retrieves the cached encryption key associated with an unlock token.</summary>
    public bool TryGetKeyFromToken(string? unlockToken, string relativeFolderPath, out byte[]? key)
    {
        // key stays null on every false return.
        key = null;
        if (string.IsNullOrEmpty(unlockToken)) return false;
        var absPath = TryAbsPath(relativeFolderPath);
        if (absPath is null) return false;
        lock (_lock)
        {
            if (!_unlockTokens.TryGetValue(unlockToken, out var info)) return false;
            if (info.expires < DateTime.UtcNow)
            {
                RemoveTokenNoLock(unlockToken);
                return false;
            }
            if (!StorageRouter.IsWithinRoot(absPath, info.folder)) return false;
            // A live token for the right folder still returns false here if it was created without
            // a key.
            return _tokenKeys.TryGetValue(unlockToken, out key);
        }
    }

    /// <summary>Returns the vault key of any live token unlocked at exactly <paramref name="relativeFolderPath"/>.</summary>
    public byte[]? TryGetAnyKey(string relativeFolderPath)
    {
        // Expired tokens are skipped but not removed; the folder must equal the token's folder
        // exactly, and the first keyed match in dictionary order is returned.
        var absPath = TryAbsPath(relativeFolderPath);
        if (absPath is null) return null;
        lock (_lock)
        {
            foreach (var (token, info) in _unlockTokens)
            {
                if (info.expires < DateTime.UtcNow) continue;
                if (!string.Equals(info.folder, absPath, StorageRouter.PathComparison)) continue;
                if (_tokenKeys.TryGetValue(token, out var key)) return key;
            }
        }
        return null;
    }

    /// <summary>
    /// Verifies the password and returns the vault key together with the
    /// vault directory, reading the folder meta file only once.
    /// </summary>
    private async Task<(byte[] key, byte[] salt, string absFolder)?> OpenVaultAsync(
        string relativeFolderPath, string password)
    {
        // Every failure, whether empty password, bad path, missing or unreadable meta, malformed
        // JSON or wrong password, collapses to null.
        if (string.IsNullOrEmpty(password)) return null;
        var absFolder = TryAbsPath(relativeFolderPath);
        if (absFolder is null) return null;
        var metaText = await ReadMetaTextAsync(absFolder);
        if (metaText is null) return null;

        VaultMeta? meta;
        try
        {
            meta = JsonSerializer.Deserialize<VaultMeta>(metaText);
        }
        catch (JsonException)
        {
            return null;
        }
        // A meta file holding the JSON literal null deserializes to null and is rejected here.
        if (meta is null) return null;

        var derived = await DeriveKeyAsync(meta, password);
        if (derived is null) return null;
        var (key, master) = derived.Value;
        // This cannot throw: DeriveKeyAsync already returned null if Salt was not valid base64.
        var salt = Convert.FromBase64String(meta.Salt);

        // The reseal runs only after a correct password, and its outcome does not change the key
        // returned.
        if (meta.Version == 0)
            await TrySealLegacyMetaAsync(absFolder, meta, metaText, master, password);

        return (key, salt, absFolder);
    }

    /// <summary>
    /// Verifies the password against the meta file and returns the vault key
    /// together with the derived master key, or null if it does not match.
    /// </summary>
    private static async Task<(byte[] key, byte[] master)?> DeriveKeyAsync(VaultMeta meta, string password)
    {
        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(meta.Salt);
        }
        catch (FormatException)
        {
            return null;
        }
        if (salt.Length == 0) return null;

        // Versions outside 0..2 are refused before the costly PBKDF2 run.
        if (meta.Version is < 0 or > 2) return null;
        // Example: Iterations 0, as in a version 0 file, gives 100000; 600000 stays 600000;
        // 9000000 is cut to 5000000.
        var iterations = meta.Iterations > 0 ? Math.Min(meta.Iterations, MaxIterations) : LegacyIterations;
        var derived = await DeriveMasterAsync(password, salt, iterations);

        // Version 2: the verifier and the vault key are two different HMACs of the master, so the
        // key returned differs from the master.
        if (meta.Version == 2)
        {
            if (!VerifierMatches(derived, meta.Verifier)) return null;
            return (HmacWithLabel(derived, KeyLabel), derived);
        }

        // Version 1: the same verifier check, but the master itself is the vault key.
        if (meta.Version == 1)
        {
            if (!VerifierMatches(derived, meta.Verifier)) return null;
            return (derived, derived);
        }

        // Version 0: the PBKDF2 output is compared with the stored hash in constant time, and
        // FixedTimeEquals returns false on a length mismatch; the derived bytes also serve as the
        // vault key.
        byte[] storedHash;
        try
        {
            storedHash = Convert.FromBase64String(meta.PasswordHash);
        }
        catch (FormatException)
        {
            return null;
        }

        return CryptographicOperations.FixedTimeEquals(derived, storedHash)
            ? (derived, derived)
            : null;
    }

    /// <summary>
    /// A missing or malformed verifier fails the check instead of throwing.
    /// </summary>
    private static bool VerifierMatches(byte[] master, string? verifier)
    {
        byte[] stored;
        try
        {
            stored = Convert.FromBase64String(verifier ?? string.Empty);
        }
        catch (FormatException)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            HmacWithLabel(master, VerifyLabel), stored);
    }

    /// <summary>
    /// Reseals a correct-password v0 vault behind the v1 verifier.
    /// Best-effort: a failed seal falls back to the original meta text.
    /// </summary>
    private async Task TrySealLegacyMetaAsync(
        string absFolder, VaultMeta legacy, string originalText, byte[] master, string password)
    {
        try
        {
            // Keeps the legacy Salt and Iterations so the same password derives the same master,
            // and a version 1 vault uses that master as its key, so files encrypted under version
            // 0 stay readable.
            var upgraded = new VaultMeta
            {
                Version = 1,
                Iterations = legacy.Iterations > 0 ? legacy.Iterations : LegacyIterations,
                Salt = legacy.Salt,
                Verifier = Convert.ToBase64String(HmacWithLabel(master, VerifyLabel)),
                PasswordHash = string.Empty
            };
            await WriteMetaAsync(absFolder, upgraded);

            // A torn meta write must not lock the owner out: confirm the new
            // meta still opens, otherwise roll back to the original bytes.
            var metaText = await ReadMetaTextAsync(absFolder);
            var reread = metaText is null ? null
                : JsonSerializer.Deserialize<VaultMeta>(metaText);
            var check = reread is null ? null : await DeriveKeyAsync(reread, password);
            // Compared with master because a version 1 meta returns the master as its key.
            if (check is null || !CryptographicOperations.FixedTimeEquals(check.Value.key, master))
                await WriteMetaTextAsync(absFolder, originalText);
        }
        catch
        {
            // Any exception, including malformed JSON on re-read, restores the original text; a
            // failure here too is swallowed so the unlock still succeeds.
            try { await WriteMetaTextAsync(absFolder, originalText); } catch { /* keep token alive */ }
        }
    }

    // ── Stream-based encryption / decryption ─────────────────────────────────

    /// <summary>
    /// Encrypts a stream and returns the encrypted bytes in memory.
    /// Format: custom v2 authenticated-encryption header (see class docs).
    /// </summary>
    public static async Task<byte[]> EncryptStreamAsync(Stream plainStream, byte[] key)
    {
        // The whole ciphertext is held in memory here; EncryptToStreamAsync writes it out as it
        // goes.
        using var output = new MemoryStream();
        var ok = await EncryptToStreamAsync(plainStream, key, output);
        // Turns the false result into an exception, since the byte-array return has no failure
        // value.
        if (!ok) throw new CryptographicException("Encryption failed");
        return output.ToArray();
    }

    /// <summary>
    /// Encrypts <paramref name="plainStream"/> and writes the encrypted output directly to
    /// <paramref name="outputStream"/> without buffering the entire result in memory.
    /// Returns true on success.
    /// </summary>
    public static async Task<bool> EncryptToStreamAsync(Stream plainStream, byte[] key, Stream outputStream)
    {
        try
        {
            // Any key other than 32 bytes is refused, matching the PBKDF2 and HMAC-SHA256 output
            // size.
            if (key is null || key.Length != KeySize) return false;

            // Without AES-GCM the output uses the IV-plus-CBC format, which DecryptToStreamAsync
            // still reads.
            if (!AesGcm.IsSupported)
                return await EncryptLegacyToStreamAsync(plainStream, key, outputStream);

            // v2 header: magic | chunk size | random per-file salt
            var header = new byte[V2HeaderSize];
            V2Magic.CopyTo(header, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8, 4), V2ChunkSize);
            // A fresh random salt per file gives each file its own key, so frame nonces restarting
            // at counter 0 in every file are not paired with the same key.
            RandomNumberGenerator.Fill(header.AsSpan(12, V2SaltSize));

            var fileKey = DeriveFileKey(key, header.AsSpan(12, V2SaltSize));
            await outputStream.WriteAsync(header);

            using var gcm = new AesGcm(fileKey, V2TagSize);

            // Read an extra byte so the final (possibly empty) chunk is always
            // framed as "last", which also closes truncation holes.
            var buffer = new byte[V2ChunkSize + 1];
            var cipher = new byte[V2ChunkSize];
            var tag = new byte[V2TagSize];
            var nonce = new byte[12];

            // ReadFullAsync fills the buffer unless the stream ends, so a count below the buffer
            // length means the input is exhausted.
            int filled = await ReadFullAsync(plainStream, buffer, 0, buffer.Length);
            ulong counter = 0;
            while (true)
            {
                // One lookahead byte decides the last frame. Example: a 65536-byte input gives one
                // full final frame; 65537 bytes give a full frame and then a 1-byte final frame;
                // an empty input gives one empty frame, 44 bytes in all with the header.
                bool last = filled <= V2ChunkSize;
                int chunkLen = last ? filled : V2ChunkSize;

                SetNonce(nonce, counter, last);
                // The header is the associated data, so changing the magic, chunk size or salt
                // makes every frame fail authentication.
                gcm.Encrypt(nonce, buffer.AsSpan(0, chunkLen), cipher.AsSpan(0, chunkLen), tag, header);
                await outputStream.WriteAsync(cipher.AsMemory(0, chunkLen));
                await outputStream.WriteAsync(tag);

                if (last) break;

                // The lookahead byte becomes the first byte of the next chunk, and the rest of the
                // buffer is refilled behind it.
                buffer[0] = buffer[V2ChunkSize];
                int read = await ReadFullAsync(plainStream, buffer, 1, buffer.Length - 1);
                filled = 1 + read;
                counter++;
            }

            await outputStream.FlushAsync();
            return true;
        }
        catch
        {
            // Any failure, including a stream error, is reported as false; outputStream may
            // already hold part of the output.
            return false;
        }
    }

    /// <summary>Decrypts a byte array and returns the plaintext bytes, or null if authentication fails.</summary>
    public static byte[]? DecryptBytes(byte[] cipherData, byte[] key)
    {
        // Blocks on the async decryptor; over MemoryStreams the awaited calls complete
        // synchronously.
        try
        {
            using var cipherStream = new MemoryStream(cipherData, writable: false);
            using var outputStream = new MemoryStream();
            return DecryptToStreamAsync(cipherStream, key, outputStream).GetAwaiter().GetResult()
                ? outputStream.ToArray()
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Decrypts <paramref name="cipherStream"/> and writes the plaintext to
    /// <paramref name="outputStream"/>. v2 frames are authenticated before any
    /// plaintext is released for them, so callers must discard the output when
    /// this returns false.
    /// </summary>
    public static async Task<bool> DecryptToStreamAsync(Stream cipherStream, byte[] key, Stream outputStream)
    {
        try
        {
            if (key is null || key.Length != KeySize) return false;

            // Sixteen bytes cover both the 8-byte magic and the legacy IV, so one read serves both
            // format checks.
            var first = new byte[16]; // covers the v2 magic and the legacy IV
            int got = await ReadFullAsync(cipherStream, first, 0, 16);
            // Fewer than 16 bytes matches neither format.
            if (got < 16) return false;

            if (first.AsSpan(0, V2Magic.Length).SequenceEqual(V2Magic))
                return await DecryptV2Async(cipherStream, first, key, outputStream);

            // Anything not starting with the magic is treated as legacy, with the 16 bytes already
            // read used as the IV.
            return await DecryptLegacyAsync(cipherStream, first, key, outputStream);
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> DecryptV2Async(
        Stream cipherStream, byte[] firstBlock, byte[] key, Stream outputStream)
    {
        // A v2 file cannot be read on a platform without AES-GCM.
        if (!AesGcm.IsSupported) return false;

        var header = new byte[V2HeaderSize];
        firstBlock.CopyTo(header, 0);

        // Completes the 28-byte header: 16 bytes are already in firstBlock, and 12 more are read.
        int rest = await ReadFullAsync(cipherStream, header, 16, V2HeaderSize - 16);
        if (rest < V2HeaderSize - 16) return false;

        // The chunk size comes from the file rather than the constant, so the decoder follows
        // whatever size the writer recorded, within the allowed range.
        int chunkSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8, 4));
        if (chunkSize < V2MinChunkSize || chunkSize > V2MaxChunkSize) return false;

        var fileKey = DeriveFileKey(key, header.AsSpan(12, V2SaltSize));
        using var gcm = new AesGcm(fileKey, V2TagSize);

        int frameSize = chunkSize + V2TagSize;
        // One extra byte for the same lookahead as encryption: a read of exactly frameSize bytes
        // or fewer with nothing after marks the final frame.
        byte[] buffer = new byte[frameSize + 1];
        byte[] plain = new byte[chunkSize];
        var nonce = new byte[12];

        int filled = await ReadFullAsync(cipherStream, buffer, 0, buffer.Length);
        ulong counter = 0;
        while (true)
        {
            bool last = filled <= frameSize;
            int frameLen = last ? filled : frameSize;
            // A final piece shorter than a tag cannot be a frame.
            if (frameLen < V2TagSize) return false; // truncated frame

            int ctLen = frameLen - V2TagSize;
            // GCM checks both the counter and the last flag: dropping, reordering or cutting off
            // trailing frames changes the nonce a frame is decrypted with, so Decrypt throws and
            // the caller's catch returns false.
            SetNonce(nonce, counter, last);
            gcm.Decrypt(nonce, buffer.AsSpan(0, ctLen), buffer.AsSpan(ctLen, V2TagSize),
                plain.AsSpan(0, ctLen), header);
            // Each frame's plaintext is written only after its tag checks, but earlier frames are
            // already written when a later one fails.
            await outputStream.WriteAsync(plain.AsMemory(0, ctLen));

            if (last) break;

            buffer[0] = buffer[frameSize];
            int read = await ReadFullAsync(cipherStream, buffer, 1, buffer.Length - 1);
            filled = 1 + read;
            counter++;
        }

        await outputStream.FlushAsync();
        return true;
    }

    /// <summary>
    /// Aes.Create defaults to CBC with PKCS7 padding; the random IV is written in the clear ahead
    /// of the ciphertext, which is the layout DecryptLegacyAsync expects.
    /// </summary>
    private static async Task<bool> EncryptLegacyToStreamAsync(Stream plainStream, byte[] key, Stream outputStream)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        await outputStream.WriteAsync(aes.IV, 0, aes.IV.Length);

        using var encryptor = aes.CreateEncryptor();
        // leaveOpen keeps outputStream usable after the CryptoStream is disposed.
        var cs = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write, leaveOpen: true);
        await using var _ = cs;
        await plainStream.CopyToAsync(cs);
        // Writes the final padded block; without it the last partial block would not be output.
        cs.FlushFinalBlock();
        await outputStream.FlushAsync();
        return true;
    }

    /// <summary>
    /// Legacy format: the 16-byte IV has already been consumed; the remaining ciphertext is
    /// streamed through CryptoStream into <paramref name="outputStream"/>.
    /// </summary>
    private static async Task<bool> DecryptLegacyAsync(
        Stream cipherStream, byte[] iv, byte[] key, Stream outputStream)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        var cs = new CryptoStream(cipherStream, decryptor, CryptoStreamMode.Read);
        await using var _ = cs;
        // Padding is checked when the final block is read, and an exception thrown there becomes
        // false in DecryptToStreamAsync.
        await cs.CopyToAsync(outputStream);
        return true;
    }

    /// <summary>
    /// Builds a 12-byte nonce: bytes 0-2 zero, bytes 3-10 the big-endian frame counter, byte 11 the
    /// last-frame flag. Example: counter 2 on the final frame gives 00 00 00 00 00 00 00 00 00 00
    /// 02 01.
    /// </summary>
    private static void SetNonce(byte[] nonce, ulong counter, bool last)
    {
        Array.Clear(nonce);
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(3, 8), counter);
        nonce[11] = last ? (byte)1 : (byte)0;
    }

    /// <summary>
    /// File key = HMAC-SHA256(vaultKey, UTF-8 label bytes followed by the 16-byte salt), which is
    /// 32 bytes and so keys AES-256-GCM.
    /// </summary>
    private static byte[] DeriveFileKey(byte[] vaultKey, ReadOnlySpan<byte> fileSalt)
    {
        var label = Encoding.UTF8.GetBytes(FileKeyLabel);
        var input = new byte[label.Length + fileSalt.Length];
        label.CopyTo(input, 0);
        fileSalt.CopyTo(input.AsSpan(label.Length));
        return HMACSHA256.HashData(vaultKey, input);
    }

    /// <summary>
    /// Returns less than count only when the stream ends; callers use that as their end-of-data
    /// signal.
    /// </summary>
    private static async Task<int> ReadFullAsync(Stream stream, byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total));
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private string? TryAbsPath(string relativePath)
    {
        try
        {
            // Backslashes and leading slashes are normalized so the input is always joined under
            // the root and never read as a rooted path.
            var rel = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            var root = Path.GetFullPath(_rootDirectory);
            // GetFullPath resolves ".." segments before the containment check, so "a/../../x" is
            // judged by where it actually lands.
            var abs = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                Path.Join(root, rel.Replace('/', Path.DirectorySeparatorChar))));
            return StorageRouter.IsWithinRoot(abs, root) ? abs : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths become null instead of exceptions.
            return null;
        }
    }

    /// <summary>PBKDF2 on the thread pool, with a small gate to bound CPU-heavy work under concurrent unlocks.</summary>
    private static async Task<byte[]> DeriveMasterAsync(string password, byte[] salt, int iterations)
    {
        // Waits for a gate slot before starting; Release in finally frees the slot even if PBKDF2
        // throws.
        await KdfGate.WaitAsync();
        try
        {
            return await Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(
                password, salt, iterations, HashAlgorithmName.SHA256, KeySize));
        }
        finally
        {
            KdfGate.Release();
        }
    }

    private static byte[] HmacWithLabel(byte[] master, string label)
        => HMACSHA256.HashData(master, Encoding.UTF8.GetBytes(label));

    /// <summary>
    /// 32 random bytes encoded as a 44-character base64 token.
    /// </summary>
    private static string GenerateToken()
    {
        var bytes = new byte[KeySize];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    private static Task WriteMetaAsync(string absFolder, VaultMeta meta)
        => WriteMetaTextAsync(absFolder, JsonSerializer.Serialize(meta));

    /// <summary>
    /// Writes to a temp file in the same folder and then moves it over the meta file, so a write
    /// that fails midway leaves the existing meta file in place; the temp is deleted in finally if
    /// the move did not happen.
    /// </summary>
    private static async Task WriteMetaTextAsync(string absFolder, string json)
    {
        var path = Path.Combine(absFolder, MetaFileName);
        var temp = Path.Combine(absFolder, $".fsvault_encrypt_{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns null for a missing or unreadable file, which callers treat as not a vault.
    /// </summary>
    private static async Task<string?> ReadMetaTextAsync(string absFolder)
    {
        var path = Path.Combine(absFolder, MetaFileName);
        if (!File.Exists(path)) return null;
        try { return await File.ReadAllTextAsync(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Encrypts to a temp file beside the original and replaces the original only on success; on
    /// failure the original remains and the temp is deleted.
    /// </summary>
    private static async Task EncryptFileInPlaceAsync(string absoluteFilePath, byte[] key)
    {
        var tempPath = Path.Combine(
            Path.GetDirectoryName(absoluteFilePath) ?? Path.GetTempPath(),
            $".fsvault_encrypt_{Guid.NewGuid():N}.tmp");
        try
        {
            // Both streams are closed at the end of this block, before the move, so neither file
            // is held open when it is replaced.
            await using (var input = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                bool ok = await EncryptToStreamAsync(input, key, output);
                if (!ok)
                    throw new IOException("Failed to encrypt file in place.");
            }

            File.Move(tempPath, absoluteFilePath, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// JSON shape of the meta file; version 0 files lack Version, Iterations and Verifier, which
    /// then keep their defaults of 0 and the empty string.
    /// </summary>
    private class VaultMeta
    {
        public int Version { get; set; }
        public int Iterations { get; set; }
        public string PasswordHash { get; set; } = "";
        public string Salt { get; set; } = "";
        public string Verifier { get; set; } = "";
    }
}
