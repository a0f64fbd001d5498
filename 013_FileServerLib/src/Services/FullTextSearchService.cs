/*
 * These are data shapes for full-text search. A query carries matching, sorting and paging
 * options, and a result carries the matches along with file counts and the elapsed time. Each
 * match records its file, position, surrounding context and relevance. A per-file record holds the
 * extracted text with its size, word count and timestamps.
 */
namespace FileServerLib.Services;

#region Models

public class FullTextSearchQuery
{
    public string SearchTerm { get; set; } = "";
    /// <summary>
    /// The property is nullable, but it holds '/' unless it is assigned.
    /// </summary>
    public string? BasePath { get; set; } = "/";
    public bool Recursive { get; set; } = true;
    public bool CaseSensitive { get; set; }
    public bool WholeWord { get; set; }
    public bool UseRegex { get; set; }
    public int ContextLength { get; set; } = 100;
    public int MaxMatchesPerFile { get; set; } = 10;
    public string SortBy { get; set; } = "relevance";
    public bool SortDescending { get; set; } = true;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public bool IncludeRecycleBin { get; set; } = false;
}

public class FullTextSearchResult
{
    public List<DocumentSearchMatch> Matches { get; set; } = new();
    public int TotalMatches { get; set; }
    public int FilesSearched { get; set; }
    public int FilesWithMatches { get; set; }
    public TimeSpan SearchDuration { get; set; }
    /// <summary>
    /// This echoes the query that produced the result and defaults to a query with default options.
    /// </summary>
    public FullTextSearchQuery Query { get; set; } = new();
}

public class DocumentSearchMatch
{
    public string FilePath { get; set; } = "";
    public string FileType { get; set; } = "";
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public string MatchedText { get; set; } = "";
    public string Context { get; set; } = "";
    public int LineNumber { get; set; }
    public int Position { get; set; }
    public double Relevance { get; set; }
    /// <summary>The match lies in text recognised from an image (OCR).</summary>
    public bool Ocr { get; set; }
}

public class DocumentIndex
{
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime IndexedAt { get; set; }
    /// <summary>
    /// Set to the UTC construction time unless assigned.
    /// </summary>
    public DateTime LastAccessed { get; set; } = DateTime.UtcNow;
    public string Content { get; set; } = "";
    public int WordCount { get; set; }
    public string FileType { get; set; } = "";
}

#endregion
