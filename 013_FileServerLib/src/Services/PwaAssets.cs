using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileServerLib.Models;
using FileServerLib.Templates;
using SkiaSharp;

namespace FileServerLib.Services;

/// <summary>
/// Progressive web-app assets served by the file server itself:
///   /manifest.webmanifest, /sw.js, /offline.html and /pwa/icon-*.png
///
/// Everything is generated from the live site configuration rather than read from
/// static files, because the icon is the site logo ("/logo.png" under the root
/// directory) or a folder glyph on a gradient of the configured accent, and the
/// app name comes from the configured title. Generation is deterministic and
/// cached; it re-runs only when the configuration or those resources change, on a
/// signature checked at most every few seconds.
///
/// Icons are rendered with SkiaSharp so a configured PNG logo can be composited
/// into the icon. When SkiaSharp's native library is unavailable the renderer falls
/// back to its own pure-managed PNG encoder (RenderManaged below) and draws the
/// stock folder glyph instead.
/// </summary>
public sealed partial class PwaAssets
{
    public const string ManifestPath = "/manifest.webmanifest";
    public const string ServiceWorkerPath = "/sw.js";
    public const string OfflinePath = "/offline.html";
    public const string IconPrefix = "/pwa/";
    public const string ShareTargetPath = "/api/pwa/share-target";

    /// <summary>Largest logo file accepted for icon generation (1 MB).</summary>
    private const long MaxLogoBytes = 1024 * 1024;

    /// <summary>Cache name prefix handed to the service worker.</summary>
    private const string CachePrefix = "fs-pwa-";

    /// <summary>How often the configuration/resource signature is re-checked. Kept
    /// short so a changed logo, title or theme is reflected within seconds without
    /// a restart; the build itself only re-runs when the signature actually changes.</summary>
    private static readonly TimeSpan SignatureCheckInterval = TimeSpan.FromSeconds(5);

    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Matches src/href attribute values in the main page shell.</summary>
    private static readonly Regex AssetUrlRegex = new(
        @"(?:src|href)\s*=\s*""(?<u>[^""]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase,
        TimeSpan.FromSeconds(2));

    private readonly FileServerConfig _config;
    private readonly object _lock = new();

    private Snapshot? _snapshot;
    /// <summary>
    /// Milliseconds from Environment.TickCount64, read and written only under _lock.
    /// </summary>
    private long _checkedAt;
    private volatile bool _skiaUnavailable;

    public PwaAssets(FileServerConfig config)
    {
        _config = config;
    }

    /// <summary>Cache version baked into the service worker.</summary>
    public string Version => GetSnapshot().Version;

    /// <summary>Root-relative URLs worth precaching for offline use.</summary>
    public IReadOnlyList<string> PrecacheUrls => GetSnapshot().Precache;

