using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using FileServerLib.Http;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Full-text index over every file the storage will contain.
///
/// Changes are applied incrementally: a file the filesystem service
/// writes or deletes marks its document, and the worker re-extracts
/// exactly those. A periodic reconciliation catches changes made
/// outside the server.
/// </summary>
public class DocumentIndexService : System.IDisposable
{
    private readonly string _rootDirectory;
    private readonly FileServerConfig? _config;
    private readonly StorageRouter? _router;

    /// <summary>Every storage root the server exposes.</summary>
    private IReadOnlyList<string> Roots => _router != null
        ? (IReadOnlyList<string>)_router.AllRoots.ToList()
        : new[] { Path.GetFullPath(_rootDirectory) };
    private readonly TextIndexStore _store;

    /// <summary>Concrete extractors by extension; the first extractor listed for an extension wins.</summary>
    private readonly Dictionary<string, IDocumentTextExtractor> _extractorByExtension;

    /// <summary>
    /// Extracted text of recently read documents, so repeated searches do not
    /// read it back from the store.
    /// </summary>
    private readonly ContentCache _cache;
    private readonly Timer _maintenanceTimer;
    private readonly Ocr.OcrIndexer? _ocr;

    private const int MaxContextLength = 500;
    private const int MaxMatchesPerFileLimit = 100;
    private const int MaxTotalMatches = 5000;
    private const int MaxPageSize = 200;
    private const int MaxFilesPerSearch = 50000;
    private const int MaxSearchDepth = 64;
    private const int MaxSearchTermLength = 1000;
    private const int MaxTransientEntries = 200;
    private const int MaxQueue = 200000;
    private const int ReadyQueueLimit = 100;
    private const int StaleReindexPerSearch = 200;

    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MinReconcileInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan MaxReconcileInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan ChangeDebounce = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ChangeMaxWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HotFileBackoff = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ExtractionTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The worker that builds the index; null until started.</summary>
    private System.Threading.CancellationTokenSource? _cts;
    private System.Threading.Thread? _worker;
    private volatile bool _reconcileRequested;
    private volatile bool _rebuildRequested;
    private volatile bool _reconciledOnce;
    private volatile bool _reconciling;
    private volatile bool _queueOverflow;
    private int _disposed;
    private int _maintenanceRunning;
    private long _failedExtractions;
    private long _tooLarge;
    private long _indexedThisSession;
    private DateTime? _lastReconcileStartedUtc;

    private readonly ConcurrentDictionary<string, DocumentIndex> _transient = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _queueLock = new();
    private readonly Queue<string> _queue = new();
    private readonly HashSet<string> _queued = new(IndexScope.PathComparer);

    /// <summary>Changed paths with the tick they were first and last reported.</summary>
    private readonly ConcurrentDictionary<string, (long First, long Last)> _changes = new(IndexScope.PathComparer);
    private readonly SemaphoreSlim _wake = new(0);

    public BackgroundGovernor Governor { get; } = new BackgroundGovernor { DutyCycle = 0.5, MaxBytesPerSecond = 0 };

    public event EventHandler<string>? LogMessage;

    /// <summary>Backward-compatible overload for callers without a config (tests).</summary>
    public DocumentIndexService(string rootDirectory) : this(rootDirectory, null, null) { }

