/*
 * Serves the HTTP side of full-text search: searching document contents, reindexing one file,
 * reporting index status, starting a rebuild, clearing the index and listing covered extensions.
 * Most handlers first check the caller's permission, then parse and check the JSON body where
 * there is one, call DocumentIndexService and write a JSON envelope holding success plus data or
 * message. Paths taken from a request go through RequestAccess.Require. Its
 * RequestRejectedException is rethrown so the code above the handler answers it, while other
 * exceptions become 500 responses. Search also passes the index a per-path visibility callback, so
 * each user's path rules apply to the hits.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers;

/// <summary>
/// Full text search handlers
/// </summary>
public class FullTextSearchHandlers
{
    /// <summary>
    /// Upper bounds used by Math.Clamp when the search query is built, so an oversized request
    /// value is cut down rather than refused; only the search term is refused, once it passes 1000
    /// characters.
    /// </summary>
    private const int MaxSearchTermLength = 1000;
    private const int MaxContextLength = 500;
    private const int MaxMatchesPerFileLimit = 100;
    private const int MaxPageSize = 200;

    /// <summary>
    /// Every handler here except the supported-types one sends its work to _indexService.
    /// </summary>
    private readonly DocumentIndexService _indexService;
    private readonly FileSystemService _fileService;
    private readonly UserManager _userManager;

    public FullTextSearchHandlers(DocumentIndexService indexService, FileSystemService fileService, UserManager userManager)
    {
        _indexService = indexService;
        _fileService = fileService;
        _userManager = userManager;
    }

    /// <summary>
    /// POST /api/fulltext/search — search inside document contents.
    /// </summary>
    public async Task<bool> HandleFullTextSearchAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // A null user and a user without View permission both get 403 before the body is read.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to search");
                return true;
            }

            var body = await HttpHelpers.ReadRequestBody(context.Request);
            // Case-insensitive binding accepts both "searchTerm" and "SearchTerm". Malformed JSON
            // throws JsonException, which becomes a 400 below. A body of literal null deserializes
            // to null, hence the null check that follows.
            var request = JsonSerializer.Deserialize<FullTextSearchRequest>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (request == null || string.IsNullOrWhiteSpace(request.SearchTerm))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Search term is required");
                return true;
            }

            // Length counts UTF-16 chars and runs only after the blank check has passed.
            if (request.SearchTerm.Length > MaxSearchTermLength)
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Search term is too long");
                return true;
            }

            // A missing Path means the root "/". Require returns the path to search or throws
            // RequestRejectedException, which the catch below rethrows.
            var basePath = RequestAccess.Require(request.Path ?? "/", FilePermission.View);

            // Absent options fall back to defaults: recursive, case-insensitive, not whole-word,
            // no regex, relevance order, descending, page 1, 50 per page. Worked clamps:
            // ContextLength 900 gives 500 and -5 gives 0; MaxMatchesPerFile 0 gives 1; Page -3
            // gives 1; PageSize 1000 gives 200. The recycle bin is searched only when asked for
            // and the user also holds Admin.
            var query = new FullTextSearchQuery
            {
                BasePath = basePath,
                SearchTerm = request.SearchTerm,
                Recursive = request.Recursive ?? true,
                CaseSensitive = request.CaseSensitive ?? false,
                WholeWord = request.WholeWord ?? false,
                UseRegex = request.UseRegex ?? false,
                IncludeRecycleBin = (request.IncludeRecycleBin ?? false) && user.HasPermission(FilePermission.Admin),
                ContextLength = Math.Clamp(request.ContextLength ?? 100, 0, MaxContextLength),
                MaxMatchesPerFile = Math.Clamp(request.MaxMatchesPerFile ?? 10, 1, MaxMatchesPerFileLimit),
                SortBy = request.SortBy ?? "relevance",
                SortDescending = request.SortDescending ?? true,
                Page = Math.Max(1, request.Page ?? 1),
                PageSize = Math.Clamp(request.PageSize ?? 50, 1, MaxPageSize)
            };

            // Runs once for each path the index offers. Only RequestRejectedException maps to
            // false; any other exception from Require escapes the callback into SearchAsync.
            bool Visible(string path)
            {
                try
                {
                    // The index spans the whole tree; hide entries the caller's
                    // user cannot already reach.
                    RequestAccess.Require(path, FilePermission.View);
                    return true;
                }
                catch (RequestRejectedException)
                {
                    return false;
                }
            }

            var result = await _indexService.SearchAsync(query, Visible);

            // fileName is the last segment of FilePath. relevance is rounded to two places, so
            // 0.8567 becomes 0.86, and a 12.3456 ms search is shown as "12.35ms". The echoed query
            // holds the values after defaults and the path returned by Require, not the raw
            // request fields.
            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                data = new
                {
                    matches = result.Matches.Select(m => new
                    {
                        filePath = m.FilePath,
                        fileName = Path.GetFileName(m.FilePath),
                        fileType = m.FileType,
                        fileSize = m.FileSize,
                        lastModified = m.LastModified,
                        matchedText = m.MatchedText,
                        context = m.Context,
                        lineNumber = m.LineNumber,
                        position = m.Position,
                        relevance = Math.Round(m.Relevance, 2),
                        ocr = m.Ocr
                    }),
                    totalMatches = result.TotalMatches,
                    filesSearched = result.FilesSearched,
                    filesWithMatches = result.FilesWithMatches,
                    searchDuration = $"{result.SearchDuration.TotalMilliseconds:F2}ms",
                    query = new
                    {
                        searchTerm = query.SearchTerm,
                        path = query.BasePath,
                        recursive = query.Recursive,
                        caseSensitive = query.CaseSensitive,
                        wholeWord = query.WholeWord,
                        useRegex = query.UseRegex
                    }
                }
            });
            return true;
        }
        catch (RequestRejectedException)
        {
            // This catch must come before the general one, or Exception would turn an access
            // refusal into a 500.
            throw;
        }
        catch (JsonException)
        {
            await HttpHelpers.SendErrorResponse(context, 400, "Invalid request body");
            return true;
        }
        catch (Exception ex)
        {
            // The exception message goes to the client inside the error text.
            await HttpHelpers.SendErrorResponse(context, 500, $"Search failed: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// POST /api/fulltext/index-file — (re)index one file so the index picks it up.
    /// </summary>
    public async Task<bool> HandleIndexFileAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // Reindexing needs only View permission, the same level as searching.
            if (user == null || !user.HasPermission(FilePermission.View))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "No permission to index");
                return true;
            }

            var body = await HttpHelpers.ReadRequestBody(context.Request);
            // This handler has no JsonException catch, so a malformed body reaches the general
            // catch and is answered with 500.
            var request = JsonSerializer.Deserialize<IndexFileRequest>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (request == null || string.IsNullOrWhiteSpace(request.FilePath))
            {
                await HttpHelpers.SendErrorResponse(context, 400, "File path is required");
                return true;
            }

            // The file path must pass the same access check as a search base path, and the
            // returned path is what gets indexed.
            var filePath = RequestAccess.Require(request.FilePath, FilePermission.View);

            var index = await _indexService.IndexFileAsync(filePath);
            // Any null result is answered with 400 and one fixed message, whatever the reason
            // inside IndexFileAsync.
            if (index == null)
            {
                await HttpHelpers.SendErrorResponse(context, 400, "Failed to index file (unsupported type or file not found)");
                return true;
            }

            // Reports the metadata of the index entry that IndexFileAsync just returned.
            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                data = new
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
        catch (RequestRejectedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Indexing failed: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// GET /api/fulltext/status — index state and statistics.
    /// </summary>
    public async Task<bool> HandleStatusAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // One status snapshot feeds both response shapes, so the fields they share agree with
            // each other.
            var s = _indexService.GetStatus();
            // isAdmin picks which of the two shapes below is sent.
            var isAdmin = user == null || user.HasPermission(FilePermission.Admin);

            // The admin shape exposes queue, segment, cache, failure and OCR counters. The other
            // shape keeps a few state fields, and its indexedDocuments is computed per user by
            // CountVisibleDocuments from the user's RootPath ("/" when unset) and username, not
            // taken from the global count.
            object data = isAdmin
                ? new
                {
                    enabled = s.Enabled,
                    persistent = s.Persistent,
                    state = s.State,
                    ready = s.Ready,
                    reconciling = s.Reconciling,
                    paused = s.Paused,
                    indexedDocuments = s.IndexedDocuments,
                    skippedDocuments = s.SkippedDocuments,
                    segments = s.Segments,
                    queue = s.Queue,
                    pendingFlush = s.PendingFlush,
                    lastReconcileUtc = s.LastReconcileUtc,
                    indexBytes = s.IndexBytes,
                    cacheEntries = s.CacheEntries,
                    cacheChars = s.CacheChars,
                    rebuiltAtStart = s.RebuiltAtStart,
                    tooLargeSkipped = s.TooLargeSkipped,
                    failedExtractions = s.FailedExtractions,
                    indexedThisSession = s.IndexedThisSession,
                    ocr = new
                    {
                        enabled = s.Ocr.Enabled,
                        active = s.Ocr.Active,
                        engineFound = s.Ocr.EngineFound,
                        engineVersion = s.Ocr.EngineVersion,
                        pdfRenderFound = s.Ocr.PdfRenderFound,
                        languages = s.Ocr.Languages,
                        queued = s.Ocr.Queued,
                        running = s.Ocr.Running,
                        done = s.Ocr.Done,
                        noText = s.Ocr.NoText,
                        failed = s.Ocr.Failed,
                        documents = s.Ocr.Documents,
                        lastError = s.Ocr.LastError
                    },
                }
                : new
                {
                    enabled = s.Enabled,
                    persistent = s.Persistent,
                    state = s.State,
                    ready = s.Ready,
                    indexedDocuments = _indexService.CountVisibleDocuments(user!.RootPath ?? "/", user.Username),
                    queue = s.Queue,
                    lastReconcileUtc = s.LastReconcileUtc,
                    ocr = new { enabled = s.Ocr.Enabled, engineFound = s.Ocr.EngineFound }
                };

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                data
            });
            return true;
        }
        catch (RequestRejectedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Could not read the index status: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// POST /api/fulltext/rebuild — drop the index and queue a full crawl.
    /// The build runs in the background; searches keep working meanwhile.
    /// </summary>
    public async Task<bool> HandleRebuildAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // Only Admin may rebuild, even though MapRoutes also attaches Admin to this route.
            if (user == null || !user.HasPermission(FilePermission.Admin))
            {
                await HttpHelpers.SendErrorResponse(context, 403, "Admin permission required");
                return true;
            }

            // RequestRebuild is called synchronously and not awaited, so the success reply goes
            // out as soon as it returns.
            _indexService.RequestRebuild();

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                message = "The full-text index is being rebuilt in the background. Searches keep working meanwhile."
            });
            return true;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, $"Failed to start the rebuild: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// POST /api/fulltext/clear-index — clear the index (admin only)
    /// </summary>
    public async Task<bool> HandleClearIndexAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // Clearing needs Admin. The handler makes no path checks, so it has no
            // RequestRejectedException catch.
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
            await HttpHelpers.SendErrorResponse(context, 500, $"Failed to clear index: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// GET /api/fulltext/supported-types — file types the index covers.
    /// </summary>
    public async Task<bool> HandleGetSupportedTypesAsync(HttpListenerContext context, User? user)
    {
        try
        {
            // A fixed list with no permission check; user is not read. "all" repeats the four
            // groups in the same order, 23 extensions in all, so a new extension has to be added
            // both to its group and to "all".
            var supportedTypes = new
            {
                documents = new[] { ".pdf", ".docx", ".xlsx", ".pptx" },
                text = new[] { ".txt", ".log", ".csv", ".json", ".xml", ".html", ".css", ".sql" },
                code = new[] { ".cs", ".js", ".ts", ".py", ".java", ".cpp", ".go", ".php", ".rb" },
                markdown = new[] { ".md", ".markdown" },
                all = new[]
                {
                    ".pdf", ".docx", ".xlsx", ".pptx",
                    ".txt", ".log", ".csv", ".json", ".xml", ".html", ".css", ".sql",
                    ".cs", ".js", ".ts", ".py", ".java", ".cpp", ".go", ".php", ".rb",
                    ".md", ".markdown"
                },
            };

            await HttpHelpers.SendJsonResponse(context, new
            {
                success = true,
                data = supportedTypes
            });
            return true;
        }
        catch (Exception ex)
        {
            await HttpHelpers.SendErrorResponse(context, 500, ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Registers the status and rebuild handlers under their method and path, passing View or Admin
    /// with each route.
    /// </summary>
    public void MapRoutes(RouteTableBuilder builder)
    {
        // The status route carries View, and the handler still narrows the reply for non-admin
        // users.
        builder.Map("GET", "/api/fulltext/status", FilePermission.View, (ctx, user) => HandleStatusAsync(ctx, user));
        builder.Map("POST", "/api/fulltext/rebuild", FilePermission.Admin, (ctx, user) => HandleRebuildAsync(ctx, user));
    }
}

/// <summary>
/// Every option is nullable so an absent field falls back to the handler's default. SearchTerm
/// starts as "", so a body without it fails the blank check with 400.
/// </summary>
public class FullTextSearchRequest
{
    public string SearchTerm { get; set; } = "";
    public string? Path { get; set; }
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

/// <summary>
/// FilePath starts as "", so a body without it is answered with 400 "File path is required".
/// </summary>
public class IndexFileRequest
{
    public string FilePath { get; set; } = "";
}
