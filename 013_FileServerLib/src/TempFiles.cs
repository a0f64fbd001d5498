using System.Collections.Concurrent;

namespace FileServerLib;

/// <summary>
/// Leak-free temp-file lifecycle.
///
/// Background: transcoding and thumbnail generation stage binary data through
/// temp files. An unhandled exception, thread abort, or process restart could
/// leak them. Over long uptime that slowly fills the system temp directory
/// (which for a file server is often C:\ on a different volume than the app).
///
/// Strategy: delete-on-success at the normal site, registered cleanup for the
/// crash paths, and a startup sweep for anything that survived a process kill
/// (SIGKILL / OOM / power loss can't run any of this).
/// </summary>
internal static class TempFiles
{
    /// <summary>
    /// Concurrent because Register may run on many threads at once. Entries are never removed, so
    /// the bag grows by one per registered path.
    /// </summary>
    private static readonly ConcurrentBag<string> _active = new();
    private static int _exitHandlerRegistered;

    // Prefixes FileServer owns in the temp directory.
    private static readonly string[] _prefixes =
    {
        "thumbdec_", "transcode_", "ffthumb_", "ffthumbjpg_",
        "fsbackup_", "fsmultipart_", "immichmp_", "thumb_",
        "thumbbuf_", "thumbjpeg_ef_", "ffmpeg_in_"
    };

    /// <summary>Track a temp file so it's removed on graceful shutdown.</summary>
    public static void Register(string path)
    {
        _active.Add(path);
        // Only the first caller swaps the flag from 0 to 1, so the ProcessExit handler is attached
        // once however many files are registered.
        if (Interlocked.CompareExchange(ref _exitHandlerRegistered, 1, 0) == 0)
            AppDomain.CurrentDomain.ProcessExit += (_, _) => CleanupAll();
    }

    /// <summary>Normal-completion release: delete now.</summary>
    public static void Release(string path)
    {
        try { File.Delete(path); } catch { }
        // ConcurrentBag has no remove; stale entries are harmless because
        // CleanupAll's File.Delete on a missing file is a no-op.
    }

    /// <summary>Delete every tracked temp file (shutdown path).</summary>
    public static void CleanupAll()
    {
        // One failed delete must not stop the rest, so each delete has its own catch.
        foreach (var path in _active)
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Startup sweep: reclaim temp files left by a hard process kill. Only
    /// touches FileServer's own prefixes and anything older than the grace
    /// window, so files a currently-running sibling is working on are safe.
    /// </summary>
    public static void CleanOrphanedOnStartup(TimeSpan? olderThan = null)
    {
        // The default grace window is two hours: at 12:00 UTC, matching files last written before
        // 10:00 UTC are deleted.
        var cutoff = DateTime.UtcNow - (olderThan ?? TimeSpan.FromHours(2));
        var tempDir = Path.GetTempPath();
        try
        {
            foreach (var prefix in _prefixes)
            {
                // Each prefix is searched on its own, and only names that begin with it match.
                foreach (var file in Directory.EnumerateFiles(tempDir, prefix + "*"))
                {
                    try
                    {
                        // The comparison is strict, so a file written exactly at the cutoff is
                        // kept.
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { /* locked/vanished — skip */ }
                }
            }
        }
        catch { /* best-effort */ }
    }
}