    /// <summary>Whether <paramref name="path"/> is served by this class and needs no authentication.</summary>
    public static bool IsPublicPath(string path)
    {
        // Anything under /pwa/ counts as public, even names Get does not serve; those still return
        // null there.
        return path.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase)
            || path.Equals(ServiceWorkerPath, StringComparison.OrdinalIgnoreCase)
            || path.Equals(OfflinePath, StringComparison.OrdinalIgnoreCase)
            || path.Equals("/apple-touch-icon.png", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(IconPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the asset for <paramref name="path"/>, or null when it is not one of ours.</summary>
    public PwaAsset? Get(string path)
    {
        var key = path.ToLowerInvariant();

        // iOS asks for this literal name regardless of the link/meta we serve.
        if (key == "/apple-touch-icon.png")
        {
            key = "/pwa/apple-touch-icon.png";
        }

        return GetSnapshot().Assets.TryGetValue(key, out var asset) ? asset : null;
    }

    // ------------------------------------------------------------------
    // snapshot management

    private Snapshot GetSnapshot()
    {
        // A single lock serialises both the signature check and any rebuild, so concurrent
        // requests never build twice.
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // TickCount64 is monotonic, so wall-clock changes do not affect the interval. The
            // first call always builds because no snapshot exists yet.
            if (_snapshot is not null && now - _checkedAt < SignatureCheckInterval.TotalMilliseconds)
            {
                return _snapshot;
            }

            var inputs = CollectInputs();
            // An unchanged signature keeps the existing snapshot, so versions and ETags stay
            // stable. A periodic check still re-renders the page shell and rereads the logo to
            // compute the signature.
            if (_snapshot is null || !string.Equals(_snapshot.Signature, inputs.Signature, StringComparison.Ordinal))
            {
                _snapshot = Build(inputs);
            }

            // The check time advances even when nothing changed, so the next check waits another
            // full interval.
            _checkedAt = now;
            return _snapshot;
        }
    }

    private Inputs CollectInputs()
    {
        var title = string.IsNullOrWhiteSpace(_config.Title) ? "File Server" : _config.Title.Trim();
        var theme = (_config.Theme ?? "auto").Trim().ToLowerInvariant();
        var accent = ParseColor(_config.PwaThemeColor) ?? (theme == "dark" ? "#2563eb" : "#0969da");

        // Assets served from a configured CDN are cached as well, so its origin is recorded.
        string? origin = null;
        if (_config.UseProductionAssets && !string.IsNullOrWhiteSpace(_config.CdnBaseUrl)
            && Uri.TryCreate(_config.CdnBaseUrl, UriKind.Absolute, out var cdn))
        {
            if (cdn.Scheme == Uri.UriSchemeHttps || cdn.Scheme == Uri.UriSchemeHttp)
            {
                origin = cdn.GetLeftPart(UriPartial.Authority);
            }
        }

        // Everything the main page would actually pull in, derived from the page
        // shell itself: same-origin /js/modules/ scripts and .js/.css files on the CDN origin.
        var shellUrls = new List<string>();
        try
        {
            var html = HtmlTemplate.GetMainPage(title, "/", theme, _config, false);
            foreach (Match match in AssetUrlRegex.Matches(html))
            {
                // Attribute values in the shell are HTML-encoded, so query strings carry "&amp;"
                // that must be decoded before the URL is used or compared.
                var url = match.Groups["u"].Value.Replace("&amp;", "&");
                // Rejecting ".." keeps the suffix from resolving outside the modules template
                // directory below.
                if (url.StartsWith("/js/modules/", StringComparison.OrdinalIgnoreCase)
                    && url.Contains(".js", StringComparison.OrdinalIgnoreCase)
                    && !url.Contains("..", StringComparison.Ordinal))
                {
                    // Duplicates are dropped, and first-appearance order is kept.
                    if (!shellUrls.Contains(url))
                    {
                        shellUrls.Add(url);
                    }
                }
                else if (origin is not null && Uri.TryCreate(url, UriKind.Absolute, out var absolute)
                    && string.Equals(absolute.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
                {
                    if ((absolute.AbsolutePath.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                            || absolute.AbsolutePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                        && !shellUrls.Contains(absolute.AbsoluteUri))
                    {
                        shellUrls.Add(absolute.AbsoluteUri);
                    }
                }
            }
        }
        catch
        {
            // A render failure must not take the whole PWA endpoint set down; only the
            // fixed entries are precached then.
        }

        var moduleFiles = new List<(string Url, string? SourcePath)>();
        var signature = new StringBuilder()
            .Append(title).Append('|').Append(theme).Append('|').Append(accent).Append('|').Append(origin).Append('|');
        foreach (var url in shellUrls)
        {
            string? sourcePath = null;
            if (url.StartsWith("/js/modules/", StringComparison.OrdinalIgnoreCase))
            {
                // The query string, e.g. a cache-busting suffix, is cut so the URL resolves to the
                // file on disk.
                var relative = url["/js/modules/".Length..];
                var queryCut = relative.IndexOf('?');
                if (queryCut >= 0)
                {
                    relative = relative[..queryCut];
                }

                if (TemplateEngine.TryResolveTemplateFilePath(Path.Combine("modules", relative.Replace('/', Path.DirectorySeparatorChar)), out var resolved))
                {
                    sourcePath = resolved;
                }
            }

            moduleFiles.Add((url, sourcePath));
            signature.Append(url);
            if (sourcePath is not null)
            {
                // A file that vanished or cannot be read contributes only its URL to the
                // signature.
                try
                {
                    var info = new FileInfo(sourcePath);
                    signature.Append(':').Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks);
                }
                catch
                {
                }
            }

            signature.Append(';');
        }

        var logoBytes = ReadLogo();
        if (logoBytes is not null)
        {
            // The logo enters the signature as its length plus 6 bytes of its SHA-256 (12 hex
            // characters), so replacing it with same-sized content still changes the signature.
            signature.Append("logo:").Append(logoBytes.Length).Append(':')
                .Append(Convert.ToHexString(SHA256.HashData(logoBytes)[..6]));
        }

        return new Inputs
        {
            Signature = signature.ToString(),
            Title = title,
            Theme = theme,
            Accent = accent,
            CdnOrigin = origin,
            Logo = logoBytes,
            ShellUrls = shellUrls,
            ModuleFiles = moduleFiles
        };
    }

    private byte[]? ReadLogo()
    {
        try
        {
            var root = _config.RootDirectory;
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            var path = Path.Combine(root, "logo.png");
            var info = new FileInfo(path);
            // Files shorter than the PNG signature or larger than 1 MB are ignored, and no logo is
            // used.
            if (!info.Exists || info.Length < PngSignature.Length || info.Length > MaxLogoBytes)
            {
                return null;
            }

            // Never follow a symlink.
            if (info.LinkTarget is not null)
            {
                return null;
            }

            // ReadWrite sharing lets the logo be read while another process still has it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bytes = new byte[(int)Math.Min(info.Length, MaxLogoBytes)];
            var read = 0;
            while (read < bytes.Length)
            {
                var count = stream.Read(bytes, read, bytes.Length - read);
                if (count <= 0)
                {
                    break;
                }

                read += count;
            }

            // A short read (file truncated after the size check) or a non-PNG header yields no
            // logo.
            if (read != bytes.Length || !bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            {
                return null;
            }

            return bytes;
        }
        catch
        {
            return null;
        }
    }

    private Snapshot Build(Inputs inputs)
    {
        var isDark = inputs.Theme == "dark";
        var background = isDark ? "#0a0e1a" : "#f0f2f5";
        // The theme colour falls back to the page background, not the accent, when no valid colour
        // is configured.
        var themeColor = ParseColor(_config.PwaThemeColor) ?? background;

        var icon192 = RenderIcon(192, maskable: false, inputs);
        var icon512 = RenderIcon(512, maskable: false, inputs);
        var maskable512 = RenderIcon(512, maskable: true, inputs);
        // Rendered maskable for square, full-bleed corners.
        var appleIcon = RenderIcon(180, maskable: true, inputs);
        var svg = Encoding.UTF8.GetBytes(BuildSvg(inputs));

        var manifest = Encoding.UTF8.GetBytes(BuildManifest(inputs, background, themeColor));
        var offline = Encoding.UTF8.GetBytes(BuildOfflinePage(inputs));
        var worker = LoadResourceText("pwa.sw.js") ?? "// service worker template missing\n";

        // Precache list recorded in the worker: the offline page, the manifest and the
        // icons, then every asset the page shell references.
        var precache = new List<string> { OfflinePath, ManifestPath, "/pwa/icon-192.png", "/pwa/icon-512.png", "/pwa/apple-touch-icon.png", "/pwa/icon.svg" };
        precache.AddRange(inputs.ShellUrls);

        // The version stamp covers the worker source, the generated offline page,
        // the manifest, the icons and the exact files the shell loads, so a deploy that changes
        // any of those rolls the service-worker cache forward rather than serving
        // stale assets under the same URLs.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The trailing newline separates consecutive texts so adjacent values cannot run together
        // into the same hash input.
        void AddHash(string text) => hash.AppendData(Encoding.UTF8.GetBytes(text + "\n"));
        void AddBytes(ReadOnlySpan<byte> bytes) => hash.AppendData(bytes);

        AddHash(worker);
        AddBytes(offline);
        AddBytes(manifest);
        AddBytes(icon192);
        AddBytes(icon512);
        AddBytes(appleIcon);
        AddBytes(svg);
        foreach (var (moduleUrl, sourcePath) in inputs.ModuleFiles)
        {
            AddHash(moduleUrl);
            if (sourcePath is not null)
            {
                try
                {
                    AddBytes(File.ReadAllBytes(sourcePath));
                }
                catch
                {
                    // A file disappearing mid-build is caught by the next signature refresh.
                }
            }
        }

        // The version is the first 16 hex characters (64 bits) of the SHA-256.
        var version = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()[..16];

        // A JSON config block replaces the single marker in the worker template, so
        // the cache version, the precache list and the CDN origin can never disagree.
        var config = new Dictionary<string, object?>
        {
            ["version"] = version,
            ["cachePrefix"] = CachePrefix,
            ["offlineUrl"] = OfflinePath,
            ["cdnOrigin"] = inputs.CdnOrigin,
            ["precache"] = precache
        };
        var workerSource = "const FS_PWA = " + JsonSerializer.Serialize(config) + ";";
        // When the template lacks the marker, the worker is served unchanged and no FS_PWA block
        // is injected.
        var serviceWorker = worker.Replace("/*__FS_PWA_CONFIG__*/", workerSource, StringComparison.Ordinal);

        // Keys must stay lowercase because Get lowercases the request path before the ordinal
        // lookup.
        var assets = new Dictionary<string, PwaAsset>(StringComparer.Ordinal)
        {
            [ManifestPath] = Make(manifest, "application/manifest+json; charset=utf-8", "no-cache"),
            [ServiceWorkerPath] = Make(Encoding.UTF8.GetBytes(serviceWorker), "application/javascript; charset=utf-8", "no-cache"),
            [OfflinePath] = Make(offline, "text/html; charset=utf-8", "no-cache"),
            ["/pwa/icon-192.png"] = Make(icon192, "image/png", "public, max-age=86400"),
            ["/pwa/icon-512.png"] = Make(icon512, "image/png", "public, max-age=86400"),
            ["/pwa/maskable-512.png"] = Make(maskable512, "image/png", "public, max-age=86400"),
            ["/pwa/apple-touch-icon.png"] = Make(appleIcon, "image/png", "public, max-age=86400"),
            ["/pwa/icon.svg"] = Make(svg, "image/svg+xml; charset=utf-8", "public, max-age=86400")
        };

        return new Snapshot
        {
            Signature = inputs.Signature,
            Version = version,
            Precache = precache,
            Assets = assets
        };
    }

    private static PwaAsset Make(byte[] body, string contentType, string cacheControl)
    {
        // A strong ETag: 16 lowercase hex characters of the body's SHA-256, wrapped in the double
        // quotes HTTP requires.
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(body))[..16].ToLowerInvariant() + "\"";
        return new PwaAsset(body, contentType, etag, cacheControl);
    }

    private string BuildManifest(Inputs inputs, string background, string themeColor)
    {
        var manifest = new Dictionary<string, object?>
        {
            ["id"] = "/",
            ["name"] = inputs.Title,
            ["short_name"] = inputs.Title,
            ["description"] = "Browse, upload and share your files from anywhere.",
            ["lang"] = "en",
            ["start_url"] = "/",
            ["scope"] = "/",
            ["display"] = "standalone",
            ["orientation"] = "any",
            ["background_color"] = background,
            ["theme_color"] = themeColor,
            ["categories"] = new[] { "productivity", "utilities" },
            ["icons"] = new object?[]
            {
                Icon("/pwa/icon-192.png", "192x192", "image/png", "any"),
                Icon("/pwa/icon-512.png", "512x512", "image/png", "any"),
                Icon("/pwa/maskable-512.png", "512x512", "image/png", "maskable"),
                Icon("/pwa/icon.svg", "any", "image/svg+xml", "any")
            },
            // Lets people share a file to the server from any app's share sheet.
            ["share_target"] = new Dictionary<string, object?>
            {
                ["action"] = ShareTargetPath,
                ["method"] = "POST",
                ["enctype"] = "multipart/form-data",
                ["params"] = new Dictionary<string, object?>
                {
                    ["title"] = "title",
                    ["text"] = "text",
                    ["url"] = "url",
                    ["files"] = new[]
                    {
                        new Dictionary<string, object?> { ["name"] = "files", ["accept"] = new[] { "*/*" } }
                    }
                }
            },
            ["shortcuts"] = new[]
            {
                new Dictionary<string, object?>
                {
                    ["name"] = "Upload files",
                    ["short_name"] = "Upload",
                    ["description"] = "Choose files to upload",
                    ["url"] = "/?action=upload",
                    ["icons"] = new object?[] { Icon("/pwa/icon-192.png", "192x192", "image/png") }
                },
                new Dictionary<string, object?>
                {
                    ["name"] = "Recycle bin",
                    ["short_name"] = "Recycle bin",
                    ["description"] = "Restore deleted files",
                    ["url"] = "/api/fs/recycle",
                    ["icons"] = new object?[] { Icon("/pwa/icon-192.png", "192x192", "image/png") }
                }
            }
        };

        return JsonSerializer.Serialize(manifest);

        static object Icon(string src, string sizes, string type, string? purpose = null)
        {
            var icon = new Dictionary<string, object?>
            {
                ["src"] = src,
                ["sizes"] = sizes,
                ["type"] = type
            };

            if (purpose is not null)
            {
                icon["purpose"] = purpose;
            }

            return icon;
        }
    }

    private string BuildOfflinePage(Inputs inputs)
    {
        var template = LoadResourceText("pwa.offline.html")
            ?? "<!doctype html><title>Offline</title><h1>You are offline</h1><button onclick=\"location.reload()\">Retry</button>";

        return template
            .Replace("{{TITLE}}", WebUtility.HtmlEncode(inputs.Title), StringComparison.Ordinal)
            .Replace("{{THEME}}", WebUtility.HtmlEncode(inputs.Theme), StringComparison.Ordinal);
    }

    /// <summary>
    /// Every failure yields null; callers substitute a built-in default.
    /// </summary>
    private static string? LoadResourceText(string suffix)
    {
        // Embedded resources are matched by name suffix; the template directory is the fallback.
        try
        {
            var assembly = typeof(PwaAssets).Assembly;
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));

            if (resource is not null)
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                if (stream is not null)
                {
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    return reader.ReadToEnd();
                }
            }

            // The file fallback knows only two templates; any suffix not ending in ".sw.js" maps
            // to offline.html.
            var relative = suffix.EndsWith(".sw.js", StringComparison.Ordinal)
                ? Path.Combine("pwa", "sw.js")
                : Path.Combine("pwa", "offline.html");

            if (TemplateEngine.TryResolveTemplateFilePath(relative, out var filePath))
            {
                return File.ReadAllText(filePath, Encoding.UTF8);
            }
        }
        catch
        {
        }

        return null;
    }

