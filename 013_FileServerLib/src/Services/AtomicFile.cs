using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace FileServerLib.Services;

/// <summary>
/// The single place FileServerLib writes its own files, so a crash / kill -9 / power loss can never
/// leave a half-written truncated JSON behind.
///
/// Writes go: temp file beside the target -> flush (optionally fsync) -> atomic
/// <see cref="File.Replace(string, string, string?, bool)"/> (or <see cref="File.Move(string, string, bool)"/>
/// on a fresh path) with the previous generation kept at <c>&lt;path&gt;.bak</c>. Reads go the other
/// way round: the primary is parsed first; if it is unreadable or corrupt the backup is used
/// instead. We never fall back to "empty" / "{}" - a reader that cannot recover the data throws.
///
/// Concurrency: each target path gets its own lock, so the primary/backup swap is atomic with
/// respect to other writers and readers.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Keys are full paths. On Windows the comparison ignores case, as its file system does, so two
    /// spellings of one file share a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathLocks =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>
    /// Normalizing here makes relative and absolute spellings of the same file map to one lock.
    /// </summary>
    private static object LockFor(string path) => PathLocks.GetOrAdd(Path.GetFullPath(path), _ => new object());

    /// <summary>"&lt;path&gt;.bak" - the previous generation kept by every replace.</summary>
    public static string BackupPath(string path) => path + ".bak";

    public static void WriteAllText(string path, string content, bool keepBackup = true, bool flushToDisk = true)
    {
        // No byte-order mark, so the bytes on disk start directly with the content. Read decodes
        // either form.
        var encoding = new UTF8Encoding(false);
        WriteAllBytes(path, encoding.GetBytes(content), keepBackup, flushToDisk);
    }

    public static void WriteAllBytes(string path, byte[] content, bool keepBackup = true, bool flushToDisk = true)
    {
        Write(path, stream => stream.Write(content, 0, content.Length), keepBackup, flushToDisk);
    }

    public static void WriteJson<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        // Passes the defaults, so JSON writes always keep a backup and flush to disk.
        WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, options));
    }

    /// <summary>
    /// Writes through a caller-supplied writer (so large streams never have to be buffered in memory).
    /// The stream handed to <paramref name="writer"/> stays open and must not be disposed by it.
    /// </summary>
    public static void Write(string path, Action<Stream> writer, bool keepBackup = true, bool flushToDisk = true)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // One temp file per write. CreateNew guarantees exclusivity even if the random name somehow
        // collided with another writer of the same target.
        var suffix = "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        // The temp file sits beside the target so the final rename stays on one volume, where
        // Replace and Move are atomic.
        var temp = full + suffix;

        try
        {
            // The temp file is filled outside the path lock, so a slow writer holds up neither
            // readers nor other writers. Only the swap is serialized.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 81920, options: flushToDisk ? FileOptions.WriteThrough : FileOptions.None))
            {
                writer(stream);
                // With flushToDisk, Flush(true) forces the data to the device before the rename. A
                // power loss then cannot expose a renamed file whose contents were still cached.
                stream.Flush(flushToDisk);
            }

            lock (LockFor(full))
            {
                var backup = BackupPath(full);
                // With keepBackup off, or on a fresh path, an existing .bak is left as it was and
                // may be older than the new primary.
                if (keepBackup && System.IO.File.Exists(full))
                {
                    if (LooksValid(full))
                    {
                        // Rotate the last good generation into .bak.
                        System.IO.File.Replace(temp, full, backup, ignoreMetadataErrors: true);
                    }
                    else
                    {
                        // The primary we are about to replace is already unreadable. Keep it out of the
                        // recovery path (it would otherwise overwrite the good .bak with garbage) but do
                        // not delete it - it may still be useful to an operator.
                        try { System.IO.File.Move(full, full + ".corrupt", overwrite: true); } catch { }
                        // If moving the bad primary aside failed, this overwrite still discards
                        // it. This branch never touches the .bak.
                        System.IO.File.Move(temp, full, overwrite: true);
                    }
                }
                else
                {
                    System.IO.File.Move(temp, full, overwrite: true);
                }
            }
        }
        finally
        {
            // After a successful swap the temp name no longer exists. This only cleans up when the
            // writer or the swap threw, and a failed delete never hides that exception.
            try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Reads and parses <paramref name="path"/>, falling back to the <c>.bak</c> backup when the
    /// primary is missing, empty or corrupt. Returns null when neither file exists. Throws
    /// <see cref="InvalidDataException"/> when neither is usable, so the caller can fail closed
    /// instead of treating the data as empty.
    /// </summary>
    public static T? Read<T>(string path, Func<string, T?> parse) where T : class
    {
        var full = Path.GetFullPath(path);
        string backup;
        bool primaryExists;
        bool backupExists;
        // Reads take the same lock as the swap, so they never see the primary missing partway
        // through a replace.
        lock (LockFor(full))
        {
            backup = BackupPath(full);
            primaryExists = System.IO.File.Exists(full);
            backupExists = System.IO.File.Exists(backup);
            if (!primaryExists && !backupExists)
            {
                // First run - nothing to load, and that is not an error.
                return null;
            }

            Exception? primaryFailure = null;
            if (primaryExists)
            {
                // Only parse failures fall back to the backup. An I/O error while reading the
                // primary propagates.
                var text = System.IO.File.ReadAllText(full, Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        return parse(text);
                    }
                    catch (Exception ex) when (IsParseFailure(ex))
                    {
                        primaryFailure = ex;
                    }
                }
                else if (!backupExists)
                {
                    // An empty primary with no backup behaves exactly like a missing file.
                    return null;
                }
                else
                {
                    // A blank primary next to a backup is treated as a failure, so the backup is
                    // tried instead of returning null.
                    primaryFailure = new InvalidDataException("File is empty but a backup exists.");
                }
            }

            // A blank backup is skipped and falls through to the throw below.
            if (backupExists)
            {
                var text = System.IO.File.ReadAllText(backup, Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        return parse(text);
                    }
                    catch (Exception ex) when (IsParseFailure(ex))
                    {
                        // The inner exception is the primary's failure when there was one,
                        // otherwise the backup's.
                        throw new InvalidDataException(
                            "'" + Path.GetFileName(full) + "' and its backup are both unreadable; refusing to continue with empty data.",
                            primaryFailure ?? ex);
                    }
                }
            }

            // Reached when the primary failed and the backup is missing or blank. The inner
            // exception is null if the primary did not exist.
            throw new InvalidDataException(
                "'" + Path.GetFileName(full) + "' is unreadable; refusing to continue with empty data.",
                primaryFailure);
        }
    }

    public static T? ReadJson<T>(string path, JsonSerializerOptions? options = null) where T : class
    {
        return Read(path, text =>
        {
            // Deserialize returns null for a literal null document, which would otherwise look
            // like "nothing stored".
            var value = JsonSerializer.Deserialize<T>(text, options);
            if (value is null)
            {
                // A JSON "null" document is treated as a failure, not as missing data.
                throw new JsonException("null document");
            }
            return value;
        });
    }

    /// <summary>
    /// These are the exceptions a parser raises on bad content. Anything else, such as an I/O
    /// error, reaches the caller without the backup being tried.
    /// </summary>
    private static bool IsParseFailure(Exception ex) =>
        ex is JsonException or FormatException or InvalidDataException or ArgumentException
            or InvalidOperationException or NotSupportedException or OverflowException
            or KeyNotFoundException;

    /// <summary>
    /// A cheap structural check used before rotating a primary into the backup slot: a file that does
    /// not parse is never promoted to the backup (that would destroy the only good copy). Plain text /
    /// non-JSON formats are considered valid as long as they are non-empty.
    /// </summary>
    private static bool LooksValid(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length == 0)
            {
                return false;
            }

            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Parsing the whole document is the check. A malformed one throws JsonException and so
            // is never rotated into .bak.
            using var document = JsonDocument.Parse(stream);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch
        {
            // Any other I/O problem: do not block the write over it.
            return true;
        }
    }
}
