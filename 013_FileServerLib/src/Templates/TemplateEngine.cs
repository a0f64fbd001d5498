/*
 * Loads template text by name and replaces `{{KEY}}` placeholders with the given values. Names
 * ending in `.html` are looked up first among the assembly's embedded resources and then on disk,
 * and are cached under a lock until ClearCache. All other names are read from disk on every call.
 * The disk lookup walks up from the base directory through each ancestor's `Templates` folder, and
 * it prefers a match outside `bin` or `obj` folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FileServerLib.Templates;

public class TemplateEngine
{
    /// <summary>
    /// Resolves <paramref name="relativePath"/> under an ancestor's <c>Templates</c> folder,
    /// walking upward from the process base directory and preferring paths without
    /// <c>bin/</c> or <c>obj/</c> segments, so a stale copy in the build output
    /// cannot shadow the repository's root-level <c>Templates/</c> (e.g. <c>index.html</c>).
    /// </summary>
    public static bool TryResolveTemplateFilePath(string relativePath, out string filePath)
    {
        // Any exception during the walk ends in the false result at the bottom.
        try
        {
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string? firstMatch = null;
            if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            {
                filePath = string.Empty;
                return false;
            }
            while (currentDir != null)
            {
                var templatesDir = Path.Combine(currentDir.FullName, "Templates");
                // GetFullPath resolves `..`, so a name such as `../x` lands outside this
                // `Templates` folder and fails the prefix check below. That ancestor is then
                // skipped.
                var candidate = Path.GetFullPath(Path.Combine(templatesDir, relativePath));
                var boundary = Path.DirectorySeparatorChar;
                // The prefix includes the separator, so a sibling folder such as `TemplatesOld`
                // cannot pass as `Templates`.
                if (!candidate.StartsWith($"{templatesDir}{boundary}", StringComparison.Ordinal))
                {
                    currentDir = currentDir.Parent;
                    continue;
                }
                if (File.Exists(candidate))
                {
                    if (!IsBuildOutputTemplatePath(candidate))
                    {
                        filePath = candidate;
                        return true;
                    }

                    // A build-output match is remembered while the search keeps climbing. Only the
                    // nearest one is kept, and it is returned if no non-build match turns up.
                    firstMatch ??= candidate;
                }
                currentDir = currentDir.Parent;
            }
            if (!string.IsNullOrWhiteSpace(firstMatch))
            {
                filePath = firstMatch;
                return true;
            }
        }
        catch
        {
        }
        filePath = string.Empty;
        return false;
    }

    // Embedded templates take precedence for .html files (files in /Templates used for development)
    private static readonly Dictionary<string, string> _cache = new();
    private static readonly object _lock = new();

    public static string LoadTemplate(string templateName)
    {
        lock (_lock)
        {
            // Only `.html` names are cached, so edits to other templates are picked up on the next
            // call without ClearCache.
            var isCacheable = templateName.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
            if (isCacheable && _cache.TryGetValue(templateName, out var cached))
            {
                return cached;
            }

            // Load from embedded resource (highest priority)
            var template = isCacheable
                ? LoadFromEmbeddedResource(templateName) ?? LoadFromFile(templateName)
                : LoadFromFile(templateName);

            // A template found in neither place raises an exception instead of returning null, and
            // the page builders rely on that for their fallbacks.
            if (template is null)
                throw new FileNotFoundException($"Template '{templateName}' not found");

            if (isCacheable)
            {
                _cache[templateName] = template;
            }

            return template;
        }
    }

    public static string Render(string template, Dictionary<string, string> variables)
    {
        var result = template;

        foreach (var kvp in variables)
        {
            // Five braces on each side produce the literal `{{KEY}}`, so the key TITLE replaces
            // every `{{TITLE}}` occurrence. Keys are applied one after another, so a value that
            // itself contains another key's placeholder can be rewritten by a later key.
            // Placeholders with no matching key are left as they are.
            result = result.Replace($"{{{{{kvp.Key}}}}}", kvp.Value);
        }

        return result;
    }

    public static string LoadAndRender(string templateName, Dictionary<string, string> variables)
    {
        var template = LoadTemplate(templateName);
        return Render(template, variables);
    }

    /// <summary>
    /// The next `.html` load after this call rereads the embedded resource or file.
    /// </summary>
    public static void ClearCache()
    {
        lock (_lock)
        {
            _cache.Clear();
        }
    }

    private static string? LoadFromEmbeddedResource(string templateName)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is the `FileServerLib.Templates.` prefix followed by the template
            // name as given.
            var resourceName = $"FileServerLib.Templates.{templateName}";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            // A missing resource returns null so the caller falls back to the disk lookup.
            if (stream is null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    private static string? LoadFromFile(string templateName)
    {
        try
        {
            if (TryResolveTemplateFilePath(templateName, out var templatePath))
            {
                return File.ReadAllText(templatePath);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Checks every segment of the full path, case-insensitively. For example,
    /// `/app/bin/Release/Templates/index.html` counts as build output because of its `bin` segment.
    /// </summary>
    private static bool IsBuildOutputTemplatePath(string path)
    {
        var segments = path.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return segments.Any(s =>
            s.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("obj", StringComparison.OrdinalIgnoreCase));
    }
}
