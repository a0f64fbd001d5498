/*
 * Maps rooted virtual paths such as "/docs/a.txt" onto a primary storage root plus any span
 * directories, and carries out the file manager operations on them: listing, search, upload, text
 * editing, rename, move, copy, delete and a recycle bin. Paths enter through GetFullPath or the
 * StorageRouter, which keeps requests inside the roots and finds which physical copy exists.
 * Listings and file info are enriched from ShareService and the optional TagService. Move and copy
 * go through TryTransferEntry, which walks directories and decrypts or re-encrypts files when they
 * cross between encrypted folders with different keys. The instance also holds one cut-or-copy
 * clipboard entry that SetClipboard fills and Paste consumes.
 */
using System.IO.Compression;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Each instance builds its own StorageRouter and keeps its own clipboard, so clipboard state is
/// not shared between instances.
/// </summary>
public class FileSystemService
{
    /// <summary>
    /// Supplies the primary root, span directories, recycle bin switch and extension allow and
    /// block lists read throughout.
    /// </summary>
    private readonly FileServerConfig _config;
    /// <summary>
    /// Consulted on listing and info calls to mark shared items, and told to drop shares on delete.
    /// </summary>
    private readonly ShareService _shareService;
    /// <summary>
    /// Resolves virtual paths across the primary root and span directories, for both reads and
    /// writes.
    /// </summary>
    private readonly StorageRouter _router;
    /// <summary>
    /// The single pending cut-or-copy entry; replaced by SetClipboard, consumed by Paste and
    /// cleared by ClearClipboard.
    /// </summary>
    private ClipboardItem? _clipboard;
    private readonly VersionService? _versionService;
    /// <summary>
    /// Optional; when null, listings carry no tags and a rating of zero.
    /// </summary>
    private readonly TagService? _tagService;
    /// <summary>
    /// Optional; when null, no folder counts as encrypted, so every transfer is a plain move or
    /// copy.
    /// </summary>
    private readonly EncryptedFolderService? _encryptedFolderService;

    public FileSystemService(
        FileServerConfig config,
        ShareService shareService,
        VersionService versionService,
        TagService? tagService,
        EncryptedFolderService? encryptedFolderService)
    {
        _config = config;
        _shareService = shareService;
        _versionService = versionService;
        _tagService = tagService;
        _encryptedFolderService = encryptedFolderService;
        // The router is built before EnsureRootExists runs. This lets a misconfigured root fail at
        // construction instead of on the first request.
        _router = new StorageRouter(config.RootDirectory, config.SpanDirectories, config.SpanMinFreeBytes);
        EnsureRootExists();
    }

    public StorageRouter Router => _router;

    /// <summary>
    /// Creates the primary root if it is missing, the ".recycle" folder only when the recycle bin
    /// is enabled, and the ".versions" folder in every case. Only the primary root is prepared
    /// here; span directories are left to the router.
    /// </summary>
    private void EnsureRootExists()
    {
        if (!Directory.Exists(_config.RootDirectory))
            Directory.CreateDirectory(_config.RootDirectory);
        
        if (_config.UseRecycleBin)
        {
            var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
            if (!Directory.Exists(recyclePath))
                Directory.CreateDirectory(recyclePath);
        }
        
        var versionsPath = Path.Combine(_config.RootDirectory, ".versions");
        if (!Directory.Exists(versionsPath))
            Directory.CreateDirectory(versionsPath);
    }

    public string GetRootDirectory()
    {
        return _config.RootDirectory;
    }

    /// <summary>
    /// Turns a virtual path into a physical one. The path is first anchored under the primary root
    /// and checked against it, and only then handed to the router for its real location, so a path
    /// that escapes the primary root throws before any span directory is looked at.
    /// </summary>
    public string GetFullPath(string relativePath)
    {
        // Empty, null and "/" map straight to the configured root without normalisation or the
        // containment check.
        if (string.IsNullOrEmpty(relativePath) || relativePath == "/")
            return _config.RootDirectory;

        // Example: "/docs/a.txt" becomes "docs/a.txt" with platform separators, then is joined
        // under the full primary root.
        var cleanPath = relativePath.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(_config.RootDirectory);
        // Path.Join, unlike Path.Combine, does not let a rooted segment replace the root.
        // GetFullPath then collapses "..", so "/../x" ends up outside the root and fails the check
        // below.
        var fullPath = Path.GetFullPath(Path.Join(root, cleanPath));

        // Security check - ensure path is within root
        if (!StorageRouter.IsWithinRoot(fullPath, root))
            throw new UnauthorizedAccessException("Access denied: Path traversal detected");

        // Return the actual location (primary root first, then spans); fall back to
        // the primary path so callers can still detect "not found".
        return _router.ResolveExisting(relativePath) ?? fullPath;
    }

    /// <summary>Destination directory to create a file or folder in, for a virtual directory.</summary>
    public string GetWriteDirectory(string relativeDirectory) => _router.ResolveWriteDirectory(relativeDirectory);

    /// <summary>
    /// Virtual relative path (always rooted) for a physical path that lives under
    /// the primary root or any span directory.
    /// </summary>
    public string GetRelativePath(string fullPath)
    {
        return _router.GetRelativePath(fullPath);
    }

    /// <summary>
    /// Returns the tag list and rating for a virtual path, or (null, 0) when there is no tag
    /// service, no metadata, or any exception. Listing therefore never fails because of tag
    /// storage.
    /// </summary>
    private (List<FileTagInfo>? tags, int rating) GetTagInfoForPath(string relativePath)
    {
        if (_tagService == null) return (null, 0);
        try
        {
            var metadata = _tagService.GetFileMetadataWithTags(relativePath);
            if (metadata == null) return (null, 0);

            // Tags is null rather than empty when the metadata has no tag collection.
            var tags = metadata.Tags?.Select(t => new FileTagInfo
            {
                Id = t.Id,
                Name = t.Name,
                Color = t.Color
            }).ToList();

            return (tags, metadata.Rating);
        }
        catch
        {
            return (null, 0);
        }
    }

