using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace FileServerLib.Services.S3;

/// <summary>
/// Cache of S3 object ETags and per-object metadata, kept under .fsdata in
/// the root directory.
///
/// ETags are the MD5 of the content, as S3 defines them. Handlers never
/// hash. Until a hash is known they get a stand-in md5(size:mtime) tag, and
/// the file is scheduled to be hashed by one background worker. The worker
/// takes one file at a time from a bounded queue, off the request thread. A
/// hash found in the background is handed out only after
/// BackgroundPublishDelay.
///
/// Every recorded hash is appended to s3-etags.log and loaded back into
/// memory on first use, so it survives a restart.
/// </summary>
internal sealed class S3ObjectStore : IDisposable
{
	/// <summary>
	/// How many hash entries are kept in memory. At the cap an arbitrary
	/// tenth is dropped, and those files get re-hashed when next scheduled.
	/// This bounds memory growth.
	/// </summary>
	private const int MaxEtagEntries = 250_000;

	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		WriteIndented = false
	};

	private const int MaxLogLinesBeforeCompaction = 600_000;
	private const int HashBufferSize = 256 * 1024;

	private readonly string _etagLogPath;
	private readonly string _metaDirectory;
	private readonly long _backgroundHashMaxBytes;
	private readonly Action<string>? _log;

	private readonly ConcurrentDictionary<string, EtagEntry> _etags;
	private readonly ConcurrentQueue<string> _pendingLines = new();
	/// <summary>
	/// Ids of jobs queued or being hashed, keyed by path, size and ticks. A file is never queued
	/// twice for the same version.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _hashing = new(StringComparer.Ordinal);
	/// <summary>
	/// At most 1000 jobs wait. A job that is not accepted is not retried here; the file is
	/// scheduled again on a later ScheduleHash call.
	/// </summary>
	private readonly Channel<HashJob> _hashQueue = Channel.CreateBounded<HashJob>(new BoundedChannelOptions(1000)
	{
		FullMode = BoundedChannelFullMode.Wait,
		SingleReader = true
	});
	private readonly CancellationTokenSource _stop = new();
	private readonly Timer _flushTimer;
	private readonly object _loadLock = new();
	private readonly object _logLock = new();
	private bool _loaded;
	private int _hasherStarted;
	private int _logLines;
	private int _sweepShard;
	private bool _disposed;

	public S3ObjectStore(string rootDirectory, long backgroundHashMaxBytes, Action<string>? log)
	{
		string dataDir = Path.Combine(rootDirectory, ".fsdata");
		_etagLogPath = Path.Combine(dataDir, "s3-etags.log");
		_metaDirectory = Path.Combine(dataDir, "s3-meta");
		_backgroundHashMaxBytes = backgroundHashMaxBytes;
		_log = log;
		_etags = new ConcurrentDictionary<string, EtagEntry>(
			StorageRouter.PathComparison == StringComparison.OrdinalIgnoreCase
				? StringComparer.OrdinalIgnoreCase
				: StringComparer.Ordinal);
		_flushTimer = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
	}

	/// <summary>
	/// Returns the ETag from the cache and never hashes. A known hash for
	/// the same size and mtime is returned once its publish delay has
	/// passed. Otherwise the stand-in md5(size:mtime) tag is returned.
	/// </summary>
	public string GetEtag(string rel, long size, DateTime mtimeUtc)
	{
		EnsureLoaded();
		long ticks = mtimeUtc.Ticks;
		// AvailableAtTick 0 means usable at once. Entries loaded from the log and direct SetEtag
		// calls get 0.
		if (_etags.TryGetValue(rel, out EtagEntry e) && e.Size == size && e.Ticks == ticks &&
		    (e.AvailableAtTick == 0 || e.AvailableAtTick <= Environment.TickCount64))
		{
			return e.Etag;
		}
		return StandIn(size, ticks);
	}

	internal static TimeSpan BackgroundPublishDelay { get; set; } = TimeSpan.FromSeconds(20);

	/// <summary>
	/// The tag reported before a hash is known for a file. It is derived
	/// from size and mtime only. It is stable across requests and changes
	/// when the file is replaced with one of another size or mtime.
	/// </summary>
	public string StandInEtag(long size, DateTime mtimeUtc) => StandIn(size, mtimeUtc.Ticks);

	/// <summary>A published hash is known for this object: no background hash will be scheduled.</summary>
	public bool HasKnownEtag(string rel, long size, DateTime mtimeUtc)
	{
		EnsureLoaded();
		// Publish time is ignored here. A background hash still inside its delay counts as known,
		// so it is not hashed again.
		return _etags.TryGetValue(rel, out EtagEntry e) && e.Size == size && e.Ticks == mtimeUtc.Ticks;
	}

	/// <summary>
	/// For size 5 and ticks 100 this hashes the ASCII text "5:100". The "-1" suffix keeps it from
	/// ever matching a bare content MD5, which has no dash.
	/// </summary>
	private static string StandIn(long size, long ticks) =>
		S3Url.Hex(MD5.HashData(Encoding.ASCII.GetBytes(size.ToString(CultureInfo.InvariantCulture) + ":" +
		                                               ticks.ToString(CultureInfo.InvariantCulture)))) + "-1";

	/// <summary>Record a hash and queue it for the log. With publishLater it is handed out only after BackgroundPublishDelay.</summary>
	public void SetEtag(string rel, long size, DateTime mtimeUtc, string etag, bool publishLater = false)
	{
		EnsureLoaded();
		long ticks = mtimeUtc.Ticks;
		// An identical entry returns early so the log does not grow with duplicate lines.
		if (_etags.TryGetValue(rel, out EtagEntry existing) && existing.Size == size && existing.Ticks == ticks && existing.Etag == etag)
		{
			return;
		}
		if (_etags.Count >= MaxEtagEntries)
		{
			Evict();
		}
		// TickCount64 counts milliseconds. With the 20 s default, a hash found now is handed out
		// once the tick reaches now + 20000.
		long availableAt = publishLater ? Environment.TickCount64 + (long)BackgroundPublishDelay.TotalMilliseconds : 0;
		_etags[rel] = new EtagEntry(size, ticks, etag, availableAt);
		// The path is the last tab-separated field, so the loader's four-way split keeps any tabs
		// inside it.
		_pendingLines.Enqueue(string.Create(CultureInfo.InvariantCulture, $"{size}\t{ticks}\t{etag}\t{rel}"));
	}

	/// <summary>Drop entries once the cap is hit; a dictionary's enumeration order is unspecified, so this sheds an arbitrary 10%: cheap and good enough.</summary>
	private void Evict()
	{
		int toRemove = MaxEtagEntries / 10;
		// A ConcurrentDictionary can be enumerated while keys are removed, so this loop does not
		// throw.
		foreach (string key in _etags.Keys)
		{
			if (toRemove-- <= 0)
			{
				break;
			}
			_etags.TryRemove(key, out _);
		}
	}

	public void ScheduleHash(string rel, string fullPath, long size, DateTime mtimeUtc)
	{
		// Empty files, files over the limit, and a limit of zero or less are never hashed in the
		// background.
		if (_disposed || _backgroundHashMaxBytes <= 0 || size > _backgroundHashMaxBytes || size == 0)
		{
			return;
		}

		if (HasKnownEtag(rel, size, mtimeUtc))
		{
			return;
		}

		long ticks = mtimeUtc.Ticks;
		string id = rel + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n" + ticks.ToString(CultureInfo.InvariantCulture);
		if (!_hashing.TryAdd(id, 0))
		{
			return;
		}

		// When the write is not taken, the id is released so a later request can schedule the file
		// again.
		if (!_hashQueue.Writer.TryWrite(new HashJob(rel, fullPath, size, ticks)))
		{
			_hashing.TryRemove(id, out _);
			return;
		}

		// Only the first accepted job starts the single reader the channel was created for.
		if (Interlocked.CompareExchange(ref _hasherStarted, 1, 0) == 0)
		{
			_ = Task.Run(HashLoopAsync);
		}
	}

	private async Task HashLoopAsync()
	{
		var buffer = new byte[HashBufferSize];
		try
		{
			await foreach (HashJob job in _hashQueue.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
			{
				string id = job.Rel + "\n" + job.Size.ToString(CultureInfo.InvariantCulture) + "\n" + job.Ticks.ToString(CultureInfo.InvariantCulture);
				try
				{
					var info = new FileInfo(job.FullPath);
					// The file changed or vanished after it was scheduled, so this job's size and
					// mtime no longer describe it. The finally block still releases the id.
					if (!info.Exists || info.Length != job.Size || info.LastWriteTimeUtc.Ticks != job.Ticks)
					{
						continue;
					}

					using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
					// bufferSize 1 turns off the stream's own buffering because reads already use
					// the 256 KiB buffer. Sharing read, write and delete keeps hashing from
					// blocking other users of the file.
					await using (var file = new FileStream(job.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
						             bufferSize: 1, FileOptions.SequentialScan | FileOptions.Asynchronous))
					{
						int read;
						while ((read = await file.ReadAsync(buffer, _stop.Token).ConfigureAwait(false)) > 0)
						{
							md5.AppendData(buffer, 0, read);
						}
					}

					// The size and mtime are checked again after reading. If the file changed
					// during the read, the digest may mix two versions and is dropped.
					info.Refresh();
					if (info.Exists && info.Length == job.Size && info.LastWriteTimeUtc.Ticks == job.Ticks)
					{
						SetEtag(job.Rel, job.Size, info.LastWriteTimeUtc, S3Url.Hex(md5.GetHashAndReset()), true);
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation ends the whole loop. I/O and access errors only skip the one
					// file.
					throw;
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
				}
				finally
				{
					_hashing.TryRemove(id, out _);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			_log?.Invoke("[S3] background hashing stopped: " + ex.GetType().Name);
		}
	}

	// ---------------------------------------------------------------------
	// The persisted log.
	// ---------------------------------------------------------------------

	/// <summary>Load the log into memory on first use.</summary>
	private void EnsureLoaded()
	{
		if (_loaded)
		{
			return;
		}

		lock (_loadLock)
		{
			if (_loaded)
			{
				return;
			}
			try
			{
				if (File.Exists(_etagLogPath))
				{
					int lines = 0;
					foreach (string line in File.ReadLines(_etagLogPath, Encoding.UTF8))
					{
						lines++;
						string[] fields = line.Split('\t', 4);
						// NumberStyles.None rejects signs and whitespace. Lines that fail any
						// check are skipped, but they still count toward the line total.
						if (fields.Length == 4 && long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out long size) &&
						    long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks) &&
						    fields[2].Length > 0 && fields[2].Length <= 128 && fields[3].Length > 0)
						{
							if (_etags.Count >= MaxEtagEntries)
							{
								Evict();
							}
							// Later lines overwrite earlier ones, so the last hash recorded for a
							// path wins. Loaded hashes are published immediately.
							_etags[fields[3]] = new EtagEntry(size, ticks, fields[2], 0);
						}
					}
					_logLines = lines;
					// The log is compacted when it is too long, or too long for the live entries.
					// For example, 40,000 entries compact at more than 130,000 lines.
					if (lines > MaxLogLinesBeforeCompaction || lines > _etags.Count * 3 + 10_000)
					{
						CompactLog();
					}
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// A log that cannot be read just starts empty; the next miss
				// costs one MD5 of the file.
				_log?.Invoke("[S3] the ETag cache could not be read; it starts empty.");
			}
			_loaded = true;
		}
	}

	private void CompactLog()
	{
		try
		{
			lock (_logLock)
			{
				string tempPath = _etagLogPath + ".tmp";
				// No BOM is written, which matches the encoding Flush appends with.
				using var writer = new StreamWriter(tempPath, append: false, new UTF8Encoding(false));
				foreach (KeyValuePair<string, EtagEntry> entry in _etags)
				{
					writer.Write(string.Create(CultureInfo.InvariantCulture, $"{entry.Value.Size}\t{entry.Value.Ticks}\t{entry.Value.Etag}\t{entry.Key}\n"));
				}
			}
			// A Flush that slips in between writing the snapshot above and
			// this move appends its lines to the file that is replaced; they
			// are lost, which costs one hash each and nothing more.
			File.Move(_etagLogPath + ".tmp", _etagLogPath, overwrite: true);
			lock (_logLock)
			{
				_logLines = _etags.Count;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary>Append queued hashes to the log; runs from the flush timer and on shutdown.</summary>
	public void Flush()
	{
		if (_pendingLines.IsEmpty)
		{
			return;
		}
		try
		{
			lock (_logLock)
			{
				// The .fsdata directory may not exist yet on the first flush.
				Directory.CreateDirectory(Path.GetDirectoryName(_etagLogPath)!);
				var sb = new StringBuilder();
				int count = 0;
				// At most 50,000 lines are written per call, which bounds how long the lock is
				// held. The rest wait for the next tick.
				while (count < 50_000 && _pendingLines.TryDequeue(out string? line))
				{
					sb.Append(line).Append('\n');
					count++;
				}
				if (count == 0)
				{
					return;
				}
				File.AppendAllText(_etagLogPath, sb.ToString(), new UTF8Encoding(false));
				_logLines += count;
			}
			// Compaction runs after the append lock is released, because CompactLog takes that
			// lock itself.
			if (_logLines > MaxLogLinesBeforeCompaction && _logLines > _etags.Count * 3)
			{
				CompactLog();
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}

	private sealed record HashJob(string Rel, string FullPath, long Size, long Ticks);

	// ---------------------------------------------------------------------
	// Per-object metadata (content-type, x-amz-meta-*, tags, cache-control,
	// content-disposition, content-encoding, content-language).
	//
	// One file per object. The shard directory for an object is the first
	// two hex characters of a hash of its root-relative path, created when
	// first needed.
	//
	// Lazy validation: the metadata is keyed by the object's size+mtime as
	// well as its identity, and a lookup only matches when both still agree.
	// A direct filesystem write changes mtime, so the next access treats the
	// file's recorded metadata as absent.
	// ---------------------------------------------------------------------

	/// <summary>The sidecar path for an object; stable and content-independent.</summary>
	private string MetaPath(string rel)
	{
		// Under case-insensitive paths, every casing of a name maps to one sidecar file.
		string key = StorageRouter.PathComparison == StringComparison.OrdinalIgnoreCase
			? rel.ToLowerInvariant()
			: rel;
		string h = S3Url.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
		// A hash starting "ab" gives s3-meta/ab/<hash>.json, so there are at most 256 shard
		// directories.
		return Path.Combine(_metaDirectory, h[..2], h + ".json");
	}

	/// <summary>
	/// Read an object's metadata, or null when it has none recorded or what
	/// was recorded is for a different size/mtime.
	/// </summary>
	public S3ObjectMeta? GetMeta(string rel, long size, DateTime mtimeUtc)
	{
		try
		{
			string path = MetaPath(rel);
			if (!File.Exists(path))
			{
				return null;
			}
			MetaFile? file = JsonSerializer.Deserialize<MetaFile>(File.ReadAllBytes(path), Json);
			if (file == null)
			{
				return null;
			}
			// The stored path is compared too, so a hash collision or a copied sidecar never
			// applies to another object.
			if (file.Size != size || file.Ticks != mtimeUtc.Ticks ||
			    !string.Equals(file.Path, rel, StorageRouter.PathComparison))
			{
				return null;
			}
			// A file edited by hand may carry nulls; keep reads total.
			file.Meta.User = new Dictionary<string, string>(file.Meta.User ?? new Dictionary<string, string>(),
				StringComparer.OrdinalIgnoreCase);
			return file.Meta;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			// An unreadable sidecar is not metadata: the object is served as
			// if none had been recorded. The next write for it rewrites the
			// file.
			return null;
		}
	}

	/// <summary>
	/// Record an object's metadata. An entirely empty set deletes the file,
	/// so the common case of a plain upload creates nothing.
	/// </summary>
	public void SetMeta(string rel, long size, DateTime mtimeUtc, S3ObjectMeta meta)
	{
		try
		{
			string path = MetaPath(rel);
			if (meta == null || meta.IsEmpty)
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// A sidecar lost on a crash only costs its metadata, so fsync is skipped.
			AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new MetaFile
			{
				Path = rel,
				Size = size,
				Ticks = mtimeUtc.Ticks,
				Meta = meta
			}, Json), flushToDisk: false);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Metadata is best effort: losing it just means objects come
			// back without their x-amz-meta-*/tags, which is recoverable by
			// re-applying them.
			_log?.Invoke("[S3] object metadata could not be stored.");
		}
	}

	/// <summary>Forget an object's metadata (DELETE).</summary>
	public void RemoveMeta(string rel)
	{
		try
		{
			string path = MetaPath(rel);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A stale file self-heals as soon as the object is replaced:
			// validation on read sees the new size/mtime.
		}
	}

	/// <summary>
	/// One shard of the background sweep: deletes metadata whose object has
	/// changed or gone since. Returns the number of files deleted. Shards
	/// are visited round-robin so that each run is bounded.
	///
	/// `stat` answers the object's current (size, mtime ticks), or null when
	/// it no longer exists.
	/// </summary>
	public int Sweep(Func<string, (long Size, long Ticks)?> stat)
	{
		int deleted = 0;
		try
		{
			if (!Directory.Exists(_metaDirectory))
			{
				return 0;
			}
			// Ordinal sorting gives a stable order, so the rotating index walks every shard in
			// turn while the set of shards is unchanged.
			string[] shards = Directory.GetDirectories(_metaDirectory).OrderBy(d => d, StringComparer.Ordinal).ToArray();
			if (shards.Length == 0)
			{
				return 0;
			}
			string shard = shards[unchecked(_sweepShard++) % shards.Length];
			foreach (string file in Directory.EnumerateFiles(shard, "*.json"))
			{
				try
				{
					MetaFile? record = JsonSerializer.Deserialize<MetaFile>(File.ReadAllBytes(file), Json);
					(long Size, long Ticks)? now = record == null ? null : stat(record.Path);
					if (record == null || !now.HasValue ||
					    now.Value.Size != record.Size || now.Value.Ticks != record.Ticks)
					{
						File.Delete(file);
						deleted++;
					}
				}
				catch (JsonException)
				{
					// A sidecar whose own JSON is bad is as good as absent;
					// removing it is the same as never having written it.
					File.Delete(file);
					deleted++;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
		return deleted;
	}

	/// <summary>The metadata as stored on disk, self-keying so even a misplaced file cannot apply to the wrong object.</summary>
	private sealed class MetaFile
	{
		public long Size { get; set; }
		public long Ticks { get; set; }
		public string Path { get; set; } = "";
		public S3ObjectMeta Meta { get; set; } = new();
	}

	private readonly record struct EtagEntry(long Size, long Ticks, string Etag, long AvailableAtTick = 0);

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		// This is set first so ScheduleHash stops queueing jobs while shutdown proceeds.
		_disposed = true;
		try
		{
			_stop.Cancel();
		}
		catch
		{
		}
		_hashQueue.Writer.TryComplete();
		// The timer is stopped before the final Flush so both cannot append at once on the way
		// out.
		_flushTimer.Dispose();
		Flush();
		_stop.Dispose();
	}
}
