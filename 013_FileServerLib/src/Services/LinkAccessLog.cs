using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FileServerLib.Services;

/// <summary>
/// One download made through a shared link. Read back as a newest-first list
/// by the management API.
/// </summary>
public sealed class LinkAccessRecord
{
    public DateTime TimeUtc { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Ip { get; set; }
    public string? UserAgent { get; set; }
    public long Bytes { get; set; }
    public string Result { get; set; } = string.Empty;
    public string? Visitor { get; set; }
    public string? File { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Per-link access history, one JSON-lines file per link under
/// <c>.fsdata/linklogs</c>. Records only events that really arrived at the
/// server: page opens, downloads, ZIP requests, completed and stopped
/// transfers.
///
/// Every file is hard-capped to <see cref="MaxRecords"/> entries; once it grows
/// past that (plus slack) the oldest lines are dropped. Deleting a link deletes
/// its file. An unknown id reads as empty.
/// </summary>
public sealed class LinkAccessLog
{
    public const int MaxRecords = 1000;
    public const int MaxUserAgentLength = 120;
    public const int MaxVisitorLength = 60;
    public const int MaxMessageLength = 500;

    /// <summary>
    /// Compaction waits for this many lines over MaxRecords, so the file is rewritten once per 100
    /// appends instead of on every append.
    /// </summary>
    private const int CompactSlack = 100;
    private const long HardMaxFileBytes = 1_500_000;
    private const long CompactTargetBytes = 1_000_000;

    /// <summary>Rejected probes are the only events an attacker produces without limit, so their rate is what is bounded.</summary>
    private const int MaxNoiseRecordsPerMinute = 30;

    /// <summary>
    /// The id becomes a file name under _dir. Allowing only letters, digits, '_' and '-' (8 to 64
    /// characters) keeps separators and dots out of the path.
    /// </summary>
    private static readonly Regex SafeId = new("^[A-Za-z0-9_-]{8,64}$", RegexOptions.Compiled);

    private static readonly JsonSerializerOptions LineOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _dir;

    /// <summary>One lock per link, so appending to one file never waits on another.</summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.Ordinal);

    /// <summary>Logged lines per file, so a hot link is not recounted from disk on every record.</summary>
    private readonly ConcurrentDictionary<string, int> _counts = new(StringComparer.Ordinal);

    /// <summary>Recent probe count per link: (window start in ticks, records in the window).</summary>
    private readonly ConcurrentDictionary<string, (long Start, int Count)> _noise = new(StringComparer.Ordinal);

    public LinkAccessLog(string rootDirectory)
    {
        _dir = Path.Combine(rootDirectory, ".fsdata", "linklogs");
    }

    public static bool IsValidLinkId(string id) => id != null && SafeId.IsMatch(id);

    private string PathFor(string linkId) => Path.Combine(_dir, linkId + ".jsonl");

    private object LockFor(string linkId) => _locks.GetOrAdd(linkId, _ => new object());

    /// <summary>Removes control characters (keeping line breaks when allowed), bidi controls and clips to <paramref name="max"/>.</summary>
    public static string? CleanText(string? text, int max, bool keepNewLines = false)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // Capacity is capped by max because the loop stops there. The cleaned text can never be
        // longer.
        var sb = new StringBuilder(Math.Min(text.Length, max + 2));
        foreach (var ch in text)
        {
            // The limit counts characters that were kept, not characters read, so skipped control
            // and bidi characters don't use up the budget.
            if (sb.Length >= max) break;
            if (ch == '\r') continue;
            if (ch == '\t') { sb.Append(' '); continue; }
            if (ch == '\n') { sb.Append(keepNewLines ? '\n' : ' '); continue; }
            if (char.IsControl(ch)) continue;
            // bidi overrides and zero-width marks can disguise a file name or an address in a log viewer
            if (ch is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' or '\u200E' or '\u200F' or '\u061C') continue;
            sb.Append(ch);
        }
        // never leave a lone high surrogate at the end
        if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1])) sb.Length--;
        var result = sb.ToString().Trim();
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Appends one record. Never lets a logging failure reach the caller: a
    /// download is more important than its log line.
    /// </summary>
    /// <param name="visitor">The visitor the request arrived as, or null when nobody was signed in.</param>
    public void Append(string linkId, string action, string? ip, string? userAgent, long bytes, string result, string? visitor = null, string? file = null, string? note = null)
    {
        try
        {
            // Records with a malformed id are dropped silently, so they can never name a file
            // outside the log directory.
            if (!IsValidLinkId(linkId)) return;

            // Unknown ids and wrong passwords are the only flood an attacker controls, so only they are rate-limited.
            if (!(action is "denied" or "password_failed") || AllowNoise(linkId))
            {
                var line = new Line
                {
                    Time = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                    Action = CleanText(action, 24) ?? "unknown",
                    Ip = CleanText(ip, 64),
                    UserAgent = CleanText(userAgent, MaxUserAgentLength),
                    Bytes = Math.Max(0, bytes),
                    Result = CleanText(result, 40) ?? "unknown",
                    Visitor = CleanText(visitor, MaxVisitorLength),
                    File = CleanText(file, 255),
                    Note = CleanText(note, MaxMessageLength, keepNewLines: true)
                };
                // Every record is exactly one line. The serializer escapes any newline kept in
                // Note, so line counts equal record counts.
                var json = JsonSerializer.Serialize(line, LineOptions) + "\n";
                var path = PathFor(linkId);

                lock (LockFor(linkId))
                {
                    Directory.CreateDirectory(_dir);
                    // Only the first append for a link since start-up counts lines on disk. Later
                    // appends use the cached count.
                    if (!_counts.TryGetValue(linkId, out _))
                        _counts[linkId] = CountLines(path);

                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        var bytes2 = Encoding.UTF8.GetBytes(json);
                        fs.Write(bytes2, 0, bytes2.Length);
                    }

                    // Example: with MaxRecords 1000 and CompactSlack 100, the 1100th line triggers
                    // a rewrite back down to 1000 lines.
                    var lines = _counts.AddOrUpdate(linkId, 1, (_, old) => old + 1);
                    var overSize = lines >= MaxRecords + CompactSlack;
                    if (!overSize)
                    {
                        // a few very long user agents can outweigh many short ones
                        try { overSize = new FileInfo(path).Length > HardMaxFileBytes; } catch (IOException) { }
                    }
                    if (overSize)
                        Compact(linkId, path);
                }
            }
        }
        catch
        {
            // logging must never affect the transfer itself
        }
    }