    /// <summary>
    /// Reports whether a path is non-blank and passes GetFullPath's containment check. It does not
    /// test whether anything exists at that path.
    /// </summary>
    public bool IsPathValid(string relativePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            GetFullPath(relativePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Merges the entries of one virtual directory from every root that holds it into one list.
    /// Hidden and dot-prefixed entries and thumbnail caches are dropped, and each item is annotated
    /// with share, tag and rating data.
    /// </summary>
    public List<FileItem> ListDirectory(string relativePath)
    {
        var items = new List<FileItem>();

        // Example: "docs/sub" and "/docs/sub" both normalise to "/docs/sub", and an empty or null
        // path becomes "/".
        var normalizedRelativePath = "/" + (relativePath ?? string.Empty)
            .Trim()
            .TrimStart('/')
            .Replace('\\', '/');

        // Thumbnail cache trees cannot be browsed at all: the folder and anything below it,
        // compared case-insensitively, yields an empty list.
        if (normalizedRelativePath.Equals(
            "/.mobile_assets/thumbs",
            StringComparison.OrdinalIgnoreCase) ||
            normalizedRelativePath.StartsWith(
                "/.mobile_assets/thumbs/",
                StringComparison.OrdinalIgnoreCase) ||
            normalizedRelativePath.Equals(
                "/.thumbnails",
                StringComparison.OrdinalIgnoreCase) ||
            normalizedRelativePath.StartsWith(
                "/.thumbnails/",
                StringComparison.OrdinalIgnoreCase))
        {
            return items; // 🔥 completely block explorer access
        }
        // Union entries across the primary root and all span directories;
        // first occurrence wins so shadowed duplicates are not listed twice.
        var dirs = _router.ResolveAllDirectories(normalizedRelativePath);
        // No root holds this directory, so the result is an empty list rather than an error.
        if (dirs.Count == 0)
            return items;

        // Shared by folders and files across all roots, using the router's path comparison. The
        // first root to supply a name wins, whether that entry is a folder or a file.
        var seenNames = new HashSet<string>(StringComparer.FromComparison(StorageRouter.PathComparison));

        foreach (var dir in dirs)
        {
            foreach (var directory in Directory.GetDirectories(dir))
            {
                var dirInfo = new DirectoryInfo(directory);
                // ".thumbnails" is skipped at any depth. The dot check below would drop it as
                // well, but this keeps the rule explicit.
                if (dirInfo.Name.Equals(".thumbnails", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Hides a "thumbs" folder only when the directory being listed is itself named
                // ".mobile_assets".
                if (dirInfo.Name.Equals("thumbs", StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(dir).Equals(".mobile_assets", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Hidden and dot-prefixed directories are excluded, as for files below.
                if (dirInfo.Name.StartsWith(".") ||
                    (dirInfo.Attributes & FileAttributes.Hidden) != 0)
                {
                    continue;
                }

                // Duplicate name already listed from an earlier root or earlier in this root; skip
                // it.
                if (!seenNames.Add(dirInfo.Name))
                    continue;
                // The rooted virtual path is the key for share and tag lookups, independent of
                // which physical root the entry came from.
                var relativeItemPath = _router.GetRelativePath(directory);
                var share = _shareService.GetShareByPath(relativeItemPath);
                var (tags, rating) = GetTagInfoForPath(relativeItemPath);
                items.Add(new FileItem
                {
                    Name = dirInfo.Name,
                    FullPath = directory,
                    RelativePath = relativeItemPath,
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

            // Within each root, folders are added before files. A file and a folder with the same
            // name in one root therefore resolve to the folder.
            foreach (var file in Directory.GetFiles(dir))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Name.StartsWith(".") ||
                    (fileInfo.Attributes & FileAttributes.Hidden) != 0)
                {
                    continue;
                }

                if (!seenNames.Add(fileInfo.Name))
                    continue;
                var relativeItemPath = _router.GetRelativePath(file);
                var share = _shareService.GetShareByPath(relativeItemPath);
                var (tags, rating) = GetTagInfoForPath(relativeItemPath);
                items.Add(new FileItem
                {
                    Name = fileInfo.Name,
                    FullPath = file,
                    RelativePath = relativeItemPath,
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

        // Folders come first (true sorts before false when descending), then names in
        // case-insensitive order.
        return items
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Describes one file or folder, or returns null if neither exists at the resolved path. Unlike
    /// ListDirectory it does not fill in tags or rating. RelativePath echoes the caller's string as
    /// given.
    /// </summary>
    public FileItem? GetFileInfo(string relativePath)
    {
        var fullPath = GetFullPath(relativePath);
        
        if (Directory.Exists(fullPath))
        {
            var dirInfo = new DirectoryInfo(fullPath);
            // Share lookup uses the caller's path unchanged, so the caller's spelling must match
            // how the share was stored.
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

        return null;
    }

    /// <summary>
    /// Creates a sanitized folder name under a virtual directory. It returns false if any root
    /// already holds that path, and it writes into the directory the router picks for writes.
    /// </summary>
    public bool CreateFolder(string relativePath, string folderName)
    {
        var sanitized = SanitizeFileName(folderName);
        // Example: relativePath "/docs/" and folderName "New" give "docs/New", then "/docs/New".
        var checkPath = (relativePath.TrimEnd('/') + "/" + sanitized).TrimStart('/');
        checkPath = "/" + checkPath;
        // A folder already exists if any root (primary or span) holds it.
        if (_router.ResolveExisting(checkPath) != null)
            return false;

        // The write directory may be on a span disk, not necessarily on the disk that holds other
        // entries of the same folder.
        var parentDir = _router.ResolveWriteDirectory(relativePath);
        try
        {
            Directory.CreateDirectory(Path.Combine(parentDir, sanitized));
        }
        catch (UnauthorizedAccessException ex)
        {
            // An access error with under 10 KiB (10240 bytes) free is reported as a full disk;
            // otherwise it is reported as a permission problem. In both cases the original
            // exception is kept as the inner exception.
            var freeSpace = StorageRouter.GetFreeBytes(parentDir);
            throw new IOException(freeSpace < 10 * 1024
                    ? $"Storage full: no space available on '{Path.GetPathRoot(parentDir)}'. Free up disk space or add a span disk."
                    : $"Access denied creating folder '{sanitized}'. Check directory permissions on '{parentDir}'.",
                ex);
        }
        return true;
    }

    /// <summary>
    /// Streams an upload into a temporary file beside the target and then moves it into place, so a
    /// reader sees either the old file or the complete new one. It returns true or throws.
    /// </summary>
    public async Task<bool> SaveUploadedFileAsync(string relativePath, string fileName, Stream fileStream)
    {
        var sanitized = SanitizeFileName(fileName);

        // Extension policy must apply to every write path, not just chunked uploads.
        var ext = Path.GetExtension(sanitized).ToLowerInvariant();
        // Extensions are compared lower-cased with the leading dot, for example ".exe". A file
        // without an extension is checked as "".
        if (_config.BlockedExtensions.Contains(ext))
            throw new InvalidOperationException($"File type '{ext}' is not allowed");
        // An empty allow list means anything not blocked is accepted. A non-empty list admits only
        // the extensions it contains.
        if (_config.AllowedExtensions.Count > 0 && !_config.AllowedExtensions.Contains(ext))
            throw new InvalidOperationException($"File type '{ext}' is not allowed");

        // A same-named file already existing in a read root is overwritten (and
        // thereby migrated) onto the primary root.
        var existing = _router.ResolveExisting(relativePath.TrimEnd('/') + "/" + sanitized);
        // If the file already exists on some root, that physical path is reused; otherwise the
        // router's write directory for the folder is used.
        var saveTargetPath = existing ?? Path.Combine(_router.ResolveWriteDirectory(relativePath), sanitized);

        try
        {
            var saveDir = Path.GetDirectoryName(saveTargetPath);
            // Guards against a target with no parent, such as a bare drive root, before anything
            // is written.
            if (string.IsNullOrWhiteSpace(saveDir))
                throw new IOException($"Unable to resolve target directory for '{saveTargetPath}'.");
            Directory.CreateDirectory(saveDir);
            // The dot prefix keeps a half-written upload out of ListDirectory, Search and the
            // stats while the copy is running.
            var tempUploadPath = Path.Combine(saveDir, $".fsupload_{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails instead of truncating if a temp file with this GUID name somehow
                // exists. The 128 KiB buffer and async options suit one large sequential write.
                await using (var fileStream2 = new FileStream(
                    tempUploadPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 128 * 1024,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await fileStream.CopyToAsync(fileStream2);
                    await fileStream2.FlushAsync();
                }

                // The overwrite flag replaces an existing file of the same name. Because the temp
                // file sits in the same directory, the move is a rename on the same volume.
                File.Move(tempUploadPath, saveTargetPath, overwrite: true);
            }
            finally
            {
                // Ensure partial temp files do not pollute visible folders.
                try
                {
                    // After a successful move the temp file is gone and this does nothing. After a
                    // failure it removes the partial file, and errors during the delete are
                    // ignored so they cannot hide the original exception.
                    if (File.Exists(tempUploadPath))
                        File.Delete(tempUploadPath);
                }
                catch
                {
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Free space is measured on the target's directory, falling back to the target path
            // itself when it has no parent.
            var freeSpace = StorageRouter.GetFreeBytes(Path.GetDirectoryName(saveTargetPath) ?? saveTargetPath);
            throw new IOException(freeSpace < 10 * 1024
                    ? $"Storage full: no space available on '{Path.GetPathRoot(saveTargetPath)}'. Free up disk space or add a span disk."
                    : $"Access denied writing to '{saveTargetPath}'. Check file permissions.",
                ex);
        }

        return true;
    }

    /// <summary>
    /// Removes a file or folder, sending it to the recycle bin when that is enabled and deleting it
    /// outright otherwise. It returns false when nothing exists at the resolved path.
    /// </summary>
    public bool Delete(string relativePath)
    {
        var fullPath = GetFullPath(relativePath);
        
        // The share for this path is dropped before the existence check, so a share is removed
        // even when the path turns out not to exist.
        _shareService.DeleteShareByPath(relativePath);

        // Folders are checked first, and recursive deletion removes all of their contents.
        if (Directory.Exists(fullPath))
        {
            if (_config.UseRecycleBin)
                MoveToRecycleBin(fullPath, true);
            else
                Directory.Delete(fullPath, true);
            return true;
        }

        if (File.Exists(fullPath))
        {
            if (_config.UseRecycleBin)
                MoveToRecycleBin(fullPath, false);
            else
                File.Delete(fullPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves an entry into the primary root's ".recycle" folder under the name
    /// "yyyyMMdd_HHmmss_originalName", using local time. RestoreFromRecycleBin depends on that
    /// two-underscore prefix to recover the original name.
    /// </summary>
    private void MoveToRecycleBin(string path, bool isDirectory)
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        var fileName = Path.GetFileName(path);
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var destPath = Path.Combine(recyclePath, $"{timestamp}_{fileName}");

        try
        {
            if (isDirectory)
                Directory.Move(path, destPath);
            else
                File.Move(path, destPath);
        }
        catch (IOException)
        {
            // If moving across volumes, copy then delete
            if (isDirectory)
            {
                // A direct move can fail with IOException when the entry lives on a span disk on
                // another volume. In that case it is copied into the bin and then deleted from its
                // source.
                CopyDirectory(path, destPath);
                Directory.Delete(path, true);
            }
            else
            {
                File.Copy(path, destPath);
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Renames in place inside the same physical parent directory, using the sanitized new name. It
    /// returns false if an entry of the same kind already has that name or if the source does not
    /// exist.
    /// </summary>
    public bool Rename(string relativePath, string newName)
    {
        var fullPath = GetFullPath(relativePath);
        // GetDirectoryName yields null only for a root path; the primary root is then used as the
        // parent.
        var parentDir = Path.GetDirectoryName(fullPath) ?? _config.RootDirectory;
        var newPath = Path.Combine(parentDir, SanitizeFileName(newName));

        if (Directory.Exists(fullPath))
        {
            if (Directory.Exists(newPath)) return false;
            Directory.Move(fullPath, newPath);
            return true;
        }
        
        if (File.Exists(fullPath))
        {
            if (File.Exists(newPath)) return false;
            File.Move(fullPath, newPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Convenience form that discards the error message.
    /// </summary>
    public bool Move(string sourcePath, string destinationFolder)
    {
        return TryMove(sourcePath, destinationFolder, out _);
    }

    public bool Copy(string sourcePath, string destinationFolder)
    {
        return TryCopy(sourcePath, destinationFolder, out _);
    }

    /// <summary>
    /// Convenience form with no unlock tokens, so files in locked encrypted folders cannot be moved
    /// across encryption boundaries.
    /// </summary>
    public bool TryMove(string sourcePath, string destinationFolder, out string? error)
    {
        return TryMove(sourcePath, destinationFolder, null, null, out error);
    }

    /// <summary>
    /// Moves a file or folder into an existing destination folder, keeping its name. Unlock tokens
    /// are passed through for re-keying encrypted content. Any exception becomes a false result
    /// with the exception message as the error.
    /// </summary>
    public bool TryMove(
        string sourcePath,
        string destinationFolder,
        string? sourceUnlockToken,
        string? destinationUnlockToken,
        out string? error)
    {
        error = null;

        try
        {
            var fullSourcePath = GetFullPath(sourcePath);
            var fullDestinationFolder = GetFullPath(destinationFolder);

            if (!Directory.Exists(fullDestinationFolder))
            {
                error = "Destination folder not found";
                return false;
            }

            var name = Path.GetFileName(fullSourcePath);
            var destPath = Path.Combine(fullDestinationFolder, name);
            // Built without a leading slash, for example "dest/a.txt", and used only for the
            // encrypted-ancestor lookups in the transfer methods.
            var destRelativePath = CombineRelativePath(destinationFolder, name);

            // Compared case-insensitively, so moving an item into the folder that already contains
            // it is rejected.
            if (string.Equals(fullSourcePath, destPath, StringComparison.OrdinalIgnoreCase))
            {
                error = "Source and destination are the same";
                return false;
            }

            if (Directory.Exists(fullSourcePath))
            {
                if (Directory.Exists(destPath))
                {
                    error = "Destination folder already exists";
                    return false;
                }

                // A folder move may be done per child, with re-keyed files, rather than as one
                // rename; see TryTransferDirectory.
                if (!TryTransferEntry(sourcePath, fullSourcePath, destRelativePath, destPath, sourceUnlockToken, destinationUnlockToken, deleteSource: true, out error))
                    return false;

                // Confirms the result on disk, since a transfer can report success without the
                // folder ending up at destPath.
                if (!Directory.Exists(destPath))
                {
                    error = "Move failed (destination not found after move)";
                    return false;
                }
                return true;
            }

            if (File.Exists(fullSourcePath))
            {
                if (File.Exists(destPath))
                {
                    error = "Destination file already exists";
                    return false;
                }

                if (!TryTransferEntry(sourcePath, fullSourcePath, destRelativePath, destPath, sourceUnlockToken, destinationUnlockToken, deleteSource: true, out error))
                    return false;

                if (!File.Exists(destPath))
                {
                    error = "Move failed (destination not found after move)";
                    return false;
                }
                return true;
            }

            error = "Source not found";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public bool TryCopy(string sourcePath, string destinationFolder, out string? error)
    {
        return TryCopy(sourcePath, destinationFolder, null, null, out error);
    }

    /// <summary>
    /// Copies a file or folder into an existing destination folder. On a name clash the copy gets a
    /// " - Copy (n)" suffix instead of failing.
    /// </summary>
    public bool TryCopy(
        string sourcePath,
        string destinationFolder,
        string? sourceUnlockToken,
        string? destinationUnlockToken,
        out string? error)
    {
        error = null;

        try
        {
            var fullSourcePath = GetFullPath(sourcePath);
            var fullDestinationFolder = GetFullPath(destinationFolder);

            if (!Directory.Exists(fullDestinationFolder))
            {
                error = "Destination folder not found";
                return false;
            }

            var name = Path.GetFileName(fullSourcePath);
            var destPath = Path.Combine(fullDestinationFolder, name);

            // Handle name conflicts
            if (File.Exists(destPath) || Directory.Exists(destPath))
            {
                // Example: if "report.txt" exists, the copy tries "report - Copy (1).txt", then
                // "(2)", and so on until a name is free. A folder "Photos" becomes "Photos - Copy
                // (1)".
                var baseName = Path.GetFileNameWithoutExtension(name);
                var ext = Path.GetExtension(name);
                var counter = 1;
                while (File.Exists(destPath) || Directory.Exists(destPath))
                {
                    destPath = Path.Combine(fullDestinationFolder, $"{baseName} - Copy ({counter}){ext}");
                    counter++;
                }
            }

            // Unlike TryMove, this relative path comes from the router and is rooted, for example
            // "/dest/report - Copy (1).txt".
            var destRelativePath = GetRelativePath(destPath);

            if (Directory.Exists(fullSourcePath))
            {
                if (!TryTransferEntry(sourcePath, fullSourcePath, destRelativePath, destPath, sourceUnlockToken, destinationUnlockToken, deleteSource: false, out error))
                    return false;
                return true;
            }

            if (File.Exists(fullSourcePath))
            {
                if (!TryTransferEntry(sourcePath, fullSourcePath, destRelativePath, destPath, sourceUnlockToken, destinationUnlockToken, deleteSource: false, out error))
                    return false;
                return true;
            }

            error = "Source not found";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Recursively copies files, then subfolders. File.Copy without overwrite throws if a target
    /// file already exists, and that exception goes to the caller.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
            CopyDirectory(subDir, destSubDir);
        }
    }

    /// <summary>
    /// Dispatches to the directory or file transfer by what is on disk at the source.
    /// TryTransferDirectory calls back into it for every child, which makes the walk recursive.
    /// </summary>
    private bool TryTransferEntry(
        string sourceRelativePath,
        string sourceFullPath,
        string destinationRelativePath,
        string destinationFullPath,
        string? sourceUnlockToken,
        string? destinationUnlockToken,
        bool deleteSource,
        out string? error)
    {
        error = null;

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
    /// Moves or copies a folder. When the encryption context does not change it does so in one raw
    /// operation. Otherwise it rebuilds the tree child by child so each file can be decrypted or
    /// re-encrypted. A failing child stops the walk at once, and children already transferred stay
    /// where they are.
    /// </summary>
    private bool TryTransferDirectory(
        string sourceRelativePath,
        string sourceFullPath,
        string destinationRelativePath,
        string destinationFullPath,
        string? sourceUnlockToken,
        string? destinationUnlockToken,
        bool deleteSource,
        out string? error)
    {
        error = null;

        // A source that is itself an encrypted folder root is carried over whole, still encrypted,
        // instead of being decrypted.
        if (ShouldKeepDirectoryEncryptedAsIs(sourceRelativePath))
        {
            return TryTransferDirectoryRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        // Both are null when there is no encrypted folder service, and null equals null below, so
        // ordinary folders take the raw path.
        var sourceFolder = _encryptedFolderService?.FindEncryptedAncestor(sourceRelativePath);
        var destinationFolder = _encryptedFolderService?.FindEncryptedAncestor(destinationRelativePath);

        // Same unlock context: the files are already stored encrypted in the
        // destination context, so keep the directory tree untouched and rely on
        // the unlocked destination rules to expose the plaintext while browsing.
        if (string.Equals(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase))
        {
            return TryTransferDirectoryRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        // Subfolders are handled before files, each through TryTransferEntry, so nested folders
        // get the same encryption checks.
        Directory.CreateDirectory(destinationFullPath);

        var sourceDirectories = Directory.GetDirectories(sourceFullPath);
        foreach (var sourceSubDirectory in sourceDirectories)
        {
            var name = Path.GetFileName(sourceSubDirectory);
            var childSourceRelativePath = CombineRelativePath(sourceRelativePath, name);
            var childDestinationRelativePath = CombineRelativePath(destinationRelativePath, name);
            var childDestinationFullPath = Path.Combine(destinationFullPath, name);

            if (!TryTransferEntry(
                childSourceRelativePath,
                sourceSubDirectory,
                childDestinationRelativePath,
                childDestinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                out error))
            {
                return false;
            }
        }

        var sourceFiles = Directory.GetFiles(sourceFullPath);
        foreach (var sourceFile in sourceFiles)
        {
            var name = Path.GetFileName(sourceFile);
            var childSourceRelativePath = CombineRelativePath(sourceRelativePath, name);
            var childDestinationRelativePath = CombineRelativePath(destinationRelativePath, name);
            var childDestinationFullPath = Path.Combine(destinationFullPath, name);

            if (!TryTransferEntry(
                childSourceRelativePath,
                sourceFile,
                childDestinationRelativePath,
                childDestinationFullPath,
                sourceUnlockToken,
                destinationUnlockToken,
                deleteSource,
                out error))
            {
                return false;
            }
        }

        // A non-recursive delete succeeds only if the folder is empty, that is, only after every
        // child was moved out.
        if (deleteSource)
            Directory.Delete(sourceFullPath, recursive: false);

        return true;
    }

    /// <summary>
    /// Moves the whole folder with one Directory.Move, or copies it with CopyDirectory, leaving the
    /// contents byte-for-byte unchanged. Exceptions become a false result with the message.
    /// </summary>
    private bool TryTransferDirectoryRaw(string sourceFullPath, string destinationFullPath, bool deleteSource, out string? error)
    {
        error = null;

        try
        {
            if (deleteSource)
            {
                Directory.Move(sourceFullPath, destinationFullPath);
            }
            else
            {
                CopyDirectory(sourceFullPath, destinationFullPath);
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
    /// Moves or copies one file. If the source and destination lie under the same encrypted
    /// ancestor, or both under none, the bytes are carried over unchanged. Otherwise the needed
    /// keys are resolved from the unlock tokens and TryTransformFile converts the content.
    /// </summary>
    private bool TryTransferFile(
        string sourceRelativePath,
        string sourceFullPath,
        string destinationRelativePath,
        string destinationFullPath,
        string? sourceUnlockToken,
        string? destinationUnlockToken,
        bool deleteSource,
        out string? error)
    {
        error = null;

        var sourceFolder = _encryptedFolderService?.FindEncryptedAncestor(sourceRelativePath);
        var destinationFolder = _encryptedFolderService?.FindEncryptedAncestor(destinationRelativePath);

        // Same unlock context: transferring within the encrypted area keeps the
        // file in its current encrypted form. The unlocked browse path will
        // expose it as plaintext through the destination folder rules anyway.
        if (string.Equals(sourceFolder, destinationFolder, StringComparison.OrdinalIgnoreCase))
        {
            return TryTransferFileRaw(sourceFullPath, destinationFullPath, deleteSource, out error);
        }

        // A null key means that side is plaintext. Which of the two is set decides the branch
        // taken in TryTransformFile.
        byte[]? sourceKey = null;
        byte[]? destinationKey = null;

        // For the source folder the source token is tried first and the destination token second.
        // One token that unlocks both folders is therefore enough.
        if (!string.IsNullOrEmpty(sourceFolder) &&
            !TryResolveFolderKey(sourceFolder, sourceUnlockToken, destinationUnlockToken, out sourceKey))
        {
            error = "Source encrypted folder is locked. Unlock it before moving or copying files out of it.";
            return false;
        }

        // For the destination folder the token order is reversed: destination token first, then
        // source token.
        if (!string.IsNullOrEmpty(destinationFolder))
        {
            // If both folders share the same unlock context, the source key can be reused.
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

        return TryTransformFile(sourceFullPath, destinationFullPath, sourceKey, destinationKey, deleteSource, out error);
    }

    /// <summary>
    /// Plain File.Move or File.Copy without overwrite, so an existing destination file makes it
    /// fail with the exception message.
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

    /// <summary>
    /// Writes the converted content to a temporary file in the destination folder and moves it into
    /// place. It handles four cases: decrypt then re-encrypt, decrypt only, encrypt only, or a
    /// plain copy. The source is deleted only after the destination is in place.
    /// </summary>
    private static bool TryTransformFile(
        string sourceFullPath,
        string destinationFullPath,
        byte[]? sourceKey,
        byte[]? destinationKey,
        bool deleteSource,
        out string? error)
    {
        error = null;

        var destinationDir = Path.GetDirectoryName(destinationFullPath);
        if (string.IsNullOrWhiteSpace(destinationDir))
        {
            error = "Destination directory not found";
            return false;
        }

        Directory.CreateDirectory(destinationDir);
        // A dot-prefixed temp file in the destination folder stays hidden from listings and lets
        // the final File.Move be a rename on the same volume.
        var tempTransferPath = Path.Combine(destinationDir, $".fstransfer_{Guid.NewGuid():N}.tmp");

        string? plaintextTempPath = null;
        try
        {
            // Both sides encrypted with different keys: the plaintext goes through an intermediate
            // file in the system temp directory.
            if (sourceKey != null && destinationKey != null)
            {
                // Decrypt into a system temp file (which live traffic can never
                // write into) and register it so an unclean termination can
                // sweep the plaintext up without this finally-cleanup running.
                plaintextTempPath = Path.Combine(Path.GetTempPath(), $"fstransfer_plain_{Guid.NewGuid():N}.tmp");
                // Registered before any plaintext is written, so TempFiles knows the path even if
                // the process stops before the finally block runs.
                TempFiles.Register(plaintextTempPath);
                using (var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: false))
                using (var plaintextStream = new FileStream(plaintextTempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: false))
                {
                    // The async crypto helpers are waited on synchronously because this method and
                    // its callers are synchronous. A false result means decryption failed, and
                    // nothing is moved into place.
                    var decrypted = EncryptedFolderService.DecryptToStreamAsync(sourceStream, sourceKey, plaintextStream).GetAwaiter().GetResult();
                    if (!decrypted)
                    {
                        error = "Failed to decrypt the source file during transfer.";
                        return false;
                    }
                }

                // The plaintext intermediate is reopened for reading only after the first using
                // block has closed and flushed it.
                using (var plaintextStream = new FileStream(plaintextTempPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: false))
                using (var transferStream = new FileStream(tempTransferPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: false))
                {
                    var encrypted = EncryptedFolderService.EncryptToStreamAsync(plaintextStream, destinationKey, transferStream).GetAwaiter().GetResult();
                    if (!encrypted)
                    {
                        error = "Failed to encrypt the file for the destination folder.";
                        return false;
                    }
                }
            }
            else if (sourceKey != null)
            {
                // Leaving an encrypted folder for a plaintext area: the decrypted bytes go
                // straight into the temp transfer file.
                using (var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: false))
                using (var plaintextStream = new FileStream(tempTransferPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: false))
                {
                    var decrypted = EncryptedFolderService.DecryptToStreamAsync(sourceStream, sourceKey, plaintextStream).GetAwaiter().GetResult();
                    if (!decrypted)
                    {
                        error = "Failed to decrypt the source file during transfer.";
                        return false;
                    }
                }
            }
            else if (destinationKey != null)
            {
                // Entering an encrypted folder from plaintext: the source is encrypted with the
                // destination key.
                using (var plaintextStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: false))
                using (var transferStream = new FileStream(tempTransferPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: false))
                {
                    var encrypted = EncryptedFolderService.EncryptToStreamAsync(plaintextStream, destinationKey, transferStream).GetAwaiter().GetResult();
                    if (!encrypted)
                    {
                        error = "Failed to encrypt the file for the destination folder.";
                        return false;
                    }
                }
            }
            else
            {
                // Neither side has a key. This is reached only when the encrypted ancestors differ
                // but neither needed a key, which happens when the encrypted folder service is
                // absent.
                File.Copy(sourceFullPath, tempTransferPath, overwrite: false);
            }

            // The overwrite flag replaces an existing destination. Earlier checks in TryMove and
            // TryCopy normally rule out such a clash at the top level.
            File.Move(tempTransferPath, destinationFullPath, overwrite: true);
            // Deleting the source only after the move keeps a failed conversion from losing the
            // original.
            if (deleteSource)
                File.Delete(sourceFullPath);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(tempTransferPath))
                    File.Delete(tempTransferPath);
            }
            catch
            {
            }

            // The intermediate plaintext path is handed back to TempFiles whether the transfer
            // succeeded or failed.
            if (!string.IsNullOrEmpty(plaintextTempPath))
            {
                TempFiles.Release(plaintextTempPath);
            }
        }
    }

    /// <summary>
    /// Looks up the key for an encrypted folder, trying the preferred token and then the fallback.
    /// It returns false with a null key when there is no service, both tokens are blank, or neither
    /// token unlocks this folder.
    /// </summary>
    private bool TryResolveFolderKey(
        string encryptedFolderPath,
        string? preferredUnlockToken,
        string? fallbackUnlockToken,
        out byte[]? key)
    {
        key = null;
        if (_encryptedFolderService == null)
        {
            return false;
        }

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
    /// True only when the path is itself registered as an encrypted folder, not merely inside one.
    /// Without the service it is false.
    /// </summary>
    private bool ShouldKeepDirectoryEncryptedAsIs(string sourceRelativePath)
    {
        if (_encryptedFolderService == null)
        {
            return false;
        }

        return _encryptedFolderService.IsEncryptedFolder(sourceRelativePath);
    }

    /// <summary>
    /// Joins virtual path parts with "/" and strips leading and trailing slashes. Examples:
    /// ("/docs/", "a.txt") gives "docs/a.txt", ("", "a") gives "a", and ("docs", "") gives "docs".
    /// </summary>
    private static string CombineRelativePath(string basePath, string name)
    {
        var normalizedBase = (basePath ?? string.Empty).Replace('\\', '/').Trim('/');
        var normalizedName = (name ?? string.Empty).Replace('\\', '/').Trim('/');
        if (string.IsNullOrEmpty(normalizedBase))
        {
            return normalizedName;
        }
        if (string.IsNullOrEmpty(normalizedName))
        {
            return normalizedBase;
        }
        return normalizedBase + "/" + normalizedName;
    }

    /// <summary>
    /// Stores the path as given. It is resolved only when Paste runs, so the source may have
    /// changed by then.
    /// </summary>
    public void SetClipboard(string sourcePath, bool isCut)
    {
        _clipboard = new ClipboardItem { SourcePath = sourcePath, IsCut = isCut };
    }

    public ClipboardItem? GetClipboard()
    {
        return _clipboard;
    }

    /// <summary>
    /// Runs Move for a cut and Copy for a copy, returning false when the clipboard is empty.
    /// </summary>
    public bool Paste(string destinationFolder)
    {
        if (_clipboard == null) return false;

        var result = _clipboard.IsCut 
            ? Move(_clipboard.SourcePath, destinationFolder)
            : Copy(_clipboard.SourcePath, destinationFolder);

        // A cut entry is cleared only after a successful move. A copy entry stays, so it can be
        // pasted again.
        if (result && _clipboard.IsCut)
            _clipboard = null;

        return result;
    }

    public void ClearClipboard()
    {
        _clipboard = null;
    }

    /// <summary>
    /// Returns an open read stream that the caller owns and must dispose. Other readers are
    /// allowed; writers are blocked while it is open. It returns null when the path is not a file.
    /// </summary>
    public Stream? GetFileStream(string relativePath)
    {
        var fullPath = GetFullPath(relativePath);
        if (!File.Exists(fullPath)) return null;
        return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Loads the whole file into memory, so the file size limits what this can serve. It returns
    /// null when the path is not a file.
    /// </summary>
    public byte[]? GetFileBytes(string relativePath)
    {
        var fullPath = GetFullPath(relativePath);
        if (!File.Exists(fullPath)) return null;
        return File.ReadAllBytes(fullPath);
    }

    /// <summary>
    /// Reads the file with File.ReadAllText's default encoding detection, returning null when the
    /// path is not a file.
    /// </summary>
    public string? GetTextContent(string relativePath)
    {
        var fullPath = GetFullPath(relativePath);
        if (!File.Exists(fullPath)) return null;
        return File.ReadAllText(fullPath);
    }

    /// <summary>
    /// Writes text to a virtual path. An existing file on any root is overwritten where it sits. A
    /// new file goes to the router's write directory, and only new files are checked against the
    /// extension lists. It returns true or throws.
    /// </summary>
    public bool SaveTextContent(string relativePath, string content)
    {
        // Ensure relativePath starts with /
        relativePath = "/" + relativePath.TrimStart('/');
        
        // Editing an existing file anywhere in the combined root set writes to
        // the physical copy; everything else is (over)written on the primary root.
        var existing = _router.ResolveExisting(relativePath);
        string fullPath;
        // Only an existing file counts here; an existing folder at this path falls through to the
        // new-file branch.
        if (existing != null && File.Exists(existing))
        {
            fullPath = existing;
        }
        else
        {
            var fixedPath = relativePath.TrimStart('/');
            var lastSlash = fixedPath.LastIndexOf('/');
            var fileName = lastSlash >= 0 ? fixedPath.Substring(lastSlash + 1) : fixedPath;
            var dirRelative = lastSlash >= 0 ? "/" + fixedPath.Substring(0, lastSlash) : "/";
            var parentDir = _router.ResolveWriteDirectory(dirRelative);
            fullPath = Path.Combine(parentDir, fileName);

            // Trailing dots and spaces are dropped before the extension is read, so "run.exe. " is
            // checked as ".exe".
            var ext = Path.GetExtension(fullPath.TrimEnd('.', ' ')).ToLowerInvariant();
            if (_config.BlockedExtensions.Contains(ext))
                throw new InvalidOperationException($"File type '{ext}' is not allowed");
            if (_config.AllowedExtensions.Count > 0 && !_config.AllowedExtensions.Contains(ext))
                throw new InvalidOperationException($"File type '{ext}' is not allowed");
        }
        
        // Ensure parent directory exists
        var directory = Path.GetDirectoryName(fullPath);
        // Creates any missing parent folders, since the write directory for a new file may not
        // exist yet on that root.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        try
        {
            File.WriteAllText(fullPath, content);
        }
        catch (UnauthorizedAccessException ex)
        {
            var freeSpace = StorageRouter.GetFreeBytes(Path.GetDirectoryName(fullPath) ?? fullPath);
            // With space available, an access error where a folder already exists at the file path
            // is reported as a name clash rather than a permission problem.
            throw new IOException(freeSpace < 10 * 1024
                    ? $"Storage full: no space available on '{Path.GetPathRoot(fullPath)}'. Free up disk space or add a span disk."
                    : Directory.Exists(fullPath)
                        ? $"Cannot save file: a folder named '{Path.GetFileName(fullPath)}' already exists at this path."
                        : $"Access denied writing to '{fullPath}'. Check file permissions.",
                ex);
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive name search below startPath across all roots, returning at most 100 files
    /// and folders. Duplicate virtual paths from different roots are reported once.
    /// </summary>
    public List<FileItem> Search(string query, string startPath = "/")
    {
        var results = new List<FileItem>();
        // Shared across all roots so an entry present on two roots appears once, with the first
        // root's copy winning.
        var seen = new HashSet<string>(StringComparer.FromComparison(StorageRouter.PathComparison));
        foreach (var dir in _router.ResolveAllDirectories(startPath))
        {
            if (Directory.Exists(dir))
                SearchRecursive(dir, query.ToLowerInvariant(), results, seen);
            // Stops visiting further roots once the cap is reached; a single recursive pass can
            // overshoot, which Take(100) trims.
            if (results.Count >= 100) break;
        }
        return results.Take(100).ToList();
    }

    /// <summary>
    /// Depth-first walk that checks folder names before descending into them, then checks file
    /// names. The cap is tested only before descending, so the file loop can push the count past
    /// 100. Any exception, such as access denied, abandons the rest of that directory silently.
    /// </summary>
    private void SearchRecursive(string directory, string query, List<FileItem> results, HashSet<string> seen)
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(directory))
            {
                var dirInfo = new DirectoryInfo(dir);
                // Only the dot prefix is checked here; unlike ListDirectory, hidden-attribute
                // entries are searched. Dot-prefixed folders are not descended into.
                if (dirInfo.Name.StartsWith(".")) continue;

                var relativePath = GetRelativePath(dir);
                // Contains with OrdinalIgnoreCase already ignores case, so the lower-casing done
                // in Search does not change the matches.
                if (dirInfo.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && seen.Add(relativePath))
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

                // Subfolders of a non-matching folder are still searched, until the cap is
                // reached.
                if (results.Count < 100)
                    SearchRecursive(dir, query, results, seen);
            }

            foreach (var file in Directory.GetFiles(directory))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Name.StartsWith(".")) continue;

                var relativePath = GetRelativePath(file);
                if (fileInfo.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && seen.Add(relativePath))
                {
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
        catch { }
    }

    /// <summary>
    /// Adds up size, file count and folder count for one virtual folder over every root that holds
    /// it. Content present on two roots is counted once per root. A path that no root holds gives
    /// (0, 0, 0).
    /// </summary>
    public (long totalSize, int fileCount, int folderCount) GetDirectoryStats(string relativePath = "/")
    {
        var totals = (totalSize: 0L, fileCount: 0, folderCount: 0);
        foreach (var dir in _router.ResolveAllDirectories(relativePath))
        {
            var stats = CalculateStats(dir);
            totals.totalSize += stats.totalSize;
            totals.fileCount += stats.fileCount;
            totals.folderCount += stats.folderCount;
        }
        return totals;
    }

    /// <summary>
    /// Recursively totals visible content, skipping dot-prefixed files and folders. An exception in
    /// any folder stops counting there and keeps only the totals gathered so far.
    /// </summary>
    private (long totalSize, int fileCount, int folderCount) CalculateStats(string directory)
    {
        long totalSize = 0;
        int fileCount = 0;
        int folderCount = 0;

        try
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                if (Path.GetFileName(file).StartsWith(".")) continue;
                totalSize += new FileInfo(file).Length;
                fileCount++;
            }

            foreach (var dir in Directory.GetDirectories(directory))
            {
                if (Path.GetFileName(dir).StartsWith(".")) continue;
                // Each visible subfolder adds one for itself plus all the folders nested inside
                // it.
                folderCount++;
                var stats = CalculateStats(dir);
                totalSize += stats.totalSize;
                fileCount += stats.fileCount;
                folderCount += stats.folderCount;
            }
        }
        catch { }

        return (totalSize, fileCount, folderCount);
    }

    /// <summary>
    /// Lists the primary root's ".recycle" folder, newest modification time first. Items keep their
    /// timestamped names, and RelativePath points into "/.recycle/".
    /// </summary>
    public List<FileItem> GetRecycleBin()
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        if (!Directory.Exists(recyclePath))
            return new List<FileItem>();

        var items = new List<FileItem>();
        foreach (var entry in Directory.GetFileSystemEntries(recyclePath))
        {
            var isDir = Directory.Exists(entry);
            var name = Path.GetFileName(entry);
            
            if (isDir)
            {
                var dirInfo = new DirectoryInfo(entry);
                items.Add(new FileItem
                {
                    Name = name,
                    FullPath = entry,
                    RelativePath = $"/.recycle/{name}",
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
                    RelativePath = $"/.recycle/{name}",
                    IsDirectory = false,
                    Size = fileInfo.Length,
                    ModifiedAt = fileInfo.LastWriteTime,
                    Extension = fileInfo.Extension,
                    MimeType = MimeTypeService.GetMimeType(fileInfo.Extension),
                    Icon = MimeTypeService.GetIcon(fileInfo.Extension, false)
                });
            }
        }

        // Sorted by each entry's last write time, not by the timestamp in its name.
        return items.OrderByDescending(x => x.ModifiedAt).ToList();
    }

    /// <summary>
    /// Moves a recycle bin entry back into a destination folder, dropping the "yyyyMMdd_HHmmss_"
    /// prefix from its name. Both the bin entry and the target are kept inside their base folders
    /// by ResolveWithin. It returns false if the entry does not exist.
    /// </summary>
    public bool RestoreFromRecycleBin(string fileName, string destinationPath = "/")
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        var sourcePath = ResolveWithin(recyclePath, fileName);
        var destDir = GetFullPath(destinationPath);
        
        // Strip timestamp prefix if present
        var cleanName = fileName;
        // Finds the second underscore. Example: "yyyyMMdd_HHmmss_report.txt" restores as
        // "report.txt". A name with fewer than two underscores gives -1 and is kept unchanged.
        var underscoreIndex = fileName.IndexOf('_', fileName.IndexOf('_') + 1);
        if (underscoreIndex > 0 && underscoreIndex < fileName.Length - 1)
        {
            cleanName = fileName.Substring(underscoreIndex + 1);
        }
        
        var destPath = ResolveWithin(destDir, cleanName);

        if (Directory.Exists(sourcePath))
        {
            // If the cleaned name is taken, the full timestamped name is used instead so the
            // existing entry is not overwritten.
            if (Directory.Exists(destPath))
                destPath = ResolveWithin(destDir, fileName); // Keep the timestamped name
            Directory.Move(sourcePath, destPath);
            return true;
        }
        
        if (File.Exists(sourcePath))
        {
            if (File.Exists(destPath))
                destPath = ResolveWithin(destDir, fileName); // Keep the timestamped name
            File.Move(sourcePath, destPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes everything in the primary root's recycle folder, folders recursively. It returns
    /// true even when the folder is missing; exceptions from a locked entry reach the caller.
    /// </summary>
    public bool EmptyRecycleBin()
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        if (!Directory.Exists(recyclePath))
            return true;

        foreach (var entry in Directory.GetFileSystemEntries(recyclePath))
        {
            if (Directory.Exists(entry))
                Directory.Delete(entry, true);
            else
                File.Delete(entry);
        }
        return true;
    }

    /// <summary>
    /// Deletes one named recycle bin entry for good. The name is kept inside ".recycle" by
    /// ResolveWithin, and the method returns false when no such entry exists.
    /// </summary>
    public bool PermanentDelete(string recycleBinFileName)
    {
        var recyclePath = Path.Combine(_config.RootDirectory, ".recycle");
        var filePath = ResolveWithin(recyclePath, recycleBinFileName);

        if (Directory.Exists(filePath))
        {
            Directory.Delete(filePath, true);
            return true;
        }
        
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Joins a name under a base folder and throws UnauthorizedAccessException if the normalised
    /// result leaves it. Example: a name of "../x" resolves outside the base and throws.
    /// </summary>
    private static string ResolveWithin(string baseDirectory, string name)
    {
        var root = Path.GetFullPath(baseDirectory);
        var fullPath = Path.GetFullPath(Path.Join(root, name));
        if (!StorageRouter.IsWithinRoot(fullPath, root))
            throw new UnauthorizedAccessException("Access denied: Path traversal detected");
        return fullPath;
    }

    /// <summary>
    /// Splits on the platform's invalid file name characters, rejoins the pieces with "_" and trims
    /// trailing dots. Empty pieces are dropped, so "a//b" becomes "a_b" rather than "a__b", and
    /// "name." becomes "name".
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", fileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
    }
}
