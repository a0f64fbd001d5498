/*
 * Decides how a file under the server root can be previewed and produces the preview data.
 * Extension sets classify files as image, video or text, and CanPreview and GetPreviewType apply
 * them in a fixed order, with a null-byte sniff for files that have no extension. Image thumbnails
 * are written to a .thumbnails folder under the root, keyed by a hash of the full path, and are
 * reused while they are newer than their source. Text previews are read line by line under line
 * and character limits. The video and PDF calls only return file-system facts.
 */
namespace FileServerLib.Services;

/// <summary>
/// Service for generating previews of various file types.
/// </summary>
public class PreviewService
{
    /// <summary>
    /// Mixed into every thumbnail cache key in GetFileHash. Changing this value gives every file a
    /// new key, so existing thumbnails are no longer looked up and are left for
    /// CleanupOldThumbnails.
    /// </summary>
    private const string ImageThumbnailCacheVersion = "v1";
    /// <summary>
    /// Set once in the constructor; all thumbnail reads, writes and cleanup use this folder.
    /// </summary>
    private readonly string _cacheDirectory;
    /// <summary>
    /// Lookups ignore case, so ".JPG" and ".jpg" both match. .svg is a member, so SVG files count
    /// as images for the preview type, but both thumbnail methods reject .svg before this set is
    /// consulted.
    /// </summary>
    private readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".ico"
    };
    /// <summary>
    /// Video extensions; GetVideoMetadata reports only .mp4 and .webm as playable in the browser.
    /// </summary>
    private readonly HashSet<string> _videoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".avi", ".mov", ".mkv", ".webm", ".flv", ".wmv", ".m4v"
    };
    /// <summary>
    /// Matched against Path.GetExtension, which keeps the leading dot, so dotted entries match
    /// extensions. The undotted names at the end match whole lower-cased file names that have no
    /// extension. A dot-file such as .gitignore has its whole name as its extension, so it matches
    /// its dotted entry. Entries repeated in the initializer, such as .php, are not added a second
    /// time.
    /// </summary>
    private readonly HashSet<string> _textExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Documentation
        ".txt", ".md", ".log", ".csv", ".json", ".xml", ".html", ".css", ".js", ".ts",
        ".cs", ".java", ".py", ".php", ".rb", ".go", ".rs", ".cpp", ".c", ".h",
        ".swift", ".kt", ".scala", ".clj", ".erl", ".ex", ".exs", ".r", ".m", ".f90",
        ".lua", ".pl", ".tcl", ".awk", ".sed",
        // Web frameworks
        ".asm", ".s", ".v", ".vhd", ".verilog", ".tsx", ".jsx", ".vue", ".svelte", ".astro",
        ".elm", ".sass", ".scss", ".less", ".styl", ".coffee", ".dart", ".nim", ".zig",
        ".odin", ".fsharp", ".fs", ".fsx", ".ml", ".mli", ".hs", ".lhs", ".lisp", ".cl",
        ".scm", ".rkt", ".ss", ".groovy", ".gradle", ".kts", ".d", ".pas", ".pp", ".dpr",
        ".lpr", ".ada", ".adb", ".ads", ".cob", ".cbl", ".for", ".f", ".f77", ".f95",
        // Server-side / Templates
        ".aspx", ".cshtml", ".razor", ".jsp", ".jspx", ".erb", ".haml", ".slim",
        ".pug", ".jade", ".ejs", ".njk", ".hbs", ".mustache", ".twig", ".blade", ".liquid",
        ".j2", ".jinja", ".jinja2", ".php", ".phtml", ".tpl",
        // Config / Data
        ".sql", ".yaml", ".yml", ".toml", ".ini", ".conf", ".config", ".env", ".properties",
        ".maven", ".cfg", ".cnf", ".rc", ".profile", ".prefs", ".plist",
        // Keys / Certificates (text-readable)
        ".pem", ".crt", ".cer", ".key", ".pub", ".csr", ".ovpn", ".ppk", ".asc", ".gpg",
        ".sig", ".hosts", ".htaccess", ".htpasswd", ".netrc", ".ssh", ".known_hosts",
        ".authorized_keys",
        // Media metadata / playlists / subtitles
        ".srt", ".vtt", ".sub", ".ass", ".ssa", ".lrc", ".m3u", ".m3u8", ".pls",
        ".xspf", ".cue", ".nfo", ".diz", ".sfv", ".md5", ".sha1", ".sha256",
        // Documents / Feeds / Other
        ".rss", ".atom", ".opml", ".sgml", ".ics", ".vcf", ".vcard", ".ldif",
        // Scripts (shell / batch)
        ".sh", ".bash", ".zsh", ".fish", ".ksh", ".csh", ".tcsh", ".ps1", ".psm1", ".psd1",
        ".bat", ".cmd", ".vbs", ".wsf",
        // Build / Project / Manifest
        ".makefile", ".cmake", ".mak", ".mk", ".dockerfile", ".containerfile",
        ".vagrantfile", ".jenkinsfile", ".rakefile", ".gemfile", ".sln", ".csproj",
        ".vbproj", ".fsproj", ".vcxproj", ".proj", ".props", ".targets", ".nuspec",
        ".resx", ".xaml", ".axaml", ".manifest", ".ruleset", ".pom", ".ivy", ".ant",
        ".package", ".podspec", ".podfile", ".gemspec",
        // VCS / IDE
        ".gitignore", ".gitattributes", ".gitmodules", ".gitconfig", ".hgignore",
        ".svnignore", ".dockerignore", ".npmignore", ".slugignore", ".editorconfig",
        ".prettierrc", ".eslintrc", ".stylelintrc", ".babelrc", ".browserslistrc",
        ".npmrc", ".yarnrc", ".nvmrc", ".pylintrc", ".flake8", ".rubocop",
        // Documentation formats
        ".rst", ".adoc", ".asciidoc", ".textile", ".pod", ".rdoc", ".man", ".1", ".2", ".3", ".4", ".5", ".6", ".7", ".8",
        ".lst", ".list", ".reg", ".inf", ".def", ".map", ".diff", ".patch",
        ".license", ".copying", ".version", ".todo", ".fixme", ".notes",
        // Bare filenames (no extension)
        "readme", "license", "changelog", "contributing", "todo", "makefile", "dockerfile",
        "vagrantfile", "jenkinsfile", "rakefile", "gemfile", "podfile", "brewfile",
        "procfile", "guardfile", "fastfile", "authors", "contributors", "credits",
        "history", "news", "thanks"
    };

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so constructing again over the
    /// same root does not fail here.
    /// </summary>
    public PreviewService(string rootDirectory)
    {
        _cacheDirectory = Path.Combine(rootDirectory, ".thumbnails");
        Directory.CreateDirectory(_cacheDirectory);
    }

    /// <summary>
    /// Check if file can be previewed.
    /// Supports known extensions plus auto-detection for unknown text files.
    /// </summary>
    public bool CanPreview(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();

        // Membership in any set is enough for this yes/no answer; the actual type is chosen
        // separately by GetPreviewType.
        if (_imageExtensions.Contains(ext) || _videoExtensions.Contains(ext) || _textExtensions.Contains(ext))
            return true;
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return true;
        // .csv is also in the text set, so it already passed above; only .xlsx and .pptx are newly
        // accepted here.
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
            return true;
        // Bare filenames without extension (e.g. "readme", "license")
        if (string.IsNullOrEmpty(ext) && _textExtensions.Contains(fileName))
            return true;

        // Unknown/empty extension: try content detection for small files
        if (string.IsNullOrEmpty(ext) || ext.Length <= 1)
        {
            // Content sniffing is reached only for names without an extension. A name such as
            // data.xyz, with an unlisted extension, skips this block and returns false.
            try
            {
                var fileInfo = new FileInfo(filePath);
                // Files over 10 MB (10 * 1024 * 1024 = 10,485,760 bytes) are refused without being
                // opened.
                if (fileInfo.Length > 10 * 1024 * 1024) return false;

                // Quick check: read first 512 bytes and check for null bytes (binary indicator)
                using var stream = File.OpenRead(filePath);
                var buffer = new byte[512];
                // Read may fill fewer than 512 bytes, so only the bytesRead bytes are inspected.
                // An empty file reads 0 bytes and counts as text.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < bytesRead; i++)
                {
                    // A single zero byte anywhere in the sample marks the file as binary.
                    if (buffer[i] == 0) return false; // binary file
                }
                return true;
            }
            catch
            {
                // A missing file, denied access or any other I/O failure means the file cannot be
                // previewed.
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Get preview type for a file.
    /// Unknown extensions that look like text will return Text preview type.
    /// </summary>
    public PreviewType GetPreviewType(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();

        // Order settles overlaps: image, then video, then PDF, then the Document group, then text.
        // Because the Document check runs before the text set, a .csv file reports Document even
        // though .csv is also a text extension.
        if (_imageExtensions.Contains(ext))
            return PreviewType.Image;
        if (_videoExtensions.Contains(ext))
            return PreviewType.Video;
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return PreviewType.PDF;
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pptx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
            return PreviewType.Document;
        if (_textExtensions.Contains(ext))
            return PreviewType.Text;

        // Bare filenames without extension
        if (string.IsNullOrEmpty(ext) && _textExtensions.Contains(fileName))
            return PreviewType.Text;
            
        // Unknown/unrecognized extension: auto-detect as text if small enough
        if (CanPreview(filePath))
            return PreviewType.Text;

        // The CanPreview call above can only add Text through its content sniff of extension-less
        // files. None therefore covers unlisted extensions and extension-less files that are over
        // 10 MB, unreadable, or have a zero byte in their first 512 bytes.
        return PreviewType.None;
    }

    /// <summary>
    /// Generate thumbnail for image or video
    /// </summary>
    public async Task<string?> GenerateThumbnailAsync(string filePath, int maxWidth = 300, int maxHeight = 300)
    {
        var ext = Path.GetExtension(filePath);

        // SVG is turned away before the image-set check because .svg is a member of that set.
        if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return null;

        // Only generate thumbnails for image files on demand
        if (!_imageExtensions.Contains(ext))
            return null;

        // A cached thumbnail at least as new as the source is returned without opening the source.
        var existingThumbnail = GetCachedThumbnailPath(filePath);
        if (existingThumbnail != null)
            return existingThumbnail;

        try
        {
            // Use absolute path for hash to ensure consistency
            var hash = GetFileHash(filePath);
            // The name depends only on the full path and the cache version. Regenerating for the
            // same file therefore replaces the earlier thumbnail rather than adding another.
            var thumbnailPath = Path.Combine(_cacheDirectory, hash + "_thumb.jpg");

            // await using disposes the source stream on every exit, including the null return just
            // below.
            await using var inputStream = File.OpenRead(filePath);
            // maxWidth and maxHeight are passed through to the generator. A null or empty result
            // returns null and writes nothing.
            var imageBytes = VideoThumbnailService.GenerateImageThumbnail(inputStream, maxWidth, maxHeight, 85);
            if (imageBytes == null || imageBytes.Length == 0)
                return null;

            // Each call writes to its own uniquely named temp file beside the target. Only the
            // finished file is moved onto thumbnailPath, so a partly written image never appears
            // under that name.
            var tempPath = thumbnailPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                await File.WriteAllBytesAsync(tempPath, imageBytes);
                File.Move(tempPath, thumbnailPath, overwrite: true);
            }
            finally
            {
                // After a successful Move the temp file no longer exists and this does nothing. It
                // removes the temp file only when the write or the Move failed.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // Best effort temp cleanup.
                }
            }

            return thumbnailPath;
        }
        catch
        {
            // Any failure to read the source, generate the image or save it yields null instead of
            // an exception.
            return null;
        }
    }

    /// <summary>
    /// Get cached thumbnail if exists
    /// </summary>
    public string? GetCachedThumbnailPath(string filePath)
    {
        var ext = Path.GetExtension(filePath);

        // Same rejection rules as GenerateThumbnailAsync, so both methods agree on which files can
        // have thumbnails.
        if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return null;

        if (!_imageExtensions.Contains(ext))
            return null;

        try
        {
            // Same key derivation as GenerateThumbnailAsync, so both resolve to the same file
            // name.
            var hash = GetFileHash(filePath);
            var thumbnailPath = Path.Combine(_cacheDirectory, hash + "_thumb.jpg");

            if (!File.Exists(thumbnailPath))
                return null;

            var thumbnailTime = File.GetLastWriteTimeUtc(thumbnailPath);
            var sourceTime = File.GetLastWriteTimeUtc(filePath);
            // A thumbnail written before the source's last change counts as stale and is reported
            // as missing, which makes GenerateThumbnailAsync rebuild it. Equal times count as
            // fresh.
            return thumbnailTime >= sourceTime ? thumbnailPath : null;
        }
        catch
        {
            // Any exception from hashing or the file checks is reported as no cached thumbnail.
            return null;
        }
    }

    /// <summary>
    /// Get text file preview with syntax highlighting info.
    /// Only files that have a known text extension or that GetPreviewType reports as Text are previewed.
    /// </summary>
    public async Task<TextPreview?> GetTextPreviewAsync(string filePath, int maxLines = 2000, int maxChars = 500000)
    {
        // ext also selects the language label, so bare-name and content-sniffed files pass an
        // empty extension and get "text".
        var ext = Path.GetExtension(filePath);
        
        // Bare-name and content-sniffed files are not in the set by extension, so they are accepted
        // here when GetPreviewType reports Text.
        if (!_textExtensions.Contains(ext) && GetPreviewType(filePath) != PreviewType.Text)
            return null;
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Files over 5 MB return a preview with no lines, TotalLines 0 and IsTruncated set,
            // and their content is never read.
            if (fileInfo.Length > 5 * 1024 * 1024) // 5MB limit for preview
            {
                return new TextPreview
                {
                    IsTruncated = true,
                    TruncationReason = "File too large for preview (> 5MB)",
                    Language = GetLanguageFromExtension(ext)
                };
            }

            var lines = new List<string>();
            var totalChars = 0;
            var lineCount = 0;
            var isTruncated = false;

            using var reader = new StreamReader(filePath);
            // Both limits are checked before each read, and the character count leaves out line
            // terminators. The last line read can therefore push totalChars past maxChars: with
            // the defaults, a file whose first line has 600,000 characters returns that whole
            // line.
            while (lineCount < maxLines && totalChars < maxChars)
            {
                var line = await reader.ReadLineAsync();
                if (line == null) break;
                lines.Add(line);
                totalChars += line.Length;
                lineCount++;
            }

            // Reaching a limit only means the file may be longer; one more ReadLineAsync decides.
            // A file of exactly 2000 lines reaches lineCount 2000, the extra read returns null,
            // and the preview is not marked truncated.
            if (lineCount >= maxLines || totalChars >= maxChars)
            {
                if (await reader.ReadLineAsync() != null)
                    isTruncated = true;
            }

            // TotalLines is the number of lines returned, not the line count of the file. Encoding
            // is a fixed label, not detected from the file.
            return new TextPreview
            {
                Lines = lines,
                TotalLines = lineCount,
                IsTruncated = isTruncated,
                TruncationReason = isTruncated ? $"Preview limited to {maxLines} lines or {maxChars} characters" : null,
                Language = GetLanguageFromExtension(ext),
                Encoding = "UTF-8"
            };
        }
        catch (Exception ex)
        {
            // A read failure comes back as a truncated preview carrying the exception message, not
            // as null or a thrown exception, so callers must check TruncationReason.
            return new TextPreview
            {
                IsTruncated = true,
                TruncationReason = $"Error reading file: {ex.Message}",
                Language = GetLanguageFromExtension(ext)
            };
        }
    }

    /// <summary>
    /// Get video metadata for custom player (no ffmpeg/ffprobe)
    /// </summary>
    public VideoMetadata? GetVideoMetadata(string filePath)
    {
        var ext = Path.GetExtension(filePath);

        if (!_videoExtensions.Contains(ext))
            return null;

        // There is no existence check here. FileInfo.Length throws FileNotFoundException for a
        // missing file, and that exception reaches the caller.
        var fileInfo = new FileInfo(filePath);
        // Duration and dimensions stay null; only file-system facts and the extension are filled
        // in.
        return new VideoMetadata
        {
            FileName = fileInfo.Name,
            FilePath = filePath,
            FileSize = fileInfo.Length,
            Extension = ext,
            CanPlayInBrowser = ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                               ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Get PDF metadata for custom viewer (no external libraries)
    /// </summary>
    public PdfMetadata? GetPdfMetadata(string filePath)
    {
        var ext = Path.GetExtension(filePath);

        if (!ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return null;

        // As with video, a missing file makes Length throw to the caller. PageCount, Title and
        // Author stay null.
        var fileInfo = new FileInfo(filePath);
        return new PdfMetadata
        {
            FileName = fileInfo.Name,
            FilePath = filePath,
            FileSize = fileInfo.Length
        };
    }

    /// <summary>
    /// Get file hash for caching
    /// </summary>
    private static string GetFileHash(string filePath)
    {
        // Resolving to a full path and turning backslashes into forward slashes makes relative and
        // absolute spellings of one location, and either separator, produce the same key. Letter
        // case is not normalized.
        var normalizedPath = Path.GetFullPath(filePath).Replace('\\', '/');
        var cacheKey = normalizedPath + "|" + ImageThumbnailCacheVersion;
        var hashBytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(cacheKey));
        // The 32-byte SHA-256 digest becomes 64 uppercase hex characters. Keeping the first 24
        // keeps 96 bits, so each thumbnail file name is 24 hex characters followed by _thumb.jpg.
        return Convert.ToHexString(hashBytes).Substring(0, 24);
    }

    /// <summary>
    /// Get language from file extension
    /// </summary>
    private static string GetLanguageFromExtension(string ext)
    {
        // Lower-casing makes .CS and .cs map alike. Anything unlisted, including an empty
        // extension, maps to "text", which matches the default Language of TextPreview.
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
    /// Clean old thumbnails
    /// </summary>
    public void CleanupOldThumbnails(int daysOld = 7)
    {
        try
        {
            // With the default of 7, a thumbnail not accessed in the past week is deleted. With
            // daysOld 0 the cutoff is the current moment, so nearly every thumbnail qualifies.
            var cutoff = DateTime.UtcNow.AddDays(-daysOld);
            var thumbnailFiles = Directory.GetFiles(_cacheDirectory, "*_thumb.jpg");

            foreach (var file in thumbnailFiles)
            {
                var info = new FileInfo(file);
                // Last access time decides, so a thumbnail's creation age does not matter.
                if (info.LastAccessTimeUtc < cutoff)
                {
                    // A failure on one file is caught outside the loop. It ends the pass, and the
                    // remaining files are left for the next call.
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }
}

/// <summary>
/// Text file preview with metadata
/// </summary>
public class TextPreview
{
    public List<string> Lines { get; set; } = new();
    /// <summary>
    /// Count of lines actually returned; it is 0 for the too-large and error previews.
    /// </summary>
    public int TotalLines { get; set; }
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
    /// <summary>
    /// Same fallback value that GetLanguageFromExtension returns for unlisted extensions.
    /// </summary>
    public string Language { get; set; } = "text";
    public string Encoding { get; set; } = "UTF-8";
}

/// <summary>
/// Video metadata for custom player
/// </summary>
public class VideoMetadata
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// GetVideoMetadata does not fill the nullable duration and size fields, so null means not
    /// measured.
    /// </summary>
    public int? DurationSeconds { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool CanPlayInBrowser { get; set; }
}

/// <summary>
/// PDF metadata for custom viewer
/// </summary>
public class PdfMetadata
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// GetPdfMetadata does not fill these, so null means unknown.
    /// </summary>
    public int? PageCount { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
}
