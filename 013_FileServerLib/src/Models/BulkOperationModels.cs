using System;
using System.Collections.Generic;

namespace FileServerLib.Models;

public class BulkOperationRequest
{
    public List<string> Paths { get; set; } = new();
    public string? UnlockToken { get; set; }
}

public class BulkMoveRequest
{
    public List<string> Paths { get; set; } = new();
    public string DestinationPath { get; set; } = string.Empty;
    public string? SourceUnlockToken { get; set; }
    public string? DestinationUnlockToken { get; set; }
}

public class BulkCopyRequest : BulkMoveRequest
{
}

public class BulkDownloadRequest
{
    public List<string> Paths { get; set; } = new();
    public string? ArchiveName { get; set; }
}

public class BulkShareRequest
{
    public List<string> Paths { get; set; } = new();
    public string? Password { get; set; }
    public int? ExpirationDays { get; set; }
    public int? MaxDownloads { get; set; }
    public string? UnlockToken { get; set; }
}

public class BulkOperationResult
{
    public int TotalItems { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<BulkOperationError> Errors { get; set; } = new();
}

public class BulkOperationError
{
    public string Path { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public class ShareLinkInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string LinkId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool HasPassword { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class BulkShareResult
{
    public List<ShareLinkInfo> Links { get; set; } = new();
    public int TotalLinks { get; set; }
}

public class BulkZipShareResult
{
    public string ZipFileName { get; set; } = string.Empty;
    public string LinkId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public bool HasPassword { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int FileCount { get; set; }
}

public class BackupRunRequest
{
    public string ProviderId { get; set; } = string.Empty;
}

public class BackupRestoreRequest
{
    public string ProviderId { get; set; } = string.Empty;
    public string? SnapshotId { get; set; }
    public bool OverwriteExistingFiles { get; set; }
}
