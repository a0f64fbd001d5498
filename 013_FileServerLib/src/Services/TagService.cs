/*
 * Keeps tags, ratings, notes and custom fields for paths under a root directory. The data sits in
 * two in-memory dictionaries and is saved in a `.metadata` folder: one `tags.json` list, plus one
 * hash-named `.meta.json` file per path. The constructor creates that folder and loads both
 * stores, writing a set of default tags when `tags.json` is absent. Each mutating method takes the
 * one semaphore, normalizes the path, gets or creates the entry, changes it and rewrites the files
 * before releasing. `FileMetadataWithTags` is the read-side view in which tag ids are replaced by
 * the resolved tag objects.
 */
using FileServerLib.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileServerLib.Services;

/// <summary>
/// Service for managing file tags, comments, and ratings.
/// Stores metadata in a separate JSON file alongside the directory.
/// </summary>
public class TagService
{
    private readonly string _rootDirectory;
    private readonly string _metadataDirectory;
    private readonly string _tagsFile;
    /// <summary>
    /// Keyed by tag Id; names are matched case-insensitively by `CreateOrUpdateTag`, not by this
    /// key.
    /// </summary>
    private Dictionary<string, FileTag> _tags = new();
    /// <summary>
    /// Keyed by the normalized relative path produced by `NormalizePath`, so "\docs\a.txt" and
    /// "docs/a.txt" share one entry.
    /// </summary>
    private Dictionary<string, FileMetadata> _metadata = new();
    /// <summary>
    /// One permit, taken asynchronously by writers and synchronously by `GetFileMetadata` and the
    /// searches; `SemaphoreSlim` is not reentrant, so code holding it must not call another method
    /// that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Set only when `tags.json` exists but failed to load; from then on every `SaveTags` throws,
    /// so tag edits fail for the life of this instance instead of replacing the file.
    /// </summary>
    private bool _tagsUnreadable;
    /// <summary>
    /// The same options serve reading and writing, so the camel-case property names written to disk
    /// are the ones read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public event EventHandler<string>? LogMessage;

    public TagService(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
        _metadataDirectory = Path.Combine(rootDirectory, ".metadata");
        _tagsFile = Path.Combine(_metadataDirectory, "tags.json");
        
        LogMessage?.Invoke(this, $"[TagService] Initializing with root: {rootDirectory}");
        LogMessage?.Invoke(this, $"[TagService] Metadata directory: {_metadataDirectory}");
        
        // Must run before loading, since `LoadMetadata` lists this folder and `CreateDefaultTags`
        // writes `tags.json` into it.
        Directory.CreateDirectory(_metadataDirectory);
        
        LoadTags();
        LoadMetadata();
        
        LogMessage?.Invoke(this, $"[TagService] Initialization complete. Tags: {_tags.Count}, Metadata: {_metadata.Count}");
    }

    #region Tag Management

