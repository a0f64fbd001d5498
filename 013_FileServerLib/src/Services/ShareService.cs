using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Every read and write of _sharedLinks happens under _lock, and every change rewrites the whole
/// file.
/// </summary>
public class ShareService
{
    private readonly string _shareDataFile;
    private readonly Dictionary<string, SharedLink> _sharedLinks = new();
    private readonly object _lock = new();
    private bool _loadFailed;

    public ShareService(string dataDirectory)
    {
        _shareDataFile = Path.Combine(dataDirectory, ".shares.json");
        LoadShares();
    }

    public SharedLink CreateShare(string filePath, string fileName, DateTime? expiresAt = null, string? password = null, int? maxDownloads = null, string? createdBy = null)
    {
        lock (_lock)
        {
            var shareLink = new SharedLink
            {
                FilePath = filePath,
                FileName = fileName,
                ExpiresAt = expiresAt,
                // Hashed at rest. `VerifyPassword` is the only consumer;
                // the plaintext never leaves this method.
                Password = string.IsNullOrEmpty(password) ? null : PasswordHashing.Hash(password),
                MaxDownloads = maxDownloads,
                CreatedBy = createdBy
            };

            _sharedLinks[shareLink.Id] = shareLink;
            SaveShares();

            return shareLink;
        }
    }

    public SharedLink? GetShare(string? id)
    {
        // Dictionary lookups throw on a null key.
        if (string.IsNullOrEmpty(id)) return null;

        lock (_lock)
        {
            return _sharedLinks.TryGetValue(id!, out var share) ? share : null;
        }
    }

    public SharedLink? GetShareByPath(string filePath)
    {
        lock (_lock)
        {
            // The path is compared exactly, without normalization.
            return _sharedLinks.Values.FirstOrDefault(s => s.FilePath == filePath && s.IsActive);
        }
    }

    public bool DeleteShare(string id)
    {
        lock (_lock)
        {
            var removed = _sharedLinks.Remove(id);
            if (removed) SaveShares();
            return removed;
        }
    }

    // Deletes any share link whose canonicalized path matches `filePath`
    // exactly OR lives underneath it as a descendant. Both sides are
    // normalized through PathGuard so a link stored with `/docs` matches
    // a delete request for `/docs/`.
    public bool DeleteShareByPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return false;
        // If normalization yields null, the raw argument is compared as given.
        var canonical = PathGuard.NormalizeRelative(filePath) ?? filePath;
        // The trailing slash keeps sibling names apart: deleting "/docs" uses prefix "/docs/", so
        // "/docs/a.txt" matches but "/docsx" does not. For the root, the prefix "/" matches every
        // stored path that starts with "/".
        var prefix = canonical == "/" ? "/" : canonical + "/";
        lock (_lock)
        {
            // Ids are collected first because the dictionary cannot be modified while it is being
            // enumerated.
            var removedIds = _sharedLinks.Values
                .Where(s => Matches(s.FilePath, canonical, prefix))
                .Select(s => s.Id)
                .ToList();
            foreach (var id in removedIds) _sharedLinks.Remove(id);
            if (removedIds.Count > 0) SaveShares();
            return removedIds.Count > 0;
        }
    }

    private static bool Matches(string? sharePath, string canonical, string prefix)
    {
        var stored = PathGuard.NormalizeRelative(sharePath) ?? sharePath;
        return stored!.Equals(canonical, StringComparison.Ordinal)
               || stored.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// This counts without checking IsActive. TryConsumeDownload is the method that checks the link
    /// before counting.
    /// </summary>
    public void IncrementDownloadCount(string id)
    {
        lock (_lock)
        {
            if (_sharedLinks.TryGetValue(id, out var share))
            {
                share.DownloadCount++;
                SaveShares();
            }
        }
    }

    /// <summary>
    /// Atomically increments the download counter and reports whether
    /// the link is currently valid to serve. The whole validate +
    /// increment + persist sequence happens inside the same lock, so no
    /// two callers can observe the same pre-increment count.
    /// </summary>
    public bool TryConsumeDownload(string id)
    {
        lock (_lock)
        {
            if (!_sharedLinks.TryGetValue(id, out var share)) return false;
            // The active check comes before the increment, so a link that has hit its limit or
            // expired is refused and its count does not rise further.
            if (!share.IsActive) return false;
            share.DownloadCount++;
            SaveShares();
            return true;
        }
    }

    /// <summary>
    /// Checks the supplied password against the stored hash. The supplied
    /// plaintext never appears in any persisted state.
    /// </summary>
    public bool VerifyPassword(string id, string? password)
    {
        lock (_lock)
        {
            if (!_sharedLinks.TryGetValue(id, out var share)) return false;
            // A link with no stored password accepts any input, including null.
            if (string.IsNullOrEmpty(share.Password)) return true; // no password required
            if (string.IsNullOrEmpty(password)) return false;
            var ok = PasswordHashing.Verify(password!, share.Password!,
                PasswordHashing.LegacyFormat.PlainText, out var legacyMatch);
            // The stored value is rehashed only when the password matched in the legacy plaintext
            // form, so a wrong guess never rewrites the stored value.
            if (ok && legacyMatch)
            {
                // In-place migration of a legacy plaintext password to
                // the hashed form.
                share.Password = PasswordHashing.Hash(password!);
                SaveShares();
            }
            return ok;
        }
    }

    public IEnumerable<SharedLink> GetAllShares()
    {
        lock (_lock)
        {
            // A copied list lets callers enumerate outside the lock, but the SharedLink objects
            // themselves are still shared.
            return _sharedLinks.Values.ToList();
        }
    }

    public void CleanupExpiredShares()
    {
        lock (_lock)
        {
            var expiredIds = _sharedLinks
                .Where(kvp => !kvp.Value.IsActive)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var id in expiredIds)
            {
                _sharedLinks.Remove(id);
            }

            if (expiredIds.Count > 0)
            {
                SaveShares();
            }
        }
    }

    private void LoadShares()
    {
        try
        {
            if (File.Exists(_shareDataFile))
            {
                var json = File.ReadAllText(_shareDataFile);
                var shares = JsonSerializer.Deserialize<List<SharedLink>>(json);
                if (shares != null)
                {
                    foreach (var share in shares)
                    {
                        // If the file holds duplicate ids, the later entry wins.
                        _sharedLinks[share.Id] = share;
                    }
                }
            }
        }
        catch
        {
            // An unreadable shares file is kept as it is: saves are skipped so it is not overwritten.
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Always called while holding _lock. Failures are swallowed, so the in-memory state can run
    /// ahead of the file until the next successful save.
    /// </summary>
    private void SaveShares()
    {
        if (_loadFailed) return;
        try
        {
            var dir = Path.GetDirectoryName(_shareDataFile);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var shares = _sharedLinks.Values.ToList();
            var json = JsonSerializer.Serialize(shares, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_shareDataFile, json);
        }
        catch
        {
            // Ignore errors saving shares
        }
    }
}
