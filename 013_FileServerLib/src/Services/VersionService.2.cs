using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using FileServerLib.Models;

namespace FileServerLib.Services
{
    /// <summary>
    /// Stores a bounded number of versions of every file and diffs them.
    ///
    /// Texts of at least <see cref="InlineMaxBytes"/> bytes may be content-addressed
    /// (SHA-256): versions with the same text share a single compressed copy on
    /// disk. Smaller texts are kept inside their version record.
    ///
    /// Copies that become unreferenced because their version rolls out of the
    /// retention window are removed a little later, in a sweep that holds the
    /// store's lock while deleting.
    /// </summary>
    public class VersionService : IDisposable
    {
        public event EventHandler<string>? LogMessage;

        private const int MaxDiffLines = 200000;
        private const long MaxDiffCells = 4_000_000;
        /// <summary>
        /// Matches the default case sensitivity of file systems on Windows and macOS, so two
        /// spellings of one path share a history there.
        /// </summary>
        private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>Cached version histories are bounded; the path loaded first is dropped first.</summary>
        private const int MaxCachedPaths = 256;

        private readonly FileServerConfig _config;
        private readonly int _maxVersionsPerFile;
        /// <summary>
        /// Keyed by canonical paths under PathComparison.
        /// </summary>
        private readonly Dictionary<string, List<FileVersion>> _versions = new Dictionary<string, List<FileVersion>>(StringComparer.FromComparison(PathComparison));
        private readonly Queue<string> _cacheOrder = new Queue<string>();
        private readonly object _gate = new object();

        /// <summary>Texts smaller than this are kept inside the version record.</summary>
        private const int InlineMaxBytes = 1024;

        /// <summary>Recently read copies are cached, bounded by count and by size.</summary>
        private const int MaxCachedBlobTexts = 8;
        private const long MaxCachedBlobChars = 8 * 1024 * 1024;

        private readonly object _blobGate = new object();
        private readonly Dictionary<string, string> _blobTexts = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Queue<string> _blobTextOrder = new Queue<string>();
        private long _blobTextChars;

        private readonly System.Threading.Timer _sweepTimer;
        private int _sweepRunning;
        private bool _disposed;

        public VersionService(FileServerConfig config, int maxVersionsPerFile = 10)
        {
            _config = config;
            // Zero or negative limits become 1, so the version just saved is always kept.
            _maxVersionsPerFile = Math.Max(1, maxVersionsPerFile);
            InitializeVersionStorage();
            // The first sweep runs once, three minutes after start. The timer has no period, so
            // later passes run only when ScheduleBlobSweep re-arms it.
            _sweepTimer = new System.Threading.Timer(_ => SweepBlobs(), null, TimeSpan.FromMinutes(3), Timeout.InfiniteTimeSpan);
        }

        private string VersionDirectory => Path.Combine(_config.RootDirectory, ".versions");
        private string BlobDirectory => Path.Combine(VersionDirectory, "blobs");

        public void Dispose()
        {
            // Set before the timer is disposed so ScheduleBlobSweep and SweepBlobs stop. A
            // schedule call already past the check still catches the disposed timer.
            _disposed = true;
            _sweepTimer.Dispose();
        }

        private void InitializeVersionStorage()
        {
            var versionDir = VersionDirectory;
            if (!Directory.Exists(versionDir)) Directory.CreateDirectory(versionDir);
        }

        private static string Canonical(string? relativePath)
        {
            var normalized = PathGuard.NormalizeRelative(relativePath) ?? "/";
            // The root has no history of its own. GetVersions turns this into an empty list and
            // DeleteVersions into a no-op.
            if (normalized == "/") throw new ArgumentException("Invalid path for version history", nameof(relativePath));
            return normalized;
        }

        private bool IsInEncryptedFolder(string canonicalPath)
        {
            try
            {
                var parts = canonicalPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var current = Path.GetFullPath(_config.RootDirectory);

                // Checks every folder below the root on the way to the file; the root folder
                // itself is not checked.
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    current = Path.Combine(current, parts[i]);
                    if (File.Exists(Path.Combine(current, ".fsvault"))) return true;
                }

                var parent = parts.Length > 0 ? parts[^1] : string.Empty;
                // The target counts too when it is itself a folder holding the marker.
                return File.Exists(Path.Combine(current, parent, ".fsvault"));
            }
            catch
            {
                return false;
            }
        }