    // ------------------------------------------------------------------
    // colour handling (accent only; backgrounds follow the configured theme)

    private static string? ParseColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // Only six hex digits are accepted, with or without '#'. "0969DA" becomes "#0969da";
        // shorthand and colour names give null.
        if (text.Length == 7 && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit))
        {
            return text.ToLowerInvariant();
        }

        if (text.Length == 6 && text.All(Uri.IsHexDigit))
        {
            return "#" + text.ToLowerInvariant();
        }

        return null;
    }

    /// <summary>
    /// Expects the "#rrggbb" form that ParseColor returns; other input throws.
    /// </summary>
    private static (byte R, byte G, byte B) Rgb(string hex)
    {
        return (Convert.ToByte(hex.Substring(1, 2), 16),
            Convert.ToByte(hex.Substring(3, 2), 16),
            Convert.ToByte(hex.Substring(5, 2), 16));
    }

    private static (byte R, byte G, byte B) Lighten((byte R, byte G, byte B) c, double amount)
    {
        // Moves each channel toward 255 by the given fraction and truncates, so the result never
        // exceeds 255. #0969da at 0.22 gives (54, 138, 226), i.e. #368ae2.
        return ((byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));
    }

    // ------------------------------------------------------------------
    // icon rendering

    private string BuildSvg(Inputs inputs)
    {
        var accent = inputs.Accent;
        var c = Lighten(Rgb(accent), 0.22);
        var accentLight = $"#{c.R:x2}{c.G:x2}{c.B:x2}";

        // The 512 viewBox, rx = 114 and translate(128) scale(16) reproduce the non-maskable raster
        // layout.
        return
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\">" +
            $"<defs><linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"{accentLight}\"/><stop offset=\"1\" stop-color=\"{accent}\"/></linearGradient></defs>" +
            "<rect width=\"512\" height=\"512\" rx=\"114\" fill=\"url(#g)\"/>" +
            "<path transform=\"translate(128 128) scale(16)\" fill=\"#fff\" d=\"M1.75 1A1.75 1.75 0 000 2.75v10.5C0 14.216.784 15 1.75 15h12.5A1.75 1.75 0 0016 13.25v-8.5A1.75 1.75 0 0014.25 3H7.5a.25.25 0 01-.2-.1l-.9-1.2C6.07 1.26 5.55 1 5 1H1.75z\"/></svg>";
    }

    private byte[] RenderIcon(int size, bool maskable, Inputs inputs)
    {
        // Once the native library is found missing, Skia is never tried again by this instance.
        // Other failures leave the flag clear, so the next icon retries Skia.
        if (!_skiaUnavailable)
        {
            try
            {
                var rendered = RenderWithSkia(size, maskable, inputs);
                if (rendered is not null)
                {
                    return rendered;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or BadImageFormatException or EntryPointNotFoundException or PlatformNotSupportedException or NotSupportedException)
            {
                // Native library unavailable on this host; the managed renderer takes over below.
                _skiaUnavailable = true;
            }
            catch
            {
                // Any other failure (e.g. a malformed logo) also falls back rather than 500ing.
            }
        }

        return RenderManaged(size, maskable, inputs.Accent);
    }

    /// <summary>Renders with SkiaSharp, including the site logo. Returns null if it cannot.</summary>
    private byte[]? RenderWithSkia(int size, bool maskable, Inputs inputs)
    {
        if (!SkiaSupport.IsUsable)
        {
            return null;
        }

        var accent = Rgb(inputs.Accent);
        var accentLight = Lighten(accent, 0.22);

        using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);

        // A logo that fails to decode just falls back to the stock folder glyph, so a
        // bad upload can never break icon generation for the whole page.
        SKBitmap? logo = null;
        if (inputs.Logo is not null)
        {
            try
            {
                using var stream = new SKMemoryStream(inputs.Logo);
                using var codec = SKCodec.Create(stream);
                // The pixel limit is checked against the codec's header before decoding, so a file
                // under the 1 MB cap that declares huge dimensions is never expanded into memory;
                // 16,000,000 pixels is 64 MB as RGBA.
                if (codec is not null && (long)codec.Info.Width * codec.Info.Height <= 16_000_000)
                {
                    logo = SKBitmap.Decode(codec);
                }
            }
            catch
            {
                logo = null;
            }
        }

        try
        {
            // The corner radius is 22.37 % of the side: 512 gives 114.5, matching rx = 114 in the
            // SVG. Maskable icons are full-bleed squares.
            var cornerRadius = maskable ? 0f : size * 0.2237f;

            using (var base_ = new SKPaint { IsAntialias = true })
            {
                // A logo is drawn on plain white instead of the accent gradient.
                if (logo is not null)
                {
                    base_.Color = SKColors.White;
                }
                else
                {
                    base_.Shader = SKShader.CreateLinearGradient(
                        new SKPoint(0, 0),
                        new SKPoint(0, size),
                        new[]
                        {
                            new SKColor(accentLight.R, accentLight.G, accentLight.B),
                            new SKColor(accent.R, accent.G, accent.B)
                        },
                        null,
                        SKShaderTileMode.Clamp);
                }

                canvas.DrawRoundRect(new SKRect(0, 0, size, size), cornerRadius, cornerRadius, base_);
            }

            if (logo is not null)
            {
                // Fit the logo inside a safe area, smaller for a maskable icon. Mitchell
                // filtering keeps the logo smooth when scaling down.
                var maxLogo = size * (maskable ? 0.58f : 0.66f);
                // The logo is fit by its longer side. A 1000x500 logo in a 512 non-maskable icon:
                // max 337.92, scale 0.33792, drawn at 338x169 and centred at (87, 171.5).
                var scale = Math.Min(maxLogo / logo.Width, maxLogo / logo.Height);
                // The minimum of 1 keeps an extreme aspect ratio from asking Resize for a
                // zero-sized bitmap.
                var drawWidth = Math.Max(1, (int)Math.Round(logo.Width * scale));
                var drawHeight = Math.Max(1, (int)Math.Round(logo.Height * scale));

                using var scaled = logo.Resize(new SKImageInfo(drawWidth, drawHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));
                if (scaled is null)
                {
                    // Returning null here still disposes the logo in the finally block, and
                    // RenderIcon falls back to the managed glyph.
                    return null;
                }

                canvas.DrawBitmap(scaled, (size - drawWidth) / 2f, (size - drawHeight) / 2f);
            }
            else
            {
                using var path = SKPath.ParseSvgPathData(FolderPath);
                if (path is null)
                {
                    return null;
                }

                // The glyph covers half the tile, or 40 % when maskable. The 16-unit path is
                // scaled to fit: at 512 that is 256 pixels, scale 16, offset 128 as in the SVG.
                var glyph = size * (maskable ? 0.4f : 0.5f);
                var scale = glyph / 16f;

                // Save and Restore keep the glyph's translate and scale from affecting anything
                // drawn afterwards.
                canvas.Save();
                canvas.Translate((size - glyph) / 2f, (size - glyph) / 2f);
                canvas.Scale(scale);

                using (var fill = new SKPaint { IsAntialias = true, Color = SKColors.White, Style = SKPaintStyle.Fill })
                {
                    canvas.DrawPath(path, fill);
                }

                canvas.Restore();
            }

            canvas.Flush();

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data?.ToArray();
        }
        finally
        {
            logo?.Dispose();
        }
    }

    private const string FolderPath = "M1.75 1A1.75 1.75 0 000 2.75v10.5C0 14.216.784 15 1.75 15h12.5A1.75 1.75 0 0016 13.25v-8.5A1.75 1.75 0 0014.25 3H7.5a.25.25 0 01-.2-.1l-.9-1.2C6.07 1.26 5.55 1 5 1H1.75z";

    /// <summary>
    /// Pure-managed PNG renderer: supersampled rounded gradient with the stock folder
    /// glyph in white. Used only when SkiaSharp cannot render.
    /// </summary>
    private static byte[] RenderManaged(int size, bool maskable, string accentHex)
    {
        var accent = Rgb(accentHex);
        var accentLight = Lighten(accent, 0.22);
        var pixels = new byte[size * size * 4];

        var cornerRadius = maskable ? 0d : 0.2237;
        const int samples = 3;

        var glyph = maskable ? 0.4 : 0.5; // fraction of tile covered by the glyph

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                double coverage = 0, r = 0, g = 0, b = 0;

                for (var sy = 0; sy < samples; sy++)
                {
                    for (var sx = 0; sx < samples; sx++)
                    {
                        var nx = (x + (sx + 0.5) / samples) / size;
                        var ny = (y + (sy + 0.5) / samples) / size;

                        if (!InRoundedBox(nx, ny, 0, 0, 1, 1, cornerRadius))
                        {
                            continue;
                        }

                        coverage++;

                        // Maps tile coordinates into the glyph's 16-unit box with the tile centre
                        // at 8. For a non-maskable icon (glyph 0.5), nx = 0.25 gives 0 and nx =
                        // 0.75 gives 16.
                        var gx = (nx - 0.5) / glyph * 16.0 + 8.0;
                        var gy = (ny - 0.5) / glyph * 16.0 + 8.0;

                        if (InFolder(gx, gy))
                        {
                            r += 255; g += 255; b += 255;
                        }
                        else
                        {
                            // t runs from 0 at the top to 1 at the bottom, matching the vertical
                            // gradient in the SVG and Skia renderers.
                            var t = ny;
                            r += accentLight.R + (accent.R - accentLight.R) * t;
                            g += accentLight.G + (accent.G - accentLight.G) * t;
                            b += accentLight.B + (accent.B - accentLight.B) * t;
                        }
                    }
                }

                // Pixels with no covered sample keep the zeroed bytes, i.e. fully transparent.
                if (coverage <= 0)
                {
                    continue;
                }

                // Colour is averaged over covered samples only, while alpha carries coverage. Edge
                // pixels therefore keep full colour with partial alpha, which suits PNG's
                // non-premultiplied RGBA.
                var offset = (y * size + x) * 4;
                pixels[offset] = (byte)Math.Round(r / coverage);
                pixels[offset + 1] = (byte)Math.Round(g / coverage);
                pixels[offset + 2] = (byte)Math.Round(b / coverage);
                // With 3x3 sampling, 4 of 9 samples inside the tile gives alpha round(255 * 4 / 9)
                // = 113.
                pixels[offset + 3] = (byte)Math.Round(255.0 * coverage / (samples * samples));
            }
        }

        return EncodePng(pixels, size, size);
    }

    private static bool InRoundedBox(double x, double y, double left, double top, double right, double bottom, double radius)
    {
        // Edges are inclusive.
        if (x < left || x > right || y < top || y > bottom)
        {
            return false;
        }

        if (radius <= 0)
        {
            return true;
        }

        // Clamping finds the nearest point of the inner rectangle; the sample is inside when it
        // lies within radius of that point. Math.Clamp throws when min exceeds max, so radius must
        // not exceed half the box's smaller side.
        var cx = Math.Clamp(x, left + radius, right - radius);
        var cy = Math.Clamp(y, top + radius, bottom - radius);
        var dx = x - cx;
        var dy = y - cy;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>Approximates the folder glyph from two rounded rectangles (the body and the tab) and the seam between them.</summary>
    private static bool InFolder(double x, double y)
    {
        return InRoundedBox(x, y, 0, 3, 16, 15, 1.75)   // body
            || InRoundedBox(x, y, 0, 1, 7.4, 5, 1.3)    // tab
            || (x >= 0 && x <= 3 && y >= 2.2 && y <= 6);// seam joining tab to body
    }

    private static byte[] EncodePng(byte[] rgba, int width, int height)
    {
        using var output = new MemoryStream();
        output.Write(PngSignature);

        // The IHDR bytes not set here stay zero: compression, filter and interlace method 0.
        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4, 4), (uint)height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // RGBA
        WriteChunk("IHDR", ihdr, output);

        using (var compressed = new MemoryStream())
        {
            // The zlib stream must be disposed before compressed.ToArray() runs, or the final
            // deflate block and checksum are missing from IDAT; leaveOpen keeps the buffer usable
            // after that.
            using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                // Each scan line is prefixed with its filter byte (0 = none).
                var line = new byte[width * 4 + 1];
                for (var y = 0; y < height; y++)
                {
                    line[0] = 0;
                    Buffer.BlockCopy(rgba, y * width * 4, line, 1, width * 4);
                    zlib.Write(line, 0, line.Length);
                }
            }

            WriteChunk("IDAT", compressed.ToArray(), output);
        }

        WriteChunk("IEND", Array.Empty<byte>(), output);
        return output.ToArray();
    }

    /// <summary>Writes one PNG chunk: big-endian length, type, data and the CRC-32 of type and data.</summary>
    private static void WriteChunk(string type, byte[] data, Stream output)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)data.Length);
        output.Write(word);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (var b in typeBytes) crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xFFFFFFFF);
        output.Write(word);
    }

    private static readonly uint[] Crc32Table = BuildCrcTable();

    /// <summary>
    /// Table-driven CRC-32 as PNG chunk checksums require, with one entry per byte value.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    /// <summary>
    /// Built once per signature and never mutated; a rebuild replaces the whole object under the
    /// lock.
    /// </summary>
    private sealed class Snapshot
    {
        public required string Signature { get; init; }
        public required string Version { get; init; }
        public required IReadOnlyList<string> Precache { get; init; }
        public required Dictionary<string, PwaAsset> Assets { get; init; }
    }

    private sealed class Inputs
    {
        public required string Signature { get; init; }
        public required string Title { get; init; }
        public required string Theme { get; init; }
        public required string Accent { get; init; }
        public string? CdnOrigin { get; init; }
        public byte[]? Logo { get; init; }

        /// <summary>App-shell URLs the page needs, in the order they appear.</summary>
        public required List<string> ShellUrls { get; init; }

        /// <summary>Shell URL → on-disk file (null when it cannot be resolved, e.g. on a CDN origin).</summary>
        public required List<(string Url, string? SourcePath)> ModuleFiles { get; init; }
    }
}
