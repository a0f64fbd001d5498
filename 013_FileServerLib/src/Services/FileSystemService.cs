/*
 * Serves a virtual file tree whose slash-separated relative paths map onto one primary root plus
 * extra span disks through a StorageRouter. It lists, searches, reads, writes, renames, moves,
 * copies and deletes entries there. Write paths first pass NormalizeOrReject or
 * NormalizeMutableOrReject, then resolve a physical location, reserve quota when a QuotaService is
 * set, write through a temporary file and record the quota change last. Move and copy share
 * ValidateTransfer and a recursive TryTransferEntry walk that decrypts or re-encrypts files
 * crossing encrypted-folder boundaries. Deletes may go to a .recycle folder under the primary
 * root, and a per-user clipboard in a concurrent dictionary feeds Paste.
 */
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Apart from the clipboard dictionary and the settable Quota property, every field is assigned
/// once in the constructor and only read afterwards.
/// </summary>
public class FileSystemService
{
    // Size caps for every entry point that loads file content into memory, so a request
    // cannot force an unbounded read (e.g. opening a huge file as text in the editor).
    private const long MaxTextReadBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The 256 MiB cap applies to GetFileBytes. The 64 MiB text cap applies to GetTextContent and
    /// also bounds the free-space check in SaveTextContent.
    /// </summary>
    private const long MaxBytesReadBytes = 256L * 1024 * 1024;

    // Depth guard against symbolic-link / junction loops while walking a tree.
    private const int MaxTreeDepth = 128;

    /// <summary>
    /// Supplies the root directory, span directories, extension lists, recycle-bin switch and
    /// upload limit; this class reads it but never changes it.
    /// </summary>
    private readonly FileServerConfig _config;
    private readonly ShareService _shareService;
    /// <summary>
    /// Built in the constructor from the config rather than injected. Every lookup of an existing
    /// entry, of the write location for new entries and of the relative form of a physical path
    /// goes through it.
    /// </summary>
    private readonly StorageRouter _router;
    private readonly VersionService _versionService;
    private readonly TagService _tagService;
    private readonly EncryptedFolderService _encryptedFolderService;

    // Per-user clipboard of paths a user intends to copy or move.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ClipboardEntry> _clipboards
        = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An entry older than this is dropped by PruneClipboards, which runs only from SetClipboard,
    /// so expiry takes effect the next time any user sets a clipboard.
    /// </summary>
    private static readonly System.TimeSpan ClipboardLifetime = System.TimeSpan.FromHours(12);
    /// <summary>
    /// Cap applied after expiry. With 2005 entries left, the 5 with the oldest SetAtUtc are
    /// removed.
    /// </summary>
    private const int MaxClipboardEntries = 2000;

    /// <summary>One user's clipboard: the picked path and when it was picked (UTC).</summary>
    private sealed record ClipboardEntry(ClipboardItem Item, System.DateTime SetAtUtc);

    /// <summary>
    /// Creates the router from the configured root, span directories and span free-space threshold,
    /// then calls EnsureRootExists. Construction therefore touches the disk and can throw when the
    /// root cannot be created.
    /// </summary>
    public FileSystemService(FileServerConfig config, ShareService shareService,
        VersionService versionService, TagService tagService,
        EncryptedFolderService encryptedFolderService)
    {
        _config = config;
        _shareService = shareService;
        _versionService = versionService;
        _tagService = tagService;
        _encryptedFolderService = encryptedFolderService;
        _router = new StorageRouter(config.RootDirectory, config.SpanDirectories, config.SpanMinFreeBytes);
        EnsureRootExists();
    }

    /// <summary>Routes list/resolve/write operations across the primary root and span disks.</summary>
    public StorageRouter Router => _router;

    /// <summary>
    /// Quota counters. Null when quota tracking is not wired up; every hook treats a null
    /// counter as "nothing to record".
    /// </summary>
    public QuotaService? Quota { get; set; }

    /// <summary>Encrypted-folder service used by this instance.</summary>
    public EncryptedFolderService EncryptedFolders => _encryptedFolderService;

    /// <summary>
    /// Pass-through of the configured upload limit.
    /// </summary>
    public long MaxUploadSize => _config.MaxUploadSize;

    /// <summary>
    /// Enforces the configured allowed/blocked extension lists. Returns true when the
    /// file name is permitted (both lists empty means no restriction). The blocked
    /// list wins if an extension appears in both.
    /// </summary>
    public bool IsFileNameAllowed(string fileName, out string? error)
    {
        // error stays null on success, so callers read it only when the method returns false.
        error = null;
        // Normalize with the original filename rules: trailing dots and spaces are ignored by
        // Windows, so "image.html." must be considered the same as "image.html".
        // Without this, a mutated extension could bypass the blocked/allowed list and arrive
        // as a real executable file.
        string ext = GetNormalizedExtension(fileName);

        // The blocked check runs first, so an extension listed in both lists is refused. An empty
        // extension never reaches the blocked lookup. Example: "run.EXE . " normalizes to ".exe"
        // and is rejected when ".exe" is blocked.
        if (ext.Length > 0 && ContainsExtension(_config.BlockedExtensions, ext))
        {
            error = $"File type '{ext}' is not allowed";
            return false;
        }

        // A non-empty allowed list also refuses names without an extension, because an empty ext
        // only matches a blank configured entry. The message then shows "(none)".
        if (_config.AllowedExtensions.Count > 0 && !ContainsExtension(_config.AllowedExtensions, ext))
        {
            error = $"File type '{(ext.Length == 0 ? "(none)" : ext)}' is not allowed";
            return false;
        }

        return true;
    }

    /// <summary>True when the path lies inside an encrypted vault; a traversal attempt counts as inside.</summary>
    public bool IsInsideEncryptedFolder(string relativePath)
    {
        // GetFullPath throws UnauthorizedAccessException for a path that resolves outside the
        // primary root. Answering true makes every caller that keeps vault paths out refuse that
        // path as well.
        try
        {
            return IsInsideVaultPhysical(GetFullPath(relativePath), _router.AllRoots);
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// True when <paramref name="fullPath"/> lies inside a real encrypted vault: either the
    /// vault folder itself or one of its descendants. Decided from the physical filesystem —
    /// a vault is recognised by its marker file — so the answer stays right after an upload,
    /// a rename or a move.
    /// </summary>
    internal static bool IsInsideVaultPhysical(string fullPath, System.Collections.Generic.IEnumerable<string> roots)
    {
        // Roots get the same full-path and trailing-separator normalization as the candidate, so
        // the stop test below compares like with like whatever spelling the configuration uses.
        var rootSet = roots
            .Select(r => System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(r)))
            .ToList();

        string candidate = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(fullPath));

        // The vault folder itself counts.
        if (System.IO.Directory.Exists(candidate) && System.IO.File.Exists(System.IO.Path.Combine(candidate, ".fsvault")))
            return true;

        // The walk starts at the immediate parent. At each level the marker test runs before the
        // root test, so a marker placed directly in a storage root still counts.
        string? parent = System.IO.Path.GetDirectoryName(candidate);
        while (!string.IsNullOrEmpty(parent))
        {
            if (System.IO.File.Exists(System.IO.Path.Combine(parent, ".fsvault")))
                return true;
            // Reached a storage root without finding any vault marker: stop walking upwards.
            if (rootSet.Any(r => string.Equals(r, System.IO.Path.TrimEndingDirectorySeparator(parent), StorageRouter.PathComparison)))
                return false;
            // A path under no configured root walks to the top of its volume, where
            // GetDirectoryName returns null and the loop ends with false.
            parent = System.IO.Path.GetDirectoryName(parent);
        }

        return false;
    }

