namespace FileServerLib.Services;

/// <summary>
/// Fixed-size opaque values keyed by path, kept as two files: one snapshot holding the
/// whole table and one append-only journal of the upserts and removals applied since that
/// snapshot. An upsert appends one small journal record instead of the whole file.
/// </summary>
internal sealed class KeyedRecordStore : IDisposable
{
    private const uint Magic = 0x524B5346; // "FSKR" on disk
    private const ushort FormatVersion = 1;
    // Size-triggered so write bursts compact sooner instead of idling for minutes.
    private const long CompactThresholdBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Buffered records reach the journal at 1 MiB or on the 3-second timer, whichever comes first;
    /// Set and Remove return before that, so records still buffered when the process dies are not
    /// in the journal.
    /// </summary>
    private const long FlushThresholdBytes = 1024 * 1024;
    private const byte OpPut = 1;
    private const byte OpRemove = 2;
    private const byte OpRemovePrefix = 3;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(3);

    private readonly string _snapshotPath;
    private readonly string _journalPath;
    private readonly ushort _schema;
    private readonly int _valueLength;
    private readonly int _maxEntries;
    private readonly Dictionary<string, byte[]> _map;
    private readonly object _lock = new();
    private readonly MemoryStream _buffer = new();
    private readonly Timer _timer;
    private long _journalBytes;
    private int _compacting;
    private bool _disposed;

    public Action<string>? Log { get; set; }
    public bool RecoveredFromDamage { get; private set; }
    public int Count { get { lock (_lock) return _map.Count; } }
    public int MaxEntries => _maxEntries;

