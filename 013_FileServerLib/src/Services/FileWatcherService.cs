using FileServerLib.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace FileServerLib.Services;

public class FileWatcherService : IDisposable
{
    private const string UploadTempFilePrefix = ".fsupload_";

    private readonly StorageRouter _router;
    private readonly FileSystemService _fileSystem;
    private readonly RealtimeService _realtime;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _watcherLock = new();

    /// <summary>Fires with forward-slash relative path when a file or directory changes (for cache invalidation).</summary>
    public event Action<string>? LocalFileChanged;

    /// <summary>Every change with its kind, for the ransomware guard.</summary>
    public event Action<FileChangeInfo>? FileChanged;

    /// <summary>A watcher's buffer overflowed: notifications were lost and a full reconcile is due.</summary>
    public event Action? Overflowed;

    /// <summary>Where watcher problems are reported; the console when unset.</summary>
    public Action<string>? Log { get; set; }

    private int _failedWatchers;
    private long _overflowCount;
    private DateTime? _lastOverflowUtc;

    public FileWatcherService(StorageRouter router, FileSystemService fileSystem, RealtimeService realtime)
    {
        _router = router;
        _fileSystem = fileSystem;
        _realtime = realtime;

        // Watch every configured root (main + additional spans).
        foreach (var root in router.AllRoots)
            AddWatcher(root);

        // Span roots added or removed after construction get their watchers started or stopped
        // here.
        router.SpanRootAdded += path => AddWatcher(path);
        router.SpanRootRemoved += path => RemoveWatcher(path);
    }

    private void AddWatcher(string path)
    {
        if (!Directory.Exists(path)) return;

        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                             | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Error += OnWatcherError;

            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // Live change notifications are an interactive convenience — on some
            // platforms the watcher can be unsupported. Disable it for this span
            // rather than crashing the host; cache invalidation + sync both degrade gracefully.
            Report($"[FileWatcher] Live change notifications disabled for '{path}': {ex.Message}");
            Interlocked.Increment(ref _failedWatchers);
            watcher?.Dispose();
            return;
        }

        // Only watchers that started successfully are tracked. A path whose watcher failed is not
        // in the list, so RemoveWatcher returns without doing anything.
        lock (_watcherLock)
            _watchers.Add(watcher);
    }

    private void OnWatcherError(object sender, System.IO.ErrorEventArgs e)
    {
        if (sender is FileSystemWatcher watcher)
            Report($"[FileWatcher] '{watcher.Path}': {e.GetException()?.Message}");
        // An overflow means events were dropped; whoever keeps derived state must reconcile.
        if (e.GetException() is InternalBufferOverflowException)
        {
            Interlocked.Increment(ref _overflowCount);
            _lastOverflowUtc = DateTime.UtcNow;
            try { Overflowed?.Invoke(); } catch { }
        }
    }

    private void Report(string message)
    {
        if (Log != null) Log(message);
        else Console.Error.WriteLine(message);
    }

    public sealed record WatcherStatus(int Active, int Failed, long OverflowCount, DateTime? LastOverflowUtc);

    public WatcherStatus GetStatus()
    {
        int active;
        lock (_watcherLock) active = _watchers.Count;
        return new WatcherStatus(active, Volatile.Read(ref _failedWatchers), Interlocked.Read(ref _overflowCount), _lastOverflowUtc);
    }

    private void RemoveWatcher(string path)
    {
        lock (_watcherLock)
        {
            // The path match ignores case, and only the first matching watcher is removed.
            var watcher = _watchers.FirstOrDefault(w => w.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (watcher is null) return;
            _watchers.Remove(watcher);
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }

    /// <summary>
    /// The lowercased ChangeType yields "created", "changed" or "deleted", which is what the checks
    /// in BroadcastEventAsync compare against.
    /// </summary>
    private async void OnChanged(object sender, FileSystemEventArgs e)
    {
        await BroadcastEventAsync(e.ChangeType.ToString().ToLowerInvariant(), e.FullPath, null);
    }

    private async void OnRenamed(object sender, RenamedEventArgs e)
    {
        await BroadcastEventAsync("renamed", e.FullPath, e.OldFullPath);
    }

    private async Task BroadcastEventAsync(string change, string fullPath, string? oldFullPath)
    {
        try
        {
            // An upload ends by renaming its temp file onto the final name: that rename is the
            // final file's creation. Every other event with the upload temp prefix is skipped.
            if (change == "renamed" && ShouldIgnoreWatcherPath(oldFullPath) && !ShouldIgnoreWatcherPath(fullPath))
                (change, oldFullPath) = ("created", null);
            if (ShouldIgnoreWatcherPath(fullPath) ||
                (!string.IsNullOrWhiteSpace(oldFullPath) && ShouldIgnoreWatcherPath(oldFullPath)))
                return;

            var isDirectory = Directory.Exists(fullPath);
            // Created and changed events for a path that no longer exists are dropped. Deleted and
            // renamed events always pass, because a deleted path never exists and is reported with
            // isDirectory false.
            if (!isDirectory && !File.Exists(fullPath) && change != "deleted" && change != "renamed")
                return;

            var relative = _fileSystem.GetRelativePath(fullPath);
            var oldRelative = string.IsNullOrWhiteSpace(oldFullPath)
                ? null
                : _fileSystem.GetRelativePath(oldFullPath);

            // Each client is shown only the paths it may see.
            await _realtime.BroadcastFsEventAsync(change, relative, oldRelative, isDirectory);

            if (!string.IsNullOrWhiteSpace(relative) && !isDirectory)
            {
                var kind = change switch
                {
                    "created" => FileChangeKind.Written,
                    "deleted" => FileChangeKind.Deleted,
                    "renamed" => FileChangeKind.Renamed,
                    _ => FileChangeKind.Changed
                };
                try { FileChanged?.Invoke(new FileChangeInfo { Kind = kind, RelativePath = relative, OldRelativePath = oldRelative }); }
                catch { }
            }

            // Notify cache layer about the changed path.
            if (!string.IsNullOrWhiteSpace(relative))
                LocalFileChanged?.Invoke(relative);
        }
        catch
        {
            // Ignore watcher broadcast failures; sync remains available as fallback.
        }
    }

    private static bool ShouldIgnoreWatcherPath(string fullPath)
    {
        // A null or blank path counts as ignored, so nothing is broadcast for it.
        if (string.IsNullOrWhiteSpace(fullPath)) return true;

        var fileName = Path.GetFileName(fullPath);
        if (fileName.StartsWith(UploadTempFilePrefix, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    public void Dispose()
    {
        lock (_watcherLock)
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
        }
    }
}
