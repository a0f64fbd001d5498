using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FileServerLib.Models;

/// <summary>A link that opens a file (download or view) or a folder drop (upload) without an account.</summary>
public class PublicLink
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = PublicLinkKinds.Download;
    public string FilePath { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    /// <summary>Password hash; null when the link has no password.</summary>
    public string? Password { get; set; }
    public string? AllowedIp { get; set; }
    public int? MaxAccessCount { get; set; }
    public int AccessCount { get; set; }
    public DateTime? LastAccessAt { get; set; }
    public string? Title { get; set; }

    // Upload links
    public bool RequireName { get; set; }
    public bool AllowMessage { get; set; }
    public List<string>? AllowedExtensions { get; set; }
    public List<string>? BlockedExtensions { get; set; }
    public long? MaxFileBytes { get; set; }
    public int? MaxFiles { get; set; }
    public long? MaxTotalBytes { get; set; }
    public int UploadedFiles { get; set; }
    public long UploadedBytes { get; set; }
    /// <summary>Uploads reserved but not yet committed; not persisted.</summary>
    [JsonIgnore]
    public int PendingFiles { get; set; }
    [JsonIgnore]
    public long PendingBytes { get; set; }

    [JsonIgnore]
    public bool IsUpload => Kind == PublicLinkKinds.Upload;
    [JsonIgnore]
    public bool IsView => Kind == PublicLinkKinds.View;
    [JsonIgnore]
    public bool IsKnownKind => PublicLinkKinds.IsKnown(Kind);

    public bool IsExpired() => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value;

    /// <summary>True when the download count or the upload file/byte quota is used up.</summary>
    public bool IsExhausted()
    {
        if (IsUpload)
        {
            return (MaxFiles.HasValue && UploadedFiles >= MaxFiles.Value)
                || (MaxTotalBytes.HasValue && UploadedBytes >= MaxTotalBytes.Value);
        }
        return MaxAccessCount.HasValue && AccessCount >= MaxAccessCount.Value;
    }

    public bool IsValid() => !IsExpired() && !IsExhausted();

    public string GetPublicUrl(string baseUrl) => $"{baseUrl.TrimEnd('/')}/public/{Id}";
}

/// <summary>Body of /api/publiclink/create.</summary>
public class CreatePublicLinkRequest
{
    public string FilePath { get; set; } = string.Empty;
    public string? Kind { get; set; }
    public string? Password { get; set; }
    public int? ExpirationDays { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? MaxDownloads { get; set; }
    public string? AllowedIp { get; set; }
    public string? UnlockToken { get; set; }
    public bool OneTime { get; set; }
    public string? Title { get; set; }
    public bool RequireName { get; set; }
    public bool AllowMessage { get; set; }
    public List<string>? AllowedExtensions { get; set; }
    public List<string>? BlockedExtensions { get; set; }
    public long? MaxFileBytes { get; set; }
    public int? MaxFiles { get; set; }
    public long? MaxTotalBytes { get; set; }
}
