/*
 * Keeps Bitwarden Send records as one JSON array per account in <root>/<account>/sends.json, with
 * each send's uploaded blob at <account>/send-files/<sendId>.bin. Every public method that reads
 * or writes sends.json takes the instance lock, loads the whole array, edits it in memory and
 * writes it back through AtomicFile, so calls on one instance never interleave a
 * read-modify-write. New and updated records come from Build, which copies an allowlist of request
 * keys, hashes any password and then sets the server-owned fields. Lookups by access id scan every
 * account directory. TryRecordAccess enforces maxAccessCount at the moment an access is counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileServerLib.Services;

namespace FileServerLib.Bitwarden.Services
{
    /// <summary>
    /// Bitwarden Send storage: one sends.json per account plus a send-files
    /// directory for encrypted blobs. Every access to the store is wrapped in a lock.
    /// </summary>
    public sealed class BitwardenSendService
    {
        /// <summary>
        /// Compact output for sends.json.
        /// </summary>
        private static readonly JsonSerializerOptions FileJson = new JsonSerializerOptions { WriteIndented = false };

        /// <summary>
        /// The request keys Build copies. Any other key in a request, such as id, accessId or
        /// accessCount, is dropped, and Build sets those fields itself.
        /// </summary>
        private static readonly string[] SendPassThrough =
        {
            "type", "name", "notes", "key", "maxAccessCount", "expirationDate",
            "deletionDate", "disabled", "hideEmail", "text", "file", "password"
        };

        // Stored Send passwords are PBKDF2-SHA256 (100000 iterations). New values
        // carry the $bw2$ prefix and a random per-value salt; values without the
        // prefix were hashed with the fixed legacy salt below.
        private const string PasswordPrefix = "$bw2$";
        /// <summary>
        /// Only VerifyPassword reads this, for stored values that lack PasswordPrefix. HashPassword
        /// always draws a fresh salt instead.
        /// </summary>
        private static readonly byte[] LegacySalt = Encoding.UTF8.GetBytes("fileserverlib-send");

        /// <summary>
        /// One lock per instance. It serialises callers of this object only, not other instances
        /// pointed at the same root.
        /// </summary>
        private readonly object _lock = new();
        private readonly string _vaultRoot;

        public BitwardenSendService(string vaultRoot)
        {
            _vaultRoot = vaultRoot;
            // Creating a directory that already exists does nothing, so constructing the service
            // twice on one root is harmless.
            Directory.CreateDirectory(_vaultRoot);
        }

        public JsonArray GetSends(string accountId)
        {
            // Returns the freshly parsed array, or an empty one when Load finds no file. Editing
            // the result does not change what is stored.
            lock (_lock) return Load(SendFile(accountId));
        }

        public JsonObject? GetSend(string accountId, string sendId)
        {
            // Find returns a clone of the first record whose id matches, or null.
            lock (_lock) return Find(Load(SendFile(accountId)), sendId);
        }

        public JsonObject CreateSend(string accountId, JsonObject request, out string sendId, out string accessId)
        {
            lock (_lock)
            {
                // The record id and the access id come from two separate random GUIDs, so the
                // public access id is unrelated to the record id.
                sendId = Guid.NewGuid().ToString();
                accessId = ToAccessId(Guid.NewGuid());
                var now = DateTime.UtcNow;
                var send = Build(request, accountId, sendId, accessId, now);
                var arr = Load(SendFile(accountId));
                // A clone is stored so the returned object stays parentless and separate from the
                // saved array.
                arr.Add(send.DeepClone());
                Save(SendFile(accountId), arr);
                return send;
            }
        }

        public JsonObject? UpdateSend(string accountId, string sendId, JsonObject request)
        {
            lock (_lock)
            {
                var arr = Load(SendFile(accountId));
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is not JsonObject existing || Id(existing) != sendId) continue;
                    // Keeping the stored accessId keeps existing share links working. A record
                    // without one gets a new id.
                    var accessId = existing["accessId"]?.GetValue<string>() ?? ToAccessId(Guid.NewGuid());
                    // Build resets accessCount to 0 and drops the stored password and file
                    // metadata. The lines below restore them.
                    var fresh = Build(request, accountId, sendId, accessId, DateTime.UtcNow);
                    // An update without a password keeps the stored one; an existing file keeps its metadata.
                    if (fresh["password"] == null && existing["password"] is { } pw) fresh["password"] = pw.DeepClone();
                    fresh["accessCount"] = existing["accessCount"]?.GetValue<int>() ?? 0;
                    // This runs only when both the old and the new record have a file object. The
                    // request's id, size and sizeName are overwritten with the stored ones, and
                    // fileName still comes from the request; e.g. a request file
                    // {fileName:"b.txt", size:1} over stored {id:"f1", size:2048} ends as
                    // {fileName:"b.txt", id:"f1", size:2048, sizeName:"2 KB"}.
                    if (existing["file"] is JsonObject oldFile && fresh["file"] is JsonObject newFile)
                    {
                        newFile["id"] = oldFile["id"]?.GetValue<string>();
                        newFile["size"] = oldFile["size"]?.GetValue<long>() ?? 0;
                        newFile["sizeName"] = oldFile["sizeName"]?.GetValue<string>();
                    }
                    // The slot gets a clone because fresh is handed back to the caller and must
                    // not be parented by the array.
                    arr[i] = fresh.DeepClone();
                    Save(SendFile(accountId), arr);
                    return fresh;
                }
                // No record with that id: nothing is saved.
                return null;
            }
        }

        public bool DeleteSend(string accountId, string sendId)
        {
            lock (_lock)
            {
                var arr = Load(SendFile(accountId));
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is not JsonObject obj || Id(obj) != sendId) continue;
                    // Only the first matching record is removed.
                    arr.RemoveAt(i);
                    Save(SendFile(accountId), arr);
                    // The blob is removed after the record is saved. Failures are swallowed, so
                    // the record stays deleted even if its blob remains.
                    TryDeleteFile(accountId, sendId);
                    return true;
                }
                return false;
            }
        }

        /// <summary>Records the metadata half of a file upload; returns the file id.</summary>
        public string SetFileMetadata(string accountId, string sendId, string fileName, long size)
        {
            // This edits the live node inside arr, so saving arr persists it. Each call makes a
            // new file id, and other keys already in the file object are kept.
            lock (_lock)
            {
                var arr = Load(SendFile(accountId));
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is not JsonObject obj || Id(obj) != sendId) continue;
                    var fileId = Guid.NewGuid().ToString();
                    var file = (obj["file"] as JsonObject) ?? new JsonObject();
                    file["id"] = fileId;
                    file["fileName"] = fileName;
                    file["size"] = size;
                    // E.g. 1536 gives "1.5 KB".
                    file["sizeName"] = HumanSize(size);
                    obj["file"] = file;
                    Save(SendFile(accountId), arr);
                    return fileId;
                }
                // An empty string means no send had that id.
                return string.Empty;
            }
        }

        public string FilePath(string accountId, string sendId)
        {
            // Both ids become path segments, so they are checked with BwIds.IsSafe before use.
            // This method does not take the lock.
            if (!BwIds.IsSafe(accountId) || !BwIds.IsSafe(sendId)) throw new ArgumentException("Invalid send identifier.");
            // The blob is named by send id, not file id, so each send has at most one blob.
            // SendsDir creates the directory as a side effect.
            return Path.Combine(SendsDir(accountId), sendId + ".bin");
        }

        public string SendFilesDirectory(string accountId)
        {
            if (!BwIds.IsSafe(accountId)) throw new ArgumentException("Invalid account identifier.");
            return SendsDir(accountId);
        }

        /// <summary>
        /// Scans all accounts for an access id; returns the owning account and send.
        /// The access limit is not checked here.
        /// </summary>
        public JsonObject? ResolveForDownload(string accessId, out string ownerAccountId)
        {
            // Stays empty unless a record is returned.
            ownerAccountId = string.Empty;
            lock (_lock)
            {
                // The first record whose accessId matches wins, in whatever order the directories
                // are enumerated.
                foreach (var dir in SafeEnumerateAccounts())
                {
                    var name = Path.GetFileName(dir);
                    // Directories whose names fail BwIds.IsSafe are never treated as accounts.
                    if (!BwIds.IsSafe(name)) continue;
                    JsonArray arr;
                    // An InvalidDataException or IOException while loading one account skips that
                    // account only. Any other exception propagates.
                    try
                    {
                        arr = Load(SendFile(name));
                    }
                    catch (Exception ex) when (ex is InvalidDataException or IOException)
                    {
                        continue;
                    }

                    foreach (var node in arr)
                    {
                        if (node is not JsonObject send) continue;
                        if (send["accessId"]?.GetValue<string>() != accessId) continue;
                        // A match that is disabled, past deletion or past expiration ends the
                        // search with null. The access count is not consulted (ignoreAccessLimit
                        // is true).
                        if (IsUnavailable(send, true)) return null;
                        ownerAccountId = name;
                        return (send.DeepClone() as JsonObject)!;
                    }
                }
                return null;
            }
        }

        /// <summary>Removes a send's password.</summary>
        public JsonObject? RemovePassword(string accountId, string sendId)
        {
            lock (_lock)
            {
                var arr = Load(SendFile(accountId));
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is not JsonObject obj || Id(obj) != sendId) continue;
                    // The key is set to JSON null rather than removed. VerifyPassword treats a
                    // null password as no password.
                    obj["password"] = null;
                    obj["revisionDate"] = DateTime.UtcNow;
                    Save(SendFile(accountId), arr);
                    return (obj.DeepClone() as JsonObject)!;
                }
                return null;
            }
        }

        // Hands out an independent snapshot so the caller never shares a node with the store.
        public JsonObject? ResolveByAccessId(string accessId, out string ownerAccountId)
        {
            ownerAccountId = string.Empty;
            lock (_lock)
            {
                foreach (var dir in SafeEnumerateAccounts())
                {
                    var name = Path.GetFileName(dir);
                    if (!BwIds.IsSafe(name)) continue;
                    JsonArray arr;
                    try
                    {
                        arr = Load(SendFile(name));
                    }
                    catch (Exception ex) when (ex is InvalidDataException or IOException)
                    {
                        continue; // Corrupt send file; skip to avoid a throwing request.
                    }

                    foreach (var node in arr)
                    {
                        if (node is not JsonObject send) continue;
                        if (send["accessId"]?.GetValue<string>() != accessId) continue;
                        // Unlike ResolveForDownload, this also returns null once accessCount has
                        // reached maxAccessCount.
                        if (IsUnavailable(send, false)) return null;
                        ownerAccountId = name;
                        return (send.DeepClone() as JsonObject)!;
                    }
                }
                return null;
            }
        }

        // Counts one access and refuses once maxAccessCount is reached. The
        // check and the increment run under the lock, so two concurrent
        // accesses cannot both claim the last remaining access.
        public bool TryRecordAccess(string accountId, string sendId)
        {
            lock (_lock)
            {
                var arr = Load(SendFile(accountId));
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is not JsonObject obj || Id(obj) != sendId) continue;
                    // IsUnavailable already refuses when count >= max. E.g. with max 3 and count
                    // 2, this passes, count becomes 3, 3 > 3 is false, and 3 is saved. The next
                    // call fails here.
                    if (IsUnavailable(obj, false)) return false;
                    var count = (obj["accessCount"]?.GetValue<int>() ?? 0) + 1;
                    // A missing key or JSON null means there is no limit.
                    var max = obj["maxAccessCount"]?.GetValue<int?>();
                    if (max.HasValue && count > max.Value) return false;
                    obj["accessCount"] = count;
                    Save(SendFile(accountId), arr);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: disabled flag, past deletionDate, past expirationDate (both against
        /// UtcNow), then the access count unless ignoreAccessLimit is true. A missing key counts as
        /// not set.
        /// </summary>
        private static bool IsUnavailable(JsonObject send, bool ignoreAccessLimit = false)
        {
            if (send["disabled"]?.GetValue<bool>() == true) return true;
            if (send["deletionDate"]?.GetValue<DateTime?>() is { } deletion && deletion < DateTime.UtcNow) return true;
            if (send["expirationDate"]?.GetValue<DateTime?>() is { } expiration && expiration < DateTime.UtcNow) return true;
            if (ignoreAccessLimit) return false;
            var max = send["maxAccessCount"]?.GetValue<int?>();
            var count = send["accessCount"]?.GetValue<int>() ?? 0;
            if (max.HasValue && count >= max.Value) return true;
            return false;
        }

        private static JsonObject Build(JsonObject request, string accountId, string sendId, string accessId, DateTime now)
        {
            var send = new JsonObject();
            foreach (var key in SendPassThrough)
            {
                // Values are cloned because a node from the request cannot also be parented by the
                // new object.
                if (request[key] is { } node) send[key] = node.DeepClone();
            }
            // A non-empty string password is replaced by its salted hash. An empty string becomes
            // null, meaning no password.
            if (send["password"] is { } pw && pw.GetValueKind() == JsonValueKind.String)
            {
                var raw = pw.GetValue<string>();
                send["password"] = string.IsNullOrEmpty(raw) ? null : HashPassword(raw);
            }
            // Server-owned fields are set after the copy, so they always override anything in the
            // request.
            send["id"] = sendId;
            send["accessId"] = accessId;
            send["accessCount"] = 0;
            send["revisionDate"] = now;
            send["object"] = "send";
            return send;
        }

        /// <summary>
        /// Builds the public view. Its id is the accessId, not the record id, and it leaves out
        /// password, key, counts and every date except expirationDate. A missing type becomes 0.
        /// </summary>
        public static JsonObject ToAccessView(JsonObject send)
        {
            return new JsonObject
            {
                ["id"] = send["accessId"]?.GetValue<string>(),
                ["type"] = send["type"]?.GetValue<int>() ?? 0,
                ["name"] = send["name"]?.GetValue<string>(),
                ["notes"] = send["notes"]?.GetValue<string>(),
                ["file"] = send["file"]?.DeepClone(),
                ["text"] = send["text"]?.DeepClone(),
                ["expirationDate"] = send["expirationDate"]?.GetValue<DateTime?>(),
                ["creatorIdentifier"] = null,
                ["object"] = "send-access"
            };
        }

        /// <summary>
        /// Accepts both shapes the stored value can take. Written by
        /// HashPassword below: $bw2$ prefix, per-value salt, 100000-iteration
        /// PBKDF2-SHA256. Values without the prefix are a bare Base64 PBKDF2
        /// hash with the fixed legacy salt; those still verify.
        /// </summary>
        public static bool VerifyPassword(JsonObject send, string candidate)
        {
            string? stored;
            // A stored value that is not a JSON string never matches.
            try { stored = send["password"]?.GetValue<string>(); }
            catch { return false; }
            // With no stored password, any candidate, including an empty one, is accepted.
            if (string.IsNullOrEmpty(stored)) return true;
            if (string.IsNullOrEmpty(candidate)) return false;
            try
            {
                if (stored.StartsWith(PasswordPrefix, StringComparison.Ordinal))
                {
                    // The format is $bw2$<salt base64>$<hash base64>. Base64 never contains '$',
                    // so a well-formed value splits into exactly two parts.
                    var parts = stored[PasswordPrefix.Length..].Split('$');
                    if (parts.Length != 2) return false; // Malformed hash never matches.
                    var salt = Convert.FromBase64String(parts[0]);
                    var expected = Convert.FromBase64String(parts[1]);
                    return CryptographicOperations.FixedTimeEquals(expected, HashRaw(candidate, salt));
                }
                // Unprefixed values are taken as the bare Base64 hash of the candidate under
                // LegacySalt.
                return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), HashRaw(candidate, LegacySalt));
            }
            catch (FormatException) { return false; } // Corrupted stored value never matches.
        }

        private static string HashPassword(string raw)
        {
            // 16 random bytes of salt per hashed value.
            var salt = RandomNumberGenerator.GetBytes(16);
            return PasswordPrefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(HashRaw(raw, salt));
        }

        private static byte[] HashRaw(string raw, byte[] salt)
        {
            // 32-byte PBKDF2-SHA256 output, the same length VerifyPassword compares against.
            return Rfc2898DeriveBytes.Pbkdf2(raw, salt, 100_000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// A GUID's 16 bytes encode to 24 Base64 characters ending in "=="; after trimming, the
        /// access id is 22 URL-safe characters.
        /// </summary>
        private static string ToAccessId(Guid g) =>
            Convert.ToBase64String(g.ToByteArray()).Replace("+", "-").Replace("/", "_").TrimEnd('=');

        private static string HumanSize(long bytes)
        {
            string[] units = { "Bytes", "KB", "MB", "GB", "TB" };
            double d = bytes;
            int i = 0;
            // The value is divided by 1024 until it is below 1024 or the unit is TB. E.g. 1023
            // gives "1023 Bytes", and 5 * 1024^5 gives "5120 TB".
            while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
            return $"{d:0.##} {units[i]}";
        }

        private static string? Id(JsonObject o) => o["id"]?.GetValue<string>();

        private static JsonObject? Find(JsonArray arr, string id)
        {
            foreach (var node in arr)
            {
                // Returns a clone, so callers cannot change the loaded array through it.
                if (node is JsonObject o && Id(o) == id) return (o.DeepClone() as JsonObject)!;
            }
            return null;
        }

        private IEnumerable<string> SafeEnumerateAccounts()
        {
            // Only an exception raised by this call is caught. Enumeration is lazy, so errors
            // during iteration reach the caller.
            try { return Directory.EnumerateDirectories(_vaultRoot); }
            catch { return Array.Empty<string>(); }
        }

        private void TryDeleteFile(string accountId, string sendId)
        {
            // Any failure, including an invalid id from FilePath, is ignored.
            try { var p = FilePath(accountId, sendId); if (File.Exists(p)) File.Delete(p); } catch { }
        }

        /// <summary>
        /// Through AccountDir, even a read creates the account directory.
        /// </summary>
        private string SendFile(string accountId) => Path.Combine(AccountDir(accountId), "sends.json");
        private string SendsDir(string accountId)
        {
            var d = Path.Combine(AccountDir(accountId), "send-files");
            Directory.CreateDirectory(d);
            return d;
        }

        private string AccountDir(string accountId)
        {
            var d = Path.Combine(_vaultRoot, accountId);
            Directory.CreateDirectory(d);
            return d;
        }

        private static JsonArray Load(string path)
        {
            // A null result from AtomicFile.Read becomes an empty array. JSON that is not an array
            // throws JsonException.
            return AtomicFile.Read(path, text =>
                JsonNode.Parse(text) as JsonArray ?? throw new JsonException("Sends file is not a JSON array."))
                ?? new JsonArray();
        }

        private static void Save(string path, JsonArray arr)
        {
            AtomicFile.WriteAllText(path, arr.ToJsonString(FileJson), true, true);
        }
    }
}