        public FileVersion SaveVersion(string relativePath, string content, string userName = null, string comment = null)
        {
            var canonical = Canonical(relativePath);
            // A null content is stored as an empty text.
            var text = content ?? string.Empty;
            if (IsInEncryptedFolder(canonical))
            {
                throw new InvalidOperationException("Versions are not stored for files inside encrypted folders.");
            }

            var utf8 = Encoding.UTF8.GetBytes(text);
            string hash = null;
            // The threshold is in UTF-8 bytes, not characters: 400 characters of three bytes each
            // give 1200 bytes and go to a shared copy.
            if (_config.VersionDedupe && utf8.Length >= InlineMaxBytes)
            {
                try
                {
                    // Lower case so the name passes IsHash when the copy is read back.
                    hash = Convert.ToHexString(SHA256.HashData(utf8)).ToLowerInvariant();
                    // The copy is written before any record names it. If the write fails, the
                    // record keeps the text inline instead.
                    EnsureBlob(hash, utf8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A read-only store must not stop a save; the text is kept in the record instead.
                    LogMessage?.Invoke(this, "[Versions] Could not write the content store (" + ex.Message + "); keeping the text in the version record.");
                    hash = null;
                }
            }

            var version = new FileVersion
            {
                FilePath = canonical,
                ContentHash = hash,
                Content = hash == null ? text : string.Empty,
                CreatedAt = DateTime.Now,
                CreatedBy = userName,
                Size = utf8.Length,
                Comment = comment
            };

            var evictedShared = 0;
            lock (_gate)
            {
                var versions = EnsureLoadedLocked(canonical);
                PersistVersion(version);

                // Newest first. Index 0 is the latest version and index 1 the one before, which
                // GenerateDiff and CompareWithCurrent use as defaults. LoadVersionsFromDisk
                // restores this order by CreatedAt.
                versions.Insert(0, version);
                var evicted = new List<FileVersion>();
                // With a limit of 10, the eleventh save drops the oldest record, from memory here
                // and from disk below.
                while (versions.Count > _maxVersionsPerFile)
                {
                    evicted.Add(versions[^1]);
                    versions.RemoveAt(versions.Count - 1);
                }

                foreach (var old in evicted)
                {
                    TryDeleteVersionFile(canonical, old.Id);
                }
                // Only versions that pointed at a shared copy can leave a copy unreferenced;
                // inline versions need no sweep.
                evictedShared = evicted.Count(v => v.ContentHash != null);
            }

            // Scheduled outside _gate. The evicted records are already deleted, so the sweep's
            // reference scan no longer counts them.
            if (evictedShared > 0) ScheduleBlobSweep();
            // The caller gets the full text even when the stored record only holds the hash.
            return new FileVersion
            {
                Id = version.Id,
                FilePath = version.FilePath,
                ContentHash = version.ContentHash,
                Content = text,
                CreatedAt = version.CreatedAt,
                CreatedBy = version.CreatedBy,
                Size = version.Size,
                Comment = version.Comment
            };
        }

        public List<FileVersion> GetVersions(string relativePath)
        {
            string canonical;
            try { canonical = Canonical(relativePath); }
            catch (ArgumentException) { return new List<FileVersion>(); }

            lock (_gate)
            {
                // A copy is handed out so callers can enumerate it after the lock is released
                // while saves mutate the cached list.
                return EnsureLoadedLocked(canonical).ToList();
            }
        }

        public FileVersion GetVersion(string relativePath, string versionId)
        {
            var versions = GetVersions(relativePath);
            var found = versions.FirstOrDefault(v => v.Id == versionId);
            if (found == null) return null;
            // A missing or damaged copy is logged and reported as null, the same answer as an
            // unknown id.
            try { return Hydrate(found); }
            catch (VersionContentUnavailableException e)
            {
                LogMessage?.Invoke(this, "[Versions] " + e.Message);
                return null;
            }
        }

        /// <summary>Text of a version whose copy is missing or damaged is reported, not emptied out.</summary>
        private FileVersion Hydrate(FileVersion version)
        {
            if (version.ContentHash == null) return version;
            var text = ReadBlob(version.ContentHash)
                ?? throw new VersionContentUnavailableException($"The content of version {version.Id} of {version.FilePath} is missing or damaged.");
            return new FileVersion
            {
                Id = version.Id,
                FilePath = version.FilePath,
                ContentHash = version.ContentHash,
                Content = text,
                CreatedAt = version.CreatedAt,
                CreatedBy = version.CreatedBy,
                Size = version.Size,
                Comment = version.Comment
            };
        }

        public FileDiff GenerateDiff(string relativePath, string? oldVersionId = null, string? newVersionId = null)
        {
            var versions = GetVersions(relativePath);

            FileVersion oldVersion = null;
            FileVersion newVersion = null;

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
                newVersion = versions[0];
            }

            // Without oldVersionId the old side is the version saved just before the new side.
            if (oldVersionId == null && newVersion != null)
            {
                var newIndex = versions.IndexOf(newVersion);
                if (newIndex >= 0 && newIndex + 1 < versions.Count)
                {
                    oldVersion = versions[newIndex + 1];
                }
            }

            // With no ids the newest version is compared with the one before, and with a single
            // version the whole text shows as added. An unknown id also leaves its side null.
            // Hydrate can throw VersionContentUnavailableException here.
            return GenerateDiffInternal(relativePath, oldVersion == null ? null : Hydrate(oldVersion), newVersion == null ? null : Hydrate(newVersion));
        }

