using FileServerLib.Models;

namespace FileServerLib.Services;

public class SearchService
{
    public const int MaxSearchDepth = 32;
    public const int MaxSearchResults = 10000;
    private const int MaxVisitedFolders = 20000;

    private readonly FileSystemService _fileService;

    public SearchService(FileSystemService fileService)
    {
        _fileService = fileService;
    }

    public SearchResult Search(SearchQuery query)
    {
        var startTime = DateTime.UtcNow;
        var results = new List<FileItem>();
        var searchedPaths = new HashSet<string>();

        var maxDepth = Math.Clamp(query.MaxDepth, 0, MaxSearchDepth);

        if (query.Recursive)
        {
            // An encrypted base folder yields no results in either mode.
            if (!_fileService.IsInsideEncryptedFolder(query.BasePath ?? "/"))
                SearchRecursive(query.BasePath ?? "/", query, results, searchedPaths, 0, maxDepth);
        }
        else
        {
            var items = _fileService.IsInsideEncryptedFolder(query.BasePath ?? "/")
                ? new List<FileItem>()
                : _fileService.ListDirectory(query.BasePath ?? "/");
            results.AddRange(FilterItems(items, query).Take(MaxSearchResults));
        }

        // Sort results
        results = ApplySorting(results, query.SortBy, query.SortDescending);

        // Counted before paging, so it is the capped total of matches.
        var totalCount = results.Count;

        // Apply pagination
        if (query.PageSize > 0)
        {
            // Page 3 with PageSize 20 skips 40 items. A Page below 1 gives a negative skip, which
            // Skip treats as 0.
            results = results
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToList();
        }

        var duration = DateTime.UtcNow - startTime;

        return new SearchResult
        {
            Items = results,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize,
            TotalPages = query.PageSize > 0 ? (int)Math.Ceiling((double)totalCount / query.PageSize) : 1,
            SearchDuration = duration,
            Query = query
        };
    }

    public List<FileItem> QuickSearch(string basePath, string searchTerm)
    {
        var query = new SearchQuery
        {
            BasePath = basePath,
            SearchTerm = searchTerm,
            Recursive = false
        };

        var result = Search(query);
        return result.Items;
    }

    private void SearchRecursive(string path, SearchQuery query, List<FileItem> results,
        HashSet<string> searchedPaths, int currentDepth, int maxDepth)
    {
        // Depth 0 is the base folder, so even a MaxDepth of 0 lists it. MaxVisitedFolders caps
        // listed folders at 20000 however few results match.
        if (currentDepth > maxDepth || currentDepth > MaxSearchDepth || results.Count >= MaxSearchResults || searchedPaths.Count >= MaxVisitedFolders)
            return;

        // Each path is listed once, even if a listing names a folder already visited.
        if (searchedPaths.Contains(path))
            return;

        searchedPaths.Add(path);

        // A listing that throws is skipped. Its path stays marked as visited, and results gathered
        // so far are kept.
        try
        {
            var items = _fileService.ListDirectory(path);
            var filteredItems = FilterItems(items, query);

            // Tops up only to the remaining room, so the total never exceeds MaxSearchResults. The
            // cap applies before sorting, so a capped search sorts only what it reached.
            results.AddRange(filteredItems.Take(MaxSearchResults - results.Count));

            // Search subdirectories
            foreach (var item in items.Where(x => x.IsDirectory))
            {
                if (results.Count >= MaxSearchResults)
                    break;

                // Skip encrypted directories
                if (_fileService.IsInsideEncryptedFolder(item.RelativePath))
                    continue;

                SearchRecursive(item.RelativePath, query, results, searchedPaths, currentDepth + 1, maxDepth);
            }
        }
        catch
        {
            // Skip inaccessible directories
        }
    }

    private List<FileItem> FilterItems(List<FileItem> items, SearchQuery query)
    {
        var filtered = items.AsEnumerable();

        // Filter by search term
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            var searchTerm = query.SearchTerm.ToLowerInvariant();
            filtered = filtered.Where(x => x.Name.ToLowerInvariant().Contains(searchTerm));
        }

        // Filter by file types
        if (query.FileTypes.Count > 0)
        {
            // Extensions are compared lowercased with their dot: "Report.PDF" matches ".pdf" but
            // not "PDF". Directories pass only through IncludeDirectories.
            filtered = filtered.Where(x => x.IsDirectory ? query.IncludeDirectories :
                query.FileTypes.Contains(Path.GetExtension(x.Name).ToLowerInvariant()));
        }

        // Filter by size
        if (query.MinSize.HasValue)
        {
            // Any size bound drops directories.
            filtered = filtered.Where(x => !x.IsDirectory && x.Size >= query.MinSize.Value);
        }

        if (query.MaxSize.HasValue)
        {
            filtered = filtered.Where(x => !x.IsDirectory && x.Size <= query.MaxSize.Value);
        }

        // Filter by date
        if (query.ModifiedAfter.HasValue)
        {
            filtered = filtered.Where(x => x.ModifiedAt >= query.ModifiedAfter.Value);
        }

        if (query.ModifiedBefore.HasValue)
        {
            filtered = filtered.Where(x => x.ModifiedAt <= query.ModifiedBefore.Value);
        }

        // Filter hidden files
        if (!query.IncludeHidden)
        {
            filtered = filtered.Where(x => !x.Name.StartsWith('.'));
        }

        return filtered.ToList();
    }

    private List<FileItem> ApplySorting(List<FileItem> items, string sortBy, bool descending)
    {
        var sorted = sortBy.ToLowerInvariant() switch
        {
            "name" => items.OrderBy(x => x.Name),
            "size" => items.OrderBy(x => x.IsDirectory ? -1 : x.Size),
            "modified" or "date" => items.OrderBy(x => x.ModifiedAt),
            "type" or "extension" => items.OrderBy(x => Path.GetExtension(x.Name)),
            _ => items.OrderBy(x => x.Name)
        };

        // Reversing also reverses the order of ties.
        return descending ? sorted.Reverse().ToList() : sorted.ToList();
    }
}

public class SearchQuery
{
    public string? SearchTerm { get; set; }
    public string BasePath { get; set; } = "/";
    public bool Recursive { get; set; }
    public int MaxDepth { get; set; } = 10;
    public HashSet<string> FileTypes { get; set; } = new();
    public bool IncludeDirectories { get; set; } = true;
    public bool IncludeHidden { get; set; }
    public long? MinSize { get; set; }
    public long? MaxSize { get; set; }
    public DateTime? ModifiedAfter { get; set; }
    public DateTime? ModifiedBefore { get; set; }
    public string SortBy { get; set; } = "name";
    public bool SortDescending { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
}

public class SearchResult
{
    public List<FileItem> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public TimeSpan SearchDuration { get; set; }
    public SearchQuery Query { get; set; }
}