    /// <summary>
    /// True when <paramref name="fullPath"/> is a configured storage root itself.
    /// Normalized comparison, so the configured paths line up with whatever spelling
    /// a request resolves to.
    /// </summary>
    public bool IsStorageRoot(string fullPath)
    {
        // Example: with root C:\data, both "C:\data\" and "C:\data\sub\.." normalize to C:\data
        // and match. Case sensitivity follows StorageRouter.PathComparison.
        string candidate = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(fullPath));
        return _router.AllRoots.Any(r =>
            string.Equals(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(r)),
                candidate, StorageRouter.PathComparison));
    }

    /// <summary>
    /// Normalizes the extension exactly as Windows treats it when creating files: trailing
    /// dots and spaces are ignored, so "name.abc . " still has real extension ".abc".
    /// </summary>
    private static string GetNormalizedExtension(string fileName)
    {
        // Trailing dots and spaces are trimmed before the extension is taken, and the result is
        // lowercased. "Photo.HTML. " gives ".html", while "README" and "name." give an empty
        // string. A null name is treated as empty.
        return Path.GetExtension((fileName ?? string.Empty).TrimEnd('.', ' '))
            .ToLowerInvariant();
    }

    private static bool ContainsExtension(IEnumerable<string> list, string extension)
    {
        // Linear scan with an ordinal case-insensitive match after trimming each configured entry,
        // so " .EXE" in the config matches ".exe". A null entry never matches, because null never
        // equals a non-null string.
        foreach (var item in list)
        {
            if (string.Equals(item?.Trim(), extension, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Rejects reserved/backend-only paths and traversal attempts with a 400/403 response.</summary>
    private static string NormalizeOrReject(string relativePath)
    {
        // A null from NormalizeRelative becomes 400 and a reserved result becomes 403. The
        // canonical form returned here, "/" for the root, is what JoinRelative and the other
        // helpers expect.
        string normalized = PathGuard.NormalizeRelative(relativePath)
            ?? throw new RequestRejectedException(400, "Invalid path");

        if (PathGuard.IsReserved(normalized))
            throw new RequestRejectedException(403, "Access denied");

        return normalized;
    }

    /// <summary>
    /// Rejects the virtual root and storage-root targets for write/move/rename operations.
    /// GetFullPath resolves the root itself, so the reserved-path check alone lets "/" slip through.
    /// </summary>
    private string NormalizeMutableOrReject(string relativePath, string verb)
    {
        // Refuses the literal "/" and any path whose resolved physical location is a configured
        // root. The verb only fills the message, e.g. "The root folder cannot be deleted".
        string normalized = NormalizeOrReject(relativePath);
        if (normalized == "/")
            throw new RequestRejectedException(400, $"The root folder cannot be {verb}");

        string fullPath;
        // A resolve that escapes the primary root raises UnauthorizedAccessException. It is mapped
        // to 403 here, so callers only ever see RequestRejectedException.
        try { fullPath = GetFullPath(normalized); }
        catch (UnauthorizedAccessException) { throw new RequestRejectedException(403, "Access denied"); }

        if (IsStorageRoot(fullPath))
            throw new RequestRejectedException(400, $"A storage root cannot be {verb}");

        return normalized;
    }

    /// <summary>Joins an already-canonical directory path with a child name.</summary>
    private static string JoinRelative(string canonicalParent, string name)
    {
        // Avoids a double slash at the root: ("/", "a") gives "/a" and ("/docs", "a") gives
        // "/docs/a". The parent must already be canonical, because nothing is normalized here.
        return canonicalParent == "/" ? "/" + name : canonicalParent + "/" + name;
    }

    /// <summary>
    /// Idempotent: each folder is created only when missing, so a restart over an existing root
    /// changes nothing. .versions is always created, while .recycle depends on UseRecycleBin. Both
    /// live in the primary root, not on span disks.
    /// </summary>
    private void EnsureRootExists()
    {
        if (!Directory.Exists(_config.RootDirectory))
        {
            Directory.CreateDirectory(_config.RootDirectory);
        }

        if (_config.UseRecycleBin)
        {
            var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
            if (!Directory.Exists(recyclePath))
                Directory.CreateDirectory(recyclePath);
        }

        var versionsPath = Path.Combine(_config.RootDirectory, ".versions");
        if (!Directory.Exists(versionsPath))
        {
            Directory.CreateDirectory(versionsPath);
        }
    }

    public string GetRootDirectory() => _config.RootDirectory;

    /// <summary>
    /// Null, empty and "/" return the root string exactly as configured, without the full-path
    /// normalization used below. Any other path is joined to the primary root and checked for
    /// escape first. Only then is the router asked for an existing copy on any disk, with the
    /// primary-root location as the answer for paths that do not exist yet.
    /// </summary>
    public string GetFullPath(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath) || relativePath == "/")
            return _config.RootDirectory;

        // Leading separators are stripped and forward slashes become the platform separator before
        // joining, e.g. "/docs/a.txt" becomes "docs\a.txt" on Windows.
        var cleaned = relativePath.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(_config.RootDirectory);
        // Path.GetFullPath collapses ".." segments, so "a/../../x" resolves above the root and
        // fails the IsWithinRoot test.
        var fullPath = Path.GetFullPath(Path.Join(root, cleaned));

        if (!StorageRouter.IsWithinRoot(fullPath, root))
        {
            throw new UnauthorizedAccessException("Access denied: Path traversal detected");
        }

        // An entry that already exists on some span disk wins over the primary-root location, so
        // reads and in-place writes reach the disk that actually holds it.
        return _router.ResolveExisting(relativePath) ?? fullPath;
    }

    /// <summary>
    /// Resolved disk location for writes at <paramref name="relativeDirectory"/>.
    /// </summary>
    public string GetWriteDirectory(string relativeDirectory) => _router.ResolveWriteDirectory(relativeDirectory);

    /// <summary>
    /// Inverse of resolving: the router turns a physical path on any root back into the virtual
    /// relative path used for shares, tags and quota.
    /// </summary>
    public string GetRelativePath(string fullPath) => _router.GetRelativePath(fullPath);

    /// <summary>
    /// Reads tag info for a virtual path, returning nulls when tags aren't available
    /// (offline/not initialized). Caller stays simple.
    /// </summary>
    private (List<FileTagInfo>? Tags, int Rating) GetTagInfoForPath(string relativePath)
    {
        // Covers construction without a tag service. Any failure while reading metadata also
        // degrades to no tags and rating 0, so listings never fail because of tags.
        if (_tagService is null) return (null, 0);
        try
        {
            var meta = _tagService.GetFileMetadataWithTags(relativePath);
            if (meta == null) return (null, 0);
            // Only id, name and color are copied into FileTagInfo. A metadata record without tags
            // yields a null list rather than an empty one.
            var tags = meta.Tags?.Select(t => new FileTagInfo { Id = t.Id, Name = t.Name, Color = t.Color })
                              .ToList();
            return (tags, meta.Rating);
        }
        catch { return (null, 0); }
    }

    public bool IsPathValid(string relativePath)
    {
        try
        {
            // Valid means non-blank and resolvable inside the primary root. Existence is not
            // checked, and any exception, not only the traversal one, yields false.
            if (string.IsNullOrWhiteSpace(relativePath))
                return false;

            GetFullPath(relativePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one merged listing from every span disk that holds this folder. Entries are filtered
    /// (dot names, the hidden attribute, reserved paths, thumbnail stores), de-duplicated by name
    /// and decorated with share and tag data. The result is sorted with folders first and then by
    /// name ignoring case.
    /// </summary>
    public List<FileItem> ListDirectory(string relativePath)
    {
        var items = new List<FileItem>();
        // Loose normalization used only by the hide checks: " docs\x " becomes "/docs/x" and null
        // becomes "/".
        var normalized = "/" + (relativePath ?? string.Empty).Trim().TrimStart('/').Replace('\\', '/');

        // Hide internal thumbnail store (and any path inside it) from any listing.
        if (normalized.Equals("/.mobile_assets/thumbs", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("/.mobile_assets/thumbs/", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("/.thumbnails", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("/.thumbnails/", StringComparison.OrdinalIgnoreCase))
            return items;
        if (PathGuard.IsReserved(normalized))
            return items;

        // An empty list means the folder exists on no root; the result is then empty rather than
        // an error.
        var directories = _router.ResolveAllDirectories(normalized);
        if (directories.Count == 0)
            return items;

        // Merge entries from every storage span disk (primary + extras), de-duplicating
        // by name — the first span to win is listed, so a file only lists once.
        var seenNames = new HashSet<string>(StringComparer.FromComparison(StorageRouter.PathComparison));

        // The router's order decides which copy wins: a name seen on an earlier disk hides the
        // same name on later ones. Folders and files share one name set, and folders of a disk are
        // read before its files, so a file named like a folder is dropped.
        foreach (var directory in directories)
        {
            // Directory.GetDirectories returns full physical paths; each item keeps that path as
            // FullPath, showing which disk served it.
            foreach (var dir in Directory.GetDirectories(directory))
            {
                var dirInfo = new DirectoryInfo(dir);
                if (dirInfo.Name.Equals(".thumbnails", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Inside .mobile_assets a folder named "thumbs" has no leading dot and no reserved
                // check of its own here, so it needs this parent-name test.
                if (dirInfo.Name.Equals("thumbs", StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(directory).Equals(".mobile_assets", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The leading-dot rule hides internal folders such as .recycle and .versions; the
                // Hidden attribute test also hides OS-hidden entries.
                if (dirInfo.Name.StartsWith(".") || (dirInfo.Attributes & FileAttributes.Hidden) != 0)
                    continue;

                string childRelativePath = _router.GetRelativePath(dir);
                // Short-circuit order matters: a reserved entry is skipped before its name is
                // added to seenNames, so it cannot hide a same-named entry on a later disk.
                if (PathGuard.IsReserved(childRelativePath) || !seenNames.Add(dirInfo.Name))
                    continue;

                // Each listed entry costs one share lookup and one tag lookup.
                var share = _shareService.GetShareByPath(childRelativePath);
                var (tags, rating) = GetTagInfoForPath(childRelativePath);

                items.Add(new FileItem
                {
                    Name = dirInfo.Name,
                    FullPath = dir,
                    RelativePath = childRelativePath,
                    IsDirectory = true,
                    CreatedAt = dirInfo.CreationTime,
                    ModifiedAt = dirInfo.LastWriteTime,
                    Icon = MimeTypeService.GetIcon("folder", true),
                    IsShared = share != null,
                    ShareLink = share?.Id,
                    Tags = tags,
                    Rating = rating
                });
            }

            // Within each disk, files follow folders. A file's reported size and times come from
            // the physical copy that won the name.
            foreach (var file in Directory.GetFiles(directory))
            {
                var fileInfo = new FileInfo(file);

                if (fileInfo.Name.StartsWith(".") || (fileInfo.Attributes & FileAttributes.Hidden) != 0)
                    continue;

                string childRelativePath = _router.GetRelativePath(file);
                if (PathGuard.IsReserved(childRelativePath) || !seenNames.Add(fileInfo.Name))
                    continue;

                var share = _shareService.GetShareByPath(childRelativePath);
                var (tags, rating) = GetTagInfoForPath(childRelativePath);

                items.Add(new FileItem
                {
                    Name = fileInfo.Name,
                    FullPath = file,
                    RelativePath = childRelativePath,
                    IsDirectory = false,
                    Size = fileInfo.Length,
                    CreatedAt = fileInfo.CreationTime,
                    ModifiedAt = fileInfo.LastWriteTime,
                    Extension = fileInfo.Extension,
                    MimeType = MimeTypeService.GetMimeType(fileInfo.Extension),
                    Icon = MimeTypeService.GetIcon(fileInfo.Extension, false),
                    IsShared = share != null,
                    ShareLink = share?.Id,
                    Tags = tags,
                    Rating = rating
                });
            }
        }

        // OrderByDescending on a bool puts true, the folders, first. Names then sort
        // case-insensitively, e.g. "b", "A", "c" becomes "A", "b", "c".
        return items
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Single-entry variant of the listing without tags or rating. The given relativePath is echoed
    /// back unchanged. Reserved paths return null, and an escaping path lets GetFullPath's
    /// UnauthorizedAccessException propagate.
    /// </summary>
    public FileItem? GetFileInfo(string relativePath)
    {
        if (PathGuard.IsReserved(relativePath))
            return null;

        var fullPath = GetFullPath(relativePath);

        // The folder test comes first; for a folder, file-only fields such as Size and MimeType
        // keep their defaults.
        if (Directory.Exists(fullPath))
        {
            var dirInfo = new DirectoryInfo(fullPath);
            var share = _shareService.GetShareByPath(relativePath);

            return new FileItem
            {
                Name = dirInfo.Name,
                FullPath = fullPath,
                RelativePath = relativePath,
                IsDirectory = true,
                CreatedAt = dirInfo.CreationTime,
                ModifiedAt = dirInfo.LastWriteTime,
                Icon = MimeTypeService.GetIcon("folder", true),
                IsShared = share != null,
                ShareLink = share?.Id
            };
        }

        if (File.Exists(fullPath))
        {
            var fileInfo = new FileInfo(fullPath);
            var share = _shareService.GetShareByPath(relativePath);

            return new FileItem
            {
                Name = fileInfo.Name,
                FullPath = fullPath,
                RelativePath = relativePath,
                IsDirectory = false,
                Size = fileInfo.Length,
                CreatedAt = fileInfo.CreationTime,
                ModifiedAt = fileInfo.LastWriteTime,
                Extension = fileInfo.Extension,
                MimeType = MimeTypeService.GetMimeType(fileInfo.Extension),
                Icon = MimeTypeService.GetIcon(fileInfo.Extension, false),
                IsShared = share != null,
                ShareLink = share?.Id
            };
        }

        // Null means the resolved location is neither a folder nor a file.
        return null;
    }

    /// <summary>
    /// Returns false when the name already exists on any disk and true after creating the folder;
    /// invalid names or reserved targets throw RequestRejectedException. The parent's existence is
    /// not checked: Directory.CreateDirectory creates any missing levels under the resolved write
    /// location.
    /// </summary>
    public bool CreateFolder(string relativePath, string folderName)
    {
        string parent = NormalizeOrReject(relativePath);

        // SanitizeFileName turns invalid characters into underscores, e.g. "a/b" becomes "a_b";
        // IsSafeFileName then has the final say on the cleaned name.
        var safeName = SanitizeFileName(folderName ?? string.Empty);
        if (!PathGuard.IsSafeFileName(safeName))
            throw new RequestRejectedException(400, "Invalid folder name");

        string childRelative = JoinRelative(parent, safeName);
        // The reserved test uses the joined virtual path, so rules that depend on where a name
        // sits apply, not only rules on the name itself.
        if (PathGuard.IsReserved(childRelative))
            throw new RequestRejectedException(403, "Access denied");

        // A folder may live on any span disk, so check existence across all of them.
        if (_router.ResolveExisting(childRelative) != null)
            return false;

        // The router picks the physical disk that receives a new entry under this parent.
        string parentPhysical = _router.ResolveWriteDirectory(parent);
        try
        {
            Directory.CreateDirectory(Path.Combine(parentPhysical, safeName));
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            // The free-space probe picks the message: under 10 KiB (10240 bytes) free the failure
            // reads as storage full, otherwise as a permission problem. The original exception is
            // kept as the inner exception.
            long freeBytes = StorageRouter.GetFreeBytes(parentPhysical);
            throw new IOException(
                freeBytes < 10 * 1024
                    ? $"Storage full: no space available on '{Path.GetPathRoot(parentPhysical)}'. Free up disk space or add a span disk."
                    : $"Access denied creating folder '{safeName}'. Check directory permissions on '{parentPhysical}'.",
                ex);
        }
    }

    /// <summary>
    /// Validates the target, picks the physical file (the existing copy or a new one on the write
    /// disk) and reserves quota. It then checks free space, streams into a temp file in the same
    /// folder and moves it over the target, and finally records the real size. Rejections here
    /// throw InvalidOperationException rather than RequestRejectedException, and success always
    /// returns true.
    /// </summary>
    public async Task<bool> SaveUploadedFileAsync(string relativePath, string fileName, Stream fileStream)
    {
        string directory = PathGuard.NormalizeRelative(relativePath)
            ?? throw new InvalidOperationException("Invalid upload path");
        if (PathGuard.IsReserved(directory))
            throw new InvalidOperationException("Uploads to this location are not allowed");

        var safeName = SanitizeFileName(fileName ?? string.Empty);
        if (!PathGuard.IsSafeFileName(safeName))
            throw new InvalidOperationException("Invalid file name");
        // Both the folder and the joined file path are tested, so a reserved file name inside an
        // ordinary folder is refused too.
        if (PathGuard.IsReserved(JoinRelative(directory, safeName)))
            throw new InvalidOperationException("Uploads to this location are not allowed");

        // Enforce the configured extension limits before streaming the body to disk.
        if (!IsFileNameAllowed(safeName, out var extensionError))
            throw new InvalidOperationException(extensionError!);

        // Overwriting an existing file stays on its current span disk; a new file is
        // routed to the write span (primary root by default).
        string filePath;
        // The lookup uses the virtual path, so an overwrite is detected even when the file sits on
        // a different disk from the one new writes go to.
        var existing = _router.ResolveExisting(JoinRelative(directory, safeName));
        if (existing != null)
        {
            filePath = existing;
        }
        else
        {
            string writeDir = _router.ResolveWriteDirectory(directory);
            filePath = Path.Combine(writeDir, safeName);
        }

        // Quota: a new file adds a byte count and a file count; replacing a file only
        // changes the byte count. The reservation is taken before any bytes land.
        QuotaService? quota = Quota;
        string uploadedRelative = JoinRelative(directory, safeName);
        // replacedBytes is the old size when overwriting. The reservation and the final
        // RecordChange both subtract it, so replacing a 10 MB file with 12 MB nets +2 MB and no
        // extra file. Quota is reserved only for seekable streams, whose remaining length, Length
        // - Position, is known beforehand.
        long replacedBytes = existing != null && File.Exists(existing)
            ? new FileInfo(existing).Length : 0;
        // A router hit that is not a file, such as a folder or an entry gone since the lookup,
        // counts as a new file.
        bool isNewFile = existing == null || !File.Exists(existing);
        using QuotaReservation? reservation = quota != null && fileStream.CanSeek
            ? quota.Reserve(uploadedRelative, Math.Max(0L, fileStream.Length - fileStream.Position),
                filesDelta: isNewFile ? 1 : 0, replacedBytes: replacedBytes)
            : null;

        // The reservation from the using declaration stays alive through the write and the
        // RecordChange below, and is disposed when the method returns.
        try
        {
            string? parentDirectory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(parentDirectory))
                throw new IOException($"Unable to resolve target directory for '{filePath}'.");

            // Creates the resolved parent on that disk if missing. The temp file must live in this
            // folder so the final move stays on one volume.
            Directory.CreateDirectory(parentDirectory);

            // Pre-empt the cryptic OS "disk or network error" by checking free space up front.
            if (fileStream.CanSeek)
            {
                // Example: 100 MB left in the stream needs more than 101 MB free, because 1048576
                // bytes of headroom are added. A free value of zero or less, or an empty body,
                // skips the check.
                long needed = Math.Max(0, fileStream.Length - fileStream.Position);
                long free = StorageRouter.GetFreeBytes(parentDirectory);

                if (free > 0 && needed > 0 && free < needed + 1048576)
                    throw new IOException($"Storage full: {needed / 1048576} MB needed but only {free / 1048576} MB free on '{Path.GetPathRoot(parentDirectory)}'. Free up disk space or add a span disk.");
            }

            // A concurrent upload of the same file must never interleave bytes — so write to a
            // unique temp file and atomically swap it in under an exclusive-create handle.
            string tempUploadPath = Path.Combine(parentDirectory, $".fsupload_{Guid.NewGuid():N}.tmp");
            // The dot-prefixed temp name keeps the partial upload out of listings, search and
            // stats while it is being written.
            try
            {
                // CreateNew fails if the random temp name already exists, and FileShare.None
                // blocks every other handle while the bytes are written. The buffer is 128 KiB.
                await using (var fs = new FileStream(tempUploadPath, FileMode.CreateNew, FileAccess.Write,
                                                    FileShare.None, bufferSize: 128 * 1024,
                                                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    // Copies from the stream's current position to its end.
                    await fileStream.CopyToAsync(fs);
                    await fs.FlushAsync();
                }

                // overwrite: true replaces the previous file in one rename, so readers see either
                // the old or the new content.
                File.Move(tempUploadPath, filePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp name is gone and nothing is deleted; after a
                // failure the leftover is removed. Errors here are swallowed so they do not mask
                // the original exception.
                try { if (File.Exists(tempUploadPath)) File.Delete(tempUploadPath); } catch { /* best-effort */ }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Free space can drop mid-transfer even after the proactive "near-full" refusal above,
            // so still surface the disk-full message here rather than a bare "Access denied".
            long freeBytes = StorageRouter.GetFreeBytes(Path.GetDirectoryName(filePath) ?? filePath);
            // Only UnauthorizedAccessException is translated. Other IOExceptions, including the
            // storage-full one raised above, propagate unchanged.
            throw new IOException(
                freeBytes < 10 * 1024
                    ? $"Storage full: no space available on '{Path.GetPathRoot(filePath)}'. Free up disk space or add a span disk."
                    : $"Access denied writing to '{filePath}'. Check file permissions.",
                ex);
        }

        // Record the actual size right away so the quota never needs a directory scan for this write.
        if (quota != null)
        {
            // The delta is measured on the file actually on disk after the move. If reading it
            // fails, the quota is only told that the path changed, with no figure.
            try { quota.RecordChange(uploadedRelative, new FileInfo(filePath).Length - replacedBytes, isNewFile ? 1 : 0); }
            catch (IOException) { quota.NotifyPathChanged(uploadedRelative); }
        }

        return true;
    }

    /// <summary>
    /// Returns true when a folder or file was removed or recycled, and false when nothing exists at
    /// the path. Shares on the path are dropped before any filesystem change, even when nothing
    /// exists there.
    /// </summary>
    public bool Delete(string relativePath)
    {
        // Reject the virtual root and storage-root targets up front: GetFullPath resolves those to
        // an existing directory, which would wipe the entire storage.
        string normalized = NormalizeMutableOrReject(relativePath, "deleted");
        var fullPath = GetFullPath(normalized);
        _shareService.DeleteShareByPath(relativePath);

        // Shares may be stored under the raw or the normalized spelling of the path.
        if (relativePath != normalized)
            _shareService.DeleteShareByPath(normalized);

        // File sizes are taken before the item is moved or deleted, so the quota
        // can be updated without a re-scan afterwards.
        if (Directory.Exists(fullPath))
        {
            // With the recycle bin on, the item is moved into the primary root's .recycle folder
            // instead of being deleted.
            if (_config.UseRecycleBin)
            {
                MoveToRecycleBin(fullPath, isDirectory: true);
            }
            else
            {
                Directory.Delete(fullPath, true);
            }
            // Folder size is not measured here; -1 is passed where a file passes its byte count.
            Quota?.RecordRemoved(normalized, -1);
            return true;
        }

        if (File.Exists(fullPath))
        {
            // The size is read only when a quota is attached, and it is read before the file
            // disappears; otherwise -1 stays, as in the folder branch.
            long removedBytes = Quota != null ? new FileInfo(fullPath).Length : -1;
            if (_config.UseRecycleBin)
            {
                MoveToRecycleBin(fullPath, isDirectory: false);
            }
            else
            {
                File.Delete(fullPath);
            }
            Quota?.RecordRemoved(normalized, removedBytes);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Always under the primary root, even when the deleted item lives on a span disk.
    /// </summary>
    private string RecycleBinPath => Path.Combine(_config.RootDirectory, ".recycle");

    /// <summary>
    /// The bin entry is named "&lt;timestamp&gt;_&lt;original name&gt;". The timestamp is an
    /// 8-digit date, an underscore and a 9-digit local time with milliseconds, so every recycled
    /// name carries the original name after its second underscore.
    /// </summary>
    private void MoveToRecycleBin(string path, bool isDirectory)
    {
        string recyclePath = RecycleBinPath;
        // Recreated on demand in case the folder is missing.
        Directory.CreateDirectory(recyclePath);

        // Preserve the full original name (including any extension). Prepend a timestamp so we
        // never collide with an earlier recycled item of the same name.
        string originalName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        // The timestamp format contains exactly one underscore; RestoreFromRecycleBin relies on
        // this when it cuts the name after the second underscore.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        var destPath = Path.Combine(recyclePath, timestamp + "_" + originalName);

        // Suffixes start at 2. If "T_a.txt" exists, the next tries are "T-2_a.txt" and
        // "T-3_a.txt", where T is the timestamp; the hyphen keeps the underscore count unchanged.
        int n = 2;
        while (File.Exists(destPath) || Directory.Exists(destPath))
        {
            destPath = Path.Combine(recyclePath, $"{timestamp}-{n}_{originalName}");
            n++;
        }

        // The fallback copy does not overwrite, so a destination that appears in the meantime
        // makes the fallback throw instead of replacing it.
        try
        {
            if (isDirectory) Directory.Move(path, destPath);
            else File.Move(path, destPath);
        }
        catch (IOException)
        {
            // Source and recycle bin may live on different span disks (cross-device
            // move) — fall back to copy+delete so the item still lands in the bin.
            if (isDirectory) { CopyDirectory(path, destPath, 0); Directory.Delete(path, true); }
            else { File.Copy(path, destPath, overwrite: false); File.Delete(path); }
        }
    }

    /// <summary>
    /// Renames inside the same physical folder, so an entry never changes disk. Returns false when
    /// the source is missing or an entry of the same kind already holds the new name; invalid names
    /// throw. Folder renames notify the quota with the old and new virtual paths.
    /// </summary>
    public bool Rename(string relativePath, string newName)
    {
        // Reject the root and storage-root targets before touching the filesystem: moving a
        // storage root would break the configured storage layout.
        string normalized = NormalizeMutableOrReject(relativePath, "renamed");
        var fullPath = GetFullPath(normalized);
        var safeName = SanitizeFileName(newName ?? string.Empty);
        if (!PathGuard.IsSafeFileName(safeName))
            throw new RequestRejectedException(400, "Invalid file name");

        int slash = normalized.LastIndexOf('/');
        // Parent of the canonical path: "/docs/a.txt" gives "/docs". For "/a.txt" the slash index
        // is 0, so the parent is "/".
        string parent = slash > 0 ? normalized.Substring(0, slash) : "/";
        if (PathGuard.IsReserved(JoinRelative(parent, safeName)))
            throw new RequestRejectedException(403, "Access denied");

        // Rename in place: a file keeps its span disk.
        var parentDir = Path.GetDirectoryName(fullPath) ?? _config.RootDirectory;
        // newPath sits next to the physical source, on the same disk.
        var newPath = Path.Combine(parentDir, safeName);

        if (Directory.Exists(fullPath))
        {
            // Only a folder of the same name returns false here. If a file already has that name,
            // Directory.Move throws instead.
            if (Directory.Exists(newPath))
                return false;
            Directory.Move(fullPath, newPath);
            Quota?.RecordRenamed(normalized, JoinRelative(parent, safeName));
            return true;
        }

        if (File.Exists(fullPath))
        {
            // Likewise, only an existing file returns false; a folder holding the new name makes
            // File.Move throw.
            if (File.Exists(newPath))
                return false;

            // Renaming across the extension boundary must not smuggle a disallowed file
            // type past the allowed/blocked lists — re-run the same validation the
            // upload path uses whenever the extension actually changes.
            string oldExt = GetNormalizedExtension(Path.GetFileName(fullPath));
            string newExt = GetNormalizedExtension(safeName);
            // Example: "a.txt" to "a.TXT" keeps ".txt" and skips the check, while "a.txt" to
            // "a.html" is checked against the lists.
            if (!string.Equals(oldExt, newExt, StringComparison.Ordinal) &&
                !IsFileNameAllowed(safeName, out var extensionError))
            {
                throw new RequestRejectedException(400, extensionError ?? "File type is not allowed");
            }

            File.Move(fullPath, newPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Throwing front end: validation failures become RequestRejectedException with 403 or 400,
    /// while later failures inside TryMove come back only as false.
    /// </summary>
    public bool Move(string sourcePath, string destinationFolder)
    {
        ThrowIfTransferRejected(sourcePath, destinationFolder, "moved");
        return TryMove(sourcePath, destinationFolder, null, null, out _);
    }

    /// <summary>
    /// Same shape as Move: a rejected transfer throws, and a failure during the copy returns false
    /// without a message.
    /// </summary>
    public bool Copy(string sourcePath, string destinationFolder)
    {
        ThrowIfTransferRejected(sourcePath, destinationFolder, "copied");
        return TryCopy(sourcePath, destinationFolder, null, null, out _);
    }

    /// <summary>
    /// Validates a move/copy and throws the matching status-coded rejection on failure. The
    /// root and storage roots are rejected up front: GetFullPath resolves them to an existing
    /// directory, which means the folder-move path would move the root itself.
    /// </summary>
    private void ThrowIfTransferRejected(string sourcePath, string destinationFolder, string verb)
    {
        // The status is chosen by message text: exactly "Access denied" maps to 403, every other
        // rejection to 400.
        var rejection = ValidateTransfer(sourcePath, destinationFolder, verb,
            out _, out _);
        if (rejection != null)
            throw new RequestRejectedException(rejection == "Access denied" ? 403 : 400, rejection);
    }

    /// <summary>
    /// Single validation for the move/copy entry points. Returns null when valid, or an
    /// error string; on success the canonical paths are returned through the out parameters.
    /// </summary>
    private string? ValidateTransfer(string sourcePath, string destinationFolder, string verb,
        out string source, out string destination)
    {
        // Out values start empty because C# requires them assigned on every return, including the
        // early failures.
        destination = string.Empty;
        source = string.Empty;

        var normalizedSource = PathGuard.NormalizeRelative(sourcePath);
        var normalizedDestination = PathGuard.NormalizeRelative(destinationFolder);
        if (normalizedSource == null || normalizedDestination == null)
            return "Invalid path";
        if (PathGuard.IsReserved(normalizedSource) || PathGuard.IsReserved(normalizedDestination))
            return "Access denied";
        // Tested on the canonical form; a path that resolves to a span root is caught by
        // IsStorageRoot below instead.
        if (normalizedSource == "/")
            return $"The root folder cannot be {verb}";

        string sourceFull, destinationFull;
        try
        {
            // Resolving both ends also catches escapes from the primary root, reported as "Access
            // denied" and therefore as 403 by the throwing callers.
            sourceFull = GetFullPath(normalizedSource);
            destinationFull = GetFullPath(normalizedDestination);
        }
        catch (UnauthorizedAccessException) { return "Access denied"; }

        if (IsStorageRoot(sourceFull))
            return $"A storage root cannot be {verb}";

        // Only folders are tested for self-nesting: moving /a into /a/b is refused, while a file
        // may go into any folder. A destination that does not exist still passes here and is
        // refused later in TryMove or TryCopy.
        if (Directory.Exists(sourceFull) && PathGuard.IsWithin(destinationFull, sourceFull))
            return $"A folder cannot be {verb} into itself or one of its subfolders";

        // These canonical forms are what TryMove and TryCopy continue with; both write them back
        // into their own parameters.
        source = normalizedSource;
        destination = normalizedDestination;
        return null;
    }

    public bool TryMove(string sourcePath, string destinationFolder, out string? error)
        => TryMove(sourcePath, destinationFolder, null, null, out error);

    /// <summary>
    /// Validates, resolves both ends and checks that the destination folder exists and that no
    /// entry of the same kind holds the name. It then reserves quota, moves through
    /// TryTransferEntry and confirms on disk that the result exists before recording it. Errors
    /// come back as false with a message; only a 507 RequestRejectedException escapes.
    /// </summary>
    public bool TryMove(string sourcePath, string destinationFolder,
        string? sourceUnlockToken, string? destinationUnlockToken, out string? error)
    {
        error = null;

        try
        {
            // sourcePath and destinationFolder are overwritten with their canonical forms, so
            // every later step and every quota key uses those.
            var rejection = ValidateTransfer(sourcePath, destinationFolder, "moved",
                out sourcePath, out destinationFolder);
            if (rejection != null) { error = rejection; return false; }

            string sourceFullPath = GetFullPath(sourcePath);
            string destinationFullPath = GetFullPath(destinationFolder);

            // The destination must already be a folder; TryMove never creates it.
            if (!Directory.Exists(destinationFullPath))
            {
                error = "Destination folder not found";
                return false;
            }

            string name = Path.GetFileName(sourceFullPath);
            string destinationPath = Path.Combine(destinationFullPath, name);
            // Built without a leading slash, e.g. ("/docs", "a.txt") gives "docs/a.txt". This form
            // is what the encrypted-folder lookups and RecordMoved receive.
            string destinationRelativePath = CombineRelativePath(destinationFolder, name);

            // Catches moving an item into the folder that already holds it.
            if (string.Equals(sourceFullPath, destinationPath, StorageRouter.PathComparison))
            {
                error = "Source and destination are the same";
                return false;
            }

            using QuotaReservation? reservation = Quota?.ReserveTransfer(sourcePath, destinationFolder, true);

            // The quota reservation taken just above covers the whole transfer and is disposed
            // when the method exits by any path.
            if (Directory.Exists(sourceFullPath))
            {
                if (Directory.Exists(destinationPath))
                {
                    error = "Destination folder already exists";
                    return false;
                }

                if (!TryTransferEntry(sourcePath, sourceFullPath, destinationRelativePath, destinationPath,
                        sourceUnlockToken, destinationUnlockToken, true, 0, out error))
                    return false;

                // Probes the disk again after a reported success, before the quota is told about
                // the move.
                if (!Directory.Exists(destinationPath))
                {
                    error = "Move failed (destination not found after move)";
                    return false;
                }

                Quota?.RecordMoved(sourcePath, destinationRelativePath);
                return true;
            }

            if (File.Exists(sourceFullPath))
            {
                if (File.Exists(destinationPath))
                {
                    error = "Destination file already exists";
                    return false;
                }

                if (!TryTransferEntry(sourcePath, sourceFullPath, destinationRelativePath, destinationPath,
                        sourceUnlockToken, destinationUnlockToken, true, 0, out error))
                    return false;

                if (!File.Exists(destinationPath))
                {
                    error = "Move failed (destination not found after move)";
                    return false;
                }

                Quota?.RecordMoved(sourcePath, destinationRelativePath);
                return true;
            }

            error = "Source not found";
            return false;
        }
        catch (RequestRejectedException ex) when (ex.StatusCode == 507)
        {
            // 507, the HTTP status for insufficient storage, is rethrown instead of being turned
            // into error text. Every other failure becomes a message and false.
            throw;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TryCopy(string sourcePath, string destinationFolder, out string? error)
        => TryCopy(sourcePath, destinationFolder, null, null, out error);

    /// <summary>
    /// Like TryMove, but the source is never deleted, and a name clash picks a free name instead of
    /// failing: "a.txt" becomes "a - Copy (1).txt", then "(2)" and so on. The quota sees the copy
    /// as a new entry at its final relative path.
    /// </summary>
    public bool TryCopy(string sourcePath, string destinationFolder,
        string? sourceUnlockToken, string? destinationUnlockToken, out string? error)
    {
        error = null;

        try
        {
            var rejection = ValidateTransfer(sourcePath, destinationFolder, "copied",
                out sourcePath, out destinationFolder);
            if (rejection != null) { error = rejection; return false; }

            string sourceFullPath = GetFullPath(sourcePath);
            string destinationFullPath = GetFullPath(destinationFolder);

            if (!Directory.Exists(destinationFullPath))
            {
                error = "Destination folder not found";
                return false;
            }

            string name = Path.GetFileName(sourceFullPath);
            string destinationPath = Path.Combine(destinationFullPath, name);

            if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
            {
                string baseName = Path.GetFileNameWithoutExtension(name);
                string ext = Path.GetExtension(name);
                // The counter starts at 1, and the loop tests files and folders alike, so a folder
                // named "a - Copy (1).txt" also pushes the name to "(2)".
                int i = 1;
                while (File.Exists(destinationPath) || Directory.Exists(destinationPath))
                {
                    destinationPath = Path.Combine(destinationFullPath, $"{baseName} - Copy ({i}){ext}");
                    i++;
                }
            }

            // Derived from the physical destination, so the relative path reflects any renamed
            // copy.
            string destinationRelativePath = GetRelativePath(destinationPath);

            using QuotaReservation? reservation = Quota?.ReserveTransfer(sourcePath, destinationFolder, false);

            if (Directory.Exists(sourceFullPath))
            {
                if (!TryTransferEntry(sourcePath, sourceFullPath, destinationRelativePath, destinationPath,
                        sourceUnlockToken, destinationUnlockToken, false, 0, out error))
                    return false;

                // Both branches record the copy by its final relative path; the source is left as
                // it was.
                Quota?.RecordCreated(destinationRelativePath);
                return true;
            }

            if (File.Exists(sourceFullPath))
            {
                if (!TryTransferEntry(sourcePath, sourceFullPath, destinationRelativePath, destinationPath,
                        sourceUnlockToken, destinationUnlockToken, false, 0, out error))
                    return false;

                Quota?.RecordCreated(destinationRelativePath);
                return true;
            }

            error = "Source not found";
            return false;
        }
        catch (RequestRejectedException ex) when (ex.StatusCode == 507)
        {
            throw;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Recursive copy: the files of a folder first, then each subfolder with depth + 1. A depth
    /// above 128 throws IOException. File.Copy without overwrite throws when a target file exists,
    /// and anything copied before that stays in place.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, int depth = 0)
    {
        if (depth > MaxTreeDepth)
            throw new IOException("The folder tree is too deep (possible symbolic-link loop).");

        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            CopyDirectory(dir, destSubDir, depth + 1);
        }
    }

    /// <summary>
    /// Dispatcher for one entry of the recursive walk. The depth guard comes first, then folders go
    /// to TryTransferDirectory and files to TryTransferFile. deleteSource true means move and false
    /// means copy; both unlock tokens are passed down unchanged.
    /// </summary>
    private bool TryTransferEntry(string sourceRelativePath, string sourceFullPath,
        string destinationRelativePath, string destinationFullPath,
        string? sourceUnlockToken, string? destinationUnlockToken, bool deleteSource, int depth, out string? error)
    {
        error = null;

        if (depth > MaxTreeDepth)
        {
            error = "The folder tree is too deep (possible symbolic-link loop).";
            return false;
        }

        if (Directory.Exists(sourceFullPath))
        {
            return TryTransferDirectory(
                sourceRelativePath,
                sourceFullPath,
                destinationRelativePath,
                destinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                depth,
                out error);
        }

        if (File.Exists(sourceFullPath))
        {
            return TryTransferFile(
                sourceRelativePath,
                sourceFullPath,
                destinationRelativePath,
                destinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                out error);
        }

        error = "Source not found";
        return false;
    }

    /// <summary>
    /// Chooses between a raw whole-tree move or copy and an entry-by-entry walk. The raw path is
    /// taken when the source is itself an encrypted folder, so its encrypted files travel as they
    /// are. It is also taken when source and destination share the same encrypted ancestor,
    /// including neither having one. Otherwise each child is transferred separately so files can be
    /// decrypted or re-encrypted for the destination.
    /// </summary>
    private bool TryTransferDirectory(string sourceRelativePath, string sourceFullPath,
        string destinationRelativePath, string destinationFullPath,
        string? sourceUnlockToken, string? destinationUnlockToken, bool deleteSource, int depth, out string? error)
    {
        error = null;

        if (ShouldKeepDirectoryEncryptedAsIs(sourceRelativePath))
        {
            return TryTransferDirectoryRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        var sourceFolder = _encryptedFolderService?.FindEncryptedAncestor(sourceRelativePath);
        var destinationFolder = _encryptedFolderService?.FindEncryptedAncestor(destinationRelativePath);
        // Ordinal case-insensitive comparison. Two nulls compare equal, so a plain-to-plain
        // transfer takes the raw path.
        if (string.Equals(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase))
        {
            return TryTransferDirectoryRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        // Walk case: the destination folder is created first, then subfolders are handled before
        // files, each with depth + 1 and with child relative paths built by CombineRelativePath.
        Directory.CreateDirectory(destinationFullPath);

        foreach (var childDir in Directory.GetDirectories(sourceFullPath))
        {
            string childName = Path.GetFileName(childDir);
            string childSourceRelativePath = CombineRelativePath(sourceRelativePath, childName);
            string childDestinationRelativePath = CombineRelativePath(destinationRelativePath, childName);
            string childDestinationFullPath = Path.Combine(destinationFullPath, childName);

            if (!TryTransferEntry(
                childSourceRelativePath,
                childDir,
                childDestinationRelativePath,
                childDestinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                depth + 1,
                out error))
            {
                // Stops at the first failing child. Children already handled stay at the
                // destination, and the source folder is kept.
                return false;
            }
        }

        foreach (var childFile in Directory.GetFiles(sourceFullPath))
        {
            string childName = Path.GetFileName(childFile);
            string childSourceRelativePath = CombineRelativePath(sourceRelativePath, childName);
            string childDestinationRelativePath = CombineRelativePath(destinationRelativePath, childName);
            string childDestinationFullPath = Path.Combine(destinationFullPath, childName);

            if (!TryTransferEntry(
                childSourceRelativePath,
                childFile,
                childDestinationRelativePath,
                childDestinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                depth + 1,
                out error))
            {
                return false;
            }
        }

        if (deleteSource)
        {
            // Non-recursive delete: after a move walk every child has left the folder. If anything
            // remains, Directory.Delete throws and the exception reaches the caller's catch.
            Directory.Delete(sourceFullPath, false);
        }

        return true;
    }

    /// <summary>
    /// Moves the whole tree with one Directory.Move or copies it with CopyDirectory; any exception
    /// becomes the error text.
    /// </summary>
    private bool TryTransferDirectoryRaw(string sourceFullPath, string destinationFullPath, bool deleteSource, out string? error)
    {
        error = null;

        try
        {
            if (deleteSource)
            {
                try
                {
                    // The catch filter falls back to copy and delete only when nothing exists at
                    // the destination, so a failed move that already created it is not followed by
                    // a copy on top.
                    Directory.Move(sourceFullPath, destinationFullPath);
                }
                catch (IOException) when (!Directory.Exists(destinationFullPath))
                {
                    // Source and destination may live on different span disks (cross-device
                    // move), so fall back to copy+delete.
                    CopyDirectory(sourceFullPath, destinationFullPath, 0);
                    Directory.Delete(sourceFullPath, true);
                }
            }
            else
            {
                CopyDirectory(sourceFullPath, destinationFullPath, 0);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Decides how the bytes must change between the two folders. With the same encrypted ancestor,
    /// or none on both sides, the file is moved or copied raw. Otherwise the key of each encrypted
    /// side is resolved from the unlock tokens, and TryTransformFile decrypts, encrypts or does
    /// both. A side whose key cannot be resolved fails the transfer with a locked-folder message.
    /// </summary>
    private bool TryTransferFile(string sourceRelativePath, string sourceFullPath,
        string destinationRelativePath, string destinationFullPath,
        string? sourceUnlockToken, string? destinationUnlockToken, bool deleteSource, out string? error)
    {
        error = null;

        var sourceFolder = _encryptedFolderService?.FindEncryptedAncestor(sourceRelativePath);
        var destinationFolder = _encryptedFolderService?.FindEncryptedAncestor(destinationRelativePath);
        if (string.Equals(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase))
        {
            return TryTransferFileRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        byte[]? sourceKey = null;
        byte[]? destinationKey = null;

        if (!string.IsNullOrEmpty(sourceFolder))
        {
            // For the source key the source token is tried first and the destination token second,
            // so one token that unlocks both folders is enough.
            if (!TryResolveFolderKey(sourceFolder, sourceUnlockToken, destinationUnlockToken, out sourceKey))
            {
                error = "Source encrypted folder is locked. Unlock it before moving or copying files out of it.";
                return false;
            }
        }

        if (!string.IsNullOrEmpty(destinationFolder))
        {
            if (!string.IsNullOrEmpty(sourceFolder) &&
                string.Equals(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase))
            {
                destinationKey = sourceKey;
            }
            else if (!TryResolveFolderKey(destinationFolder, destinationUnlockToken, sourceUnlockToken, out destinationKey))
            {
                error = "Destination encrypted folder is locked. Unlock it before moving or copying files into it.";
                return false;
            }
        }

        // A null key means that side is plain; TryTransformFile picks its branch from which keys
        // are present.
        return TryTransformFile(sourceFullPath, destinationFullPath, sourceKey, destinationKey, deleteSource, out error);
    }

    /// <summary>
    /// Neither File.Move nor File.Copy overwrites here, so an existing target fails the call with
    /// the exception message as error. File.Move handles a move across volumes itself by copying
    /// and deleting.
    /// </summary>
    private static bool TryTransferFileRaw(string sourceFullPath, string destinationFullPath, bool deleteSource, out string? error)
    {
        error = null;

        try
        {
            if (deleteSource)
            {
                File.Move(sourceFullPath, destinationFullPath);
            }
            else
            {
                File.Copy(sourceFullPath, destinationFullPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // The plaintext intermediate file is registered with TempFiles so the host's startup
    // sweep can still clean it up if the process dies mid-transfer.
    private static bool TryTransformFile(string sourceFullPath, string destinationFullPath,
        byte[]? sourceKey, byte[]? destinationKey, bool deleteSource, out string? error)
    {
        error = null;

        // Output goes to a temp file in the destination folder first and is then moved over the
        // target, so a failure never leaves a partial destination file. The finally block removes
        // the temp file.
        string? parentDirectory = Path.GetDirectoryName(destinationFullPath);
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            error = "Destination directory not found";
            return false;
        }

        // Creates the destination folder if missing, so the temp file can be written beside the
        // target.
        Directory.CreateDirectory(parentDirectory);

        // The dot prefix keeps the temp file out of listings, search and stats while the transfer
        // runs.
        string tempPath = Path.Combine(parentDirectory, $".fstransfer_{Guid.NewGuid():N}.tmp");
        string? intermediatePath = null;

        try
        {
            // Both sides are encrypted with different folders: decrypt to a plaintext file in the
            // system temp folder, then encrypt that file into the temp output. The async helpers
            // are waited on with GetResult because this method is synchronous.
            if (sourceKey != null && destinationKey != null)
            {
                intermediatePath = Path.Combine(Path.GetTempPath(), $"fstransfer_plain_{Guid.NewGuid():N}.tmp");
                TempFiles.Register(intermediatePath);
                // Streams use an 81920-byte buffer and synchronous I/O, the final argument being
                // false.
                using (var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, false))
                using (var intermediateStream = new FileStream(intermediatePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, false))
                {
                    // A false result fails the transfer. The source is still intact, because it is
                    // deleted only after the final move.
                    if (!EncryptedFolderService.DecryptToStreamAsync(sourceStream, sourceKey, intermediateStream).GetAwaiter().GetResult())
                    {
                        error = "Failed to decrypt the source file during transfer.";
                        return false;
                    }
                }

                // The intermediate file is reopened for reading only after the using block above
                // has disposed its writer.
                using (var intermediateStream = new FileStream(intermediatePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, false))
                using (var destinationStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, false))
                {
                    if (!EncryptedFolderService.EncryptToStreamAsync(intermediateStream, destinationKey, destinationStream).GetAwaiter().GetResult())
                    {
                        error = "Failed to encrypt the file for the destination folder.";
                        return false;
                    }
                }
            }
            else if (sourceKey != null)
            {
                // Only the source key is set: decrypt straight into the temp output, so the
                // destination receives plaintext.
                using (var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, false))
                using (var destinationStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, false))
                {
                    if (!EncryptedFolderService.DecryptToStreamAsync(sourceStream, sourceKey, destinationStream).GetAwaiter().GetResult())
                    {
                        error = "Failed to decrypt the source file during transfer.";
                        return false;
                    }
                }
            }
            else if (destinationKey != null)
            {
                // Only the destination key is set: encrypt the plain source into the temp output.
                using (var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, false))
                using (var destinationStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, false))
                {
                    if (!EncryptedFolderService.EncryptToStreamAsync(sourceStream, destinationKey, destinationStream).GetAwaiter().GetResult())
                    {
                        error = "Failed to encrypt the file for the destination folder.";
                        return false;
                    }
                }
            }
            else
            {
                // With neither key set, the bytes are copied unchanged into the temp file.
                File.Copy(sourceFullPath, tempPath, overwrite: false);
            }

            // overwrite: true replaces an existing destination file. For a move, the source is
            // deleted only after this swap succeeds.
            File.Move(tempPath, destinationFullPath, overwrite: true);

            if (deleteSource)
            {
                File.Delete(sourceFullPath);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            // Removes the temp output when the move never happened. Release is called for the
            // intermediate file whether the transfer succeeded or not.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* best-effort */ }

            if (!string.IsNullOrEmpty(intermediatePath)) TempFiles.Release(intermediatePath);
        }
    }

    /// <summary>
    /// Tries the preferred token, then the fallback. A token counts only when TryGetKeyFromToken
    /// succeeds for this exact folder and yields a non-null key, and blank tokens are skipped. With
    /// no encrypted-folder service the result is false.
    /// </summary>
    private bool TryResolveFolderKey(string encryptedFolderPath, string? preferredUnlockToken, string? fallbackUnlockToken, out byte[]? key)
    {
        key = null;
        if (_encryptedFolderService == null)
            return false;

        if (!string.IsNullOrWhiteSpace(preferredUnlockToken) &&
            _encryptedFolderService.TryGetKeyFromToken(preferredUnlockToken, encryptedFolderPath, out key) &&
            key != null)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fallbackUnlockToken) &&
            _encryptedFolderService.TryGetKeyFromToken(fallbackUnlockToken, encryptedFolderPath, out key) &&
            key != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only when the path is itself an encrypted folder, not merely inside one. Such a folder
    /// is moved or copied as a block with its encrypted content unchanged.
    /// </summary>
    private bool ShouldKeepDirectoryEncryptedAsIs(string sourceRelativePath)
    {
        return _encryptedFolderService != null && _encryptedFolderService.IsEncryptedFolder(sourceRelativePath);
    }

    /// <summary>
    /// Backslashes become slashes, and outer slashes are trimmed from both parts. ("/docs/",
    /// "a.txt") gives "docs/a.txt", ("/", "a.txt") gives "a.txt", and a null or empty name returns
    /// the base alone.
    /// </summary>
    private static string CombineRelativePath(string basePath, string name)
    {
        var normalizedBase = (basePath ?? string.Empty).Replace('\\', '/').Trim('/');
        var normalizedName = (name ?? string.Empty).Replace('\\', '/').Trim('/');

        if (string.IsNullOrEmpty(normalizedBase))
            return normalizedName;
        if (string.IsNullOrEmpty(normalizedName))
            return normalizedBase;

        return normalizedBase + "/" + normalizedName;
    }

    // === Clipboard (per user) ===

    private static string ClipboardKey()
        => RequestAccess.CurrentUser?.Username ?? "anonymous";

    /// <summary>Drops entries idle past the lifetime, then trims the oldest overflow.</summary>
    private void PruneClipboards()
    {
        // Removing from a ConcurrentDictionary while enumerating it is allowed and does not throw.
        var cutoff = DateTime.UtcNow - ClipboardLifetime;
        foreach (var kvp in _clipboards)
        {
            if (kvp.Value.SetAtUtc < cutoff)
                _clipboards.TryRemove(kvp.Key, out _);
        }

        // The count cap is applied only after expiry, and only the overflow beyond 2000 is
        // trimmed, oldest SetAtUtc first.
        if (_clipboards.Count <= MaxClipboardEntries) return;

        // OrderBy buffers the pairs before the first item is yielded, and the Take count is fixed
        // when the query is built, so removals inside the loop do not disturb it.
        foreach (var kvp in _clipboards.OrderBy(p => p.Value.SetAtUtc)
                                       .Take(_clipboards.Count - MaxClipboardEntries))
        {
            _clipboards.TryRemove(kvp.Key, out _);
        }
    }

    /// <summary>
    /// Stores the canonical path for the current user and replaces any previous entry; invalid or
    /// reserved paths throw before anything is stored. Whether the path exists is not checked until
    /// Paste.
    /// </summary>
    public void SetClipboard(string sourcePath, bool isCut)
    {
        // The root has nothing to copy or move — say so here instead of surfacing a raw error at paste.
        string normalized = NormalizeOrReject(sourcePath);
        // Only the virtual root is refused here; a storage root or a missing source is caught at
        // paste time by Move or Copy.
        if (normalized == "/")
            throw new RequestRejectedException(400, "The root folder cannot be copied or moved");

        // Pruning runs before the insert, so the new entry can never be trimmed by this call.
        PruneClipboards();
        // Keyed by user name, case-insensitive through the dictionary comparer; requests without a
        // current user all share the "anonymous" slot.
        _clipboards[ClipboardKey()] = new ClipboardEntry(
            new ClipboardItem { SourcePath = normalized, IsCut = isCut },
            DateTime.UtcNow);
    }

    /// <summary>
    /// Read-only lookup for the current user; no pruning happens here.
    /// </summary>
    public ClipboardItem? GetClipboard()
        => _clipboards.TryGetValue(ClipboardKey(), out var entry) ? entry.Item : null;

    /// <summary>
    /// Re-checks the current user's Rename permission on the stored source, then calls the throwing
    /// Move or Copy, so validation problems surface as RequestRejectedException and I/O failures as
    /// false. After a copy the clipboard stays set, so the same item can be pasted again.
    /// </summary>
    public bool Paste(string destinationFolder)
    {
        var key = ClipboardKey();
        // An empty clipboard returns false without throwing.
        if (!_clipboards.TryGetValue(key, out var entry)) return false;
        var clipboard = entry.Item;

        // The current user must still be allowed to touch the clipboard's source path.
        RequestAccess.Require(clipboard.SourcePath, FilePermission.Rename, false);

        // On a successful cut the clipboard is done — clear it.
        bool pasted;
        if (clipboard.IsCut)
        {
            pasted = Move(clipboard.SourcePath, destinationFolder);
            // The key-and-value TryRemove removes the entry only if it still holds this exact
            // value, so a clipboard set by another request during the move is kept.
            if (pasted)
                _clipboards.TryRemove(new KeyValuePair<string, ClipboardEntry>(key, entry));
        }
        else
        {
            pasted = Copy(clipboard.SourcePath, destinationFolder);
        }
        return pasted;
    }

    /// <summary>
    /// Removing a missing key does nothing.
    /// </summary>
    public void ClearClipboard() => _clipboards.TryRemove(ClipboardKey(), out _);

    // === File operations ===

    public Stream? GetFileStream(string relativePath)
    {
        if (PathGuard.IsReserved(relativePath)) return null;
        var fullPath = GetFullPath(relativePath);
        // Returns null for reserved or missing files; an escaping path throws from GetFullPath.
        if (!File.Exists(fullPath)) return null;

        // The caller owns the returned stream and must dispose it. FileShare.Read lets other
        // readers open the file meanwhile but blocks writers.
        return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public byte[]? GetFileBytes(string relativePath)
    {
        if (PathGuard.IsReserved(relativePath)) return null;
        var fullPath = GetFullPath(relativePath);
        if (!File.Exists(fullPath)) return null;

        // Size is checked before loading: a 300 MB file exceeds the 256 MiB cap of 268,435,456
        // bytes and yields 413 instead of a large allocation.
        var size = new FileInfo(fullPath).Length;
        if (size > MaxBytesReadBytes)
            throw new RequestRejectedException(413, "File is too large to load into memory");

        return File.ReadAllBytes(fullPath);
    }

    public string? GetTextContent(string relativePath)
    {
        if (PathGuard.IsReserved(relativePath)) return null;
        var fullPath = GetFullPath(relativePath);
        if (!File.Exists(fullPath)) return null;

        var size = new FileInfo(fullPath).Length;
        // The cap is 64 MiB, or 67,108,864 bytes, of file size. ReadAllText detects the encoding
        // from a byte-order mark and otherwise reads UTF-8.
        if (size > MaxTextReadBytes)
            throw new RequestRejectedException(413, "File is too large to open as text");

        return File.ReadAllText(fullPath);
    }

    /// <summary>
    /// Writes text to an existing or a new file. An existing file is overwritten where it lies,
    /// while a new file is checked against the extension lists and placed on the write disk. Quota
    /// is reserved for the UTF-8 size before writing, the content goes through a temp file in the
    /// target folder, and the size change is recorded after the swap. Null content saves an empty
    /// file.
    /// </summary>
    public bool SaveTextContent(string relativePath, string? content)
    {
        string normalized = NormalizeOrReject(relativePath);
        // The root cannot be a text file; any other canonical path is split into parent and name
        // below.
        if (normalized == "/")
            throw new RequestRejectedException(400, "Invalid file path");

        // Same file-name and extension rules as an upload.
        int slash = normalized.LastIndexOf('/');
        // Splits "/notes/a.txt" into file "a.txt" and parent "/notes"; for "/a.txt" the slash is
        // at 0 and the parent becomes "/".
        string fileName = normalized[(slash + 1)..];
        string parentRelative = slash > 0 ? normalized.Substring(0, slash) : "/";
        // Only the last segment is tested, and SanitizeFileName is not applied, so an unacceptable
        // name is refused rather than rewritten.
        if (!PathGuard.IsSafeFileName(fileName))
            throw new RequestRejectedException(400, "Invalid file name");

        if (content == null) content = string.Empty;

        // An existing file keeps its span disk; a new file is routed to the write span.
        string filePath;
        var existing = _router.ResolveExisting(normalized);
        // Only an existing file counts. A folder at that path falls through to the new-file
        // branch, and the catch below then reports that a folder already holds the name.
        if (existing != null && File.Exists(existing))
        {
            filePath = existing;
        }
        else
        {
            // The extension lists are checked only when a file is created; an existing file of any
            // type can be edited in place.
            if (!IsFileNameAllowed(fileName, out var extensionError))
                throw new RequestRejectedException(400, extensionError ?? "File type is not allowed");

            string writeDir = _router.ResolveWriteDirectory(parentRelative);
            filePath = Path.Combine(writeDir, fileName);
        }

        // Quota: reserve the size change before writing, so a text save cannot push the
        // storage past its cap.
        QuotaService? quota = Quota;
        // Measured on the chosen target, so a new file has replacedBytes 0 and counts as one extra
        // file.
        long replacedBytes = File.Exists(filePath) ? new FileInfo(filePath).Length : 0L;
        bool isNewFileText = !File.Exists(filePath);
        // Exact UTF-8 size of the text; for example "héllo" is 5 characters but 6 bytes.
        int newByteCount = System.Text.Encoding.UTF8.GetByteCount(content);
        // A plain local rather than a using declaration, disposed in the outer finally, which
        // gives it the same lifetime.
        QuotaReservation? reservation = quota?.Reserve(normalized, newByteCount,
            filesDelta: isNewFileText ? 1 : 0, replacedBytes: replacedBytes);

        try
        {
            // Ensure the target directory exists before writing.
            string? parentDir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                Directory.CreateDirectory(parentDir);

            // Disk-full guard: proactively check free space to provide a clear error
            // instead of the cryptic OS "disk or network error". Overwriting keeps the old
            // file until the temp→rename swap completes (below), so the check reserves the
            // new content's full size.
            if (!string.IsNullOrEmpty(parentDir))
            {
                // Uses the worst-case UTF-8 size, (Length + 1) * 3, capped at 64 MiB, plus 64 KiB
                // headroom. For example, 1,000 characters need more than 3,003 + 65,536 bytes
                // free. A free value of zero or less skips the check.
                int incomingBytes = System.Text.Encoding.UTF8.GetMaxByteCount(content.Length);
                long freeBytes = StorageRouter.GetFreeBytes(parentDir);
                if (freeBytes > 0 && freeBytes < Math.Min(incomingBytes, MaxTextReadBytes) + 65536)
                    throw new IOException(
                        $"Storage full: not enough free space on '{Path.GetPathRoot(parentDir)}'. Free up disk space or add a span disk.");
            }

            // Write atomically: a concurrent reader/download must never observe a truncated write,
            // and a failure should never destroy the previously stored content.
            string tempPath = Path.Combine(parentDir ?? _config.RootDirectory, $".fsupload_{Guid.NewGuid():N}.tmp");
            try
            {
                // WriteAllText writes UTF-8 without a byte-order mark, matching the GetByteCount
                // figure used for the quota.
                File.WriteAllText(tempPath, content);
                // Same rename swap as uploads: the old content stays until the new file is
                // complete.
                File.Move(tempPath, filePath, overwrite: true);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Free space can drop between the guard above and here (or the disk may be full),
                // surfacing as "Access denied"; detect and report disk-full clearly.
                long freeBytes = StorageRouter.GetFreeBytes(Path.GetDirectoryName(filePath) ?? filePath);
                // Three outcomes: under 10 KiB free reads as storage full, a folder already at the
                // target path gets its own message, and anything else is reported as a permission
                // error.
                throw new IOException(
                    freeBytes < 10 * 1024
                        ? $"Storage full: no space available on '{Path.GetPathRoot(filePath)}'. Free up disk space or add a span disk."
                        : Directory.Exists(filePath)
                            ? $"Cannot save file: a folder named '{Path.GetFileName(filePath)}' already exists at this path."
                            : $"Access denied writing to '{filePath}'. Check file permissions.",
                    ex);
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { /* best-effort */ }
            }

            // Recorded only after a successful swap. An exception skips this line, and the outer
            // finally still releases the reservation.
            quota?.RecordChange(normalized, newByteCount - replacedBytes, isNewFileText ? 1 : 0);
            return true;
        }
        finally
        {
            // Disposed in finally, so the reservation ends on success and on failure alike.
            reservation?.Dispose();
        }
    }

    /// <summary>
    /// Case-insensitive name search from startPath across every disk, skipping dot names, reserved
    /// paths and vault contents, capped at 100 results. One shared seen-set keyed by relative path
    /// lists an entry present on two disks only once.
    /// </summary>
    public List<FileItem> Search(string query, string startPath = "/")
    {
        var results = new List<FileItem>();
        var seen = new HashSet<string>(StringComparer.FromComparison(StorageRouter.PathComparison));
        // An empty query returns nothing rather than everything.
        if (string.IsNullOrEmpty(query)) return results;

        // Never search hidden internal directories.
        if (PathGuard.IsReserved(startPath)) return results;

        // Search in every storage span disk.
        foreach (var directory in _router.ResolveAllDirectories(startPath))
        {
            // A router entry that does not exist on that disk is skipped.
            if (!Directory.Exists(directory))
                continue;
            // A vault is never searchable: its contents stay hidden from search results.
            if (IsInsideVaultPhysical(directory, _router.AllRoots))
                continue;

            SearchRecursive(directory, query.ToLowerInvariant(), results, seen, depth: 0);

            // The cap is checked between disks and inside the walk, but one folder's files can
            // still push the count past 100; Take(100) trims that overshoot.
            if (results.Count >= 100)
                break;
        }

        return results.Take(100).ToList();
    }

    /// <summary>
    /// Depth-first walk: each subfolder is matched and then descended into before its siblings, and
    /// the files of the current folder come last. Any exception, such as an access error, ends the
    /// walk of that folder quietly and keeps the results found so far.
    /// </summary>
    private void SearchRecursive(string directory, string query, List<FileItem> results, HashSet<string> seen, int depth)
    {
        if (depth > MaxTreeDepth) return;

        try
        {
            // Directories first so a full result cap drops files instead of folders.
            foreach (var dir in Directory.GetDirectories(directory))
            {
                var dirInfo = new DirectoryInfo(dir);
                // Dot-named folders are neither matched nor descended into.
                if (dirInfo.Name.StartsWith("."))
                    continue;
                string relativePath = GetRelativePath(dir);
                if (PathGuard.IsReserved(relativePath))
                    continue;
                // A folder is added only the first time its relative path is seen; the descent
                // below happens whether or not it matched.
                if (dirInfo.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && seen.Add(relativePath))
                {
                    results.Add(new FileItem
                    {
                        Name = dirInfo.Name,
                        FullPath = dir,
                        RelativePath = relativePath,
                        IsDirectory = true,
                        CreatedAt = dirInfo.CreationTime,
                        ModifiedAt = dirInfo.LastWriteTime,
                        Icon = MimeTypeService.GetIcon("folder", true)
                    });
                }
                // Do not descend into vaults: their contents are never searched.
                if (results.Count < 100 && !File.Exists(Path.Combine(dir, ".fsvault")))
                    SearchRecursive(dir, query, results, seen, depth + 1);
            }

            // Then files
            foreach (var file in Directory.GetFiles(directory))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Name.StartsWith(".")) continue;
                string relativePath = GetRelativePath(file);
                if (PathGuard.IsReserved(relativePath)) continue;

                if (fileInfo.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    if (!seen.Add(relativePath)) continue;
                    results.Add(new FileItem
                    {
                        Name = fileInfo.Name,
                        FullPath = file,
                        RelativePath = relativePath,
                        IsDirectory = false,
                        Size = fileInfo.Length,
                        CreatedAt = fileInfo.CreationTime,
                        ModifiedAt = fileInfo.LastWriteTime,
                        Extension = fileInfo.Extension,
                        MimeType = MimeTypeService.GetMimeType(fileInfo.Extension),
                        Icon = MimeTypeService.GetIcon(fileInfo.Extension, false)
                    });
                }
            }
        }
        catch
        {
            // Ignore access errors
        }
    }

    /// <summary>
    /// Adds up the totals of this folder's copy on each disk, so a folder spread across disks
    /// reports combined figures.
    /// </summary>
    public (long TotalSize, int FileCount, int FolderCount) GetDirectoryStats(string relativePath = "/")
    {
        long totalSize = 0;
        int fileCount = 0;
        int folderCount = 0;

        foreach (var directory in _router.ResolveAllDirectories(relativePath))
        {
            var (size, files, folders) = CalculateStats(directory);
            totalSize += size;
            fileCount += files;
            folderCount += folders;
        }

        return (totalSize, fileCount, folderCount);
    }

    /// <summary>
    /// Recursive totals that skip dot-prefixed files and folders; the folder passed in does not
    /// count itself. Example: files of 10 and 20 bytes plus one subfolder holding a 5-byte file
    /// give (35, 3, 1).
    /// </summary>
    private (long Size, int Files, int Folders) CalculateStats(string directory)
    {
        long size = 0;
        int files = 0;
        int folders = 0;

        try
        {
            // Each recursive call has its own try, so a failure in a subfolder ends only that
            // subfolder's count and the parent keeps totalling; counts gathered before an error
            // are kept.
            foreach (var file in Directory.GetFiles(directory))
            {
                // Internal metadata files are not counted.
                if (Path.GetFileName(file).StartsWith(".")) continue;
                size += new FileInfo(file).Length;
                files++;
            }

            foreach (var dir in Directory.GetDirectories(directory))
            {
                if (Path.GetFileName(dir).StartsWith(".")) continue;
                folders++;
                var (subSize, subFiles, subFolders) = CalculateStats(dir);
                size += subSize;
                files += subFiles;
                folders += subFolders;
            }
        }
        catch
        {
            // Ignore access errors
        }

        return (size, files, folders);
    }

    /// <summary>
    /// Lists only the top level of the bin, sorted by LastWriteTime descending. Names are shown as
    /// stored, timestamp prefix included, with virtual paths under /.recycle/.
    /// </summary>
    public List<FileItem> GetRecycleBin()
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        if (!Directory.Exists(recyclePath))
            return new List<FileItem>();

        var items = new List<FileItem>();

        // GetFileSystemEntries returns the full paths of both files and folders at the top level.
        foreach (var entry in Directory.GetFileSystemEntries(recyclePath))
        {
            bool isDir = Directory.Exists(entry);
            string name = Path.GetFileName(entry);

            if (isDir)
            {
                var dirInfo = new DirectoryInfo(entry);
                items.Add(new FileItem
                {
                    Name = name,
                    FullPath = entry,
                    RelativePath = "/.recycle/" + name,
                    IsDirectory = true,
                    ModifiedAt = dirInfo.LastWriteTime,
                    Icon = MimeTypeService.GetIcon("folder", true)
                });
            }
            else
            {
                var fileInfo = new FileInfo(entry);
                items.Add(new FileItem
                {
                    Name = name,
                    FullPath = entry,
                    RelativePath = "/.recycle/" + name,
                    IsDirectory = false,
                    Size = fileInfo.Length,
                    ModifiedAt = fileInfo.LastWriteTime,
                    Extension = fileInfo.Extension,
                    MimeType = MimeTypeService.GetMimeType(fileInfo.Extension),
                    Icon = MimeTypeService.GetIcon(fileInfo.Extension, false)
                });
            }
        }

        return items.OrderByDescending(x => x.ModifiedAt).ToList();
    }

    /// <summary>
    /// Resolves a single recycle-bin entry name to its full path on disk, guaranteed to live
    /// directly inside the recycle bin folder. The name is confined to that single segment, so a
    /// caller can't use "../" (etc.) to escape into arbitrary storage paths.
    /// </summary>
    private string ResolveRecycleEntry(string entryName)
    {
        if (!PathGuard.IsSafeFileName(entryName))
            throw new RequestRejectedException(400, "Invalid recycle bin item name");

        // The parent test backs the single-segment rule: a name of ".." resolves to the primary
        // root, whose parent is not the bin, so it is refused with 400.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RecycleBinPath));
        var fullPath = Path.GetFullPath(Path.Combine(root, entryName));
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(fullPath));
        if (parent == null ||
            !string.Equals(Path.TrimEndingDirectorySeparator(parent), root, StorageRouter.PathComparison) ||
            !PathGuard.IsWithin(fullPath, root))
        {
            throw new RequestRejectedException(400, "Invalid recycle bin item name");
        }

        return fullPath;
    }

    /// <summary>Restores a recycle-bin entry into <paramref name="destinationPath"/> (relative virtual path).</summary>
    public bool RestoreFromRecycleBin(string fileName, string destinationPath = "/")
    {
        // Returns false when the destination folder or the bin entry is missing, while bad names
        // and reserved destinations throw. The original name is recovered from the recycled name;
        // the full recycled name is used when that is unusable or taken, with a numbered suffix
        // when even that is taken.
        string source = ResolveRecycleEntry(fileName);
        string normalized = PathGuard.NormalizeRelative(destinationPath)
            ?? throw new RequestRejectedException(400, "Invalid destination path");

        if (PathGuard.IsReserved(normalized))
            throw new RequestRejectedException(403, "Access denied");

        // Items are restored only into an existing folder; a missing destination returns false.
        string restoreDir = GetFullPath(normalized);
        if (!Directory.Exists(restoreDir))
            return false;

        var originalName = fileName;
        int firstUnderscore = fileName.IndexOf('_');
        // Cuts after the second underscore. For "T_report.pdf", where T is the date, underscore
        // and time, the result is "report.pdf". A name with fewer than two underscores, or one
        // that ends right after the second, is restored as is.
        int secondUnderscore = firstUnderscore >= 0 ? fileName.IndexOf('_', firstUnderscore + 1) : -1;
        if (secondUnderscore > 0 && secondUnderscore < fileName.Length - 1)
        {
            originalName = fileName.Substring(secondUnderscore + 1);
        }

        // The recycled name is user data: a guessed or colliding name must never smuggle a
        // path or reserved name back into the storage.
        if (!PathGuard.IsSafeFileName(originalName) ||
            PathGuard.IsReserved(JoinRelative(normalized, originalName)))
            originalName = fileName;

        string destination = Path.Combine(restoreDir, originalName);

        bool isDirectory = Directory.Exists(source);
        if (!isDirectory && !File.Exists(source))
            return false;

        // If the original name is taken, the recycled name is tried; if that is taken too,
        // suffixes start at 2 on the recycled name, e.g. "T_a.txt" becomes "T_a (2).txt".
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            destination = Path.Combine(restoreDir, fileName);
        }

        int i = 2;
        while (File.Exists(destination) || Directory.Exists(destination))
        {
            destination = Path.Combine(restoreDir, $"{Path.GetFileNameWithoutExtension(fileName)} ({i}){Path.GetExtension(fileName)}");
            i++;
        }

        // The restored item counts against the quota of its destination.
        using var reservation = Quota?.ReservePhysical(source, normalized);
        // The quota is reserved against the destination folder before the move; RecordCreated then
        // uses the relative path where the item actually landed.
        try
        {
            // A same-volume move is a rename. The catch filter falls back to copy and delete only
            // when nothing was created at the destination.
            if (isDirectory) Directory.Move(source, destination);
            else File.Move(source, destination);
            Quota?.RecordCreated(GetRelativePath(destination));
            return true;
        }
        catch (IOException) when (!File.Exists(destination) && !Directory.Exists(destination))
        {
            // Cross-device restore (recycle bin on a different disk) — copy+delete instead.
            if (isDirectory) { CopyDirectory(source, destination, 0); Directory.Delete(source, true); }
            else { File.Copy(source, destination); File.Delete(source); }
            Quota?.RecordCreated(GetRelativePath(destination));
            return true;
        }
    }

    /// <summary>
    /// Empties the recycle bin. Successfully removed entries are dropped even when a
    /// sibling entry fails (it stays and shows up on the next listing) — returns false
    /// so the caller can tell the user about the remainder.
    /// </summary>
    public bool EmptyRecycleBin()
    {
        // A missing bin counts as already empty and returns true.
        var recyclePath = RecycleBinPath;
        if (!Directory.Exists(recyclePath))
            return true;

        bool complete = true;

        // Each entry is tried separately. IOException and UnauthorizedAccessException mark the
        // sweep incomplete, while any other exception type ends it.
        foreach (var entry in Directory.GetFileSystemEntries(recyclePath))
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still locked elsewhere, or an entry the user can't touch — remove the
                // rest instead of aborting the whole sweep at the first one.
                complete = false;
            }
        }

        return complete;
    }

    /// <summary>Permanently deletes a single item inside the recycle bin by its recycle-name.</summary>
    public bool PermanentDelete(string recycleBinFileName)
    {
        string fullPath = ResolveRecycleEntry(recycleBinFileName);

        // Folders are deleted recursively, files directly.
        if (Directory.Exists(fullPath))
        {
            Directory.Delete(fullPath, true);
            return true;
        }

        if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits on every character the platform forbids in file names, drops the empty pieces, joins
    /// the rest with "_" and trims trailing dots. On Windows, "a:b.txt." becomes "a_b.txt" and "::"
    /// becomes empty. "/" is always among the invalid characters, so the result never contains it.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", fileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
    }
}
