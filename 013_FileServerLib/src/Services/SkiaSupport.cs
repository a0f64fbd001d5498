namespace FileServerLib.Services;

/// <summary>
/// Determines, once per server run, whether the native SkiaSharp library can be loaded on this
/// machine.
///
/// Thumbnails and raster page rendering use SkiaSharp, which needs a platform-specific native
/// library (libSkiaSharp.so on Linux, libSkiaSharp.dylib on macOS, libSkiaSharp.dll on Windows).
/// Some installations do not carry the library for the running platform, or carry a mismatched one.
/// Any failure while probing is returned as a reason rather than rethrown, so the caller can log it
/// once at startup instead of leaking a native library error on request paths.
/// </summary>
internal static class SkiaSupport
{
    /// <summary>
    /// Lazy runs Probe at most once even under concurrent first access. The result is cached,
    /// including a failure, so the probe is never retried in this run.
    /// </summary>
    private static readonly Lazy<(bool Usable, string? Problem)> State = new(Probe);

    /// <summary>Whether the native library resolved and its build matches this SkiaSharp.</summary>
    public static bool IsUsable => State.Value.Usable;

    /// <summary>Human-readable cause, or null when the library resolved.</summary>
    public static string? Problem => State.Value.Problem;

    private static (bool Usable, string? Problem) Probe()
    {
        try
        {
            // With throwIfIncompatible false, a version mismatch returns false. A library that cannot be
            // loaded at all surfaces as an exception, handled below.
            return SkiaSharp.SkiaSharpVersion.CheckNativeLibraryCompatible(throwIfIncompatible: false)
                ? (true, null)
                : (false, "the native libSkiaSharp library that was loaded does not match this version of SkiaSharp " +
                          "(the loaded library reports an unexpected version)");
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept, which keeps the startup reason to one short
            // line.
            return (false, $"the native libSkiaSharp library could not be loaded ({ex.GetType().Name})");
        }
    }
}
