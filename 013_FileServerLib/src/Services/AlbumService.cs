/*
 * Plain data shapes for an album and the users it is shared with. An album names its owner, lists
 * asset ids, keeps timestamps and a sort order, and holds its shares inline as a list.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FileServerLib.Services;

public class AlbumMeta
{
    /// <summary>
    /// The default is a fresh GUID string, so each new instance gets a distinct id unless one is
    /// assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string OwnerId { get; set; } = "";
    public string AlbumName { get; set; } = "New Album";
    public string Description { get; set; } = "";
    public List<string> AssetIds { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? ThumbnailAssetId { get; set; }
    public bool IsActivityEnabled { get; set; } = false;
    public string Order { get; set; } = "desc";
    public List<AlbumShare> SharedWith { get; set; } = new();
}

public class AlbumShare
{
    public string UserId { get; set; } = "";
    /// <summary>
    /// A new share allows upload and edit but not delete until these flags are set otherwise.
    /// </summary>
    public string Role { get; set; } = "editor";
    public bool CanUpload { get; set; } = true;
    public bool CanEdit { get; set; } = true;
    public bool CanDelete { get; set; } = false;
    public DateTime SharedAt { get; set; } = DateTime.UtcNow;
}
