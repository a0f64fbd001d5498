using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using FileServerLib.Models;

namespace FileServerLib.Services
{
    public sealed record UploadTarget(string Folder, string FileName, string Path, FileItem? Existing);

    /// <summary>
    /// Outcome of a single upload.
    /// </summary>
    public sealed record CompletedUpload(string Path, long Size, bool Replaced, bool VersionSaved);

    public sealed record AppendResult(AppendStatus Status, long Offset, long BytesWritten, CompletedUpload? Completed, bool JustCompleted);

    /// <summary>
    /// One resumable upload, from its first chunk to its final bytes.
    /// </summary>
    public sealed class UploadSession
    {
        /// <summary>
        /// Idle time is measured from creation until the first chunk arrives.
        /// </summary>
        internal UploadSession(string id, string owner, string targetPath, string fileName, long length,
            bool overwrite, string? sha256, DateTime createdUtc, string partPath)
        {
            Id = id;
            Owner = owner;
            TargetPath = targetPath;
            FileName = fileName;
            Length = length;
            Overwrite = overwrite;
            Sha256 = sha256;
            CreatedUtc = createdUtc;
            LastActivityUtc = createdUtc;
            PartPath = partPath;
        }

        public string Id { get; }

        public string Owner { get; }

        public string TargetPath { get; }

        public string FileName { get; }

        public long Length { get; }

        public bool Overwrite { get; }

        /// <summary>The client-declared expected digest.</summary>
        public string? Sha256 { get; }

        public DateTime CreatedUtc { get; }

        public DateTime LastActivityUtc { get; internal set; }

        public bool Completed { get; internal set; }

        public DateTime CompletedUtc { get; internal set; }

        public long FinalSize { get; internal set; }

        public bool VersionSaved { get; internal set; }

        public bool Replaced { get; internal set; }

        public string Folder
        {
            get
            {
                int slash = TargetPath.LastIndexOf('/');
                // A target directly under the root, such as "/a.txt", or one with no slash at all,
                // maps to "/".
                return slash > 0 ? TargetPath.Substring(0, slash) : "/";
            }
        }

        /// <summary>Serializes chunk application on this session.</summary>
        internal SemaphoreSlim Gate { get; } = new(1, 1);

        internal string PartPath { get; }

        /// <summary>Cancellation source of the chunk currently being applied, or null between chunks.</summary>
        internal volatile CancellationTokenSource? Active;

        internal volatile bool Removed;

        internal QuotaReservation? Reservation;

        /// <summary>Cancels the in-flight chunk, if any. Safe at any time (the source may already be gone).</summary>
        internal void SignalCancel()
        {
            // Active is read once, so a concurrent clear between the null check and Cancel cannot
            // cause a null dereference.
            CancellationTokenSource? source = Active;
            try
            {
                source?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Racing the chunk's own disposal; nothing is left to cancel.
            }
        }
    }

    /// <summary>
    /// A live chunk's ownership: the session's gate and its cancellation source, both released on disposal.
    /// </summary>
    public sealed class UploadLease : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private int _disposed;

        internal UploadLease(UploadSession session, CancellationTokenSource cts)
        {
            Session = session;
            _cts = cts;
        }

        public UploadSession Session { get; }

        public CancellationToken Token => _cts.Token;

        public void Dispose()
        {
            // Makes Dispose idempotent. A second Release would push the gate past its maximum of 1
            // and throw.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            // Clears Active only if it still belongs to this lease, so a later chunk's source is
            // never unset.
            if (Session.Active == _cts)
            {
                Session.Active = null;
            }

            _cts.Dispose();
            // The gate is released last, so the next chunk cannot start until this lease's source
            // is detached and disposed.
            Session.Gate.Release();
        }
    }

    /// <summary>
    /// Decides whether an existing text file is snapshotted before it is replaced.
    /// </summary>
    internal static class UploadVersioning
    {
        /// <summary>
        /// Largest text file a replacement upload will snapshot before overwriting.
        /// </summary>
        public const long MaxBytes = 64L * 1024 * 1024;

        public static bool ShouldSnapshot(string fileName, long existingSize)
        {
            // The extension match ignores case. A name with no extension never matches, so it is
            // never snapshotted.
            return TextExtensions.Contains(Path.GetExtension(fileName)) && existingSize <= MaxBytes;
        }

        private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt",
            ".md",
            ".json",
            ".xml",
            ".html",
            ".css",
            ".js",
            ".cs",
            ".py",
            ".java",
            ".cpp",
            ".h",
            ".yml",
            ".yaml",
            ".ini",
            ".conf",
            ".log",
            ".sql",
            ".sh",
            ".bat",
            ".ps1"
        };
    }
}