        public FileDiff CompareWithCurrent(string relativePath, string currentContent, string? versionId = null)
        {
            var versions = GetVersions(relativePath);

            FileVersion versionToCompare = null;
            if (versionId != null)
            {
                versionToCompare = versions.FirstOrDefault(v => v.Id == versionId);
            }
            else if (versions.Count > 0)
            {
                versionToCompare = versions[0];
            }

            // currentContent must not be null, because GetByteCount throws on it.
            var currentVersion = new FileVersion
            {
                FilePath = relativePath,
                Content = currentContent,
                CreatedAt = DateTime.Now,
                Size = Encoding.UTF8.GetByteCount(currentContent)
            };

            // When no version exists the current text shows as entirely added.
            return GenerateDiffInternal(relativePath, versionToCompare == null ? null : Hydrate(versionToCompare), currentVersion);
        }

        /// <summary>
        /// With both sides null the diff has no hunks and zero stats.
        /// </summary>
        private FileDiff GenerateDiffInternal(string relativePath, FileVersion oldVersion, FileVersion newVersion)
        {
            var diff = new FileDiff
            {
                FilePath = relativePath,
                OldVersion = oldVersion,
                NewVersion = newVersion
            };

            // With no old side the whole new text shows as added. Split('\n') turns an empty text
            // into one empty line, and "a\n" into two lines, "a" and "".
            if (oldVersion == null && newVersion != null)
            {
                // Lines keep a trailing '\r' from CRLF text, so a text and its LF-only copy differ
                // on every line.
                var content = newVersion.Content.Split('\n');
                if (content.Length > MaxDiffLines)
                {
                    throw new DiffTooLargeException($"The text has more than {MaxDiffLines} lines and cannot be compared.");
                }

                var hunk = new DiffHunk
                {
                    OldStart = 0,
                    OldLines = 0,
                    NewStart = 1,
                    NewLines = content.Length
                };

                for (int i = 0; i < content.Length; i++)
                {
                    hunk.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Addition,
                        NewLineNumber = i + 1,
                        Content = content[i]
                    });
                }

