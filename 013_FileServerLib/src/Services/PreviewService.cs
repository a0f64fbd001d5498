using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FileServerLib.Services;

/// <summary>
/// Decides which files can be previewed and serves previews. Image thumbnails are cached as JPEG
/// files under the .thumbnails folder of the root directory, keyed by file path rather than by
/// content.
/// </summary>
public class PreviewService
{
    // Version of the thumbnail cache key format. Bump it when the cache format
    // changes so older thumbnails are regenerated instead of trusted.
    private const string ImageThumbnailCacheVersion = "v1";

    // Absolute limit on image pixel count. A hostile file can declare huge
    // dimensions in a tiny header ("decompression bomb"), so the decoder is
    // refused anything above this before any pixel memory is allocated.
    public const long MaxDecodePixels = 100_000_000;

    // How often a cache trim is attempted, and the floor/ceiling on the
    // requested thumbnail size.
    private static readonly TimeSpan CacheTrimInterval = TimeSpan.FromSeconds(60);
    private const int MinThumbnailSide = 16;
    private const int MaxThumbnailSide = 2048;
    /// <summary>
    /// UTC ticks of the last trim that was started. It is zero until the first one, so the first
    /// call to TrimCacheIfNeeded always passes the interval check.
    /// </summary>
    private long _lastCacheTrimTicks;
    /// <summary>
    /// 1 while a trim pass is running, 0 otherwise; it is only changed through Interlocked.
    /// </summary>
    private int _cacheTrimRunning;

