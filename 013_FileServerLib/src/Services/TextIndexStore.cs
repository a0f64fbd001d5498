using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace FileServerLib.Services;

/// <summary>The content index of one shared folder, kept in a hidden <c>.fsdata/index</c>
/// directory. Every flush appends new immutable segment files and rewrites the manifest;
/// compaction merges the segments into new ones and retires the old files. The
/// <see cref="Log"/> callback is the only reporting channel.</summary>
internal sealed class TextIndexStore : IDisposable
{
    public const int FormatVersion = 1;
    public const int ExtractorVersion = 1;

    /// <summary>Hard cap on indexed documents per folder.</summary>
    public const int MaxDocuments = 400_000;

    /// <summary>Extracted characters per segment and flush batch; bounds the writer's
    /// document buffer and makes huge corpora flush as a series of small segments.</summary>
    private const long BatchChars = 3_000_000;

    /// <summary>Above this many segments, <see cref="NeedsCompaction"/> asks for a merge.</summary>
    private const int CompactMaxSegments = 12;

    private readonly object _gate = new();
    private readonly object _ioGate = new(); // serializes open/flush/compact/wipe
    private readonly string _directory;
    private readonly string _manifestPath;
    // ---- guarded by _gate -------------------------------------------------------------------
    private readonly Dictionary<string, IndexDoc> _docs = new(IndexScope.PathComparer);
    /// <summary>Added or changed documents (with their text) that are not yet written to a segment.</summary>
    private readonly Dictionary<string, IndexDoc> _pending = new(IndexScope.PathComparer);
    private readonly HashSet<string> _tombstones = new(IndexScope.PathComparer);
    private TextSegment[] _segments = Array.Empty<TextSegment>();
    private IndexManifest _manifest = new() { ExtractorVersion = ExtractorVersion };
    private long _pendingChars;
    private bool _disposed;

    public TextIndexStore(string rootDirectory)
    {
        _directory = System.IO.Path.Combine(System.IO.Path.GetFullPath(rootDirectory), ".fsdata", "index");
        _manifestPath = System.IO.Path.Combine(_directory, "manifest.json");
    }

    /// <summary>Reports status and problems (wired by the host to its log).</summary>
    public Action<string>? Log { get; set; }

    /// <summary>True when the index lives on disk; false in memory-only mode (unwritable
    /// folder), which never touches the hidden directory.</summary>
    public bool Persistent { get; private set; }

    /// <summary>True when a damaged or foreign index was discarded at open; the host then
    /// starts a full build.</summary>
    public bool WasRebuilt { get; private set; }
    public int DocumentCount { get { lock (_gate) return _docs.Count; } }
    public int SkippedCount { get { lock (_gate) return _docs.Values.Count(d => d.IsSkipped); } }
    public int OcrTextCount { get { lock (_gate) return _docs.Values.Count(d => d.IsOcr && d.HasText); } }
    public int PendingCount { get { lock (_gate) return _pending.Count; } }
    public long PendingChars => Interlocked.Read(ref _pendingChars);
    /// <summary>
    /// _segments is only ever swapped as a whole array, so lock-free readers see one consistent
    /// array.
    /// </summary>
    public int SegmentCount => _segments.Length;
    public long DiskBytes => _segments.Sum(s => s.TotalLength);
    public DateTime? LastReconcileUtc { get { lock (_gate) return _manifest.LastReconcileUtc; } }

