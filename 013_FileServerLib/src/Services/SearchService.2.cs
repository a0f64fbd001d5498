/*
 * Searches the listings from FileSystemService for files and folders that match a SearchQuery,
 * either in one directory or down a tree, then sorts the matches and can split them into pages for
 * a SearchResult. Search picks how to walk; SearchRecursive and FilterItems add matches to one
 * shared list. ApplySorting then orders that whole list, and only after that is the page cut, so
 * TotalCount counts every match. SearchQuery carries the filters and paging settings, and
 * SearchResult returns the query along with the counts and the elapsed time.
 */
using FileServerLib.Models;

namespace FileServerLib.Services;

public class SearchService
{
    private readonly FileSystemService _fileService;

    public SearchService(FileSystemService fileService)
    {
        _fileService = fileService;
    }

    public SearchResult Search(SearchQuery query)
    {
        var startTime = DateTime.UtcNow;
        var results = new List<FileItem>();
        // Paths already listed in this search; SearchRecursive skips any path found here, so each
        // directory is listed at most once.
        var searchedPaths = new HashSet<string>();

        // A null BasePath falls back to the root "/". Only the recursive walk catches listing
        // errors; in the non-recursive branch an exception from ListDirectory leaves Search.
        if (query.Recursive)
            SearchRecursive(query.BasePath ?? "/", query, results, searchedPaths, 0, query.MaxDepth);
        else
        {
            // Non-recursive: filter items of the current directory itself
            var items = _fileService.ListDirectory(query.BasePath ?? "/");
            results.AddRange(FilterItems(items, query));
        }

        results = ApplySorting(results, query.SortBy, query.SortDescending);
        // Taken after sorting and before paging, so it counts all matches, not just the returned
        // page.
        var totalCount = results.Count;

        // Page is 1-based. With 45 matches, PageSize 20 and Page 3, Skip(40).Take(20) returns the
        // last 5, and TotalPages is Ceiling(45/20.0) = 3. A PageSize of 0 or less returns every
        // match with TotalPages 1.
        if (query.PageSize > 0)
            results = results
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToList();

        // Measured this late, so it covers listing, filtering, sorting and paging.
        var duration = DateTime.UtcNow - startTime;

        return new SearchResult
        {
            Items         = results,
            TotalCount    = totalCount,
            Page          = query.Page,
            PageSize      = query.PageSize,
            TotalPages    = query.PageSize > 0 ? (int)Math.Ceiling(totalCount / (double)query.PageSize) : 1,
            SearchDuration= duration,
            Query         = query
        };
    }

    /// <summary>
    /// Lists only basePath itself, with no paging and sorted by name, and returns the matches as a
    /// plain list.
    /// </summary>
    public List<FileItem> QuickSearch(string basePath, string searchTerm) =>
        Search(new SearchQuery { BasePath = basePath, SearchTerm = searchTerm, Recursive = false }).Items;

    private void SearchRecursive(
        string path, SearchQuery query,
        List<FileItem> results, HashSet<string> searchedPaths,
        int currentDepth, int maxDepth)
    {
        // Depth starts at 0, so a MaxDepth of 10 lists directories at depths 0 through 10, eleven
        // levels in all.
        if (currentDepth > maxDepth || searchedPaths.Contains(path)) return;
        searchedPaths.Add(path);

        // Any exception from this listing or from a deeper call ends this branch quietly; matches
        // already added stay in results.
        try
        {
            var items = _fileService.ListDirectory(path);
            // Directories that pass the filters are added to the results as well as files.
            results.AddRange(FilterItems(items, query));

            // The recursion walks the unfiltered listing, so it still searches inside directories
            // that FilterItems drops, such as hidden ones.
            foreach (var dir in items.Where(x => x.IsDirectory))
                SearchRecursive(dir.RelativePath, query, results, searchedPaths, currentDepth + 1, maxDepth);
        }
        catch { }
    }

    private List<FileItem> FilterItems(List<FileItem> items, SearchQuery query)
    {
        // Each filter below wraps the sequence lazily, and an item must pass all of them; nothing
        // runs until ToList at the end.
        var filtered = items.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Both sides are lowered with the invariant culture, so the term "Report" matches a
            // file named "annual_REPORT.pdf".
            var term = query.SearchTerm.ToLowerInvariant();
            filtered = filtered.Where(x => x.Name.ToLowerInvariant().Contains(term));
        }