    // Classic thumbnail cap: at most 20000 files AND 1 GiB total in the
    // on-disk cache. Both limits are enforced by one background pass; the
    // read/generate path never waits for it.
    private const int MaxCachedThumbnails = 20_000;
    /// <summary>
    /// 1024 * 1024 * 1024 = 1,073,741,824 bytes, which still fits in int before it is widened to
    /// long.
    /// </summary>
    private const long MaxCachedThumbnailBytes = 1024 * 1024 * 1024;
    private readonly string _cacheDirectory;
    private readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".ico"
    };

    private readonly HashSet<string> _videoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".avi", ".mov", ".mkv", ".webm", ".flv", ".wmv", ".m4v"
    };

    private readonly HashSet<string> _textExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Documentation & Text
        ".txt", ".md", ".log", ".csv", ".json", ".xml", ".html", ".css", ".js",
        ".ts", ".cs", ".java", ".py", ".php", ".rb", ".go", ".rs", ".cpp", ".c",
        ".h", ".swift", ".kt", ".scala", ".clj", ".erl", ".ex", ".exs", ".r",
        ".m", ".f90", ".lua", ".pl", ".tcl", ".awk", ".sed", ".asm", ".s",
        ".v", ".vhd", ".verilog", ".tsx", ".jsx", ".vue", ".svelte", ".astro",
        ".elm", ".sass", ".scss", ".less", ".styl", ".coffee", ".dart", ".nim",
        ".zig", ".odin", ".fsharp", ".fs", ".fsx", ".ml", ".mli", ".hs", ".lhs",
        ".lisp", ".cl", ".scm", ".rkt", ".ss", ".groovy", ".gradle", ".kts",
        ".d", ".pas", ".pp", ".dpr", ".lpr", ".ada", ".adb", ".ads", ".cob",
        ".cbl", ".for", ".f", ".f77", ".f95",
        
        // Web & Template Files
        ".aspx", ".cshtml", ".razor", ".jsp", ".jspx", ".erb", ".haml", ".slim",
        ".pug", ".jade", ".ejs", ".njk", ".hbs", ".mustache", ".twig", ".blade",
        ".liquid", ".j2", ".jinja", ".jinja2", ".php", ".phtml", ".tpl",
        
        // Data & Configuration
        ".sql", ".yaml", ".yml", ".toml", ".ini", ".conf", ".config", ".env",
        ".properties", ".maven", ".cfg", ".cnf", ".rc", ".profile", ".prefs",
        ".plist", ".pem", ".crt", ".cer", ".key", ".pub", ".csr", ".ovpn",
        ".ppk", ".asc", ".gpg", ".sig", ".hosts", ".htaccess", ".htpasswd",
        ".netrc", ".ssh", ".known_hosts", ".authorized_keys",
        
        // Media & Multimedia Text Files
        ".srt", ".vtt", ".sub", ".ass", ".ssa", ".lrc", ".m3u", ".m3u8", ".pls",
        ".xspf", ".cue", ".nfo", ".diz", ".sfv", ".md5", ".sha1", ".sha256", ".rss",
        ".atom", ".opml", ".sgml", ".ics", ".vcf", ".vcard", ".ldif",
        
        // Build & Deployment
        ".sh", ".bash", ".zsh", ".fish", ".ksh", ".csh", ".tcsh", 
        ".ps1", ".psm1", ".psd1", ".bat", ".cmd", ".vbs", ".wsf", ".makefile",
        ".cmake", ".mak", ".mk", ".dockerfile", ".containerfile", ".vagrantfile",
        ".jenkinsfile", ".rakefile", ".gemfile", ".sln", ".csproj", ".vbproj",
        ".fsproj", ".vcxproj", ".proj", ".props", ".targets", ".nuspec",
        
        // Project & IDE Files
        ".resx", ".xaml", ".axaml", ".manifest", ".ruleset", ".pom", ".ivy", ".ant",
        ".package", ".podspec", ".podfile", ".gemspec", ".gitignore", ".gitattributes",
        ".gitmodules", ".gitconfig", ".hgignore", ".svnignore", ".dockerignore",
        ".npmignore", ".slugignore", ".editorconfig", ".prettierrc", ".eslintrc",
        ".stylelintrc", ".babelrc", ".browserslistrc", ".npmrc", ".yarnrc", ".nvmrc",
        ".pylintrc", ".flake8", ".rubocop",
        
        // Documentation & Markup
        ".rst", ".adoc", ".asciidoc", ".textile", ".pod", ".rdoc", ".man", ".1", ".2",
        ".3", ".4", ".5", ".6", ".7", ".8", ".lst", ".list", ".reg", ".inf", ".def",
        ".map", ".diff", ".patch", ".license", ".copying", ".version", ".todo",
        ".fixme", ".notes",
        
        // Common filenames without extensions
        "readme", "license", "changelog", "contributing", "todo", "makefile", 
        "dockerfile", "vagrantfile", "jenkinsfile", "rakefile", "gemfile", "podfile",
        "brewfile", "procfile", "guardfile", "fastfile", "authors", "contributors",
        "credits", "history", "news", "thanks"
    };

    /// <summary>
    /// The cache folder is created up front, so an error here, such as a read-only root, propagates
    /// out of the constructor.
    /// </summary>
    public PreviewService(string rootDirectory)
    {
        // Cache thumbnails in a folder under the root directory.
        _cacheDirectory = Path.Combine(rootDirectory, ".thumbnails");
        Directory.CreateDirectory(_cacheDirectory);
    }

    /// <summary>
    /// This is broader than GetPreviewType's named lists, because unknown files with no usable
    /// extension are sniffed from disk.
    /// </summary>
    public bool CanPreview(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        
        // Check all known preview types
        if (_imageExtensions.Contains(extension) || 
            _videoExtensions.Contains(extension) ||
            _textExtensions.Contains(extension))
        {
            return true;
        }
        
        // Special cases for PDF
        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        
        // Special cases for Office documents
        if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        
        // Check for text files without extensions (like Dockerfile, Makefile, etc.)
        if (string.IsNullOrEmpty(extension) && _textExtensions.Contains(fileName))
        {
            return true;
        }
        
        // Generic check for small text files that might be source code or config
        if (string.IsNullOrEmpty(extension) || extension.Length <= 1)
        {
            try
            {
                // Check if file is small enough to be a text file (< 10MB)
                var fileInfo = new FileInfo(filePath);
                // 10 * 1024 * 1024 = 10,485,760 bytes. Larger extensionless files are never
                // sniffed.
                if (fileInfo.Length > 10 * 1024 * 1024) return false;
                
                // Basic heuristic: check for null bytes in first 512 bytes
                using var fs = File.OpenRead(filePath);
                // A single zero byte in the first 512 bytes marks the file as binary. An empty
                // file reads nothing and counts as text.
                var buffer = new byte[512];
                var read = fs.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] == 0) return false;
                }
                
                // If it passed null byte check and no extension, assume it might be text
                // Especially for small files with no extension
                return true;
            }
            catch
            {
                // A missing or unreadable file is reported as not previewable rather than
                // throwing.
                return false;
            }
        }
        
        return false;
    }

    /// <summary>
    /// The order of checks decides overlaps. .csv is also in the text list, but it returns Document
    /// because that check comes first.
    /// </summary>
    public PreviewType GetPreviewType(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();
        
        // Check images first
        if (_imageExtensions.Contains(extension))
        {
            return PreviewType.Image;
        }
        
        // Check videos
        if (_videoExtensions.Contains(extension))
        {
            return PreviewType.Video;
        }
        
        // Check PDF
        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return PreviewType.PDF;
        }
        
        // Check Office documents
        if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return PreviewType.Document;
        }
        
        // Check text files
        if (_textExtensions.Contains(extension))
        {
            return PreviewType.Text;
        }
        
        // Check for text files without extensions
        if (string.IsNullOrEmpty(extension) && _textExtensions.Contains(fileName))
        {
            return PreviewType.Text;
        }
        
        // Fallback for unknown text files
        if (CanPreview(filePath))
        {
            return PreviewType.Text;
        }

        return PreviewType.None;
    }
    
    // The header carries the declared dimensions, so the pixel count is known
    // before any pixel memory is allocated. The limit applies to decoding only:
    // a legitimately huge image must still be viewable as original/download.
    public static bool TryGetImagePixelCount(string filePath, out long pixels)
    {
        pixels = 0;
        // Without a usable SkiaSharp nothing is decoded, so the count is reported as unknown.
        if (!SkiaSupport.IsUsable)
        {
            return false;
        }

        try
        {
            using var codec = SKCodec.Create(filePath);
            if (codec == null)
            {
                return false;
            }

            // Widening to long before multiplying keeps large headers from overflowing int: 50,000
            // × 50,000 = 2,500,000,000 pixels.
            pixels = (long)codec.Info.Width * codec.Info.Height;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The limit is inclusive: 10,000 × 10,000 = 100,000,000 pixels passes, while 10,001 × 10,000
    /// does not.
    /// </summary>
    public static bool IsWithinDecodeLimit(string filePath)
    {
        // A broken or undecodable file also fails to produce a thumbnail, so
        // "unreadable" is treated as within limits and fails on its own merits.
        return !TryGetImagePixelCount(filePath, out var pixels) || pixels <= MaxDecodePixels;
    }

    // Keeps the on-disk thumbnail cache inside its size/count caps, at most
    // once per trim interval and never with two passes at the same time.
    public void TrimCacheIfNeeded()
    {
        var now = DateTime.UtcNow.Ticks;
        var lastTrim = Interlocked.Read(ref _lastCacheTrimTicks);
        // The cheap time check comes first, so most calls return without touching the running
        // flag.
        if (now - lastTrim < CacheTrimInterval.Ticks)
        {
            return;
        }

        // Only the caller that flips the flag from 0 to 1 starts a pass; concurrent callers return
        // at once.
        if (Interlocked.CompareExchange(ref _cacheTrimRunning, 1, 0) != 0)
        {
            return;
        }

        // The interval is measured from the start of a pass, and only the caller that won the flag
        // sets the timestamp.
        Interlocked.Exchange(ref _lastCacheTrimTicks, now);
        // The caller never waits for the pass. The finally clears the flag even if the trim
        // throws, so a failed pass cannot block later ones.
        _ = Task.Run(() => { try { TrimThumbnailCacheFiles(MaxCachedThumbnails, MaxCachedThumbnailBytes); } finally { Interlocked.Exchange(ref _cacheTrimRunning, 0); } });
    }

    /// <summary>
    /// Returns the path of a JPEG thumbnail. It returns null for SVG, non-image, oversized or
    /// undecodable files, and for any I/O failure.
    /// </summary>
    public async Task<string?> GenerateThumbnailAsync(string filePath, int maxWidth = 300, int maxHeight = 300)
    {
        var extension = Path.GetExtension(filePath);
        
        // Skip SVG files for thumbnail generation
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        
        if (!_imageExtensions.Contains(extension))
        {
            return null;
        }

        // Keep outside clients from requesting pathological thumbnail sizes.
        maxWidth = Math.Clamp(maxWidth, MinThumbnailSide, MaxThumbnailSide);
        maxHeight = Math.Clamp(maxHeight, MinThumbnailSide, MaxThumbnailSide);

        // Reuse the cached thumbnail while it is not older than the file.
        if (GetCachedThumbnailPath(filePath, maxWidth, maxHeight) is string cachedThumbnail)
        {
            return cachedThumbnail;
        }

        // Oversized decompression-bomb images are not thumbnailed nor stored.
        if (!IsWithinDecodeLimit(filePath))
        {
            return null;
        }
        
        try
        {
            var thumbnailPath = Path.Combine(_cacheDirectory, GetThumbnailFileName(filePath, maxWidth, maxHeight));

            await using var inputStream = File.OpenRead(filePath);
            var thumbnailBytes = VideoThumbnailService.GenerateImageThumbnail(inputStream, maxWidth, maxHeight, 85);

            if (thumbnailBytes == null || thumbnailBytes.Length == 0)
            {
                return null;
            }

            // The thumbnail is written to a unique temp name and then moved into place. Readers
            // therefore never see a half-written thumbnail, and concurrent generators for one file
            // never share a file; the last move wins.
            var tempThumbnailPath = thumbnailPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(tempThumbnailPath, thumbnailBytes);
                File.Move(tempThumbnailPath, thumbnailPath, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temp file is gone, so this only removes it when
                    // the write or the move failed.
                    if (File.Exists(tempThumbnailPath))
                    {
                        File.Delete(tempThumbnailPath);
                    }
                }
                catch
                {
                    // Temporary thumbnail file is a cache artifact only; ignore cleanup failures.
                }
            }

            return thumbnailPath;
        }
        catch
        {
            return null;
        }
    }

    // Returns an existing thumbnail path when it is present and not older than
    // the file. It intentionally does not create one.
    public string? GetCachedThumbnailPath(string filePath)
    {
        return GetCachedThumbnailPath(filePath, 300, 300);
    }

    private string? GetCachedThumbnailPath(string filePath, int maxWidth, int maxHeight)
    {
        var extension = Path.GetExtension(filePath);
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!_imageExtensions.Contains(extension))
        {
            return null;
        }

        try
        {
            var thumbnailPath = Path.Combine(_cacheDirectory, GetThumbnailFileName(filePath, maxWidth, maxHeight));
            if (!File.Exists(thumbnailPath))
            {
                return null;
            }

            // Equal timestamps count as fresh. A file modified after its thumbnail was written
            // causes a miss until the thumbnail is regenerated.
            var thumbnailTime = File.GetLastWriteTimeUtc(thumbnailPath);
            var fileTime = File.GetLastWriteTimeUtc(filePath);
            return thumbnailTime >= fileTime ? thumbnailPath : null;
        }
        catch
        {
            // Any failure, including a missing source file, is treated as a cache miss.
            return null;
        }
    }

    /// <summary>
    /// Returns null for files that are neither in the text list nor reported as Text by
    /// GetPreviewType. Size problems and read errors come back
    /// as a truncated preview with no lines instead of throwing.
    /// </summary>
    public async Task<TextPreview?> GetTextPreviewAsync(string filePath, int maxLines = 2000, int maxChars = 500000)
    {
        var extension = Path.GetExtension(filePath);
        if (!_textExtensions.Contains(extension) && GetPreviewType(filePath) != PreviewType.Text)
        {
            return null;
        }

        try
        {
            var fileInfo = new FileInfo(filePath);
            // 5 * 1024 * 1024 = 5,242,880 bytes, stricter than the 10 MiB sniff limit in
            // CanPreview.
            if (fileInfo.Length > 5 * 1024 * 1024) // 5MB limit for text preview
            {
                return new TextPreview
                {
                    IsTruncated = true,
                    TruncationReason = "File too large for preview (> 5MB)",
                    Language = GetLanguageFromExtension(extension)
                };
            }

            var lines = new List<string>();
            var totalChars = 0;
            var lineCount = 0;
            var isTruncated = false;

            using var reader = new StreamReader(filePath);
            // Limits are checked before each read, so the last line can carry totalChars past
            // maxChars. With maxChars 10 and two 8-character lines, both are kept for 16
            // characters. Line breaks are not counted.
            while (lineCount < maxLines && totalChars < maxChars)
            {
                var line = await reader.ReadLineAsync();
                if (line == null) break;
                
                lines.Add(line);
                totalChars += line.Length;
                lineCount++;
            }

            // Check if there are more lines
            if (lineCount >= maxLines || totalChars >= maxChars)
            {
                var nextLine = await reader.ReadLineAsync();
                if (nextLine != null)
                {
                    isTruncated = true;
                }
            }

            // TotalLines is the number of lines returned, not the number of lines in the file.
            return new TextPreview
            {
                Lines = lines,
                TotalLines = lineCount,
                IsTruncated = isTruncated,
                TruncationReason = isTruncated ? $"Preview limited to {maxLines} lines or {maxChars} characters" : null,
                Language = GetLanguageFromExtension(extension),
                Encoding = "UTF-8"
            };
        }
        catch (Exception ex)
        {
            // The exception message becomes the truncation reason shown to the client.
            return new TextPreview
            {
                IsTruncated = true,
                TruncationReason = $"Error reading file: {ex.Message}",
                Language = GetLanguageFromExtension(extension)
            };
        }
    }

    public VideoMetadata? GetVideoMetadata(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        if (!_videoExtensions.Contains(extension))
        {
            return null;
        }

        // Basic video metadata
        var fileInfo = new FileInfo(filePath);
        // Only file system facts are filled in; duration, width and height stay null. A missing
        // file throws from FileInfo.Length, and nothing here catches it.
        return new VideoMetadata
        {
            FileName = fileInfo.Name,
            FilePath = filePath,
            FileSize = fileInfo.Length,
            Extension = extension,
            CanPlayInBrowser = extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                              extension.Equals(".webm", StringComparison.OrdinalIgnoreCase)
        };
    }

    public PdfMetadata? GetPdfMetadata(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        if (!extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Page count, title and author stay null. A missing file throws from FileInfo.Length.
        var fileInfo = new FileInfo(filePath);
        return new PdfMetadata
        {
            FileName = fileInfo.Name,
            FilePath = filePath,
            FileSize = fileInfo.Length
        };
    }

    // The default 300x300 size keeps its plain name; other sizes carry the size in the name.
    private static string GetThumbnailFileName(string filePath, int maxWidth, int maxHeight)
    {
        var fileHash = GetFileHash(filePath);
        return maxWidth == 300 && maxHeight == 300
            ? fileHash + "_thumb.jpg"
            : $"{fileHash}_{maxWidth}x{maxHeight}_thumb.jpg";
    }

    // The cache key is the normalized full path plus the cache version, so a
    // version bump leaves older thumbnails unmatched.
    private static string GetFileHash(string filePath)
    {
        // Separators are unified before hashing so that either slash form of a path maps to one
        // key. Paths that differ only in case still get different keys.
        var normalizedPath = Path.GetFullPath(filePath).Replace('\\', '/');
        var hashInput = normalizedPath + "|" + ImageThumbnailCacheVersion;
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(hashInput));
        // The first 24 hex characters, 96 bits of the SHA-256, name the file.
        return Convert.ToHexString(bytes)[..24];
    }

    // Lossy thumbnail caches are not authoritative blobs: once a cap is exceeded,
    // evict the oldest-written files until both are back under four fifths of the caps.
    private void TrimThumbnailCacheFiles(int maxFiles, long maxBytes)
    {
        try
        {
            // The snapshot is taken once and includes every file in the folder, temp files too.
            // Files written after it are not seen by this pass.
            var snapshot = new DirectoryInfo(_cacheDirectory)
                .EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Select(file => (file.FullName, file.Length, file.LastWriteTimeUtc))
                .ToList();

            var totalBytes = snapshot.Sum(file => file.Length);
            if (snapshot.Count <= maxFiles && totalBytes <= maxBytes)
            {
                return;
            }

            // Dividing before multiplying truncates: 20,000 / 5 * 4 = 16,000 files, and
            // 1,073,741,824 / 5 * 4 = 858,993,456 bytes.
            var targetFiles = maxFiles / 5 * 4;
            var targetBytes = maxBytes / 5 * 4;
            var remainingFiles = snapshot.Count;
            // Files are deleted oldest write first until both the count and the bytes are under
            // target. A failed delete lowers neither total, so other files are removed in its
            // place.
            foreach (var file in snapshot.OrderBy(file => file.LastWriteTimeUtc))
            {
                if (remainingFiles <= targetFiles && totalBytes <= targetBytes)
                {
                    break;
                }

                try
                {
                    File.Delete(file.FullName);
                    remainingFiles--;
                    totalBytes -= file.Length;
                }
                catch
                {
                    // In use or raced; the next trim pass retries.
                }
            }
        }
        catch
        {
            // A failed trim only delays cleanup; thumbnails stay usable.
        }
    }

    /// <summary>
    /// The extension is lowercased first, so its case does not matter. Anything unlisted maps to
    /// "text".
    /// </summary>
    private static string GetLanguageFromExtension(string ext)
    {
        return ext.ToLowerInvariant() switch
        {
            ".cs" => "csharp",
            ".java" => "java",
            ".py" => "python",
            ".js" => "javascript",
            ".ts" => "typescript",
            ".tsx" => "tsx",
            ".jsx" => "jsx",
            ".html" => "html",
            ".css" => "css",
            ".scss" or ".sass" => "scss",
            ".less" => "less",
            ".json" => "json",
            ".xml" => "xml",
            ".sql" => "sql",
            ".md" => "markdown",
            ".yaml" or ".yml" => "yaml",
            ".toml" => "toml",
            ".conf" or ".ini" or ".config" => "ini",
            ".sh" or ".bash" => "bash",
            ".ps1" => "powershell",
            ".cmd" or ".bat" => "batch",
            ".php" => "php",
            ".rb" => "ruby",
            ".go" => "go",
            ".rs" => "rust",
            ".cpp" or ".hpp" or ".c" or ".h" => "cpp",
            ".swift" => "swift",
            ".kt" => "kotlin",
            ".scala" => "scala",
            ".clj" => "clojure",
            ".ex" or ".erl" or ".exs" => "elixir",
            ".r" => "r",
            ".m" => "matlab",
            ".f90" => "fortran",
            ".lua" => "lua",
            ".pl" => "perl",
            ".tcl" => "tcl",
            ".asm" or ".s" => "assembly",
            ".vhd" or ".v" => "vhdl",
            ".vue" => "vue",
            ".svelte" => "svelte",
            ".dockerfile" or "dockerfile" => "docker",
            ".makefile" or "makefile" => "makefile",
            ".gradle" => "gradle",
            ".properties" => "properties",
            ".env" => "dotenv",
            ".aspx" or ".cshtml" or ".razor" => "razor",
            "license" or "readme" or "changelog" => "markdown",
            _ => "text"
        };
    }

    /// <summary>
    /// Ages files by last access time, unlike the trim, which goes by last write time. Only
    /// *_thumb.jpg files are considered. The catch is outside the loop, so one failed delete ends
    /// the whole cleanup.
    /// </summary>
    public void CleanupOldThumbnails(int daysOld = 7)
    {
        try
        {
            var cutoffTime = DateTime.UtcNow.AddDays(-daysOld);
            var thumbnailFiles = Directory.GetFiles(_cacheDirectory, "*_thumb.jpg");

            foreach (var file in thumbnailFiles)
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LastAccessTimeUtc < cutoffTime)
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Cleanup failure should not break application
        }
    }
}

/// <summary>
/// The defaults describe an empty plain-text preview, which is what the error and too-large results
/// carry.
/// </summary>
public class TextPreview
{
    public List<string> Lines { get; set; } = new();
    public int TotalLines { get; set; }
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
    public string Language { get; set; } = "text";
    public string Encoding { get; set; } = "UTF-8";
}

public class VideoMetadata
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Extension { get; set; } = string.Empty;
    public int? DurationSeconds { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool CanPlayInBrowser { get; set; }
}

public class PdfMetadata
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public int? PageCount { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
}
