using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FileServerLib.Models;
using FileServerLib.Http;

namespace FileServerLib.Services
{
    public sealed class UploadSessionService : IDisposable
    {
        /// <summary>
        /// 128 KiB copy buffer.
        /// </summary>
        private const int BufferSize = 131072;
        /// <summary>
        /// 64 MiB (64 × 1024 × 1024) is kept free beyond all outstanding uploads. It is also the
        /// default chunk limit.
        /// </summary>
        private const long FreeSpaceMargin = 67108864L;

        public event Action<string>? LogMessage;

        private readonly ConcurrentDictionary<string, UploadSession> _sessions = new(StringComparer.Ordinal);

        // Serialises the per-user count/pending-byte checks in Create, so two parallel
        // requests cannot both observe "one slot left" and each register one.
        private readonly object _createLock = new();

        // Holds only a weak reference, so the timer does not keep the service alive.
        private sealed class PruneState
        {
            public PruneState(WeakReference<UploadSessionService> target) => Target = target;
            public WeakReference<UploadSessionService> Target { get; }
            public Timer? Timer { get; set; }
        }

        private readonly FileServerConfig _config;
        private readonly FileSystemService _files;
        private readonly VersionService? _versions;
        private readonly EncryptedFolderService? _encrypted;
        private readonly string _dir;
        private readonly PruneState _pruneState;
        private int _disposed;

        private static readonly TimeSpan CompletedRetention = TimeSpan.FromHours(1);
        private static readonly TimeSpan PruneInterval = TimeSpan.FromMinutes(10);
        private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public UploadSessionService(FileServerConfig config, FileSystemService files, VersionService? versions, EncryptedFolderService? encrypted)
        {
            _config = config;
            _files = files;
            _versions = versions;
            _encrypted = encrypted;
            _dir = Path.Combine(files.GetRootDirectory(), ".fsdata", "uploads");
            Directory.CreateDirectory(_dir);
            // Records are loaded and swept once here, since the timer first fires only after ten
            // minutes.
            LoadSessions();
            PruneSafe();

            _pruneState = new PruneState(new WeakReference<UploadSessionService>(this));
            // The callback is static and captures nothing. Once the service has been collected,
            // the timer disposes itself.
            _pruneState.Timer = new Timer(static state =>
            {
                var s = (PruneState)state!;
                if (s.Target.TryGetTarget(out var svc)) svc.PruneSafe();
                else s.Timer?.Dispose();
            }, _pruneState, PruneInterval, PruneInterval);
        }

        public void Dispose()
        {
            // Only the first call does anything; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            _pruneState.Timer?.Dispose();
        }

        private void Log(string message) => LogMessage?.Invoke(message);

        // Largest single request body; falls back to the free-space margin when not configured.
        public long MaxChunkBytes
            => _config.ResumableUploadMaxChunkBytes > 0 ? _config.ResumableUploadMaxChunkBytes : FreeSpaceMargin;

        public long MaxUploadBytes => _config.MaxUploadSize;

        public long ThresholdBytes => _config.ResumableUploadThresholdBytes;

        /// <summary>
        /// Configured hours below 1 are raised to 1. The override takes precedence when set.
        /// </summary>
        private TimeSpan IdleLifetime
            => IdleLifetimeOverride ?? TimeSpan.FromHours(Math.Max(1, _config.ResumableUploadSessionHours));

        internal TimeSpan? IdleLifetimeOverride { get; set; }

        public DateTime ExpiresUtc(UploadSession session)
            => session.Completed ? session.CompletedUtc + CompletedRetention : session.LastActivityUtc + IdleLifetime;

        /// <summary>
        /// The comparison is strict, so a session exactly at its limit is still alive.
        /// </summary>
        private bool IsExpired(UploadSession session, DateTime now)
            => session.Completed
                ? now - session.CompletedUtc > CompletedRetention
                : now - session.LastActivityUtc > IdleLifetime;

