using System.Collections.Concurrent;
using SNIAndYarp.Helpers;

namespace SNIAndYarp.WAF;

/// <summary>
/// Loads and caches WAF HTML view templates.
/// </summary>
public static class WafViewLoader
{
    /// <summary>
    /// Keys include the ".html" suffix and ignore case. Entries stay until Reload.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until Initialize runs. Load then falls back to the base-directory path.
    /// </summary>
    private static string? _viewsDirectory;

    /// <summary>
    /// Initialize the view loader with the base directory.
    /// </summary>
    public static void Initialize(string? viewsDirectory = null)
    {
        _viewsDirectory = viewsDirectory ?? Path.Combine(AppContext.BaseDirectory, "WAF", "Views");
        
        if (!Directory.Exists(_viewsDirectory))
        {
            // Try alternative location
            var altPath = Path.Combine(Directory.GetCurrentDirectory(), "WAF", "Views");
            if (Directory.Exists(altPath))
            {
                _viewsDirectory = altPath;
            }
            else
            {
                // The missing path is kept. Load still tries the current-directory location for
                // each file.
                AppLogger.LogDebug($"[WAF] Views directory not found: {_viewsDirectory}");
            }
        }
        
        AppLogger.LogDebug($"[WAF] View loader initialized: {_viewsDirectory}");
    }

    /// <summary>
    /// Reload all cached views.
    /// </summary>
    public static void Reload()
    {
        _cache.Clear();
        AppLogger.LogDebug("[WAF] View cache cleared");
    }

    /// <summary>
    /// Load a view from cache or disk.
    /// </summary>
    /// <param name="viewName">View name without extension (e.g., "challenge-form")</param>
    /// <returns>View content or null if not found</returns>
    public static string? Load(string viewName)
    {
        if (string.IsNullOrEmpty(viewName))
            return null;

        // Normalize view name
        if (!viewName.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            viewName += ".html";

        // Check cache first
        if (_cache.TryGetValue(viewName, out var cached))
            return cached;

        // Load from disk
        var filePath = Path.Combine(_viewsDirectory ?? Path.Combine(AppContext.BaseDirectory, "WAF", "Views"), viewName);
        
        // Only successful reads are cached. A missing view is looked up on disk on every call.
        if (!File.Exists(filePath))
        {
            // Try alternative location
            var altPath = Path.Combine(Directory.GetCurrentDirectory(), "WAF", "Views", viewName);
            if (File.Exists(altPath))
            {
                filePath = altPath;
            }
            else
            {
                return null;
            }
        }

        try
        {
            var content = File.ReadAllText(filePath);
            // If another thread cached the view first, that entry is kept, and this call returns
            // its own read.
            _cache.TryAdd(viewName, content);
            return content;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, $"[WAF] Failed to load view {viewName}");
            return null;
        }
    }

    /// <summary>
    /// Load a view and apply replacements.
    /// </summary>
    public static string? Render(string viewName, Dictionary<string, string> replacements)
    {
        var content = Load(viewName);
        if (content == null)
            return null;

        return ApplyReplacements(content, replacements);
    }

    /// <summary>
    /// Apply string replacements to a view template.
    /// Format: {{key}}
    /// </summary>
    public static string ApplyReplacements(string template, Dictionary<string, string> replacements)
    {
        // A null or empty template is returned as is.
        if (string.IsNullOrEmpty(template) || replacements == null || replacements.Count == 0)
            return template;

        foreach (var (key, value) in replacements)
        {
            // The escaped braces produce "{{key}}"; for example, key "title" becomes "{{title}}".
            // Matching is ordinal and case-sensitive. Replacements run in dictionary order, so a
            // "{{key}}" inside an inserted value can be replaced by a later entry.
            template = template.Replace($"{{{{{key}}}}}", value ?? string.Empty);
        }

        return template;
    }

    /// <summary>
    /// Process conditional blocks in templates.
    /// Format: {{#IF key}}content{{/IF key}}
    /// </summary>
    public static string ProcessConditionals(string template, Dictionary<string, bool> conditions)
    {
        if (string.IsNullOrEmpty(template) || conditions == null || conditions.Count == 0)
            return template;

        foreach (var (key, value) in conditions)
        {
            // Marker case is ignored when searching, but the key text must match exactly apart
            // from case.
            var startMarker = $"{{{{#IF {key}}}}}";
            var endMarker = $"{{{{/IF {key}}}}}";
            
            while (true)
            {
                var start = template.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
                if (start < 0) break;
                
                // The end is searched from the start marker onward, so blocks cannot nest for the
                // same key. A start with no end stops processing of that key.
                var end = template.IndexOf(endMarker, start, StringComparison.OrdinalIgnoreCase);
                if (end < 0) break;

                if (value)
                {
                    // Keep content, remove markers
                    var content = template.Substring(start + startMarker.Length, end - start - startMarker.Length);
                    // Both branches remove the start marker, so the loop always advances. Each
                    // search restarts from the beginning of the rewritten template.
                    template = template.Substring(0, start) + content + template.Substring(end + endMarker.Length);
                }
                else
                {
                    // Remove entire block
                    template = template.Substring(0, start) + template.Substring(end + endMarker.Length);
                }
            }
        }

        return template;
    }

    /// <summary>
    /// Load and fully render a view with all processing.
    /// </summary>
    public static string? RenderFull(string viewName, Dictionary<string, string> replacements, Dictionary<string, bool> conditions)
    {
        var content = Load(viewName);
        if (content == null)
            return null;

        // Conditionals run before replacements, so any markers that appear inside replacement
        // values are left unprocessed.
        content = ProcessConditionals(content, conditions);
        content = ApplyReplacements(content, replacements);
        return content;
    }

    /// <summary>
    /// Get cached view count (for diagnostics).
    /// </summary>
    public static int CachedViewCount => _cache.Count;
}
