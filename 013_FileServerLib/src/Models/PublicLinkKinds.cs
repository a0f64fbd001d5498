using System;

namespace FileServerLib.Models;

/// <summary>
/// Mode a public link grants when accessed without a username / password.
/// The well-known values are centralised here so callers
/// can pattern-match without magic strings.
/// </summary>
public static class PublicLinkKinds
{
    /// <summary>Download link.</summary>
    public const string Download = "download";

    /// <summary>Upload link.</summary>
    public const string Upload = "upload";

    /// <summary>View-only link.</summary>
    public const string View = "view";

    /// <summary>Normalise a caller-supplied value into one of the known kinds; blank input yields <see cref="Download"/>, an unknown value yields null.</summary>
    public static string? Parse(string? raw)
    {
        // Null, empty or whitespace-only input falls back to a download link instead of being
        // rejected.
        if (string.IsNullOrWhiteSpace(raw)) return Download;
        // Trimming and lower-casing let " View-Only " map to View, while unrecognised text returns
        // null so callers can reject it.
        return raw.Trim().ToLowerInvariant() switch
        {
            Download => Download,
            Upload => Upload,
            View => View,
            "view-only" or "viewonly" or "view_only" => View,
            _ => null
        };
    }

    /// <summary>True when the supplied value is one of the three known kinds.</summary>
    public static bool IsKnown(string? kind)
        => kind == Download || kind == Upload || kind == View;
}