        /// <summary>Validate the destination of a new resumable upload with the same rules as a normal upload.</summary>
        public UploadTarget CheckTarget(string rawFolder, string rawFileName)
        {
            // Backslashes become slashes first, so GetFileName drops a client-side directory part
            // on every platform.
            var name = RequestAccess.RequireName(Path.GetFileName((rawFileName ?? string.Empty).Replace('\\', '/')));
            if (name.EndsWith('.')) throw new RequestRejectedException(400, "Invalid file name");

            string folder;
            // An empty or blank folder means the root.
            folder = RequestAccess.Require(string.IsNullOrWhiteSpace(rawFolder) ? "/" : rawFolder, FilePermission.Upload);

            string path;
            path = PathGuard.Combine(folder, name) ?? throw new RequestRejectedException(400, "Invalid file name");
            // Permission is checked both for the folder and for the resulting file path.
            path = RequestAccess.Require(path, FilePermission.Upload);

            if (_encrypted != null && _encrypted.FindEncryptedAncestor(folder) != null)
                throw new RequestRejectedException(403, "This folder is encrypted. Use the encrypted upload endpoint.");
            if (!_files.IsFileNameAllowed(name, out var reason))
                throw new RequestRejectedException(400, reason ?? "This file type is not allowed");

            var existing = _files.GetFileInfo(path);
            // An existing file passes here. Whether it may be replaced is decided in Create and
            // again at completion.
            if (existing != null && existing.IsDirectory)
                throw new RequestRejectedException(409, "A folder with this name already exists.");
            return new UploadTarget(folder, name, path, existing);
        }

        public UploadSession Create(string owner, UploadTarget target, long length, bool overwrite, string? sha256Hex)
        {
            if (length <= 0)
                throw new RequestRejectedException(400, "Upload-Length must be greater than zero. Use the regular upload for empty files.");
            var max = MaxUploadBytes;
            if (max > 0 && length > max)
                throw new RequestRejectedException(413, "The file is larger than the maximum upload size (" + FormatBytes(max) + ").");
            if (target.Existing != null && !overwrite)
                throw new RequestRejectedException(409, "File already exists. Please confirm overwrite.");

            // Pruning first frees the slots and pending bytes held by expired sessions.
            PruneSafe();

            // The per-user session count, the free-disk-space guard and the per-user
            // pending-byte cap all have to be judged against a consistent snapshot
            // of _sessions, so the check and the insert run under one lock. This
            // serialises session creation, which is rare and never on the hot path.
            lock (_createLock)
            {
                var active = _sessions.Values.Where(s => !s.Completed && !s.Removed).ToList();

                var perUserLimit = _config.ResumableUploadMaxSessionsPerUser;
                // Only unfinished uploads count. For example, with a limit of 3, a user already
                // holding 3 is refused.
                if (perUserLimit > 0 && active.Count(s => string.Equals(s.Owner, owner, StringComparison.Ordinal)) >= perUserLimit)
                    throw new RequestRejectedException(429, "Too many unfinished uploads. Finish or cancel some of them first.");

                var pendingLimit = _config.ResumableUploadMaxPendingBytes;
                if (pendingLimit > 0)
                {
                    // This cap is global: it sums the announced lengths of every user's unfinished
                    // uploads.
                    var pending = active.Sum(s => s.Length);
                    if (pending + length > pendingLimit)
                        throw new RequestRejectedException(507, "The server has too many unfinished uploads right now. Please try again later.");
                }

                // Keep the part file's eventual size from overrunning the volume, counting
                // the unwritten portion of every other session too. free is 0 when the disk
                // statistics cannot be read; the writes themselves are still guarded below.
                var free = StorageRouter.GetFreeBytes(_dir);
                if (free > 0)
                {
                    // For example, a 100 MB session with 30 MB on disk still claims 70 MB.
                    var reservedByOthers = active.Sum(s => Math.Max(0L, s.Length - PartLength(s)));
                    if (free < length + reservedByOthers + FreeSpaceMargin)
                        throw new RequestRejectedException(507, "Not enough free disk space for this upload.");
                }

                string id;
                // 16 random bytes give 32 lower-case hex digits, the form IdPattern accepts. The
                // loop repeats only on a collision.
                do { id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); }
                while (_sessions.ContainsKey(id));

                var session = new UploadSession(id, owner, target.Path, target.FileName, length, overwrite, sha256Hex, DateTime.UtcNow, PartPath(id));
                // The reservation is taken before the files exist; the catch below releases it
                // again.
                session.Reservation = ReserveQuota(session, target.Existing);
                try
                {
                    // Materialise the part file up front, so a read-only or lost storage is
                    // reported here rather than as a server error in the middle of a long upload.
                    using (var created = File.Create(session.PartPath)) { }
                    WriteMeta(session);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    session.Reservation?.Dispose();
                    session.Reservation = null;
                    TryDelete(session.PartPath);
                    TryDelete(MetaPath(id));
                    Log($"[Upload] could not create session: {ex.Message}");
                    throw new RequestRejectedException(500, "The server could not prepare the upload.");
                }

                // The session is registered only after both files were written, so a failed create
                // leaves no entry.
                _sessions[id] = session;
                return session;
            }
        }