    /// <summary>
    /// Rejected probes always produce a record, so an attacker cycling source
    /// addresses could grow the log faster than any per-link count suggests.
    /// This bounds that one event type only; real requests are never dropped.
    /// </summary>
    private bool AllowNoise(string linkId)
    {
        // The window is fixed and starts at the first probe. Within one minute the 31st probe and
        // later ones are not logged, and after a minute the count restarts at 1.
        var now = DateTime.UtcNow.Ticks;
        var window = TimeSpan.FromMinutes(1).Ticks;
        var allowed = true;
        _noise.AddOrUpdate(linkId, _ => (now, 1), (_, current) =>
        {
            if (now - current.Start > window)
            {
                return (now, 1);
            }
            if (current.Count >= MaxNoiseRecordsPerMinute)
            {
                allowed = false;
                return current;
            }
            return (current.Start, current.Count + 1);
        });
        // Past 5000 tracked links, entries idle for more than five windows are dropped to bound
        // memory.
        if (_noise.Count > 5000)
            foreach (var entry in _noise)
                if (now - entry.Value.Start > window * 5)
                    _noise.TryRemove(entry.Key, out _);
        return allowed;
    }

    private static int CountLines(string path)
    {
        try
        {
            // Empty lines are not counted, matching Compact and Read, which skip them too.
            return File.Exists(path) ? System.Linq.Enumerable.Count(File.ReadLines(path, Encoding.UTF8), l => l.Length > 0) : 0;
        }
        catch (IOException)
        {
            // An unreadable file counts as 0 lines. Compaction then depends on the size check or
            // on later appends.
            return 0;
        }
    }

