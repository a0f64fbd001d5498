using System.Security.Cryptography;
using FileServerLib;
using FileServerLib.Services;

namespace ImmichCompatModels;

/// <summary>Body of POST /api/assets/thumbnails/generate.</summary>
public sealed class ThumbGenerateRequest
{
    public List<string> Ids { get; set; } = new();
    public bool Force { get; set; }
    public int? TimeSeconds { get; set; }
}

/// <summary>Per-user progress of a background thumbnail generation run.</summary>
public sealed class ThumbGenerationProgress
{
    public bool Running { get; set; }
    public int Total { get; set; }
    public int Done { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int? VideoTimeSeconds { get; set; }
    public string? CurrentFile { get; set; }
    public string? Error { get; set; }
    public List<string> Errors { get; set; } = new();
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A cached JSON response, held in memory or as a file on disk.</summary>
public sealed class SnapshotPayload
{
    public byte[]? JsonBytes { get; set; }
    public string? JsonPath { get; set; }
}

public sealed class SnapshotMemoryEntry
{
    public string VersionKey { get; set; } = string.Empty;
    public byte[] JsonBytes { get; set; } = Array.Empty<byte>();
    public DateTime LastAccessUtc { get; set; }
    public long SizeBytes => JsonBytes.LongLength;
}

public sealed class SearchIndexDocument
{
    public int Version { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public List<SearchIndexEntry> Entries { get; set; } = new();
}

public sealed class SearchIndexEntry
{
    public string AssetId { get; set; } = string.Empty;
    public string VersionKey { get; set; } = string.Empty;
    public string SearchBlob { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public string FileNameWithoutExtension { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? PlaceDisplayName { get; set; }
    public string? Notes { get; set; }
    public string? TagNames { get; set; }
    public List<string> TagNameList { get; set; } = new();
    public List<string> TagIds { get; set; } = new();
    public int Rating { get; set; }
}

public sealed class MemoryState
{
    public bool IsSaved { get; set; }
    public DateTime? SeenAtUtc { get; set; }
    public DateTime? ShowAtUtc { get; set; }
    public DateTime? HideAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

public sealed class MemoryView
{
    public string Id { get; set; } = string.Empty;
    public int Year { get; set; }
    public DateTime MemoryAtUtc { get; set; }
    public List<AssetMeta> Assets { get; set; } = new();
}

public sealed class StackState
{
    public string Id { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string PrimaryAssetId { get; set; } = string.Empty;
    public List<string> AssetIds { get; set; } = new();
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class NotificationState
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ReadAtUtc { get; set; }
}

public sealed class ActivityState
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string AlbumId { get; set; } = string.Empty;
    public string? AssetId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class JobState
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string QueueName { get; set; } = string.Empty;
    public string JobName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public Dictionary<string, string>? Data { get; set; }
}

/// <summary>What ImmichCompatHandlerBase persists of ImmichCompatState.</summary>
public sealed class CompatStateDocument
{
    public bool AdminOnboardingComplete { get; set; }
    public string? ReverseGeocodingLastImportFileName { get; set; }
    public DateTime? ReverseGeocodingLastUpdateUtc { get; set; }
    public string? VersionCheckReleaseVersion { get; set; }
    public DateTime? VersionCheckCheckedAtUtc { get; set; }
    public List<NotificationState> Notifications { get; set; } = new();
    public List<ActivityState> Activities { get; set; } = new();
    public List<JobState> Jobs { get; set; } = new();
}

/// <summary>
/// A parsed multipart body. The whole body sits in one temp file; file parts are windows into it.
/// Dispose deletes the temp file.
/// </summary>
public sealed class MultipartData : IDisposable
{
    public string? BodyFilePath { get; set; }
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MultipartFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public void Dispose()
    {
        if (BodyFilePath != null) TempFiles.Release(BodyFilePath);
    }
}

/// <summary>One file part of a <see cref="MultipartData"/>: Length bytes at DataOffset of BodyFilePath.</summary>
public sealed class MultipartFile
{
    public string BodyFilePath { get; set; } = string.Empty;
    public long DataOffset { get; set; }
    public long Length { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>Reads the part's bytes only.</summary>
    public Stream OpenRead()
    {
        var fs = new FileStream(BodyFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 131072, FileOptions.SequentialScan);
        fs.Seek(DataOffset, SeekOrigin.Begin);
        return new WindowStream(fs, Length);
    }

    /// <summary>
    /// Copies the part to destPath, encrypted with encryptionKey when one is given, and returns the
    /// checksum of the plain content (the form MobileAssetService.ComputeChecksumAsync gives).
    /// </summary>
    public async Task<string> CopyToFileAndComputeChecksumAsync(string destPath, string? encryptionKey = null)
    {
        await using var input = OpenRead();
        await using var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous);
        if (!string.IsNullOrEmpty(encryptionKey))
            return await MobileAssetEncryption.EncryptStreamAndComputeChecksumAsync(input, output, encryptionKey);

        using var sha1 = SHA1.Create();
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            sha1.TransformBlock(buffer, 0, read, null, 0);
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToBase64String(sha1.Hash ?? Array.Empty<byte>());
    }

    private sealed class WindowStream : Stream
    {
        private readonly FileStream _inner;
        private readonly long _start;
        private readonly long _length;

        public WindowStream(FileStream inner, long length)
        {
            _inner = inner;
            _start = inner.Position;
            _length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position
        {
            get => _inner.Position - _start;
            set => _inner.Position = _start + Math.Clamp(value, 0, _length);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var left = _length - Position;
            if (left <= 0) return 0;
            return _inner.Read(buffer, offset, (int)Math.Min(count, left));
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var left = _length - Position;
            if (left <= 0) return 0;
            return await _inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, left)], cancellationToken);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => Position + offset,
                _ => _length + offset
            };
            return Position;
        }

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
