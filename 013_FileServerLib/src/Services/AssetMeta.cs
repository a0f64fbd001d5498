/*
 * Plain data shape describing one stored media file: its owner, where it lives, its checksum and
 * size, its timestamps, and its device origin. It also carries state flags and optional location,
 * camera and duration details.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FileServerLib.Services;

public class AssetMeta
{
    /// <summary>
    /// The default is a fresh GUID string, so each new instance gets a distinct id unless one is
    /// assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string OwnerId { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Checksum { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// Without explicit values, an asset is described as a JPEG image.
    /// </summary>
    public string Type { get; set; } = "IMAGE";
    /// <summary>
    /// All three timestamps default to the UTC time of construction, so unset values look current
    /// rather than empty.
    /// </summary>
    public DateTime FileCreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime FileModifiedAt { get; set; } = DateTime.UtcNow;
    public DateTime LocalDateTime { get; set; } = DateTime.UtcNow;
    public string MimeType { get; set; } = "image/jpeg";
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceAssetId { get; set; } = string.Empty;
    public bool IsFavorite { get; set; } = false;
    public bool IsArchived { get; set; } = false;
    public bool IsTrashed { get; set; } = false;
    public bool IsEncrypted { get; set; } = false;
    /// <summary>
    /// Location, camera and duration fields are nullable, so "unknown" stays distinct from zero or
    /// empty.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? ExifMake { get; set; }
    public string? ExifModel { get; set; }
    public double? DurationSeconds { get; set; }
}