    public KeyedRecordStore(string snapshotPath, ushort schema, int valueLength, int maxEntries)
    {
        _snapshotPath = snapshotPath;
        _journalPath = snapshotPath + ".journal";
        _schema = schema;
        _valueLength = valueLength;
        // A floor of 1000 entries applies whatever the caller asks; this ceiling bounds both Set
        // and journal replay.
        _maxEntries = Math.Max(1000, maxEntries);
        _map = new Dictionary<string, byte[]>(IndexScope.PathComparer);
        // Created stopped; Load starts it, so nothing is flushed or compacted before the table has
        // been read.
        _timer = new Timer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Load()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_snapshotPath))!);
            var loaded = false;
            // The main snapshot is tried before its backup; loading from the backup marks the
            // table as recovered.
            foreach (var file in new[] { _snapshotPath, AtomicFile.BackupPath(_snapshotPath) })
            {
                if (!File.Exists(file)) continue;
                if (TryReadSnapshot(file))
                {
                    loaded = true;
                    if (!file.Equals(_snapshotPath, StringComparison.Ordinal)) RecoveredFromDamage = true;
                    break;
                }
                RecoveredFromDamage = true;
                _map.Clear();
            }

            if (!loaded && (File.Exists(_snapshotPath) || File.Exists(AtomicFile.BackupPath(_snapshotPath))))
            {
                Log?.Invoke($"[Index] {Path.GetFileName(_snapshotPath)} was unreadable; the table starts empty and is rebuilt on demand.");
            }

            // Updates made after the last snapshot, so a crash keeps its acknowledged
            // work; the snapshot is rewritten at once when any is found.
            var replayed = 0;
            // Order matters: .old holds records older than the current journal, so it is replayed
            // first and later records win.
            foreach (var file in new[] { _journalPath + ".old", _journalPath })
                replayed += ReplayJournal(file);
            _journalBytes = File.Exists(_journalPath) ? new FileInfo(_journalPath).Length : 0;
            // A leftover .old means a compaction stopped partway, so the snapshot is rewritten
            // even when nothing replayed.
            if (replayed > 0 || File.Exists(_journalPath + ".old"))
            {
                try
                {
                    WriteSnapshot(_map.ToArray());
                    TryDelete(_journalPath);
                    TryDelete(_journalPath + ".old");
                    _journalBytes = 0;
                }
                catch (Exception ex) { Log?.Invoke($"[Index] Could not compact {Path.GetFileName(_snapshotPath)}: {ex.Message}"); }
            }

            _timer.Change(FlushInterval, FlushInterval);
        }
    }

    private bool TryReadSnapshot(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            if (fs.Length < 16) return false;
            // Header and entries pass through the CRC wrapper; the trailer is read from the raw
            // stream below so it is not part of its own checksum.
            using var body = new CrcStream(fs, leaveOpen: true);
            using (var r = new BinaryReader(body, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                if (r.ReadUInt32() != Magic ||
                    r.ReadUInt16() != FormatVersion ||
                    r.ReadUInt16() != _schema ||
                    r.ReadUInt16() != _valueLength) return false;

                var count = r.ReadInt32();
                // A negative count or one above twice the ceiling rejects the file before anything
                // is allocated for it.
                if (count < 0 || count > _maxEntries * 2) return false; // implausible count
                var entries = new Dictionary<string, byte[]>(count, IndexScope.PathComparer);
                for (var i = 0; i < count; i++)
                {
                    var key = Bin.ReadString(r);
                    var value = r.ReadBytes(_valueLength);
                    if (value.Length != _valueLength) return false;
                    entries[key] = value;
                }
                var computed = body.Crc;
                var trailer = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true).ReadUInt32();
                if (trailer != computed) return false;
                // Merged into the table only once the whole file checked out.
                foreach (var kv in entries) _map[kv.Key] = kv.Value;
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Replays one journal file; a record with a length or CRC that does not check out ends
    /// the run, which is what a crash in mid-append leaves. Records only ever touch their
    /// own key, so whatever is here is at least as new as what the snapshot holds.
    /// </summary>
    private int ReplayJournal(string path)
    {
        if (!File.Exists(path)) return 0;
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (IOException) { return 0; }

        var applied = 0;
        var i = 0;
        // One record is op (1 byte), key length (2 bytes, low byte first), UTF-8 key, the value
        // for a put only, then a CRC32 of everything before it. A 3-byte key with 16-byte values
        // makes a 26-byte put and a 10-byte remove.
        while (i + 3 <= data.Length)
        {
            var start = i;
            var op = data[i++];
            var keyLen = data[i] | (data[i + 1] << 8); i += 2;
            var valueLen = op == OpPut ? _valueLength : 0;
            // An unknown op or a record running past the end stops the replay, since the
            // boundaries of any later records can no longer be found.
            if (op is not (OpPut or OpRemove or OpRemovePrefix) || i + keyLen + valueLen + 4 > data.Length) break;

            var end = i + keyLen + valueLen;
            var crc = BitConverter.ToUInt32(data, end);
            if (Crc32.Compute(data.AsSpan(start, end - start)) != crc) break;

            var key = System.Text.Encoding.UTF8.GetString(data, i, keyLen);
            switch (op)
            {
                case OpPut:
                    // Replay keeps Set's ceiling: a new key beyond it is skipped, while existing
                    // keys still update.
                    if (_map.ContainsKey(key) || _map.Count < _maxEntries) _map[key] = data.AsSpan(i + keyLen, valueLen).ToArray();
                    break;
                case OpRemove:
                    _map.Remove(key);
                    break;
                case OpRemovePrefix:
                    RemovePrefixCore(key);
                    break;
            }

            applied++;
            i = end + 4;
        }
        return applied;
    }

    public bool TryGet(string key, out byte[] value)
    {
        lock (_lock) return _map.TryGetValue(key, out value!);
    }

    /// <returns>False when the table is already at its ceiling and the key is new.</returns>
    public bool Set(string key, byte[] value)
    {
        if (value.Length != _valueLength) throw new ArgumentException("Wrong value length.", nameof(value));
        lock (_lock)
        {
            if (_disposed) return false;
            // At the ceiling only keys already present can be overwritten.
            if (!_map.ContainsKey(key) && _map.Count >= _maxEntries) return false;
            // The caller's array is kept as is, and TryGet hands out that same array.
            _map[key] = value;
            AppendRecord(OpPut, key, value);
            return true;
        }
    }

    public bool Remove(string key)
    {
        lock (_lock)
        {
            // Removing a missing key writes nothing to the journal.
            if (_disposed || !_map.Remove(key)) return false;
            AppendRecord(OpRemove, key, null);
            return true;
        }
    }

    /// <summary>Drops every entry at <paramref name="prefix"/> or below it; returns how many.</summary>
    public int RemovePrefix(string prefix)
    {
        lock (_lock)
        {
            if (_disposed) return 0;
            var n = RemovePrefixCore(prefix);
            if (n > 0) AppendRecord(OpRemovePrefix, prefix, null);
            return n;
        }
    }

    private int RemovePrefixCore(string prefix)
    {
        // Matching on prefix plus '/' keeps siblings: removing a/b drops a/b and a/b/c but leaves
        // a/bc.
        var child = prefix.EndsWith('/') ? prefix : prefix + "/";
        // Keys are collected first because the Dictionary cannot be changed while it is
        // enumerated.
        List<string>? doomed = null;
        foreach (var key in _map.Keys)
        {
            if (key.Equals(prefix, StorageRouter.PathComparison) || key.StartsWith(child, StorageRouter.PathComparison)) (doomed ??= new()).Add(key);
        }
        if (doomed == null) return 0;
        foreach (var key in doomed) _map.Remove(key);
        return doomed.Count;
    }

    /// <summary>Copy taken under the lock; callers enumerate without it.</summary>
    public KeyValuePair<string, byte[]>[] Snapshot()
    {
        lock (_lock) return _map.ToArray();
    }

    public void Clear()
    {
        // Waits for a running compaction and holds off new ones, so none can write back the
        // entries cleared here.
        SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref _compacting, 1, 0) == 0);
        try
        {
            lock (_lock)
            {
                _map.Clear();
                // Buffered records are dropped too, so they cannot reappear in a journal after the
                // files are deleted.
                _buffer.SetLength(0);
                _journalBytes = 0;
                TryDelete(_journalPath);
                TryDelete(_journalPath + ".old");
                TryDelete(_snapshotPath);
                TryDelete(AtomicFile.BackupPath(_snapshotPath));
            }
        }
        finally
        {
            Volatile.Write(ref _compacting, 0);
        }
    }

    private void AppendRecord(byte op, string key, byte[]? value)
    {
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
        if (keyBytes.Length > ushort.MaxValue) return; // too long for the two-byte length
        // Sized for op, two length bytes, key, optional value and the four CRC bytes.
        var body = new byte[1 + 2 + keyBytes.Length + (value?.Length ?? 0) + 4];
        body[0] = op;
        body[1] = (byte)keyBytes.Length;
        body[2] = (byte)(keyBytes.Length >> 8);
        keyBytes.CopyTo(body, 3);
        value?.CopyTo(body, 3 + keyBytes.Length);
        var crc = Crc32.Compute(body.AsSpan(0, body.Length - 4));
        BitConverter.TryWriteBytes(body.AsSpan(body.Length - 4), crc);
        _buffer.Write(body, 0, body.Length);
        if (_buffer.Length > FlushThresholdBytes) FlushBufferLocked();
    }

    // A failed append is not retried: the records are covered by the next snapshot, which is
    // written from the in-memory table whether or not the journal caught up.
    private void FlushBufferLocked()
    {
        if (_buffer.Length == 0) return;
        try
        {
            // Opened per flush in append mode, so existing journal bytes are never rewritten here.
            using (var fs = new FileStream(_journalPath, FileMode.Append, FileAccess.Write, FileShare.Read, 1 << 16))
            {
                _buffer.Position = 0;
                _buffer.CopyTo(fs);
                fs.Flush();
                // Counted once written; this total is what triggers compaction.
                _journalBytes += _buffer.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"[Index] Could not append to {Path.GetFileName(_journalPath)}: {ex.Message}");
            // Still counted, so compaction and shutdown know the snapshot lacks these changes.
            _journalBytes += _buffer.Length;
        }
        finally
        {
            _buffer.SetLength(0);
        }
    }

    /// <summary>
    /// Pushes buffered journal records out now instead of waiting for the timer.
    /// </summary>
    public void Flush()
    {
        lock (_lock) FlushBufferLocked();
    }

    private void Tick()
    {
        try
        {
            lock (_lock)
            {
                if (_disposed) return;
                FlushBufferLocked();
                // Compaction runs outside the lock so writing the snapshot does not block Set and
                // Remove.
                if (_journalBytes < CompactThresholdBytes) return;
            }
            Compact();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[Index] Background flush failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshot first, then the journal. A crash between the two just leaves the old journal
    /// behind, and replaying it again over the new snapshot changes nothing since each
    /// record carries its own absolute value.
    /// </summary>
    private void Compact()
    {
        // Only one compaction runs at a time; timer callbacks can overlap, and a second one just
        // returns.
        if (Interlocked.CompareExchange(ref _compacting, 1, 0) != 0) return;
        try
        {
            KeyValuePair<string, byte[]>[] snapshot;
            lock (_lock)
            {
                // A .old journal still present means an earlier compaction did not finish, and
                // renaming again would overwrite it.
                if (_disposed || File.Exists(_journalPath + ".old")) return;
                FlushBufferLocked();
                snapshot = _map.ToArray();
                // Renamed under the lock, so later records land in a fresh journal while .old
                // covers only what this snapshot holds.
                if (File.Exists(_journalPath)) File.Move(_journalPath, _journalPath + ".old");
                _journalBytes = 0;
            }
            WriteSnapshot(snapshot);
            // Deleted only after the snapshot is written; if writing throws, .old stays for the
            // next Load to replay.
            TryDelete(_journalPath + ".old");
        }
        finally
        {
            Volatile.Write(ref _compacting, 0);
        }
    }

    // The body is CRC'd as it is written: a snapshot that is truncated or edited out of
    // band fails this on the next start, which falls back to the backup copy or rebuilding
    // rather than taking whatever happens to be in the file.
    private void WriteSnapshot(KeyValuePair<string, byte[]>[] entries)
    {
        AtomicFile.Write(_snapshotPath, stream =>
        {
            var buf = new BufferedStream(stream, 1 << 16);
            using (var body = new CrcStream(buf, leaveOpen: true))
            {
                using (var w = new BinaryWriter(body, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    w.Write(Magic);
                    w.Write(FormatVersion);
                    w.Write(_schema);
                    w.Write((ushort)_valueLength);
                    w.Write(entries.Length);
                    foreach (var kv in entries)
                    {
                        Bin.WriteString(w, kv.Key, ushort.MaxValue);
                        w.Write(kv.Value);
                    }
                    // Flushed so every body byte has passed through the CRC wrapper before its
                    // value is read below.
                    w.Flush();
                }
                // The trailer goes to the buffer beneath the CRC wrapper, so the stored CRC covers
                // the body only, matching how TryReadSnapshot checks it.
                using var tw = new BinaryWriter(buf, System.Text.Encoding.UTF8, leaveOpen: true);
                tw.Write(body.Crc);
                tw.Flush();
                buf.Flush();
            }
        }, true, true);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Marked disposed first so Set, Remove and the timer stop changing the table before
            // the final snapshot.
            _disposed = true;
            _timer.Dispose();
            // Buffered records go to the journal first, so the check below sees them and
            // the final snapshot covers them.
            FlushBufferLocked();
        }
        // Waits for a running compaction so its older snapshot cannot land after this one.
        SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref _compacting, 1, 0) == 0);
        try
        {
            KeyValuePair<string, byte[]>[] snapshot;
            lock (_lock) snapshot = _map.ToArray();
            // Skipped when nothing was journaled since the last snapshot, so an idle shutdown
            // leaves the file as it is.
            if (_journalBytes > 0 || File.Exists(_journalPath + ".old"))
            {
                WriteSnapshot(snapshot);
                TryDelete(_journalPath);
                TryDelete(_journalPath + ".old");
            }
        }
        catch (Exception ex) { Log?.Invoke($"[Index] Could not write {Path.GetFileName(_snapshotPath)} on shutdown: {ex.Message}"); }
        finally
        {
            Volatile.Write(ref _compacting, 0);
        }
    }

    /// <summary>Crc32 over every byte read from or written to the wrapped stream.</summary>
    private sealed class CrcStream : Stream
    {
        private readonly Stream _inner;
        private readonly bool _leaveOpen;

        public CrcStream(Stream inner, bool leaveOpen) { _inner = inner; _leaveOpen = leaveOpen; }

        /// <summary>
        /// Starts at zero and is updated on every read or write, so each instance covers exactly
        /// the bytes that passed through it.
        /// </summary>
        public uint Crc { get; private set; }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = _inner.Read(buffer, offset, count);
            if (n > 0) Crc = Crc32.Update(Crc, buffer.AsSpan(offset, n));
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Crc = Crc32.Update(Crc, buffer.AsSpan(offset, count));
            _inner.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_leaveOpen) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
