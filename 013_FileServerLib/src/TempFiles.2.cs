using System.Collections.Concurrent;

namespace FileServerLib;

/// <summary>
/// Tracks temp files created during a process run so they can be deleted on exit,
/// and removes leftovers on the next startup if the process is killed before cleanup
/// (SIGKILL, OOM, power loss).
/// </summary>
internal static class TempFiles
{
    // Paths registered during this run.
    private static readonly ConcurrentBag<string> _active = new();

    // Prefixes used in /tmp for files our decoders create.
    private static readonly string[] _prefixes =
    [
        "thumbdec_",      // DecodeToTempAsync (via CodecDecoders.DecodeToTempAsync)
        "transcode_",     // DecodeToTempAsync transcode path
        "ffthumb_",       // GenerateVideoThumbnailAsync
        "ffthumbjpg_",    // GenerateVideoThumbnailAsync jpg stage
        "fsbackup_",      // db-admin backup
        "fsmultipart_",   // multipart part staging
        "immichmp_",      // Immich multipart
        "thumb_",         // Image sharpen staging, video thumbnail
        "thumbbuf_",      // In-place buffer sharpen
        "thumbjpeg_ef_",  // EXIF JPEG extraction temp
        "ffmpeg_in_",     // FFmpeg input staging
    ];

    private static int _exitHandlerRegistered = 0;

    /// <summary>Track a temp file path so it is deleted on clean exit.</summary>
    public static void Register(string path)
    {
        // The bag keeps duplicates and paths are never removed, even after Release, so CleanupAll
        // may delete a path that is already gone. File.Delete treats a missing file as no error.
        _active.Add(path);
        // CompareExchange lets only the first Register call in the process hook ProcessExit, even
        // when calls race, so CleanupAll runs once on exit.
        if (Interlocked.CompareExchange(ref _exitHandlerRegistered, 1, 0) == 0)
            AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupAll();
    }

    /// <summary>Delete a file, ignoring any failure.</summary>
    public static void Release(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>Delete all registered paths (idempotent).</summary>
    public static void CleanupAll()
    {
        // Enumerating a ConcurrentBag walks a snapshot, so Register calls during cleanup cannot
        // break the loop.
        foreach (var p in _active)
            try { File.Delete(p); } catch { }
    }

    // ── Startup orphan cleanup ──

    /// <summary>
    /// Scans %TEMP% for files with our known prefixes
    /// and deletes any older than <paramref name="olderThan"/> (default 2 h).
    /// Safe to call only at startup before any temp files are created this session.
    /// </summary>
    public static void CleanOrphanedOnStartup(TimeSpan? olderThan = null)
    {
        // With the default at 14:00 UTC, the cutoff is 12:00. Files last written before then are
        // deleted and newer ones are kept.
        var cutoff = DateTime.UtcNow - (olderThan ?? TimeSpan.FromHours(2));
        var tmpDir = Path.GetTempPath();

        // If enumeration fails, the outer catch skips all remaining prefixes, not just the current
        // one.
        try
        {
            foreach (var prefix in _prefixes)
            {
                foreach (var file in Directory.EnumerateFiles(tmpDir, prefix + "*"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { /* file in use or permission issue — skip */ }
                }
            }
        }
        catch { /* temp dir read failure — non-fatal */ }
    }
}