        /// <summary>
        /// Find a session. It must belong to <paramref name="owner"/>, otherwise - or when the
        /// session has expired - it is reported as unknown so it cannot be probed.
        /// </summary>
        public UploadSession? Find(string? id, string owner)
        {
            // Malformed ids are rejected before any lookup.
            if (id == null || !IdPattern.IsMatch(id)) return null;
            if (!_sessions.TryGetValue(id, out var session) || session.Removed) return null;
            if (!string.Equals(session.Owner, owner, StringComparison.Ordinal)) return null;
            if (IsExpired(session, DateTime.UtcNow)) return null;
            return session;
        }

        /// <summary>Bytes of the upload that are already on disk.</summary>
        public long GetOffset(UploadSession session)
            => session.Completed ? session.Length : PartLength(session);

        private static long PartLength(UploadSession session)
        {
            try
            {
                var info = new FileInfo(session.PartPath);
                return info.Exists ? info.Length : 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Take the session's exclusive lock. Returns <c>null</c> when the lock could not be
        /// taken within <paramref name="wait"/> or the session vanished in the meantime.
        /// </summary>
        public async Task<UploadLease?> AcquireAsync(UploadSession session, TimeSpan wait, CancellationToken cancellationToken = default)
        {
            // Interrupt the in-flight writer, if any, so it gives up its lock promptly. This
            // is what lets a client resume immediately after an abort without racing the
            // writer the server has not yet noticed the abort of.
            session.SignalCancel();
            if (!await session.Gate.WaitAsync(wait, cancellationToken)) return null;
            // The session may have been removed during the wait. The gate is released so it is not
            // left held.
            if (session.Removed)
            {
                session.Gate.Release();
                return null;
            }
            // The lease's token is linked to the caller's token and stored on the session as the
            // active writer's.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            session.Active = linked;
            return new UploadLease(session, linked);
        }

        /// <summary>Drop the session once its upload has been finished or cancelled.</summary>
        public void Remove(UploadLease lease) => RemoveSession(lease.Session);

        /// <summary>
        /// Append a chunk at the session's recorded offset and, once the whole file has been
        /// received, verify and publish it.
        /// </summary>
        public async Task<AppendResult> AppendAsync(UploadLease lease, long clientOffset, Stream input, long contentLength, string? chunkSha256Hex)
        {
            var session = lease.Session;
            if (session.Completed)
            {
                // A retried final chunk after the file is already in place.
                return clientOffset == session.Length && contentLength <= 0
                    ? new AppendResult(AppendStatus.AlreadyCompleted, session.Length, 0, ToCompleted(session), false)
                    : new AppendResult(AppendStatus.OffsetMismatch, session.Length, 0, null, false);
            }

            var current = PartLength(session);
            if (current > session.Length)
            {
                // More bytes than announced: discard the session and make the client restart.
                RemoveSession(session);
                throw new RequestRejectedException(410, "This upload is no longer available. Please start it again.");
            }

            // Returns the on-disk offset so the client can resynchronise.
            if (clientOffset != current)
                return new AppendResult(AppendStatus.OffsetMismatch, current, 0, null, false);

            // For example, with a Length of 10 MB and 8 MB written, a 3 MB chunk is refused, as is
            // any chunk above MaxChunkBytes.
            if (contentLength > session.Length - current || contentLength > MaxChunkBytes)
                return new AppendResult(AppendStatus.TooLarge, current, 0, null, false);

            var written = 0L;
            var interrupted = false;
            // A zero-length request writes nothing. When the part file is already full, for
            // example after publishing failed and the data was moved back, it still reaches
            // CompleteAsync below and retries the publish.
            if (contentLength > 0)
            {
                // A session without a quota reservation gets one before it writes.
                session.Reservation ??= ReserveQuota(session, _files.GetFileInfo(session.TargetPath));

                var buffer = new byte[BufferSize];
                using var hasher = chunkSha256Hex != null ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
                try
                {
                    // OpenOrCreate recreates a missing part file. The seek uses the on-disk
                    // length, which the check above made equal to the client's offset.
                    await using (var part = new FileStream(session.PartPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, BufferSize, FileOptions.Asynchronous))
                    {
                        part.Seek(current, SeekOrigin.Begin);
                        while (written < contentLength)
                        {
                            // The cast cannot overflow, since the value never exceeds the buffer
                            // length.
                            var want = (int)Math.Min(buffer.Length, contentLength - written);
                            int read;
                            try
                            {
                                read = await ReadAbandonableAsync(input, buffer, want, lease.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Aborted on purpose. Keep what has been written; the client resumes.
                                interrupted = true;
                                break;
                            }
                            catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException)
                            {
                                interrupted = true;
                                break;
                            }

                            // The body ended before Content-Length was reached; the bytes written
                            // so far are kept.
                            if (read <= 0)
                            {
                                interrupted = true;
                                break;
                            }

                            await part.WriteAsync(buffer.AsMemory(0, read));
                            hasher?.AppendData(buffer, 0, read);
                            written += read;
                        }

                        if (hasher != null)
                        {
                            // The hash covers only this request's bytes. An interrupted chunk that
                            // carries a checksum is dropped in full, because a partial chunk
                            // cannot be checked against the hash of the whole chunk.
                            // GetHashAndReset yields upper-case hex, hence the case-insensitive
                            // compare.
                            var chunkOk = !interrupted && string.Equals(Convert.ToHexString(hasher.GetHashAndReset()), chunkSha256Hex, StringComparison.OrdinalIgnoreCase);
                            if (!chunkOk)
                            {
                                // Discard the chunk instead of keeping unverified data; the
                                // client re-reads these bytes and sends them again.
                                part.SetLength(current);
                                await part.FlushAsync();
                                return interrupted
                                    ? new AppendResult(AppendStatus.Interrupted, current, 0, null, false)
                                    : new AppendResult(AppendStatus.ChecksumMismatch, current, 0, null, false);
                            }
                        }

                        await part.FlushAsync();
                        // Flush(true) pushes the data to the disk, so the offset returned
                        // afterwards describes bytes that outlast a restart.
                        part.Flush(true);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log($"[Upload] write failed for session {session.Id}: {ex.Message}");
                    var freeNow = StorageRouter.GetFreeBytes(_dir);
                    // The status is 507 only when free space can be read and is below the 64 MiB
                    // margin; otherwise it is 500.
                    throw new RequestRejectedException(freeNow > 0 && freeNow < FreeSpaceMargin ? 507 : 500,
                        freeNow > 0 && freeNow < FreeSpaceMargin ? "Storage full: there is no space left for this upload." : "The server could not store the uploaded data.");
                }

                // Only written bytes refresh the idle timer, so an empty or immediately aborted
                // request does not extend the session.
                if (written > 0) session.LastActivityUtc = DateTime.UtcNow;
            }

            var offset = current + written;
            // Without a chunk checksum, the bytes of an interrupted chunk stay and the client
            // resumes from this offset.
            if (interrupted)
                return new AppendResult(AppendStatus.Interrupted, offset, written, null, false);

            if (offset == session.Length)
            {
                var completed = await CompleteAsync(session);
                return new AppendResult(AppendStatus.Appended, offset, written, completed, true);
            }

            return new AppendResult(AppendStatus.Appended, offset, written, null, false);
        }

        /// <summary>
        /// Read from a request body the way <c>Stream.ReadAsync</c> does, but return no later
        /// than when the request is aborted. The HTTP listener does not propagate the client's
        /// cancellation token into the body stream, so a plain read could run on past an abort;
        /// the underlying read is allowed to finish on its own and its result is then ignored.
        /// </summary>
        private static async Task<int> ReadAbandonableAsync(Stream input, byte[] buffer, int count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var read = input.ReadAsync(buffer, 0, count);
            // A read that finished synchronously needs no cancellation registration.
            if (read.IsCompleted) return await read;

            // RunContinuationsAsynchronously keeps the awaiting writer from resuming inline on the
            // thread that cancels the token.
            var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = token.Register(static state => ((TaskCompletionSource)state!).TrySetResult(), stop);
            var done = await Task.WhenAny(read, stop.Task);
            if (done == read) return await read;
            // Observe a fault of the abandoned read so it does not go unobserved.
            read.ContinueWith(static t => _ = t.Exception, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
            throw new OperationCanceledException(token);
        }

        private async Task<CompletedUpload> CompleteAsync(UploadSession session)
        {
            var partInfo = new FileInfo(session.PartPath);
            if (!partInfo.Exists || partInfo.Length != session.Length)
                throw new RequestRejectedException(409, "The upload is not complete yet.");

            if (session.Sha256 != null)
            {
                // Never publish bytes that do not match the announced checksum. Removing the
                // session makes the client start over.
                await using var stream = new FileStream(session.PartPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                // The announced checksum is compared case-insensitively.
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
                if (!string.Equals(actual, session.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    RemoveSession(session);
                    throw new RequestRejectedException(422, "The uploaded file does not match the expected SHA-256 checksum. The upload was discarded; please upload it again.");
                }
            }

            // The destination could have changed while the file was being collected.
            var target = CheckTarget(session.Folder, session.FileName);
            // If the rules now resolve to another path, completion is refused, but the session and
            // its part file are kept.
            if (!string.Equals(target.Path, session.TargetPath, StringComparison.Ordinal))
                throw new RequestRejectedException(409, "The destination of this upload changed.");
            var replaced = target.Existing != null;
            if (replaced && !session.Overwrite)
                throw new RequestRejectedException(409, "File already exists. Please confirm overwrite.");

            var oldSize = target.Existing?.Size ?? 0;
            var username = RequestAccess.CurrentUser?.Username;

            // The same applies to a restored session that is completed by an empty request, which
            // never went through the write path.
            session.Reservation ??= ReserveQuota(session, target.Existing);

            // Keep the old contents as a version before they are replaced, exactly like a normal upload.
            var versionSaved = false;
            if (replaced && _versions != null && UploadVersioning.ShouldSnapshot(session.FileName, oldSize))
            {
                // Any failure while versioning is swallowed, so it never blocks the upload.
                try
                {
                    var oldText = _files.GetTextContent(target.Path);
                    if (oldText != null)
                    {
                        _versions.SaveVersion(target.Path, oldText, username, "Auto-save before upload");
                        versionSaved = true;
                    }
                }
                catch (Exception) { }
            }

            // Replacing an existing file writes to wherever the data normally lives, which
            // overrides the configured write storage. A brand-new file goes to the current
            // write storage instead.
            var finalPath = _files.Router.ResolveExisting(target.Path);
            string finalDir;
            if (finalPath != null && File.Exists(finalPath))
            {
                finalDir = Path.GetDirectoryName(finalPath)
                    ?? throw new RequestRejectedException(500, "The server could not store the uploaded data.");
            }
            else
            {
                finalDir = _files.GetWriteDirectory(target.Folder);
                finalPath = Path.Combine(finalDir, target.FileName);
            }

            // Create measured free space only where the part files live. A destination outside the
            // primary root gets its own check, with a 1 MiB (1024 * 1024 bytes) margin.
            if (!StorageRouter.IsWithinRoot(finalDir, _files.Router.PrimaryRoot))
            {
                var free = StorageRouter.GetFreeBytes(finalDir);
                if (free > 0 && free < session.Length + 1024 * 1024)
                    throw new RequestRejectedException(507, "Not enough free disk space on the destination storage.");
            }

            // The temporary name sits in the destination directory. Any cross-volume move
            // therefore happens when the part file moves here, and the final step in
            // PlaceAtomically is a rename within one directory, which File.Replace requires.
            var temp = Path.Combine(finalDir, ".fsupload_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Move(session.PartPath, temp);
                PlaceAtomically(temp, finalPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Publishing the file failed, but its data may still sit at the temporary path.
                // Moving it back to the session's part path makes a resume continue where it left
                // off; deleting it would strand every chunk the client has already sent.
                try
                {
                    // Moves back only when the part path is free, so nothing already there is
                    // overwritten.
                    if (File.Exists(temp) && !File.Exists(session.PartPath)) File.Move(temp, session.PartPath);
                }
                catch
                {
                }
                TryDelete(temp);
                Log($"[Upload] could not place the finished upload {session.Id}: {ex.Message}");
                var freeNow = StorageRouter.GetFreeBytes(finalDir);
                throw new RequestRejectedException(freeNow > 0 && freeNow < 1024 * 1024 ? 507 : 500,
                    freeNow > 0 && freeNow < 1024 * 1024 ? "Storage full: no space available for this file." : "The server could not store the uploaded file.");
            }

            var quota = _files.Quota;
            if (quota != null)
            {
                // Records the size difference. For example, replacing a 4 MB file with 10 MB adds
                // 6 MB and no file, while a new 10 MB file adds 10 MB and one file.
                try { quota.RecordChange(target.Path, new FileInfo(finalPath).Length - oldSize, replaced ? 0 : 1); }
                catch (IOException) { quota.NotifyPathChanged(target.Path); }
            }
            // The reservation is released only after the real change has been recorded, so the
            // bytes stay counted throughout.
            var reservation = session.Reservation;
            session.Reservation = null;
            reservation?.Dispose();

            // Version of whatever the file now holds, so the history keeps the chain.
            if (versionSaved && _versions != null)
            {
                try
                {
                    var newText = _files.GetTextContent(target.Path);
                    if (newText != null) _versions.SaveVersion(target.Path, newText, username, "Uploaded new version");
                }
                catch (Exception) { }
            }

            // A completed session stays for an hour, so a retried final chunk gets
            // AlreadyCompleted instead of an error.
            session.Completed = true;
            session.CompletedUtc = DateTime.UtcNow;
            session.FinalSize = session.Length;
            session.VersionSaved = versionSaved;
            session.Replaced = replaced;
            session.LastActivityUtc = session.CompletedUtc;
            // The file is already published, so a failure to write the record is only logged.
            try { WriteMeta(session); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log($"[Upload] could not write the completion record of {session.Id}: {ex.Message}");
            }
            return ToCompleted(session);
        }

        /// <summary>
        /// Move the temporary file into place, replacing an existing file, with a few retries
        /// on I/O errors.
        /// </summary>
        private static void PlaceAtomically(string temp, string finalPath)
        {
            // The attempt counter runs 0, 1, 2, giving up to three tries with no delay. The third
            // IOException, or any DirectoryNotFoundException, reaches the caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // An existing file is swapped by File.Replace with no backup and metadata
                    // errors ignored; otherwise this is a plain move.
                    if (File.Exists(finalPath)) File.Replace(temp, finalPath, null, true);
                    else File.Move(temp, finalPath);
                    return;
                }
                catch (IOException ex) when (attempt < 2 && ex is not DirectoryNotFoundException)
                {
                }
            }
        }

        /// <summary>
        /// FinalSize stays 0 until completion sets it; the announced Length is used until then.
        /// </summary>
        private static CompletedUpload ToCompleted(UploadSession session)
            => new(session.TargetPath, session.FinalSize > 0 ? session.FinalSize : session.Length, session.Replaced, session.VersionSaved);

        /// <summary>
        /// A new file counts as one more file, and a replacement reserves against the existing
        /// size.
        /// </summary>
        private QuotaReservation? ReserveQuota(UploadSession session, FileItem? existing)
            => _files.Quota?.Reserve(session.TargetPath, session.Length, existing == null ? 1 : 0, existing?.Size ?? 0);

        private string PartPath(string id) => Path.Combine(_dir, id + ".part");
        private string MetaPath(string id) => Path.Combine(_dir, id + ".json");

        private sealed class SessionMeta
        {
            /// <summary>
            /// Format version of the record file.
            /// </summary>
            public int Version { get; set; } = 1;
            public string Id { get; set; } = string.Empty;
            public string Owner { get; set; } = string.Empty;
            public string TargetPath { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public long Length { get; set; }
            public bool Overwrite { get; set; }
            public string? Sha256 { get; set; }
            public DateTime CreatedUtc { get; set; }
            public bool Completed { get; set; }
            public DateTime? CompletedUtc { get; set; }
            public long FinalSize { get; set; }
            public bool VersionSaved { get; set; }
            public bool Replaced { get; set; }
        }

        private void WriteMeta(UploadSession session)
        {
            var meta = new SessionMeta
            {
                Id = session.Id,
                Owner = session.Owner,
                TargetPath = session.TargetPath,
                FileName = session.FileName,
                Length = session.Length,
                Overwrite = session.Overwrite,
                Sha256 = session.Sha256,
                CreatedUtc = session.CreatedUtc,
                Completed = session.Completed,
                CompletedUtc = session.Completed ? session.CompletedUtc : null,
                FinalSize = session.FinalSize,
                VersionSaved = session.VersionSaved,
                Replaced = session.Replaced
            };
            AtomicFile.Write(MetaPath(session.Id), stream => JsonSerializer.Serialize(stream, meta, Json), false, true);
        }

        private void LoadSessions()
        {
            foreach (var path in Directory.EnumerateFiles(_dir, "*.json"))
            {
                try
                {
                    var id = Path.GetFileNameWithoutExtension(path);
                    // File names that are not 32 hex digits are not session records.
                    if (!IdPattern.IsMatch(id)) continue;
                    var meta = AtomicFile.ReadJson<SessionMeta>(path, Json);
                    // A record must agree with its file name and pass the path and name rules
                    // before it is restored. Otherwise it is skipped and left on disk.
                    if (meta == null || !string.Equals(meta.Id, id, StringComparison.Ordinal)
                        || meta.Length <= 0 || string.IsNullOrEmpty(meta.Owner)
                        || PathGuard.NormalizeRelative(meta.TargetPath) != meta.TargetPath
                        || !PathGuard.IsSafeFileName(meta.FileName))
                    {
                        Log($"[Upload] ignoring an unusable upload record ({id}).");
                        continue;
                    }
                    var session = new UploadSession(id, meta.Owner, meta.TargetPath, meta.FileName, meta.Length, meta.Overwrite, meta.Sha256, meta.CreatedUtc, PartPath(id));
                    if (meta.Completed)
                    {
                        session.Completed = true;
                        // Covers a completed record that has no completion time.
                        session.CompletedUtc = meta.CompletedUtc ?? meta.CreatedUtc;
                        session.FinalSize = meta.FinalSize;
                        session.VersionSaved = meta.VersionSaved;
                        session.Replaced = meta.Replaced;
                        session.LastActivityUtc = session.CompletedUtc;
                    }
                    else
                    {
                        // Idle time, not age, decides expiry: a client that comes back
                        // promptly after a disconnect or restart can still pick the upload up.
                        var lastActivity = meta.CreatedUtc;
                        try
                        {
                            if (File.Exists(session.PartPath))
                            {
                                // The part file's last write time counts as activity, so a restart
                                // neither resets nor shortens the idle window.
                                var written = File.GetLastWriteTimeUtc(session.PartPath);
                                if (written > lastActivity) lastActivity = written;
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                        }
                        session.LastActivityUtc = lastActivity;
                    }

                    _sessions[id] = session;
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
                {
                    Log($"[Upload] could not read an upload record: {ex.Message}");
                }
            }
        }

        private void PruneSafe()
        {
            try { PruneExpired(); }
            catch (Exception ex) { Log($"[Upload] clean-up failed: {ex.Message}"); }
        }

        public int PruneExpired()
        {
            var now = DateTime.UtcNow;
            var removed = 0;

            // A session that is in use must never be swept away underneath its writer.
            foreach (var session in _sessions.Values.ToList())
            {
                // Wait(0) never blocks. A session held by a writer is skipped and looked at again
                // on the next run.
                if (!IsExpired(session, now) || !session.Gate.Wait(0)) continue;
                try
                {
                    // Re-check under the lock: the session may have shown activity in the
                    // meantime, and must then be left alone.
                    if (session.Removed || !IsExpired(session, DateTime.UtcNow)) continue;
                    RemoveSession(session);
                    removed++;
                }
                finally
                {
                    session.Gate.Release();
                }
            }

            // Crash leftovers: part files and records without a session.
            try
            {
                foreach (var file in Directory.EnumerateFiles(_dir))
                {
                    var name = Path.GetFileName(file);
                    // name[..^5] strips ".part" to get the id. Files ending in .tmp, .bak and
                    // .corrupt count as leftovers whatever the rest of their name.
                    var orphan = name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                        ? !_sessions.ContainsKey(name[..^5])
                        : name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                          || name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                          || name.EndsWith(".corrupt", StringComparison.OrdinalIgnoreCase);
                    if (!orphan) continue;
                    var written = File.GetLastWriteTimeUtc(file);
                    // Only files untouched for over an hour are deleted, so a file still being
                    // written is left alone.
                    if (now - written > TimeSpan.FromHours(1)) TryDelete(file);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }

            return removed;
        }

        private void RemoveSession(UploadSession session)
        {
            // Removed is set first, so Find and AcquireAsync treat the session as gone while its
            // files are deleted.
            session.Removed = true;
            _sessions.TryRemove(session.Id, out _);
            var reservation = session.Reservation;
            session.Reservation = null;
            reservation?.Dispose();
            TryDelete(session.PartPath);
            TryDelete(MetaPath(session.Id));
            // Also removes the .bak file beside the record.
            TryDelete(MetaPath(session.Id) + ".bak");
        }

        private static void TryDelete(string? path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private static string FormatBytes(long bytes)
        {
            string[] s = { "B", "KB", "MB", "GB", "TB" };
            double result = bytes;
            int order = 0;
            // For example, 1536 gives "1.5 KB"; the units stop at TB.
            while (result >= 1024 && order < s.Length - 1) { order++; result /= 1024; }
            return result.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + s[order];
        }
    }
}
