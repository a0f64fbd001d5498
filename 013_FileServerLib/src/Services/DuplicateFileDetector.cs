/*
 * Holds plain data types for duplicate-file and similar-image scans and for resolving a duplicate
 * group. Options set the scope, visibility predicates, size floor, paging, time budget and
 * threshold. Results report scan counts, whether the scan finished, whether it was truncated,
 * totals, and one page of groups or clusters.
 */
namespace FileServerLib.Services;

/// <summary>
/// Options for a query that finds exact duplicates using cached content hashes.
/// </summary>
public sealed class DedupeScanOptions
{
    public string BasePath { get; init; } = "/";
    /// <summary>
    /// Required, so every options object must supply a visibility test for paths.
    /// </summary>
    public required Func<string, bool> IsVisible { get; init; }
    /// <summary>
    /// Optional; left null when no directory test is given.
    /// </summary>
    public Func<string, bool>? IsDirectoryVisible { get; init; }
    public FileServerLib.Models.User? User { get; init; }
    /// <summary>Ignore files smaller than this (in bytes; empty files and tiny crumbs are noise).</summary>
    public long MinSizeBytes { get; init; } = 1024;
    /// <summary>
    /// Limit and Offset select the page of groups returned; the result echoes both back.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; }
    /// <summary>
    /// Defaults to 20 seconds.
    /// </summary>
    public TimeSpan Budget { get; init; } = TimeSpan.FromSeconds(20);
    public int Threshold { get; init; } = 6;
}

public sealed class DuplicateFile
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }
}

public sealed class DuplicateGroup
{
    public string Hash { get; init; } = "";
    public long Size { get; init; }
    /// <summary>Number of files in this group.</summary>
    public int Count => Files.Count;
    public long WastedBytes { get; init; }
    public List<DuplicateFile> Files { get; init; } = new();
}

public sealed class DuplicateScanResult
{
    /// <summary>
    /// Echoes the scanned path, defaulting to the root "/".
    /// </summary>
    public string Path { get; init; } = "/";
    /// <summary>The bound below which files are ignored.</summary>
    public long MinSizeBytes { get; init; }
    public long ScannedFiles { get; init; }
    /// <summary>Files sharing their size with another file — the only ones that can be duplicates.</summary>
    public int CandidateFiles { get; init; }
    public int HashedFiles { get; init; }
    public int PendingFiles { get; init; }
    public bool Complete { get; init; }
    public bool Truncated { get; init; }
    public int TotalGroups { get; init; }
    public int TotalDuplicateFiles { get; init; }
    public long TotalWastedBytes { get; init; }
    /// <summary>A page of the groups.</summary>
    public List<DuplicateGroup> Groups { get; init; } = new();
    public int Offset { get; init; }
    public int Limit { get; init; }
    public long ElapsedMs { get; init; }
}

public sealed class SimilarImage
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }
    /// <summary>Hamming distance to the seed of the cluster; 0 for the seed itself.</summary>
    public int Distance { get; init; }
}

public sealed class SimilarCluster
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Computed from Images on each read, so it always matches the list.
    /// </summary>
    public int Count => Images.Count;
    public long TotalBytes { get; init; }
    public List<SimilarImage> Images { get; init; } = new();
}

public sealed class SimilarScanResult
{
    public string Path { get; init; } = "/";
    public int Threshold { get; init; }
    public long ScannedFiles { get; init; }
    public int HashedImages { get; init; }
    public int PendingImages { get; init; }
    public int Undecodable { get; init; }
    public int TooLarge { get; init; }
    public bool Complete { get; init; }
    public bool Truncated { get; init; }
    public int TotalClusters { get; init; }
    public int TotalImagesInClusters { get; init; }
    public List<SimilarCluster> Clusters { get; init; } = new();
    public int Offset { get; init; }
    public int Limit { get; init; }
    public long ElapsedMs { get; init; }
}

public sealed class ResolveItem
{
    public string Path { get; init; } = "";
    public bool Deleted { get; init; }
    public string? Reason { get; init; }
    public long Size { get; init; }
}

public sealed class ResolveResult
{
    public string Keep { get; init; } = "";
    public string? KeepSha256 { get; init; }
    public List<ResolveItem> Items { get; init; } = new();
    /// <summary>
    /// Computed on each read from Items; only entries marked Deleted count.
    /// </summary>
    public int DeletedCount => Items.Count(i => i.Deleted);
    /// <summary>
    /// Sums only deleted items; for example, items of 10 and 20 bytes with just the first deleted
    /// free 10 bytes.
    /// </summary>
    public long FreedBytes => Items.Where(i => i.Deleted).Sum(i => i.Size);
    /// <summary>
    /// AbortStatus and AbortReason accompany this flag.
    /// </summary>
    public bool Aborted { get; init; }
    public int AbortStatus { get; init; }
    public string? AbortReason { get; init; }
}
