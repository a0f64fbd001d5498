/*
 * Keeps shared-file links in a dictionary keyed by link Id and mirrors the whole set to
 * ".shares.json" in the data directory. The constructor loads that file once. After that, each
 * change is made in memory under one lock and is followed by a full rewrite of the file inside the
 * same lock, so writes never interleave. Reads are served from memory and never touch the file.
 */
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class ShareService
{
    private readonly string _shareDataFile;
    /// <summary>
    /// Keyed by each link's Id; a second link with the same Id replaces the first.
    /// </summary>
    private readonly Dictionary<string, SharedLink> _sharedLinks = new();
    private readonly object _lock = new();
    /// <summary>
    /// Set when the file exists but cannot be read or parsed, and it stays set for the life of the
    /// instance.
    /// </summary>
    private bool _loadFailed;

    public ShareService(string dataDirectory)
    {
        _shareDataFile = Path.Combine(dataDirectory, ".shares.json");
        LoadShares();
    }

    public SharedLink CreateShare(string filePath, string fileName,
        DateTime? expiresAt = null, string? password = null, int? maxDownloads = null)
    {
        lock (_lock)
        {
            // A null or empty password stores null, so the link has no password.
            var link = new SharedLink
            {
                FilePath    = filePath,
                FileName    = fileName,
                ExpiresAt   = expiresAt,
                // Hashed at rest (PasswordHashing); the plain text is not kept.
                Password    = string.IsNullOrEmpty(password) ? null : PasswordHashing.Hash(password),
                MaxDownloads= maxDownloads
            };
            _sharedLinks[link.Id] = link;
            SaveShares();
            return link;
        }
    }

    public SharedLink? GetShare(string id)
    {
        // Returns the link whether or not it is still active; callers must check IsActive
        // themselves.
        lock (_lock) return _sharedLinks.TryGetValue(id, out var link) ? link : null;
    }

    public SharedLink? GetShareByPath(string filePath)
    {
        // Only active links count; if several match, the first one in dictionary order is
        // returned.
        lock (_lock)
            return _sharedLinks.Values.FirstOrDefault(s => s.FilePath == filePath && s.IsActive);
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

    public bool DeleteShareByPath(string filePath)
    {
        lock (_lock)
        {
            // Unlike GetShareByPath, this ignores IsActive and removes only the first link for the
            // path; any other links for the same path remain.
            var link = _sharedLinks.Values.FirstOrDefault(s => s.FilePath == filePath);
            if (link != null)
            {
                _sharedLinks.Remove(link.Id);
                SaveShares();
                return true;
            }
            return false;
        }
    }

    public void IncrementDownloadCount(string id)
    {
        lock (_lock)
        {
            if (_sharedLinks.TryGetValue(id, out var link))
            {
                // Changes the stored object in place and then persists it; an unknown id is
                // ignored.
                link.DownloadCount++;
                SaveShares();
            }
        }
    }

    public IEnumerable<SharedLink> GetAllShares()
    {
        // The list is a new snapshot, but its elements are the same link objects held in the
        // dictionary.
        lock (_lock) return _sharedLinks.Values.ToList();
    }

    public void CleanupExpiredShares()
    {
        lock (_lock)
        {
            // The keys are gathered into a list first so the dictionary is not changed while it is
            // being enumerated.
            var expired = _sharedLinks
                .Where(kvp => !kvp.Value.IsActive)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expired) _sharedLinks.Remove(key);
            if (expired.Count > 0) SaveShares();
        }
    }

    private void LoadShares()
    {
        try
        {
            if (File.Exists(_shareDataFile))
            {
                var json = File.ReadAllText(_shareDataFile);
                // A file that holds JSON null gives an empty set; if Ids repeat in the file, the
                // last one wins.
                var shares = JsonSerializer.Deserialize<List<SharedLink>>(json);
                if (shares != null)
                    foreach (var share in shares)
                        _sharedLinks[share.Id] = share;
            }
        }
        // An unreadable shares file is kept as it is: saves are skipped so it is not overwritten.
        catch { _loadFailed = true; }
    }

    private void SaveShares()
    {
        // While the file could not be loaded, changes live only in memory.
        if (_loadFailed) return;
        try
        {
            var dir = Path.GetDirectoryName(_shareDataFile);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Write errors are swallowed below, so a failed save leaves memory and the file out of
            // step without telling the caller.
            var json = JsonSerializer.Serialize(_sharedLinks.Values.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_shareDataFile, json);
        }
        catch { }
    }
}