        if (query.FileTypes.Count > 0)
            filtered = filtered.Where(x =>
            {
                if (x.IsDirectory) return query.IncludeDirectories;
                // The extension keeps its leading dot, so "photo.JPG" is looked up in FileTypes as
                // ".jpg".
                var ext = Path.GetExtension(x.Name).ToLowerInvariant();
                return query.FileTypes.Contains(ext);
            });

        // Setting either size bound drops every directory from the results, whatever
        // IncludeDirectories says.
        if (query.MinSize.HasValue)
            filtered = filtered.Where(x => !x.IsDirectory && x.Size >= query.MinSize.Value);
        if (query.MaxSize.HasValue)
            filtered = filtered.Where(x => !x.IsDirectory && x.Size <= query.MaxSize.Value);

        if (query.ModifiedAfter.HasValue)
            filtered = filtered.Where(x => x.ModifiedAt >= query.ModifiedAfter.Value);
        if (query.ModifiedBefore.HasValue)
            filtered = filtered.Where(x => x.ModifiedAt <= query.ModifiedBefore.Value);

        // Hidden here means a name that starts with a dot.
        if (!query.IncludeHidden)
            filtered = filtered.Where(x => !x.Name.StartsWith('.'));

        return filtered.ToList();
    }

    private static List<FileItem> ApplySorting(List<FileItem> items, string sortBy, bool descending)
    {
        // Unknown keys fall back to name order. SortBy must not be null, because it is lowered
        // before the switch. Under "size", directories get the key -1, so in ascending order they
        // come before any file of size 0 or more.
        var ordered = sortBy.ToLowerInvariant() switch
        {
            "name"                      => items.OrderBy(x => x.Name),
            "size"                      => items.OrderBy(x => x.IsDirectory ? -1L : x.Size),
            "modified" or "date"        => items.OrderBy(x => x.ModifiedAt),
            "type" or "extension"       => items.OrderBy(x => Path.GetExtension(x.Name)),
            _                           => items.OrderBy(x => x.Name)
        };
        // Descending reverses the finished ascending order, so items with equal keys also come out
        // in the reverse of their listing order.
        return (descending ? ordered.Reverse() : ordered).ToList();
    }
}

public class SearchQuery
{
    public string  SearchTerm      { get; set; }
    public string  BasePath        { get; set; } = "/";
    public bool    Recursive       { get; set; }
    /// <summary>
    /// The deepest level searched below BasePath when Recursive is set; SearchRecursive shows how
    /// levels are counted.
    /// </summary>
    public int     MaxDepth        { get; set; } = 10;
    /// <summary>
    /// Extensions in lowercase with the leading dot, e.g. ".pdf"; an empty set means no extension
    /// filter.
    /// </summary>
    public HashSet<string> FileTypes { get; set; } = new();
    /// <summary>
    /// Only consulted when FileTypes is non-empty; otherwise directories pass that filter anyway.
    /// </summary>
    public bool    IncludeDirectories { get; set; } = true;
    public bool    IncludeHidden      { get; set; }
    public long?   MinSize        { get; set; }
    public long?   MaxSize        { get; set; }
    public DateTime? ModifiedAfter  { get; set; }
    public DateTime? ModifiedBefore { get; set; }
    public string  SortBy          { get; set; } = "name";
    public bool    SortDescending  { get; set; }
    public int     Page            { get; set; } = 1;
    /// <summary>
    /// 0 means no paging; every match is returned on one page.
    /// </summary>
    public int     PageSize        { get; set; }
}

public class SearchResult
{
    public List<FileItem> Items        { get; set; } = new();
    /// <summary>
    /// The number of matches before paging; Items holds only the requested page.
    /// </summary>
    public int            TotalCount   { get; set; }
    public int            Page         { get; set; }
    public int            PageSize     { get; set; }
    public int            TotalPages   { get; set; }
    public TimeSpan       SearchDuration { get; set; }
    public SearchQuery    Query        { get; set; }
}