    public DocumentIndexService(string rootDirectory, FileServerConfig? config, StorageRouter? router = null)
    {
        _rootDirectory = rootDirectory;
        _config = config;
        _router = router;

        IDocumentTextExtractor[] extractors =
        {
            new TextFileExtractor(), new PdfTextExtractor(), new WordTextExtractor(),
            new ExcelTextExtractor(), new PowerPointTextExtractor(), new MarkdownExtractor(), new CodeFileExtractor()
        };
        _extractorByExtension = new Dictionary<string, IDocumentTextExtractor>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first extractor that claims an extension.
        foreach (var extractor in extractors)
            foreach (var extension in extractor.SupportedExtensions)
                _extractorByExtension.TryAdd(extension, extractor);

        _cache = new ContentCache(config?.LowMemoryMode == true ? 4_000_000 : 16_000_000, MaxContextLength);

        _store = new TextIndexStore(rootDirectory) { Log = message => LogMessage?.Invoke(this, message) };
        // If opening fails the service still runs and logs it.
        try { _store.Open(); }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"[Index] The index could not be opened ({ex.Message}); searches use the files directly.");
        }

        // Flushes and compacts the store every ten seconds.
        _maintenanceTimer = new Timer(_ => Maintain(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

        // Text from images comes from the OCR indexer, which shares the store
        // and the governor with the text indexer.
        if (config?.OcrEnabled == true)
        {
            _ocr = new Ocr.OcrIndexer(Ocr.OcrOptions.From(config), _store, rootDirectory,
                () => Roots, Governor,
                () => TextIndexIdle(),
                () => BackgroundEnabled,
                path => RequeueLater(path),
                message => LogMessage?.Invoke(this, message));
        }
    }

    private bool BackgroundEnabled => _config?.IndexBackgroundEnabled ?? true;
    /// <summary>
    /// Values below 1 become 1 MB. The default of 50 gives 52,428,800 bytes.
    /// </summary>
    private long MaxIndexedBytes => Math.Max(1, _config?.IndexMaxFileSizeMB ?? 50) * 1024L * 1024L;
    private bool OcrConfigured => _ocr?.Configured == true;

    /// <summary>True when the text indexer has nothing left to do.</summary>
    private bool TextIndexIdle()
        => _worker != null && _reconciledOnce && !_reconciling
           && QueueLength == 0 && _changes.IsEmpty;

    /// <summary>
    /// First = Last = now, so the path is handled after the 2 second debounce.
    /// </summary>
    private void RequeueLater(string relative)
    {
        var now = Environment.TickCount64;
        _changes[relative] = (now, now);
        _wake.Release();
    }

    public void Start()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_queueLock)
        {
            // Start runs only once per worker; a second call while one exists does nothing.
            if (_worker != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _worker = new Thread(() => WorkerLoop(token))
            {
                IsBackground = true,
                Name = "FileServer index",
                Priority = ThreadPriority.BelowNormal
            };
            _worker.Start();
        }
        _ocr?.Start();
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Thread? worker;
        // The fields are swapped under the lock that Start uses, so a later Start can create a
        // fresh worker. Cancellation and the join happen outside the lock.
        lock (_queueLock)
        {
            cts = _cts;
            worker = _worker;
            _cts = null;
            _worker = null;
        }
        try { cts?.Cancel(); }
        catch { /* already disposed */ }
        try { _ocr?.Stop(); }
        catch { /* shutting down anyway */ }
        // The join waits at most 3 seconds, and the method then continues regardless.
        worker?.Join(TimeSpan.FromSeconds(3));
        cts?.Dispose();
        try { _store.Flush(); }
        catch { /* the next start retries */ }
    }

    /// <summary>Called by the filesystem service when a file or directory changed.</summary>
    public void NotifyFileChanged(string relativePath)
    {
        // Changes reported while no worker runs are not tracked. The first pass after the next
        // Start finds them.
        if (_worker == null || !BackgroundEnabled || Volatile.Read(ref _disposed) != 0) return;
        var relative = PathGuard.NormalizeRelative(relativePath);
        // The root itself and paths outside the index scope are ignored.
        if (relative == null || relative == "/" || !IndexScope.IsEligiblePath(relative)) return;

        var now = Environment.TickCount64;
        // A new entry starts with First = Last = now, and a repeat report moves only Last.
        // Debounce counts from Last and the max wait counts from First. A file written every
        // second therefore never goes quiet and is handled 60 seconds after its first report.
        _changes.AddOrUpdate(relative, _ => (now, now), (_, old) => (old.First, now));
        // Past 100,000 tracked paths, the individual entries are replaced by one full pass.
        if (_changes.Count > 100_000)
        {
            // Too many changes to track one by one: a full reconciliation finds them all.
            _changes.Clear();
            _reconcileRequested = true;
        }
        _wake.Release();
    }

    public void RequestRebuild()
    {
        // Without a worker the wipe happens inline. The next Start requests the first
        // reconciliation itself.
        if (_worker == null)
        {
            _store.Wipe();
            _cache.Clear();
            _ocr?.ClearQueue();
            _reconciledOnce = false;
            return;
        }
        _rebuildRequested = true;
        _wake.Release();
    }

    private void WorkerLoop(CancellationToken ct)
    {
        try
        {
            // WaitOne returns true when cancelled during the startup delay, so the worker ends
            // without a first pass.
            if (ct.WaitHandle.WaitOne(StartupDelay)) return;
            _reconcileRequested = true;
            // This first deadline does not matter much, because the requested pass below replaces
            // it with the computed interval.
            var nextReconcile = DateTime.UtcNow + MaxReconcileInterval;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (!BackgroundEnabled)
                    {
                        _wake.Wait(TimeSpan.FromSeconds(5), ct);
                        continue;
                    }
                    // A false return ends the worker loop.
                    if (!Governor.WaitWhilePaused(ct)) break;

                    // Queued paths and pending changes refer to the wiped index, so all of them
                    // are dropped. The full pass requested below refills the queue. Clearing
                    // _reconciledOnce makes IsReady false, so searches scan the files until that
                    // pass completes.
                    if (_rebuildRequested)
                    {
                        _rebuildRequested = false;
                        _store.Wipe();
                        _cache.Clear();
                        lock (_queueLock)
                        {
                            _queue.Clear();
                            _queued.Clear();
                        }
                        _ocr?.ClearQueue();
                        _changes.Clear();
                        _reconciledOnce = false;
                        _reconcileRequested = true;
                        Log("The index is being rebuilt.");
                    }

                    // An overflow means Enqueue refused files. A full pass after the queue drains
                    // finds them again.
                    if (_reconcileRequested || DateTime.UtcNow >= nextReconcile || (_queueOverflow && QueueLength == 0))
                    {
                        // Both flags are cleared before the pass, so a request that arrives during
                        // it triggers another pass.
                        _reconcileRequested = false;
                        _queueOverflow = false;
                        var stopwatch = Stopwatch.StartNew();
                        Reconcile("/", sweep: true, recursive: true, ct);
                        // The next pass waits 200 times as long as this one took, within bounds.
                        var interval = TimeSpan.FromTicks(Math.Clamp(stopwatch.Elapsed.Ticks * 200,
                            MinReconcileInterval.Ticks, MaxReconcileInterval.Ticks));
                        nextReconcile = DateTime.UtcNow + interval;
                    }

                    var worked = ProcessChanges(ct);
                    worked |= ProcessQueue(ct);
                    // SemaphoreSlim keeps one count per Release. Several notifications make the
                    // next waits return at once until the count is used up; otherwise the loop
                    // polls every second.
                    if (!worked) _wake.Wait(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log($"Background indexing hit an error: {ex.Message}");
                    ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // stopping
        }
    }

    private int QueueLength
    {
        get { lock (_queueLock) return _queue.Count; }
    }

    /// <summary>False when the queue is full; a later reconciliation picks the file up.</summary>
    private bool Enqueue(string relative)
    {
        lock (_queueLock)
        {
            // The capacity check comes before the duplicate check.
            if (_queue.Count >= MaxQueue)
            {
                _queueOverflow = true;
                return false;
            }
            // _queued mirrors _queue so a path is queued at most once. A duplicate still reports
            // success.
            if (_queued.Add(relative)) _queue.Enqueue(relative);
            return true;
        }
    }

    /// <summary>
    /// Compare the files under a path with the index: queue what is new or
    /// changed and, when sweeping, drop records whose files are gone.
    /// </summary>
    private void Reconcile(string baseRelative, bool sweep, bool recursive, CancellationToken ct)
    {
        var roots = Roots;
        bool full = baseRelative == "/";
        // A partial pass never walks reserved paths or skipped directory names; a full pass from
        // "/" is not subject to this check.
        if (!full && (PathGuard.IsReserved(baseRelative)
            || baseRelative.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(IndexScope.IsSkippedDirectoryName)))
            return;

        if (full)
        {
            // Only full passes set _reconciling; the status and the OCR idle check read it.
            _reconciling = true;
            _lastReconcileStartedUtc = DateTime.UtcNow;
        }
        try
        {
            if (full) _ocr?.Prepare(ct);

            var seen = sweep ? new HashSet<string>(IndexScope.PathComparer) : null;
            bool overflowed = false;
            int count = 0;
            foreach (var file in IndexScope.EnumerateFiles(roots, baseRelative, recursive, MaxSearchDepth, null, ct))
            {
                // (++count & 255) == 0 is true every 256th file. WaitOne(2) sleeps 2 ms and
                // returns true if cancelled.
                if ((++count & 255) == 0)
                {
                    // Yield a little every 256 files, and honour a pause.
                    if (ct.WaitHandle.WaitOne(2) || !Governor.WaitWhilePaused(ct))
                        throw new OperationCanceledException(ct);
                }

                var extension = Path.GetExtension(file.Relative);
                if (!_extractorByExtension.ContainsKey(extension))
                {
                    // Images are reconciled by the OCR indexer. They count as seen only when it
                    // returns true, so an image record it rejects is swept from the store.
                    if (_ocr != null && _ocr.IsImageExtension(extension)
                        && _ocr.ReconcileImage(file.Relative, file.Size, file.MtimeTicks, _store.Get(file.Relative)))
                        seen?.Add(file.Relative);
                }
                else if (file.Size > MaxIndexedBytes)
                {
                    Interlocked.Increment(ref _tooLarge);
                }
                else
                {
                    seen?.Add(file.Relative);
                    var doc = _store.Get(file.Relative);
                    // The stat matches, so there is nothing to extract. An OCR record is trusted
                    // only while OCR is configured; otherwise the file is re-extracted as text.
                    if (doc != null && doc.Size == file.Size && doc.MtimeTicks == file.MtimeTicks
                        && (!doc.IsOcr || OcrConfigured))
                    {
                        _ocr?.ReconcilePdf(file.Relative, extension, doc);
                        continue;
                    }
                    // On overflow the walk stops and the sweep and completion steps below are
                    // skipped. Sweeping against an incomplete seen set would delete records of
                    // files the walk never reached.
                    if (!Enqueue(file.Relative))
                    {
                        overflowed = true;
                        break;
                    }
                }
            }

            if (sweep && seen != null && !overflowed)
            {
                // A missing root would make all of its files look deleted, so nothing is swept
                // until every root is present.
                if (roots.All(Directory.Exists))
                {
                    foreach (var doc in _store.Snapshot(baseRelative, recursive))
                        if (!seen.Contains(doc.Path)) _store.Remove(doc.Path);
                }
                else
                {
                    Log("A storage root is not available; deleted files are not removed from the index this time.");
                }
            }

            // A pass that overflowed leaves _reconciledOnce unchanged, and the _queueOverflow flag
            // starts another pass once the queue drains.
            if (full && !overflowed)
            {
                _reconciledOnce = true;
                _store.SetReconciled(DateTime.UtcNow);
                Log($"Reconciliation finished: {_store.DocumentCount} documents, {QueueLength} to (re)index.");
            }
        }
        finally
        {
            // Reset in finally, so a cancelled or failed pass does not leave the indexer marked as
            // reconciling.
            if (full) _reconciling = false;
        }
    }

    /// <summary>Handle changes that have been quiet for a moment, or waited too long.</summary>
    private bool ProcessChanges(CancellationToken ct)
    {
        if (_changes.IsEmpty) return false;
        var now = Environment.TickCount64;
        bool worked = false;
        // The loop works on a snapshot. TryRemove makes sure each entry is handled once, even if
        // it is re-reported meanwhile; handling then reads the file's current state.
        foreach (var change in _changes.ToArray())
        {
            // TickCount64 is in milliseconds and monotonic, so wall-clock changes do not affect
            // the debounce.
            bool quiet = now - change.Value.Last >= ChangeDebounce.TotalMilliseconds;
            bool overdue = now - change.Value.First >= ChangeMaxWait.TotalMilliseconds;
            if ((quiet || overdue) && _changes.TryRemove(change.Key, out _))
            {
                ct.ThrowIfCancellationRequested();
                HandleChange(change.Key, ct);
                worked = true;
            }
        }
        return worked;
    }

    private void HandleChange(string relative, CancellationToken ct)
    {
        var roots = Roots;
        // An existing file is queued, an existing directory is reconciled, and a path that is
        // neither is removed from the index.
        if (IndexScope.ResolveFile(roots, relative) != null)
        {
            var extension = Path.GetExtension(relative);
            if (_extractorByExtension.ContainsKey(extension))
            {
                Enqueue(relative);
                return;
            }
            if (_ocr != null && _ocr.IsImageExtension(extension))
                _ocr.Enqueue(relative);
            return;
        }

        if (IndexScope.ResolveDirectory(roots, relative) != null)
        {
            // A directory the index already knows is checked at its own level;
            // an unknown one is walked whole.
            bool known = _store.Snapshot(relative, true).Count > 0;
            Reconcile(relative, sweep: true, recursive: !known, ct);
            return;
        }

        // Gone: a file, or a directory with everything below it.
        _store.Remove(relative);
        // Only an extensionless gone path also removes every record beneath it.
        if (string.IsNullOrEmpty(Path.GetExtension(relative)))
            _store.RemovePrefix(relative);
    }

    /// <summary>Index up to 20 queued files, throttled by the governor.</summary>
    private bool ProcessQueue(CancellationToken ct)
    {
        // At most 20 files per call, so change handling and the reconcile check run between
        // batches.
        int processed = 0;
        while (processed < 20 && !ct.IsCancellationRequested)
        {
            string relative;
            lock (_queueLock)
            {
                // The path leaves both structures together, so a change reported while it is being
                // indexed can queue it again.
                if (_queue.Count == 0) break;
                relative = _queue.Dequeue();
                _queued.Remove(relative);
            }
            if (!Governor.WaitWhilePaused(ct)) break;

            var stopwatch = Stopwatch.StartNew();
            long bytes = 0;
            try
            {
                bytes = IndexInBackground(relative);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _failedExtractions);
                Log($"Could not index {relative}: {ex.Message}");
            }
            processed++;
            // Throttle also runs after a failure, with 0 bytes, so failures are paced too.
            Governor.Throttle(stopwatch.Elapsed, bytes, ct);
        }
        return processed > 0;
    }

    /// <summary>Index one file into the store; returns the bytes read.</summary>
    private long IndexInBackground(string relative)
    {
        var roots = Roots;
        var fullPath = IndexScope.ResolveFile(roots, relative);
        if (fullPath == null)
        {
            // The file is gone, so its record is removed and nothing was read.
            _store.Remove(relative);
            return 0;
        }
        // Ineligible and vault paths are skipped without touching any existing record.
        if (!IndexScope.IsEligiblePath(relative) || IndexScope.IsInsideVault(fullPath, roots)) return 0;

        var info = new FileInfo(fullPath);
        if (!_extractorByExtension.TryGetValue(info.Extension, out var extractor))
        {
            if (_ocr != null && _ocr.IsImageExtension(info.Extension))
                _ocr.Enqueue(relative);
            return 0;
        }
        if (info.Length > MaxIndexedBytes)
        {
            Interlocked.Increment(ref _tooLarge);
            _store.Remove(relative);
            return 0;
        }

        var doc = _store.Get(relative);
        // Size and mtime are unchanged, so nothing is read and 0 bytes are charged to the
        // governor.
        if (doc != null && doc.Size == info.Length && doc.MtimeTicks == info.LastWriteTimeUtc.Ticks
            && (!doc.IsOcr || OcrConfigured))
            return 0;

        // A file written moments ago may still be being written: look again later.
        if (DateTime.UtcNow - info.LastWriteTimeUtc < TimeSpan.FromSeconds(1.5))
        {
            // Setting First = Last = now re-checks the file after the 2 second debounce.
            _changes[relative] = (Environment.TickCount64, Environment.TickCount64);
            return 0;
        }

        // A file that keeps changing is re-extracted at most once per backoff period.
        if (doc != null && DateTime.UtcNow.Ticks - doc.IndexedAtTicks < HotFileBackoff.Ticks
            && doc.MtimeTicks != info.LastWriteTimeUtc.Ticks)
        {
            // Making the entry look quiet only after the backoff defers it by exactly two minutes.
            // With now = 1,000,000 ms, Last becomes 1,118,000, so the change is "quiet" at
            // 1,120,000; it would be "overdue" only at 1,178,000, so quiet wins.
            var due = Environment.TickCount64 - (long)ChangeDebounce.TotalMilliseconds + (long)HotFileBackoff.TotalMilliseconds;
            _changes[relative] = (due, due);
            return 0;
        }

        ExtractAndStore(relative, fullPath, info, extractor, persist: true, out _, out _);
        Interlocked.Increment(ref _indexedThisSession);
        return info.Length;
    }

    /// <summary>
    /// Extract a file's text and build its record; a failed extraction is
    /// recorded as skipped. Stored only when <paramref name="persist"/> is set.
    /// </summary>
    private IndexDoc ExtractAndStore(string relative, string fullPath, FileInfo info,
        IDocumentTextExtractor extractor, bool persist, out string? text, out Exception? failure)
    {
        text = null;
        failure = null;
        var size = info.Length;
        var mtimeTicks = info.LastWriteTimeUtc.Ticks;
        try
        {
            var extraction = extractor.ExtractTextAsync(fullPath);
            if (!extraction.Wait(ExtractionTimeout))
                throw new TimeoutException("Text extraction took too long.");
            text = extraction.Result;
        }
        catch (Exception ex)
        {
            // Unwraps the exception from Wait/Result so the logged message is the extractor's own.
            failure = ex is AggregateException { InnerException: { } inner } ? inner : ex;
            Interlocked.Increment(ref _failedExtractions);
        }

        // A failed extraction is still stored, flagged Skipped, with the file's current size and
        // mtime. The stat check then matches, so an unchanged file that fails is not re-extracted
        // on every reconciliation.
        var doc = new IndexDoc
        {
            Path = relative,
            Size = size,
            MtimeTicks = mtimeTicks,
            IndexedAtTicks = DateTime.UtcNow.Ticks,
            WordCount = text == null ? 0 : CountWords(text),
            FileType = info.Extension,
            Owner = IndexScope.PrivateOwner(relative),
            Flags = text == null ? IndexDoc.FlagSkipped : (byte)0
        };
        if (persist)
        {
            _store.Upsert(doc, text);
            // OCR is told only after the text record is stored.
            _ocr?.AfterTextIndexed(relative, info.Extension, size);
        }
        return doc;
    }

    public void Dispose()
    {
        // Exchange makes Dispose run once. The timer stops first so Maintain does not touch the
        // store during shutdown. Stop flushes before the store is disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _maintenanceTimer.Dispose();
        Stop();
        _ocr?.Dispose();
        _store.Dispose();
        _cache.Clear();
        _transient.Clear();
    }

    /// <summary>One file to search, with its index record when the index has one.</summary>
    private sealed record SearchTarget(string Path, IndexDoc? Doc, bool Recycle = false);
    private readonly record struct Loaded(IndexDoc Doc, string Content);

    /// <summary>
    /// Static, so the limit is shared by every search in the process, not by one request.
    /// </summary>
    private static readonly SemaphoreSlim _searchSemaphore =
        new(Math.Max(2, Environment.ProcessorCount), Math.Max(2, Environment.ProcessorCount));

    /// <summary>
    /// Results come off an index snapshot in bounded pages, queued files under
    /// the searched path are indexed first with a small budget, and stale
    /// documents are re-verified against their files up to a per-search
    /// budget. While the index is not ready, targets come from a plain scan
    /// of the files.
    /// </summary>
    public async Task<FullTextSearchResult> SearchAsync(
        FullTextSearchQuery query,
        Func<string, bool>? isAllowed = null)
    {
        var startTime = DateTime.UtcNow;
        var results = new List<DocumentSearchMatch>();
        int searchedCount = 0;
        int indexedCount = 0;

        try
        {
            // Query fields from the request are normalised in place before use; the returned
            // result carries the adjusted query.
            query.SearchTerm ??= string.Empty;
            // Bound the per-search work coming off the wire.
            if (query.SearchTerm.Length > MaxSearchTermLength)
                query.SearchTerm = query.SearchTerm[..MaxSearchTermLength];
            query.ContextLength = Math.Clamp(query.ContextLength, 0, MaxContextLength);
            query.MaxMatchesPerFile = Math.Clamp(query.MaxMatchesPerFile, 1, MaxMatchesPerFileLimit);
            if (query.PageSize > MaxPageSize) query.PageSize = MaxPageSize;
            if (query.Page < 1) query.Page = 1;

            var regex = BuildRegex(query);

            var includeRecycleBin = query.IncludeRecycleBin;
            var requestUser = RequestAccess.CurrentUser;
            // Only admins search the recycle bin. When there is no current user, the flag is kept
            // as asked.
            if (includeRecycleBin && requestUser != null && !requestUser.HasPermission(FilePermission.Admin))
                includeRecycleBin = false;

            // An unresolvable base path yields no targets and an empty result.
            string? baseRelative = PathGuard.NormalizeRelative(query.BasePath ?? "/");
            var targets = new List<SearchTarget>();
            if (baseRelative != null)
            {
                if (IsReady)
                {
                    searchedCount = CollectFromIndex(query, baseRelative, requestUser, isAllowed, targets);
                }
                else
                {
                    searchedCount = await CollectFromDiskAsync(query, baseRelative, isAllowed, targets);
                    // Image text exists only in the index, so it is added from there.
                    searchedCount += CollectOcrDocuments(query, baseRelative, requestUser, isAllowed, targets);
                }

                if (includeRecycleBin)
                {
                    var before = searchedCount;
                    var extra = await CollectRecycleBinAsync(query, baseRelative, targets);
                    searchedCount = before + extra;
                }
            }

            var searchGate = new object();
            bool done = false;
            // Shared across the whole search: it bounds the total number of stale
            // documents re-extracted on this request.
            int staleBudget = StaleReindexPerSearch;

            await Parallel.ForEachAsync(targets, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount)
            }, async (target, _) =>
            {
                try
                {
                    await _searchSemaphore.WaitAsync();
                    try
                    {
                        // The stop flag is read only after acquiring the semaphore, so targets
                        // waiting on it skip their work once the cap is hit.
                        if (Volatile.Read(ref done)) return;

                        var fileMatches = await SearchTargetAsync(target, query, regex,
                            () => Interlocked.Decrement(ref staleBudget) >= 0);
                        if (fileMatches.Count == 0) return;

                        lock (searchGate)
                        {
                            // The cap is checked before adding, so the total can exceed 5000 by up
                            // to one file's matches (at most 100). Targets already running finish
                            // but are not added.
                            if (results.Count >= MaxTotalMatches)
                            {
                                Volatile.Write(ref done, true);
                                return;
                            }
                            results.AddRange(fileMatches);
                            indexedCount++;
                        }
                    }
                    finally
                    {
                        _searchSemaphore.Release();
                    }
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke(this, $"Error searching in {target.Path}: {ex.Message}");
                }
            });

            // Sort the whole set before paging.
            results = ApplyFullTextSorting(results, query.SortBy, query.SortDescending);
            var totalMatches = results.Count;

            if (query.PageSize > 0)
            {
                // Pages are 1-based: page 3 with size 50 skips 100 matches. A page size of 0 or
                // less returns every match.
                results = results.Skip((query.Page - 1) * query.PageSize)
                    .Take(query.PageSize)
                    .ToList();
            }

            var searchDuration = DateTime.UtcNow - startTime;
            return new FullTextSearchResult
            {
                Matches = results,
                TotalMatches = totalMatches,
                FilesSearched = searchedCount,
                FilesWithMatches = indexedCount,
                SearchDuration = searchDuration,
                Query = query
            };
        }
        catch (Http.RequestRejectedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Search error: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// The worker is alive, the first pass is done, and little work is queued.
    /// </summary>
    private bool IsReady
        => _worker != null && BackgroundEnabled && _reconciledOnce
           && QueueLength < ReadyQueueLimit
           && _changes.Count < ReadyQueueLimit;

    /// <summary>
    /// Targets for one search, from the in-memory index: no directory
    /// enumeration in the request. Visibility is checked against the owner
    /// and the caller's access rules without touching content.
    /// </summary>
    private int CollectFromIndex(FullTextSearchQuery query, string baseRelative,
        User? requestUser, Func<string, bool>? isAllowed,
        List<SearchTarget> targets)
    {
        // Index queued files under this base path first, with a small budget,
        // and leave the rest to the worker.
        DrainQueueFor(baseRelative, 25);

        // Visibility is decided at read time so a permission that changed
        // since the record was stored is already reflected. Reachability is
        // cached per directory.
        var snapshot = _store.Snapshot(baseRelative, query.Recursive);
        var directoryCache = new Dictionary<string, bool>(IndexScope.PathComparer);
        // Owners are compared ordinally with the lowercased username. With no user, only records
        // without an owner are visible.
        var currentUser = requestUser?.Username.ToLowerInvariant();

        var visible = snapshot.Where(doc =>
        {
            if (doc.Owner != null && !string.Equals(doc.Owner, currentUser, StringComparison.Ordinal))
                return false;
            if (isAllowed == null) return true;
            var parent = IndexScope.ParentOf(doc.Path);
            if (!directoryCache.TryGetValue(parent, out var allowed))
            {
                // The access check gets the parent directory with a trailing slash, or the file
                // path for files at the root. The result is reused for every file in that
                // directory.
                allowed = isAllowed(parent == "/" ? doc.Path : parent + "/");
                directoryCache[parent] = allowed;
            }
            return allowed;
        }).ToList();

        // Counts every visible record, before trigram narrowing and before text-less records are
        // dropped. This is the files-searched figure.
        var totalVisible = visible.Count;

        // Plain searches of length three or more use the store's trigram index
        // when one exists, so only candidate documents are verified.
        IEnumerable<IndexDoc> candidates = visible;
        if (!query.UseRegex && query.SearchTerm.Length >= 3)
        {
            var narrowed = _store.Candidates(query.SearchTerm);
            // Null means the store has no trigram index, so every visible record is verified.
            if (narrowed != null)
            {
                var visibleSet = new HashSet<string>(visible.Select(d => d.Path), IndexScope.PathComparer);
                candidates = narrowed
                    .Where(d => visibleSet.Contains(d.Path))
                    .DistinctBy(d => d.Path, IndexScope.PathComparer);
            }
        }

        foreach (var doc in candidates)
        {
            if (targets.Count >= MaxFilesPerSearch) break;
            if (!doc.HasText) continue;
            // OCR text is searched only while OCR is configured.
            if (doc.IsOcr && !OcrConfigured) continue;
            if (isAllowed != null && !isAllowed(doc.Path)) continue;
            // The current record is preferred over the snapshot copy, which may be older.
            targets.Add(new SearchTarget(doc.Path, _store.Get(doc.Path) ?? doc));
        }

        return totalVisible;
    }

    /// <summary>
    /// Index up to <paramref name="max"/> queued files under the scope the
    /// caller is about to search, right now.
    /// </summary>
    private void DrainQueueFor(string baseRelative, int max)
    {
        List<string> files;
        lock (_queueLock)
        {
            // Paths are picked under the lock and indexed outside it. They stay queued, and the
            // worker later finds their stat unchanged and returns at once.
            if (_queue.Count == 0) return;
            files = new List<string>();
            foreach (var relative in _queue)
            {
                if (!IndexScope.IsUnder(relative, baseRelative)) continue;
                files.Add(relative);
                if (files.Count >= max) break;
            }
        }
        foreach (var relative in files)
        {
            try { IndexInBackground(relative); }
            catch { /* a failed extraction is marked skip; search continues */ }
        }
    }

    /// <summary>
    /// OCR documents in the search scope, for searches made before the index is ready.
    /// </summary>
    private int CollectOcrDocuments(FullTextSearchQuery query, string baseRelative, User? requestUser, Func<string, bool>? isAllowed, List<SearchTarget> targets)
    {
        if (!OcrConfigured) return 0;
        var currentUser = requestUser?.Username.ToLowerInvariant();
        var already = new HashSet<string>(targets.Select(t => t.Path), IndexScope.PathComparer);
        int extra = 0;
        foreach (var doc in _store.Snapshot(baseRelative, query.Recursive))
        {
            // Skips paths the disk scan already added.
            if (!doc.IsOcr || !doc.HasText || already.Contains(doc.Path)) continue;
            if (doc.Owner != null && !string.Equals(doc.Owner, currentUser, StringComparison.Ordinal)) continue;
            if (isAllowed != null && !isAllowed(doc.Path)) continue;
            targets.Add(new SearchTarget(doc.Path, doc));
            extra++;
        }
        return extra;
    }

    /// <summary>
    /// The index has not completed its first pass yet: targets come from a
    /// directory scan, with nothing heavier than the name. Extraction happens
    /// per target, under a budget.
    /// </summary>
    private async Task<int> CollectFromDiskAsync(FullTextSearchQuery query, string baseRelative,
        Func<string, bool>? isAllowed, List<SearchTarget> targets)
    {
        var files = await GetSearchableFilesAsync(baseRelative, query.Recursive, includeRecycleBin: false, isAllowed);
        foreach (var filePath in files)
        {
            targets.Add(new SearchTarget(filePath, null));
        }
        return files.Count;
    }

    /// <summary>
    /// Recycle bin files in the scope the caller asked about; they are
    /// extracted per search and not kept in the store.
    /// </summary>
    private async Task<int> CollectRecycleBinAsync(FullTextSearchQuery query, string baseRelative, List<SearchTarget> targets)
    {
        // The recycle bin is searched only from the root or from inside the bin itself.
        if (baseRelative != "/" && !IsRecycleBinPath(baseRelative)) return 0;
        var files = await GetSearchableFilesAsync(
            IsRecycleBinPath(baseRelative) ? baseRelative : "/.recycle",
            recursive: true, includeRecycleBin: true, isAllowed: null);
        int extra = 0;
        foreach (var filePath in files)
        {
            if (!IsRecycleBinPath(filePath)) continue;
            targets.Add(new SearchTarget(filePath, null, Recycle: true));
            extra++;
        }
        return extra;
    }

    private async Task<List<DocumentSearchMatch>> SearchTargetAsync(
        SearchTarget target, FullTextSearchQuery query, Regex regex, Func<bool> mayReindex)
    {
        var loaded = await LoadAsync(target, mayReindex);
        // Missing or whitespace-only text yields no matches.
        if (loaded == null || string.IsNullOrWhiteSpace(loaded.Value.Content))
            return new List<DocumentSearchMatch>();

        return FindMatches(target.Path, loaded.Value.Doc, loaded.Value.Content, query, regex);
    }

    /// <summary>
    /// Resolve a target to indexed content: the record is authoritative when
    /// its stat (size, mtime) still matches the file; otherwise a stale
    /// document is re-read from its file (bounded by <paramref name="mayReindex"/>)
    /// or handed to the worker. Text is read from the store through the
    /// record's own location.
    /// </summary>
    private async Task<Loaded?> LoadAsync(SearchTarget target, Func<bool> mayReindex)
    {
        await Task.CompletedTask;
        if (target.Recycle)
        {
            // Recycle bin targets never use the store; they go through the in-memory transient
            // entries.
            if (await IndexFileCoreAsync(target.Path, allowRecycleBin: true) is { } transient)
                return new Loaded(ToDoc(transient), transient.Content);
            return null;
        }

        var doc = target.Doc ?? _store.Get(target.Path);
        var roots = Roots;
        string? diskPath = IndexScope.ResolveFile(roots, target.Path);
        if (diskPath == null)
        {
            // The file is gone, so its record is removed.
            if (doc != null) _store.Remove(target.Path);
            return null;
        }

        FileInfo info;
        try { info = new FileInfo(diskPath); }
        catch (IOException) { return null; }

        var fresh = doc != null && doc.Size == info.Length
            && doc.MtimeTicks == info.LastWriteTimeUtc.Ticks
            && (!doc.IsOcr || OcrConfigured);
        if (!fresh)
        {
            // A file with no record is always extracted; only stale records draw on the shared
            // budget.
            if (doc == null || mayReindex())
            {
                var transient = await IndexFileCoreAsync(target.Path, false);
                if (transient == null) return null;
                // The stored record is preferred over the transient one because it carries flags
                // such as IsOcr.
                return new Loaded(_store.Get(target.Path) ?? ToDoc(transient), transient.Content);
            }
            // Stale and over budget: it enters the queue and a later search
            // finds it indexed. Answering from the stale record would invent a result.
            Enqueue(target.Path);
            return null;
        }

        // Skipped records have no text to search.
        if (doc == null || !doc.HasText) return null;

        var content = ReadContent(doc);
        if (content == null)
        {
            // Vanished or was superseded since the stat above.
            if (await IndexFileCoreAsync(target.Path, false) is { } late)
                return new Loaded(_store.Get(target.Path) ?? ToDoc(late), late.Content);
            return null;
        }
        return new Loaded(doc, content);
    }

    private static IndexDoc ToDoc(DocumentIndex index) => new()
    {
        Path = index.FilePath, Size = index.FileSize, MtimeTicks = index.LastModified.Ticks,
        IndexedAtTicks = index.IndexedAt.Ticks, WordCount = index.WordCount, FileType = index.FileType
    };

    private string? ReadContent(IndexDoc doc)
    {
        // The cache is keyed by record reference. A newer record for the same path misses, so the
        // text of a superseded record is never served from the cache.
        if (_cache.TryGet(doc, out var hot)) return hot;
        var text = _store.ReadText(doc);
        if (text != null) _cache.Add(doc, text);
        return text;
    }

    private List<DocumentSearchMatch> FindMatches(string filePath, IndexDoc doc, string content,
        FullTextSearchQuery query, Regex regex)
    {
        var matches = new List<DocumentSearchMatch>();
        string searchTerm = query.SearchTerm ?? "";
        // Clamped so an out-of-range stored tick value cannot make the DateTime constructor throw.
        var lastModified = new DateTime(Math.Clamp(doc.MtimeTicks, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc);

        // In an OCR document, only matches after the first page separator are
        // marked as OCR output.
        int firstOcrSeparator = doc.IsOcr ? content.IndexOf('\f') : -1;

        try
        {
            foreach (Match match in regex.Matches(content))
            {
                var context = GetContext(content, match.Index, query.ContextLength);
                var lineNumber = GetLineNumber(content, match.Index);

                matches.Add(new DocumentSearchMatch
                {
                    Ocr = doc.IsOcr && (firstOcrSeparator < 0 || match.Index > firstOcrSeparator),
                    FilePath = filePath,
                    FileType = doc.FileType,
                    FileSize = doc.Size,
                    LastModified = lastModified,
                    MatchedText = match.Value,
                    Context = context,
                    LineNumber = lineNumber,
                    Position = match.Index,
                    Relevance = CalculateRelevance(match.Value, searchTerm, content)
                });

                if (matches.Count >= query.MaxMatchesPerFile) break;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            LogMessage?.Invoke(this, $"Regex time-out in {filePath}: pattern skipped for this file");
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Regex error in {filePath}: {ex.Message}");
        }

        return matches;
    }

    /// <summary>Index one file now (extraction plus store) and return its
    /// record, or null if it cannot be indexed. Synchronous under the hood,
    /// so the Task signature is inert; the callers only take the result.</summary>
    public Task<DocumentIndex?> IndexFileAsync(string filePath) => IndexFileCoreAsync(filePath, allowRecycleBin: false);

    /// <summary>
    /// Recycle bin files are indexed only when the caller allows it, and are
    /// then kept in memory only, never in the store.
    /// </summary>
    private async Task<DocumentIndex?> IndexFileCoreAsync(string filePath, bool allowRecycleBin)
    {
        try
        {
            await Task.CompletedTask;
            var relative = PathGuard.NormalizeRelative(filePath);
            if (relative == null || relative == "/") return null;
            bool recycle = allowRecycleBin && IsRecycleBinPath(relative);
            // The same scope rule the background indexer applies.
            if (!recycle && !IndexScope.IsEligiblePath(relative)) return null;

            var allRoots = Roots;
            string? fullPath = recycle
                ? PathGuard.ResolveUnderRoot(Path.GetFullPath(_rootDirectory), relative)
                : IndexScope.ResolveFile(allRoots, relative);
            if (fullPath == null || !File.Exists(fullPath)) return null;

            // Files inside a vault are never indexed.
            if (IndexScope.IsInsideVault(fullPath, allRoots))
                return null;

            var fileInfo = new FileInfo(fullPath);
            if (!_extractorByExtension.TryGetValue(fileInfo.Extension, out var extractor))
                return null;

            // Extraction reads the whole file, so files over the size limit are not indexed.
            if (fileInfo.Length > MaxIndexedBytes)
            {
                Interlocked.Increment(ref _tooLarge);
                // Recycle bin files never add records to or remove them from the store.
                if (!recycle) _store.Remove(relative);
                return null;
            }

            // A cached bin entry is reused only while the file's size and mtime are unchanged.
            if (recycle && _transient.TryGetValue(relative, out var cachedRecycle)
                && cachedRecycle.FileSize == fileInfo.Length
                && cachedRecycle.LastModified == fileInfo.LastWriteTimeUtc)
            {
                cachedRecycle.LastAccessed = DateTime.UtcNow;
                return cachedRecycle;
            }

            var doc = ExtractAndStore(relative, fullPath, fileInfo, extractor, !recycle,
                out var text, out var error);
            // For store files a Skipped record is already written; the caller still gets null.
            if (text == null)
            {
                if (error != null)
                    LogMessage?.Invoke(this, $"Error indexing {filePath}: {error.Message}");
                return null;
            }

            var index = new DocumentIndex
            {
                FilePath = relative,
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                IndexedAt = DateTime.UtcNow,
                LastAccessed = DateTime.UtcNow,
                Content = text,
                WordCount = doc.WordCount,
                FileType = fileInfo.Extension
            };
            if (recycle)
            {
                _transient[relative] = index;
                // Bound the recycle bin entries kept in memory.
                if (_transient.Count > MaxTransientEntries)
                    foreach (var evicted in _transient.OrderBy(kv => kv.Value.LastAccessed)
                             .Take(_transient.Count - MaxTransientEntries).Select(kv => kv.Key).ToArray())
                        _transient.TryRemove(evicted, out _);
            }
            return index;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error indexing {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Drop the cached text and flush pending changes to the store in the background.
    /// </summary>
    public void ClearIndex()
    {
        _cache.Clear();
        _transient.Clear();
        // The flush runs off the request thread.
        if (_store.HasUnflushedChanges && Interlocked.CompareExchange(ref _maintenanceRunning, 1, 0) == 0)
        {
            _ = Task.Run(() =>
            {
                try { _store.Flush(); }
                catch { /* the next pass retries */ }
                finally { Volatile.Write(ref _maintenanceRunning, 0); }
            });
        }
    }

    /// <summary>Used by the filesystem service on delete and rename.</summary>
    public void RemoveFromIndex(string filePath)
    {
        var relative = PathGuard.NormalizeRelative(filePath);
        // When the path cannot be normalised, the raw value is used as the key.
        _store.Remove(relative ?? filePath);
        _transient.TryRemove(relative ?? filePath, out _);
    }

    private static bool IsRecycleBinPath(string relative)
        => relative.Equals("/.recycle", StringComparison.OrdinalIgnoreCase)
           || relative.StartsWith("/.recycle/", StringComparison.OrdinalIgnoreCase);

    /// <summary>State, counters, and freshness for the admin surface.</summary>
    public DocumentIndexStatus GetStatus()
    {
        var queue = QueueLength;
        var documents = _store.DocumentCount;
        var skipped = _store.SkippedCount;
        // Checked in order: disabled, stopped, reconciling, pending work, ready.
        var state = !BackgroundEnabled ? "on-demand"
            : _worker == null ? "stopped"
            : _reconciling || !_reconciledOnce ? "reconciling"
            : queue > 0 || !_changes.IsEmpty ? "updating"
            : "ready";

        return new DocumentIndexStatus
        {
            Enabled = BackgroundEnabled,
            Persistent = _store.Persistent,
            State = state,
            Ready = IsReady,
            Reconciling = _reconciling,
            IndexedDocuments = documents - skipped,
            SkippedDocuments = skipped,
            Segments = _store.SegmentCount,
            Queue = queue + _changes.Count,
            PendingFlush = _store.PendingCount,
            LastReconcileUtc = _store.LastReconcileUtc,
            IndexBytes = _store.DiskBytes,
            CacheEntries = _cache.Count,
            CacheChars = _cache.Chars,
            RebuiltAtStart = _store.WasRebuilt,
            TooLargeSkipped = Interlocked.Read(ref _tooLarge),
            FailedExtractions = Interlocked.Read(ref _failedExtractions),
            IndexedThisSession = Interlocked.Read(ref _indexedThisSession),
            Paused = Governor.IsPaused(),
            Ocr = _ocr?.GetStatus() ?? Ocr.OcrStatus.Off
        };
    }

    public int CountVisibleDocuments(string? rootPath, string? username)
    {
        // Documents under a path that the user may see; skipped ones do not count.
        var owner = username?.ToLowerInvariant();
        var basePath = string.IsNullOrEmpty(rootPath)
            ? "/"
            : PathGuard.NormalizeRelative(rootPath) ?? "/";

        return _store.Snapshot(basePath, recursive: true)
            .Count(d => !d.IsSkipped && (d.Owner == null || d.Owner == owner));
    }

    private void Maintain()
    {
        // Timer callbacks can overlap; a tick that finds the previous one still running is
        // skipped.
        if (Volatile.Read(ref _disposed) != 0
            || Interlocked.CompareExchange(ref _maintenanceRunning, 1, 0) != 0) return;
        try
        {
            _cache.ExpireOlderThan(TimeSpan.FromMinutes(20));

            // Flush when pending text grows large, the queue is empty, or many documents wait.
            bool coverageUnflushed = _store.PendingChars > 8_000_000;
            if (_store.HasUnflushedChanges && (coverageUnflushed
                || QueueLength == 0 || _store.PendingCount >= 400))
            {
                _store.Flush();
            }

            // Compaction is background work, so it waits while the governor is paused.
            if (_store.NeedsCompaction && !Governor.IsPaused())
                _store.Compact();
        }
        catch (Exception ex)
        {
            Log($"Index maintenance failed: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _maintenanceRunning, 0);
        }
    }

    private void Log(string message) => LogMessage?.Invoke(this, $"[Index] {message}");

    private static Regex BuildRegex(FullTextSearchQuery query)
    {
        var options = RegexOptions.Multiline;
        if (!query.CaseSensitive) options |= RegexOptions.IgnoreCase;

        string pattern = query.UseRegex ? query.SearchTerm : Regex.Escape(query.SearchTerm);
        if (!query.UseRegex && query.WholeWord) pattern = $@"\b{pattern}\b";

        try
        {
            if (query.UseRegex)
            {
                // NonBacktracking is preferred when the pattern allows it.
                try { return new Regex(pattern, options | RegexOptions.NonBacktracking, RegexTimeout); }
                catch (NotSupportedException) { /* constructs unsupported by the option */ }
            }
            return new Regex(pattern, options, RegexTimeout);
        }
        catch (ArgumentException ex)
        {
            // An invalid pattern is reported to the client as a 400.
            throw new RequestRejectedException(400, $"Invalid regular expression: {ex.Message}");
        }
    }

    private async Task<List<string>> GetSearchableFilesAsync(string basePath, bool recursive, bool includeRecycleBin, Func<string, bool>? isAllowed)
    {
        var files = new List<string>();
        var baseRelative = PathGuard.NormalizeRelative(basePath);
        if (baseRelative == null) return files;
        // Reserved paths are not searched, except the recycle bin when asked for.
        if (PathGuard.IsReserved(baseRelative)
            && !(includeRecycleBin && IsRecycleBinPath(baseRelative)))
            return files;

        await Task.CompletedTask;

        var allRoots = Roots;
        // A logical file can live under several roots; dedupe
        // so a path found under either root is not reported twice.
        var seen = allRoots.Count > 1 ? new HashSet<string>(IndexScope.PathComparer) : null;

        foreach (var root in allRoots)
        {
            var fullBasePath = PathGuard.ResolveUnderRoot(root, baseRelative);
            if (fullBasePath == null || !Directory.Exists(fullBasePath)
                || FileSystemService.IsInsideVaultPhysical(fullBasePath, new[] { root }))
                continue;

        var rootFull = Path.GetFullPath(root);
        // Iterative walk with bounded depth, so a deep tree or a loop terminates.
        var pending = new Stack<(string Path, int Depth)>();
        // A stack makes the walk depth-first; the file cap applies across all roots.
        pending.Push((fullBasePath, 0));

        while (pending.Count > 0 && files.Count < MaxFilesPerSearch)
        {
            var (dir, depth) = pending.Pop();
        // An unreadable directory is logged and skipped, and the walk continues.
        try
        {
            foreach (var filePath in Directory.EnumerateFiles(dir))
            {
                if (files.Count >= MaxFilesPerSearch) break;
                if (!_extractorByExtension.ContainsKey(Path.GetExtension(filePath))) continue;
                // Paths are relative to the root, with forward slashes and a leading slash.
                var relative = "/" + Path.GetRelativePath(rootFull, filePath).Replace('\\', '/');
                bool recycleFile = IsRecycleBinPath(relative);
                if (PathGuard.IsReserved(relative)
                    && !(includeRecycleBin && recycleFile)) continue;
                // Recycle bin files bypass the caller's access check; the search only includes
                // them for admins.
                if (!recycleFile && isAllowed != null && !isAllowed(relative)) continue;
                if (seen != null && !seen.Add(relative)) continue;
                files.Add(relative);
            }

            if (!recursive || depth >= MaxSearchDepth) continue;
            foreach (var subDir in Directory.EnumerateDirectories(dir))
            {
                var rel = "/" + Path.GetRelativePath(rootFull, subDir).Replace('\\', '/');
                bool recycleDir = IsRecycleBinPath(rel);
                if (PathGuard.IsReserved(rel)
                    && !(includeRecycleBin && recycleDir)) continue;
                if (IndexScope.IsSkippedDirectoryName(Path.GetFileName(subDir)) && !recycleDir)
                    continue;
                // A directory that holds a .fsvault marker is not descended.
                if (File.Exists(Path.Combine(subDir, ".fsvault"))) continue;
                pending.Push((subDir, depth + 1));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogMessage?.Invoke(this, $"Error getting searchable files: {ex.Message}");
        }
        }
        }

        return files;
    }

    private string GetContext(string content, int position, int contextLength)
    {
        contextLength = Math.Clamp(contextLength, 0, MaxContextLength);
        // The window runs 2 × contextLength from start, so it is centred only when the match is
        // far enough from the start. Position 700 with length 50 gives characters 650..749;
        // position 10 gives 0..99 with no leading "...".
        var start = Math.Max(0, position - contextLength);
        var length = Math.Min(content.Length - start, contextLength * 2);
        if (length <= 0) return string.Empty;

        var context = content.Substring(start, length);
        if (start > 0) context = "..." + context;
        if (start + length < content.Length) context += "...";
        return context;
    }

    private static int GetLineNumber(string content, int position)
    {
        int lineNumber = 1;
        int scanLimit = Math.Min(position, content.Length);
        // Counts the line feeds before the match, once per match.
        for (int i = 0; i < scanLimit; i++)
            if (content[i] == '\n') lineNumber++;
        return lineNumber;
    }

    internal static int CountWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;

        var wordCount = 0;
        var inWord = false;
        foreach (var ch in text)
        {
            // An apostrophe joins a word, so "don't" counts as one word and "a-b" as two.
            if (char.IsLetterOrDigit(ch) || ch == '\'')
            {
                if (!inWord)
                {
                    wordCount++;
                    inWord = true;
                }
            }
            else
            {
                inWord = false;
            }
        }

        return wordCount;
    }

    private static double CalculateRelevance(string matchedText, string searchTerm, string fullContent)
    {
        // A case-sensitive exact match with 3 occurrences scores 100 + 50 + 25 + 15 = 190. The
        // maximum is 225.
        double relevance = 100;

        if (matchedText.Equals(searchTerm, StringComparison.OrdinalIgnoreCase)) relevance += 50;
        if (matchedText == searchTerm) relevance += 25;

        // Count up to ten occurrences of the match.
        int frequency = 0;
        int index = 0;
        while (index < fullContent.Length && frequency < 10)
        {
            int found = fullContent.IndexOf(matchedText, index, StringComparison.OrdinalIgnoreCase);
            if (found < 0) break;
            frequency++;
            // Max(1, …) keeps the loop moving when the match is empty. IndexOf of an empty string
            // returns the start index, so without it the loop would not advance.
            index = found + Math.Max(1, matchedText.Length);
        }
        relevance += Math.Min(frequency * 5, 50);

        return relevance;
    }

    private List<DocumentSearchMatch> ApplyFullTextSorting(List<DocumentSearchMatch> matches, string? sortBy, bool descending)
    {
        // An unknown key sorts by relevance. Ascending puts the least relevant first.
        IOrderedEnumerable<DocumentSearchMatch> sorted = (sortBy ?? "relevance").ToLowerInvariant() switch
        {
            "relevance" => matches.OrderBy(x => x.Relevance),
            "filename" => matches.OrderBy(x => Path.GetFileName(x.FilePath)),
            "path" => matches.OrderBy(x => x.FilePath),
            "size" => matches.OrderBy(x => x.FileSize),
            "modified" or "date" => matches.OrderBy(x => x.LastModified),
            "line" => matches.OrderBy(x => x.LineNumber),
            _ => matches.OrderBy(x => x.Relevance)
        };
        // Reverse on a stable sort also reverses the order of ties.
        return descending ? sorted.Reverse().ToList() : sorted.ToList();
    }

    /// <summary>Least-recently-used text cache, bounded by characters and entries.</summary>
    private sealed class ContentCache
    {
        private readonly long _maxChars;
        private readonly int _maxEntries;
        private long _chars;

        // Documents are keyed by reference.
        private sealed record Entry(IndexDoc Doc, string Text, long AddedTicks)
        { public long LastUsedTicks { get; set; } = DateTime.UtcNow.Ticks; }

        private readonly object _lock = new();
        /// <summary>
        /// Reference equality means a new record instance for the same path is a different entry.
        /// </summary>
        private readonly Dictionary<IndexDoc, LinkedListNode<Entry>> _map = new(ReferenceEqualityComparer.Instance);
        private readonly LinkedList<Entry> _lru = new();

        public ContentCache(long maxChars, int maxEntries)
        {
            _maxChars = maxChars;
            _maxEntries = maxEntries;
        }

        public int Count { get { lock (_lock) return _map.Count; } }
        public long Chars { get { lock (_lock) return _chars; } }

        public bool TryGet(IndexDoc doc, out string text)
        {
            lock (_lock)
            {
                if (_map.TryGetValue(doc, out var node))
                {
                    node.Value.LastUsedTicks = DateTime.UtcNow.Ticks;
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    text = node.Value.Text;
                    return true;
                }
            }
            text = string.Empty;
            return false;
        }

        /// <summary>Callers hold no lock; the cache manages its own bounds.</summary>
        public void Add(IndexDoc doc, string text)
        {
            // With a 16,000,000 character budget, texts over 8,000,000 characters are never
            // cached.
            if (text.Length > _maxChars / 2) return; // one document never dominates
            lock (_lock)
            {
                // An existing entry is kept as it is and not moved to the front.
                if (_map.ContainsKey(doc)) return;
                var node = _lru.AddFirst(new Entry(doc, text, DateTime.UtcNow.Ticks));
                _map[doc] = node;
                _chars += text.Length;
                // Evicts from the tail, the least recently used end, until both bounds hold.
                while ((_chars > _maxChars || _map.Count > _maxEntries) && _lru.Last != null)
                    RemoveNode(_lru.Last!);
            }
        }

        /// <summary>
        /// Drop entries nobody has asked for in the last <paramref name="age"/>.
        /// The list is most recently used first, so this only ever looks at its tail.
        /// </summary>
        public void ExpireOlderThan(TimeSpan age)
        {
            var cutoff = DateTime.UtcNow.Ticks - age.Ticks;
            lock (_lock)
                while (_lru.Last != null && _lru.Last.Value.LastUsedTicks < cutoff)
                    RemoveNode(_lru.Last!);
        }

        public void Clear()
        {
            lock (_lock) { _map.Clear(); _lru.Clear(); _chars = 0; }
        }

        /// <summary>
        /// Callers already hold _lock.
        /// </summary>
        private void RemoveNode(LinkedListNode<Entry> node)
        {
            _lru.Remove(node);
            _map.Remove(node.Value.Doc);
            _chars -= node.Value.Text.Length;
        }
    }
}
