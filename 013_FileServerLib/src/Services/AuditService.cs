/*
 * Writes audit events as JSON lines into per-day files and reads them back newest-first for
 * paging, export and status. Record trims each event and puts it on a bounded queue. A background
 * thread, started on the first record, drains the queue in batches, appends each UTC day's records
 * to that day's current part file, rolls over to a new part when a size cap is reached, and prunes
 * by age and total size at most hourly. Queries walk the files backward and hand out "file@offset"
 * cursors so the next page resumes before a given line. Dispose, or a process-exit hook, stops
 * intake and flushes what is queued.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FileServerLib.Services
{
    public sealed class AuditService : IDisposable
    {
        /// <summary>
        /// Size at which appends roll over to the next part file for the same day (64 MiB). A group
        /// larger than this still goes into an empty part whole, because rollover happens only when
        /// the current part already has bytes.
        /// </summary>
        public long MaxFileBytes { get; set; } = 64L * 1024 * 1024;

        /// <summary>
        /// Cap on the combined size of all audit files that Prune enforces by deleting the oldest
        /// parts; zero or less turns the cap off.
        /// </summary>
        public long MaxTotalBytes { get; set; } = 1L * 1024 * 1024 * 1024;

        /// <summary>
        /// Upper bound on the lines one Scan reads, counting lines that fail to parse or are
        /// filtered out; reaching it marks the result as partial.
        /// </summary>
        public int MaxScanLines { get; set; } = 400_000;

        /// <summary>
        /// Capacity of the bounded queue; once it is full, Record drops new events instead of
        /// blocking the caller.
        /// </summary>
        public const int MaxQueue = 20000;

        public const int MaxFieldActor = 256;

        public const int MaxFieldSubject = 1024;

        public const int MaxFieldDetail = 2048;

        /// <summary>
        /// Lines longer than this are skipped while reading backward rather than buffered.
        /// </summary>
        private const int MaxLineBytes = 64 * 1024;

        private const int ReadBlock = 64 * 1024;

        /// <summary>
        /// Most records taken from the queue for one write pass.
        /// </summary>
        private const int MaxBatch = 512;

        /// <summary>
        /// Matches "audit-" plus eight digits for the day, an optional "." plus three digits for
        /// the part number, and ".jsonl". Group 1 is the day and group 2, when present, the part.
        /// </summary>
        private static readonly Regex FileNamePattern =
            new(@"^audit-(\d{8})(?:\.(\d{3}))?\.jsonl$",
                RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// A cursor is a file name in the same form, "@", and a byte offset of 1 to 15 digits,
        /// which always fits in a long.
        /// </summary>
        private static readonly Regex CursorPattern =
            new(@"^(audit-\d{8}(?:\.\d{3})?\.jsonl)@(\d{1,15})$",
                RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private static readonly JsonSerializerOptions LineJson = new()
        {
            WriteIndented = false,
        };

        /// <summary>
        /// The process-exit hook is static and shared by all instances; HookLock guards Live and
        /// _exitHooked.
        /// </summary>
        private static readonly object HookLock = new();
        /// <summary>
        /// Weak references so that registration alone never keeps a service alive.
        /// </summary>
        private static readonly List<WeakReference<AuditService>> Live = new();
        private static bool _exitHooked;

        private readonly string _dir;
        /// <summary>
        /// Both settings are read through callbacks on every use, so changes take effect without
        /// building a new service.
        /// </summary>
        private readonly Func<bool> _enabled;
        private readonly Func<int> _retentionDays;

        private readonly BlockingCollection<AuditRecord> _queue = new(MaxQueue);
        private readonly object _startLock = new();
        private Thread? _writer;

        /// <summary>
        /// Set to 1 once by Dispose through Interlocked.Exchange; an int so it works with
        /// Interlocked and Volatile.
        /// </summary>
        private int _disposed;
        private long _written;
        private long _dropped;
        private volatile string? _lastError;

        /// <summary>
        /// Day, part number and size of the file being appended to. Only TryWrite's call chain
        /// changes them; it runs on the writer thread, or in Dispose when that thread is not
        /// running.
        /// </summary>
        private string? _currentDay;
        private int _currentPart;
        private long _currentSize;

        /// <summary>
        /// MinValue makes the first MaintainIfDue call prune at once.
        /// </summary>
        private DateTime _lastPruneUtc = DateTime.MinValue;

        public string DirectoryPath => _dir;

        public AuditService(string rootDirectory, Func<bool> enabled, Func<int> retentionDays)
        {
            // Audit files live in a fixed ".fsdata/audit" subfolder under the given root.
            _dir = Path.Combine(rootDirectory, ".fsdata", "audit");
            _enabled = enabled;
            _retentionDays = retentionDays;
            RegisterForProcessExit(this);
        }

        private static void RegisterForProcessExit(AuditService service)
        {
            lock (HookLock)
            {
                // Entries whose services have been collected are removed on each registration so
                // the list does not grow without bound.
                Live.RemoveAll(w => !w.TryGetTarget(out _));
                Live.Add(new WeakReference<AuditService>(service));

                // The handler is attached only once per process; later instances are only added to
                // Live.
                if (_exitHooked)
                {
                    return;
                }

                _exitHooked = true;
                AppDomain.CurrentDomain.ProcessExit += static (_, _) =>
                {
                    List<WeakReference<AuditService>> snapshot;
                    lock (HookLock)
                    {
                        // The list is copied under the lock and disposed outside it, so Dispose
                        // never runs while HookLock is held.
                        snapshot = Live.ToList();
                    }
                    foreach (var weak in snapshot)
                    {
                        if (weak.TryGetTarget(out var audit))
                        {
                            try
                            {
                                // Each live instance is disposed, which flushes its queue;
                                // exceptions are swallowed so one failure does not stop the rest.
                                audit.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Never throws: every failure, including a full queue or adding after Dispose has
        /// completed the queue, is counted in _dropped instead.
        /// </summary>
        public void Record(ServerEvent evt, string? ip)
        {
            try
            {
                if (Volatile.Read(ref _disposed) != 0 || !_enabled())
                {
                    return;
                }

                // Events without a type are ignored without being counted.
                var type = evt.Type;
                if (string.IsNullOrWhiteSpace(type))
                {
                    return;
                }

                // A default timestamp means "now". Otherwise it is converted to UTC, which treats
                // an Unspecified kind as local time.
                var ts = evt.AtUtc == default ? DateTime.UtcNow : evt.AtUtc.ToUniversalTime();
                // Type is cut to 96 characters and the IP to 64. Empty optional fields become null
                // so Serialize leaves them out.
                var record = new AuditRecord(
                    ts,
                    Trim(type, 96)!,
                    Trim(evt.Actor, MaxFieldActor),
                    Trim(evt.Subject, MaxFieldSubject),
                    Trim(evt.Detail, MaxFieldDetail),
                    Trim(ip, 64));

                // TryAdd with no timeout returns false at once when 20000 records are already
                // queued.
                if (!_queue.TryAdd(record))
                {
                    Interlocked.Increment(ref _dropped);
                    return;
                }

                // The writer starts only after a record is actually queued.
                EnsureWriter();
            }
            catch (InvalidOperationException)
            {
                Interlocked.Increment(ref _dropped);
            }
            catch
            {
                Interlocked.Increment(ref _dropped);
            }
        }

        /// <summary>
        /// Returns null for null or empty input and otherwise the first max characters, so a
        /// 300-character actor becomes 256 characters.
        /// </summary>
        private static string? Trim(string? value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            return value.Length <= max ? value : value[..max];
        }

        /// <summary>
        /// Double-checked start: the unlocked test is the fast path, and the locked test prevents a
        /// second thread and any start after disposal.
        /// </summary>
        private void EnsureWriter()
        {
            if (_writer is not null)
            {
                return;
            }

            lock (_startLock)
            {
                if (_writer is not null || Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                _writer = new Thread(WriterLoop)
                {
                    IsBackground = true,
                    Name = "FileServer audit writer",
                };
                _writer.Start();
            }
        }

        private void WriterLoop()
        {
            // Records from a failed write are kept here and retried first, which keeps their order
            // ahead of newer records.
            var carry = new List<AuditRecord>();
            try
            {
                while (true)
                {
                    var batch = new List<AuditRecord>(MaxBatch);
                    if (carry.Count > 0)
                    {
                        batch.AddRange(carry);
                        carry.Clear();
                    }

                    if (batch.Count == 0)
                    {
                        // Blocks until a record arrives. It returns false only after
                        // CompleteAdding has been called and the queue is empty, which ends the
                        // thread.
                        if (!_queue.TryTake(out var first, Timeout.Infinite))
                        {
                            break;
                        }

                        batch.Add(first);
                    }

                    // Drains whatever else is already waiting, without blocking, up to MaxBatch.
                    while (batch.Count < MaxBatch && _queue.TryTake(out var more, 0))
                    {
                        batch.Add(more);
                    }

                    if (!TryWrite(batch))
                    {
                        if (batch.Count > MaxQueue)
                        {
                            Interlocked.Add(ref _dropped, batch.Count - MaxQueue);
                            batch.RemoveRange(0, batch.Count - MaxQueue);
                        }

                        carry.AddRange(batch);

                        // During shutdown, once nothing more can arrive, the loop stops retrying a
                        // failing write so the thread can end.
                        if (Volatile.Read(ref _disposed) != 0
                            && _queue.IsAddingCompleted
                            && _queue.Count == 0)
                        {
                            break;
                        }

                        // Waits two seconds before retrying so a full or unavailable disk is not
                        // hammered.
                        Thread.Sleep(2000);
                    }

                    // Runs after each pass, successful or not; MaintainIfDue itself limits pruning
                    // to once per hour.
                    MaintainIfDue();
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name;
            }
        }

        /// <summary>
        /// Returns false on any exception and saves the exception type in _lastError; returns true
        /// after all groups are appended.
        /// </summary>
        private bool TryWrite(List<AuditRecord> batch)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                if (_currentDay is null)
                {
                    // On the first write, continues the latest existing part for the first
                    // record's day, so a restart appends to that part instead of starting over.
                    DiscoverCurrentPart(batch[0].TimeUtc);
                }

                var index = 0;
                // Consecutive records with the same UTC day form one group, and each group goes to
                // its own day's file in one append. A batch spanning midnight writes two groups.
                while (index < batch.Count)
                {
                    var day = batch[index].TimeUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    var sb = new StringBuilder();
                    var inGroup = 0;
                    while (index < batch.Count
                           && batch[index].TimeUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) == day)
                    {
                        sb.Append(Serialize(batch[index])).Append('\n');
                        index++;
                        inGroup++;
                    }

                    // UTF-8 without a byte-order mark, so appended chunks never contain a BOM in
                    // the middle of a file.
                    var bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
                    // ResolveTarget is given the group's byte length so it can decide before
                    // writing whether the group still fits in the current part.
                    var target = ResolveTarget(day, bytes.Length);
                    var options = new FileStreamOptions
                    {
                        Mode = FileMode.Append,
                        Access = FileAccess.Write,
                        Share = FileShare.ReadWrite | FileShare.Delete,
                    };
                    // On Unix a newly created file gets owner read/write only. Readers may share
                    // the file, including deletion while it is open.
                    if (!OperatingSystem.IsWindows())
                    {
                        options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    }

                    using (var stream = new FileStream(target, options))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        // Each group is flushed to disk before the size and written count are
                        // updated.
                        stream.Flush(flushToDisk: true);
                    }

                    _currentSize += bytes.Length;
                    Interlocked.Add(ref _written, inGroup);
                }

                _lastError = null;
                return true;
            }
            catch (Exception ex)
            {
                var name = ex.GetType().Name;
                var hint = ex is IOException or UnauthorizedAccessException ? " (disk or permissions)" : string.Empty;
                _lastError = name + hint;
                return false;
            }
        }

        /// <summary>
        /// Builds one JSON object per line with "time" and "type" always present and actor,
        /// subject, detail and ip only when not null. Time is UTC with milliseconds and a trailing
        /// "Z".
        /// </summary>
        private static string Serialize(AuditRecord r)
        {
            var obj = new Dictionary<string, string?>
            {
                ["time"] = r.TimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["type"] = r.Type,
            };
            if (r.Actor is not null)
            {
                obj["actor"] = r.Actor;
            }
            if (r.Subject is not null)
            {
                obj["subject"] = r.Subject;
            }
            if (r.Detail is not null)
            {
                obj["detail"] = r.Detail;
            }
            if (r.Ip is not null)
            {
                obj["ip"] = r.Ip;
            }
            return JsonSerializer.Serialize(obj, LineJson);
        }

        private void DiscoverCurrentPart(DateTime nowUtc)
        {
            _currentDay = nowUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            _currentPart = 0;
            _currentSize = 0;
            LoadPartState(_currentDay);
        }

        /// <summary>
        /// Finds the highest part number among the day's files and takes that file's size. With
        /// files audit-D.jsonl, audit-D.001.jsonl and audit-D.002.jsonl this gives part 2 and the
        /// size of the .002 file; with none it gives part 0, size 0.
        /// </summary>
        private void LoadPartState(string day)
        {
            _currentDay = day;
            _currentPart = 0;
            _currentSize = 0;
            // The wildcard can match names the regex rejects, so each name is checked again with
            // the pattern and the day.
            foreach (var path in Directory.EnumerateFiles(_dir, "audit-" + day + "*.jsonl"))
            {
                var match = FileNamePattern.Match(Path.GetFileName(path));
                if (!match.Success || match.Groups[1].Value != day)
                {
                    continue;
                }

                var part = match.Groups[2].Success
                    ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
                    : 0;
                // The >= lets the part-less file, which is part 0, supply the starting size.
                if (part >= _currentPart)
                {
                    _currentPart = part;
                    try
                    {
                        _currentSize = new FileInfo(path).Length;
                    }
                    catch
                    {
                        _currentSize = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Switching to a new day reloads that day's part state from disk.
        /// </summary>
        private string ResolveTarget(string day, int incomingBytes)
        {
            if (_currentDay != day)
            {
                LoadPartState(day);
            }

            // Rolls over only when the current part is not empty and the group would push it past
            // MaxFileBytes. At 60 MiB with 5 MiB incoming and a 64 MiB cap, the part number goes
            // up by one and the size resets to 0.
            if (_currentSize > 0 && _currentSize + incomingBytes > MaxFileBytes)
            {
                _currentPart++;
                _currentSize = 0;
            }

            // Part 0 has no part suffix; part 3 becomes ".003".
            return Path.Combine(_dir, _currentPart == 0
                ? "audit-" + day + ".jsonl"
                : $"audit-{day}.{_currentPart.ToString("D3", CultureInfo.InvariantCulture)}.jsonl");
        }

        private void MaintainIfDue()
        {
            if (DateTime.UtcNow - _lastPruneUtc < TimeSpan.FromHours(1))
            {
                return;
            }
            // The time is stamped before pruning, so a failing prune is not retried until the next
            // hour.
            _lastPruneUtc = DateTime.UtcNow;
            try
            {
                Prune();
            }
            catch (Exception ex)
            {
                _lastError = "Prune: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Two passes. With retention R &gt; 0, files whose day is before today (UTC) minus R days
        /// are deleted; with R = 30, anything dated more than 30 days back goes. Then, if the
        /// remaining total is above MaxTotalBytes, files are deleted oldest day and lowest part
        /// first until the total fits.
        /// </summary>
        public void Prune()
        {
            if (!Directory.Exists(_dir))
            {
                return;
            }

            var files = ListFiles();

            var retention = _retentionDays();
            if (retention > 0)
            {
                var cutoff = DateTime.UtcNow.Date.AddDays(-retention);
                foreach (var file in files.Where(f => f.Day < cutoff).ToList())
                {
                    if (TryDelete(file.Path))
                    {
                        files.Remove(file);
                    }
                }
            }

            var total = files.Sum(f => f.Length);
            if (MaxTotalBytes > 0 && total > MaxTotalBytes)
            {
                // Files of the day currently being written are skipped in the size pass, so the
                // total may stay above the cap when that day alone exceeds it.
                var today = _currentDay is null ? null : "audit-" + _currentDay;
                foreach (var file in files.OrderBy(f => f.Day).ThenBy(f => f.Part).ToList())
                {
                    if (total <= MaxTotalBytes)
                    {
                        break;
                    }
                    if (today is not null && Path.GetFileName(file.Path).StartsWith(today, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (TryDelete(file.Path))
                    {
                        // The total shrinks only for files actually deleted; a file that cannot be
                        // deleted is stepped over and the next oldest is tried.
                        total -= file.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Reports success as a bool so callers can keep their lists and totals in step with what
        /// was removed.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counters are read without a lock, so they reflect a moment rather than one consistent
        /// instant. Any error while listing files leaves the file fields at their defaults.
        /// </summary>
        public AuditStatus GetStatus()
        {
            var status = new AuditStatus
            {
                Enabled = _enabled(),
                RetentionDays = _retentionDays(),
                Queued = _queue.Count,
                Written = Interlocked.Read(ref _written),
                Dropped = Interlocked.Read(ref _dropped),
                LastError = _lastError,
            };

            try
            {
                var files = ListFiles();
                status.Files = files.Count;
                status.TotalBytes = files.Sum(f => f.Length);
                if (files.Count > 0)
                {
                    // Oldest and newest come from file-name days, not from the record timestamps
                    // inside.
                    status.OldestUtc = files.Min(f => f.Day);
                    status.NewestUtc = files.Max(f => f.Day);
                }
            }
            catch
            {
            }

            return status;
        }

        public static bool IsValidCursor(string? cursor)
        {
            // Uses the same pattern Scan uses after trimming, so a cursor that passes here is not
            // rejected for its format.
            return cursor is not null && CursorPattern.IsMatch(cursor.Trim());
        }

        public long QueueLength => _queue.Count;

        public long DroppedCount => Interlocked.Read(ref _dropped);

        public long WrittenCount => Interlocked.Read(ref _written);

        public string? LastError => _lastError;

        private sealed record AuditFile(string Path, string Name, DateTime Day, int Part, long Length);

        /// <summary>
        /// Returns one entry per file whose name matches the pattern and whose day parses, with Day
        /// at midnight UTC. Files whose length cannot be read are left out. An absent directory
        /// gives an empty list.
        /// </summary>
        private List<AuditFile> ListFiles()
        {
            var list = new List<AuditFile>();
            if (!Directory.Exists(_dir))
            {
                return list;
            }

            foreach (var path in Directory.EnumerateFiles(_dir, "audit-*.jsonl"))
            {
                var name = Path.GetFileName(path);
                var match = FileNamePattern.Match(name);
                if (!match.Success || !DateTime.TryParseExact(
                        match.Groups[1].Value,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var day))
                {
                    continue;
                }

                var part = match.Groups[2].Success
                    ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
                    : 0;

                long length;
                try
                {
                    length = new FileInfo(path).Length;
                }
                catch
                {
                    continue;
                }

                list.Add(new AuditFile(path, name, day.Date, part, length));
            }

            return list;
        }

        public AuditPage Query(AuditQuery query)
        {
            // Zero or negative limits mean 100, and the result is clamped to 1..1000, so 5000
            // becomes 1000.
            var limit = Math.Clamp(query.Limit <= 0 ? 100 : query.Limit, 1, 1000);
            var stats = new ScanStats();
            var page = new AuditPage();
            string? lastCursor = null;

            // Scan is lazy, so an invalid cursor throws ArgumentException here, on the first
            // iteration.
            foreach (var (record, cursor) in Scan(query, stats))
            {
                // One match past the limit is pulled only to learn whether more exist; it is not
                // returned.
                if (page.Items.Count == limit)
                {
                    page.HasMore = true;
                    break;
                }
                page.Items.Add(record);
                lastCursor = cursor;
            }

            page.ScannedLines = stats.Lines;

            // Partial is reported only when the line budget ran out before a full page was found.
            page.Partial = stats.Partial && !page.HasMore;

            // With more results, the next page ends before the last returned line. After a partial
            // scan, it resumes before the last line read.
            page.NextBefore = page.HasMore
                ? lastCursor
                : page.Partial
                    ? stats.ResumeCursor
                    : null;

            return page;
        }

        /// <summary>
        /// Applies the same filters as Query without a page limit; the count is checked after each
        /// yield, so the sequence ends right after the maxRows-th record.
        /// </summary>
        public IEnumerable<AuditRecord> Export(AuditQuery query, int maxRows, CancellationToken cancellationToken = default)
        {
            var stats = new ScanStats();
            var count = 0;
            foreach (var (record, _) in Scan(query, stats, cancellationToken))
            {
                yield return record;
                if (++count >= maxRows)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Yields matching records newest first, each with a cursor naming its file and the byte
        /// offset where its line starts. Files are ordered by day, then part, both descending,
        /// matching the order in which they were written.
        /// </summary>
        private IEnumerable<(AuditRecord Record, string Cursor)> Scan(
            AuditQuery q,
            ScanStats stats,
            CancellationToken ct = default)
        {
            var files = ListFiles()
                .OrderByDescending(f => f.Day)
                .ThenByDescending(f => f.Part)
                .ToList();

            string? cursorFile = null;
            // Without a cursor every file is read to its end.
            var cursorOffset = long.MaxValue;
            if (!string.IsNullOrWhiteSpace(q.Cursor))
            {
                var match = CursorPattern.Match(q.Cursor.Trim());
                if (!match.Success)
                {
                    throw new ArgumentException("Invalid cursor");
                }
                cursorFile = match.Groups[1].Value;
                cursorOffset = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            }

            var typeMatchers = BuildTypeMatchers(q.Types);
            var actorNeedle = string.IsNullOrWhiteSpace(q.Actor) ? null : q.Actor.Trim();
            var textNeedle = string.IsNullOrWhiteSpace(q.Text) ? null : q.Text.Trim();

            // With a cursor, files newer than the cursor's file are skipped. If that file no
            // longer exists, nothing is yielded.
            var skipping = cursorFile is not null;

            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();

                if (skipping)
                {
                    if (!string.Equals(file.Name, cursorFile, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    skipping = false;
                }

                // The exclusive end is rounded up to a whole day. An end at 10:00 on day D still
                // reads D's files, while an end at midnight of D skips them.
                if (q.ToUtcExclusive is { } to && file.Day >= to.Date.AddDays(to.TimeOfDay == TimeSpan.Zero ? 0 : 1))
                {
                    continue;
                }
                // Files are newest first, so the first file that ends at or before FromUtc means
                // every later one does too.
                if (q.FromUtc is { } from && file.Day.AddDays(1) <= from)
                {
                    break;
                }

                // Only the cursor's own file is cut short, at the cursor offset, which excludes
                // the line the cursor points at and all lines after it.
                var end = string.Equals(file.Name, cursorFile, StringComparison.Ordinal)
                    ? Math.Min(cursorOffset, file.Length)
                    : long.MaxValue;

                foreach (var (line, offset) in ReadLinesBackward(file.Path, end))
                {
                    ct.ThrowIfCancellationRequested();

                    // The budget check comes before counting, so ResumeCursor still points at the
                    // last line read, and resuming there reads nothing twice.
                    if (stats.Lines >= MaxScanLines)
                    {
                        stats.Partial = true;
                        yield break;
                    }
                    stats.Lines++;
                    stats.ResumeCursor = file.Name + "@" + offset.ToString(CultureInfo.InvariantCulture);

                    var record = TryParse(line);
                    if (record is null)
                    {
                        continue;
                    }

                    if (q.ToUtcExclusive is { } toUtc && record.TimeUtc >= toUtc)
                    {
                        continue;
                    }
                    if (q.FromUtc is { } fromUtc && record.TimeUtc < fromUtc)
                    {
                        // A record slightly older than FromUtc is skipped, but the scan ends only
                        // at one more than 5 seconds older, so records out of order by up to 5
                        // seconds are still found.
                        if (record.TimeUtc < fromUtc.AddSeconds(-5))
                        {
                            yield break;
                        }
                        continue;
                    }

                    if (typeMatchers is not null && !typeMatchers.Any(m => m(record.Type)))
                    {
                        continue;
                    }
                    if (actorNeedle is not null
                        && (record.Actor is null || record.Actor.IndexOf(actorNeedle, StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        continue;
                    }
                    if (textNeedle is not null && !ContainsText(record, textNeedle))
                    {
                        continue;
                    }

                    yield return (record, file.Name + "@" + offset.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Shared between Scan and its caller so the caller can read line count and partial state
        /// after iteration ends.
        /// </summary>
        private sealed class ScanStats
        {
            public long Lines;
            public bool Partial;
            public string? ResumeCursor;
        }

        /// <summary>
        /// Case-insensitive substring test across all five text fields.
        /// </summary>
        private static bool ContainsText(AuditRecord r, string needle)
        {
            return Has(r.Type, needle) || Has(r.Actor, needle) || Has(r.Subject, needle)
                   || Has(r.Detail, needle) || Has(r.Ip, needle);
        }

        private static bool Has(string? haystack, string needle)
        {
            return haystack is not null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Entries may hold several patterns split by commas, spaces or semicolons. "*" matches
        /// everything and returns null. "file*" is a prefix, "file" without a dot means "file." as
        /// a prefix, and "file.read" must match exactly; all ignore case. Null means no type
        /// filter.
        /// </summary>
        private static List<Func<string, bool>>? BuildTypeMatchers(List<string> types)
        {
            var matchers = new List<Func<string, bool>>();
            foreach (var raw in types)
            {
                foreach (var part in raw.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var pattern = part.ToLowerInvariant();
                    // Longer patterns are skipped, since stored types are cut to 96 characters.
                    if (pattern.Length > 96)
                    {
                        continue;
                    }
                    if (pattern == "*")
                    {
                        return null;
                    }
                    if (pattern.EndsWith('*'))
                    {
                        var prefix = pattern[..^1];
                        matchers.Add(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (!pattern.Contains('.'))
                    {
                        var prefix = pattern + ".";
                        matchers.Add(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        matchers.Add(t => t.Equals(pattern, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            return matchers.Count == 0 ? null : matchers;
        }

        /// <summary>
        /// Returns null for any line that is not a JSON object with string "time" and "type" fields
        /// or that throws while parsing, so damaged lines are skipped instead of ending the scan.
        /// </summary>
        private static AuditRecord? TryParse(byte[] line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                if (!root.TryGetProperty("time", out var timeEl) || timeEl.ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                // The time is read as UTC; SpecifyKind below marks the value as UTC for comparison
                // with query bounds.
                if (!DateTime.TryParse(
                        timeEl.GetString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var time))
                {
                    return null;
                }
                if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                {
                    return null;
                }

                // Optional fields that are missing or not strings become null.
                static string? Str(string name, JsonElement root)
                {
                    return root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                        ? e.GetString()
                        : null;
                }

                return new AuditRecord(
                    DateTime.SpecifyKind(time, DateTimeKind.Utc),
                    typeEl.GetString()!,
                    Str("actor", root),
                    Str("subject", root),
                    Str("detail", root),
                    Str("ip", root));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the file in 64 KiB blocks from endExclusive toward the start and yields each line
        /// without its newline, last line first, with the absolute offset of its first byte. A file
        /// that cannot be opened yields nothing.
        /// </summary>
        private static IEnumerable<(byte[] Line, long Offset)> ReadLinesBackward(string path, long endExclusive)
        {
            FileStream fs;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                    ReadBlock, FileOptions.SequentialScan);
            }
            catch (IOException)
            {
                yield break;
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }

            using (fs)
            {
                // An offset past the current length is clamped, since the file may have been
                // replaced or truncated.
                var pos = Math.Min(endExclusive, fs.Length);
                var block = new byte[ReadBlock];
                // carry holds the start of a line that has already been read but whose beginning
                // lies in an earlier block; dropCurrent marks a line already found too long.
                var carry = Array.Empty<byte>();
                var dropCurrent = false;

                while (pos > 0)
                {
                    var readLen = (int)Math.Min(ReadBlock, pos);
                    pos -= readLen;

                    fs.Seek(pos, SeekOrigin.Begin);
                    int got = 0;
                    while (got < readLen)
                    {
                        var n = fs.Read(block, got, readLen - got);
                        if (n <= 0)
                        {
                            break;
                        }
                        got += n;
                    }
                    // A short read means the file changed under the reader, so reading stops.
                    if (got < readLen)
                    {
                        yield break;
                    }

                    var cursor = readLen;
                    for (var i = readLen - 1; i >= 0; i--)
                    {
                        if (block[i] != (byte)'\n')
                        {
                            continue;
                        }

                        // Bytes between this newline and the end of the previous segment. With a
                        // trailing newline the first segment is empty and is skipped by the test
                        // below.
                        var segLen = cursor - (i + 1);
                        if (!dropCurrent && carry.Length + segLen > 0)
                        {
                            if (carry.Length + segLen > MaxLineBytes)
                            {
                                dropCurrent = true;
                            }
                            else
                            {
                                // The block piece comes first and the carried piece follows it,
                                // rebuilding the line in file order.
                                var line = new byte[segLen + carry.Length];
                                Buffer.BlockCopy(block, i + 1, line, 0, segLen);
                                Buffer.BlockCopy(carry, 0, line, segLen, carry.Length);
                                // pos + i + 1 is the absolute offset of the byte after the
                                // newline, which becomes the cursor offset.
                                yield return (line, pos + i + 1);
                            }
                        }

                        // A newline ends the current line, so the drop flag and the carry are
                        // reset for the line before it.
                        dropCurrent = false;
                        carry = Array.Empty<byte>();
                        cursor = i;
                    }

                    // Bytes before the block's first newline belong to a line that continues in
                    // the earlier block, so they are put in front of carry.
                    if (!dropCurrent && cursor > 0)
                    {
                        // If the joined piece exceeds MaxLineBytes, the rest of this line is
                        // ignored until the next newline is found.
                        if (carry.Length + cursor > MaxLineBytes)
                        {
                            dropCurrent = true;
                            carry = Array.Empty<byte>();
                        }
                        else
                        {
                            var combined = new byte[cursor + carry.Length];
                            Buffer.BlockCopy(block, 0, combined, 0, cursor);
                            Buffer.BlockCopy(carry, 0, combined, cursor, carry.Length);
                            carry = combined;
                        }
                    }
                }

                // The text before the first newline of the file is the first line, at offset 0.
                if (!dropCurrent && carry.Length > 0)
                {
                    yield return (carry, 0);
                }
            }
        }

        private static readonly string[] CsvHeader =
        [
            "timeUtc",
            "type",
            "actor",
            "subject",
            "detail",
            "ip",
        ];

        public static string CsvHeaderLine() => string.Join(',', CsvHeader);

        public static string ToCsvLine(AuditRecord r)
        {
            return string.Join(',',
                CsvCell(r.TimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
                CsvCell(r.Type),
                CsvCell(r.Actor),
                CsvCell(r.Subject),
                CsvCell(r.Detail),
                CsvCell(r.Ip));
        }

        /// <summary>
        /// Values starting with =, +, -, @, tab or carriage return get a leading apostrophe so
        /// spreadsheet programs don't read them as formulas. Values with a comma, quote or line
        /// break are quoted with inner quotes doubled: a,"b" becomes "a,""b""".
        /// </summary>
        public static string CsvCell(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            {
                value = "'" + value;
            }
            if (value.IndexOfAny([',', '"', '\r', '\n']) >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Runs once: only the first caller passes the Exchange.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                // CompleteAdding makes later Record calls fail, which they count as dropped, and
                // lets the writer exit once the queue is empty.
                _queue.CompleteAdding();
            }
            catch
            {
            }

            var writer = _writer;
            if (writer is not null && writer.IsAlive)
            {
                try
                {
                    // Waits at most 5 seconds, so records still queued after that may remain
                    // unwritten.
                    writer.Join(TimeSpan.FromSeconds(5));
                }
                catch
                {
                }
            }
            else if (_queue.Count > 0)
            {
                var batch = new List<AuditRecord>();
                while (_queue.TryTake(out var record))
                {
                    batch.Add(record);
                }
                if (batch.Count > 0)
                {
                    TryWrite(batch);
                }
            }
        }
    }
}
