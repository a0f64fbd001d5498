/*
 * Persists each account's vault items as two JSON arrays, ciphers.json and folders.json, in a
 * subdirectory of the root named by the account id. Every public operation except AttachmentPath
 * and GetAccountDirectory takes one instance-wide lock. It then loads the whole array from disk,
 * changes it in memory and writes it all back through AtomicFile, so calls on one instance never
 * interleave a load with another call's save. Returned objects are deep clones, because a JsonNode
 * can have only one parent and callers must be able to attach or change them without touching the
 * stored array. Cipher objects are always rebuilt from client requests by BuildCipher, which keeps
 * a fixed list of client fields and sets the server-owned ones itself.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FileServerLib.Services;

namespace FileServerLib.Bitwarden.Services;

/// <summary>
/// Stores vault items per account as JSON files.
/// </summary>
public sealed class BitwardenVaultService
{
    /// <summary>
    /// Root directory; each account gets a subdirectory named by its account id.
    /// </summary>
    private readonly string _vaultRoot;
    /// <summary>
    /// Guards every load-modify-save sequence. It belongs to this instance, so two instances over
    /// the same root do not exclude each other.
    /// </summary>
    private readonly object _lock = new();

    public BitwardenVaultService(string vaultRoot)
    {
        _vaultRoot = vaultRoot;
        // Created up front so the per-account subdirectories can be made later without checking
        // for the root.
        Directory.CreateDirectory(_vaultRoot);
    }

    // ---------- Ciphers ----------

    public JsonArray GetCiphers(string accountId)
    {
        lock (_lock)
        {
            // Returns a freshly parsed array with soft-deleted entries included; nothing is
            // filtered.
            return Load(CipherFile(accountId));
        }
    }

    public JsonObject? GetCipher(string accountId, string cipherId)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            // Returns a deep clone of the first entry whose id matches, or null.
            return Find(arr, cipherId);
        }
    }

    public JsonObject CreateCipher(string accountId, JsonObject request)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            // One timestamp serves as both creation and revision date, so a new cipher's two dates
            // are equal.
            var nowIso = DateTime.UtcNow;
            var item = BuildCipher(request, Guid.NewGuid().ToString(), nowIso, nowIso);
            // The clone goes into the array, so item stays parentless and can be returned to the
            // caller.
            arr.Add(item.DeepClone());
            Save(CipherFile(accountId), arr);
            return item;
        }
    }

    public JsonObject? UpdateCipher(string accountId, string cipherId, JsonObject request)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject obj) continue;
                if (Id(obj) != cipherId) continue;
                // BuildCipher resets creation, deletion and attachments. The stored creationDate
                // (or the current time if none was stored) and any deletedDate are carried over,
                // so an update never restores a soft-deleted cipher.
                var createdIso = obj["creationDate"]?.GetValue<DateTime>() ?? DateTime.UtcNow;
                var deletedIso = obj["deletedDate"]?.GetValue<DateTime?>();
                var merged = BuildCipher(request, cipherId, createdIso, DateTime.UtcNow);
                if (deletedIso.HasValue) merged["deletedDate"] = deletedIso.Value;
                // Preserve the stored attachments list
                if (obj["attachments"] is JsonArray keep && keep.Count > 0)
                    merged["attachments"] = keep.DeepClone();
                // Only the first entry with this id is replaced. A stored empty attachments list
                // is not kept, so the field stays null as BuildCipher set it.
                arr[i] = merged.DeepClone();
                Save(CipherFile(accountId), arr);
                return merged;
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
                if (arr[i] is not JsonObject obj) continue;
                if (Id(obj) != cipherId) continue;
                // A soft delete keeps the entry and stamps deletedDate and revisionDate; a hard
                // delete removes only the first matching entry.
                if (soft)
                {
                    obj["deletedDate"] = DateTime.UtcNow;
                    obj["revisionDate"] = DateTime.UtcNow;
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
                if (arr[i] is not JsonObject obj) continue;
                if (Id(obj) != cipherId) continue;
                // Works whether or not the cipher was soft-deleted: it just clears the date and
                // bumps the revision.
                obj["deletedDate"] = null;
                obj["revisionDate"] = DateTime.UtcNow;
                Save(CipherFile(accountId), arr);
                return obj.DeepClone().AsObject();
            }
            return null;
        }
    }

    // ---------- Folders ----------

    public JsonArray GetFolders(string accountId)
    {
        lock (_lock)
        {
            return Load(FolderFile(accountId));
        }
    }

    public JsonObject CreateFolder(string accountId, string name)
    {
        lock (_lock)
        {
            var arr = Load(FolderFile(accountId));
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
                if (arr[i] is not JsonObject o) continue;
                if (Id(o) != folderId) continue;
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
            // Only the first folder with this id is removed, and break stops the index loop right
            // after RemoveAt.
            var removed = false;
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject o) continue;
                if (Id(o) != folderId) continue;
                arr.RemoveAt(i);
                removed = true;
                break;
            }
            if (!removed) return false;
            Save(FolderFile(accountId), arr);

            // Detach from any ciphers that referenced it
            var ciphers = Load(CipherFile(accountId));
            // This runs only after a folder was actually removed. Every cipher pointing at the
            // folder, soft-deleted ones included, gets a null folderId, and the cipher file is
            // rewritten only if at least one cipher changed.
            var changed = false;
            foreach (var n in ciphers)
            {
                if (n is not JsonObject c) continue;
                if (c["folderId"]?.GetValue<string>() != folderId) continue;
                c["folderId"] = null;
                changed = true;
            }
            if (changed) Save(CipherFile(accountId), ciphers);
            return true;
        }
    }

    // ---------- Meta ----------

    public DateTime GetRevisionDate(string accountId)
    {
        lock (_lock)
        {
            // UnixEpoch marks "no dates found". Example: ciphers revised at 10:00 and 11:30 and a
            // folder at 09:00 give 11:30. An account with no dated entries gets the current time,
            // so that value moves on every call.
            var max = DateTime.UnixEpoch;
            foreach (var arr in new[] { Load(CipherFile(accountId)), Load(FolderFile(accountId)) })
            {
                foreach (var n in arr)
                {
                    if (n is not JsonObject o) continue;
                    var rev = o["revisionDate"]?.GetValue<DateTime>();
                    if (rev is { } r && r > max) max = r;
                }
            }
            return max == DateTime.UnixEpoch ? DateTime.UtcNow : max;
        }
    }

    // ---------- Account collection ----------

    public string GetAccountDirectory(string accountId) => AccountDir(accountId);

    /// <summary>
    /// Remove every file-backed artefact for the given account: ciphers,
    /// folders and attachments.
    /// </summary>
    public void DeleteAccountData(string accountId)
    {
        lock (_lock)
        {
            try
            {
                // Builds the path directly rather than through AccountDir, which would create the
                // directory about to be deleted. Any exception is swallowed, so the caller cannot
                // tell whether the files are gone.
                var dir = Path.Combine(_vaultRoot, accountId);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch
            {
            }
        }
    }

    // ---------- Attachments ----------

    public JsonObject? AddAttachment(string accountId, string cipherId, JsonObject attachment)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject obj) continue;
                if (Id(obj) != cipherId) continue;
                // BuildCipher stores attachments as null, so the list is created on first use. The
                // appended metadata is cloned so the caller's object stays parentless.
                if (obj["attachments"] is not JsonArray atts)
                {
                    atts = new JsonArray();
                    obj["attachments"] = atts;
                }
                atts.Add(attachment.DeepClone());
                obj["revisionDate"] = DateTime.UtcNow;
                Save(CipherFile(accountId), arr);
                return obj.DeepClone().AsObject();
            }
            return null;
        }
    }

    public bool RemoveAttachment(string accountId, string cipherId, string attachmentId)
    {
        lock (_lock)
        {
            var arr = Load(CipherFile(accountId));
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is not JsonObject obj) continue;
                if (Id(obj) != cipherId) continue;
                // A matching cipher without attachments does not end the search; the loop moves
                // on, and false comes back if no entry holds the attachment.
                if (obj["attachments"] is not JsonArray atts) continue;
                for (var j = 0; j < atts.Count; j++)
                {
                    if (atts[j] is not JsonObject a) continue;
                    if (a["id"]?.GetValue<string>() != attachmentId) continue;
                    // Only the metadata entry is removed; the .bin file that AttachmentPath points
                    // to is not deleted here.
                    atts.RemoveAt(j);
                    obj["revisionDate"] = DateTime.UtcNow;
                    Save(CipherFile(accountId), arr);
                    return true;
                }
            }
            return false;
        }
    }

    public string AttachmentPath(string accountId, string cipherId, string attachmentId)
    {
        // Each id is checked with BwIds.IsSafe before it becomes a path segment. This runs without
        // the lock and creates the cipher's attachment directory as a side effect. Example:
        // account a, cipher c and attachment x give root/a/attachments/c/x.bin.
        if (!BwIds.IsSafe(accountId) || !BwIds.IsSafe(cipherId) || !BwIds.IsSafe(attachmentId))
            throw new ArgumentException("Invalid attachment identifier.");
        var dir = Path.Combine(AccountDir(accountId), "attachments", cipherId);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, attachmentId + ".bin");
    }

    // ---------- Helpers ----------

    private static JsonObject BuildCipher(JsonObject request, string id, DateTime creation, DateTime revision)
    {
        var obj = new JsonObject();

        // Pick every JSON-serialisable property the client may have included
        foreach (var name in CipherPassThrough)
        {
            // Absent properties and JSON nulls are skipped, so the ??= defaults below fill them
            // in. Values are deep-cloned because the request still owns its nodes.
            if (request.TryGetPropertyValue(name, out var value) && value is not null)
                obj[name] = value.DeepClone();
        }

        // From here on, fields the client cannot set are forced: id, permissions, an empty
        // collectionIds, null attachments and data, and both dates. deletedDate is not in
        // CipherPassThrough, so it always comes out null here.
        obj["id"] = id;
        obj["organizationId"] ??= null;
        obj["folderId"] ??= null;
        // ??= applies only when the request lacked the field or sent null; for example, a request
        // without type yields type 1.
        obj["type"] ??= 1;
        obj["favorite"] ??= false;
        obj["reprompt"] ??= 0;
        obj["edit"] = true;
        obj["viewPassword"] = true;
        obj["organizationUseTotp"] = false;
        obj["collectionIds"] = new JsonArray();
        obj["attachments"] = null;
        obj["data"] = null;
        obj["creationDate"] = creation;
        obj["revisionDate"] = revision;
        obj["deletedDate"] ??= null;
        obj["object"] = "cipherDetails";
        return obj;
    }

    /// <summary>
    /// Returns null when the id is missing; a non-string id makes GetValue throw.
    /// </summary>
    private static string? Id(JsonObject o) => o["id"]?.GetValue<string>();

    private static JsonObject? Find(JsonArray arr, string id)
    {
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            if (Id(o) == id) return o.DeepClone().AsObject();
        }
        return null;
    }

    private string CipherFile(string accountId) => Path.Combine(AccountDir(accountId), "ciphers.json");
    private string FolderFile(string accountId) => Path.Combine(AccountDir(accountId), "folders.json");

    /// <summary>
    /// Creates the directory on every call, so even a read for an unknown account leaves an empty
    /// directory behind.
    /// </summary>
    private string AccountDir(string accountId)
    {
        var dir = Path.Combine(_vaultRoot, accountId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A document that is not an array throws JsonException. When AtomicFile.Read yields null, the
    /// account starts with an empty array.
    /// </summary>
    private static JsonArray Load(string path) =>
        AtomicFile.Read(path, text => (JsonNode.Parse(text) as JsonArray) ?? throw new JsonException("Vault file is not a JSON array.")) ?? new JsonArray();

    private static void Save(string path, JsonArray arr) => AtomicFile.WriteAllText(path, arr.ToJsonString(FileJson), true, true);

    /// <summary>
    /// Compact output; the whole array is rewritten on each save.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = false };

    /// <summary>
    /// Only these request properties survive BuildCipher; anything else the client sends is
    /// dropped.
    /// </summary>
    private static readonly string[] CipherPassThrough =
    {
        "type",
        "folderId",
        "organizationId",
        "name",
        "notes",
        "favorite",
        "reprompt",
        "key",
        "login",
        "card",
        "identity",
        "secureNote",
        "sshKey",
        "fields",
        "passwordHistory",
    };
}
