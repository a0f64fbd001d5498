/*
 * Runs full-text searches over files under a root directory. SearchAsync lists candidate files
 * with GetSearchableFilesAsync, and GetOrCreateIndexAsync gives the text of each file, either from
 * a cached index or from IndexFileAsync, which uses the first extractor that supports the file's
 * extension. Matches come from a regex built from the query, and are then scored, sorted and
 * paged. Cached indexes are kept in a concurrent dictionary keyed by the caller's relative path. A
 * five-minute timer and each insert that pushes the count past 500 evict entries, and Dispose
 * stops the timer and empties the cache.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace FileServerLib.Services;

public class DocumentIndexService : IDisposable
{
    private readonly string _rootDirectory;
    private readonly ConcurrentDictionary<string, DocumentIndex> _indexCache;
    private readonly IDocumentTextExtractor[] _extractors;
    private readonly object _indexLock = new();
    private readonly Timer _cacheCleanupTimer;
    private const int MaxCacheEntries = 500;
    private static readonly TimeSpan IndexTtl = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Static, so one limit is shared by every instance: at most max(2, processor count) files are
    /// searched at once, for example 8 on an eight-core machine.
    /// </summary>
    private static readonly SemaphoreSlim _searchSemaphore =
        new(Math.Max(2, Environment.ProcessorCount), Math.Max(2, Environment.ProcessorCount));

    public event EventHandler<string>? LogMessage;

    public DocumentIndexService(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
        _indexCache = new ConcurrentDictionary<string, DocumentIndex>();
        _extractors = new IDocumentTextExtractor[]
        {
            new TextFileExtractor(),
            new PdfTextExtractor(),
            new WordTextExtractor(),
            new ExcelTextExtractor(),
            new PowerPointTextExtractor(),
            new MarkdownExtractor(),
            new CodeFileExtractor()
        };
        // The callback first fires five minutes after construction and then every five minutes on
        // a thread-pool thread, so eviction can run at the same time as indexing and searching.
        _cacheCleanupTimer = new Timer(EvictStaleCacheEntries, null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Eviction has two passes: first it drops entries not accessed for 20 minutes, then, if more
    /// than 500 remain, it drops the least recently accessed ones; with 520 fresh entries, the 20
    /// oldest by LastAccessed go.
    /// </summary>
    private void EvictStaleCacheEntries(object? _)
    {
        var now = DateTime.UtcNow;
        // The keys are copied to an array so that removals do not disturb the loop, and
        // TryGetValue rechecks each key because another thread may already have removed it.
        foreach (var key in _indexCache.Keys.ToArray())
        {
            if (_indexCache.TryGetValue(key, out var idx) && now - idx.LastAccessed > IndexTtl)
                _indexCache.TryRemove(key, out _);
        }
        // Trim if still over limit
        if (_indexCache.Count > MaxCacheEntries)
        {
            var evict = _indexCache.OrderBy(kv => kv.Value.LastAccessed)
                .Take(_indexCache.Count - MaxCacheEntries).Select(kv => kv.Key).ToArray();
            foreach (var k in evict) _indexCache.TryRemove(k, out _);
        }
    }

    /// <summary>
    /// Errors in a single file are logged and skipped, but a RegexParseException from a malformed
    /// pattern passes through Task.WhenAll to the outer catch, which logs and rethrows it. A null
    /// BasePath searches from the root.
    /// </summary>
    public async Task<FullTextSearchResult> SearchAsync(FullTextSearchQuery query)
    {
        var startTime = DateTime.UtcNow;
        var results = new List<DocumentSearchMatch>();
        var searchedCount = 0;
        var indexedCount = 0;
        
        try
        {
            var filesToSearch = await GetSearchableFilesAsync(query.BasePath ?? "/", query.Recursive, query.IncludeRecycleBin);
            searchedCount = filesToSearch.Count;
            
            // Select is lazy; Task.WhenAll enumerates it and starts every lambda at once, and each
            // lambda then waits on the shared semaphore before reading its file.
            var tasks = filesToSearch.Select(async file =>
            {
                await _searchSemaphore.WaitAsync();
                try
                {
                    var matches = await SearchInFileAsync(file, query);
                    if (matches.Count > 0)
                    {
                        // The lambdas resume on different threads after their awaits, so the
                        // shared list and counter are updated under a lock. indexedCount goes up
                        // once per file that has at least one match.
                        lock (results)
                        {
                            results.AddRange(matches);
                            indexedCount++;
                        }
                    }
                }
                catch (Exception ex) when (ex is not RegexParseException)
                {
                    LogMessage?.Invoke(this, $"Error searching in {file}: {ex.Message}");
                }
                finally
                {
                    _searchSemaphore.Release();
                }
            });

            await Task.WhenAll(tasks);

            // Apply sorting
            results = ApplyFullTextSorting(results, query.SortBy, query.SortDescending);

            // Calculate pagination
            var totalMatches = results.Count;
            // Page is 1-based, and a PageSize of zero or less returns every match. Page 3 with
            // PageSize 20 skips 40 matches and takes up to 20, while TotalMatches still counts all
            // matches from before paging.
            if (query.PageSize > 0)
            {
                results = results.Skip((query.Page - 1) * query.PageSize)
                    .Take(query.PageSize)
                    .ToList();
            }

            var duration = DateTime.UtcNow - startTime;

            return new FullTextSearchResult
            {
                Matches = results,
                TotalMatches = totalMatches,
                FilesSearched = searchedCount,
                FilesWithMatches = indexedCount,
                SearchDuration = duration,
                Query = query
            };
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Search error: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Returns null for a path outside the root, a missing file, an unsupported extension, or any
    /// exception, which is logged. The cache key is filePath exactly as given, so "/a.txt" and
    /// "a.txt" are separate entries.
    /// </summary>
    public async Task<DocumentIndex?> IndexFileAsync(string filePath)
    {
        try
        {
            var fullPath = CombineWithinRoot(filePath);
            
            if (fullPath == null || !File.Exists(fullPath))
                return null;

            var fileInfo = new FileInfo(fullPath);
            var extractor = GetExtractor(fileInfo.Extension);
            
            if (extractor == null)
                return null;

            var content = await extractor.ExtractTextAsync(fullPath);
            
            var index = new DocumentIndex
            {
                FilePath = filePath,
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                IndexedAt = DateTime.UtcNow,
                LastAccessed = DateTime.UtcNow,
                Content = content,
                WordCount = CountWords(content),
                FileType = fileInfo.Extension
            };

            _indexCache[filePath] = index;

            // When an insert takes the cache past the limit, eviction runs at once on the calling
            // thread instead of waiting for the timer.
            if (_indexCache.Count > MaxCacheEntries)
                EvictStaleCacheEntries(null);

            return index;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error indexing {filePath}: {ex.Message}");
            return null;
        }
    }

    public void ClearIndex()
    {
        _indexCache.Clear();
    }

    public void RemoveFromIndex(string filePath)
    {
        _indexCache.TryRemove(filePath, out _);
    }

    #region Private Methods

    private async Task<List<DocumentSearchMatch>> SearchInFileAsync(
        string filePath, 
        FullTextSearchQuery query)
    {
        var matches = new List<DocumentSearchMatch>();
        
        // Try to get from cache first
        var index = await GetOrCreateIndexAsync(filePath);
        if (index == null || string.IsNullOrWhiteSpace(index.Content))
            return matches;

        // Search in content
        var searchTerm = query.SearchTerm ?? "";
        var caseSensitive = query.CaseSensitive;
        var wholeWord = query.WholeWord;
        var useRegex = query.UseRegex;
        
        var content = index.Content;
        
        string pattern;
        if (useRegex)
        {
            pattern = searchTerm;
        }
        else
        {
            pattern = Regex.Escape(searchTerm);
            if (wholeWord)
            {
                // With the word-boundary anchors, "cat" matches in "the cat sat" but not inside
                // "concatenate".
                pattern = @"\b" + pattern + @"\b";
            }
        }
        
        // Multiline makes ^ and $ match at each line break within the extracted text.
        var options = RegexOptions.Multiline;
        if (!caseSensitive)
        {
            options |= RegexOptions.IgnoreCase;
        }
        
        try
        {
            // The two-second timeout applies to each match attempt. A timeout is caught below and
            // logged, and the matches already collected are still returned.
            var regex = new Regex(pattern, options, TimeSpan.FromSeconds(2));
            // Matches are found lazily while the foreach runs, which is why the try block wraps
            // the loop and not only the constructor.
            var foundMatches = regex.Matches(content);
            
            foreach (Match match in foundMatches)
            {
                var context = GetContext(content, match.Index, query.ContextLength);
                var lineNumber = GetLineNumber(content, match.Index);
                
                matches.Add(new DocumentSearchMatch
                {
                    FilePath = filePath,
                    FileType = index.FileType,
                    FileSize = index.FileSize,
                    LastModified = index.LastModified,
                    MatchedText = match.Value,
                    Context = context,
                    LineNumber = lineNumber,
                    Position = match.Index,
                    Relevance = CalculateRelevance(match.Value, searchTerm, content)
                });

                // The check comes after the add, so a limit of 5 gives at most 5 matches, and a
                // limit of zero or less still keeps the first match.
                if (matches.Count >= query.MaxMatchesPerFile)
                    break;
            }
        }
        catch (Exception ex) when (ex is not RegexParseException)
        {
            // A malformed pattern is not a per-file error; it reaches the caller of SearchAsync.
            LogMessage?.Invoke(this, $"Regex error in {filePath}: {ex.Message}");
        }

        return matches;
    }

    /// <summary>
    /// A cached index is reused only while its file still exists and has not been written since it
    /// was indexed, and each reuse refreshes LastAccessed so the TTL pass keeps the entry.
    /// Otherwise the file is indexed again; if it has been deleted, that returns null and the old
    /// entry stays until it is evicted.
    /// </summary>
    private async Task<DocumentIndex?> GetOrCreateIndexAsync(string filePath)
    {
        // Check cache
        if (_indexCache.TryGetValue(filePath, out var cachedIndex))
        {
            var fullPath = CombineWithinRoot(filePath);
            if (fullPath != null && File.Exists(fullPath))
            {
                var fileInfo = new FileInfo(fullPath);
                if (fileInfo.LastWriteTimeUtc <= cachedIndex.LastModified)
                {
                    cachedIndex.LastAccessed = DateTime.UtcNow;
                    return cachedIndex;
                }
            }
        }

        // Create new index
        var newIndex = await IndexFileAsync(filePath);
        return newIndex;
    }

    private async Task<List<string>> GetSearchableFilesAsync(
        string basePath, 
        bool recursive,
        bool includeRecycleBin = false)
    {
        var files = new List<string>();
        var fullBasePath = CombineWithinRoot(basePath);
        
        if (fullBasePath == null || !Directory.Exists(fullBasePath))
            return files;
        // Nothing here is awaited; the directory listing runs synchronously on the caller's
        // thread.
        await Task.CompletedTask;
        
        try
        {
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            
            // The prefix ends with a separator, so only the ".recycle" folder directly under the
            // root and its contents are skipped, not a sibling such as ".recycleX".
            var recyclePrefix = Path.Combine(_rootDirectory, ".recycle") + Path.DirectorySeparatorChar;
            foreach (var file in Directory.EnumerateFiles(fullBasePath, "*", searchOption))
            {
                // Skip .recycle unless explicitly requested
                if (!includeRecycleBin && file.StartsWith(recyclePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var extension = Path.GetExtension(file);
                if (IsSearchableFile(extension))
                {
                    // With root "/srv/files", the file "/srv/files/docs/a.pdf" becomes
                    // "/docs/a.pdf", the same form used as the cache key. If listing fails
                    // partway, the files gathered so far are returned.
                    var relativePath = Path.GetRelativePath(_rootDirectory, file)
                        .Replace('\\', '/');
                    files.Add("/" + relativePath);
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error getting searchable files: {ex.Message}");
        }
        
        return files;
    }

    /// <summary>
    /// Leading slashes are trimmed so Path.Combine does not drop the root. "/../etc/x" under
    /// "/srv/files" resolves to "/srv/etc/x", whose relative form "../etc/x" returns null, and a
    /// rooted relative result (another drive) is also rejected. On success the combined path is
    /// returned, not the normalized one.
    /// </summary>
    private string? CombineWithinRoot(string relativePath)
    {
        var combined = Path.Combine(_rootDirectory, relativePath.TrimStart('/'));
        var root = Path.GetFullPath(string.IsNullOrEmpty(_rootDirectory) ? "." : _rootDirectory);
        var target = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
        var relative = Path.GetRelativePath(root, target);
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
            Path.IsPathRooted(relative))
            return null;
        return combined;
    }

    /// <summary>
    /// The extension is lowercased, and the first extractor in array order that lists it wins, so
    /// extractor order settles any overlap.
    /// </summary>
    private IDocumentTextExtractor? GetExtractor(string extension)
    {
        extension = extension.ToLowerInvariant();
        return _extractors.FirstOrDefault(e => e.SupportedExtensions.Contains(extension));
    }

    private bool IsSearchableFile(string extension)
    {
        return GetExtractor(extension) != null;
    }

    /// <summary>
    /// The window starts contextLength before the match and spans 2 × contextLength characters.
    /// With 100 characters, position 50 and length 10, it takes characters 40 to 59 with ellipses
    /// on both ends; at position 3 it starts at 0 and gets only a trailing ellipsis.
    /// </summary>
    private string GetContext(string content, int position, int contextLength)
    {
        var start = Math.Max(0, position - contextLength);
        var length = Math.Min(content.Length - start, contextLength * 2);
        
        var context = content.Substring(start, length);
        
        // Add ellipsis if needed
        if (start > 0)
            context = "..." + context;
        if (start + length < content.Length)
            context += "...";
            
        return context;
    }

    /// <summary>
    /// The result is 1-based and counts each '\n' before the position, so a "\r\n" line break
    /// counts once.
    /// </summary>
    private static int GetLineNumber(string content, int position)
    {
        var lineNumber = 1;
        for (int i = 0; i < Math.Min(position, content.Length); i++)
        {
            if (content[i] == '\n')
                lineNumber++;
        }
        return lineNumber;
    }

    /// <summary>
    /// A word is any run of letters, digits or apostrophes: "don't stop" counts 2, and "a-b" counts
    /// 2.
    /// </summary>
    private static int CountWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
            
        var count = 0;
        var inWord = false;
        
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c) || c == '\'')
            {
                if (!inWord)
                {
                    count++;
                    inWord = true;
                }
            }
            else
            {
                inWord = false;
            }
        }
        
        return count;
    }

    /// <summary>
    /// The base score is 100, plus 50 if the match equals the term ignoring case, plus 25 more if
    /// the case also matches, plus 5 for each occurrence, counting up to 10. A search for "Cat"
    /// that finds "cat" three times scores 100 + 50 + 15 = 165. For a regex search the term is the
    /// pattern itself, so the equality boosts depend on the match being identical to that pattern
    /// text.
    /// </summary>
    private static double CalculateRelevance(string matchedText, string searchTerm, string fullContent)
    {
        var score = 100.0;
        
        // Exact match boost
        if (matchedText.Equals(searchTerm, StringComparison.OrdinalIgnoreCase))
            score += 50;
            
        // Case-sensitive match boost
        if (matchedText == searchTerm)
            score += 25;
            
        // Frequency boost (up to +50)
        var occurrences = 0;
        var pos = 0;
        while (pos < fullContent.Length && occurrences < 10)
        {
            var index = fullContent.IndexOf(matchedText, pos, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                break;
            occurrences++;
            // Moving forward by at least one character ensures the loop ends on an empty match,
            // which then counts at most 10 occurrences.
            pos = index + Math.Max(1, matchedText.Length);
        }
        score += Math.Min(occurrences * 5, 50);
        
        return score;
    }

    private List<DocumentSearchMatch> ApplyFullTextSorting(
        List<DocumentSearchMatch> matches, 
        string sortBy, 
        bool descending)
    {
        // Each key sorts in ascending order, and an unrecognized key falls back to relevance, so
        // by default the lowest-scoring matches come first unless descending is set.
        IOrderedEnumerable<DocumentSearchMatch> ordered = sortBy.ToLowerInvariant() switch
        {
            "relevance" => matches.OrderBy(x => x.Relevance),
            
            "filename" => matches.OrderBy(x => Path.GetFileName(x.FilePath)),
            
            "path" => matches.OrderBy(x => x.FilePath),
            
            "size" => matches.OrderBy(x => x.FileSize),
            
            "modified" or "date" => matches.OrderBy(x => x.LastModified),
            
            "line" => matches.OrderBy(x => x.LineNumber),
            
            _ => matches.OrderBy(x => x.Relevance)
        };

        // Descending reverses the whole ascending list, so matches with equal keys also appear in
        // reverse of their ascending order.
        return descending ? ordered.Reverse().ToList() : ordered.ToList();
    }

    #endregion

    /// <summary>
    /// Only the instance's timer is stopped here; the static semaphore is shared by all instances
    /// and stays in use.
    /// </summary>
    public void Dispose()
    {
        _cacheCleanupTimer.Dispose();
        _indexCache.Clear();
    }
}
