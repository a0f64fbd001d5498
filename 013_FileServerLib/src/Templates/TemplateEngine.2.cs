using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FileServerLib.Templates
{
    /// <summary>
    /// Template Engine - Loads and processes templates from embedded resources or files
    /// </summary>
    public class TemplateEngine
    {
        private static readonly Dictionary<string, string?> _cache = new();
        private static readonly object _lock = new();

        /// <summary>
        /// Locates a template file under any script/app root directory.
        /// Uses AppDomain.CurrentDomain.BaseDirectory and walks up the directory tree.
        /// Returns true if a valid file path was found.
        /// </summary>
        public static bool TryResolveTemplateFilePath(string relativePath, out string filePath)
        {
            try
            {
                var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                string? fallbackPath = null;

                if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
                {
                    filePath = string.Empty;
                    return false;
                }

                while (current != null)
                {
                    var templatesRoot = Path.Combine(current.FullName, "Templates");
                    // GetFullPath collapses ".." before the prefix check. Appending the separator
                    // keeps a sibling such as "Templates2", or "Templates" itself, from passing.
                    // The comparison is ordinal, so a path differing only in case is skipped.
                    var candidatePath = Path.GetFullPath(Path.Combine(templatesRoot, relativePath));

                    // Ensure the final resolved path is still within Templates.
                    if (!candidatePath.StartsWith(templatesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        current = current.Parent;
                        continue;
                    }

                    if (File.Exists(candidatePath))
                    {
                        // Prefer canonical source templates over build-output copies.
                        if (!IsBuildOutputTemplatePath(candidatePath))
                        {
                            filePath = candidatePath;
                            return true;
                        }

                        // A copy under bin or obj is kept only as a fallback. The walk continues
                        // upward in search of a source copy, and if none exists the nearest build
                        // copy is returned.
                        fallbackPath ??= candidatePath;
                    }

                    current = current.Parent;
                }

                if (!string.IsNullOrWhiteSpace(fallbackPath))
                {
                    filePath = fallbackPath;
                    return true;
                }
            }
            catch
            {
                // Ignore errors and return false
            }

            filePath = string.Empty;
            return false;
        }

        /// <summary>
        /// Loads a template file from embedded resources or file system
        /// </summary>
        public static string LoadTemplate(string templateName)
        {
            // The whole load, including file reads, runs under the lock, so concurrent callers
            // wait for each other even on cache misses.
            lock (_lock)
            {
                // Check cache first (only for HTML templates)
                var isHtmlTemplate = templateName.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
                if (isHtmlTemplate && _cache.TryGetValue(templateName, out var cached))
                {
                    return cached!;
                }

                // For JavaScript files, always load fresh (no caching)
                string? content;
                // Non-HTML templates such as app.js come only from disk and are read on every
                // call, so edits show without clearing the cache.
                if (!isHtmlTemplate)
                {
                    content = LoadFromFile(templateName);
                }
                else
                {
                    // Try embedded resource first (production), then file system (development)
                    content = LoadFromEmbeddedResource(templateName)
                            ?? LoadFromFile(templateName);
                }

                if (content == null)
                {
                    // Callers in HtmlTemplate catch this and fall back to built-in pages.
                    throw new FileNotFoundException($"Template '{templateName}' not found");
                }

                // Only cache HTML templates
                if (isHtmlTemplate)
                {
                    // Only non-null content is stored, which is why the cached value can be
                    // returned with "!". Entries stay until ClearCache.
                    _cache[templateName] = content;
                }

                return content;
            }
        }

        /// <summary>
        /// Renders a template with variable substitution
        /// </summary>
        public static string Render(string template, Dictionary<string, string> variables)
        {
            var result = template;
            
            foreach (var kvp in variables)
            {
                // Builds the placeholder "{{KEY}}", for example "{{TITLE}}". Placeholders with no
                // matching key are left in place. A value containing another placeholder may be
                // replaced by a later key, depending on enumeration order.
                result = result.Replace($"{{{{{kvp.Key}}}}}", kvp.Value);
            }

            return result;
        }

        /// <summary>
        /// Loads a template and renders with variables
        /// </summary>
        public static string LoadAndRender(string templateName, Dictionary<string, string> variables)
        {
            var template = LoadTemplate(templateName);
            return Render(template, variables);
        }

        /// <summary>
        /// Clears the template cache (useful for development/hot reload)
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
                // Resource names take the form "FileServerLib.Templates.<name>". A missing
                // resource yields null so the file system is tried next.
                var resourceName = $"FileServerLib.Templates.{templateName}";
                
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;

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
                if (TryResolveTemplateFilePath(templateName, out var filePath))
                {
                    return File.ReadAllText(filePath);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsBuildOutputTemplatePath(string path)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var segments = path.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A "bin" or "obj" segment anywhere in the path counts, including ancestor directories
            // above the project.
            return segments.Any(s => s.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                                      s.Equals("obj", StringComparison.OrdinalIgnoreCase));
        }
    }
}
