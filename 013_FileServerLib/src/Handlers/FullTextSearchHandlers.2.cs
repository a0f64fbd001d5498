/*
 * Exposes HTTP endpoints for full-text search, single-file indexing, clearing the index cache and
 * listing searchable extensions. Each handler checks the caller's permission first and reads a
 * JSON body where one is needed. It then passes the work to DocumentIndexService and writes a JSON
 * reply through HttpHelpers. Every handler returns true on every path, including permission
 * failures, bad input and caught exceptions, so the outcome is carried only by the HTTP status and
 * body.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Services;
using FileServerLib.Models;
using FileServerLib.Http;

namespace FileServerLib.Handlers;

public class FullTextSearchHandlers
{
    private readonly DocumentIndexService _indexService;
    private readonly FileSystemService _fileService;
    private readonly UserManager _userManager;

    public FullTextSearchHandlers(
        DocumentIndexService indexService, 
        FileSystemService fileService, 
        UserManager userManager)
    {
        _indexService = indexService;
        _fileService = fileService;
        _userManager = userManager;
    }

    public async Task<bool> HandleFullTextSearchAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // A null user and a user without View permission both get 403 before the request body
            // is read.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to search");
                return true;
            }

            var body = await HttpHelpers.ReadRequestBody(context.Request);
            // Property names bind case-insensitively, so "searchTerm" and "SearchTerm" both fill
            // SearchTerm. Malformed JSON throws, and the catch below turns that into a 500 rather
            // than a 400; a literal JSON null yields null and gets the 400 below.
            var searchRequest = JsonSerializer.Deserialize<FullTextSearchRequest>(body, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // SearchTerm defaults to "", so an omitted property reaches this check too; a
            // whitespace-only term such as "   " is also rejected.
            if (searchRequest == null || string.IsNullOrWhiteSpace(searchRequest.SearchTerm))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Search term is required");
                return true;
            }

            var query = new FullTextSearchQuery
            {
                BasePath = searchRequest.Path ?? "/",
                SearchTerm = searchRequest.SearchTerm,
                Recursive = searchRequest.Recursive ?? true,
                CaseSensitive = searchRequest.CaseSensitive ?? false,
                WholeWord = searchRequest.WholeWord ?? false,
                UseRegex = searchRequest.UseRegex ?? false,
                IncludeRecycleBin = searchRequest.IncludeRecycleBin ?? false,
                ContextLength = searchRequest.ContextLength ?? 100,
                MaxMatchesPerFile = searchRequest.MaxMatchesPerFile ?? 10,
                SortBy = searchRequest.SortBy ?? "relevance",
                SortDescending = searchRequest.SortDescending ?? true,
                Page = searchRequest.Page ?? 1,
                PageSize = searchRequest.PageSize ?? 50
            };

            var result = await _indexService.SearchAsync(query);

            // Relevance is rounded to two places (0.876 becomes 0.88). Duration is sent as text,
            // so 12.3456 ms becomes "12.35ms". fileName is taken from the last segment of each
            // match's path, and only six of the query's settings are echoed back.
            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                matches = result.Matches.Select(m => new
                {
                    filePath = m.FilePath,
                    fileName = System.IO.Path.GetFileName(m.FilePath),
                    fileType = m.FileType,
                    fileSize = m.FileSize,
                    lastModified = m.LastModified,
                    matchedText = m.MatchedText,
                    context = m.Context,
                    lineNumber = m.LineNumber,
                    position = m.Position,
                    relevance = Math.Round(m.Relevance, 2)
                }),
                totalMatches = result.TotalMatches,
                filesSearched = result.FilesSearched,
                filesWithMatches = result.FilesWithMatches,
                duration = $"{result.SearchDuration.TotalMilliseconds:F2}ms",
                query = new
                {
                    searchTerm = query.SearchTerm,
                    basePath = query.BasePath,
                    recursive = query.Recursive,
                    caseSensitive = query.CaseSensitive,
                    wholeWord = query.WholeWord,
                    useRegex = query.UseRegex
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            // The exception message is included verbatim in the 500 reply.
            await HttpHelpers.SendErrorResponse(context, 500, $"Search failed: {ex.Message}");
            return true;
        }
    }

    public async Task<bool> HandleIndexFileAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // Indexing a file asks only for View, the same permission that search needs.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to index");
                return true;
            }

            var body = await HttpHelpers.ReadRequestBody(context.Request);
            var indexRequest = JsonSerializer.Deserialize<IndexFileRequest>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (indexRequest == null || string.IsNullOrWhiteSpace(indexRequest.FilePath))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "File path is required");
                return true;
            }

            var index = await _indexService.IndexFileAsync(indexRequest.FilePath);

            // A null result covers both an unsupported type and a missing file, and both are
            // reported as 400, so a client cannot tell them apart.
            if (index == null)
            {
                await HttpHelpers.SendErrorResponse(context, 400, 
                    "Failed to index file (unsupported type or file not found)");
                return true;
            }

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                index = new
                {
                    filePath = index.FilePath,
                    fileSize = index.FileSize,
                    lastModified = index.LastModified,
                    indexedAt = index.IndexedAt,
                    wordCount = index.WordCount,
                    fileType = index.FileType
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Indexing failed: {ex.Message}");
            return true;
        }
    }

    public async Task<bool> HandleClearIndexAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // Clearing the cache is the only action here that needs Admin.
            if (user == null || !user.HasPermission(FilePermission.Admin))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "Admin permission required");
                return true;
            }

            _indexService.ClearIndex();

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                message = "Index cache cleared"
            });

            return true;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, 
                $"Failed to clear index: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// The user argument is never checked, so this list is returned even when user is null.
    /// </summary>
    public async Task<bool> HandleGetSupportedTypesAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // The list is fixed, and all repeats the four groups in order (4 + 8 + 9 + 2 = 23
            // entries). An extension added to a group has to be added to all by hand as well.
            var types = new
            {
                documents = new[] { ".pdf", ".docx", ".xlsx", ".pptx" },
                text = new[] { ".txt", ".log", ".csv", ".json", ".xml", ".html", ".css", ".sql" },
                code = new[] { ".cs", ".js", ".ts", ".py", ".java", ".cpp", ".go", ".php", ".rb" },
                markdown = new[] { ".md", ".markdown" },
                all = new[] { 
                    ".pdf", ".docx", ".xlsx", ".pptx", ".txt", ".log", ".csv", ".json", ".xml",
                    ".html", ".css", ".sql", ".cs", ".js", ".ts", ".py", ".java", ".cpp", ".go", 
                    ".php", ".rb", ".md", ".markdown"
                }
            };

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                supportedTypes = types
            });

            return true;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, ex.Message);
            return true;
        }
    }
}

// Request DTOs
public class FullTextSearchRequest
{
    /// <summary>
    /// The nullable properties let the handler tell an omitted field from an explicit one and apply
    /// its own default; a null Path becomes "/".
    /// </summary>
    public string? Path { get; set; }
    public string SearchTerm { get; set; } = "";
    public bool? Recursive { get; set; }
    public bool? CaseSensitive { get; set; }
    public bool? WholeWord { get; set; }
    public bool? UseRegex { get; set; }
    public bool? IncludeRecycleBin { get; set; }
    public int? ContextLength { get; set; }
    public int? MaxMatchesPerFile { get; set; }
    public string? SortBy { get; set; }
    public bool? SortDescending { get; set; }
    public int? Page { get; set; }
    public int? PageSize { get; set; }
}

public class IndexFileRequest
{
    /// <summary>
    /// Defaulting to "" means a body without filePath reaches the whitespace check and gets 400
    /// instead of a null reference.
    /// </summary>
    public string FilePath { get; set; } = "";
}
