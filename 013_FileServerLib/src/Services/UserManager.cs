/*
 * Holds accounts and sign-in sessions in concurrent in-memory maps, persists each map to its own
 * JSON store sealed with a per-directory key, and runs the password, app-password, two-factor,
 * passkey and single sign-on sign-in flows. Authenticate, BeginWebLogin, CompleteTwoFactorLogin
 * and SignInVerified all end in FinalizeLogin, which registers the device, creates the session,
 * records the login and publishes audit events. User changes are made under _userLock and then
 * written by PersistUsers. Session changes are either written at once or flagged dirty for the
 * five-minute loop that the constructor starts. Nothing reaches disk until SetUserStorePath and
 * SetSessionStorePath have supplied the store files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Instances are called from many threads at once. The maps are concurrent dictionaries, and the
/// in-place edits of User objects and their security state take _userLock. Dispose stops the
/// background loop and flushes any store still marked dirty.
/// </summary>
public class UserManager : IDisposable
{
    /// <summary>Smallest extension of a sliding expiry that is written back; smaller slides are
    /// skipped so a busy client does not rewrite the session on every request.</summary>
    private static readonly TimeSpan SlideStep = TimeSpan.FromMinutes(1);

    /// <summary>Minimum time between user store rewrites caused by logins alone; later logins
    /// reach disk through the cleanup loop.</summary>
    private static readonly TimeSpan LastLoginPersistInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keyed by username with the default string comparer, so direct lookups are case-sensitive.
    /// HasUserIgnoreCase and TryCreateManagedUser scan the keys case-insensitively instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, User> _users = new();
    /// <summary>
    /// Keyed by TokenId, the uppercase hex SHA-256 of the token, never by the raw token. Sessions
    /// loaded from disk are keyed by their stored hash.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new();
    /// <summary>
    /// Default sliding lifetime for new sessions. ValidateSession also uses it as the upper bound
    /// of each slide.
    /// </summary>
    private readonly TimeSpan _sessionTimeout = TimeSpan.FromHours(24);
    /// <summary>
    /// Cancelled by Dispose, which ends CleanupExpiredSessions at its next delay.
    /// </summary>
    private readonly CancellationTokenSource _cleanupCts = new();
    /// <summary>
    /// Guards compound reads and in-place writes of User fields and their Security lists. The
    /// dictionary alone cannot make these atomic, because Password, app passwords and recovery
    /// codes are changed on the shared objects.
    /// </summary>
    private readonly object _userLock = new();
    /// <summary>
    /// Serialises writes of the user store so two snapshots never write the shared temporary file
    /// of WriteAtomic at the same time.
    /// </summary>
    private readonly object _userPersistLock = new();
    /// <summary>
    /// Serialises writes of the session store, for the same reason as the user store lock.
    /// </summary>
    private readonly object _sessionPersistLock = new();
    // Per-directory key cache: a sibling of both store files seeds the protection keys, so a
    // verbatim copy of the store directory still decrypts on the new host.
    private readonly ConcurrentDictionary<string, byte[]> _storeKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Random HMAC key created for each instance. Credential cache keys hold no plaintext password
    /// and mean nothing to another process or after a restart.
    /// </summary>
    private readonly byte[] _credentialCacheKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Absolute cap on a session's age. CreateSessionInternal falls back to ninety days when this
    /// is zero or negative, and LoadPersistedSessions uses it to date sessions that have no
    /// absolute expiry.
    /// </summary>
    public TimeSpan MaxSessionAge { get; set; } = TimeSpan.FromDays(90);
    /// <summary>
    /// Maps an HMAC of username and password to the stored hash it was verified against.
    /// VerifyCredentialsCore can then skip PBKDF2 for CredentialCacheTtl after a successful check.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedCredential> _credentialCache = new(StringComparer.Ordinal);

    /// <summary>Devices remembered per account for new-device notices.</summary>
    private const int MaxSeenDevices = 64;

    /// <summary>Cap on each user's remembered sessions; the oldest is revoked past it.</summary>
    public const int MaxSessionsPerUser = 500;
    /// <summary>
    /// Setup secrets waiting for their first working code. Inserts always use the account's
    /// canonical username.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingTotpSetup> _pendingTotp = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by TokenId of the challenge token, so the raw challenge token handed to the client is
    /// not kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, TwoFactorChallenge> _challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays null until AttachEvents; PublishAuthEvent returns without publishing while it is null.
    /// </summary>
    private ServerEventHub _events;
    /// <summary>
    /// Read through RequireTwoFactor on every call, so changes to the operator's policy apply
    /// without a restart.
    /// </summary>
    private Func<bool> _requireTwoFactor;
    /// <summary>
    /// Within this class only ChangePassword validates against the policy; administrator resets and
    /// account creation do not.
    /// </summary>
    public PasswordPolicy PasswordPolicy { get; } = new();

    /// <summary>
    /// The flag only records a setting for IsAnonymousAllowed to report; no code in this class acts
    /// on it.
    /// </summary>
    public UserManager(bool allowAnonymous = false)
    {
        _allowAnonymous = allowAnonymous;
        // The loop runs fire-and-forget until Dispose cancels it. It catches its own exceptions,
        // so the discarded task never faults.
        _ = Task.Run(() => CleanupExpiredSessions(_cleanupCts.Token));
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes a second Dispose return here instead of cancelling a disposed
        // token source.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        // The loop is cancelled first, so a flush below and a loop iteration are less likely to
        // run together; the persist locks serialise them anyway.
        _cleanupCts.Cancel();
        try
        {
            // Flush pending writes so the store reloaded after restart keeps live users and sessions.
            if (Volatile.Read(ref _usersDirty) == 1)
                PersistUsers();
            if (Volatile.Read(ref _sessionsDirty) == 1)
                PersistSessions();
        }
        catch
        {
        }
        // Disposed only after the flush, so a loop that wakes during the flush still sees a valid
        // token.
        _cleanupCts.Dispose();
    }

    public void SetSessionStorePath(string path)
    {
        _sessionStorePath = path;
        // Loaded sessions are added to, or replace by id, whatever the map already holds; nothing
        // is cleared first.
        LoadPersistedSessions();
    }

    public void SetUserStorePath(string path)
    {
        _userStorePath = path;
        // Loaded users replace same-named entries and leave other in-memory accounts in place.
        LoadPersistedUsers();
    }

    private static void LogError(string message)
    {
        Console.Error.WriteLine($"[FileServer] {message}");
    }

    /// <summary>Stable identifier derived from a token. Sessions are keyed by it, so the token
    /// itself is never written to the session store.</summary>
    private static string TokenId(string token)
    {
        // Any token gives a 64-character uppercase hex string, because SHA-256 yields 32 bytes and
        // ToHexString writes two uppercase digits per byte.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    /// <summary>The value exposed to clients: a digest of the token, never the token itself.</summary>
    private static string IdOf(SessionInfo session)
    {
        // Sessions built here always set Id; the fallback covers records whose Id was never filled
        // in.
        return session.Id ?? TokenId(session.Token);
    }

    private static bool IsSessionHandle(string value)
    {
        // Accepts either letter case, so RevokeSessionById also tries the uppercase form to match
        // the keys. A session token is base64 of 32 bytes, 44 characters long, so no token passes
        // this test.
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    /// <summary>A session is expired once its sliding expiry or its absolute expiry has passed.</summary>
    private static bool IsExpired(SessionInfo session, DateTime now)
    {
        // && binds tighter than ||, so a session expires when its sliding expiry has passed, or
        // when it has an absolute expiry that has passed. A session with no absolute expiry can
        // only expire by sliding.
        return session.ExpiresAt < now || session.AbsoluteExpiresAt is { } absolute && absolute < now;
    }

    private void LoadPersistedSessions()
    {
        // A missing path or file is a first run, not an error, so nothing is loaded and nothing is
        // written.
        if (_sessionStorePath == null || !File.Exists(_sessionStorePath))
            return;
        // Set when any record used an older shape, which forces a rewrite of the whole file in the
        // current shape at the end.
        var migrated = false;

        try
        {
            var json = File.ReadAllText(_sessionStorePath);
            var persisted = JsonSerializer.Deserialize<List<PersistedSession>>(json);
            if (persisted == null)
                return;

            // now is captured after deserialising, so a record whose ExpiresAt took the
            // PersistedSession default of the deserialisation moment is dropped by the next check.
            var now = DateTime.UtcNow;
            foreach (var session in persisted)
            {
                // Uses <= while IsExpired uses <, so a session expiring exactly now is dropped at
                // load but would still validate in memory.
                if (string.IsNullOrWhiteSpace(session.Username) || session.ExpiresAt <= now)
                    continue;

                string id;
                string token;
                // The current shape stores only the token hash, used both as the key and as a
                // placeholder Token. ValidateSession and GetSessionInfo swap in the real token
                // when the client next presents it.
                if (!string.IsNullOrEmpty(session.TokenHash))
                {
                    id = token = session.TokenHash;
                }
                else if (!string.IsNullOrEmpty(session.Token))
                {
                    // Older records held the raw token; it is hashed into the key and kept in
                    // memory, and the rewrite stores only the hash.
                    id = TokenId(session.Token);
                    token = session.Token;
                    migrated = true;
                }
                else
                {
                    // A record with neither a hash nor a token cannot be matched to any request,
                    // so it is skipped.
                    continue;
                }
                string encryptionKey = null;
                if (!string.IsNullOrEmpty(session.EncryptionKeyProtected))
                {
                    // If unsealing fails, the session still loads with a null encryption key
                    // instead of being dropped.
                    encryptionKey = UnprotectText(session.EncryptionKeyProtected, _sessionStorePath, SessionKeyPurpose, out _);
                }
                else if (!string.IsNullOrEmpty(session.EncryptionKey))
                {
                    // A plaintext key from an older file is kept, and migrated makes the rewrite
                    // seal it.
                    encryptionKey = session.EncryptionKey;
                    migrated = true;
                }
                // Sessions persisted before the absolute bound carry the previous wall clock, so
                // the ninety-day cap starts counting at migration instead of throwing them out.
                DateTime absolute;
                if (session.AbsoluteExpiresAt is { } storedAbsolute)
                {
                    absolute = storedAbsolute;
                }
                else
                {
                    // Example: with MaxSessionAge at ninety days, a session migrated now may live
                    // at most ninety days from this load, whatever its original creation time.
                    absolute = now.Add(MaxSessionAge);
                    migrated = true;
                }
                // A stored absolute expiry that has passed drops the session even when its sliding
                // expiry is still in the future.
                if (absolute <= now)
                    continue;
                // A missing creation time becomes the load time, so EnforceSessionCap treats such
                // sessions as the newest.
                var createdAt = session.CreatedAt == default ? now : session.CreatedAt;
                // The indexer overwrites an entry with the same id, so a reload refreshes sessions
                // already in memory.
                _sessions[id] = new SessionInfo
                {
                    Token = token,
                    Id = id,
                    Username = session.Username,
                    CreatedAt = createdAt,
                    ExpiresAt = session.ExpiresAt,
                    AbsoluteExpiresAt = absolute,
                    Lifetime = session.Lifetime,
                    EncryptionKey = encryptionKey,
                    DeviceOS = string.IsNullOrWhiteSpace(session.DeviceOS) ? null : session.DeviceOS,
                    DeviceType = string.IsNullOrWhiteSpace(session.DeviceType) ? null : session.DeviceType,
                    AppVersion = string.IsNullOrWhiteSpace(session.AppVersion) ? null : session.AppVersion,
                    LastUsedAt = session.LastUsedAt,
                    ClientAddress = string.IsNullOrWhiteSpace(session.ClientAddress) ? null : session.ClientAddress,
                    AuthMethod = string.IsNullOrWhiteSpace(session.AuthMethod) ? null : session.AuthMethod,
                    AppPasswordId = string.IsNullOrWhiteSpace(session.AppPasswordId) ? null : session.AppPasswordId,
                };
            }
        }
        catch (Exception ex)
        {
            // The unreadable file stays untouched so it can be restored once the cause is fixed.
            LogError($"Session store could not be read: {ex.GetType().Name}: {ex.Message}");
            // Returns before the migration step, so the unreadable file is never overwritten from
            // here. Sessions read before the failure stay loaded.
            return;
        }

        // A rewrite replaces raw tokens and plaintext keys with hashes and sealed keys. Otherwise
        // the file is only restricted to its owner.
        if (migrated)
            PersistSessions();
        else
            RestrictToOwner(_sessionStorePath);
    }

    private void PersistSessions()
    {
        // The path is read once, so a concurrent SetSessionStorePath cannot switch files in the
        // middle of a write.
        var path = _sessionStorePath;
        if (path == null)
            return;
        lock (_sessionPersistLock)
        {
            try
            {
                // Cleared before the snapshot, so a change made during the write sets the flag
                // again and the cleanup loop writes it later.
                Interlocked.Exchange(ref _sessionsDirty, 0);
                // Each record stores an empty Token and the hash in TokenHash. The encryption key
                // is sealed with a fresh nonce on every write, so the file changes even when the
                // sessions do not.
                var sessions = _sessions.Values.Select(session => new PersistedSession
                {
                    Token = string.Empty,
                    TokenHash = IdOf(session),
                    Username = session.Username,
                    CreatedAt = session.CreatedAt,
                    ExpiresAt = session.ExpiresAt,
                    AbsoluteExpiresAt = session.AbsoluteExpiresAt,
                    Lifetime = session.Lifetime,
                    EncryptionKey = null,
                    EncryptionKeyProtected = string.IsNullOrEmpty(session.EncryptionKey)
                        ? null
                        : ProtectText(session.EncryptionKey, path, SessionKeyPurpose),
                    DeviceOS = session.DeviceOS,
                    DeviceType = session.DeviceType,
                    AppVersion = session.AppVersion,
                    LastUsedAt = session.LastUsedAt,
                    ClientAddress = session.ClientAddress,
                    AuthMethod = session.AuthMethod,
                    AppPasswordId = session.AppPasswordId,
                }).ToList();
                WriteAtomic(path, JsonSerializer.Serialize(sessions));
            }
            catch (Exception ex)
            {
                // A failed write sets the flag again, so the cleanup loop retries every five
                // minutes until the store is writable.
                Volatile.Write(ref _sessionsDirty, 1);
                LogError($"Session store could not be saved: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private string CreateSessionInternal(string username, string encryptionKey, string deviceOS = null, string deviceType = null, string appVersion = null, TimeSpan? sessionLifetime = null, string clientAddress = null, string authMethod = null, string appPasswordId = null)
    {
        // The raw token is 32 random bytes in base64. It is returned to the caller and kept only
        // in memory; the map key is its hash.
        var token = GenerateSessionToken();
        var id = TokenId(token);
        var now = DateTime.UtcNow;
        // A positive requested lifetime becomes the sliding lifetime; a missing, zero or negative
        // one falls back to the 24-hour default.
        var timeout = sessionLifetime is { } lifetime && lifetime > TimeSpan.Zero ? lifetime : _sessionTimeout;
        var maxAge = MaxSessionAge > TimeSpan.Zero ? MaxSessionAge : TimeSpan.FromDays(90);
        // The absolute cap is the longer of the requested lifetime and the maximum age. Example: a
        // 30-day request with a 90-day maximum slides by 30 days and ends by 90; a 180-day request
        // gets 180 for both.
        var absoluteAge = sessionLifetime is { } longer && longer > maxAge ? longer : maxAge;
        // Device strings are trimmed of whitespace but not shortened. Address, method and app
        // password id go through Trim, which also drops control characters and caps them at 64, 32
        // and 32 characters.
        _sessions[id] = new SessionInfo
        {
            Token = token,
            Id = id,
            Username = username,
            CreatedAt = now,
            ExpiresAt = now.Add(timeout),
            AbsoluteExpiresAt = now.Add(absoluteAge),
            Lifetime = timeout,
            EncryptionKey = encryptionKey,
            DeviceOS = string.IsNullOrWhiteSpace(deviceOS) ? null : deviceOS.Trim(),
            DeviceType = string.IsNullOrWhiteSpace(deviceType) ? null : deviceType.Trim(),
            AppVersion = string.IsNullOrWhiteSpace(appVersion) ? null : appVersion.Trim(),
            LastUsedAt = now,
            ClientAddress = Trim(clientAddress, 64),
            AuthMethod = Trim(authMethod, 32),
            AppPasswordId = Trim(appPasswordId, 32),
        };
        // The cap runs before the write, so the store never receives more sessions for this user
        // than the cap allows.
        EnforceSessionCap(username);
        PersistSessions();
        return token;
    }

    /// <summary>Each sign-in remembers a session, so sessions can accumulate without end.
    /// Past the cap the oldest sessions are revoked instead of the new one.</summary>
    private void EnforceSessionCap(string username)
    {
        // Matches the username exactly, unlike LogoutAll and GetSessions, which ignore case.
        var own = _sessions.Where(pair => string.Equals(pair.Value.Username, username, StringComparison.Ordinal)).ToList();
        if (own.Count <= MaxSessionsPerUser)
            return;
        // Oldest by creation time go first. Example: 502 sessions exceed the cap of 500 by two, so
        // the two oldest are removed. TryRemove(pair) leaves an entry alone if another thread has
        // just replaced it.
        foreach (var pair in own.OrderBy(p => p.Value.CreatedAt).Take(own.Count - MaxSessionsPerUser))
            _sessions.TryRemove(pair);
    }

    /// <summary>Legacy fixed key, used when no directory anchor is available.</summary>
    private static byte[] LegacyStoreKey()
    {
        // Depends only on the host name and the OS account, so it is the same on every run there.
        // A store copied to another host or account cannot be opened with it.
        return SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
    }

    private byte[] GetStoreKey(string anchorPath)
    {
        // Without an anchor path, for example before a store path is set, the legacy machine key
        // is used.
        if (string.IsNullOrEmpty(anchorPath))
            return LegacyStoreKey();
        try
        {
            // GetFullPath resolves a relative store path against the current working directory, so
            // the key follows the directory actually used.
            var dir = Path.GetDirectoryName(Path.GetFullPath(anchorPath));
            if (string.IsNullOrEmpty(dir))
                return LegacyStoreKey();
            // Cached per directory for the life of the instance. Later edits to the key file on
            // disk are not seen until a new instance loads it.
            if (_storeKeys.TryGetValue(dir, out var cached))
                return cached;
            // A null result is not cached, so the next call tries to read or create the key file
            // again.
            var key = LoadOrCreateStoreKey(dir);
            if (key != null)
            {
                _storeKeys[dir] = key;
                return key;
            }
        }
        catch
        {
        }
        // Every failure path ends here, so sealing never throws for lack of a directory key; it
        // seals with the legacy key instead.
        return LegacyStoreKey();
    }

    /// <summary>Random per-directory key in a sibling file, so a store directory copied
    /// verbatim still decrypts on the new host.</summary>
    private static byte[] LoadOrCreateStoreKey(string dir)
    {
        // One key file per directory, so a user store and a session store in the same directory
        // share a key.
        var keyPath = Path.Combine(dir, ".users.key");
        try
        {
            Directory.CreateDirectory(dir);
            if (File.Exists(keyPath))
            {
                // A key file that is not valid base64 throws FormatException, which the outer
                // catch turns into null, so the legacy key is used.
                var existing = Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                // Only a decoded key of exactly 32 bytes is accepted. Any other length falls
                // through and is replaced by a new key.
                if (existing.Length == Pbkdf2HashBytes)
                {
                    RestrictToOwner(keyPath);
                    return existing;
                }
            }
            var created = RandomNumberGenerator.GetBytes(Pbkdf2HashBytes);
            // Create overwrites a key file whose length was wrong. CreateNew makes two processes
            // creating the first key collide instead of both writing.
            var options = new FileStreamOptions
            {
                Access = FileAccess.Write,
                Share = FileShare.None,
                Mode = File.Exists(keyPath) ? FileMode.Create : FileMode.CreateNew,
            };
            // On Unix the file is created with owner read and write only, so the key is never
            // readable by others between creation and RestrictToOwner.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            try
            {
                // The key is written as ASCII base64, the same form the read path decodes after
                // trimming.
                using var stream = new FileStream(keyPath, options);
                stream.Write(Encoding.ASCII.GetBytes(Convert.ToBase64String(created)));
            }
            catch (IOException) when (options.Mode == FileMode.CreateNew && File.Exists(keyPath))
            {
                // Another instance won the race to create the sibling; adopt its key so every
                // process on the directory uses the same one.
                var raced = Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                // The filter admits only the CreateNew race. The winner's key is read back so
                // every process on the directory seals with the same key.
                if (raced.Length == Pbkdf2HashBytes)
                    return raced;
                // Rethrowing reaches the outer catch and returns null, so this call falls back to
                // the legacy key.
                throw;
            }
            RestrictToOwner(keyPath);
            return created;
        }
        catch
        {
            // Callers treat null as "no directory key" and use the legacy key.
            return null;
        }
    }

    /// <summary>All keys a store may have been sealed with: its directory's, then the legacy
    /// key for migration from machine-derived stores.</summary>
    private IEnumerable<byte[]> CandidateKeys(string anchorPath)
    {
        // The enumeration is lazy: GetStoreKey runs only when the first key is requested, and the
        // legacy key is tried only if the first fails.
        var primary = GetStoreKey(anchorPath);
        yield return primary;
        var legacy = LegacyStoreKey();
        // When the primary key already is the legacy key, because no anchor was usable, it is not
        // returned a second time.
        if (!legacy.AsSpan().SequenceEqual(primary))
            yield return legacy;
    }

    private string ProtectText(string plainText, string anchorPath, string purpose)
    {
        // The 32-byte store key makes both branches AES-256.
        var key = GetStoreKey(anchorPath);
        var plain = Encoding.UTF8.GetBytes(plainText);
        // Platforms without AES-GCM get the CBC format below, in which the purpose is not bound to
        // the record.
        if (AesGcm.IsSupported)
        {
            // The purpose is bound as associated data, so a record sealed for one purpose
            // cannot be opened as another.
            var nonce = RandomNumberGenerator.GetBytes(12);
            // A 16-byte tag; UnprotectText reads exactly 16 bytes at the same offset.
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(purpose));
            // Layout: version byte, 12-byte nonce, 16-byte tag, ciphertext, a 29-byte header in
            // all. Example: 10 bytes of plaintext give 39 bytes before base64.
            var binary = new byte[1 + nonce.Length + tag.Length + cipher.Length];
            // Version byte 1 is the only one UnprotectText accepts.
            binary[0] = 1;
            Buffer.BlockCopy(nonce, 0, binary, 1, nonce.Length);
            Buffer.BlockCopy(tag, 0, binary, 1 + nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, binary, 1 + nonce.Length + tag.Length, cipher.Length);
            return "AES3:" + Convert.ToBase64String(binary);
        }
        // Aes.Create defaults to CBC with PKCS7 padding. Each call generates a fresh random IV,
        // which is written in front of the ciphertext.
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipherText = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        // Base64 never contains ':', so the reader can split the record into IV and ciphertext at
        // it.
        return "AES2:" + Convert.ToBase64String(aes.IV) + ":" + Convert.ToBase64String(cipherText);
    }

    /// <summary>Opens a record written by <see cref="ProtectText"/> or by an older format.
    /// <paramref name="legacyFormat"/> is set when the record should be rewritten.</summary>
    private string UnprotectText(string protectedText, string anchorPath, string purpose, out bool legacyFormat)
    {
        // Set to true only on the AES2 and AES paths, so an opened AES3 record is never flagged
        // for a rewrite.
        legacyFormat = false;
        try
        {
            if (protectedText.StartsWith("AES3:", StringComparison.Ordinal))
            {
                // The payload is trimmed because a store file may end with a newline added by an
                // editor.
                var binary = Convert.FromBase64String(protectedText.Substring("AES3:".Length).Trim());
                // 29 bytes is the header with an empty ciphertext, so anything shorter cannot hold
                // a nonce and tag.
                if (binary.Length < 29 || binary[0] != 1)
                    return null;
                // Offsets follow the layout written by ProtectText: nonce at 1, tag at 13,
                // ciphertext from 29 to the end.
                var nonce = binary.AsSpan(1, 12);
                var tag = binary.AsSpan(13, 16);
                var cipher = binary.AsSpan(29);
                var associated = Encoding.UTF8.GetBytes(purpose);
                // A wrong key or a different purpose fails the tag check with
                // CryptographicException, so the next key is tried.
                foreach (var key in CandidateKeys(anchorPath))
                {
                    try
                    {
                        // GCM ciphertext has the same length as its plaintext, so the buffer needs
                        // no padding room.
                        var plain = new byte[cipher.Length];
                        using var gcm = new AesGcm(key, 16);
                        gcm.Decrypt(nonce, cipher, tag, plain, associated);
                        return Encoding.UTF8.GetString(plain);
                    }
                    catch (CryptographicException)
                    {
                    }
                }
                // No key opened the record; callers treat null as unreadable.
                return null;
            }

            byte[] legacyKey;
            string body;
            if (protectedText.StartsWith("AES2:", StringComparison.Ordinal))
            {
                // AES2 records are sealed with the directory key and have no purpose binding.
                legacyKey = GetStoreKey(anchorPath);
                body = protectedText.Substring("AES2:".Length);
            }
            else if (protectedText.StartsWith("AES:", StringComparison.Ordinal))
            {
                // The oldest format always used the machine-derived key.
                legacyKey = LegacyStoreKey();
                body = protectedText.Substring("AES:".Length);
            }
            else
            {
                // Text with no known prefix, such as unsealed JSON, yields null.
                return null;
            }
            var parts = body.Split(':');
            // Exactly two fields are expected: IV and ciphertext.
            if (parts.Length != 2)
                return null;
            var iv = Convert.FromBase64String(parts[0]);
            var cipherText = Convert.FromBase64String(parts[1]);
            using var aes = Aes.Create();
            aes.Key = legacyKey;
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            var plainBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
            // Set only after decryption succeeds, so a failed legacy record is not reported as
            // needing a rewrite.
            legacyFormat = true;
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
        }
        // Every failure, including bad base64 and wrong padding, comes here as null rather than an
        // exception.
        return null;
    }

    /// <summary>Owner-only access on the store files and the directory key.</summary>
    private static void RestrictToOwner(string path)
    {
        // Windows is skipped because Unix file modes do not apply there.
        if (OperatingSystem.IsWindows())
            return;
        // Failures are ignored, so a file system without Unix permissions does not stop a store
        // from loading or saving.
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { }
    }

    /// <summary>Write to a sibling file then swap it in, so a failed or interrupted write can
    /// never leave a truncated store behind.</summary>
    private static void WriteAtomic(string path, string content)
    {
        // Owner read and write only, applied both at creation and after the swap.
        const UnixFileMode Owner = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // Creating the directory first lets the first write to a new store location succeed.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(dir);
        // The temporary name is fixed per store, so concurrent writers of one path must be
        // serialised. PersistUsers and PersistSessions take their persist locks for that.
        var temp = path + ".tmp";
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = Owner;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
                // Flush(true) asks the OS to put the bytes on disk before the swap, so a crash
                // after the rename does not expose an empty file.
                stream.Flush(true);
            }
            RestrictToOwner(temp);
            if (File.Exists(path))
            {
                // File.Replace swaps the file in place. On file systems or permissions where it
                // fails, a move with overwrite replaces the file instead.
                try { File.Replace(temp, path, null); }
                catch (IOException) { File.Move(temp, path, overwrite: true); }
                catch (UnauthorizedAccessException) { File.Move(temp, path, overwrite: true); }
            }
            else
            {
                // A first write has no file to replace, so a plain move is enough.
                File.Move(temp, path);
            }
            RestrictToOwner(path);
        }
        catch
        {
            // The partial temporary file is removed before rethrowing, so the caller's catch logs
            // the error and marks the store dirty.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>Copy a store file that must not be overwritten with an empty directory.</summary>
    private void BackupUnreadableUserStore(string reason)
    {
        // Every failure, including a copy that collides with an existing backup, is swallowed, so
        // a load failure never becomes a crash.
        try
        {
            if (_userStorePath == null || !File.Exists(_userStorePath))
                return;
            // The suffix is the UTC time to the second. Two failures in the same second collide,
            // and overwrite:false keeps the first copy.
            var backup = _userStorePath + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Copy(_userStorePath, backup, overwrite: false);
            RestrictToOwner(backup);
            // Logged only after the copy succeeded, so the message always names a file that
            // exists.
            LogError($"User store could not be read ({reason}); backed up to {backup}");
        }
        catch
        {
        }
    }

    private void LoadPersistedUsers()
    {
        // A missing file means a new installation, so accounts come only from later calls.
        if (_userStorePath == null || !File.Exists(_userStorePath))
            return;

        // Set when the store was in a legacy format, which forces a rewrite with the modern one.
        bool migrated;
        try
        {
            // The file holds one sealed record, not JSON; the JSON appears only after
            // UnprotectText.
            var stored = File.ReadAllText(_userStorePath);
            var json = UnprotectText(stored, _userStorePath, UserStorePurpose, out migrated);
            if (string.IsNullOrWhiteSpace(json))
            {
                // Records still present but none could be read: preserve them so they can be
                // recovered, instead of overwriting the directory with an empty one.
                if (!string.IsNullOrWhiteSpace(stored))
                    BackupUnreadableUserStore("decryption failed");
                return;
            }

            // A file whose JSON is the literal null deserialises to null and loads nothing.
            var persisted = JsonSerializer.Deserialize<List<PersistedUser>>(json);
            if (persisted == null)
                return;

            foreach (var user in persisted)
            {
                // Records without a name are skipped, since the name is the dictionary key.
                if (string.IsNullOrWhiteSpace(user.Username))
                    continue;
                // A missing password becomes an empty string, which TryVerifyHash always rejects.
                // A blank or "/" root becomes null, the same normalisation AddOrUpdateUserCore
                // applies.
                _users[user.Username] = new User
                {
                    Username = user.Username,
                    Password = user.Password ?? string.Empty,
                    MustChangePassword = user.MustChangePassword,
                    Permissions = user.Permissions,
                    IsActive = user.IsActive,
                    CreatedAt = user.CreatedAt,
                    LastLoginAt = user.LastLoginAt,
                    RootPath = string.IsNullOrWhiteSpace(user.RootPath) || user.RootPath == "/" ? null : user.RootPath,
                    Security = user.Security,
                };
            }
        }
        catch (Exception ex)
        {
            // The original file is left untouched so it can be recovered once the cause is fixed.
            BackupUnreadableUserStore(ex.GetType().Name);
            return;
        }

        // A legacy record is rewritten as AES3 under the directory key. Otherwise only the
        // permissions are tightened.
        if (migrated)
            PersistUsers();
        else
            RestrictToOwner(_userStorePath);
    }

    private void PersistUsers()
    {
        // The path is read once, as in PersistSessions.
        var path = _userStorePath;
        if (path == null)
            return;
        lock (_userPersistLock)
        {
            try
            {
                // Clears before the snapshot so a concurrent mutation re-marks the store dirty rather than being overwritten by this write.
                Interlocked.Exchange(ref _usersDirty, 0);
                // The snapshot clones security state so it never shares state with the cached User objects.
                List<PersistedUser> users;
                // The snapshot is taken under _userLock, so app password and recovery code lists
                // are not changed while they are copied.
                lock (_userLock)
                {
                    // Security is copied only when it has data, so accounts without second-factor
                    // state store null.
                    users = _users.Values.Select(u => new PersistedUser(u.Username, u.Password, u.MustChangePassword, u.Permissions, u.IsActive, u.CreatedAt, u.LastLoginAt, u.RootPath)
                    {
                        Security = u.Security is { HasData: true } security ? security.Clone() : null,
                    }).ToList();
                }
                // Serialising and sealing run outside _userLock, so a slow disk delays only other
                // writers, not sign-ins.
                var json = JsonSerializer.Serialize(users);
                // The whole JSON is sealed as one record with the user store purpose, so records
                // sealed for other purposes cannot be opened in its place.
                WriteAtomic(path, ProtectText(json, path, UserStorePurpose));
                // RecordLogin reads this time to decide whether a login must trigger a write.
                Interlocked.Exchange(ref _lastUsersPersistTicks, DateTime.UtcNow.Ticks);
            }
            catch (Exception ex)
            {
                // Sets the dirty mark so the cleanup loop retries once the store is writable again.
                Volatile.Write(ref _usersDirty, 1);
                LogError($"User store could not be saved: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Records a login, rewriting the user store at most once per interval; later
    /// logins reach disk through the cleanup loop.</summary>
    private void RecordLogin(User user)
    {
        // LastLoginAt is set on the live object without _userLock; the next snapshot copies it.
        var now = DateTime.UtcNow;
        user.LastLoginAt = now;
        // The field starts at zero, which is the year 1, so the first login of a process always
        // writes.
        var saved = new DateTime(Interlocked.Read(ref _lastUsersPersistTicks), DateTimeKind.Utc);
        // Example: a store saved 30 seconds ago only gets the dirty flag; one saved 90 seconds ago
        // is written now.
        if (now - saved >= LastLoginPersistInterval)
            PersistUsers();
        else
            Volatile.Write(ref _usersDirty, 1);
    }

    public void UpdateAllowAnonymous(bool allowAnonymous)
    {
        _allowAnonymous = allowAnonymous;
    }

    /// <summary>
    /// The password is hashed but not checked against PasswordPolicy.
    /// </summary>
    public void AddOrUpdateUser(string username, string password, FilePermission permissions, string rootPath = null)
    {
        AddOrUpdateUserCore(username, password, permissions, rootPath, onlyIfMissing: false);
    }

    /// <summary>
    /// Shared by the add-or-update and add-if-missing entry points; onlyIfMissing turns an existing
    /// name into a no-op.
    /// </summary>
    private void AddOrUpdateUserCore(string username, string password, FilePermission permissions, string rootPath, bool onlyIfMissing)
    {
        // A quick check without the lock; it is repeated under the lock, where two concurrent
        // callers cannot both add.
        if (onlyIfMissing && _users.ContainsKey(username))
            return;

        // A null password throws and an over-long one throws ArgumentException. An empty password
        // is accepted and hashed.
        ArgumentNullException.ThrowIfNull(password);
        if (password.Length > MaxPasswordLength)
            throw new ArgumentException($"Password must be at most {MaxPasswordLength} characters.", nameof(password));
        var passwordChanged = false;
        lock (_userLock)
        {
            _users.TryGetValue(username, out var existing);
            if (onlyIfMissing && existing != null)
                return;
            // An existing user keeps its hash while the supplied value still matches, so
            // syncing the configured admin across restarts does not rehash the store.
            string hash;
            // When the supplied password still matches, the stored hash is kept, or rehashed only
            // if it uses legacy or weaker parameters. A restart that syncs the same password
            // therefore costs one verification and no write of a new hash.
            if (existing != null && TryVerifyHash(password, existing.Password, out var upgraded))
                hash = upgraded ? HashPassword(password) : existing.Password;
            else
            {
                hash = HashPassword(password);
                // Only an existing account counts as changed. A new account has no sessions to
                // revoke.
                passwordChanged = existing != null;
            }
            // A null root keeps an existing assignment.
            var resolvedRoot = rootPath == null ? existing?.RootPath : string.IsNullOrWhiteSpace(rootPath) || rootPath == "/" ? null : rootPath;
            // A new User object replaces the old one, so code holding the old reference, such as
            // UpgradeHash, can tell by reference that the account was rewritten.
            var user = new User
            {
                Username = username,
                Password = hash,
                // A new account asks for a change once, so the distributed default is not permanent; updating an existing user keeps its own choice.
                MustChangePassword = existing?.MustChangePassword ?? true,
                Permissions = permissions,
                IsActive = existing?.IsActive ?? true,
                CreatedAt = existing?.CreatedAt ?? DateTime.UtcNow,
                LastLoginAt = existing?.LastLoginAt,
                RootPath = resolvedRoot,
                Security = existing?.Security,
            };
            _users[username] = user;
            // The cache is dropped for existing accounts because their hash may have changed. A
            // new account has no cached entries.
            if (existing != null)
                InvalidateCredentialCache(username);
        }
        // Written outside _userLock; PersistUsers takes the lock itself for its snapshot.
        PersistUsers();
        // Other sessions of the account end only when its password really changed.
        if (passwordChanged)
            RevokeSessions(username, reason: "password reset");
    }

    public void AddUserIfNotExists(string username, string password, FilePermission permissions, string rootPath = null)
    {
        AddOrUpdateUserCore(username, password, permissions, rootPath, onlyIfMissing: true);
    }

    /// <summary>Removes the account unless doing so would leave no active administrator.</summary>
    public bool RemoveUserKeepingLastAdmin(string username, out bool wasLastAdmin)
    {
        // wasLastAdmin tells the caller that the refusal came from the admin guard, not from an
        // unknown name.
        return RemoveUserCore(username, keepLastAdmin: true, out wasLastAdmin);
    }

    /// <summary>
    /// Removes without the admin guard, so this may leave the server with no active administrator.
    /// </summary>
    public bool RemoveUser(string username)
    {
        return RemoveUserCore(username, keepLastAdmin: false, out _);
    }

    private bool RemoveUserCore(string username, bool keepLastAdmin, out bool wasLastAdmin)
    {
        // Set to true only when the guard refuses.
        wasLastAdmin = false;
        bool removed;
        int revoked;
        lock (_userLock)
        {
            // The guard applies only when the target is itself an active administrator; removing
            // anyone else needs no check.
            if (keepLastAdmin && _users.TryGetValue(username, out var target)
                && target.IsActive && target.HasPermission(FilePermission.Admin))
            {
                // Other administrators are compared ignoring case, so a second account that
                // differs from the target only in letter case counts as another administrator.
                var otherAdmins = _users.Values.Count(u => u.IsActive
                    && u.HasPermission(FilePermission.Admin)
                    && !string.Equals(u.Username, target.Username, StringComparison.OrdinalIgnoreCase));
                if (otherAdmins == 0)
                {
                    wasLastAdmin = true;
                    return false;
                }
            }
            // Runs even when keepLastAdmin is false or the target is not an admin; removed reports
            // whether the name existed.
            removed = _users.TryRemove(username, out _);
            // The cache is cleared even when nothing was removed, which costs only a scan.
            InvalidateCredentialCache(username);
        }
        // Pending setups and open challenges go too, so a recreated account of the same name
        // cannot finish the old account's two-factor login.
        _pendingTotp.TryRemove(username, out _);
        DropChallengesOf(username);
        // persist:false defers the write, so user and session changes are each written once below.
        revoked = RevokeSessions(username, persist: false, reason: "account removed");
        if (removed)
            PersistUsers();
        // The session store is written when sessions ended, even if the account itself was already
        // gone.
        if (removed || revoked > 0)
            PersistSessions();
        // Handlers run only after both stores are written.
        if (removed)
            NotifyUserRemoved(username);
        return removed;
    }

    /// <summary>Sets a new password with the reset obligation, for administrators. Self-service
    /// changes go through <see cref="ChangePassword"/>, which demands the current password.</summary>
    public bool ResetPassword(string username, string newPassword, bool mustChangePassword = true, string keepSessionToken = null, string resetBy = null)
    {
        // A new password must be 1 to 4096 characters; no policy check runs here.
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length > MaxPasswordLength)
            return false;
        // PBKDF2 runs before the lock, so the slow hash does not block other account changes.
        var newHash = HashPassword(newPassword);
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            // The hash is changed in place on the live object, so no reference check elsewhere
            // sees a new account.
            user.Password = newHash;
            user.MustChangePassword = mustChangePassword;
            InvalidateCredentialCache(username);
        }
        PersistUsers();
        // Every other session of the account ends, except the one the caller names, which lets an
        // administrator reset their own password without being signed out.
        RevokeSessions(username, keepSessionToken, reason: "password reset", actor: resetBy);
        PublishAuthEvent("auth.password_changed", resetBy ?? username, username, "Password reset by an administrator");
        return true;
    }

    public bool SetUserPermissions(string username, FilePermission permissions)
    {
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            // Sessions are left alone. ValidateSession returns the live User, so the new
            // permissions apply to the next request.
            user.Permissions = permissions;
        }
        PersistUsers();
        return true;
    }

    public bool SetUserActive(string username, bool isActive)
    {
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            // Re-enabling does not restore sessions that were revoked when the account was
            // disabled.
            user.IsActive = isActive;
            // Deactivation takes effect immediately, including for cached credentials.
            if (!isActive)
                InvalidateCredentialCache(username);
        }
        PersistUsers();
        // Revocation runs after the write, so the disabled state is on disk even if the session
        // write fails.
        if (!isActive)
            RevokeSessions(username, reason: "account disabled");
        return true;
    }

    /// <summary>Checks the password without establishing a session, so the caller can decide whether the
    /// account may proceed before anything is issued.</summary>
    public AuthResult CheckCredentials(string username, string password, string clientAddress = null)
    {
        // The matched credential is discarded; app password use is still recorded by
        // CheckCredentialsCore.
        return CheckCredentialsCore(username, password, out _, clientAddress);
    }

    /// <summary>Returns the user's encryption key once the credentials have been checked.</summary>
    public string GetEncryptionKey(string username, string password)
    {
        var result = CheckCredentialsCore(username, password, out var match, null);
        // A failed check, including two-factor accounts that must use an app password, returns
        // null instead of a key.
        if (!result.Success || match is null)
            return null;
        return ResolveEncryptionKey(match, username, password);
    }

    /// <summary>Checks the credentials and, when they are accepted, opens a session for the device.</summary>
    public AuthResult Authenticate(string username, string password, string deviceOS = null, string deviceType = null, string appVersion = null, TimeSpan? sessionLifetime = null, string clientAddress = null, string source = "api")
    {
        // CheckCredentialsCore never issues a token, so a session is created only after every
        // check it makes has passed.
        var result = CheckCredentialsCore(username, password, out var match, clientAddress);
        if (!result.Success || match == null)
            return result;
        // App password sign-ins get the key captured when the app password was created; password
        // sign-ins derive it from the password.
        var encryptionKey = ResolveEncryptionKey(match, username, password);
        var client = new LoginClient(source, clientAddress, deviceOS, deviceType, appVersion);
        var method = result.AuthMethod ?? "password";
        // The app password id is stored on the session, so revoking that app password can end
        // exactly these sessions.
        var token = FinalizeLogin(match.User, encryptionKey, client, method, match.AppPassword?.Id, sessionLifetime);
        var authResult = AuthResult.Ok(match.User, token);
        authResult.AuthMethod = method;
        return authResult;
    }

    /// <summary>
    /// Checks run in a fixed order: empty, policy, length, account, current password. Example: a
    /// wrong current password with a new password the policy rejects reports the policy message.
    /// </summary>
    public bool ChangePassword(string username, string currentPassword, string newPassword, out string error, string keepSessionToken = null)
    {
        error = null;
        if (string.IsNullOrEmpty(newPassword))
        {
            error = "Please enter a new password";
            return false;
        }
        var policy = PasswordPolicy.Validate(newPassword);
        if (policy != null)
        {
            error = policy;
            return false;
        }
        if (newPassword.Length > MaxPasswordLength)
        {
            error = $"New password must be at most {MaxPasswordLength} characters";
            return false;
        }
        // An unknown name fails here before any hashing, so this self-service path can reveal
        // whether a name exists, unlike the sign-in paths.
        if (!_users.ContainsKey(username))
        {
            error = "User not found";
            return false;
        }
        // VerifyCredentialsCore may answer from the credential cache within its 60-second window.
        if (string.IsNullOrEmpty(currentPassword) || VerifyCredentialsCore(username, currentPassword) == null)
        {
            error = "Current password is incorrect";
            return false;
        }
        // Hashed outside the lock, then the account is looked up again, because it may have been
        // removed during the slow PBKDF2 run.
        var newHash = HashPassword(newPassword);
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
            {
                error = "User not found";
                return false;
            }
            user.Password = newHash;
            // A successful self-service change clears the obligation that an administrator reset
            // may have set.
            user.MustChangePassword = false;
            InvalidateCredentialCache(username);
        }
        PersistUsers();
        // The caller's own session survives; every other session of the account ends.
        RevokeSessions(username, keepSessionToken, reason: "password changed", actor: username);
        PublishAuthEvent("auth.password_changed", username, username, "Password changed by the account owner");
        return true;
    }

    private User VerifyCredentialsCore(string username, string password)
    {
        // Over-long inputs are rejected before any hashing, so no PBKDF2 work is spent on them.
        if (password.Length > MaxPasswordLength)
            return null;
        if (!_users.TryGetValue(username, out var user))
        {
            // Run a full verification against a fixed dummy hash so an unknown username costs the
            // same as a wrong password, and the response timing does not reveal which names exist.
            TryVerifyHash(password, DummyHash.Value, out _);
            return null;
        }
        // The stored hash is read once, so the cache check and the verification compare against
        // the same value.
        var storedHash = user.Password;
        var cacheKey = CredentialCacheKey(username, password);
        var now = DateTime.UtcNow;
        // A hit needs an unexpired entry recorded against the current stored hash. Any password
        // change alters the hash and misses the cache even where InvalidateCredentialCache did not
        // run.
        if (_credentialCache.TryGetValue(cacheKey, out var cached) && cached.ExpiresUtc > now
            && string.Equals(cached.StoredHash, storedHash, StringComparison.Ordinal))
            return user;
        // The active flag is not checked here; every caller checks IsActive itself.
        if (!TryVerifyHash(password, storedHash, out var needsRehash))
            return null;
        // Legacy or weaker hashes are upgraded only after the password has been proven.
        if (needsRehash)
            UpgradeHash(user, storedHash, password);
        // user.Password is re-read here, so after an upgrade the cache entry refers to the new
        // hash.
        CacheCredential(cacheKey, username, user.Password, now);
        return user;
    }

    /// <summary>Migrates a legacy password hash to the current scheme once the account has proven
    /// the password.</summary>
    private void UpgradeHash(User user, string expectedStoredHash, string password)
    {
        // The replacement hash is computed before the lock because PBKDF2 is slow.
        var upgraded = HashPassword(password);
        lock (_userLock)
        {
            // Writes only if neither sign-ins nor changes raced in meanwhile.
            if (!_users.TryGetValue(user.Username, out var current) || !ReferenceEquals(current, user)
                || !string.Equals(current.Password, expectedStoredHash, StringComparison.Ordinal))
                return;
            // Changed in place on the same object, so the reference check of later upgrades still
            // matches.
            current.Password = upgraded;
        }
        // The upgrade is written at once, so it survives a restart.
        PersistUsers();
    }

    private string CredentialCacheKey(string username, string password)
    {
        // An HMAC under the per-instance key stands in for the password; the password itself is
        // never stored.
        var proof = HMACSHA256.HashData(_credentialCacheKey, Encoding.UTF8.GetBytes(password));
        // The length prefix keeps different names apart. Example: "a:b" and "a" give "3:a:b:..."
        // and "1:a:...", so names containing ':' cannot collide.
        return username.Length + ":" + username + ":" + Convert.ToBase64String(proof);
    }

    private void CacheCredential(string cacheKey, string username, string storedHash, DateTime now)
    {
        // At 1024 entries, expired ones are purged first; if the cache is still full, it is
        // cleared.
        if (_credentialCache.Count >= CredentialCacheMaxEntries)
        {
            PurgeCredentialCache(now);
            if (_credentialCache.Count >= CredentialCacheMaxEntries)
                _credentialCache.Clear();
        }
        // Each entry lives 60 seconds from the moment of verification, whatever later hits occur.
        _credentialCache[cacheKey] = new CachedCredential(username, storedHash, now.Add(CredentialCacheTtl));
    }

    private void PurgeCredentialCache(DateTime now)
    {
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
        foreach (var pair in _credentialCache)
        {
            // TryRemove(pair) skips an entry that was refreshed for the same key since it was
            // read.
            if (pair.Value.ExpiresUtc <= now)
                _credentialCache.TryRemove(pair);
        }
    }

    private void InvalidateCredentialCache(string username)
    {
        foreach (var pair in _credentialCache)
        {
            // Matches the name exactly, the same way cache entries are recorded.
            if (string.Equals(pair.Value.Username, username, StringComparison.Ordinal))
                _credentialCache.TryRemove(pair);
        }
    }

    private bool RemoveSessionIfSame(string id, SessionInfo session)
    {
        // TryRemove with a pair compares values with record equality. A session refreshed by
        // ValidateSession in the meantime differs in ExpiresAt and is kept.
        return _sessions.TryRemove(new KeyValuePair<string, SessionInfo>(id, session));
    }

    private int RevokeSessions(string username, string exceptToken = null, bool persist = true, StringComparison comparison = StringComparison.Ordinal, string reason = null, string actor = null)
    {
        // The caller's session is found by hashing its token.
        var except = string.IsNullOrWhiteSpace(exceptToken) ? null : TokenId(exceptToken);
        var revoked = 0;
        foreach (var pair in _sessions)
        {
            // The comparison is chosen by the caller: ordinal by default, ignoring case for
            // LogoutAll and RevokeAllSessions.
            if (!string.Equals(pair.Value.Username, username, comparison))
                continue;
            // The raw value is also compared with the key, so a caller passing the session's
            // uppercase handle instead of the token also keeps that session.
            if (except != null && (string.Equals(pair.Key, except, StringComparison.Ordinal)
                || string.Equals(pair.Key, exceptToken, StringComparison.Ordinal)))
                continue;
            // Only entries removed here are counted, so concurrent revocations never count the
            // same session twice.
            if (_sessions.TryRemove(pair))
                revoked++;
        }
        // Callers that write the store themselves pass persist:false to avoid a second write.
        if (revoked > 0 && persist)
            PersistSessions();
        // An event is published only when something ended, with the number of sessions as its
        // count.
        if (revoked > 0)
            PublishAuthEvent("auth.session_revoked", actor, username, reason ?? "Sessions revoked",
                extra: new Dictionary<string, object> { ["count"] = revoked });
        return revoked;
    }

    // Returns the stored record: a replaced record with the same token must not be overwritten.
    private SessionInfo LearnToken(string id, SessionInfo session, string token)
    {
        // A session whose stored token already is the presented one is returned unchanged.
        if (string.Equals(session.Token, token, StringComparison.Ordinal))
            return session;
        // For sessions loaded from disk, Token holds the hash placeholder; the copy carries the
        // real token.
        var upgraded = session with { Token = token };
        // The copy is stored only while the entry still equals the record that was read.
        var stored = _sessions.TryUpdate(id, upgraded, session);
        // If another thread changed the entry first, the caller still gets a copy carrying its
        // token, but the dictionary keeps the other thread's record.
        return stored ? upgraded : session with { Token = token };
    }

    public User ValidateSession(string token)
    {
        // A blank token never matches a session and returns before any hashing.
        if (string.IsNullOrWhiteSpace(token))
            return null;

        var id = TokenId(token);
        if (!_sessions.TryGetValue(id, out var session))
            return null;

        var now = DateTime.UtcNow;
        // An expired session is dropped from memory only. The file loses it at the next write or
        // cleanup pass.
        if (IsExpired(session, now))
        {
            RemoveSessionIfSame(id, session);
            return null;
        }

        // A session whose account has gone is dropped and written at once.
        if (!_users.TryGetValue(session.Username, out var user))
        {
            if (RemoveSessionIfSame(id, session))
                PersistSessions();
            return null;
        }
        // A disabled account loses all its sessions here, not only this one, in case the disable
        // happened without revoking them.
        if (!user.IsActive)
        {
            RevokeSessions(session.Username, reason: "account disabled");
            return null;
        }

        // Sliding expiry, capped at the session's own absolute limit; the step keeps a busy
        // client from rewriting the store on every request. A session asked for a shorter
        // lifetime than the timeout slides by that lifetime.
        var newExpiry = now.Add(session.Lifetime is { } own && own < _sessionTimeout ? own : _sessionTimeout);
        // Example: a 2-hour session with 90 minutes left slides to now plus 2 hours, a gain of 30
        // minutes. A 30-day session with 29 days left keeps its expiry, because a 24-hour slide
        // would shorten it.
        if (session.ExpiresAt > newExpiry)
            newExpiry = session.ExpiresAt; // keep a longer (remember-me) lifetime
        // The absolute cap wins over any slide, so no session outlives AbsoluteExpiresAt.
        if (session.AbsoluteExpiresAt is { } absolute && newExpiry > absolute)
            newExpiry = absolute;
        // True for sessions loaded from disk until their first request with the real token.
        var rewriteToken = !string.Equals(session.Token, token, StringComparison.Ordinal);
        // Writes happen when the token must be learnt or the expiry moves by at least a minute.
        // Requests arriving within a minute of each other usually change nothing.
        if (rewriteToken || newExpiry - session.ExpiresAt >= SlideStep)
        {
            // Returns null only when the session vanished meanwhile. A lost update to a session
            // that still exists keeps the request valid.
            var refreshed = session with { Token = token, ExpiresAt = newExpiry, LastUsedAt = now };
            // Losing this write just means the next request slides the expiry again.
            if (!_sessions.TryUpdate(id, refreshed, session) && !_sessions.ContainsKey(id))
                return null;
            // Only a moved expiry marks the store dirty. A token-only swap changes nothing on
            // disk, which stores the hash anyway.
            if (newExpiry != session.ExpiresAt)
                Volatile.Write(ref _sessionsDirty, 1);
        }
        // The live User object is returned, so its permissions are the current ones.
        return user;
    }

    public bool Logout(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;
        // The token is normally hashed to find the session.
        var removed = _sessions.TryRemove(TokenId(token), out _);
        // A 64-character hex value is also tried as the key itself, so a client may sign out with
        // its handle. Tokens are 44 characters long and cannot be mistaken for one.
        if (!removed && IsSessionHandle(token))
            removed = _sessions.TryRemove(token, out _);
        if (removed)
            PersistSessions();
        return removed;
    }

    public string GetSessionEncryptionKey(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        // No sliding or cleanup happens here; the key is read without extending the session.
        if (!_sessions.TryGetValue(TokenId(token), out var session))
            return null;
        // Expired sessions are refused but left in the map, so the cleanup loop or ValidateSession
        // removes them.
        if (IsExpired(session, DateTime.UtcNow))
            return null;
        // A disabled account returns null without revoking its sessions, unlike ValidateSession.
        if (!_users.TryGetValue(session.Username, out var user) || !user.IsActive)
            return null;
        return session.EncryptionKey;
    }

    /// <summary>Session metadata for the caller's own token, or null.</summary>
    public SessionInfo GetSessionInfo(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        // Looked up by the token's hash, so only the token's holder can read its metadata here.
        var id = TokenId(token);
        if (!_sessions.TryGetValue(id, out var session))
            return null;
        if (IsExpired(session, DateTime.UtcNow))
        {
            // An expired session is dropped and, if it was still the stored record, written at
            // once.
            if (RemoveSessionIfSame(id, session))
                PersistSessions();
            return null;
        }
        // A missing or disabled account returns null but keeps the session.
        if (!_users.TryGetValue(session.Username, out var user) || !user.IsActive)
            return null;
        // The returned record carries the caller's real token even for sessions loaded from disk.
        return LearnToken(id, session, token);
    }

    public List<SessionInfo> GetSessions(string username)
    {
        var now = DateTime.UtcNow;
        // Expired sessions of every account are swept here, not only the requested user's.
        var expired = _sessions.Where(pair => IsExpired(pair.Value, now)).ToList();
        var staleRemoved = false;
        foreach (var pair in expired)
            staleRemoved |= _sessions.TryRemove(pair);
        if (staleRemoved)
            PersistSessions();
        // Ignores the letter case of the name and returns the newest sessions first.
        return _sessions.Values
            .Where(session => string.Equals(session.Username, username, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(session => session.CreatedAt)
            .ToList();
    }

    public string CreateSession(string username, string encryptionKey, string deviceOS = null, string deviceType = null, string appVersion = null, TimeSpan? sessionLifetime = null)
    {
        // An unknown or disabled account gets no session. This path skips FinalizeLogin, so no
        // device is registered, no login is recorded and no event is published.
        if (!_users.TryGetValue(username, out var user) || !user.IsActive)
            return null;
        // No client address, auth method or app password id is recorded for these sessions.
        return CreateSessionInternal(username, encryptionKey, deviceOS, deviceType, appVersion, sessionLifetime);
    }

    public int LogoutAll(string username, string exceptToken = null)
    {
        // Ignores the letter case of the name and keeps the caller's own session when its token is
        // passed.
        return RevokeSessions(username, exceptToken, comparison: StringComparison.OrdinalIgnoreCase, reason: "signed out everywhere", actor: username);
    }

    /// <summary>Administrator-initiated sign-out everywhere except the caller's own session.</summary>
    public int RevokeAllSessions(string username, string exceptToken, string actor, string reason)
    {
        // Same revocation as LogoutAll, but the audit event names the administrator and the
        // reason.
        return RevokeSessions(username, exceptToken, comparison: StringComparison.OrdinalIgnoreCase, actor: actor, reason: reason);
    }

    private static string DeriveUserEncryptionKey(string username, string password)
    {
        // With a pepper set, the password plays no part, so the key depends only on the username
        // and the pepper and survives password changes.
        var keySource = _pepper ?? password;
        // The lowercased name makes "Alice" and "alice" derive the same key.
        var keyInput = username.ToLowerInvariant() + ":" + keySource;
        using var sha = SHA256.Create();
        // Example: any name and source give 32 bytes of SHA-256, returned as 64 hex characters.
        var keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(keyInput));
        return Convert.ToHexString(keyBytes);
    }

    /// <summary>Returns the user's encryption key derived from the server pepper, or null when
    /// no pepper is set.</summary>
    public string GetOwnerEncryptionKey(string username)
    {
        // Without a pepper there is nothing but a password to derive from, so no owner key exists.
        if (_pepper == null)
            return null;
        // With the pepper set, the derivation takes it as the source anyway, so this equals the
        // key any password sign-in of this account produces.
        return DeriveUserEncryptionKey(username, _pepper);
    }

    /// <summary>Sets the pepper used to derive per-user encryption keys; when unset, keys are
    /// derived from each password.</summary>
    public static void SetEncryptionPepper(string pepper)
    {
        // Static, so it affects every instance in the process, and the keys of sessions created
        // afterwards.
        _pepper = pepper;
    }

    public List<User> GetAllUsers()
    {
        // Copies with the password masked. Security is the same object as on the live account, not
        // a copy.
        return _users.Values.Select(u => new User
        {
            Username = u.Username,
            Password = "***",
            MustChangePassword = u.MustChangePassword,
            Permissions = u.Permissions,
            IsActive = u.IsActive,
            CreatedAt = u.CreatedAt,
            LastLoginAt = u.LastLoginAt,
            RootPath = u.RootPath,
            Security = u.Security,
        }).ToList();
    }

    public User GetUser(string username)
    {
        // Returns the live object; changes made through it are not written to the store by
        // themselves.
        return _users.TryGetValue(username, out var u) ? u : null;
    }

    /// <summary>
    /// Exact-case check against the dictionary keys.
    /// </summary>
    public bool HasUser(string username) => _users.ContainsKey(username);

    /// <summary>
    /// Only reports the stored flag; this class takes no other action on it.
    /// </summary>
    public bool IsAnonymousAllowed => _allowAnonymous;

    private static string HashPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // A fresh 16-byte salt per call, so equal passwords never share a stored hash.
        var salt = RandomNumberGenerator.GetBytes(Pbkdf2SaltBytes);
        // 210000 iterations of PBKDF2 with SHA-256, producing 32 bytes.
        var derived = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, Pbkdf2HashBytes);
        // The format is "pbkdf2$sha256$<iterations>$<salt>$<hash>". Base64 never contains '$', so
        // TryVerifyHash splits it into exactly five parts.
        return Pbkdf2Prefix + Pbkdf2Iterations.ToString() + '$' + Convert.ToBase64String(salt) + '$' + Convert.ToBase64String(derived);
    }

    /// <summary>Compares against a stored hash, accepting both the current PBKDF2 format and the
    /// legacy unsalted SHA-256 format. <paramref name="needsRehash"/> is set for legacy hashes so
    /// the caller can upgrade them once the user has proven the password.</summary>
    private static bool TryVerifyHash(string password, string stored, out bool needsRehash)
    {
        // Stays false on every failure path.
        needsRehash = false;
        // An empty stored hash, as for accounts loaded without a password, can never be matched.
        if (string.IsNullOrEmpty(stored))
            return false;
        try
        {
            if (stored.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            {
                var parts = stored.Split('$');
                // The parts are "pbkdf2", "sha256", iterations, salt and hash. Any other count is
                // a malformed record.
                if (parts.Length != 5)
                    return false;
                // Iterations comes from a store this process may not have written: an unbounded
                // value is a remote CPU sink, and zero would hash equal empty passwords across the whole store.
                if (!int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var iterations)
                    || iterations < 1 || iterations > Pbkdf2MaxAcceptedIterations)
                    return false;
                // Bad base64 throws FormatException, which the catch below turns into a mismatch.
                var salt = Convert.FromBase64String(parts[3]);
                var expected = Convert.FromBase64String(parts[4]);
                if (salt.Length == 0 || expected.Length == 0)
                    return false;
                // The output length follows the stored hash, so hashes written with another length
                // still verify.
                var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                // A fixed-time comparison, so the time taken does not depend on how many bytes
                // match.
                var matches = CryptographicOperations.FixedTimeEquals(actual, expected);
                // Example: a hash stored with 100000 iterations matches and sets needsRehash, so
                // the caller rewrites it with 210000.
                if (matches)
                    needsRehash = iterations < Pbkdf2Iterations || salt.Length < Pbkdf2SaltBytes || expected.Length != Pbkdf2HashBytes;
                return matches;
            }
            // The legacy format is the base64 of an unsalted SHA-256 of the UTF-8 password.
            var oldHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
            // FixedTimeEquals returns false for inputs of different length, so a PBKDF2-shaped
            // value without the prefix never matches here.
            var matched = CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(oldHash), Encoding.ASCII.GetBytes(stored));
            if (matched)
                needsRehash = true;
            return matched;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException)
        {
            // Malformed records count as a wrong password instead of throwing to the sign-in path.
            return false;
        }
    }

    private static string GenerateSessionToken()
    {
        // 32 random bytes, reusing the hash length constant only as a size, give a 44-character
        // base64 token.
        var bytes = new byte[Pbkdf2HashBytes];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }

    private async Task CleanupExpiredSessions(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Runs every five minutes; cancellation during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(5), ct); }
            catch (OperationCanceledException) { break; }

            try
            {
                var now = DateTime.UtcNow;
                // The list is materialised first, so removing during the scan cannot disturb it.
                var expired = _sessions.Where(s => IsExpired(s.Value, now)).ToList();
                var sessionsChanged = false;
                foreach (var pair in expired)
                    sessionsChanged |= _sessions.TryRemove(pair);
                // When sessions were removed, the dirty flag is not touched here because
                // PersistSessions clears it itself.
                if (sessionsChanged || Interlocked.Exchange(ref _sessionsDirty, 0) == 1)
                    PersistSessions();
                // Retries user store writes that failed or were deferred.
                if (Volatile.Read(ref _usersDirty) == 1)
                    PersistUsers();
                // Expired cache entries are purged here as well, so the cache shrinks even without
                // new sign-ins.
                PurgeCredentialCache(now);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Handlers receive the removed username after both stores have been written.
    /// </summary>
    public event Action<string> UserRemoved;

    /// <summary>
    /// Volatile, so a policy set on one thread is seen by sign-ins on others.
    /// </summary>
    private volatile IExternalIdentityPolicy _externalPolicy;

    public void SetExternalIdentityPolicy(IExternalIdentityPolicy policy)
    {
        _externalPolicy = policy;
    }

    public bool IsExternalAccount(string username)
    {
        try
        {
            // An empty name or a throwing policy counts as not external.
            return !string.IsNullOrEmpty(username) && _externalPolicy?.IsExternalAccount(username) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the external identity policy refuses password sign-in for this account.
    /// A policy fault allows it.</summary>
    private bool PasswordLoginBlocked(User user)
    {
        try
        {
            // A policy that throws does not block password sign-in.
            return _externalPolicy?.BlocksPasswordLogin(user) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Fires when an account disappears, so consumers drop its state. Invoked after
    /// the removal has already persisted.</summary>
    private void NotifyUserRemoved(string username)
    {
        // A local copy, so handlers detached meanwhile cannot cause a null invocation.
        var handlers = UserRemoved;
        if (handlers == null)
            return;
        // Each handler runs in its own try, so one failing handler does not stop the rest.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action<string>)handler)(username); }
            catch
            {
            }
        }
    }

    public bool HasUserIgnoreCase(string username)
    {
        if (string.IsNullOrEmpty(username))
            return false;
        // A linear scan under the lock; it finds names that differ from the stored one only in
        // letter case.
        lock (_userLock)
        {
            foreach (var name in _users.Keys)
            {
                if (string.Equals(name, username, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Adds an account with its own root, failing when the name is taken. Distinct from
    /// AddUserIfNotExists, which silently keeps an existing account.</summary>
    public bool TryCreateManagedUser(string username, string password, FilePermission permissions, string rootPath,
        bool mustChangePassword, out User created)
    {
        created = null;
        // A blank name throws here, unlike the add-or-update path, which takes any key.
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentNullException.ThrowIfNull(password);
        if (password.Length > MaxPasswordLength)
            throw new ArgumentException($"Password must be at most {MaxPasswordLength} characters.", nameof(password));

        // Hashed before the lock, since PBKDF2 is slow.
        var hash = HashPassword(password);
        // A blank or "/" root means none, as elsewhere.
        var normalisedRoot = string.IsNullOrWhiteSpace(rootPath) || rootPath == "/" ? null : rootPath;
        lock (_userLock)
        {
            // Uniqueness ignores case, so "Bob" cannot be created beside "bob".
            foreach (var existing in _users.Keys)
            {
                if (string.Equals(existing, username, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // No LastLoginAt and no security state yet, so RegisterDevice does not report the
            // first sign-in as a new device.
            var user = new User
            {
                Username = username,
                Password = hash,
                MustChangePassword = mustChangePassword,
                Permissions = permissions,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                RootPath = normalisedRoot,
            };
            _users[username] = user;
            created = user;
        }
        // The account is written before true is returned, so a caller sees it on disk.
        PersistUsers();
        return true;
    }

    /// <summary>Signs in without a typed password, after a verified sign-in outside this
    /// server. The account must already exist.</summary>
    public AuthResult SignInVerified(string username, LoginClient client, string method,
        string chosenPassword = null)
    {
        // An exact-case lookup. The account must exist and be active; no password, two-factor or
        // external-policy check runs here.
        if (!_users.TryGetValue(username, out var user))
            return AuthResult.Fail("Account not found", AuthFailureReason.Other);
        if (!user.IsActive)
            return AuthResult.Fail("User account is disabled", AuthFailureReason.AccountDisabled);

        // A chosen password derives the key from it; everything else keeps the owner's.
        var encryptionKey = chosenPassword != null
            ? DeriveUserEncryptionKey(username, chosenPassword)
            : GetOwnerEncryptionKey(username);
        // With chosenPassword null and no pepper set, the owner key is null and the session gets
        // no encryption key. No app password id or lifetime is passed, so the 24-hour default
        // applies.
        var token = FinalizeLogin(user, encryptionKey, client, method, null, null);
        var authResult = AuthResult.Ok(user, token);
        authResult.AuthMethod = method;
        return authResult;
    }

    /// <summary>Records a single sign-on failure that never resolved to an account. The reason
    /// is reduced to a short code so an arbitrary string cannot reach the audit log.</summary>
    public void ReportVerifiedLoginFailure(string source, string clientAddress, string method, string reason, string actor = null)
    {
        // Keeps ASCII letters, digits and '-', '_' and ':', at most 60 of them. Example: "bad
        // state!" becomes "badstate".
        var cleaned = new string((reason ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or ':').Take(60).ToArray());
        PublishAuthEvent("auth.login_failed", actor, detail: $"Single sign-on failed ({cleaned})",
            client: new LoginClient(source, clientAddress, null, null, null), method: method,
            extra: new Dictionary<string, object> { ["reason"] = cleaned });
    }

    public void PublishIdentityEvent(string type, string actor, string subject, string detail,
        IReadOnlyDictionary<string, object> extra = null)
    {
        // Goes through PublishAuthEvent, so actor and subject get the same sanitising.
        PublishAuthEvent(type, actor, subject, detail, extra: extra);
    }

    /// <summary>A password nothing can type, for identities that are never typed.</summary>
    public static string GenerateUnusablePassword()
    {
        // 48 random bytes give 64 base64 characters, well under the 4096-character limit.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
    }

    /// <summary>Signs an account in after its passkey has been verified. A verified user is
    /// recorded as a passkey sign-in; presence alone is recorded as a weaker method.</summary>
    public AuthResult SignInWithPasskey(string username, LoginClient client, bool userVerified)
    {
        // Only a verified user is recorded as "passkey"; presence alone is recorded as
        // "passkey_up", which IsStrongSession does not count.
        return SignInVerified(username, client, userVerified ? PasskeyAuthMethod : PasskeyPresenceAuthMethod);
    }

    /// <summary>
    /// FinalizeLogin maps both passkey methods to the same audit text.
    /// </summary>
    public const string PasskeyAuthMethod = "passkey";
    public const string PasskeyPresenceAuthMethod = "passkey_up";

    /// <summary>Whether the session was opened by single sign-on or a verified passkey.</summary>
    public bool IsStrongSession(string token)
    {
        // GetSessionInfo applies the expiry and active-account checks, so an expired or disabled
        // session is never strong. Password sign-ins, even with a second factor, are not strong
        // here.
        var method = GetSessionInfo(token)?.AuthMethod;
        return string.Equals(method, OidcAuthMethod, StringComparison.Ordinal)
               || string.Equals(method, PasskeyAuthMethod, StringComparison.Ordinal);
    }

    public const string OidcAuthMethod = "oidc";
    public const string InviteAuthMethod = "invite";

    /// <summary>Attaches the event hub that receives authentication events.</summary>
    public void AttachEvents(ServerEventHub hub)
    {
        _events = hub;
    }

    /// <summary>Supplies the operator's two-factor policy at sign-in time.</summary>
    public void SetRequireTwoFactorProvider(Func<bool> provider)
    {
        _requireTwoFactor = provider;
    }

    /// <summary>Whether the operator requires two-factor authentication on this server, read
    /// through the provider on every call.</summary>
    public bool RequireTwoFactor => _requireTwoFactor?.Invoke() ?? false;
    /// <summary>
    /// CheckCredentialsCore returns this when a two-factor account signs in with its real password
    /// where only an app password is accepted.
    /// </summary>
    public const string AppPasswordRequiredMessage =
        "Two-factor authentication is enabled for this account. " +
        "Sign in with an app password instead (create one under Security in the web interface).";
    public const string TwoFactorSetupRequiredMessage =
        "Two-factor authentication is required on this server. " +
        "Sign in to the web interface and set it up first.";
    public const string InvalidVerificationCodeMessage = "Invalid verification code";
    public const string VerificationExpiredMessage = "Verification expired. Please sign in again.";
    public const string WrongCurrentPasswordMessage = "Current password is incorrect";
    /// <summary>
    /// Limit per challenge. Beyond it the challenge is discarded and the client must sign in again.
    /// </summary>
    public const int MaxChallengeAttempts = 5;

    /// <summary>
    /// Passed to LoginThrottle.RecordFailure for the shared two-factor throttle key.
    /// </summary>
    public const int TwoFactorFreeAttempts = 5;

    /// <summary>
    /// TryCreateAppPassword refuses a new one once an account holds this many.
    /// </summary>
    public const int MaxAppPasswordsPerUser = 20;
    public const int MaxAppPasswordNameLength = 64;

    private void PublishAuthEvent(string type, string actor, string subject = null, string detail = null,
        LoginClient client = null, string method = null, IReadOnlyDictionary<string, object> extra = null)
    {
        // A local copy, so a hub detached meanwhile is still used consistently for this event.
        var events = _events;
        if (events == null)
            return;
        try
        {
            // Optional keys are added only when they have a value, so empty fields never appear in
            // events.
            Dictionary<string, object> payload = new(StringComparer.Ordinal);
            if (client != null)
            {
                // The source is always recorded, even when the address and device fields are
                // empty.
                payload["source"] = client.Source;
                if (!string.IsNullOrEmpty(client.Address))
                    payload["ip"] = client.Address;
                if (!string.IsNullOrEmpty(client.DeviceOs))
                    payload["deviceOs"] = client.DeviceOs;
                if (!string.IsNullOrEmpty(client.DeviceType))
                    payload["deviceType"] = client.DeviceType;
                if (!string.IsNullOrEmpty(client.AppVersion))
                    payload["app"] = client.AppVersion;
            }
            if (method != null)
                payload["method"] = method;
            // Extra entries are added last and may overwrite the client or method keys of the same
            // name.
            if (extra != null)
                foreach (var pair in extra)
                    payload[pair.Key] = pair.Value;
            // Actor and subject pass through SafeName; detail is passed unchanged.
            events.Publish(type, SafeName(actor), SafeName(subject), detail, payload);
        }
        catch
        {
            // Audit collection must never break the sign-in or credential call that triggered it.
        }
    }

    public static string SafeName(string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        // Drops control characters and keeps at most 64 characters. Example: "bob\n" becomes
        // "bob"; a name made only of control characters becomes null.
        var sanitized = new string(value.Where(c => !char.IsControl(c)).Take(64).ToArray());
        return sanitized.Length == 0 ? null : sanitized;
    }

    internal static string TwoFactorThrottleKey(string username)
    {
        // Trimmed and lowercased, so "Alice " and "alice" share one two-factor throttle entry.
        return "2fa:" + (username ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>Publishes a rejected sign-in together with any lockout it has caused.</summary>
    public void ReportFailedLogin(string username, string clientAddress, string source, string method = "password")
    {
        // Only publishes; the failure itself must already have been recorded with LoginThrottle by
        // the caller.
        var client = new LoginClient(source, clientAddress, null, null, null);
        PublishAuthEvent("auth.login_failed", username, detail: "Sign-in failed", client: client, method: method);
        // A lockout event is added when the account key is now blocked, with the seconds
        // remaining.
        if (!string.IsNullOrWhiteSpace(username) && LoginThrottle.Shared.IsBlocked(LoginThrottle.UserKey(username), out var userSeconds))
            PublishAuthEvent("auth.lockout", username, subject: username, detail: "Account locked after repeated failures", client: client, method: method,
                extra: new Dictionary<string, object> { ["scope"] = "account", ["seconds"] = userSeconds });
        // A separate lockout event covers a blocked client address.
        if (!string.IsNullOrEmpty(clientAddress) && LoginThrottle.Shared.IsBlocked(LoginThrottle.IpKey(clientAddress), out var addressSeconds))
            PublishAuthEvent("auth.lockout", username, subject: clientAddress, detail: "Address blocked after repeated failures", client: client, method: method,
                extra: new Dictionary<string, object> { ["scope"] = "address", ["seconds"] = addressSeconds });
    }

    /// <summary>Validates the password and, when it is correct, reports which method the account
    /// requires instead of issuing anything. The caller decides what to return to the client so
    /// that nothing reveals whether an account has two-factor enabled.</summary>
    private AuthResult CheckCredentialsCore(string username, string password, out CredentialMatch match, string clientAddress)
    {
        // Stays null on every failure, so callers never issue a session for a rejected sign-in.
        match = null;
        // Whitespace-only names and passwords fail before any lookup or hashing.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return AuthResult.Fail("Username and password are required", AuthFailureReason.InvalidRequest);

        // An app password only counts for the account it belongs to, so it is resolved before
        // the ordinary password check decides the answer.
        if (_users.TryGetValue(username, out var account)
            && AppPasswordService.Normalize(password) is { } normalisedPassword)
        {
            // App passwords are checked only for names that exist exactly, and only when the input
            // normalises to an app password form.
            List<AppPasswordRecord> candidates;
            // The list is copied under the lock, so creations and revocations cannot change it
            // during the slow checks.
            lock (_userLock)
                candidates = account.Security?.AppPasswords.ToList() ?? new List<AppPasswordRecord>();
            // Every record is checked without stopping, so the time taken does not leak
            // which one matched.
            AppPasswordRecord matched = null;
            // Every record is hashed even after a match, so the time taken does not reveal which
            // one matched.
            foreach (var candidate in candidates)
            {
                if (AppPasswordService.VerifySecret("FileServerLib.AppPassword.v1", normalisedPassword, candidate.Salt, candidate.Hash))
                    matched = candidate;
            }
            // When no app password matches, the input falls through to the ordinary password
            // check.
            if (matched is not null)
            {
                // The disabled check comes after the match, so a disabled account is reported only
                // to holders of a valid secret.
                if (!account.IsActive)
                    return AuthResult.Fail("User account is disabled", AuthFailureReason.AccountDisabled);
                // An operator who requires two-factor refuses app passwords of accounts that
                // have not set it up.
                if (RequireTwoFactor && !account.TwoFactorEnabled)
                    return AuthResult.Fail(TwoFactorSetupRequiredMessage, AuthFailureReason.TwoFactorSetupRequired);
                // Use is recorded at most once a minute per app password.
                NoteAppPasswordUse(matched, clientAddress);
                // The normalised secret is kept so ResolveEncryptionKey can fall back to a key
                // derived from it.
                match = new CredentialMatch(account, matched, normalisedPassword);
                // No token yet; the caller decides whether to issue a session.
                var appResult = AuthResult.Ok(account, null);
                appResult.AuthMethod = "app_password";
                return appResult;
            }
        }

        // Unknown names cost a dummy verification inside VerifyCredentialsCore, like wrong
        // passwords.
        var user = VerifyCredentialsCore(username, password);
        if (user is null)
            return AuthResult.Fail(InvalidCredentialsMessage, AuthFailureReason.InvalidCredentials);
        // The disabled check follows a correct password, so wrong guesses never learn that an
        // account is disabled.
        if (!user.IsActive)
            return AuthResult.Fail("User account is disabled", AuthFailureReason.AccountDisabled);
        // Refused with the ordinary bad-password reply, so nothing is revealed about the account.
        if (PasswordLoginBlocked(user))
            return AuthResult.Fail(InvalidCredentialsMessage, AuthFailureReason.InvalidCredentials);
        // An account with two-factor on cannot use its real password on this path and gets told to
        // use an app password.
        if (user.TwoFactorEnabled)
            return AuthResult.Fail(AppPasswordRequiredMessage, AuthFailureReason.AppPasswordRequired);
        // With the operator requiring two-factor, an account without it gets the setup message
        // instead of a session.
        if (RequireTwoFactor)
            return AuthResult.Fail(TwoFactorSetupRequiredMessage, AuthFailureReason.TwoFactorSetupRequired);
        // No app password, so ResolveEncryptionKey derives the key from the password.
        match = new CredentialMatch(user, null, null);
        var result = AuthResult.Ok(user, null);
        result.AuthMethod = "password";
        return result;
    }

    private string ResolveEncryptionKey(CredentialMatch match, string username, string password)
    {
        // App-password sign-ins hand back the key captured when the password was created, so
        // their encrypted filenames stay readable after the login password rotates.
        if (match.AppPassword is null)
            return DeriveUserEncryptionKey(username, password);
        // The sealed key was captured when the app password was created.
        if (!string.IsNullOrEmpty(match.AppPassword.EncryptionKeyProtected))
        {
            // Opened with the user store's directory key and the app password purpose, so a sealed
            // key from another field cannot be used here.
            var captured = UnprotectText(match.AppPassword.EncryptionKeyProtected, _userStorePath, AppPasswordKeyPurpose, out _);
            if (!string.IsNullOrEmpty(captured))
                return captured;
        }
        // Without a usable sealed key, the key is derived from the normalised app password, which
        // gives a different key from the login password's unless a pepper is set.
        return DeriveUserEncryptionKey(username, match.NormalizedAppPassword ?? password);
    }

    private void NoteAppPasswordUse(AppPasswordRecord record, string address)
    {
        var now = DateTime.UtcNow;
        // Example: a use 30 seconds after the last recorded one writes nothing; after 90 seconds
        // time and address are updated.
        if (record.LastUsedAt is { } last && now - last < AppPasswordUsePersistInterval)
            return;
        // The record belongs to the live security state, so the fields change under _userLock.
        lock (_userLock)
        {
            record.LastUsedAt = now;
            record.LastUsedAddress = Trim(address, 64);
        }
        // Written later by the cleanup loop or the next user store write, not at once.
        Volatile.Write(ref _usersDirty, 1);
    }

    private static string Trim(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Control characters are removed, then the result is cut to the limit and trimmed.
        // Example: "  host\r\n" becomes "host".
        var cleaned = new string(value.Where(c => !char.IsControl(c)).Take(max).ToArray()).Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>Creates the session for a sign-in that has been fully proven, recording the
    /// device metadata and account event that a direct password login would have produced.</summary>
    private string FinalizeLogin(User user, string encryptionKey, LoginClient client, string method,
        string appPasswordId, TimeSpan? sessionLifetime)
    {
        // Runs before the session exists, so a first sign-in sees no sessions and is not reported
        // as a new device.
        var unseenDevice = RegisterDevice(user, client);
        // Device metadata comes from the client, and the auth method is stored for
        // IsStrongSession.
        var token = CreateSessionInternal(user.Username, encryptionKey, client.DeviceOs, client.DeviceType, client.AppVersion,
            sessionLifetime, client.Address, method, appPasswordId);
        // After RegisterDevice, so LastLoginAt is still empty while a first sign-in is being
        // classified.
        RecordLogin(user);
        // Methods not listed, such as "password+totp" or "app_password", get the plain text
        // "Signed in".
        var detail = method == OidcAuthMethod
            ? "Signed in with single sign-on"
            : method == InviteAuthMethod
            ? "Signed in after accepting an invitation"
            : method == PasskeyAuthMethod || method == PasskeyPresenceAuthMethod
            ? "Signed in with a passkey"
            : "Signed in";
        // The success event is published before the new-device event.
        PublishAuthEvent("auth.login_succeeded", user.Username, client: client, method: method, detail: detail);
        if (unseenDevice)
            PublishAuthEvent("auth.new_device", user.Username, client: client, method: method,
                detail: "Signed in from a device or client not seen before");
        return token;
    }

    /// <summary>Records a device the account has signed in from. An account that has never
    /// signed in before has nothing to compare against, so its first device is not reported
    /// as unusual.</summary>
    private bool RegisterDevice(User user, LoginClient client)
    {
        // The fingerprint is computed outside the lock.
        var fingerprint = client.Fingerprint();
        lock (_userLock)
        {
            // Creates security state on first use, so every account that signs in here gets a
            // device list.
            var security = GetOrCreateSecurity_NoLock(user.Username);
            if (security is null)
                return false;
            // A known device returns without marking the store dirty.
            if (security.SeenDevices.Contains(fingerprint))
                return false;
            // Devices that signed in before this field existed are still live sessions, so
            // they are seeded rather than reported as unusual on the next sign-in.
            var sessions = _sessions.Values
                .Where(s => string.Equals(s.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The account counts as established when it has logged in before, has devices, or has
            // sessions. Only established accounts report unusual devices.
            var establishedAccount = user.LastLoginAt is not null || security.SeenDevices.Count > 0 || sessions.Count > 0;
            // Seeded only when the list is empty, so devices already on record are never mixed
            // with seeded ones.
            if (security.SeenDevices.Count == 0 && sessions.Count > 0)
            {
                foreach (var session in sessions)
                {
                    var imported = new LoginClient("seed", null, session.DeviceOS, session.DeviceType, session.AppVersion).Fingerprint();
                    if (!security.SeenDevices.Contains(imported))
                        security.SeenDevices.Add(imported);
                }
            }
            // Checked after seeding, so a device matching one of the seeded sessions is not
            // reported.
            var unseenDevice = establishedAccount && !security.SeenDevices.Contains(fingerprint);
            // The newest device goes to the end of the list.
            security.SeenDevices.Add(fingerprint);
            // Removing from the front drops the oldest. Example: a 65th device removes the first
            // one, keeping 64.
            while (security.SeenDevices.Count > MaxSeenDevices)
                security.SeenDevices.RemoveAt(0);
            // Written by RecordLogin when its interval allows, otherwise later.
            Volatile.Write(ref _usersDirty, 1);
            return unseenDevice;
        }
    }

    private UserSecurityState GetOrCreateSecurity_NoLock(string username)
    {
        // The caller must hold _userLock; the name is looked up exactly.
        if (!_users.TryGetValue(username, out var user))
            return null;
        // The new state is attached to the live account, so the next user store write includes it.
        return user.Security ??= new UserSecurityState();
    }

    /// <summary>Starts a web interface sign-in. Returns a pending challenge when two-factor
    /// authentication is enabled, otherwise completes the login like the ordinary path.</summary>
    public AuthResult BeginWebLogin(string username, string password, LoginClient client,
        TimeSpan? sessionLifetime = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return AuthResult.Fail("Username and password are required", AuthFailureReason.InvalidRequest);

        // Only the account's real password is accepted here; app passwords go through
        // CheckCredentialsCore instead.
        var user = VerifyCredentialsCore(username, password);
        if (user is null)
            return AuthResult.Fail(InvalidCredentialsMessage, AuthFailureReason.InvalidCredentials);
        if (!user.IsActive)
            return AuthResult.Fail("User account is disabled", AuthFailureReason.AccountDisabled);
        // Refused like a wrong password, as in CheckCredentialsCore.
        if (PasswordLoginBlocked(user))
            return AuthResult.Fail(InvalidCredentialsMessage, AuthFailureReason.InvalidCredentials);

        // Derived before branching, so a challenge carries the key and the password itself is not
        // kept.
        var encryptionKey = DeriveUserEncryptionKey(username, password);
        // The challenge stores the key, client and lifetime, so CompleteTwoFactorLogin can finish
        // without the password.
        if (user.TwoFactorEnabled)
            return AuthResult.Pending2Fa(user, CreateChallenge(user, encryptionKey, client, sessionLifetime));

        // Accounts without two-factor are signed in at once, with the same device and event
        // handling as the other paths.
        var token = FinalizeLogin(user, encryptionKey, client, "password", null, sessionLifetime);
        var result = AuthResult.Ok(user, token);
        result.AuthMethod = "password";
        return result;
    }

    private string CreateChallenge(User user, string encryptionKey, LoginClient client, TimeSpan? sessionLifetime)
    {
        // Expired challenges of every account go first.
        PurgeChallenges();
        // This user's challenges, oldest first, matched by exact name.
        var existing = _challenges.Where(p => string.Equals(p.Value.Username, user.Username, StringComparison.Ordinal))
            .OrderBy(p => p.Value.CreatedUtc).ToList();
        // At most four are kept, so the new one makes five. Example: six open challenges lose
        // their two oldest.
        foreach (var stale in existing.Take(Math.Max(0, existing.Count - (MaxChallengesPerUser - 1))))
            _challenges.TryRemove(stale.Key, out _);

        // 32 random bytes; only its hash is stored.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var now = DateTime.UtcNow;
        // Lives for ChallengeLifetime, five minutes, from creation.
        _challenges[TokenId(token)] = new TwoFactorChallenge
        {
            Username = user.Username,
            Client = client,
            EncryptionKey = encryptionKey,
            SessionLifetime = sessionLifetime,
            CreatedUtc = now,
            ExpiresUtc = now.Add(ChallengeLifetime),
        };
        // The raw token is returned once and never stored.
        return token;
    }

    private void PurgeChallenges()
    {
        var now = DateTime.UtcNow;
        // Enumeration while removing is allowed on the concurrent map.
        foreach (var pair in _challenges)
        {
            if (pair.Value.ExpiresUtc <= now)
                _challenges.TryRemove(pair.Key, out _);
        }
        // If 10000 or more remain after expiry, the 1000 oldest are dropped, bounding memory under
        // a flood of sign-ins.
        if (_challenges.Count >= MaxChallengesTotal)
        {
            foreach (var pair in _challenges.OrderBy(p => p.Value.CreatedUtc).Take(1000))
                _challenges.TryRemove(pair.Key, out _);
        }
    }

    private void DropChallengesOf(string username)
    {
        // Matches ignoring case, so challenges under any letter case of the name are dropped.
        foreach (var pair in _challenges)
        {
            if (string.Equals(pair.Value.Username, username, StringComparison.OrdinalIgnoreCase))
                _challenges.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>Reads which account a challenge belongs to without consuming it, so the caller
    /// knows which user's throttle to check or credit.</summary>
    public string PeekChallengeUser(string challengeToken)
    {
        if (string.IsNullOrWhiteSpace(challengeToken))
            return null;
        // Expired challenges report no user, but they are not removed here.
        return _challenges.TryGetValue(TokenId(challengeToken), out var challenge)
               && challenge.ExpiresUtc > DateTime.UtcNow ? challenge.Username : null;
    }

    /// <summary>Completes a two-factor login. A code is either a six-digit authenticator code or
    /// a recovery code; a correct one consumes the challenge, issues the session and discards
    /// the recovery code that was used.</summary>
    public TwoFactorLoginResult CompleteTwoFactorLogin(string challengeToken, string code, string recoveryCode, LoginClient client)
    {
        // One result object reused for every expired or invalid case, so the client cannot tell
        // them apart.
        var expired = new TwoFactorLoginResult { Status = TwoFactorLoginStatus.Expired };
        if (string.IsNullOrWhiteSpace(challengeToken))
            return expired;

        var challengeId = TokenId(challengeToken);
        // An expired challenge is removed before answering.
        if (!_challenges.TryGetValue(challengeId, out var challenge) || challenge.ExpiresUtc <= DateTime.UtcNow)
        {
            _challenges.TryRemove(challengeId, out _);
            return expired;
        }
        // A challenge is void once the account has gone, been disabled or turned two-factor off.
        if (!_users.TryGetValue(challenge.Username, out var user) || !user.IsActive || !user.TwoFactorEnabled)
        {
            _challenges.TryRemove(challengeId, out _);
            return expired;
        }
        // Shared with VerifyStepUp, so failed codes in both places count toward one lockout.
        var accountKey = TwoFactorThrottleKey(user.Username);
        if (LoginThrottle.Shared.IsBlocked(accountKey, out var blockedSeconds))
            return new TwoFactorLoginResult { Status = TwoFactorLoginStatus.Locked, RetryAfterSeconds = blockedSeconds };

        // Counted before verification, so concurrent submissions each use an attempt, blank ones
        // included.
        var attempt = Interlocked.Increment(ref challenge.Attempts);
        // A sixth attempt removes the challenge without checking its code.
        if (attempt > MaxChallengeAttempts)
        {
            _challenges.TryRemove(challengeId, out _);
            return expired;
        }

        // With both code and recovery code blank, nothing is verified and the attempt counts as a
        // failure.
        var accepted = false;
        var method = "totp";
        var recoveryCodesRemaining = 0;
        var usedRecoveryCode = false;
        if (!string.IsNullOrWhiteSpace(code))
            accepted = VerifyAndConsumeTotp(user.Username, code);
        else if (!string.IsNullOrWhiteSpace(recoveryCode))
        {
            method = "recovery_code";
            accepted = ConsumeRecoveryCode(user.Username, recoveryCode, out recoveryCodesRemaining);
            usedRecoveryCode = accepted;
        }

        // The address from the challenge is used when this request carries none.
        var seen = client with { Address = client.Address ?? challenge.Client.Address };
        if (!accepted)
        {
            // Each wrong code adds to the account's two-factor throttle.
            LoginThrottle.Shared.RecordFailure(accountKey, TwoFactorFreeAttempts);
            // Example: the third attempt leaves two; the fifth leaves none and discards the
            // challenge.
            var attemptsLeft = Math.Max(0, MaxChallengeAttempts - attempt);
            if (attemptsLeft == 0)
                _challenges.TryRemove(challengeId, out _);
            // The failure event records whether a code or a recovery code was tried.
            PublishAuthEvent("auth.login_failed", user.Username, detail: "Two-factor verification failed", client: seen, method: method);
            if (LoginThrottle.Shared.IsBlocked(accountKey, out var lockedFor))
                PublishAuthEvent("auth.lockout", user.Username, subject: user.Username,
                    detail: "Two-factor verification locked after repeated failures", client: seen, method: method,
                    extra: new Dictionary<string, object> { ["scope"] = "account", ["seconds"] = lockedFor });
            return new TwoFactorLoginResult { Status = TwoFactorLoginStatus.InvalidCode, AttemptsLeft = attemptsLeft };
        }

        // Removal makes the challenge single-use. Of two correct submissions racing here, only one
        // issues a session.
        if (!_challenges.TryRemove(challengeId, out _))
            return expired;
        // A success resets the two-factor throttle for the account.
        LoginThrottle.Shared.RecordSuccess(accountKey);
        // The recorded method becomes "password+totp" or "password+recovery_code".
        var resultMethod = "password+" + method;
        // The session uses the encryption key and lifetime captured when the challenge was made.
        var token = FinalizeLogin(user, challenge.EncryptionKey, seen, resultMethod, null, challenge.SessionLifetime);
        var result = AuthResult.Ok(user, token);
        result.AuthMethod = resultMethod;
        // Using a recovery code raises its own event carrying the number of codes left.
        if (usedRecoveryCode)
            PublishAuthEvent("auth.recovery_code_used", user.Username, detail: "A recovery code was used to sign in",
                client: seen, method: method, extra: new Dictionary<string, object> { ["remaining"] = recoveryCodesRemaining });
        return new TwoFactorLoginResult { Status = TwoFactorLoginStatus.Success, Auth = result, UsedRecoveryCode = usedRecoveryCode, RecoveryCodesRemaining = recoveryCodesRemaining };
    }

    private bool VerifyAndConsumeTotp(string username, string code)
    {
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            var security = user.Security;
            // Without a stored secret or with two-factor off, no code is accepted.
            if (security is null || !security.TotpEnabled || string.IsNullOrEmpty(security.TotpSecretProtected))
                return false;
            // The secret is unsealed with its own purpose on every check; it is never kept in
            // plain form.
            var secret = UnprotectText(security.TotpSecretProtected, _userStorePath, TotpSecretPurpose, out _);
            if (secret is null)
                return false;
            // The last accepted step is passed in, and on success replaced by the step TryVerify
            // reports.
            if (!TotpService.TryVerify(secret, code, security.TotpLastStep, out var step))
                return false;
            security.TotpLastStep = step;
        }
        // Written at once, so the accepted step survives a restart.
        PersistUsers();
        return true;
    }

    private bool ConsumeRecoveryCode(string username, string input, out int remaining)
    {
        remaining = 0;
        // Input that does not normalise is rejected before the lock.
        var normalised = TotpService.NormalizeRecoveryCode(input);
        if (normalised is null)
            return false;
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            var security = user.Security;
            // Accounts with no codes left fail without hashing.
            if (security is null || security.RecoveryCodes.Count == 0)
                return false;
            RecoveryCodeRecord matched = null;
            // Every record is checked even after a match, so timing does not reveal its position.
            foreach (var record in security.RecoveryCodes)
            {
                if (AppPasswordService.VerifySecret("FileServerLib.RecoveryCode.v1", normalised, record.Salt, record.Hash))
                    matched = record;
            }
            if (matched is null)
                return false;
            // Removed on use, so each recovery code works once.
            security.RecoveryCodes.Remove(matched);
            remaining = security.RecoveryCodes.Count;
        }
        // Written at once, so a used code cannot work again after a restart.
        PersistUsers();
        return true;
    }

    private static List<string> ReplaceRecoveryCodes(UserSecurityState security)
    {
        // TotpService decides how many codes a set holds.
        var codes = new List<string>(TotpService.RecoveryCodeCount);
        var records = new List<RecoveryCodeRecord>(TotpService.RecoveryCodeCount);
        for (var i = 0; i < TotpService.RecoveryCodeCount; i++)
        {
            var code = TotpService.GenerateRecoveryCode();
            // The normalised form is hashed, the same form ConsumeRecoveryCode compares.
            var (salt, hash) = AppPasswordService.HashSecret("FileServerLib.RecoveryCode.v1", TotpService.NormalizeRecoveryCode(code));
            codes.Add(code);
            records.Add(new RecoveryCodeRecord { Salt = salt, Hash = hash, CreatedAt = DateTime.UtcNow });
        }
        // The whole list is replaced, so every older code stops working.
        security.RecoveryCodes = records;
        return codes;
    }

    public bool IsTwoFactorEnabled(string username)
    {
        // Exact-case lookup.
        return _users.TryGetValue(username, out var user) && user.TwoFactorEnabled;
    }

    public int GetRecoveryCodesRemaining(string username)
    {
        // Read under the lock because the list is replaced in place by other methods.
        lock (_userLock)
            return _users.TryGetValue(username, out var user) ? user.Security?.RecoveryCodes.Count ?? 0 : 0;
    }

    /// <summary>Begins setting up two-factor authentication. The secret is held only in memory
    /// until <see cref="TryEnableTotp"/> confirms it with a working code.</summary>
    public bool TryBeginTotpSetup(string username, string issuer, out TotpSetupInfo info, out string error)
    {
        info = null;
        error = null;
        if (!_users.TryGetValue(username, out var user))
        {
            error = "User not found";
            return false;
        }
        if (user.TwoFactorEnabled)
        {
            error = "Two-factor authentication is already enabled. Disable it first to set it up again.";
            return false;
        }
        // The secret stays in memory only until a working code confirms it.
        var secret = TotpService.GenerateSecret();
        var expires = DateTime.UtcNow.Add(PendingSetupLifetime);
        // A new setup replaces any pending one and resets its attempt count.
        _pendingTotp[user.Username] = new PendingTotpSetup { Secret = secret, ExpiresUtc = expires };
        // The otpauth URI lets an authenticator app scan the secret.
        info = new TotpSetupInfo(secret, TotpService.BuildOtpAuthUri(issuer, user.Username, secret), expires);
        return true;
    }

    public bool TryEnableTotp(string username, string code, out List<string> recoveryCodes, out string error)
    {
        recoveryCodes = null;
        error = null;
        if (!_users.TryGetValue(username, out var user))
        {
            error = "User not found";
            return false;
        }
        // An expired setup is removed and must be started again.
        if (!_pendingTotp.TryGetValue(user.Username, out var pending) || pending.ExpiresUtc <= DateTime.UtcNow)
        {
            _pendingTotp.TryRemove(user.Username, out _);
            error = "No setup in progress. Start the setup again.";
            return false;
        }
        // Verified with a last step of 0, as no step has been used for a new secret.
        if (!TotpService.TryVerify(pending.Secret, code, 0, out var step))
        {
            // Discarding the secret after enough wrong guesses stops the code space from being worked through.
            if (Interlocked.Increment(ref pending.Attempts) >= 10)
                _pendingTotp.TryRemove(user.Username, out _);
            error = InvalidVerificationCodeMessage;
            return false;
        }

        // Sealed outside the lock, under the user store's directory key and its own purpose.
        var protectedSecret = ProtectText(pending.Secret, _userStorePath, TotpSecretPurpose);
        lock (_userLock)
        {
            var security = GetOrCreateSecurity_NoLock(user.Username);
            if (security is null)
            {
                error = "User not found";
                return false;
            }
            // Rechecked under the lock, so two concurrent confirmations cannot both enable it.
            if (security.TotpEnabled)
            {
                error = "Two-factor authentication is already enabled.";
                return false;
            }
            security.TotpSecretProtected = protectedSecret;
            security.TotpEnabled = true;
            security.TotpEnabledAt = DateTime.UtcNow;
            // The step that confirmed the setup is stored as the last accepted one.
            security.TotpLastStep = step;
            // Fresh recovery codes are issued with every enabling and returned in plain form once.
            recoveryCodes = ReplaceRecoveryCodes(security);
        }
        // The pending setup is removed only after the state has changed.
        _pendingTotp.TryRemove(user.Username, out _);
        PersistUsers();
        PublishAuthEvent("auth.2fa_enabled", user.Username, subject: user.Username, detail: "Two-factor authentication enabled");
        return true;
    }

    /// <summary>Checks the fresh proof a security change is conditional on: the password and,
    /// when required, a second factor. Failures count toward the same backoff as signing in.</summary>
    public StepUpResult VerifyStepUp(string username, string password, string code, string recoveryCode,
        bool requireSecondFactor, bool allowRecoveryCode, out int retryAfterSeconds, out bool usedRecoveryCode)
    {
        retryAfterSeconds = 0;
        usedRecoveryCode = false;
        // Exact-case lookup.
        if (!_users.TryGetValue(username, out var user))
            return StepUpResult.NotFound;
        // A wrong password returns at once and does not touch the two-factor throttle.
        if (string.IsNullOrEmpty(password) || VerifyCredentialsCore(user.Username, password) is null)
            return StepUpResult.WrongPassword;
        // Without two-factor, or when the control needs no second factor, the password alone is
        // enough.
        if (!requireSecondFactor || !user.TwoFactorEnabled)
            return StepUpResult.Ok;

        // Shared with the sign-in path rather than keyed per control: otherwise alternating
        // endpoints would be a free extra guesses-per-hour budget.
        var throttleKey = TwoFactorThrottleKey(user.Username);
        // A locked account is refused before any code is checked.
        if (LoginThrottle.Shared.IsBlocked(throttleKey, out var secondsLeft))
        {
            retryAfterSeconds = secondsLeft;
            return StepUpResult.Locked;
        }
        var ok = false;
        // An authenticator code is preferred; a recovery code counts only when the caller allows
        // it.
        if (!string.IsNullOrWhiteSpace(code))
            ok = VerifyAndConsumeTotp(user.Username, code);
        else if (allowRecoveryCode && !string.IsNullOrWhiteSpace(recoveryCode))
        {
            ok = ConsumeRecoveryCode(user.Username, recoveryCode, out _);
            usedRecoveryCode = ok;
        }
        // A success resets the shared throttle, as a successful sign-in does.
        if (ok)
        {
            LoginThrottle.Shared.RecordSuccess(throttleKey);
            return StepUpResult.Ok;
        }
        // The failure is recorded first, so the check below reports a lockout that this attempt
        // caused.
        LoginThrottle.Shared.RecordFailure(throttleKey, TwoFactorFreeAttempts);
        if (LoginThrottle.Shared.IsBlocked(throttleKey, out retryAfterSeconds))
            return StepUpResult.Locked;
        return StepUpResult.WrongCode;
    }

    /// <summary>Issues a fresh set of recovery codes, replacing the old ones.</summary>
    public List<string> RegenerateRecoveryCodes(string username)
    {
        List<string> codes;
        lock (_userLock)
        {
            var security = GetOrCreateSecurity_NoLock(username);
            // Accounts without two-factor get null instead of codes.
            if (security is null || !security.TotpEnabled)
                return null;
            // The old codes stop working as soon as the list is replaced.
            codes = ReplaceRecoveryCodes(security);
        }
        PersistUsers();
        return codes;
    }

    /// <summary>Disables two-factor authentication. Sessions issued while it was on are left
    /// alone.</summary>
    public bool DisableTotp(string username)
    {
        // The account itself is the actor, and sessions are kept.
        return ClearTotp(username, username, "Two-factor authentication disabled", "auth.2fa_disabled", resetRequirement: false);
    }

    /// <summary>Removes a lost device's secret and revokes the account's sessions.</summary>
    public bool AdminResetTwoFactor(string username, string actor)
    {
        // An administrator reset also revokes every session of the account.
        return ClearTotp(username, actor, "Two-factor authentication reset by an administrator", "auth.2fa_reset", resetRequirement: true);
    }

    private bool ClearTotp(string username, string actor, string detail, string eventType, bool resetRequirement)
    {
        string who;
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user))
                return false;
            var security = user.Security;
            // Returns false when two-factor was never on, so no event is published for a no-op.
            if (security is null || !security.TotpEnabled)
                return false;
            // The canonical name is kept for the steps outside the lock.
            who = user.Username;
            security.TotpEnabled = false;
            security.TotpEnabledAt = null;
            security.TotpSecretProtected = null;
            security.TotpLastStep = 0;
            // Recovery codes go with the factor.
            security.RecoveryCodes = new List<RecoveryCodeRecord>();
        }
        // Setups and challenges are dropped so no half-finished login survives the reset.
        _pendingTotp.TryRemove(who, out _);
        DropChallengesOf(who);
        // The throttle sits outside the user lock, so it is settled here; a verification key
        // left behind would outlive the factor.
        LoginThrottle.Shared.RecordSuccess(TwoFactorThrottleKey(who));
        // Written before sessions are revoked.
        PersistUsers();
        // Only the administrator reset ends sessions.
        if (resetRequirement)
            RevokeSessions(who, reason: "two-factor reset");
        PublishAuthEvent(eventType, actor, subject: who, detail: detail);
        return true;
    }

    public List<AppPasswordInfo> GetAppPasswords(string username)
    {
        lock (_userLock)
        {
            // An unknown account or one with no security state gets an empty list.
            if (!_users.TryGetValue(username, out var user) || user.Security is null)
                return new List<AppPasswordInfo>();
            // Newest first, and without salts or hashes.
            return user.Security.AppPasswords
                .OrderByDescending(a => a.CreatedAt)
                .Select(a => new AppPasswordInfo(a.Id, a.Name, a.CreatedAt, a.LastUsedAt, a.LastUsedAddress))
                .ToList();
        }
    }

    public int GetAppPasswordCount(string username)
    {
        // Read under the lock, like the recovery code count.
        lock (_userLock)
            return _users.TryGetValue(username, out var user) ? user.Security?.AppPasswords.Count ?? 0 : 0;
    }

    /// <summary>Creates an app password for an existing session. Needs the account's own login
    /// password so the key captured here unlocks its filenames.</summary>
    public bool TryCreateAppPassword(string username, string name, string loginPassword,
        out string plainPassword, out AppPasswordInfo info, out string error)
    {
        plainPassword = null;
        info = null;
        error = null;
        // Names are cut to 64 characters and must not be empty after cleanup.
        var cleanName = Trim(name, MaxAppPasswordNameLength);
        if (cleanName is null)
        {
            error = "Give the app password a name (for example \"Phone\" or \"Photo backup\").";
            return false;
        }
        string canonical;
        lock (_userLock)
        {
            // The name is resolved under the lock so the rest uses its canonical form.
            if (!_users.TryGetValue(username, out var user))
            {
                error = "User not found";
                return false;
            }
            // Later steps use the stored form of the name, whatever letter case the caller passed.
            canonical = user.Username;
        }

        // Generation and hashing run outside the lock.
        var plain = AppPasswordService.Generate();
        var normalised = AppPasswordService.Normalize(plain);
        // The normalised form is hashed, the same form CheckCredentialsCore verifies.
        var (salt, hash) = AppPasswordService.HashSecret("FileServerLib.AppPassword.v1", normalised);
        // Sealed here, where the login password is in hand.
        var protectedKey = ProtectText(DeriveUserEncryptionKey(canonical, loginPassword), _userStorePath, AppPasswordKeyPurpose);
        // The id is 8 random bytes as 16 lowercase hex characters.
        var record = new AppPasswordRecord
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Name = cleanName,
            Salt = salt,
            Hash = hash,
            CreatedAt = DateTime.UtcNow,
            EncryptionKeyProtected = protectedKey,
        };
        // Limits and name checks run under the lock, so concurrent creations cannot exceed them.
        lock (_userLock)
        {
            var security = GetOrCreateSecurity_NoLock(canonical);
            if (security is null)
            {
                error = "User not found";
                return false;
            }
            // At 20 app passwords no more can be created.
            if (security.AppPasswords.Count >= MaxAppPasswordsPerUser)
            {
                error = $"At most {MaxAppPasswordsPerUser} app passwords are allowed. Revoke one you no longer use.";
                return false;
            }
            // Names are unique ignoring case.
            if (security.AppPasswords.Any(a => string.Equals(a.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
            {
                error = "An app password with this name already exists.";
                return false;
            }
            // Added to the live security state and written below.
            security.AppPasswords.Add(record);
        }
        PersistUsers();
        // The plain secret is returned only here; the store keeps its salted hash.
        plainPassword = plain;
        info = new AppPasswordInfo(record.Id, record.Name, record.CreatedAt, null, null);
        PublishAuthEvent("auth.app_password_created", canonical, subject: canonical, detail: "App password created");
        return true;
    }

    /// <summary>Revokes one app password and signs out the sessions it produced. Revalidation
    /// only runs at connect time, so an already-open connection would otherwise outlive it.</summary>
    public bool RevokeAppPassword(string username, string id, string actor = null)
    {
        string canonical;
        int ended;
        lock (_userLock)
        {
            if (!_users.TryGetValue(username, out var user) || user.Security is null)
                return false;
            // The id is matched ignoring case.
            var record = user.Security.AppPasswords.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
            if (record is null)
                return false;
            // Removed first, so the secret stops working before its sessions end.
            user.Security.AppPasswords.Remove(record);
            canonical = user.Username;
            // The stored form of the id is used for matching sessions.
            id = record.Id;
        }
        // Sessions that used this app password are found by the id recorded at sign-in.
        ended = 0;
        foreach (var pair in _sessions)
        {
            // Matches both the app password id and the account, ignoring the case of the name.
            if (!string.Equals(pair.Value.AppPasswordId, id, StringComparison.Ordinal)
                || !string.Equals(pair.Value.Username, canonical, StringComparison.OrdinalIgnoreCase))
                continue;
            if (_sessions.TryRemove(pair))
                ended++;
        }
        // The session store is written only if something ended.
        if (ended > 0)
            PersistSessions();
        // The user store is always written, since a record was removed.
        PersistUsers();
        PublishAuthEvent("auth.app_password_revoked", actor ?? canonical, subject: canonical,
            detail: "App password revoked", extra: new Dictionary<string, object> { ["sessionsEnded"] = ended });
        return true;
    }

    public int RevokeAllAppPasswords(string username, string actor = null)
    {
        var count = 0;
        // Ids are collected first, so revocation does not change the list while it is read.
        var ids = GetAppPasswords(username).Select(a => a.Id).ToList();
        foreach (var id in ids)
        {
            if (RevokeAppPassword(username, id, actor))
                count++;
        }
        return count;
    }

    /// <summary>The identifier a client sees for its session token.</summary>
    public static string GetSessionHandle(string token)
    {
        // Same value as the session's map key, so clients can name a session without holding its
        // token.
        return TokenId(token);
    }

    /// <summary>Revokes one of the user's sessions by its identifier.</summary>
    public bool RevokeSessionById(string username, string sessionId, string actor = null)
    {
        // Anything but 64 hex characters is rejected.
        if (!IsSessionHandle(sessionId))
            return false;
        // Keys are uppercase hex, so the uppercase form is tried first and the input as given
        // second.
        if (!_sessions.TryGetValue(sessionId.ToUpperInvariant(), out var session)
            && !_sessions.TryGetValue(sessionId, out session))
            return false;
        // Users can only revoke their own sessions; the name is compared ignoring case.
        if (!string.Equals(session.Username, username, StringComparison.OrdinalIgnoreCase))
            return false;
        // The removal key comes from the record, not from the caller's input.
        var id = IdOf(session);
        // Removed only while the record is unchanged.
        if (!_sessions.TryRemove(new KeyValuePair<string, SessionInfo>(id, session)))
            return false;
        PersistSessions();
        PublishAuthEvent("auth.session_revoked", actor ?? username, session.Username, "Session revoked",
            extra: new Dictionary<string, object> { ["count"] = 1 });
        return true;
    }

    /// <summary>Security overview of every account, with its live session count and the
    /// creation time of its oldest live session.</summary>
    public List<UserSecuritySummary> GetSecuritySummaries()
    {
        var now = DateTime.UtcNow;
        // Expired sessions are left out and grouped by name ignoring case, before the user lock is
        // taken.
        var sessionsByUser = _sessions.Values
            .Where(s => !IsExpired(s, now))
            .GroupBy(s => s.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Sessions: g.Count(), Oldest: g.Min(s => s.CreatedAt)), StringComparer.OrdinalIgnoreCase);
        lock (_userLock)
        {
            return _users.Values
                .Select(u =>
                {
                    // Accounts without sessions get a default tuple, a count of zero.
                    sessionsByUser.TryGetValue(u.Username, out var live);
                    // The oldest session time is reported only when there is at least one live
                    // session.
                    return new UserSecuritySummary(u.Username, u.Permissions, u.IsActive, u.TwoFactorEnabled,
                        u.Security?.RecoveryCodes.Count ?? 0, u.Security?.AppPasswords.Count ?? 0,
                        u.MustChangePassword, u.CreatedAt, u.LastLoginAt, live.Sessions,
                        live.Sessions > 0 ? live.Oldest : (DateTime?)null);
                })
                .OrderBy(s => s.Username, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>Seconds left on the longest lockout of the account, or zero.</summary>
    public int GetLockSeconds(string username)
    {
        // Reports the longer of the two lockouts.
        var seconds = 0;
        if (LoginThrottle.Shared.IsBlocked(LoginThrottle.UserKey(username), out var userSeconds))
            seconds = Math.Max(seconds, userSeconds);
        if (LoginThrottle.Shared.IsBlocked(TwoFactorThrottleKey(username), out var twoFactorSeconds))
            seconds = Math.Max(seconds, twoFactorSeconds);
        return seconds;
    }

    public void ClearLock(string username)
    {
        // Records a success on both keys, the same call ClearTotp uses to settle the two-factor
        // key.
        LoginThrottle.Shared.RecordSuccess(LoginThrottle.UserKey(username));
        LoginThrottle.Shared.RecordSuccess(TwoFactorThrottleKey(username));
    }

    public bool SetUserActive(string username, bool isActive, string actor)
    {
        // The event is published only when the account exists.
        if (!SetUserActive(username, isActive))
            return false;
        PublishAuthEvent(isActive ? "auth.account_enabled" : "auth.account_disabled", actor, username,
            isActive ? "Account enabled" : "Account disabled");
        return true;
    }

    public bool HasOtherActiveAdmin(string excludeUsername)
    {
        lock (_userLock)
        {
            // The name is excluded by exact match, and the check uses HasFlag.
            return _users.Values.Any(u => u.IsActive
                && !string.Equals(u.Username, excludeUsername, StringComparison.Ordinal)
                && u.Permissions.HasFlag(FilePermission.Admin));
        }
    }

    public const string InvalidCredentialsMessage = "Invalid username or password";
    public const string CurrentPasswordIncorrectMessage = "Current password is incorrect";
    public const int MinWebPasswordLength = 1;
    /// <summary>
    /// Applied on every path that hashes or verifies, bounding the input PBKDF2 must process.
    /// </summary>
    public const int MaxPasswordLength = 4096;
    /// <summary>
    /// Stored hashes with fewer iterations are upgraded on the next successful verification.
    /// </summary>
    private const int Pbkdf2Iterations = 210000;
    private const int Pbkdf2SaltBytes = 16;
    private const int Pbkdf2HashBytes = 32;
    // Ceiling well above any sane work factor, low enough that a store edited by other software
    // cannot turn password verification into a multi-hour or effectively unbounded CPU sink.
    private const int Pbkdf2MaxAcceptedIterations = 5_000_000;
    /// <summary>
    /// Hashes without this prefix are treated as the legacy unsalted format.
    /// </summary>
    private const string Pbkdf2Prefix = "pbkdf2$sha256$";
    /// <summary>
    /// Each sealed value has its own purpose, bound as associated data in the AES3 format, so a
    /// value sealed for one field cannot be opened as another.
    /// </summary>
    private const string UserStorePurpose = "FileServerLib.UserStore.v1";
    private const string SessionKeyPurpose = "FileServerLib.SessionKey.v1";
    private const string TotpSecretPurpose = "FileServerLib.TotpSecret.v1";
    private const string AppPasswordKeyPurpose = "FileServerLib.AppPasswordKey.v1";
    /// <summary>
    /// Open two-factor challenges per account.
    /// </summary>
    private const int MaxChallengesPerUser = 5;
    private const int MaxChallengesTotal = 10000;
    /// <summary>
    /// Size limit of the credential cache.
    /// </summary>
    private const int CredentialCacheMaxEntries = 1024;
    private static readonly TimeSpan CredentialCacheTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Changed only by the constructor and UpdateAllowAnonymous.
    /// </summary>
    private bool _allowAnonymous;
    private string _sessionStorePath;
    private string _userStorePath;
    /// <summary>
    /// Dirty flags are ints, so Interlocked and Volatile can work on them.
    /// </summary>
    private int _usersDirty;
    private int _sessionsDirty;
    private int _disposed;
    /// <summary>
    /// UTC ticks of the last successful user store write.
    /// </summary>
    private long _lastUsersPersistTicks;
    /// <summary>
    /// Static, so it is shared across all instances.
    /// </summary>
    private static string _pepper;
    /// <summary>
    /// Computed once, on the first unknown-name check, with the current parameters, so the dummy
    /// verification costs as much as a real one.
    /// </summary>
    private static readonly Lazy<string> DummyHash = new(() => HashPassword("timing-equalisation-dummy-password"));

    /// <summary>One verified credential together with the app password that matched, when it
    /// was a generated app password rather than the account's real one.</summary>
    private sealed record CredentialMatch(User User, AppPasswordRecord AppPassword, string NormalizedAppPassword);

    /// <summary>How long a returned verification token remains usable.</summary>
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A pending setup expires ten minutes after it was started.
    /// </summary>
    private static readonly TimeSpan PendingSetupLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AppPasswordUsePersistInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// An entry is valid only while the stored hash still matches and ExpiresUtc has not passed.
    /// </summary>
    private sealed record CachedCredential(string Username, string StoredHash, DateTime ExpiresUtc);

    /// <summary>
    /// A record, so updates make copies with with-expressions, and TryUpdate or TryRemove compare
    /// values, not references.
    /// </summary>
    public sealed record SessionInfo
    {
        /// <summary>
        /// The raw token, or the stored hash for a session loaded from disk until it is learnt.
        /// </summary>
        public required string Token { get; init; }
        public required string Username { get; init; }
        public required DateTime CreatedAt { get; init; }
        public required DateTime ExpiresAt { get; init; }
        public string EncryptionKey { get; init; }
        public string DeviceOS { get; init; }
        public string DeviceType { get; init; }
        public string AppVersion { get; init; }
        /// <summary>
        /// The key in the session map.
        /// </summary>
        public string Id { get; init; }
        /// <summary>
        /// Null for a session that only slides.
        /// </summary>
        public DateTime? AbsoluteExpiresAt { get; init; }
        /// <summary>Sliding lifetime the session was created with; null for sessions stored before it was kept.</summary>
        public TimeSpan? Lifetime { get; init; }
        /// <summary>
        /// Updated only when ValidateSession writes a slide.
        /// </summary>
        public DateTime? LastUsedAt { get; init; }
        public string ClientAddress { get; init; }
        public string AuthMethod { get; init; }
        public string AppPasswordId { get; init; }
    }

    /// <summary>
    /// A class, not a record, so each challenge is one shared instance whose attempt count all
    /// requests see.
    /// </summary>
    private sealed class TwoFactorChallenge
    {
        public required string Username { get; init; }
        public required LoginClient Client { get; init; }
        public string EncryptionKey { get; init; }
        public TimeSpan? SessionLifetime { get; init; }
        public DateTime CreatedUtc { get; init; }
        public DateTime ExpiresUtc { get; init; }
        /// <summary>
        /// A field, so Interlocked.Increment can take a reference to it.
        /// </summary>
        public int Attempts;
    }

    /// <summary>Pending setups are keyed by username and only take effect once a code has
    /// confirmed them.</summary>
    private sealed class PendingTotpSetup
    {
        /// <summary>
        /// The secret held in memory during setup.
        /// </summary>
        public required string Secret { get; init; }
        public DateTime ExpiresUtc { get; init; }
        /// <summary>
        /// A field for Interlocked.Increment; ten wrong codes end the setup.
        /// </summary>
        public int Attempts;
    }

    /// <summary>
    /// The record shape of the session file; older fields stay so older files can still be read.
    /// </summary>
    private sealed class PersistedSession
    {
        /// <summary>
        /// Written empty; read only from older files.
        /// </summary>
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// The hex token hash, which also serves as the session key.
        /// </summary>
        public string TokenHash { get; set; }
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Defaults apply when the JSON lacks the field, so a missing creation time becomes the
        /// time the record was read.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// A missing expiry defaults to the moment of reading, before the loader takes its time, so
        /// such records are dropped.
        /// </summary>
        public DateTime ExpiresAt { get; set; } = DateTime.UtcNow;
        public DateTime? AbsoluteExpiresAt { get; set; }
        public TimeSpan? Lifetime { get; set; }
        /// <summary>
        /// Plaintext key from older files; it is always written as null.
        /// </summary>
        public string EncryptionKey { get; set; }
        public string EncryptionKeyProtected { get; set; }
        public string DeviceOS { get; set; }
        public string DeviceType { get; set; }
        public string AppVersion { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public string ClientAddress { get; set; }
        public string AuthMethod { get; set; }
        public string AppPasswordId { get; set; }
    }

    /// <summary>
    /// Positional record deserialised through its constructor. The security state is a separate
    /// init property, so it is optional in the JSON.
    /// </summary>
    private record PersistedUser(
        string Username,
        string Password,
        bool MustChangePassword,
        FilePermission Permissions,
        bool IsActive,
        DateTime CreatedAt,
        DateTime? LastLoginAt,
        string RootPath)
    {
        /// <summary>Per-user second-factor and app-password state, empty until it is populated.</summary>
        public UserSecurityState Security { get; init; }
    }
}
