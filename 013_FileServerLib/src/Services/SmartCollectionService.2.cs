/*
 * Stores named file filters, called smart collections, as a JSON list under ".fsdata" in the root
 * directory, and evaluates one by walking the whole tree through FileSystemService. The store is
 * not cached: each call reads the file again, and Create and Delete read, change and rewrite it
 * under a lock. GetAll hides read errors by returning an empty list, while ReadStore lets them
 * escape so that writers fail instead of overwriting the file. Query walks depth-first from "/"
 * and stops at 2000 matching files.
 */
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class SmartCollectionService
{
    private readonly string _storePath;
    private readonly FileSystemService _fileService;
    private readonly object _lock = new();

    /// <summary>
    /// Writes camel-case names and reads names case-insensitively; every load and save uses these
    /// options.
    /// </summary>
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
        // Created up front so that Save can write without checking for the folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
    }

    public List<SmartCollection> GetAll()
    {
        lock (_lock)
        {
            // Unlike ReadStore, this returns an empty list for a missing, unreadable or malformed
            // file alike.
            if (!File.Exists(_storePath)) return new List<SmartCollection>();
            try
            {
                var json = File.ReadAllText(_storePath);
                return JsonSerializer.Deserialize<List<SmartCollection>>(json, _json) ?? new List<SmartCollection>();
            }
            catch { return new List<SmartCollection>(); }
        }
    }

    /// <summary>
    /// Reads and parses the full store on each call; returns null when no collection has the id.
    /// </summary>
    public SmartCollection? GetById(string id)
        => GetAll().Find(c => c.Id == id);

    public SmartCollection Create(CreateCollectionRequest req)
    {
        // Normalises the request: the name is trimmed; extensions are trimmed and lowercased, and
        // empty ones are dropped; blank text filters become null; sizes of 0 or less become null,
        // meaning no limit.
        var col = new SmartCollection
        {
            Name = req.Name.Trim(),
            Extensions = req.Extensions.Select(e => e.Trim().ToLowerInvariant()).Where(e => e.Length > 0).ToList(),
            PathContains = string.IsNullOrWhiteSpace(req.PathContains) ? null : req.PathContains.Trim(),
            NameContains = string.IsNullOrWhiteSpace(req.NameContains) ? null : req.NameContains.Trim(),
            MinSizeBytes = req.MinSizeBytes > 0 ? req.MinSizeBytes : null,
            MaxSizeBytes = req.MaxSizeBytes > 0 ? req.MaxSizeBytes : null,
        };

        lock (_lock)
        {
            // ReadStore runs under the same lock, so the read-modify-write is
            // one atomic step.
            var all = ReadStore();
            all.Add(col);
            // A write failure throws out of Create, and the new collection is then not in the
            // store.
            Save(all);
        }
        return col;
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            var all = ReadStore();
            var idx = all.FindIndex(c => c.Id == id);
            // An unknown id changes nothing, and the file is not rewritten.
            if (idx < 0) return false;
            all.RemoveAt(idx);
            Save(all);
            return true;
        }
    }

    // Scans file system and returns items matching the collection's filters.
    // Capped at 2000 results to avoid runaway scans on huge drives.
    public List<FileItem> Query(SmartCollection col)
    {
        var results = new List<FileItem>();
        // Runs without the lock, since it never touches the store.
        ScanDirectory("/", col, results);
        return results;
    }

    private void ScanDirectory(string relativePath, SmartCollection col, List<FileItem> results)
    {
        // The cap is checked on entry and again before each item, so the walk stops as soon as it
        // is reached, even partway through a directory.
        if (results.Count >= 2000) return;

        List<FileItem> items;
        // A listing that throws or returns null makes this directory count as empty.
        try { items = _fileService.ListDirectory(relativePath) ?? new(); }
        catch { return; }

        foreach (var item in items)
        {
            if (results.Count >= 2000) return;
            // Directories are only descended into, never added, and there is no depth limit.
            if (item.IsDirectory)
            {
                ScanDirectory(item.RelativePath, col, results);
            }
            else if (Matches(item, col))
            {
                results.Add(item);
            }
        }
    }

    private static bool Matches(FileItem file, SmartCollection col)
    {
        if (col.Extensions.Count > 0)
        {
            // Path.GetExtension keeps the dot, so "Song.MP3" is compared as ".mp3" against the
            // stored extensions.
            var ext = Path.GetExtension(file.Name ?? string.Empty).ToLowerInvariant();
            if (!col.Extensions.Contains(ext)) return false;
        }

        if (!string.IsNullOrWhiteSpace(col.PathContains))
        {
            // With a null RelativePath, the lifted comparison null < 0 is false, so the file
            // passes this filter; the same holds for a null Name below.
            if (file.RelativePath?.IndexOf(col.PathContains, StringComparison.OrdinalIgnoreCase) < 0) return false;
        }

        if (!string.IsNullOrWhiteSpace(col.NameContains))
        {
            if (file.Name?.IndexOf(col.NameContains, StringComparison.OrdinalIgnoreCase) < 0) return false;
        }

        // Both bounds are inclusive: with MinSizeBytes 100, a 100-byte file matches.
        if (col.MinSizeBytes.HasValue && file.Size < col.MinSizeBytes.Value) return false;
        if (col.MaxSizeBytes.HasValue && file.Size > col.MaxSizeBytes.Value) return false;

        return true;
    }

    // Read errors propagate here so a write never replaces a store that could not be read.
    private List<SmartCollection> ReadStore()
    {
        if (!File.Exists(_storePath)) return new List<SmartCollection>();
        var json = File.ReadAllText(_storePath);
        return JsonSerializer.Deserialize<List<SmartCollection>>(json, _json) ?? new List<SmartCollection>();
    }

    private void Save(List<SmartCollection> collections)
    {
        // Rewrites the whole list, and exceptions from writing reach the caller.
        var json = JsonSerializer.Serialize(collections, _json);
        File.WriteAllText(_storePath, json);
    }
}
