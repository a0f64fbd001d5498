using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Manages smart collections (saved searches over the file tree). Smart collections are
/// lightweight views over the single real storage root — no separate storage, no duplicated
/// files; they're queries of files by metadata.
///
/// Definitions are persisted to <c>.fsdata/smart-collections.json</c> under the root.
/// <c>Query</c> evaluates a collection on demand by walking the filesystem; results are not cached.
/// </summary>
public class SmartCollectionService
{
    private readonly string _storePath;
    private readonly FileSystemService _fileService;
    private const int MaxResults = 2000;
    // Smart collections walk the whole tree on every view/refresh, so an expensive
    // visit must be bounded. Beyond these budgets the scan ends early and returns
    // whatever matched so far.
    private const int MaxDirectoriesScanned = 20_000;
    private static readonly TimeSpan MaxScanTime = TimeSpan.FromSeconds(30);
    private const int MaxNameLength = 100;
    private const int MaxFilterLength = 200;
    private const int MaxExtensions = 50;
    private readonly object _lock = new();

    private sealed class ScanBudget
    {
        public int Directories;
        /// <summary>
        /// The budget object is shared by every recursive call, so these limits apply to the whole
        /// query rather than to each directory.
        /// </summary>
        public bool Exhausted => Directories >= MaxDirectoriesScanned || _clock.Elapsed > MaxScanTime;
        private readonly System.Diagnostics.Stopwatch _clock;
        public ScanBudget(System.Diagnostics.Stopwatch clock) { _clock = clock; }
    }
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public SmartCollectionService(string rootDirectory, FileSystemService fileService)
    {
        _storePath = Path.Combine(rootDirectory, ".fsdata", "smart-collections.json");
        _fileService = fileService;
        // The folder is created here so that the later File.WriteAllText in Save has a directory
        // to write into.
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
    }

    public List<SmartCollection> GetAll()
    {
        lock (_lock)
        {
            return LoadLocked();
        }
    }

    public List<SmartCollection> GetVisibleTo(User? user)
        => GetAll().Where(c => CanSee(c, user)).ToList();

    public static bool CanSee(SmartCollection collection, User? user)
    {
        // A null user sees every collection, and so does any user when a collection has no owner.
        // Otherwise only the owner or an Admin sees it.
        if (user == null || string.IsNullOrEmpty(collection.Owner)) return true;   // shared
        return collection.Owner.Equals(user.Username, StringComparison.OrdinalIgnoreCase)
               || user.HasPermission(FilePermission.Admin);
    }

    public SmartCollection? GetById(string id) => GetAll().Find(c => c.Id == id);

