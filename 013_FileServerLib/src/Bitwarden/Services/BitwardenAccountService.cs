/*
 * Stores vault accounts in a JSON file under a vault root and indexes them in memory by email and
 * by id. It also handles master-password hashing, TOTP step tracking, and key, KDF and profile
 * updates. Accounts are loaded once, lazily, into two case-insensitive dictionaries that hold the
 * same objects. Each mutating method takes one lock, makes sure the accounts are loaded, changes
 * the account in place and rewrites the whole file through Save. Client password hashes are hashed
 * again with a random salt using PBKDF2-SHA256 before storage. A per-vault HMAC secret stored next
 * to the accounts file keeps prelogin answers for unknown emails stable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Bitwarden.Models;
using FileServerLib.Services;

namespace FileServerLib.Bitwarden.Services
{
    public sealed class BitwardenAccountService
    {
        /// <summary>
        /// Every server-side PBKDF2 call uses this count: hashing, verification and the timing
        /// burn. Changing it makes all stored hashes fail verification, because the iteration count
        /// is not stored with each account.
        /// </summary>
        private const int ServerHashIterations = 100000;
        private const int SaltSize = 16;
        private const int HashSize = 32;

        private readonly string _accountsFile;
        private readonly string _preloginKeyFile;
        /// <summary>
        /// This is the HMAC key for decoy prelogin answers. It is read from disk so that decoys for
        /// the same email match across restarts.
        /// </summary>
        private readonly byte[] _preloginSecret;
        /// <summary>
        /// The field is volatile so the unlocked fast-path check in EnsureLoaded sees the true
        /// value only after both dictionaries are filled.
        /// </summary>
        private volatile bool _loaded;
        private readonly object _lock = new object();
        /// <summary>
        /// Both maps hold the same BwAccount instances, so a change made through one lookup shows
        /// in the other. Save serializes only _byId, so an account must be in both maps to stay
        /// consistent.
        /// </summary>
        private readonly ConcurrentDictionary<string, BwAccount> _byEmail = new ConcurrentDictionary<string, BwAccount>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, BwAccount> _byId = new ConcurrentDictionary<string, BwAccount>(StringComparer.OrdinalIgnoreCase);

        public BitwardenAccountService(string vaultRoot)
        {
            // The paths and the prelogin secret must be set before EnsureLoaded runs. If warm-up
            // throws, _loaded stays false and the next lookup tries the load again.
            Directory.CreateDirectory(vaultRoot);
            _accountsFile = Path.Combine(vaultRoot, "accounts.json");
            _preloginKeyFile = Path.Combine(vaultRoot, "prelogin.key");
            _preloginSecret = LoadOrCreatePreloginSecret();
            // Best-effort warm-up so identity reads are non-blocking on the first request.
            try { EnsureLoaded(); } catch { /* loaded lazily on kdf/first request */ }
        }

        public BwAccount GetByEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            EnsureLoaded();
            return _byEmail.GetValueOrDefault(email.Trim());
        }

        public BwAccount GetById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            return _byId.GetValueOrDefault(id.Trim());
        }

        public bool Exists(string email) => GetByEmail(email) != null;

        public IReadOnlyList<string> AllAccountIds()
        {
            EnsureLoaded();
            // Returns a copy, so callers can enumerate it while accounts are added or deleted.
            return new List<string>(_byId.Keys);
        }

        /// <summary>
        /// KDF parameters advertised by prelogin. For an existing account this is the account's
        /// own config. For an unknown email we derive a DECOY so prelogin never becomes
        /// an account-enumeration oracle: the decoy is deterministic per email (no varying
        /// parameters across calls) and spread over common configurations
        /// (~85% PBKDF2 600k, ~10% other PBKDF2 iteration counts, ~5% Argon2id), so the advertised
        /// type/iterations don't betray "unknown account".
        /// </summary>
        public (int Kdf, int Iterations, int? Memory, int? Parallelism) GetPreloginKdf(string email)
        {
            // A known account gets its stored parameters back. Otherwise the email is trimmed and
            // lowercased, then HMACed, so case and spacing variants get the same decoy.
            BwAccount acc = GetByEmail(email);
            if (acc != null) return (acc.KdfType, acc.KdfIterations, acc.KdfMemory, acc.KdfParallelism);

            byte[] h;
            using (HMACSHA256 hmac = new HMACSHA256(_preloginSecret))
                h = hmac.ComputeHash(Encoding.UTF8.GetBytes((email ?? string.Empty).Trim().ToLowerInvariant()));
            // For example, h[0]=200 gives 200%20=0 and returns PBKDF2 600000. h[0]=57 gives 17,
            // which picks iterChoices[h[1]%3]; with h[1]=5 that is index 2, or 1000000. h[0]=39
            // gives 19 and returns the Argon2id tuple (1, 3, 64, 4).
            int bucket = h[0] % 20; // 85% PBKDF2 600k, 10% other PBKDF2, 5% Argon2id
            if (bucket < 17) return (0, 600000, null, null);
            if (bucket < 19)
            {
                int[] iterChoices = { ServerHashIterations, 310000, 1000000 };
                return (0, iterChoices[h[1] % iterChoices.Length], null, null);
            }
            return (1, 3, 64, 4);
        }

        public BwAccount Register(BwRegisterRequest req)
        {
            string email = req.Email?.Trim();
            // Any blank email, hash or key rejects the request with null instead of an exception.
            // Emails longer than 256 characters are rejected too.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(req.MasterPasswordHash) || string.IsNullOrWhiteSpace(req.Key))
                return null;
            if (email.Length > 256) return null;

            lock (_lock)
            {
                EnsureLoaded();
                if (_byEmail.ContainsKey(email)) return null;

                (string hash, string salt) = HashClientHash(req.MasterPasswordHash);

                BwAccount account = new BwAccount
                {
                    Id = Guid.NewGuid().ToString(),
                    Email = email,
                    Name = req.Name,
                    KdfType = req.Kdf ?? 0,
                    KdfIterations = req.KdfIterations ?? 600000,
                    KdfMemory = req.KdfMemory,
                    KdfParallelism = req.KdfParallelism,
                    MasterPasswordHashStored = hash,
                    MasterPasswordSalt = salt,
                    MasterPasswordHint = req.MasterPasswordHint,
                    Key = req.Key,
                    PrivateKey = req.Keys?.EncryptedPrivateKey,
                    PublicKey = req.Keys?.PublicKey,
                    SecurityStamp = Guid.NewGuid().ToString(),
                    CreationDate = DateTime.UtcNow,
                    RevisionDate = DateTime.UtcNow
                };

                _byEmail[email] = account;
                _byId[account.Id] = account;
                // If the write fails, the new entries are removed from both maps before
                // rethrowing, so memory never holds an account the file lacks.
                try { Save(); }
                catch
                {
                    _byEmail.TryRemove(email, out BwAccount _);
                    _byId.TryRemove(account.Id, out BwAccount _);
                    throw;
                }
                return account;
            }
        }

        public bool VerifyMasterPassword(BwAccount account, string clientHash)
        {
            // A blank client hash, or an account with no stored hash or salt, fails at once
            // without running PBKDF2.
            if (string.IsNullOrWhiteSpace(clientHash) || string.IsNullOrWhiteSpace(account.MasterPasswordHashStored) || string.IsNullOrWhiteSpace(account.MasterPasswordSalt))
                return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(account.MasterPasswordSalt);
                expected = Convert.FromBase64String(account.MasterPasswordHashStored);
            }
            catch (FormatException)
            {
                // Stored values that are not valid Base64 count as a failed check, not an error.
                return false;
            }
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(clientHash),
                salt,
                ServerHashIterations,
                HashAlgorithmName.SHA256,
                HashSize);
            // The comparison takes the same time whichever byte differs. Arrays of different
            // lengths return false.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        /// <summary>
        /// Burn the PBKDF2 cost of a password check against a dummy salt when there is no real
        /// hash to compare (unknown account), so login and registration don't respond meaningfully
        /// faster. The result is deliberately never compared.
        /// </summary>
        public void BurnPasswordCheckTime(string clientHash)
        {
            // The output is discarded. Only the time spent matters, so it uses the same iteration
            // count and output size as VerifyMasterPassword.
            Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(clientHash ?? string.Empty),
                DummySalt,
                ServerHashIterations,
                HashAlgorithmName.SHA256,
                HashSize);
        }

        public void UpdateKeys(BwAccount account, string publicKey, string encryptedPrivateKey)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Blank arguments leave the existing key untouched, so a caller can update only
                // one of the two keys.
                if (!string.IsNullOrWhiteSpace(publicKey)) account.PublicKey = publicKey;
                if (!string.IsNullOrWhiteSpace(encryptedPrivateKey)) account.PrivateKey = encryptedPrivateKey;
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        public void Touch(BwAccount account)
        {
            lock (_lock)
            {
                EnsureLoaded();
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>
        /// Passing step 0 keeps the current high-water mark, because of the Math.Max below.
        /// </summary>
        public string EnableTotp(BwAccount account, string base32Secret)
            => EnableTotp(account, base32Secret, 0);

        public string EnableTotp(BwAccount account, string base32Secret, long usedStep)
        {
            lock (_lock)
            {
                EnsureLoaded();
                account.TotpSecret = base32Secret;
                account.TotpEnabled = true;
                // Math.Max never lets the mark go backward. If step 1000 is stored and 990 is
                // passed, 1000 stays, so a code already used cannot be replayed.
                account.TotpLastStep = Math.Max(account.TotpLastStep, usedStep);
                // A new 32-character hex recovery code replaces any earlier one each time TOTP is
                // enabled.
                account.TwoFactorRecoveryCode = Guid.NewGuid().ToString("N");
                account.RevisionDate = DateTime.UtcNow;
                Save();
                return account.TwoFactorRecoveryCode;
            }
        }

        /// <summary>
        /// Atomically consume a TOTP time step: returns true (and advances the high-water
        /// mark) only if <paramref name="step"/> is strictly newer than the last accepted step.
        /// Within the lock so two concurrent verifies cannot both win the same code.
        /// </summary>
        public bool TryConsumeTotpStep(BwAccount account, long step)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // For example, with TotpLastStep 500, step 500 or 499 returns false and step 501
                // is accepted.
                if (step <= account.TotpLastStep) return false;
                long prev = account.TotpLastStep;
                account.TotpLastStep = step;
                try { Save(); }
                catch { account.TotpLastStep = prev; throw; }
                return true;
            }
        }

        public void DisableTwoFactor(BwAccount account)
        {
            lock (_lock)
            {
                EnsureLoaded();
                account.TotpEnabled = false;
                account.TotpSecret = null;
                // Resetting the mark to 0 means a later EnableTotp starts from the step it is
                // given.
                account.TotpLastStep = 0;
                account.TwoFactorRecoveryCode = null;
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>Replace the stored master password hash and the account key; the private key and hint are updated when given.</summary>
        public void UpdatePassword(BwAccount account, string newClientHash, string newKey, string newPrivateKey, string hint)
        {
            lock (_lock)
            {
                EnsureLoaded();
                (string hash, string salt) = HashClientHash(newClientHash);
                account.MasterPasswordHashStored = hash;
                account.MasterPasswordSalt = salt;
                account.Key = newKey;
                if (!string.IsNullOrWhiteSpace(newPrivateKey)) account.PrivateKey = newPrivateKey;
                // A null hint leaves the old hint alone, but an empty string replaces it.
                if (hint != null) account.MasterPasswordHint = hint;
                account.SecurityStamp = Guid.NewGuid().ToString();
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        public void UpdateKdf(BwAccount account, int kdfType, int iterations, int? memory, int? parallelism, string newClientHash, string newKey)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // The KDF settings, the password hash and the key change together inside one lock
                // and one Save, so the file never mixes old KDF values with a new hash.
                account.KdfType = kdfType;
                account.KdfIterations = iterations;
                account.KdfMemory = memory;
                account.KdfParallelism = parallelism;
                (string hash, string salt) = HashClientHash(newClientHash);
                account.MasterPasswordHashStored = hash;
                account.MasterPasswordSalt = salt;
                account.Key = newKey;
                account.SecurityStamp = Guid.NewGuid().ToString();
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>Rotate the account encryption key without changing the password (key rotation).</summary>
        public void RotateKey(BwAccount account, string newKey, string newPrivateKey)
        {
            lock (_lock)
            {
                EnsureLoaded();
                account.Key = newKey;
                // The private key is replaced only when a non-blank value is given. The account
                // key is always replaced.
                if (!string.IsNullOrWhiteSpace(newPrivateKey)) account.PrivateKey = newPrivateKey;
                account.SecurityStamp = Guid.NewGuid().ToString();
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        public void UpdateProfile(BwAccount account, string name, string hint)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Null means unchanged for both the name and the hint.
                if (name != null) account.Name = name;
                if (hint != null) account.MasterPasswordHint = hint;
                account.RevisionDate = DateTime.UtcNow;
                Save();
            }
        }

        public void Delete(BwAccount account)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // The account is removed from both maps before the rewrite. Save writes only what
                // is left in _byId.
                _byEmail.TryRemove(account.Email, out BwAccount _);
                _byId.TryRemove(account.Id, out BwAccount _);
                Save();
            }
        }

        private static (string Hash, string Salt) HashClientHash(string clientHash)
        {
            // The salt is 16 random bytes and the output is 32 bytes. Both are Base64-encoded for
            // the JSON file, and VerifyMasterPassword decodes them again.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(clientHash),
                salt,
                ServerHashIterations,
                HashAlgorithmName.SHA256,
                HashSize);
            return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            // Monitor locks are reentrant, so a caller that already holds _lock can call this
            // method without deadlocking.
            lock (_lock)
            {
                if (_loaded) return;
                List<BwAccount> list = AtomicFile.ReadJson<List<BwAccount>>(_accountsFile, FileJson);
                if (list != null)
                {
                    foreach (BwAccount a in list)
                    {
                        // Entries that are null or lack an email or id are skipped. If two entries
                        // share a key, the later one wins.
                        if (a == null || string.IsNullOrWhiteSpace(a.Email) || string.IsNullOrWhiteSpace(a.Id)) continue;
                        _byEmail[a.Email] = a;
                        _byId[a.Id] = a;
                    }
                }
                _loaded = true;
            }
        }

        private void Save()
        {
            // The whole account list is rewritten on every change. Every caller holds _lock, so
            // two writes never overlap.
            List<BwAccount> list = _byId.Values.ToList();
            AtomicFile.WriteJson(_accountsFile, list, FileJson);
        }

        private byte[] LoadOrCreatePreloginSecret()
        {
            try
            {
                if (File.Exists(_preloginKeyFile))
                {
                    byte[] existing = Convert.FromBase64String(File.ReadAllText(_preloginKeyFile).Trim());
                    // A stored key shorter than SaltSize, or one that cannot be read or decoded,
                    // is replaced with a new 32-byte secret.
                    if (existing.Length >= SaltSize) return existing;
                }
            }
            catch
            {
                // recreate below
            }

            byte[] secret = RandomNumberGenerator.GetBytes(32);
            try { AtomicFile.WriteAllText(_preloginKeyFile, Convert.ToBase64String(secret), true, true); }
            catch
            {
                // Fall back to a process-lifetime secret; prelogin shape changes across restart but login still works.
            }

            return secret;
        }

        private static readonly byte[] DummySalt = new byte[16];
        /// <summary>
        /// Property names are written in camelCase and read without regard to case.
        /// </summary>
        private static readonly JsonSerializerOptions FileJson = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }
}