                diff.Hunks.Add(hunk);
                diff.Stats.Additions = content.Length;
            }
            else if (oldVersion != null && newVersion == null)
            {
                var content = oldVersion.Content.Split('\n');
                if (content.Length > MaxDiffLines)
                {
                    throw new DiffTooLargeException($"The text has more than {MaxDiffLines} lines and cannot be compared.");
                }

                var hunk = new DiffHunk
                {
                    OldStart = 1,
                    OldLines = content.Length,
                    NewStart = 0,
                    NewLines = 0
                };

                for (int i = 0; i < content.Length; i++)
                {
                    hunk.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Deletion,
                        OldLineNumber = i + 1,
                        Content = content[i]
                    });
                }

                diff.Hunks.Add(hunk);
                diff.Stats.Deletions = content.Length;
            }
            else if (oldVersion != null && newVersion != null)
            {
                var oldLines = oldVersion.Content.Split('\n');
                var newLines = newVersion.Content.Split('\n');
                var hunks = ComputeDiff(oldLines, newLines, out var approximate);
                diff.Hunks = hunks;
                if (approximate)
                {
                    diff.Note = "The files are very different and large; the changed region is shown as removed and re-added instead of a line-by-line comparison.";
                }

                // Stats are computed from the hunks, whichever algorithm produced them.
                foreach (var hunk in hunks)
                {
                    foreach (var line in hunk.Lines)
                    {
                        if (line.Type == DiffLineType.Addition) diff.Stats.Additions++;
                        else if (line.Type == DiffLineType.Deletion) diff.Stats.Deletions++;
                    }
                }
            }

            return diff;
        }

        private List<DiffHunk> ComputeDiff(string[] oldLines, string[] newLines, out bool approximate)
        {
            var hunks = new List<DiffHunk>();
            var lcs = ComputeLCS(oldLines, newLines, out approximate);

            int oldIdx = 0, newIdx = 0;
            DiffHunk currentHunk = null;

            const int contextLines = 3;
            int trailingContext = 0;

            void FlushHunk()
            {
                if (currentHunk != null && currentHunk.Lines.Count > 0)
                {
                    hunks.Add(currentHunk);
                    currentHunk = null;
                }
                trailingContext = 0;
            }

            foreach (var op in lcs)
            {
                // A hunk opens on the first change after a gap. Every op since the previous hunk
                // was context, so old and new indexes moved together and the leading context keeps
                // one offset.
                if (op.Type != DiffLineType.Context && currentHunk == null)
                {
                    currentHunk = new DiffHunk
                    {
                        OldStart = Math.Max(0, oldIdx - contextLines) + 1,
                        NewStart = Math.Max(0, newIdx - contextLines) + 1
                    };

                    for (int i = Math.Max(0, oldIdx - contextLines); i < oldIdx; i++)
                    {
                        currentHunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Context,
                            OldLineNumber = i + 1,
                            NewLineNumber = newIdx - (oldIdx - i) + 1,
                            Content = oldLines[i]
                        });
                    }
                }

                if (op.Type == DiffLineType.Addition)
                {
                    currentHunk?.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Addition,
                        NewLineNumber = newIdx + 1,
                        Content = newLines[newIdx]
                    });
                    trailingContext = 0;
                    newIdx++;
                }
                else if (op.Type == DiffLineType.Deletion)
                {
                    currentHunk?.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Deletion,
                        OldLineNumber = oldIdx + 1,
                        Content = oldLines[oldIdx]
                    });
                    trailingContext = 0;
                    oldIdx++;
                }
                else
                {
                    if (currentHunk != null)
                    {
                        currentHunk.Lines.Add(new DiffLine
                        {
                            Type = DiffLineType.Context,
                            OldLineNumber = oldIdx + 1,
                            NewLineNumber = newIdx + 1,
                            Content = oldLines[oldIdx]
                        });

                        trailingContext++;
                        // More than six unchanged lines in a row close the hunk. Changes separated
                        // by six or fewer unchanged lines stay in one hunk.
                        if (trailingContext > contextLines * 2)
                        {
                            // The old count leaves out added lines and the new count leaves out
                            // deleted ones.
                            currentHunk.OldLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Addition);
                            currentHunk.NewLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Deletion);
                            FlushHunk();
                        }
                    }
                    oldIdx++;
                    newIdx++;
                }
            }

            if (currentHunk != null)
            {
                // Context after the last change belongs to the same hunk only up to the limit.
                for (int i = 0; i < contextLines && oldIdx < oldLines.Length; i++)
                {
                    currentHunk.Lines.Add(new DiffLine
                    {
                        Type = DiffLineType.Context,
                        OldLineNumber = oldIdx + 1,
                        NewLineNumber = newIdx + 1,
                        Content = oldLines[oldIdx]
                    });
                    oldIdx++;
                    newIdx++;
                }

                currentHunk.OldLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Addition);
                currentHunk.NewLines = currentHunk.Lines.Count(l => l.Type != DiffLineType.Deletion);
                FlushHunk();
            }

            return hunks;
        }

        /// <summary>
        /// A longest-common-subsequence diff. The identical beginning and end are
        /// stripped first, so only the changed middles are compared. Texts with more
        /// than <see cref="MaxDiffLines"/> lines are declined; middles too large for
        /// the table are shown as a whole deletion and a whole addition instead.
        /// </summary>
        private static List<DiffLine> ComputeLCS(string[] oldLines, string[] newLines, out bool approximate)
        {
            approximate = false;
            if (oldLines.Length > MaxDiffLines || newLines.Length > MaxDiffLines)
            {
                throw new DiffTooLargeException($"Texts with more than {MaxDiffLines} lines cannot be compared.");
            }

            int oldCount = oldLines.Length;
            int newCount = newLines.Length;

            int head = 0;
            while (head < oldCount && head < newCount && oldLines[head] == newLines[head]) head++;

            int tail = 0;
            while (tail < oldCount - head && tail < newCount - head && oldLines[oldCount - 1 - tail] == newLines[newCount - 1 - tail]) tail++;

            int oldMiddle = oldCount - head - tail;
            int newMiddle = newCount - head - tail;

            // Each op consumes one old line, one new line or one of each, in order. ComputeDiff
            // relies on the ops covering both texts exactly.
            var result = new List<DiffLine>(oldCount + newCount);
            for (int i = 0; i < head; i++) result.Add(new DiffLine { Type = DiffLineType.Context });

            if (oldMiddle == 0)
            {
                for (int i = 0; i < newMiddle; i++) result.Add(new DiffLine { Type = DiffLineType.Addition });
            }
            else if (newMiddle == 0)
            {
                for (int i = 0; i < oldMiddle; i++) result.Add(new DiffLine { Type = DiffLineType.Deletion });
            }
            else if ((long)oldMiddle * newMiddle > MaxDiffCells)
            {
                approximate = true;
                for (int i = 0; i < oldMiddle; i++) result.Add(new DiffLine { Type = DiffLineType.Deletion });
                for (int i = 0; i < newMiddle; i++) result.Add(new DiffLine { Type = DiffLineType.Addition });
            }
            else
            {
                var table = new int[oldMiddle + 1, newMiddle + 1];
                for (int i = 1; i <= oldMiddle; i++)
                {
                    for (int j = 1; j <= newMiddle; j++)
                    {
                        if (oldLines[head + i - 1] == newLines[head + j - 1]) table[i, j] = table[i - 1, j - 1] + 1;
                        else table[i, j] = Math.Max(table[i - 1, j], table[i, j - 1]);
                    }
                }

                var middle = new List<DiffLine>(oldMiddle + newMiddle);
                int i0 = oldMiddle, j0 = newMiddle;
                while (i0 > 0 || j0 > 0)
                {
                    if (i0 > 0 && j0 > 0 && oldLines[head + i0 - 1] == newLines[head + j0 - 1])
                    {
                        middle.Add(new DiffLine { Type = DiffLineType.Context });
                        i0--; j0--;
                    }
                    else if (j0 > 0 && (i0 == 0 || table[i0, j0 - 1] >= table[i0 - 1, j0]))
                    {
                        middle.Add(new DiffLine { Type = DiffLineType.Addition });
                        j0--;
                    }
                    else
                    {
                        middle.Add(new DiffLine { Type = DiffLineType.Deletion });
                        i0--;
                    }
                }

                middle.Reverse();
                result.AddRange(middle);
            }

            for (int i = 0; i < tail; i++) result.Add(new DiffLine { Type = DiffLineType.Context });
            return result;
        }

        // ------------------------------------------------------------------
        // Persistence
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns the cached version list for the path, reading it from disk on a
        /// miss. Must be called with <see cref="_gate"/> held.
        /// </summary>
        private List<FileVersion> EnsureLoadedLocked(string canonical)
        {
            if (_versions.TryGetValue(canonical, out var cached)) return cached;

            var loaded = LoadVersionsFromDisk(canonical);
            _versions[canonical] = loaded;
            _cacheOrder.Enqueue(canonical);

            // Bounded cache: the paths loaded first are dropped first, so a long running
            // server cannot hold version records in memory for every path it ever saw.
            while (_versions.Count > MaxCachedPaths && _cacheOrder.Count > 0)
            {
                var evicted = _cacheOrder.Dequeue();
                // Never drops the path just loaded, because the caller is about to use and mutate
                // the returned list, which is the cached object itself. Queue entries are the
                // exact strings that were enqueued, so an ordinal compare finds it.
                if (!evicted.Equals(canonical, StringComparison.Ordinal)) _versions.Remove(evicted);
            }
            return loaded;
        }

        private void PersistVersion(FileVersion version)
        {
            try
            {
                var dir = VersionDirectory;
                Directory.CreateDirectory(dir);
                var final = Path.Combine(dir, VersionFileName(version.FilePath, version.Id));
                var temp = final + ".tmp";
                var serialized = JsonSerializer.Serialize(version);
                // Written to a temporary file and then moved over the final name, so a reader
                // never parses half a record.
                File.WriteAllText(temp, serialized);
                File.Move(temp, final, overwrite: true);
            }
            catch (Exception)
            {
                // The caller is told, so a version without a record on disk is not reported as saved.
                throw;
            }
        }

        private void TryDeleteVersionFile(string canonical, string versionId)
        {
            try
            {
                var final = Path.Combine(VersionDirectory, VersionFileName(canonical, versionId));
                if (File.Exists(final)) File.Delete(final);
            }
            catch { }
        }

        /// <summary>
        /// Loads a single path from disk. Files are located by name so unrelated
        /// paths are never parsed.
        /// </summary>
        private List<FileVersion> LoadVersionsFromDisk(string canonical)
        {
            var loaded = new List<(FileVersion Version, string File)>();
            try
            {
                var dir = VersionDirectory;
                if (!Directory.Exists(dir)) return new List<FileVersion>();

                var sanitized = SanitizeFileName(canonical) + "_";
                foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
                {
                    var name = Path.GetFileName(file);
                    // The length check keeps longer paths with the same start out. "a/b" gives the
                    // prefix "a_b_", and a record of "a/b/c", named "a_b_c_<id>.json", is two
                    // characters too long and is skipped.
                    if (name.Length != sanitized.Length + VersionFileSuffixLength
                        || !name.StartsWith(sanitized, PathComparison)
                        || !Guid.TryParse(name.AsSpan(sanitized.Length, VersionFileGuidLength), out _))
                    {
                        continue;
                    }

                    try
                    {
                        var json = File.ReadAllText(file);
                        var version = JsonSerializer.Deserialize<FileVersion>(json);
                        if (version == null) continue;
                        var normalized = PathGuard.NormalizeRelative(version.FilePath);
                        // Different paths can sanitize to the same name, such as "a/b" and "a_b",
                        // so the path stored in the record decides.
                        if (normalized == null || !normalized.Equals(canonical, PathComparison)) continue;
                        loaded.Add((version, file));
                    }
                    catch
                    {
                        // A corrupt record is skipped rather than breaking the whole history.
                    }
                }
            }
            catch
            {
                return new List<FileVersion>();
            }

            // Newest first, the same order SaveVersion keeps.
            var ordered = loaded.OrderByDescending(v => v.Version.CreatedAt).ToList();
            // Entries beyond the cap are removed here rather than being left to
            // accumulate, so the governed set cannot grow without bound.
            foreach (var excess in ordered.Skip(_maxVersionsPerFile))
            {
                try { File.Delete(excess.File); } catch { }
            }

            return ordered.Take(_maxVersionsPerFile).Select(v => v.Version).ToList();
        }

        /// <summary>
        /// Name of the version file: a readable fragment of the path plus the id,
        /// kept well within the filesystem's name limit. Longer paths get a hash,
        /// so two paths that begin the same cannot read each other's history.
        /// </summary>
        private static string VersionFileName(string canonicalPath, string versionId)
        {
            return SanitizeFileName(canonicalPath) + "_" + versionId + ".json";
        }

        private const int MaxSanitizedLength = 150;
        /// <summary>
        /// 36 characters of a hyphenated GUID plus 5 for ".json". A record whose id has another
        /// form is never found by LoadVersionsFromDisk or DeleteVersions.
        /// </summary>
        private const int VersionFileSuffixLength = 41; // id + ".json"
        private const int VersionFileGuidLength = 36;

        private static string SanitizeFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var safe = string.Join("_", fileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries))
                .Replace("/", "_")
                .Replace("\\", "_");

            // A 200-character path becomes the first 100 sanitized characters, "~" and 16 hex
            // digits, which is 117 characters. With "_", the id and ".json" the file name is 159
            // characters.
            if (safe.Length <= MaxSanitizedLength) return safe;

            // Hashed over the unsanitized path, so two long paths that share their first 100
            // sanitized characters still get different names.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileName))).Substring(0, 16);
            return safe.Substring(0, 100) + "~" + hash;
        }

        /// <summary>
        /// Deletes all persisted versions for a path. Used when a file or folder is
        /// removed so stale history cannot be restored onto a recreated name.
        /// </summary>
        public void DeleteVersions(string relativePath)
        {
            string canonical;
            try { canonical = Canonical(relativePath); }
            catch (ArgumentException) { return; }

            lock (_gate)
            {
                // Dropped from the cache so the next read loads from disk, where the records are
                // gone.
                _versions.Remove(canonical);
                try
                {
                    var dir = VersionDirectory;
                    if (!Directory.Exists(dir)) return;
                    var sanitized = SanitizeFileName(canonical) + "_";
                    // Listed up front so deleting files does not disturb the enumeration.
                    foreach (var file in Directory.EnumerateFiles(dir, "*.json").ToList())
                    {
                        var name = Path.GetFileName(file);
                        if (name.Length != sanitized.Length + VersionFileSuffixLength
                            || !name.StartsWith(sanitized, PathComparison)
                            || !Guid.TryParse(name.AsSpan(sanitized.Length, VersionFileGuidLength), out _))
                        {
                            continue;
                        }
                        try
                        {
                            // Verify the record's own path so a prefix collision
                            // (folder vs file sharing a name) cannot delete the wrong history.
                            var json = File.ReadAllText(file);
                            var version = JsonSerializer.Deserialize<FileVersion>(json);
                            var normalized = version == null ? null : PathGuard.NormalizeRelative(version.FilePath);
                            // Only a record that can be read and names a different path is kept.
                            // Unreadable or empty records with a matching name are deleted as
                            // well.
                            if (version != null && (normalized == null || !normalized.Equals(canonical, PathComparison)))
                            {
                                continue;
                            }
                        }
                        catch { }
                        File.Delete(file);
                    }
                }
                catch { }
            }

            // Runs even when nothing was deleted; the sweep only removes copies no record
            // references.
            ScheduleBlobSweep();
        }

        // ------------------------------------------------------------------
        // Content store (content-addressed, shared between versions)
        // ------------------------------------------------------------------

        /// <summary>
        /// Name of a copy: a write that is cut off partway leaves only a temporary
        /// file, never a file under this name.
        /// </summary>
        private const string BlobSuffix = ".blob";
        private const string BlobTempSuffix = ".tmp";

        /// <summary>An unreferenced copy is kept at least this long after its last write.</summary>
        private static readonly TimeSpan BlobGrace = TimeSpan.FromMinutes(10);

        /// <summary>Delay before a scheduled clean-up runs; requests in between collapse into one pass.</summary>
        private static readonly TimeSpan SweepDelay = TimeSpan.FromSeconds(90);

        private string BlobPath(string hash)
        {
            // The first two hex digits form a subfolder: "ab12…" is stored as blobs/ab/ab12….blob,
            // spreading copies over at most 256 folders.
            return Path.Combine(BlobDirectory, hash.Substring(0, 2), hash + BlobSuffix);
        }

        /// <summary>Only a lower case 64 digit SHA-256 value is accepted, which keeps a stored value out of the path.</summary>
        private static bool IsHash(string value)
        {
            return value != null && value.Length == 64 && value.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));
        }

        /// <summary>
        /// Writes the copy once; a copy already on disk is only touched so it cannot
        /// be swept while a record is about to point at it.
        /// </summary>
        private void EnsureBlob(string hash, byte[] utf8)
        {
            var final = BlobPath(hash);
            // Held across the existence check, the touch and the write, so the sweep, which
            // deletes under the same lock, cannot remove the copy in between.
            lock (_blobGate)
            {
                if (File.Exists(final))
                {
                    File.SetLastWriteTimeUtc(final, DateTime.UtcNow);
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                // A random part keeps temporary names distinct between processes, and CreateNew
                // refuses an existing file.
                var temp = final + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + BlobTempSuffix;
                try
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var deflate = new DeflateStream(output, CompressionLevel.Fastest))
                    {
                        deflate.Write(utf8, 0, utf8.Length);
                    }
                    // With overwrite off, a copy already placed under the final name is left in
                    // place.
                    File.Move(temp, final, overwrite: false);
                }
                catch (IOException) when (File.Exists(final))
                {
                    // Another version won the race; its copy is the same content.
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads a copy and checks it against its hash; recently read texts are
        /// cached, so a second reader gets the cached text instead of the file.
        /// </summary>
        private string ReadBlob(string hash)
        {
            // Anything but a 64-digit lower-case value is refused before it becomes part of a
            // path.
            if (!IsHash(hash)) return null;
            lock (_blobGate)
            {
                // The file is read outside the lock, so two readers of an uncached copy may both
                // decompress it.
                if (_blobTexts.TryGetValue(hash, out var cached)) return cached;
            }

            byte[] raw;
            try
            {
                using var file = new FileStream(BlobPath(hash), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var deflate = new DeflateStream(file, CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                raw = output.ToArray();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                // A copy that is missing or damaged is reported as such rather than being
                // substituted with an empty string: an empty answer looks valid and would
                // be saved straight back, destroying the file it is supposed to protect.
                return null;
            }

            // The name is the hash of the content; a mismatch means the copy is not the text it claims to be.
            if (!Convert.ToHexString(SHA256.HashData(raw)).Equals(hash, StringComparison.OrdinalIgnoreCase)) return null;

            var text = Encoding.UTF8.GetString(raw);
            lock (_blobGate)
            {
                // Texts over 4,194,304 characters are never cached. The 8,388,608-character limit
                // holds two texts of that size, and a third pushes out the oldest. TryAdd fails
                // when another reader cached the same hash meanwhile, so its size is not counted
                // twice.
                if (text.Length <= 4 * 1024 * 1024 && _blobTexts.TryAdd(hash, text))
                {
                    _blobTextOrder.Enqueue(hash);
                    _blobTextChars += text.Length;
                    while ((_blobTexts.Count > MaxCachedBlobTexts || _blobTextChars > MaxCachedBlobChars) && _blobTextOrder.Count > 0)
                    {
                        var evicted = _blobTextOrder.Dequeue();
                        if (_blobTexts.Remove(evicted, out var dropped)) _blobTextChars -= dropped.Length;
                    }
                }
            }
            return text;
        }

        /// <summary>One pass covers however many saves arrived back to back.</summary>
        private void ScheduleBlobSweep()
        {
            if (_disposed) return;
            try { _sweepTimer.Change(SweepDelay, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Removes copies that no record on disk references any more and that were
        /// not written within the grace period; stale temporary files are removed too.
        /// Each deletion holds the lock that also writes copies, so a copy that was
        /// just created or touched is not removed. Returns how many copies were removed.
        /// </summary>
        public int SweepBlobs(TimeSpan? grace = null)
        {
            // The timer and direct callers can overlap. The flag lets one pass run, and any other
            // call returns 0 at once.
            if (_disposed || Interlocked.CompareExchange(ref _sweepRunning, 1, 0) != 0) return 0;
            var removed = 0;
            try
            {
                if (!Directory.Exists(BlobDirectory)) return 0;
                var window = grace ?? BlobGrace;

                // Copies referenced by any record still on disk.
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A record names its copy with a single property, so its opening bytes
                // are enough to know what it references.
                var marker = Encoding.UTF8.GetBytes("\"ContentHash\":\"");
                var head = new byte[32 * 1024];
                foreach (var file in Directory.EnumerateFiles(VersionDirectory, "*.json"))
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var read = stream.Read(head, 0, head.Length);
                    var at = head.AsSpan(0, read).IndexOf(marker);
                    // Only a full 64-character value after the marker counts. A record kept inline
                    // serializes "ContentHash":null, which the marker does not match, so that
                    // record references no copy.
                    if (at >= 0 && at + marker.Length + 64 <= read)
                    {
                        referenced.Add(Encoding.ASCII.GetString(head, at + marker.Length, 64));
                    }
                }

                foreach (var file in Directory.EnumerateFiles(BlobDirectory, "*", SearchOption.AllDirectories))
                {
                    var name = Path.GetFileName(file);
                    // Covers the random-suffixed temporary files EnsureBlob writes, which also end
                    // in ".tmp".
                    if (name.EndsWith(BlobTempSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Temporary files older than an hour are left over from interrupted writes.
                        if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-1))
                        {
                            try { File.Delete(file); } catch { }
                        }
                        continue;
                    }
                    if (!name.EndsWith(BlobSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                    // File names carry the lower-case hash; the reference set ignores case.
                    if (referenced.Contains(name.Substring(0, name.Length - BlobSuffix.Length))) continue;

                    lock (_blobGate)
                    {
                        // Rechecked under the lock. EnsureBlob touches an existing copy under the
                        // same lock, so a copy reused by a save after the reference scan has a
                        // fresh write time and is kept.
                        if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) >= DateTime.UtcNow - window) continue;
                        File.Delete(file);
                        removed++;
                    }
                }

                if (removed > 0) LogMessage?.Invoke(this, $"[Versions] Removed {removed} unused content file(s).");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogMessage?.Invoke(this, "[Versions] Content store clean-up skipped: " + ex.Message);
            }
            finally
            {
                // Cleared on every exit, including a failed pass, so later sweeps are not blocked.
                Volatile.Write(ref _sweepRunning, 0);
            }
            return removed;
        }
    }
}
