using System.Net;

namespace FileServerLib.Handlers.Immich;

/// <summary>
/// Capability snapshot derived from the Immich schema version a client advertises.
/// Which fields are shaped differently on which server generation.
/// </summary>
public readonly struct ImmichClientCapabilities
{
    public static readonly ImmichClientCapabilities Unknown = new(null, null, null);

    public int? Major { get; }
    public int? Minor { get; }
    public int? Patch { get; }

    private ImmichClientCapabilities(int? major, int? minor, int? patch)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>
    /// Clients on major version 3 or later get durations as milliseconds.
    /// Default to the legacy format for unknown versions.
    /// </summary>
    public bool DurationAsMilliseconds => Major is >= 3;

    /// <summary>
    /// Responses differ by duration format, so this tag keeps cached copies of the two formats
    /// apart.
    /// </summary>
    public string CacheVariantTag => DurationAsMilliseconds ? "durMs" : "durStr";

    /// <summary>
    /// Parses "2.8.1", "3.0.0", "v2.8.1", "2.8.1-beta.2" into a capability snapshot.
    /// Returns <see cref="Unknown"/> for anything unparseable.
    /// </summary>
    public static ImmichClientCapabilities Resolve(string? appVersion)
    {
        if (string.IsNullOrWhiteSpace(appVersion)) return Unknown;
        // Only a leading 'v' or 'V' is removed; "v2.8.1-beta.2" becomes "2.8.1" after the suffix
        // cut below.
        var v = appVersion.TrimStart('v', 'V');
        var dash = v.IndexOfAny(['-', '+']);
        if (dash >= 0) v = v[..dash];
        var parts = v.Split('.');
        // Parts that fail to parse become null, so "3.x" gives major 3 with minor and patch
        // unknown.
        int? major = parts.Length > 0 && int.TryParse(parts[0], out var a) ? a : null;
        int? minor = parts.Length > 1 && int.TryParse(parts[1], out var b) ? b : null;
        int? patch = parts.Length > 2 && int.TryParse(parts[2], out var c) ? c : null;
        // Without a major version the result is Unknown, even if later parts parse.
        return major is null ? Unknown : new ImmichClientCapabilities(major, minor, patch);
    }

    public static ImmichClientCapabilities ResolveFromRequest(HttpListenerRequest request)
    {
        var (_, _, appVersion) = ImmichHandlerBase.ParseSessionClientInfo(request);
        return Resolve(appVersion);
    }
}