    /// <summary>Rewrites the file keeping only the newest <see cref="MaxRecords"/> lines.</summary>
    private void Compact(string linkId, string path)
    {
        // This runs inside the per-link lock taken by Append, so no append can land between the
        // read and the replace.
        var lines = System.Linq.Enumerable.Where(File.ReadAllLines(path, Encoding.UTF8), l => l.Length > 0).ToList();
        var skip = Math.Max(0, lines.Count - MaxRecords);
        // A few very long user agents can outweigh many short ones, so the result is also held to a byte budget.
        var kept = new List<string>();
        long bytes = 0;
        // This walks from the newest line and stops at the first one over budget. What is kept is
        // always an unbroken run of the most recent records.
        for (var i = lines.Count - 1; i >= skip; i--)
        {
            bytes += lines[i].Length + 1;
            if (bytes > CompactTargetBytes) break;
            kept.Add(lines[i]);
        }
        // Restores oldest-first order, so appends keep going to the end.
        kept.Reverse();

        // The new content goes to a uniquely named file first and is then moved over the log. A
        // reader sees either the old file or the new one, never half of one.
        var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try
        {
            File.WriteAllText(tmp, string.Concat(System.Linq.Enumerable.Select(kept, l => l + "\n")), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
            // The cached count changes only after the move succeeds. If the write fails, the old
            // count and file stay together.
            _counts[linkId] = kept.Count;
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Newest-first records for the inspector. An unknown id simply has none.</summary>
    public List<LinkAccessRecord> Read(string linkId, int limit)
    {
        var records = new List<LinkAccessRecord>();
        if (!IsValidLinkId(linkId)) return records;
        // Example: a limit of 0 becomes 1, and 5000 becomes 1000.
        limit = Math.Clamp(limit, 1, MaxRecords);

        List<string> lines;
        try
        {
            // The read happens under the append lock so it can't see a file halfway through a
            // compaction.
            lock (LockFor(linkId))
            {
                var path = PathFor(linkId);
                if (!File.Exists(path)) return records;
                lines = File.ReadAllLines(path, Encoding.UTF8).ToList();
            }
        }
        catch (IOException)
        {
            return records;
        }

        // Reading from the end gives newest first and stops as soon as limit records are
        // collected.
        for (var i = lines.Count - 1; i >= 0 && records.Count < limit; i--)
        {
            if (lines[i].Length == 0) continue;
            try
            {
                var line = JsonSerializer.Deserialize<Line>(lines[i], LineOptions);
                if (line == null) continue;
                // A time that fails to parse leaves the record at DateTime's default value rather
                // than dropping it.
                DateTime.TryParse(line.Time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp);
                records.Add(new LinkAccessRecord
                {
                    TimeUtc = stamp,
                    Action = line.Action,
                    Ip = line.Ip,
                    UserAgent = line.UserAgent,
                    Bytes = line.Bytes,
                    Result = line.Result,
                    Visitor = line.Visitor,
                    File = line.File,
                    Note = line.Note
                });
            }
            catch (JsonException)
            {
                // skip a damaged line instead of failing the whole history
            }
        }
        return records;
    }

    /// <summary>Called when a link is revoked.</summary>
    public void Delete(string linkId)
    {
        try
        {
            if (!IsValidLinkId(linkId)) return;
            lock (LockFor(linkId))
            {
                var path = PathFor(linkId);
                if (File.Exists(path)) File.Delete(path);
                _counts.TryRemove(linkId, out _);
            }
            _noise.TryRemove(linkId, out _);
            // The lock object is dropped only after it is released. A later Append for the same id
            // gets a fresh one.
            _locks.TryRemove(linkId, out _);
        }
        catch
        {
            // a stray history file can wait until the next access
        }
    }

    /// <summary>Removes files whose link no longer exists. Run once at start-up.</summary>
    public int PruneOrphans(ICollection<string> liveLinkIds)
    {
        var removed = 0;
        try
        {
            if (!Directory.Exists(_dir)) return 0;
            var live = new HashSet<string>(liveLinkIds, StringComparer.Ordinal);
            foreach (var file in Directory.EnumerateFiles(_dir, "*.jsonl"))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (!live.Contains(id))
                {
                    Delete(id);
                    // The file is counted only if it is really gone, because Delete swallows its
                    // own failures.
                    if (!File.Exists(file)) removed++;
                }
            }
            // partial rewrites left behind by a crash
            foreach (var tmp in Directory.EnumerateFiles(_dir, "*.tmp"))
                try { File.Delete(tmp); } catch { }
        }
        catch
        {
        }
        return removed;
    }

    /// <summary>
    /// Short JSON names keep each line small. Renaming them makes existing log files unreadable.
    /// </summary>
    private sealed class Line
    {
        [JsonPropertyName("t")] public string Time { get; set; } = string.Empty;
        [JsonPropertyName("a")] public string Action { get; set; } = string.Empty;
        [JsonPropertyName("ip")] public string? Ip { get; set; }
        [JsonPropertyName("ua")] public string? UserAgent { get; set; }
        [JsonPropertyName("b")] public long Bytes { get; set; }
        [JsonPropertyName("r")] public string Result { get; set; } = string.Empty;
        [JsonPropertyName("v")] public string? Visitor { get; set; }
        [JsonPropertyName("f")] public string? File { get; set; }
        [JsonPropertyName("n")] public string? Note { get; set; }
    }
}
