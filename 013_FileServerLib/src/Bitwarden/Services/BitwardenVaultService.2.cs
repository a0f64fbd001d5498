/*
 * Keeps each account's vault items and folders as JSON arrays in ciphers.json and folders.json,
 * inside a per-account directory under one root. Every public read and write on those files runs
 * under a single instance-wide lock, so load, modify and save steps from different callers on the
 * same instance never interleave. Each change loads the whole file, edits the matching element in
 * place, and rewrites the file through Save. Client cipher requests always pass through
 * BuildCipher, which keeps only the allowed fields and fills in the server fields. Objects handed
 * back are either freshly parsed or deep clones, so callers that edit them do not change stored
 * nodes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FileServerLib.Bitwarden.Services;

public sealed class BitwardenVaultService
{
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = false };

    // Fields a client is allowed to read/write. Anything else (e.g. server-internal props) is
    // ignored on create/update.
    private static readonly string[] CipherPassThrough =
    [
        "type", "folderId", "organizationId", "name", "notes", "favorite", "reprompt", "key",
        "login", "card", "identity", "secureNote", "sshKey", "fields", "passwordHistory"
    ];

    private readonly string _vaultRoot;
    /// <summary>
    /// A single lock guards both files of every account. It is shared by all public methods except
    /// GetAccountDirectory and AttachmentPath.
    /// </summary>
    private readonly object _lock = new();

    public BitwardenVaultService(string vaultRoot)
    {
        _vaultRoot = vaultRoot;
        // The root is created up front. Each account directory is created on demand by AccountDir.
        Directory.CreateDirectory(_vaultRoot);
    }

    // ── ciphers ────────────────────────────────────────────────────────────

    public JsonArray GetCiphers(string accountId)
    {
        lock (_lock) return Load(CipherFile(accountId));
    }

    public JsonObject? GetCipher(string accountId, string cipherId)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            return Find(arr, cipherId);
        }
    }

    public JsonObject CreateCipher(string accountId, JsonObject request)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            var now = DateTime.UtcNow;
            var cipher = BuildCipher(request, Guid.NewGuid().ToString(), now, now);
            // The stored copy is a clone because a node can have only one parent, and the returned
            // object stays detached from the saved array.
            arr.Add(cipher.DeepClone());
            Save(CipherFile(accountId), arr);
            return cipher;
        }
    }

    public JsonObject? UpdateCipher(string accountId, string cipherId, JsonObject request)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject existing || Id(existing) != cipherId) continue;

                // A missing creationDate falls back to now. A stored deletedDate is carried over
                // because BuildCipher always resets it to null.
                var creation = existing["creationDate"]?.GetValue<DateTime>() ?? DateTime.UtcNow;
                var deleted = existing["deletedDate"]?.GetValue<DateTime?>();
                var updated = BuildCipher(request, cipherId, creation, DateTime.UtcNow);
                if (deleted.HasValue) updated["deletedDate"] = deleted.Value;

                // Keep the attachments already stored on the server.
                var clientAttachments = existing["attachments"] as JsonArray;
                if (clientAttachments is { Count: > 0 })
                    updated["attachments"] = clientAttachments.DeepClone();

                // Only the first element with a matching id is replaced. A missing id returns null
                // and leaves the file untouched.
                arr[i] = updated.DeepClone();
                Save(CipherFile(accountId), arr);
                return updated;
            }
            return null;
        }
    }

    public bool DeleteCipher(string accountId, string cipherId, bool soft)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o || Id(o) != cipherId) continue;

                // "Delete" only tombstones; purge removes permanently.
                if (soft)
                {
                    o["deletedDate"] = DateTime.UtcNow;
                    o["revisionDate"] = DateTime.UtcNow;
                }
                else
                {
                    arr.RemoveAt(i);
                }
                Save(CipherFile(accountId), arr);
                return true;
            }
            return false;
        }
    }

    public JsonObject? RestoreCipher(string accountId, string cipherId)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o || Id(o) != cipherId) continue;
                // Clearing deletedDate to null brings the item back. Restoring an item that was
                // never deleted still bumps its revision and saves.
                o["deletedDate"] = null;
                o["revisionDate"] = DateTime.UtcNow;
                Save(CipherFile(accountId), arr);
                return o.DeepClone().AsObject();
            }
            return null;
        }
    }

    // ── folders ────────────────────────────────────────────────────────────

    public JsonArray GetFolders(string accountId)
    {
        lock (_lock) return Load(FolderFile(accountId));
    }

    public JsonObject CreateFolder(string accountId, string name)
    {
        lock (_lock)
        {
            var arr = Load(FolderFile(accountId));
            // Only the name comes from the caller. The id, revision date and object tag are always
            // set here.
            var folder = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["name"] = name,
                ["revisionDate"] = DateTime.UtcNow,
                ["object"] = "folder"
            };
            arr.Add(folder.DeepClone());
            Save(FolderFile(accountId), arr);
            return folder;
        }
    }

    public JsonObject? UpdateFolder(string accountId, string folderId, string name)
    {
        lock (_lock)
        {
            var arr = Load(FolderFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o || Id(o) != folderId) continue;
                o["name"] = name;
                o["revisionDate"] = DateTime.UtcNow;
                Save(FolderFile(accountId), arr);
                return o.DeepClone().AsObject();
            }
            return null;
        }
    }

    public bool DeleteFolder(string accountId, string folderId)
    {
        lock (_lock)
        {
            var arr = Load(FolderFile(accountId));
            // Only the first folder with a matching id is removed. If none matches, neither file
            // is written.
            var removed = false;
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o || Id(o) != folderId) continue;
                arr.RemoveAt(i);
                removed = true;
                break;
            }
            if (!removed) return false;
            Save(FolderFile(accountId), arr);

            // Clients cascade: ciphers that pointed at the folder become unfiled.
            var ciphers = Load(CipherFile(accountId));
            var any = false;
            foreach (var c in ciphers)
            {
                // Ciphers whose folderId equals the removed id get it set to null. The cipher file
                // is rewritten only when at least one cipher changed.
                if (c is JsonObject o && o["folderId"]?.GetValue<string>() == folderId)
                {
                    o["folderId"] = null;
                    any = true;
                }
            }
            if (any) Save(CipherFile(accountId), ciphers);
            return true;
        }
    }

    /// <summary>Latest revision date across ciphers and folders.</summary>
    public DateTime GetRevisionDate(string accountId)
    {
        lock (_lock)
        {
            // The Unix epoch marks "nothing found". Entries without a revisionDate are skipped.
            // With no dated ciphers or folders, the current time is returned instead of the epoch.
            var latest = DateTime.UnixEpoch;
            foreach (var arr in new[] { Load(CipherFile(accountId)), Load(FolderFile(accountId)) })
            foreach (var n in arr)
                if (n is JsonObject o)
                {
                    var rev = o["revisionDate"]?.GetValue<DateTime>();
                    if (rev is { } r && r > latest) latest = r;
                }
            return latest == DateTime.UnixEpoch ? DateTime.UtcNow : latest;
        }
    }

    /// <summary>
    /// Calling this creates the account directory if it does not exist yet.
    /// </summary>
    public string GetAccountDirectory(string accountId) => AccountDir(accountId);

    /// <summary>Delete an account's vault data (ciphers, folders, attachments) and files.</summary>
    public void DeleteAccountData(string accountId)
    {
        lock (_lock)
        {
            try
            {
                // The path is built directly rather than through AccountDir, which would create
                // the directory it is about to delete. Any I/O error is swallowed, so the call
                // never throws.
                var dir = Path.Combine(_vaultRoot, accountId);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
        }
    }

    // ── attachments ────────────────────────────────────────────────────────

    // Returns the updated cipher object, or null if cipher not found.
    public JsonObject? AddAttachment(string accountId, string cipherId, JsonObject attachment)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o || Id(o) != cipherId) continue;
                // A missing attachments property, or the null that BuildCipher writes, is replaced
                // by a new array before the entry is appended.
                if (o["attachments"] is not JsonArray alist)
                {
                    alist = [];
                    o["attachments"] = alist;
                }
                alist.Add(attachment.DeepClone());
                o["revisionDate"] = DateTime.UtcNow;
                Save(CipherFile(accountId), arr);
                return o.DeepClone().AsObject();
            }
            return null;
        }
    }

    // Returns true if the attachment existed and was removed from the metadata store.
    public bool RemoveAttachment(string accountId, string cipherId, string attachmentId)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                // Ciphers without an attachments array are skipped. Only the first attachment with
                // a matching id is removed, and the cipher's revisionDate is bumped.
                if (arr[i] is not JsonObject o || Id(o) != cipherId || o["attachments"] is not JsonArray alist) continue;
                for (var j = 0; j < alist.Count; j++)
                {
                    if (alist[j] is not JsonObject a || a["id"]?.GetValue<string>() != attachmentId) continue;
                    alist.RemoveAt(j);
                    o["revisionDate"] = DateTime.UtcNow;
                    Save(CipherFile(accountId), arr);
                    return true;
                }
            }
            return false;
        }
    }

    public string AttachmentPath(string accountId, string cipherId, string attachmentId)
    {
        // The layout is root/account/attachments/cipher/attachment.bin. The directory is created
        // as a side effect, but the metadata in ciphers.json is not touched.
        var dir = Path.Combine(AccountDir(accountId), "attachments", cipherId);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, attachmentId + ".bin");
    }

    // ── cipher normalization ───────────────────────────────────────────────

    private static JsonObject BuildCipher(JsonObject request, string id, DateTime creation, DateTime revision)
    {
        // A request property holding JSON null is not copied, so the defaults below fill it. For
        // example, {"name":"x","folderId":null,"id":"abc"} yields id set from the parameter, a
        // null folderId, type 1, favorite false and reprompt 0. The request's "id" is ignored
        // because it is not in the pass-through list.
        var obj = new JsonObject();
        foreach (var key in CipherPassThrough)
            if (request.TryGetPropertyValue(key, out var val) && val is not null)
                obj[key] = val.DeepClone();

        obj["id"] = id;
        // The ??= null assignments make sure these keys are present with a null value even when
        // the request left them out.
        obj["organizationId"] ??= null;
        obj["folderId"] ??= null;
        obj["type"] ??= 1;
        obj["favorite"] ??= false;
        obj["reprompt"] ??= 0;
        // These are server-computed in real Bitwarden; the official clients read them.
        obj["edit"] = true;
        obj["viewPassword"] = true;
        obj["organizationUseTotp"] = false;
        obj["collectionIds"] = new JsonArray();
        obj["attachments"] = null;
        obj["data"] = null;   // legacy blob
        obj["creationDate"] = creation;
        obj["revisionDate"] = revision;
        // deletedDate is not a pass-through field, so a fresh cipher always gets null here.
        obj["deletedDate"] ??= null;
        obj["object"] = "cipherDetails";
        return obj;
    }

    /// <summary>
    /// Returns null when the object has no id. Such entries never match a lookup by id.
    /// </summary>
    private static string? Id(JsonObject o) => o["id"]?.GetValue<string>();

    private static JsonObject? Find(JsonArray arr, string id)
    {
        // Returns a clone of the first match, or null when none matches.
        foreach (var n in arr)
            if (n is JsonObject o && Id(o) == id)
                return o.DeepClone().AsObject();
        return null;
    }

    // ── persistence ────────────────────────────────────────────────────────

    private string CipherFile(string accountId) => Path.Combine(AccountDir(accountId), "ciphers.json");
    private string FolderFile(string accountId) => Path.Combine(AccountDir(accountId), "folders.json");

    /// <summary>
    /// Every file access goes through this method, so even a read creates the account directory.
    /// </summary>
    private string AccountDir(string accountId)
    {
        var dir = Path.Combine(_vaultRoot, accountId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A missing file yields an empty list; an unreadable or non-array file throws, so it is
    /// never overwritten by a save.
    /// </summary>
    private static JsonArray Load(string path)
    {
        try
        {
            // The FileNotFoundException catch below also covers a file removed between the
            // existence check and the read. Parse errors are not caught and propagate to the
            // caller.
            if (!File.Exists(path)) return [];
            var text = File.ReadAllText(path);
            return JsonNode.Parse(text) as JsonArray
                ?? throw new InvalidDataException($"Vault file is not a JSON array: {path}");
        }
        catch (FileNotFoundException) { return []; }
    }

    private static void Save(string path, JsonArray arr)
    {
        // The full array is written compactly to a .tmp sibling and then moved over the target. An
        // interrupted write therefore leaves the .tmp file rather than a truncated vault file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, arr.ToJsonString(FileJson));
        File.Move(tmp, path, true);
    }
}
