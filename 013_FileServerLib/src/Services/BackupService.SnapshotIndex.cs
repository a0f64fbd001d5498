/*
 * Recovers the list of backup snapshots on a remote target, either by reading per-snapshot
 * manifest.json files or by parsing an index file whose JSON layout can vary. Manifest recovery
 * lists the snapshot folders, derives each folder's manifest key, downloads and deserializes each
 * manifest, and falls back to a full key listing when the folder listing gives nothing.
 * BuildIndexKeyCandidates supplies the index file locations to try. ParseSnapshotsFromIndex tries
 * several JSON layouts in turn, ending with a recursive search. Provider data is copied while
 * holding the shared _lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;
namespace FileServerLib.Services;
public partial class BackupService : IDisposable
{
    /// <summary>
    /// Example: prefix "/bk/snapshots/" and folder "bk/snapshots/abc/" give id "abc", key
    /// "bk/snapshots/abc" and manifest "bk/snapshots/abc/manifest.json". The trimmed prefix is used
    /// only to build keys; the listing calls get snapshotsPrefix as passed.
    /// </summary>
    private async Task<List<BackupSnapshot>> RebuildSnapshotsFromManifestsAsync(IRemoteBackupClient client, string snapshotsPrefix, CancellationToken ct)
    {
        string prefix = snapshotsPrefix.Trim('/');
        var dirs = await client.ListSubDirectoriesAsync(snapshotsPrefix, ct);
        var manifestKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshotDirKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string dirName in dirs)
        {
            // Taking the last path segment makes both full folder paths and bare names produce the
            // same id.
            string snapshotId = dirName.Trim().Trim('/').Split('/').Last();
            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                continue;
            }
            string snapshotKey = string.IsNullOrEmpty(prefix) ? snapshotId : $"{prefix}/{snapshotId}";
            manifestKeys.Add($"{snapshotKey}/manifest.json");
            // If two folders give the same id (ignoring case), the later folder's key is the one
            // kept.
            snapshotDirKeys[snapshotId] = snapshotKey;
        }
        if (manifestKeys.Count == 0)
        {
            // Keys from this listing are used exactly as the client returns them and are not
            // rebuilt from the prefix.
            var allKeys = await client.ListKeysAsync(snapshotsPrefix, ct);
            foreach (string key in allKeys.Where(k => k.EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase)))
            {
                manifestKeys.Add(key);
            }
        }
        if (manifestKeys.Count == 0)
        {
            return [];
        }
        List<BackupSnapshot> built = await BuildSnapshotsFromManifestKeysAsync(client, manifestKeys.ToList(), ct);
        var foundIds = new HashSet<string>(built.Select(s => s.SnapshotId), StringComparer.OrdinalIgnoreCase);
        // A folder with no readable manifest still counts as a snapshot if it has a "data"
        // subfolder. It gets a placeholder entry with DateTime.MinValue and zero counts, appended
        // after the date-sorted results.
        foreach ((string snapshotId, string snapshotKey) in snapshotDirKeys)
        {
            if (foundIds.Contains(snapshotId))
            {
                continue;
            }
            var subDirs = await client.ListSubDirectoriesAsync(snapshotKey, ct);
            // Subfolder names are reduced to their last segment, so "bk/snapshots/abc/data/" and
            // "data" both match.
            bool hasDataDir = subDirs.Any(d => string.Equals(d.Trim('/').Split('/').Last(), "data", StringComparison.OrdinalIgnoreCase));
            if (hasDataDir)
            {
                built.Add(new BackupSnapshot { SnapshotId = snapshotId, ProviderId = string.Empty, CreatedUtc = DateTime.MinValue, FileCount = 0, TotalBytes = 0L });
                foundIds.Add(snapshotId);
            }
        }
        return built;
    }
    /// <summary>
    /// Scans every key on the target, so snapshots can be found under any folder named "snapshots"
    /// whatever the configured prefix. Duplicate keys that differ only in case are downloaded once.
    /// </summary>
    private async Task<List<BackupSnapshot>> RebuildSnapshotsFromAnySnapshotsFolderAsync(IRemoteBackupClient client, CancellationToken ct)
    {
        var allKeys = await client.ListKeysAsync(string.Empty, ct);
        if (allKeys.Count == 0)
        {
            return [];
        }
        var manifestKeys = allKeys.Where(IsSnapshotsManifestKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return await BuildSnapshotsFromManifestKeysAsync(client, manifestKeys, ct);
    }
    /// <summary>
    /// A manifest that is missing, empty, not valid JSON or has no usable id is skipped and the
    /// rest continue. If two manifests give the same id, the later one in manifestKeys replaces the
    /// earlier.
    /// </summary>
    private async Task<List<BackupSnapshot>> BuildSnapshotsFromManifestKeysAsync(IRemoteBackupClient client, List<string> manifestKeys, CancellationToken ct)
    {
        if (manifestKeys.Count == 0)
        {
            return [];
        }
        var snapshots = new Dictionary<string, BackupSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (string manifestKey in manifestKeys)
        {
            byte[]? raw = await client.TryDownloadAsync(manifestKey, ct);
            if (raw is null || raw.Length == 0)
            {
                continue;
            }
            BackupManifest? manifest;
            try
            {
                // The bare catch turns any deserialization failure into a skip, so one bad
                // manifest cannot stop the whole rebuild.
                manifest = JsonSerializer.Deserialize<BackupManifest>(raw, _json);
            }
            catch
            {
                continue;
            }
            if (manifest is null)
            {
                continue;
            }
            // The id stored in the manifest wins. The key's folder name is used only when that
            // field is blank.
            string snapshotId = !string.IsNullOrWhiteSpace(manifest.SnapshotId) ? manifest.SnapshotId : ExtractSnapshotIdFromManifestKey(manifestKey);
            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                continue;
            }
            // If Files is null the snapshot reports 0 files and 0 bytes. Otherwise TotalBytes is
            // the sum of each file's OriginalSize.
            snapshots[snapshotId] = new BackupSnapshot { SnapshotId = snapshotId, ProviderId = manifest.ProviderId ?? string.Empty, CreatedUtc = manifest.CreatedUtc, FileCount = manifest.Files?.Count ?? 0, TotalBytes = manifest.Files?.Sum(f => f.OriginalSize) ?? 0L };
        }
        // Results are ordered newest first by CreatedUtc.
        return snapshots.Values.OrderByDescending(s => s.CreatedUtc).ToList();
    }
    /// <summary>
    /// Example: "x/snapshots/abc/manifest.json" passes. "snapshots/manifest.json" fails because it
    /// has only two segments. A "snapshots" segment may appear at any depth.
    /// </summary>
    private static bool IsSnapshotsManifestKey(string key)
    {
        string normalized = key.Trim().Trim('/');
        if (!normalized.EndsWith("/manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string[] parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 3)
        {
            return false;
        }
        return parts.Any(p => string.Equals(p, "snapshots", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Example: "bk/snapshots/abc/manifest.json" gives "abc", the segment just before the file
    /// name. Keys with fewer than three segments give an empty string, which the caller skips.
    /// </summary>
    private static string ExtractSnapshotIdFromManifestKey(string manifestKey)
    {
        string[] parts = manifestKey.Trim().Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            return string.Empty;
        }
        return parts[^2];
    }
    /// <summary>
    /// Candidates come in this order: the location built from the provider settings, the root file,
    /// then each ancestor of remotePathPrefix from deepest to shallowest. Example: prefix "a/b/c"
    /// adds "a/b/backup-index.json" then "a/backup-index.json"; the loop stops at i=1, so the full
    /// prefix is not added here. Entries are trimmed of slashes and de-duplicated ignoring case.
    /// </summary>
    private static IEnumerable<string> BuildIndexKeyCandidates(Dictionary<string, string> resolved)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        void AddToList(string key)
        {
            string normalized = key.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }
            if (seen.Add(normalized))
            {
                list.Add(normalized);
            }
        }
        AddToList(BuildObjectKey(resolved, "", "backup-index.json"));
        AddToList("backup-index.json");
        if (resolved.TryGetValue("remotePathPrefix", out string? prefix) && !string.IsNullOrWhiteSpace(prefix))
        {
            string[] parts = prefix.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string parentPrefix = string.Join('/', parts.Take(i));
                AddToList($"{parentPrefix}/backup-index.json");
            }
        }
        return list;
    }
    /// <summary>
    /// Only enabled providers are returned. Each one is copied field by field, with new settings
    /// dictionaries, while _lock is held.
    /// </summary>
    private List<BackupProvider> GetEnabledProvidersSnapshot()
    {
        lock (_lock)
        {
            var enabled = LoadProvidersUnsafe().Where(p => p.IsEnabled);
            return [.. enabled.Select(p => new BackupProvider { Id = p.Id, Name = p.Name, Type = p.Type, IsEnabled = p.IsEnabled, CreatedUtc = p.CreatedUtc, UpdatedUtc = p.UpdatedUtc, Settings = new Dictionary<string, string>(p.Settings, StringComparer.OrdinalIgnoreCase), EncryptedSettings = new Dictionary<string, string>(p.EncryptedSettings, StringComparer.OrdinalIgnoreCase), HostKeyFingerprint = p.HostKeyFingerprint })];
        }
    }
    /// <summary>
    /// Targets match only when the provider types are equal. FTP and SFTP compare host, port and
    /// username; S3Compatible compares endpoint, bucket and accessKey. All comparisons ignore case,
    /// and any other type never matches.
    /// </summary>
    private static bool IsLikelySameRemoteTarget(BackupProvider currentProvider, Dictionary<string, string> current, BackupProvider candidateProvider, Dictionary<string, string> candidate)
    {
        BackupProviderType type = currentProvider.Type;
        if (type != candidateProvider.Type)
        {
            return false;
        }
        string currentName = currentProvider.Name?.Trim() ?? string.Empty;
        string candidateName = candidateProvider.Name?.Trim() ?? string.Empty;
        _ = string.Equals(currentName, candidateName, StringComparison.OrdinalIgnoreCase);
        bool sameEndpointStyleTarget = type switch
        {
            BackupProviderType.FTP or BackupProviderType.SFTP => string.Equals(GetSetting(current, "host"), GetSetting(candidate, "host"), StringComparison.OrdinalIgnoreCase) && string.Equals(GetSetting(current, "port"), GetSetting(candidate, "port"), StringComparison.OrdinalIgnoreCase) && string.Equals(GetSetting(current, "username"), GetSetting(candidate, "username"), StringComparison.OrdinalIgnoreCase),
            BackupProviderType.S3Compatible => string.Equals(GetSetting(current, "endpoint"), GetSetting(candidate, "endpoint"), StringComparison.OrdinalIgnoreCase) && string.Equals(GetSetting(current, "bucket"), GetSetting(candidate, "bucket"), StringComparison.OrdinalIgnoreCase) && string.Equals(GetSetting(current, "accessKey"), GetSetting(candidate, "accessKey"), StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
        return sameEndpointStyleTarget;
    }
    /// <summary>
    /// Layouts are tried in a fixed order and the first one that applies decides the result.
    /// </summary>
    private List<BackupSnapshot> ParseSnapshotsFromIndex(byte[] raw)
    {
        List<BackupSnapshot> snapshots;
        using JsonDocument doc = JsonDocument.Parse(raw);
        JsonElement root = doc.RootElement;
        // A root array cannot bind to BackupIndex, so typed deserialization is attempted only for
        // a non-array root.
        var index = root.ValueKind == JsonValueKind.Array ? null : JsonSerializer.Deserialize<BackupIndex>(raw, _json);
        // A typed index whose Snapshots list is empty falls through to the looser layouts below.
        if ((index?.Snapshots)?.Count > 0)
        {
            return index!.Snapshots;
        }
        // This step succeeds whenever a "snapshots" array exists, even an empty one. So
        // {"snapshots": []} returns an empty list without trying the other layouts.
        if (TryReadSnapshotsArray(root, out snapshots))
        {
            return snapshots;
        }
        // Handles a wrapped layout such as {"data": {"snapshots": [...]}}.
        if (TryGetPropertyIgnoreCase(root, "data", out var dataNode) && dataNode.ValueKind == JsonValueKind.Object && TryReadSnapshotsArray(dataNode, out snapshots))
        {
            return snapshots;
        }
        if (root.ValueKind == JsonValueKind.Array)
        {
            var arrayParsed = JsonSerializer.Deserialize<List<BackupSnapshot>>(root.GetRawText(), _json);
            if (arrayParsed?.Count > 0)
            {
                return arrayParsed;
            }
        }
        // Last resort: the first qualifying snapshot array found anywhere in the document.
        if (TryFindSnapshotsArray(root, out snapshots))
        {
            return snapshots;
        }
        return [];
    }
    /// <summary>
    /// Returns true whenever the property is an array, whatever it contains. A null deserialization
    /// result becomes an empty list.
    /// </summary>
    private bool TryReadSnapshotsArray(JsonElement node, out List<BackupSnapshot> snapshots)
    {
        snapshots = [];
        if (!TryGetPropertyIgnoreCase(node, "snapshots", out var snapshotsProp) || snapshotsProp.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        var parsed = JsonSerializer.Deserialize<List<BackupSnapshot>>(snapshotsProp.GetRawText(), _json);
        snapshots = parsed ?? [];
        return true;
    }
    /// <summary>
    /// Returns the first property, in document order, whose name matches ignoring case. Non-object
    /// elements never match.
    /// </summary>
    private bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        foreach (JsonProperty p in element.EnumerateObject())
        {
            if (string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
    /// <summary>
    /// Depth-first search. An array qualifies only if it is non-empty and every element looks like
    /// a snapshot. Otherwise each array element, or each property value of an object, is searched
    /// in order, and the first success ends the search.
    /// </summary>
    private bool TryFindSnapshotsArray(JsonElement node, out List<BackupSnapshot> snapshots)
    {
        snapshots = [];
        if (node.ValueKind == JsonValueKind.Array)
        {
            List<JsonElement> items = [.. node.EnumerateArray()];
            if (items.Count > 0 && items.All(IsSnapshotElement))
            {
                var s = JsonSerializer.Deserialize<List<BackupSnapshot>>(node.GetRawText(), _json);
                snapshots = s ?? [];
                return snapshots.Count > 0;
            }
            foreach (JsonElement item in items)
            {
                if (TryFindSnapshotsArray(item, out snapshots))
                {
                    return true;
                }
            }
            return false;
        }
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty p in node.EnumerateObject())
            {
                if (TryFindSnapshotsArray(p.Value, out snapshots))
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Both snapshotId and createdUtc must be JSON strings. If a name repeats, its last occurrence
    /// decides.
    /// </summary>
    private static bool IsSnapshotElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        bool hasSnapshotId = false;
        bool hasCreatedUtc = false;
        foreach (JsonProperty p in item.EnumerateObject())
        {
            if (string.Equals(p.Name, "snapshotId", StringComparison.OrdinalIgnoreCase))
            {
                hasSnapshotId = p.Value.ValueKind == JsonValueKind.String;
            }
            else if (string.Equals(p.Name, "createdUtc", StringComparison.OrdinalIgnoreCase))
            {
                hasCreatedUtc = p.Value.ValueKind == JsonValueKind.String;
            }
        }
        return hasSnapshotId && hasCreatedUtc;
    }
}
