/*
 * Keeps password-protected folders under a root directory: a folder counts as protected when it
 * holds a JSON meta file with a salt and a PBKDF2-derived check value, and protecting it rewrites
 * each file inside as a random 16-byte IV followed by AES ciphertext under the key derived from
 * the password and that salt. Unlocking checks a password against the meta file and returns a
 * random token mapped to the folder's absolute path and a 30-minute expiry; UnlockWithKeyAsync
 * also stores the derived key under that token so TryGetKeyFromToken and TryGetAnyKey can hand it
 * out later. The token and key maps are shared state guarded by one lock object, and a timer drops
 * expired entries from the token map every five minutes. All public methods that take a path
 * resolve it through AbsPath, which throws when the result leaves the root. The static helpers
 * share the IV-prefix layout, so output from either encrypt method can be read by either decrypt
 * method given the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FileServerLib.Services
{
    /// <summary>
    /// Manages password-protected "private vault" folders under the file-server root.
    ///
    /// Design:
    ///   - Encrypted folder  = folder containing a <code>.fsvault</code> meta file.
    ///   - Every file inside an encrypted folder (including sub-folders) has its contents
    ///     encrypted with AES-256-CBC (key = PBKDF2(password, salt)).
    ///   - Public folders are identified by the absence of <code>.fsvault</code> meta file.
    ///
    /// All paths stored on the FileServer side are *always* plain-text relative paths
    /// (e.g. "SSH/credentials.txt").  Encryption/decryption is purely a storage concern.
    /// </summary>
    public class EncryptedFolderService : IDisposable
    {
        // ------------------------------------------------------------------ //
        private const string MetaFileName = ".fsvault";
        /// <summary>
        /// PBKDF2 iteration count; changing it changes every derived key and check value, so
        /// existing meta files and encrypted files would no longer match their passwords.
        /// </summary>
        private const int Iterations = 100_000;
        /// <summary>
        /// Also used as the salt length and the number of random bytes in a token.
        /// </summary>
        private const int KeySize = 32;   // 256-bit AES
        /// <summary>
        /// Length of the IV prefix at the start of every ciphertext; DecryptBytes and
        /// DecryptToStreamAsync split the data at this offset.
        /// </summary>
        private const int IvSize = 16;   // 128-bit IV

        /// <summary>
        /// Base for AbsPath; an empty value resolves to the process's current directory.
        /// </summary>
        private readonly string _rootDirectory;
        /// <summary>
        /// Fires first after five minutes and then every five minutes; stopped by Dispose.
        /// </summary>
        private readonly Timer _tokenCleanupTimer;
        // Maps unlock-token -> (absolute encrypted folder path, expiry UTC)
        private readonly Dictionary<string, (string FolderPath, DateTime Expiry)> _unlockTokens = new();
        /// <summary>
        /// Guards both _unlockTokens and _tokenKeys, because the timer callback runs on a
        /// thread-pool thread alongside request calls.
        /// </summary>
        private readonly object _lock = new();

        // token -> derived key (for API-level streaming encrypt/decrypt)
        private readonly Dictionary<string, byte[]> _tokenKeys = new();

        public EncryptedFolderService(string rootDirectory)
        {
            _rootDirectory = rootDirectory;
            _tokenCleanupTimer = new Timer(_ => CleanupExpiredTokens(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        public void Dispose()
        {
            _tokenCleanupTimer.Dispose();
        }

        private void CleanupExpiredTokens()
        {
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                // Keys are copied with ToList before removal because removing from a Dictionary
                // while enumerating it throws InvalidOperationException.
                var expired = _unlockTokens.Where(kv => kv.Value.Expiry < now).Select(kv => kv.Key).ToList();
                foreach (var t in expired) _unlockTokens.Remove(t);
            }
        }

        // ------------------------------------------------------------------ //
        //  Public API                                                          //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Password-protect an existing plain folder.
        /// All existing files/folders are encrypted in place with the password.
        /// </summary>
        public async Task<bool> EncryptFolderAsync(string relativeFolderPath, string password)
        {
            // A path that resolves outside the root throws UnauthorizedAccessException here
            // instead of returning false.
            var absFolder = AbsPath(relativeFolderPath);
            if (!Directory.Exists(absFolder)) return false;

            // A fresh salt on each call, so protecting with the same password twice yields
            // different keys.
            var salt = GenerateSalt();
            var passwordHash = HashPassword(password, salt);
            var meta = new VaultMeta { PasswordHash = passwordHash, Salt = Convert.ToBase64String(salt) };
            // The meta file is written before any file is encrypted, so if a file fails partway
            // the folder is already marked protected and the files handled before it are already
            // encrypted.
            await WriteMetaAsync(absFolder, meta);

            // Encrypt every existing file and sub-folder recursively
            foreach (var filePath in Directory.GetFiles(absFolder, "*", SearchOption.AllDirectories))
            {
                // The meta file was written before GetFiles ran, so it appears in the list; it
                // must stay plain JSON for ReadMetaAsync.
                if (Path.GetFileName(filePath) == MetaFileName) continue;
                // Each call re-runs 100,000 PBKDF2 iterations, so the cost grows with the number
                // of files.
                await EncryptFileInPlaceAsync(filePath, password, salt);
            }

            return true;
        }

        /// <summary>
        /// Create a new folder and immediately password-protect it.
        /// </summary>
        public async Task EnsurePrivateFolderAsync(string relativeFolderPath, string encKey)
        {
            var absFolder = AbsPath(relativeFolderPath);
            // CreateDirectory does nothing for an existing folder, so this also works on folders
            // that already exist.
            Directory.CreateDirectory(absFolder);
            // An already protected folder is left as is and encKey is not checked against it.
            if (!IsEncryptedFolder(relativeFolderPath))
            {
                // The result is ignored; the folder was just created, so the existence check
                // inside passes.
                await EncryptFolderAsync(relativeFolderPath, encKey);
            }
        }

        /// <summary>
        /// Check whether <paramref name="relativeFolderPath"/> is a private encrypted folder.
        /// </summary>
        public bool IsEncryptedFolder(string relativeFolderPath)
        {
            // Only a meta file in this exact folder counts; a sub-folder of a protected folder
            // returns false here, which FindEncryptedAncestor covers.
            var folder = System.IO.Path.Combine(AbsPath(relativeFolderPath), MetaFileName);
            return System.IO.File.Exists(folder);
        }

        /// <summary>
        /// Unlock an encrypted folder. Returns a short-lived token that the client must attach
        /// to subsequent requests to access files inside that folder.
        /// </summary>
        public async Task<string?> UnlockAsync(string relativeFolderPath, string password)
        {
            var absFolder = AbsPath(relativeFolderPath);
            var meta = await ReadMetaAsync(absFolder);
            // Null when the meta file is missing or cannot be parsed.
            if (meta == null) return null;

            var salt = Convert.FromBase64String(meta.Salt);
            // Re-derives from the supplied password and the stored salt and compares the Base64
            // strings.
            if (!VerifyPassword(password, salt, meta.PasswordHash)) return null;

            // Base64 of 32 random bytes, a 44-character string that may contain '+', '/' and '='.
            var token = GenerateToken();
            lock (_lock)
            {
                // No key is stored for this token, so TryGetKeyFromToken returns false for it.
                _unlockTokens[token] = (absFolder, DateTime.UtcNow.AddMinutes(30));
            }
            return token;
        }

        /// <summary>
        /// Return true when <paramref name="relativePath"/> is inside an encrypted folder
        /// that has been unlocked (token known and not expired) with a matching folder prefix.
        /// </summary>
        public bool IsUnlocked(string relativePath, string unlockToken)
        {
            // A null or empty token fails without taking the lock.
            if (string.IsNullOrEmpty(unlockToken)) return false;
            lock (_lock)
            {
                if (!_unlockTokens.TryGetValue(unlockToken, out var entry)) return false;
                // Expired tokens are removed on lookup here as well as by the timer.
                if (entry.Expiry < DateTime.UtcNow)
                {
                    _unlockTokens.Remove(unlockToken);
                    return false;
                }
                var absPath = AbsPath(relativePath);
                // True for the unlocked folder itself and anything below it.
                return IsWithinFolder(absPath, entry.FolderPath);
            }
        }

        /// <summary>
        /// Return the nearest ancestor folder (within <paramref name="relativePath"/>'s parent chain)
        /// that is itself an encrypted folder, or <c>null</c> if none found.
        /// </summary>
        public string? FindEncryptedAncestor(string relativePath)
        {
            // Normalise: strip leading slash and normalise separators
            var norm = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            // Null, empty or all-slash input normalises to empty and has no ancestor; for example
            // "\\SSH\\keys\\" becomes "SSH/keys" before the checks.
            if (string.IsNullOrEmpty(norm)) return null;

            // Check existing directory itself first
            if (IsEncryptedFolder(norm)) return norm;

            var parts = norm.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;

            // Walks prefixes from longest to shortest, so for "a/b/c" it tries "a/b" then "a" and
            // returns the nearest match; i stops at 1, so the root itself is never tested.
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                var candidate = string.Join("/", parts.Take(i));
                if (IsEncryptedFolder(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Derive a 32-byte key from password + stored salt for streaming encrypt/decrypt.
        /// </summary>
        public async Task<(byte[] Key, byte[] Salt)?> GetFolderKeyAsync(string relativeFolderPath, string password)
        {
            var absFolder = AbsPath(relativeFolderPath);
            var meta = await ReadMetaAsync(absFolder);
            if (meta == null) return null;
            var salt = Convert.FromBase64String(meta.Salt);
            if (!VerifyPassword(password, salt, meta.PasswordHash)) return null;
            // Returns the key without storing it under any token.
            var key = DeriveKey(password, salt);
            return (key, salt);
        }

        // ------------------------------------------------------------------ //
        //  Static stream encrypt/decrypt (for API layer)                       //
        // ------------------------------------------------------------------ //

        public static async Task<byte[]> EncryptStreamAsync(Stream plainStream, byte[] key)
        {
            // Buffers the whole ciphertext in memory as IV followed by ciphertext; the default
            // CBC/PKCS7 padding rounds up to the next 16 bytes, so 20 plaintext bytes give 16 + 32
            // = 48 bytes and 16 bytes also give 48, since a full padding block is added.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            using var ms = new MemoryStream();
            ms.Write(aes.IV, 0, IvSize);
            using var encryptor = aes.CreateEncryptor();
            using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            await plainStream.CopyToAsync(cs);
            // Writes the final padded block; ToArray before this would miss the last block.
            cs.FlushFinalBlock();
            return ms.ToArray();
        }

        /// <summary>
        /// Same layout as EncryptStreamAsync but written straight to outputStream; any exception
        /// becomes false, so the caller cannot tell the cause.
        /// </summary>
        public static async Task<bool> EncryptToStreamAsync(Stream plainStream, byte[] key, Stream outputStream)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = key;
                aes.GenerateIV();
                await outputStream.WriteAsync(aes.IV, 0, aes.IV.Length);
                using var encryptor = aes.CreateEncryptor();
                // leaveOpen keeps outputStream open after cs is disposed, so the caller still owns
                // it.
                await using var cs = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write, leaveOpen: true);
                await plainStream.CopyToAsync(cs);
                cs.FlushFinalBlock();
                await outputStream.FlushAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for input shorter than the IV or on any CryptographicException; a wrong key
        /// usually surfaces as a padding error.
        /// </summary>
        public static byte[]? DecryptBytes(byte[] cipherData, byte[] key)
        {
            try
            {
                if (cipherData.Length < IvSize) return null;
                using var aes = Aes.Create();
                aes.Key = key;
                aes.IV = cipherData[..IvSize];
                // Reads the bytes after the IV without copying the array.
                using var ms = new MemoryStream(cipherData, IvSize, cipherData.Length - IvSize);
                using var decryptor = aes.CreateDecryptor();
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var outMs = new MemoryStream();
                cs.CopyTo(outMs);
                return outMs.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plaintext may already have been written to outputStream before a later failure returns
        /// false.
        /// </summary>
        public static async Task<bool> DecryptToStreamAsync(Stream cipherStream, byte[] key, Stream outputStream)
        {
            try
            {
                var iv = new byte[IvSize];
                int read = 0;
                // ReadAsync may return fewer bytes than asked, so it loops until the full IV is
                // read; a zero-length read means the stream ended first.
                while (read < IvSize)
                {
                    int n = await cipherStream.ReadAsync(iv, read, IvSize - read);
                    if (n == 0) return false;
                    read += n;
                }

                using var aes = Aes.Create();
                aes.Key = key;
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor();
                // Without leaveOpen, disposing cs also disposes cipherStream.
                await using var cs = new CryptoStream(cipherStream, decryptor, CryptoStreamMode.Read);
                await cs.CopyToAsync(outputStream);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Look up the derived AES key stored for an unlock token, provided the token is valid
        /// and covers <paramref name="relativeFolderPath"/>.
        /// </summary>
        public bool TryGetKeyFromToken(string unlockToken, string relativeFolderPath, out byte[]? key)
        {
            key = null;
            lock (_lock)
            {
                // An expired token returns false here but stays in the map until IsUnlocked or the
                // timer removes it.
                if (!_unlockTokens.TryGetValue(unlockToken, out var entry)) return false;
                if (entry.Expiry < DateTime.UtcNow) return false;
                var absPath = AbsPath(relativeFolderPath);
                if (!IsWithinFolder(absPath, entry.FolderPath)) return false;
                // Only tokens issued by UnlockWithKeyAsync have an entry in _tokenKeys.
                if (!_tokenKeys.TryGetValue(unlockToken, out key)) return false;
                return true;
            }
        }

        /// <summary>
        /// Needs no token: returns the key of the first unexpired token whose folder equals this
        /// path case-insensitively; a path below that folder does not match.
        /// </summary>
        public byte[]? TryGetAnyKey(string relativeFolderPath)
        {
            var absPath = AbsPath(relativeFolderPath);
            lock (_lock)
            {
                foreach (var kv in _unlockTokens)
                    if (kv.Value.Expiry >= DateTime.UtcNow &&
                        kv.Value.FolderPath.Equals(absPath, StringComparison.OrdinalIgnoreCase) &&
                        _tokenKeys.TryGetValue(kv.Key, out var k2))
                        return k2;
            }
            return null;
        }

        /// <summary>
        /// Variant of UnlockAsync that also stores the derived key so API can stream encrypted downloads.
        /// </summary>
        public async Task<string?> UnlockWithKeyAsync(string relativeFolderPath, string password)
        {
            var absFolder = AbsPath(relativeFolderPath);
            var meta = await ReadMetaAsync(absFolder);
            if (meta == null) return null;
            var salt = Convert.FromBase64String(meta.Salt);
            if (!VerifyPassword(password, salt, meta.PasswordHash)) return null;

            // Gives the same bytes VerifyPassword just derived, so an unlock costs 200,000 PBKDF2
            // iterations in total.
            var key = DeriveKey(password, salt);
            var token = GenerateToken();
            lock (_lock)
            {
                _unlockTokens[token] = (absFolder, DateTime.UtcNow.AddMinutes(30));
                _tokenKeys[token] = key;
            }
            return token;
        }

        // ------------------------------------------------------------------ //
        //  Helpers                                                             //
        // ------------------------------------------------------------------ //

        private string AbsPath(string relativePath)
        {
            // Leading slashes are stripped so Path.Combine does not treat the input as rooted and
            // drop the root; GetFullPath then collapses "..", so with root /srv/files the input
            // "/docs/../x" becomes /srv/files/x, while "../x" lands outside and throws.
            var sanitised = relativePath.TrimStart('/').Replace('/', System.IO.Path.DirectorySeparatorChar);
            var rootFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_rootDirectory) ? "." : _rootDirectory);
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, sanitised));
            if (!IsWithinFolder(full, rootFull))
                throw new UnauthorizedAccessException("Path is outside the file-server root.");
            return full;
        }

        /// <summary>
        /// Appending a separator keeps /srv/files2 from matching /srv/files; comparison ignores
        /// case on every platform.
        /// </summary>
        private static bool IsWithinFolder(string absPath, string folderPath)
        {
            if (absPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase)) return true;
            var prefix = folderPath.EndsWith(Path.DirectorySeparatorChar)
                ? folderPath
                : folderPath + Path.DirectorySeparatorChar;
            return absPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] GenerateSalt()
        {
            var salt = new byte[KeySize];
            RandomNumberGenerator.Fill(salt);
            return salt;
        }

        private static string HashPassword(string password, byte[] salt)
        {
            // Store PBKDF2 derived key; callers can re-derive and compare
            var derived = DeriveKey(password, salt);
            return Convert.ToBase64String(derived);
        }

        private static bool VerifyPassword(string password, byte[] salt, string expectedHash)
        {
            // Ordinal string equality of the two Base64 strings.
            return HashPassword(password, salt) == expectedHash;
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        }

        private static string GenerateToken()
        {
            var bytes = new byte[KeySize];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToBase64String(bytes);
        }

        // ------------------------------------------------------------------ //
        //  Meta file I/O                                                       //
        // ------------------------------------------------------------------ //

        private static async Task WriteMetaAsync(string absFolder, VaultMeta meta)
        {
            var metaPath = System.IO.Path.Combine(absFolder, MetaFileName);
            var json = JsonSerializer.Serialize(meta);
            // Overwrites any existing meta file in the folder.
            await File.WriteAllTextAsync(metaPath, json);
        }

        private static async Task<VaultMeta?> ReadMetaAsync(string absFolder)
        {
            var metaPath = System.IO.Path.Combine(absFolder, MetaFileName);
            if (!File.Exists(metaPath)) return null;
            try
            {
                var json = await File.ReadAllTextAsync(metaPath);
                // A JSON body of null also deserialises to null.
                return JsonSerializer.Deserialize<VaultMeta>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Encrypt a single existing file in place (rename to same name, body encrypted).
        /// </summary>
        private static async Task EncryptFileInPlaceAsync(string absoluteFilePath, string password, byte[] salt)
        {
            var key = DeriveKey(password, salt);
            // The temp file sits beside the original so File.Move stays on one volume; GetTempPath
            // is used only when GetDirectoryName returns null.
            var tempPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(absoluteFilePath) ?? System.IO.Path.GetTempPath(),
                $".fsvault_encrypt_{Guid.NewGuid():N}.tmp");
            try
            {
                // Both handles are released when this block ends, before File.Move replaces the
                // original.
                await using (var input = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var ok = await EncryptToStreamAsync(input, key, output);
                    // Turning false into an exception skips the move, so the original file stays
                    // unchanged and the finally block deletes the temp file.
                    if (!ok)
                        throw new IOException("Failed to encrypt file in place.");
                }

                // Replaces the plaintext original with the ciphertext under the same name.
                File.Move(tempPath, absoluteFilePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only acts on
                // failure; cleanup errors are swallowed so they do not mask the first exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        // ------------------------------------------------------------------ //
        //  Inner model                                                         //
        // ------------------------------------------------------------------ //

        private class VaultMeta
        {
            /// <summary>
            /// Base64 of the 32-byte PBKDF2 output for the folder password.
            /// </summary>
            public string PasswordHash { get; set; } = "";
            /// <summary>
            /// Base64 of the 32-byte random salt used for both the check value and the file key.
            /// </summary>
            public string Salt { get; set; } = "";
        }
    }
}