    /// <summary>Loads the store: manifest and segments, then replays them into the live state.
    /// A damaged manifest or segment, or a format/extractor-version mismatch, discards the
    /// whole index (the host rebuilds). Unreferenced segment and temporary files are removed.</summary>
    public void Open()
    {
        lock (_ioGate)
        {
            try { System.IO.Directory.CreateDirectory(_directory); }
            catch (Exception ex) // read-only or read-restricted folder: memory-only index
            {
                Persistent = false;
                Log?.Invoke("[Index] The index folder is not usable (" + ex.Message + "); searching works but the index is not kept.");
                return;
            }
            Persistent = true;
            try
            {
                var manifest = AtomicFile.ReadJson<IndexManifest>(_manifestPath, null);
                // With no manifest this is a fresh index. With keep null, every .fsx and .tmp file
                // is removed.
                if (manifest is null) { DeleteStrayFiles(null); return; }
                if (manifest.Format != FormatVersion || manifest.ExtractorVersion != ExtractorVersion)
                {
                    Log?.Invoke("[Index] The index was built by another version; it is rebuilt.");
                    WipeLocked(markRebuilt: true);
                    return;
                }
                var segments = new List<TextSegment>();
                try
                {
                    foreach (var ms in manifest.Segments)
                    {
                        // Only the file name from the manifest is used, so segments always open
                        // inside the index directory.
                        string path = System.IO.Path.Combine(_directory, System.IO.Path.GetFileName(ms.File));
                        segments.Add(TextSegment.Open(ms.Id, path));
                    }
                }
                catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException or UnauthorizedAccessException)
                {
                    // Segments opened before the failure are closed before the wipe.
                    foreach (var s in segments) s.Dispose();
                    Log?.Invoke("[Index] The index is damaged (" + ex.Message + "); it is rebuilt.");
                    WipeLocked(markRebuilt: true);
                    return;
                }
                lock (_gate)
                {
                    _manifest = manifest;
                    _segments = segments.ToArray();
                    Replay(segments);
                }
                // The keep set matches file names without regard to case.
                DeleteStrayFiles(manifest.Segments.Select(s => System.IO.Path.GetFileName(s.File)).ToHashSet(StringComparer.OrdinalIgnoreCase));
                return;
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or System.Text.Json.JsonException or System.IO.IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("[Index] The index manifest is damaged (" + ex.Message + "); it is rebuilt.");
                WipeLocked(markRebuilt: true);
            }
        }
    }

    /// <summary>Rebuilds the live state from a committed segment list; a later segment's copy
    /// of a path replaces the earlier one, which is marked dead.</summary>
    private void Replay(List<TextSegment> segments)
    {
        var byId = segments.ToDictionary(s => s.Id);
        foreach (var seg in segments)
            foreach (var doc in seg.Docs)
            {
                // Manifest order is commit order, because flushes append. A later copy of a path
                // therefore replaces the earlier one, and the earlier copy is marked dead in its
                // own segment.
                if (_docs.Remove(doc.Path, out var previous) && byId.TryGetValue(previous.SegmentId, out var oldSeg))
                    oldSeg.MarkDead(previous.Local);
                // A deletion record is dead itself and leaves the path out of _docs.
                if (doc.IsDeleted) seg.MarkDead(doc.Local);
                else _docs[doc.Path] = doc;
            }
    }

    /// <summary>Removes segment files (<c>.fsx</c>) no longer referenced by the manifest and
    /// leftover temporary files (<c>.tmp</c>).</summary>
    private void DeleteStrayFiles(HashSet<string>? keep)
    {
        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(_directory))
            {
                string name = System.IO.Path.GetFileName(path);
                // The manifest and files named "manifest.json.*" are never deleted here.
                if (name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("manifest.json.", StringComparison.OrdinalIgnoreCase)) continue;
                if (keep is not null && keep.Contains(name)) continue;
                if (name.EndsWith(".fsx", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                { System.IO.File.Delete(path); }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { /* still in use; retried next start */ }
    }

    /// <summary>Deletes the whole index (rebuild request, broken data).</summary>
    public void Wipe() { lock (_ioGate) WipeLocked(markRebuilt: false); }

    private void WipeLocked(bool markRebuilt)
    {
        TextSegment[] segs;
        lock (_gate)
        {
            segs = _segments;
            _segments = Array.Empty<TextSegment>();
            _docs.Clear(); _pending.Clear(); _tombstones.Clear();
            // PendingChars is also read without the lock, through Interlocked.Read.
            Interlocked.Exchange(ref _pendingChars, 0);
            _manifest = new IndexManifest { ExtractorVersion = ExtractorVersion };
        }
        // Segments are retired before the files are deleted. Files still held stay until the next
        // Open.
        foreach (var s in segs) s.Retire(); // deferred delete; readers still in flight finish theirs
        if (Persistent)
        {
            try
            {
                foreach (var path in System.IO.Directory.EnumerateFiles(_directory))
                {
                    try { System.IO.File.Delete(path); }
                    catch { /* still in use */ }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { /* remaining files are unreferenced */ }
        }
        if (markRebuilt) WasRebuilt = true;
    }

    // ---- reads ------------------------------------------------------------------------------

    /// <summary>A status snapshot (size, modification time, flags) for a path, or null.</summary>
    public IndexDoc? Get(string path) { lock (_gate) return _docs.GetValueOrDefault(path); }

    /// <summary>Stores or replaces one document. Returns false when a <b>new</b> document
    /// would exceed <see cref="MaxDocuments"/>.</summary>
    public bool Upsert(IndexDoc meta, string? text)
    {
        lock (_gate)
        {
            if (_disposed) return false;
            _docs.TryGetValue(meta.Path, out var old);
            // The cap only blocks new paths; a document already indexed can still be replaced when
            // the store is full.
            if (old is null && _docs.Count >= MaxDocuments) return false;
            // SegmentId 0 means pending and greater than 0 means committed, so only a committed
            // copy has a segment entry to kill.
            if (old is not null && old.SegmentId > 0)
                SegmentById(old.SegmentId)?.MarkDead(old.Local);
            // The previous pending text is subtracted first, so PendingChars counts each path
            // once.
            if (_pending.TryGetValue(meta.Path, out var prev) && prev.PendingText is not null)
                Interlocked.Add(ref _pendingChars, -prev.PendingText.Length);
            bool hasText = !string.IsNullOrEmpty(text);
            // Bit 4 follows whether this version has text; empty text clears it.
            var doc = meta with { SegmentId = 0, Local = 0, PendingText = hasText ? text : null,
                Flags = (byte)(hasText ? meta.Flags | 4 : meta.Flags & ~4),
                TextLength = hasText ? text!.Length : 0 };
            _docs[meta.Path] = doc;
            _pending[meta.Path] = doc;
            // Adding a path again cancels its pending deletion.
            _tombstones.Remove(meta.Path);
            if (hasText) Interlocked.Add(ref _pendingChars, text!.Length);
            return true;
        }
    }

    public bool Remove(string path) { lock (_gate) return RemoveLocked(path); }

    public int RemovePrefix(string prefix)
    {
        lock (_gate)
        {
            List<string>? victims = null; // no list until a match
            foreach (var key in _docs.Keys)
                if (IndexScope.IsUnder(key, prefix)) (victims ??= new()).Add(key);
            if (victims is null) return 0;
            foreach (var p in victims) RemoveLocked(p);
            return victims.Count;
        }
    }

    private bool RemoveLocked(string path)
    {
        if (!_docs.Remove(path, out var doc)) return false;
        if (doc.SegmentId > 0) SegmentById(doc.SegmentId)?.MarkDead(doc.Local);
        if (_pending.Remove(path, out var pending) && pending.PendingText is not null)
            Interlocked.Add(ref _pendingChars, -pending.PendingText.Length);
        // A tombstone is recorded even for a document that was only pending. Flush then writes a
        // deletion record for the path.
        _tombstones.Add(path);
        return true;
    }

    private TextSegment? SegmentById(int id)
    {
        foreach (var s in _segments) if (s.Id == id) return s;
        return null;
    }

    /// <summary>The documents under a prefix (path + metadata without text), optionally
    /// only the direct children.</summary>
    public List<IndexDoc> Snapshot(string prefix, bool recursive)
    {
        var result = new List<IndexDoc>();
        lock (_gate)
        {
            foreach (var doc in _docs.Values)
            {
                if (prefix == "/")
                {
                    // Paths start with '/'. Non-recursively, "/a.txt" is kept and "/d/a.txt" is
                    // skipped.
                    if (!recursive && doc.Path.IndexOf('/', 1) >= 0) continue;
                }
                else
                {
                    if (!IndexScope.IsUnder(doc.Path, prefix)) continue;
                    // Under prefix "/d", a non-recursive listing keeps "/d" and "/d/x" and skips
                    // "/d/e/x".
                    if (!recursive && doc.Path.Length != prefix.Length
                        && doc.Path.IndexOf('/', prefix.Length + 1) >= 0) continue;
                }
                result.Add(doc);
            }
        }
        return result;
    }

    /// <summary>The stored text of a document, or null when it is gone. A document moved to
    /// another segment in the meantime is looked up once more in its current version.</summary>
    public string? ReadText(IndexDoc doc)
    {
        // A snapshot can point at a segment that compaction has since retired. One retry with the
        // current version of the path covers that case.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (doc.SegmentId == 0) return doc.PendingText;
            foreach (var seg in _segments)
            {
                // TryAcquire fails for a retired segment. The loop then falls through to the
                // re-lookup.
                if (seg.Id == doc.SegmentId && seg.TryAcquire())
                {
                    try { return seg.ReadText(doc); }
                    finally { seg.Release(); }
                }
            }
            var current = Get(doc.Path);
            // The same instance means there is no newer version to try.
            if (current is null || ReferenceEquals(current, doc)) return null;
            doc = current;
        }
        return null;
    }

    /// <summary>Documents that may contain <paramref name="literal"/>: the segment hits plus
    /// all pending documents. Null when the query cannot be narrowed (search everything).</summary>
    public List<IndexDoc>? Candidates(string literal)
    {
        var terms = BuildTerms(literal);
        // Queries under 3 characters yield no trigrams, and null means search everything.
        if (terms.Count == 0) return null;
        var result = new List<IndexDoc>();
        var segments = _segments;
        foreach (var seg in segments)
        {
            if (!seg.TryAcquire()) continue;
            try
            {
                int[]? hits;
                try { hits = seg.Intersect(terms); }
                catch (Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException)
                {
                    Log?.Invoke($"[Index] Segment {seg.Id} could not be read ({ex.Message}); searching all documents instead.");
                    // A single unreadable segment makes the whole query unnarrowed, so results
                    // never silently miss documents.
                    return null;
                }
                if (hits is null) return null;
                foreach (int local in hits)
                    if (local < seg.Docs.Length && !seg.IsDead(local))
                        result.Add(seg.Docs[local]);
            }
            finally { seg.Release(); }
        }
        // Pending documents have no trigram index and are always candidates. The caller still has
        // to check their text.
        lock (_gate) result.AddRange(_pending.Values);
        return result;
    }

    // ---- fold + term layer -------------------------------------------------------------------

    /// <summary>Up to 64 distinct query trigrams over the folded query text.</summary>
    public static List<uint> BuildTerms(string literal)
    {
        var result = new List<uint>();
        if (literal.Length < 3) return result;
        var folded = new char[literal.Length];
        for (int i = 0; i < literal.Length; i++) folded[i] = TextFold.Fold(literal[i]);
        var seen = new HashSet<uint>();
        for (int i = 0; i + 2 < folded.Length; i++) seen.Add(TextFold.Term(folded[i], folded[i + 1], folded[i + 2]));
        if (seen.Count <= 64) return seen.ToList();
        // Evenly spaced sample keeps the query bounded.
        double step = seen.Count / 64.0;
        var list = seen.ToList();
        for (int i = 0; i < 64; i++) result.Add(list[(int)(i * step)]);
        return result;
    }

    // ---- flush / compact ---------------------------------------------------------------------

    /// <summary>True while flushable changes exist.</summary>
    public bool HasUnflushedChanges { get { lock (_gate) return _pending.Count > 0 || _tombstones.Count > 0; } }

    /// <summary>Writes all pending changes as new segments, in batches of <see cref="BatchChars"/>.</summary>
    public void Flush()
    {
        if (!Persistent) return;
        lock (_ioGate)
        {
            IndexDoc[] pending;
            string[] tombstones;
            lock (_gate)
            {
                if (_disposed || (_pending.Count == 0 && _tombstones.Count == 0)) return;
                pending = _pending.Values.ToArray();
                // A path that was removed and then added again has a pending copy, which
                // supersedes the deletion, so no deletion record is written for it.
                tombstones = _tombstones.Where(t => !_pending.ContainsKey(t)).ToArray();
            }
            // Large corpora flush as a chain of segments so the writer's peak buffer stays bounded.
            var batches = new List<List<(IndexDoc Doc, string? Text)>>();
            var cur = new List<(IndexDoc, string?)>();
            long curChars = 0;
            foreach (var doc in pending)
            {
                cur.Add((doc, doc.PendingText));
                curChars += doc.PendingText?.Length ?? 0;
                // A batch closes only after reaching the limit, so it can exceed BatchChars by one
                // document's text. For example, 2.9M chars plus a 0.5M-char document gives a 3.4M
                // batch.
                if (curChars >= BatchChars) { batches.Add(cur); cur = new List<(IndexDoc, string?)>(); curChars = 0; }
            }
            // Deletion records are written so that replay after a restart drops the older copies
            // of these paths that are still in earlier segments.
            foreach (var path in tombstones) cur.Add((new IndexDoc { Path = path, Flags = 1 }, null));
            if (cur.Count > 0) batches.Add(cur);
            var created = new List<(TextSegment Seg, List<(IndexDoc Doc, string? Text)> Batch)>();
            try
            {
                foreach (var batch in batches)
                {
                    int genId;
                    // NextSegmentId lives in the manifest and is advanced under _gate. An id taken
                    // by a failed write is not handed out again by this instance.
                    lock (_gate) genId = _manifest.NextSegmentId++;
                    created.Add((TextSegment.Write(_directory, genId, batch), batch));
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
            {
                // Nothing has been committed at this point: pending entries and tombstones stay,
                // and the next Flush writes them again.
                foreach (var c in created) c.Seg.Retire();
                Log?.Invoke("[Index] Could not write an index segment: " + ex.Message);
                return;
            }
            lock (_gate)
            {
                foreach (var (seg, batch) in created)
                {
                    // This pairs seg.Docs[i] with batch[i], so it relies on the written segment
                    // keeping the batch order. Tombstones come last in the final batch, after
                    // every pending document.
                    for (int i = 0; i < seg.Docs.Length; i++)
                    {
                        var doc = seg.Docs[i];
                        if (doc.IsDeleted) { seg.MarkDead(i); continue; } // tombstone only
                        var input = batch[i].Doc;
                        // Both maps must still hold the exact instance that was written. If an
                        // Upsert or Remove ran during the write, the pending entry or the newer
                        // version stays as it is, and the copy just written is marked dead.
                        if (_pending.TryGetValue(doc.Path, out var p) && ReferenceEquals(p, input)
                            && _docs.TryGetValue(doc.Path, out var current) && ReferenceEquals(current, input))
                        {
                            _docs[doc.Path] = doc; _pending.Remove(doc.Path);
                            if (input.PendingText is not null) Interlocked.Add(ref _pendingChars, -input.PendingText.Length);
                        }
                        else seg.MarkDead(i); // replaced or removed while the file was written
                    }
                }
                foreach (var p in tombstones) _tombstones.Remove(p);
                _segments = _segments.Concat(created.Select(c => c.Seg)).ToArray();
            }
            // The manifest is written after the in-memory commit. Segment files it does not list
            // are deleted at the next Open.
            WriteManifestLocked();
        }
    }

    /// <summary>True when the segment count or the dead-document ratio calls for a merge.</summary>
    public bool NeedsCompaction
    {
        get
        {
            var segs = _segments;
            if (segs.Length > CompactMaxSegments) return true;
            long total = 0, live = 0;
            foreach (var s in segs) { total += s.Docs.Length; live += s.LiveCount; }
            // Ratio-based compaction needs at least 200 documents. For example, 1000 documents
            // with 599 live trigger a merge.
            return total >= 200 && live < total * 0.6; // >40% dead documents
        }
    }

    /// <summary>Merges all committed segments into new segments, dropping dead documents.
    /// Documents replaced or removed while the merge ran stay dead in the merged file — the
    /// old copy of a replacement is never resurrected.</summary>
    public void Compact()
    {
        if (!Persistent) return;
        lock (_ioGate)
        {
            TextSegment[] doomed;
            List<IndexDoc> live;
            lock (_gate)
            {
                if (_disposed) return;
                doomed = _segments;
                // Only committed documents are merged. Pending ones are left for Flush.
                live = _docs.Values.Where(d => d.SegmentId > 0).ToList();
            }
            if (doomed.Length == 0) return;
            // Batched merge: peak memory is one batch, not the whole store.
            var created = new List<(TextSegment Seg, List<(IndexDoc Doc, string? Text)> Batch)>();
            try
            {
                var batch = new List<(IndexDoc, string?)>();
                long batchChars = 0;
                void Finish()
                {
                    if (batch.Count == 0) return;
                    int id;
                    lock (_gate) id = _manifest.NextSegmentId++;
                    created.Add((TextSegment.Write(_directory, id, batch), batch));
                    batch = new List<(IndexDoc, string?)>(); batchChars = 0;
                }
                foreach (var doc in live)
                {
                    string? text = null;
                    if (doc.HasText)
                    {
                        text = ReadText(doc);
                        // A document skipped here is removed from _docs after the merge.
                        if (text is null) continue; // deleted or no longer readable
                    }
                    batch.Add((doc, text));
                    batchChars += text?.Length ?? 0;
                    if (batchChars >= BatchChars) Finish();
                }
                Finish();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
            {
                foreach (var c in created) c.Seg.Retire();
                Log?.Invoke("[Index] Compaction failed: " + ex.Message);
                return;
            }
            lock (_gate)
            {
                foreach (var (seg, batch) in created)
                {
                    for (int i = 0; i < seg.Docs.Length; i++)
                    {
                        var version = seg.Docs[i];
                        var src = batch[i].Doc;
                        // Still the live state; otherwise the merged copy is the dead one.
                        if (_docs.TryGetValue(version.Path, out var cur) && ReferenceEquals(cur, src))
                            _docs[version.Path] = version;
                        else seg.MarkDead(i);
                    }
                }
                var donePaths = created.SelectMany(c => c.Seg.Docs).Select(d => d.Path).ToHashSet(IndexScope.PathComparer);
                // Committed documents that were not written into a merged segment, such as those
                // with unreadable text, are dropped. Their segments are retired below.
                foreach (var old in live) // only those still committed (not replaced since)
                    if (!donePaths.Contains(old.Path) && _docs.TryGetValue(old.Path, out var cur) && ReferenceEquals(cur, old))
                        _docs.Remove(old.Path);
                // The list is replaced wholesale. Flush cannot append meanwhile because _ioGate is
                // held.
                _segments = created.Select(c => c.Seg).ToArray();
            }
            WriteManifestLocked();
            // Old segments are retired only after the new manifest has been written.
            foreach (var s in doomed) s.Retire(); // deferred delete; readers still in flight finish theirs
        }
    }

    public void SetReconciled(DateTime utc)
    {
        lock (_ioGate)
        {
            lock (_gate) _manifest.LastReconcileUtc = utc;
            WriteManifestLocked();
        }
    }

    private void WriteManifestLocked()
    {
        if (!Persistent) return;
        IndexManifest snapshot;
        lock (_gate)
        {
            // The manifest's segment list is always rebuilt from _segments, so it lists exactly
            // the committed segments.
            _manifest.Segments = _segments.Select(s => new ManifestSegment
            { Id = s.Id, File = System.IO.Path.GetFileName(s.FilePath), Docs = s.Docs.Length, Bytes = s.TotalLength }
            ).ToList();
            _manifest.Format = FormatVersion;
            _manifest.ExtractorVersion = ExtractorVersion;
            snapshot = new IndexManifest
            {
                Format = _manifest.Format, ExtractorVersion = _manifest.ExtractorVersion,
                CreatedUtc = _manifest.CreatedUtc, LastReconcileUtc = _manifest.LastReconcileUtc,
                NextSegmentId = _manifest.NextSegmentId,
                Segments = _manifest.Segments.ToList(), // detach from the mutable segment list
            };
        }
        try { AtomicFile.WriteJson(_manifestPath, snapshot, null); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Log?.Invoke("[Index] Could not write the index manifest: " + ex.Message); }
    }

    public void Dispose()
    {
        // Flush first, then seal the instance and close its segments.
        lock (_gate) { if (_disposed) return; }
        // Flush takes _ioGate itself, so it runs before _disposed is set. Otherwise it would
        // return early and drop pending changes.
        try { Flush(); } catch { /* best effort; whatever reached disk is consistent */ }
        lock (_ioGate)
        {
            lock (_gate)
            {
                _disposed = true;
                // Segments are disposed under both locks, so no Flush or Compact runs alongside.
                foreach (var s in _segments) s.Dispose();
                _segments = Array.Empty<TextSegment>();
            }
        }
    }
}