    public SmartCollection Create(CreateCollectionRequest req, string? owner = null)
    {
        var collection = new SmartCollection
        {
            Name = Clip(req.Name.Trim(), MaxNameLength),
            Extensions = (req.Extensions ?? new List<string>())
                .Select(e => (e ?? string.Empty).Trim().ToLowerInvariant())
                .Where(e => e.Length > 0 && e.Length <= 32)
                .Distinct()
                .Take(MaxExtensions)
                .ToList(),
            PathContains = string.IsNullOrWhiteSpace(req.PathContains) ? null : Clip(req.PathContains.Trim(), MaxFilterLength),
            NameContains = string.IsNullOrWhiteSpace(req.NameContains) ? null : Clip(req.NameContains.Trim(), MaxFilterLength),
            MinSizeBytes = req.MinSizeBytes > 0 ? req.MinSizeBytes : null,
            MaxSizeBytes = req.MaxSizeBytes > 0 ? req.MaxSizeBytes : null,
            Owner = string.IsNullOrWhiteSpace(owner) ? null : owner
        };
        lock (_lock)
        {
            // Load, modify and save all happen under one lock, so concurrent Create or Delete
            // calls on this instance don't overwrite each other.
            var all = LoadForUpdateLocked();
            all.Add(collection);
            Save(all);
        }
        return collection;
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            var all = LoadForUpdateLocked();
            var idx = all.FindIndex(c => c.Id == id);
            if (idx < 0) return false;
            all.RemoveAt(idx);
            Save(all);
            return true;
        }
    }

    /// <summary>
    /// <paramref name="startPath"/> is the directory the caller asked to scan
    /// (default "/" = whole storage root). Passing <paramref name="canAccess"/>
    /// additionally enforces per-user access on the start directory and on each
    /// entry encountered. The single-argument overload passes a null delegate and
    /// scans without access checks.
    /// </summary>
    public List<FileItem> Query(SmartCollection col) => Query(col, null);

    public List<FileItem> Query(SmartCollection col, Func<string, bool>? canAccess, string startPath = "/")
    {
        var results = new List<FileItem>();
        // If the start path cannot be normalized, the scan falls back to the storage root.
        var normalizedStart = PathGuard.NormalizeRelative(startPath) ?? "/";
        // start dir itself must be accessible; otherwise we'd silently have
        // allowed reads outside the prefix.
        if (canAccess != null && !canAccess(normalizedStart)) return results;
        var budget = new ScanBudget(System.Diagnostics.Stopwatch.StartNew());
        ScanDirectory(normalizedStart, col, results, canAccess, budget);
        return results;
    }

    private void ScanDirectory(string relativePath, SmartCollection col, List<FileItem> results, Func<string, bool>? canAccess, ScanBudget budget)
    {
        if (results.Count >= MaxResults || budget.Exhausted) return;
        // This counts the directory before listing it, so directories that fail to list still use
        // up the budget.
        budget.Directories++;
        List<FileItem> items;
        try
        {
            items = _fileService.ListDirectory(relativePath) ?? new List<FileItem>();
        }
        catch
        {
            // A directory that cannot be listed is skipped, and the scan goes on with its
            // siblings.
            return;
        }
        foreach (var file in items)
        {
            // Both limits are checked again before each entry, so the result count never goes past
            // MaxResults.
            if (results.Count >= MaxResults || budget.Exhausted) return;
            var childPath = file.RelativePath;
            if (string.IsNullOrEmpty(childPath)) continue;
            if (PathGuard.IsReserved(childPath)) continue;   // never surface metadata/system artifacts here
            // Drop entries the caller can't access before recursing into or
            // returning them.
            if (canAccess != null && !canAccess(childPath)) continue;
            if (file.IsDirectory)
            {
                ScanDirectory(childPath, col, results, canAccess, budget);
            }
            else if (Matches(file, col))
            {
                results.Add(file);
            }
        }
    }

    private static bool Matches(FileItem file, SmartCollection col)
    {
        if (col.Extensions.Count > 0)
        {
            // GetExtension keeps the leading dot, so "Report.PDF" becomes ".pdf", and that string
            // is what gets looked up in Extensions.
            var ext = Path.GetExtension(file.Name ?? string.Empty).ToLowerInvariant();
            if (!col.Extensions.Contains(ext)) return false;
        }
        // If RelativePath or Name is null, the lifted comparison "null < 0" is false, so that
        // filter does not reject the file.
        if (!string.IsNullOrWhiteSpace(col.PathContains) &&
            file.RelativePath?.IndexOf(col.PathContains!, StringComparison.OrdinalIgnoreCase) < 0) return false;
        if (!string.IsNullOrWhiteSpace(col.NameContains) &&
            file.Name?.IndexOf(col.NameContains!, StringComparison.OrdinalIgnoreCase) < 0) return false;
        // Both size bounds are inclusive: a file of exactly MinSizeBytes or MaxSizeBytes matches.
        if (col.MinSizeBytes.HasValue && file.Size < col.MinSizeBytes.Value) return false;
        if (col.MaxSizeBytes.HasValue && file.Size > col.MaxSizeBytes.Value) return false;
        return true;
    }

    private static string Clip(string value, int maxLength)
        => value != null && value.Length > maxLength ? value[..maxLength] : value!;

    private List<SmartCollection> LoadLocked()
    {
        if (!File.Exists(_storePath)) return new List<SmartCollection>();
        try
        {
            var json = File.ReadAllText(_storePath);
            return JsonSerializer.Deserialize<List<SmartCollection>>(json, _json) ?? new List<SmartCollection>();
        }
        catch
        {
            return new List<SmartCollection>();
        }
    }

    private List<SmartCollection> LoadForUpdateLocked()
    {
        if (!File.Exists(_storePath)) return new List<SmartCollection>();
        var json = File.ReadAllText(_storePath);
        return JsonSerializer.Deserialize<List<SmartCollection>>(json, _json) ?? new List<SmartCollection>();
    }

    private void Save(List<SmartCollection> collections)
    {
        var json = JsonSerializer.Serialize(collections, _json);
        File.WriteAllText(_storePath, json);
    }
}
