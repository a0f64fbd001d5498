/*
 * Keeps a history of text contents for each relative path, newest first, in an in-memory
 * dictionary backed by one JSON file per version under the .versions folder of the configured
 * root, and builds line diffs between versions or against live content. SaveVersion and
 * GetVersions load a path's history from disk the first time it is asked for, and both the cache
 * and the disk read cap it at the same number of versions. GenerateDiff and CompareWithCurrent
 * choose the two sides. GenerateDiffInternal then either emits a single all-added or all-deleted
 * hunk, or runs ComputeLCS, whose list of changes per line ComputeDiff groups into hunks with
 * leading context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services
{
    /// <summary>
    /// Service for tracking file versions and providing diff functionality
    /// </summary>
    public class VersionService
    {
        /// <summary>
        /// Supplies RootDirectory, under which every version file lives in the .versions subfolder.
        /// </summary>
        private readonly FileServerConfig _config;
        /// <summary>
        /// Cache from relative path, used exactly as given with no normalization, to that path's
        /// versions, newest first.
        /// </summary>
        private readonly Dictionary<string, List<FileVersion>> _versions = new();
        /// <summary>
        /// Cap applied when saving and when loading; with 0, a save still writes its JSON file but
        /// leaves the in-memory list empty.
        /// </summary>
        private readonly int _maxVersionsPerFile;
        
        /// <summary>
        /// The .versions folder is created right away, so a root that can't be written to makes the
        /// constructor throw; by default ten versions are kept per path.
        /// </summary>
        public VersionService(FileServerConfig config, int maxVersionsPerFile = 10)
        {
            _config = config;
            _maxVersionsPerFile = maxVersionsPerFile;
            InitializeVersionStorage();
        }
        
        private void InitializeVersionStorage()
        {
            var versionDir = Path.Combine(_config.RootDirectory, ".versions");
            if (!Directory.Exists(versionDir))
            {
                Directory.CreateDirectory(versionDir);
            }
        }
        
        /// <summary>
        /// Save a new version of a file
        /// </summary>
        public FileVersion SaveVersion(string relativePath, string content, string? userName = null, string? comment = null)
        {
            // A null content is stored as an empty string, so the version has Size 0 and later
            // diffs treat it as one empty line.
            var normalizedContent = content ?? string.Empty;
            
            // Size counts UTF-8 bytes, not characters: "héllo" gives 6. CreatedAt is local time.
            var version = new FileVersion
            {
                FilePath = relativePath,
                Content = normalizedContent,
                CreatedAt = DateTime.Now,
                CreatedBy = userName,
                Size = Encoding.UTF8.GetByteCount(normalizedContent),
                Comment = comment
            };
            
            // A path first seen here loads its persisted versions from disk first, and starts a
            // fresh list only if none are found.
            if (!_versions.ContainsKey(relativePath))
            {
                LoadVersionsFromDisk(relativePath);
            }
            if (!_versions.ContainsKey(relativePath))
            {
                _versions[relativePath] = new List<FileVersion>();
            }
            
            // Inserting at the front keeps the list newest first, which GenerateDiff and
            // CompareWithCurrent rely on when they take index 0 as the latest version.
            _versions[relativePath].Insert(0, version);
            
            // Trim old versions
            if (_versions[relativePath].Count > _maxVersionsPerFile)
            {
                // Take keeps the front, so the oldest go: with a cap of 10, an eleventh save drops
                // the oldest of the eleven. Only the in-memory list shrinks; the dropped version's
                // file stays on disk, and LoadVersionsFromDisk applies the same cap when reading.
                _versions[relativePath] = _versions[relativePath].Take(_maxVersionsPerFile).ToList();
            }
            
            // Persist to disk
            PersistVersion(version);
            
            // Reaching here means the JSON write succeeded, since PersistVersion rethrows any
            // failure; the cache insert and trim have already happened before that write.
            return version;
        }
        
        /// <summary>
        /// Get all versions of a file
        /// </summary>
        public List<FileVersion> GetVersions(string relativePath)
        {
            // Returns the cached list itself, so a caller that changes it changes what later calls
            // see.
            if (_versions.TryGetValue(relativePath, out var versions))
            {
                return versions;
            }
            
            // Try to load from disk
            LoadVersionsFromDisk(relativePath);
            
            // When disk has nothing for the path, no entry is cached, so the next call scans the
            // folder again, and each such call returns a new empty list.
            return _versions.TryGetValue(relativePath, out versions) ? versions : new List<FileVersion>();
        }
        
        /// <summary>
        /// Get a specific version
        /// </summary>
        public FileVersion? GetVersion(string relativePath, string versionId)
        {
            // Returns null when the path has no versions or the Id is not among them.
            var versions = GetVersions(relativePath);
            return versions.FirstOrDefault(v => v.Id == versionId);
        }
        
        /// <summary>
        /// Generate a diff between two versions
        /// </summary>
        public FileDiff GenerateDiff(string relativePath, string? oldVersionId = null, string? newVersionId = null)
        {
            // With no ids, the newest version is diffed against the one before it; with only an
            // old id, that version is diffed against the newest. An id that isn't found leaves its
            // side null, so an unknown old id shows every line of the new side as added, and two
            // null sides give a diff with no hunks.
            var versions = GetVersions(relativePath);
            
            FileVersion? oldVersion = null;
            FileVersion? newVersion = null;
            
            if (oldVersionId != null)
            {
                oldVersion = versions.FirstOrDefault(v => v.Id == oldVersionId);
            }
            
            if (newVersionId != null)
            {
                newVersion = versions.FirstOrDefault(v => v.Id == newVersionId);
            }
            else if (versions.Count > 0)
            {
                newVersion = versions[0]; // Latest version
            }
            
            // If no old version was requested, compare with the previous version
            if (oldVersionId == null && newVersion != null)
            {
                // The old side is the version saved just before the new side. If none exists the
                // old side stays null and the diff shows every line as added.
                var newIndex = versions.IndexOf(newVersion);
                // Guards the oldest entry: with three versions and the new side at index 2 there
                // is nothing older.
                if (newIndex >= 0 && newIndex + 1 < versions.Count)
                {
                    oldVersion = versions[newIndex + 1]; // Previous version
                }
            }
            
            return GenerateDiffInternal(relativePath, oldVersion, newVersion);
        }
        
        /// <summary>
        /// Generate diff between a version and current file content
        /// </summary>
        public FileDiff CompareWithCurrent(string relativePath, string currentContent, string? versionId = null)
        {
            // With no versionId the newest stored version is the old side; an unknown versionId or
            // an empty history leaves it null, so the current content appears entirely as
            // additions.
            var versions = GetVersions(relativePath);
            FileVersion? oldVersion = null;
            
            if (versionId != null)
            {
                oldVersion = versions.FirstOrDefault(v => v.Id == versionId);
            }
            else if (versions.Count > 0)
            {
                oldVersion = versions[0];
            }
            
            // The live content is wrapped in a throwaway FileVersion that is neither cached nor
            // persisted; unlike SaveVersion it is used as given, so a null currentContent makes
            // GetByteCount throw.
            var currentVersion = new FileVersion
            {
                FilePath = relativePath,
                Content = currentContent,
                CreatedAt = DateTime.Now,
                Size = Encoding.UTF8.GetByteCount(currentContent)
            };
            
            return GenerateDiffInternal(relativePath, oldVersion, currentVersion);
        }
        
        /// <summary>
        /// Lines are split on '\n' only, so a trailing newline yields an extra empty line and '\r'
        /// stays in each line's content: "a\nb\n" counts as three lines, and empty content as one.
        /// </summary>
        private FileDiff GenerateDiffInternal(string relativePath, FileVersion? oldVersion, FileVersion? newVersion)
        {
            var diff = new FileDiff
            {
                FilePath = relativePath,
                OldVersion = oldVersion,
                NewVersion = newVersion
            };
            
            // When both sides are null, neither branch below runs and the diff returns with no
            // hunks and zero stats.
            if (oldVersion == null || newVersion == null)
            {
                // One version is empty - full add or delete
                if (newVersion != null)
                {
                    var lines = newVersion.Content.Split('\n');
                    // OldStart 0 with OldLines 0 marks an absent old side, following the
                    // unified-diff header convention; new lines are numbered from 1.
                    var hunk = new DiffHunk
                    {
                        OldStart = 0,
                        OldLines = 0,
                        NewStart = 1,
                        NewLines = lines.Length
                    };
                    
                    for (int i = 0; i < lines.Length; i++)
                    {
                        hunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Addition,
                            NewLineNumber = i + 1,
                            Content = lines[i]
                        });
                    }
                    
                    diff.Hunks.Add(hunk);
                    diff.Stats.Additions = lines.Length;
                }
                else if (oldVersion != null)
                {
                    var lines = oldVersion.Content.Split('\n');
                    var hunk = new DiffHunk
                    {
                        OldStart = 1,
                        OldLines = lines.Length,
                        NewStart = 0,
                        NewLines = 0
                    };
                    
                    for (int i = 0; i < lines.Length; i++)
                    {
                        hunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Deletion,
                            OldLineNumber = i + 1,
                            Content = lines[i]
                        });
                    }
                    
                    diff.Hunks.Add(hunk);
                    diff.Stats.Deletions = lines.Length;
                }
                
                return diff;
            }
            
            // Perform line-by-line diff
            var oldLines = oldVersion.Content.Split('\n');
            var newLines = newVersion.Content.Split('\n');
            
            var hunks = ComputeDiff(oldLines, newLines);
            diff.Hunks = hunks;
            
            // Stats count only addition and deletion lines inside hunks; context lines add
            // nothing.
            foreach (var hunk in hunks)
            {
                foreach (var line in hunk.Lines)
                {
                    if (line.Type == DiffLineType.Addition)
                        diff.Stats.Additions++;
                    else if (line.Type == DiffLineType.Deletion)
                        diff.Stats.Deletions++;
                }
            }
            
            return diff;
        }
        
        /// <summary>
        /// Simple line-based diff algorithm
        /// </summary>
        private List<DiffHunk> ComputeDiff(string[] oldLines, string[] newLines)
        {
            // ComputeLCS entries carry only a Type. This method walks them in order, with oldIndex
            // and newIndex as cursors into the two arrays that supply line numbers and content:
            // context consumes a line from each side, a deletion one old line, an addition one new
            // line.
            var hunks = new List<DiffHunk>();
            
            // Use a simple LCS-based diff
            var diffLines = ComputeLCS(oldLines, newLines);
            
            // Group into hunks with context
            int oldIndex = 0;
            int newIndex = 0;
            DiffHunk? currentHunk = null;
            
            // Adds the open hunk only if it holds lines, then clears it, so the next change opens
            // a fresh hunk with its own leading context.
            void FlushHunk()
            {
                if (currentHunk != null && currentHunk.Lines.Count > 0)
                {
                    hunks.Add(currentHunk);
                    currentHunk = null;
                }
            }
            
            int contextLines = 3;
            
            foreach (var line in diffLines)
            {
                // A hunk opens on a change while none is open. With both cursors at 5, OldStart =
                // max(0, 2) + 1 = 3 and context covers old indexes 2 to 4; with cursors at 1, the
                // start is 1 with one context line.
                if (line.Type != DiffLineType.Context && currentHunk == null)
                {
                    // Start a new hunk
                    currentHunk = new DiffHunk
                    {
                        OldStart = Math.Max(0, oldIndex - contextLines) + 1,
                        NewStart = Math.Max(0, newIndex - contextLines) + 1
                    };
                    
                    // Add context before
                    for (int i = Math.Max(0, oldIndex - contextLines); i < oldIndex; i++)
                    {
                        currentHunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Context,
                            OldLineNumber = i + 1,
                            NewLineNumber = newIndex - (oldIndex - i) + 1,
                            Content = oldLines[i]
                        });
                    }
                }
                
                if (line.Type == DiffLineType.Addition)
                {
                    // Additions carry only a new-side number and deletions only an old-side
                    // number; the other stays unset.
                    currentHunk?.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Addition,
                        NewLineNumber = newIndex + 1,
                        Content = newLines[newIndex]
                    });
                    newIndex++;
                }
                else if (line.Type == DiffLineType.Deletion)
                {
                    currentHunk?.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Deletion,
                        OldLineNumber = oldIndex + 1,
                        Content = oldLines[oldIndex]
                    });
                    oldIndex++;
                }
                else // Context
                {
                    // Unchanged lines outside a hunk only move the cursors; they can reappear only
                    // as leading context of the next hunk.
                    if (currentHunk != null)
                    {
                        currentHunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Context,
                            OldLineNumber = oldIndex + 1,
                            NewLineNumber = newIndex + 1,
                            Content = oldLines[oldIndex]
                        });
                        
                        // End the hunk after more than twice contextLines unchanged lines
                        var recentChanges = currentHunk.Lines.AsEnumerable().Reverse().TakeWhile(l => l.Type == DiffLineType.Context).Count();
                        if (recentChanges > contextLines * 2)
                        {
                            // The old side counts context and deletions, the new side context and
                            // additions: 3 context, 1 deletion, 2 additions and 7 context give
                            // OldLines 11 and NewLines 12.
                            currentHunk.OldLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Addition);
                            currentHunk.NewLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Deletion);
                            FlushHunk();
                        }
                    }
                    // Both cursors advance on every context entry, whether or not a hunk is open,
                    // to stay aligned with the arrays.
                    oldIndex++;
                    newIndex++;
                }
            }
            
            // Flush final hunk
            if (currentHunk != null)
            {
                // Add trailing context
                for (int i = 0; i < contextLines && oldIndex < oldLines.Length; i++)
                {
                    currentHunk.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Context,
                        OldLineNumber = oldIndex + 1,
                        NewLineNumber = newIndex + 1,
                        Content = oldLines[oldIndex]
                    });
                    oldIndex++;
                    newIndex++;
                }
                
                // A hunk still open when the loop ends gets its counts here; these two lines and
                // the check above are the only places that set them.
                currentHunk.OldLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Addition);
                currentHunk.NewLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Deletion);
                FlushHunk();
            }
            
            return hunks;
        }
        
        /// <summary>
        /// Compute LCS-based diff
        /// </summary>
        private List<DiffLine> ComputeLCS(string[] oldLines, string[] newLines)
        {
            // dp[i, j] holds the longest common subsequence length of the first i old lines and
            // first j new lines, so the table takes (m + 1) × (n + 1) ints: two files of 1,000
            // lines need about a million entries, roughly 4 MB.
            int m = oldLines.Length;
            int n = newLines.Length;
            
            // DP table for LCS length
            var dp = new int[m + 1, n + 1];
            
            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    // Lines compare by exact string equality, so a change in whitespace or a
                    // trailing '\r' makes a line different.
                    if (oldLines[i - 1] == newLines[j - 1])
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                    else
                        dp[i, j] = Math.Max(dp[i - 1, j], dp[i, j - 1]);
                }
            }
            
            // Backtrack to build diff
            var result = new List<DiffLine>();
            int oi = m, oj = n;
            
            // Walking back from the bottom-right corner and inserting at the front yields entries
            // in file order. Equal lines become context; otherwise ties favour an addition, which,
            // emitted first while walking backwards, puts deletions ahead of additions. Old a,b
            // and new a,c give Context, Deletion, Addition.
            while (oi > 0 || oj > 0)
            {
                if (oi > 0 && oj > 0 && oldLines[oi - 1] == newLines[oj - 1])
                {
                    result.Insert(0, new DiffLine { Type = DiffLineType.Context });
                    oi--;
                    oj--;
                }
                else if (oj > 0 && (oi == 0 || dp[oi, oj - 1] >= dp[oi - 1, oj]))
                {
                    result.Insert(0, new DiffLine { Type = DiffLineType.Addition });
                    oj--;
                }
                else if (oi > 0)
                {
                    result.Insert(0, new DiffLine { Type = DiffLineType.Deletion });
                    oi--;
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Persist a version to disk
        /// </summary>
        private void PersistVersion(FileVersion version)
        {
            try
            {
                // Checked again so that a .versions folder removed after construction is recreated
                // before the write.
                var versionDir = Path.Combine(_config.RootDirectory, ".versions");
                if (!Directory.Exists(versionDir))
                {
                    Directory.CreateDirectory(versionDir);
                }
                
                // One file per version, named from the sanitized path, an underscore and the
                // version Id; LoadVersionsFromDisk and DeleteVersions find them with the matching
                // "<name>_*.json" pattern. WriteAllText replaces a file of the same name.
                var fileName = SanitizeFileName(version.FilePath) + "_" + version.Id + ".json";
                var filePath = Path.Combine(versionDir, fileName);
                
                var json = JsonSerializer.Serialize(version);
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
                // The caller is told, so a version without a record on disk is not reported as saved.
                throw;
            }
        }
        
        /// <summary>
        /// Load versions from disk
        /// </summary>
        private void LoadVersionsFromDisk(string relativePath)
        {
            // Any failure in this block, such as GetFiles throwing, leaves the cache unchanged, so
            // callers see no versions for the path.
            try
            {
                var versionDir = Path.Combine(_config.RootDirectory, ".versions");
                if (!Directory.Exists(versionDir))
                    return;
                
                var fileName = SanitizeFileName(relativePath);
                var searchPattern = fileName + "_*.json";
                
                // Ordered newest first by file creation time rather than by the stored CreatedAt;
                // only the first _maxVersionsPerFile files are read, so older files never enter
                // the cache.
                var files = Directory.GetFiles(versionDir, searchPattern)
                    .OrderByDescending(f => File.GetCreationTime(f))
                    .Take(_maxVersionsPerFile);
                
                var versions = new List<FileVersion>();
                foreach (var file in files)
                {
                    // A file that can't be read or parsed is skipped, yet it still used up one of
                    // the capped slots.
                    try
                    {
                        var json = File.ReadAllText(file);
                        var version = JsonSerializer.Deserialize<FileVersion>(json);
                        if (version != null)
                        {
                            versions.Add(version);
                        }
                    }
                    catch
                    {
                        // Skip corrupted version files
                    }
                }
                
                // Only a non-empty result replaces the cache entry, so failed or empty loads leave
                // nothing cached.
                if (versions.Count > 0)
                {
                    _versions[relativePath] = versions;
                }
            }
            catch
            {
                // Ignore load errors
            }
        }
        
        /// <summary>
        /// Sanitize file name for storage
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            // Splits on every character the platform forbids in file names, drops empty pieces and
            // joins with underscores, then replaces any slashes left. "docs//notes.txt" becomes
            // "docs_notes.txt", since '/' is always forbidden and the empty piece between the
            // slashes is dropped.
            var invalidChars = Path.GetInvalidFileNameChars();
            return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries))
                .Replace("/", "_")
                .Replace("\\", "_");
        }
        
        /// <summary>
        /// Delete all versions of a file
        /// </summary>
        public void DeleteVersions(string relativePath)
        {
            // The cache entry goes first, so even if deleting files fails, the next read reloads
            // from whatever files remain.
            _versions.Remove(relativePath);
            
            try
            {
                var versionDir = Path.Combine(_config.RootDirectory, ".versions");
                var fileName = SanitizeFileName(relativePath);
                var searchPattern = fileName + "_*.json";
                
                // A missing .versions folder makes GetFiles throw, and that, like any failed
                // delete, ends the loop silently; files already deleted stay deleted.
                foreach (var file in Directory.GetFiles(versionDir, searchPattern))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }
}
