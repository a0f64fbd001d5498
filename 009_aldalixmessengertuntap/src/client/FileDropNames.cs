namespace aldalix.messenger.tuntap.client;

/// <summary>
/// File names as the sender offers them and as the receiver saves them: never a path, never a
/// name that another system reads as something else, never over an existing file.
/// </summary>
public static class FileDropNames
{
    static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
    static readonly string[] Reserved = ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9", "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"];
    const int MaxLength = 200;

    /// <summary>The last path segment with control and reserved characters dropped; empty when nothing usable is left.</summary>
    public static string Sanitize(string name)
    {
        if( string.IsNullOrEmpty(name) )
            return string.Empty;
        // Only the last segment counts, whichever separator the sender's system uses.
        string last = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        string clean = new(last.Where(c => !char.IsControl(c) && Array.IndexOf(Invalid, c) < 0).ToArray());
        clean = clean.Trim().TrimEnd('.').TrimStart('.');
        if( clean.Length > MaxLength )
        {
            string extension = Path.GetExtension(clean);
            clean = extension.Length < 20 ? clean[..(MaxLength - extension.Length)] + extension : clean[..MaxLength];
        }
        string stem = Path.GetFileNameWithoutExtension(clean);
        if( Reserved.Contains(stem, StringComparer.OrdinalIgnoreCase) )
            clean = "_" + clean;
        return clean;
    }

    /// <summary>A full path in <paramref name="directory"/> that does not exist yet: the name itself, else "name (2).ext", "name (3).ext"…</summary>
    public static string Unique(string directory, string name)
    {
        string candidate = Path.Combine(directory, name);
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        for( int i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++ )
            candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
        return candidate;
    }
}
