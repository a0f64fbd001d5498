/*
 * Plain data shape for a shared link: its key, owner, an optional album id and asset ids, an
 * optional expiry, password and description, and flags that default to allowing download and
 * metadata but not upload.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FileServerLib.Services;

public class SharedLinkMeta
{
    /// <summary>
    /// Unlike the album and asset ids, Id and Key start empty and must be assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string? AlbumId { get; set; }
    public List<string> AssetIds { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public string? Password { get; set; }
    public string? Description { get; set; }
    public bool AllowUpload { get; set; } = false;
    public bool AllowDownload { get; set; } = true;
    public bool ShowMetadata { get; set; } = true;
}