    public async Task<FileTag> CreateOrUpdateTag(string name, string color, string? description = null, string? createdBy = null)
    {
        await _lock.WaitAsync();
        try
        {
            // A case-insensitive name match turns a create into an update: calling with "work"
            // when a tag named "Work" exists changes that tag's color and description but keeps
            // its Id, its name "Work" and its `CreatedBy`.
            var existingTag = _tags.Values.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            
            if (existingTag != null)
            {
                existingTag.Color = color;
                // Overwritten even when the argument is null, so updating without a description
                // clears the old one.
                existingTag.Description = description;
                LogMessage?.Invoke(this, $"Updated tag: {name}");
            }
            else
            {
                existingTag = new FileTag
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Color = color,
                    Description = description,
                    CreatedBy = createdBy,
                    CreatedAt = DateTime.UtcNow
                };
                _tags[existingTag.Id] = existingTag;
                LogMessage?.Invoke(this, $"Created tag: {name}");
            }

            // Saved inside the lock, so the file on disk follows the dictionary in the same order
            // as the edits.
            await SaveTags();
            return existingTag;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> DeleteTag(string tagId)
    {
        await _lock.WaitAsync();
        try
        {
            // An unknown id returns false without touching any file.
            if (!_tags.Remove(tagId))
                return false;

            // Remove tag from all files
            foreach (var metadata in _metadata.Values)
            {
                // Every file entry is stripped of the id before both stores are saved, so no
                // metadata keeps pointing at a deleted tag.
                metadata.TagIds.Remove(tagId);
            }

            await SaveTags();
            await SaveMetadata();
            
            LogMessage?.Invoke(this, $"Deleted tag: {tagId}");
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public List<FileTag> GetAllTags()
    {
        // Sorted by `Name` with the default comparer on each call; the result is a new list, so
        // callers can change it freely.
        return _tags.Values.OrderBy(t => t.Name).ToList();
    }

    public FileTag? GetTag(string tagId)
    {
        _tags.TryGetValue(tagId, out var tag);
        return tag;
    }

    #endregion

    #region File Tagging

    public async Task<FileMetadata> AddTagsToFile(string relativePath, List<string> tagIds, string? modifiedBy = null)
    {
        await _lock.WaitAsync();
        try
        {
            // Creates the entry when the path has none, so tagging a path for the first time needs
            // no separate step.
            var metadata = GetOrCreateMetadata(relativePath);
            
            foreach (var tagId in tagIds)
            {
                // Ids with no matching tag are skipped silently, and already-present ids are not
                // added twice; the log below counts the ids requested, not the ids actually added.
                if (_tags.ContainsKey(tagId) && !metadata.TagIds.Contains(tagId))
                {
                    metadata.TagIds.Add(tagId);
                }
            }
            
            // The timestamp and editor are set even when every id was skipped.
            metadata.LastModified = DateTime.UtcNow;
            metadata.ModifiedBy = modifiedBy;
            
            await SaveMetadata();
            
            LogMessage?.Invoke(this, $"Added {tagIds.Count} tags to: {relativePath}");
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<FileMetadata> RemoveTagsFromFile(string relativePath, List<string> tagIds)
    {
        await _lock.WaitAsync();
        try
        {
            // An untracked path also gets an entry here, so removing tags from it still creates
            // and saves an empty metadata file.
            var metadata = GetOrCreateMetadata(relativePath);
            
            foreach (var tagId in tagIds)
            {
                metadata.TagIds.Remove(tagId);
            }
            
            metadata.LastModified = DateTime.UtcNow;
            
            await SaveMetadata();
            
            LogMessage?.Invoke(this, $"Removed {tagIds.Count} tags from: {relativePath}");
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<FileMetadata> SetFileRating(string relativePath, int rating, string? modifiedBy = null)
    {
        // Checked before the lock is taken, so an out-of-range value such as 6 or -1 throws
        // without creating an entry.
        if (rating < 0 || rating > 5)
            throw new ArgumentException("Rating must be between 0 and 5");

        await _lock.WaitAsync();
        try
        {
            var metadata = GetOrCreateMetadata(relativePath);
            metadata.Rating = rating;
            metadata.LastModified = DateTime.UtcNow;
            metadata.ModifiedBy = modifiedBy;
            
            await SaveMetadata();
            
            LogMessage?.Invoke(this, $"Set rating {rating} for: {relativePath}");
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<FileMetadata> SetFileNotes(string relativePath, string? notes, string? modifiedBy = null)
    {
        await _lock.WaitAsync();
        try
        {
            var metadata = GetOrCreateMetadata(relativePath);
            metadata.Notes = notes;
            metadata.LastModified = DateTime.UtcNow;
            metadata.ModifiedBy = modifiedBy;
            
            await SaveMetadata();
            
            LogMessage?.Invoke(this, $"Updated notes for: {relativePath}");
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<FileMetadata> SetFileCustomFields(string relativePath, IDictionary<string, string?> customFields, string? modifiedBy = null)
    {
        ArgumentNullException.ThrowIfNull(customFields);

        await _lock.WaitAsync();
        try
        {
            var metadata = GetOrCreateMetadata(relativePath);

            foreach (var field in customFields)
            {
                // Blank keys are ignored; keys are otherwise stored exactly as given, untrimmed.
                if (string.IsNullOrWhiteSpace(field.Key))
                {
                    continue;
                }

                // A null or blank value deletes the field, while other values are trimmed:
                // {"status": "  done "} stores "done", and {"status": ""} removes "status".
                if (string.IsNullOrWhiteSpace(field.Value))
                {
                    metadata.CustomFields.Remove(field.Key);
                }
                else
                {
                    metadata.CustomFields[field.Key] = field.Value.Trim();
                }
            }

            metadata.LastModified = DateTime.UtcNow;
            metadata.ModifiedBy = modifiedBy;

            await SaveMetadata();

            LogMessage?.Invoke(this, $"Updated {customFields.Count} custom fields for: {relativePath}");
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads under the lock, so a lookup never meets a writer halfway through changing the
    /// dictionary.
    /// </summary>
    public FileMetadata? GetFileMetadata(string relativePath)
    {
        var normalized = NormalizePath(relativePath);
        _lock.Wait();
        try
        {
            // The lookup uses the normalized key, so encoded or backslash forms of a stored path
            // still find it.
            var found = _metadata.TryGetValue(normalized, out var metadata);
        
            // Debug logging
            if (!found && _metadata.Count > 0)
            {
                LogMessage?.Invoke(this, $"[TagService] GetFileMetadata: '{relativePath}' -> normalized: '{normalized}' NOT FOUND");
                // Show what keys exist for debugging
                LogMessage?.Invoke(this, $"[TagService] Available paths: {string.Join(", ", _metadata.Keys.Take(10))}");
            }
            else if (found && metadata != null)
            {
                if (metadata.TagIds?.Count > 0)
                {
                    LogMessage?.Invoke(this, $"[TagService] GetFileMetadata: '{normalized}' FOUND with {metadata.TagIds.Count} tags");
                }
            }
        
            return metadata;
        }
        finally
        {
            _lock.Release();
        }
    }

    public FileMetadataWithTags? GetFileMetadataWithTags(string relativePath)
    {
        var metadata = GetFileMetadata(relativePath);
        if (metadata == null)
            return null;

        // Ids whose tag no longer exists resolve to null and are dropped, so Tags can be shorter
        // than `TagIds`.
        var tags = metadata.TagIds
            .Select(id => _tags.GetValueOrDefault(id))
            .Where(t => t != null)
            .Cast<FileTag>()
            .ToList();

        return new FileMetadataWithTags
        {
            Path = metadata.Path,
            Tags = tags,
            Rating = metadata.Rating,
            Notes = metadata.Notes,
            CustomFields = metadata.CustomFields,
            LastModified = metadata.LastModified,
            ModifiedBy = metadata.ModifiedBy
        };
    }

    #endregion

    #region Search by Tags/Rating

    public List<TagSearchResult> SearchByTags(List<string> tagIds, bool matchAll = false)
    {
        var results = new List<TagSearchResult>();

        _lock.Wait();
        try
        {
            foreach (var kvp in _metadata)
            {
                var metadata = kvp.Value;
            
                // With an empty `tagIds`, `matchAll` true matches every entry (`All` over nothing
                // is true) and false matches none.
                bool matches = matchAll 
                    ? tagIds.All(id => metadata.TagIds.Contains(id))
                    : tagIds.Any(id => metadata.TagIds.Contains(id));

                if (matches)
                {
                    var fullPath = Path.Combine(_rootDirectory, metadata.Path);
                    // Entries whose path no longer exists under the root are left out of the
                    // results but stay in the stores.
                    if (File.Exists(fullPath) || Directory.Exists(fullPath))
                    {
                        // For a directory, `FileInfo.Exists` is false, so directory results get
                        // `Size` 0 and `Modified` `DateTime.MinValue`.
                        var info = new FileInfo(fullPath);
                        results.Add(new TagSearchResult
                        {
                            Path = metadata.Path,
                            Name = Path.GetFileName(metadata.Path),
                            IsDirectory = Directory.Exists(fullPath),
                            Size = info.Exists ? info.Length : 0,
                            Modified = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue,
                            Tags = metadata.TagIds
                                .Select(id => _tags.GetValueOrDefault(id))
                                .Where(t => t != null)
                                .Cast<FileTag>()
                                .ToList(),
                            Rating = metadata.Rating,
                            Notes = metadata.Notes
                        });
                    }
                }
            }
        }
        finally
        {
            _lock.Release();
        }

        return results;
    }

    public List<TagSearchResult> SearchByRating(int minRating)
    {
        var results = new List<TagSearchResult>();

        _lock.Wait();
        try
        {
            // Entries are kept when their rating is at least `minRating`; with a value of 0, every
            // entry rated 0 or higher passes.
            foreach (var metadata in _metadata.Where(m => m.Value.Rating >= minRating))
            {
                var m = metadata.Value;
                var fullPath = Path.Combine(_rootDirectory, m.Path);
                if (File.Exists(fullPath) || Directory.Exists(fullPath))
                {
                    var info = new FileInfo(fullPath);
                    results.Add(new TagSearchResult
                    {
                        Path = m.Path,
                        Name = Path.GetFileName(m.Path),
                        IsDirectory = Directory.Exists(fullPath),
                        Size = info.Exists ? info.Length : 0,
                        Modified = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue,
                        Tags = m.TagIds
                            .Select(id => _tags.GetValueOrDefault(id))
                            .Where(t => t != null)
                            .Cast<FileTag>()
                            .ToList(),
                        Rating = m.Rating,
                        Notes = m.Notes
                    });
                }
            }
        }
        finally
        {
            _lock.Release();
        }

        // `OrderByDescending` is a stable sort, so entries with equal ratings keep the order in
        // which the dictionary yielded them.
        return results.OrderByDescending(r => r.Rating).ToList();
    }

    #endregion

    #region Storage

    private void LoadTags()
    {
        try
        {
            // A missing file means first use, so defaults are created; a present file is loaded as
            // it is.
            if (File.Exists(_tagsFile))
            {
                var json = File.ReadAllText(_tagsFile);
                var tagsList = JsonSerializer.Deserialize<List<FileTag>>(json, JsonOptions);
                
                // A file holding JSON null leaves the dictionary empty without setting
                // `_tagsUnreadable`.
                if (tagsList != null)
                {
                    // Two tags with the same Id make `ToDictionary` throw, which lands in the
                    // catch below like any other read failure.
                    _tags = tagsList.ToDictionary(t => t.Id, t => t);
                    LogMessage?.Invoke(this, $"Loaded {_tags.Count} tags");
                }
            }
            else
            {
                CreateDefaultTags();
            }
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error loading tags: {ex.Message}");
            _tags = new Dictionary<string, FileTag>();
            // An existing tags.json that could not be read is never written over from this empty set.
            _tagsUnreadable = File.Exists(_tagsFile);
        }
    }

    private async Task SaveTags()
    {
        try
        {
            if (_tagsUnreadable)
                throw new InvalidOperationException("tags.json could not be read at startup and is left as it is");
            // The whole list is rewritten on each save; there is no per-tag file.
            var json = JsonSerializer.Serialize(_tags.Values.ToList(), JsonOptions);
            await File.WriteAllTextAsync(_tagsFile, json);
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error saving tags: {ex.Message}");
            throw;
        }
    }

    private void LoadMetadata()
    {
        try
        {
            // Only names ending in ".meta.json" are read, so `tags.json` in the same folder is not
            // picked up here.
            var metadataFiles = Directory.GetFiles(_metadataDirectory, "*.meta.json");
            LogMessage?.Invoke(this, $"[TagService] Found {metadataFiles.Length} metadata files in {_metadataDirectory}");
            
            foreach (var file in metadataFiles)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    // The path comes from the JSON body, not the file name; the hash name is only
                    // used when writing.
                    var meta = JsonSerializer.Deserialize<FileMetadata>(json, JsonOptions);
                    if (meta != null)
                    {
                        var normalizedPath = NormalizePath(meta.Path);
                        // If two files normalize to the same path, the one read later replaces the
                        // earlier in memory.
                        _metadata[normalizedPath] = meta;
                        LogMessage?.Invoke(this, $"[TagService] Loaded metadata for: '{normalizedPath}' (tags: {meta.TagIds.Count}, rating: {meta.Rating})");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke(this, $"[TagService] Error loading {file}: {ex.Message}");
                }
            }
            
            LogMessage?.Invoke(this, $"[TagService] Total metadata loaded: {_metadata.Count}");
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error loading metadata: {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites every metadata entry, not just the one that changed, so the cost of each edit grows
    /// with the number of tagged files. Like SaveTags, errors are logged and rethrown, so a failed
    /// write reaches the caller, though the in-memory state is already ahead of the disk.
    /// </summary>
    private async Task SaveMetadata()
    {
        try
        {
            foreach (var kvp in _metadata)
            {
                // The file name is derived from the entry's stored `Path`, which
                // `GetOrCreateMetadata` sets to the normalized form.
                var fileName = GetMetadataFileName(kvp.Value.Path);
                var filePath = Path.Combine(_metadataDirectory, fileName);
                var json = JsonSerializer.Serialize(kvp.Value, JsonOptions);
                await File.WriteAllTextAsync(filePath, json);
            }
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error saving metadata: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Callers must hold `_lock`, because this method may add to `_metadata`.
    /// </summary>
    private FileMetadata GetOrCreateMetadata(string relativePath)
    {
        var normalizedPath = NormalizePath(relativePath);
        
        if (!_metadata.TryGetValue(normalizedPath, out var metadata))
        {
            // A new entry starts with its `Path` already normalized, so the saved `Path` and the
            // dictionary key agree.
            metadata = new FileMetadata { Path = normalizedPath, LastModified = DateTime.UtcNow };
            _metadata[normalizedPath] = metadata;
        }
        
        return metadata;
    }

    private void CreateDefaultTags()
    {
        var defaultTags = new[]
        {
            new FileTag { Id = "important", Name = "Important", Color = "#FF5733", Description = "Important files" },
            new FileTag { Id = "work", Name = "Work", Color = "#3498DB", Description = "Work related" },
            new FileTag { Id = "personal", Name = "Personal", Color = "#9B59B6", Description = "Personal files" },
            new FileTag { Id = "todo", Name = "To Do", Color = "#F39C12", Description = "Action required" },
            new FileTag { Id = "archive", Name = "Archive", Color = "#95A5A6", Description = "Archived files" },
            new FileTag { Id = "favorite", Name = "Favorite", Color = "#E74C3C", Description = "Favorite files" }
        };

        foreach (var tag in defaultTags)
        {
            // These fixed Ids are readable words rather than GUIDs, unlike the Ids that
            // `CreateOrUpdateTag` creates.
            _tags[tag.Id] = tag;
        }

        // Called from the constructor through `LoadTags`, so it blocks until the defaults are on
        // disk; a failure here surfaces in `LoadTags`' catch.
        SaveTags().Wait();
        LogMessage?.Invoke(this, "Created default tags");
    }

    private string NormalizePath(string path)
    {
        // URL decode first to handle double-encoded paths
        try
        {
            // Decodes one level of percent-encoding: "docs%2Fa%20b.txt" becomes "docs/a b.txt". A
            // malformed escape makes it throw, and the path is then kept undecoded.
            path = System.Uri.UnescapeDataString(path);
        }
        catch { }
        
        // Backslashes become slashes and leading slashes are dropped: "%5Cdocs%5Ca.txt" decodes to
        // "\docs\a.txt" and ends as "docs/a.txt".
        return path.Replace('\\', '/').TrimStart('/');
    }

    private string GetMetadataFileName(string relativePath)
    {
        // Use MD5 hash of the full path for a simple, direct mapping
        var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(relativePath));
        // `Convert.ToHexString` returns uppercase hex, so each of the 16 hash bytes gives two
        // characters and every name is 32 characters plus ".meta.json".
        var hashString = Convert.ToHexString(hash);
        return $"{hashString}.meta.json";
    }

    #endregion
}

/// <summary>
/// Returned by `GetFileMetadataWithTags`, where each tag id is replaced by its `FileTag` and
/// missing tags are left out.
/// </summary>
public class FileMetadataWithTags
{
    public string Path { get; set; } = string.Empty;
    public List<FileTag> Tags { get; set; } = new();
    public int Rating { get; set; }
    public string? Notes { get; set; }
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public DateTime LastModified { get; set; }
    public string? ModifiedBy { get; set; }
}
