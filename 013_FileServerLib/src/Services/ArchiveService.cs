using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FileServerLib.Services;

/// <summary>
/// Zip archives of files and folders under the storage root: create, extract (with a cap on
/// the unpacked size and entry paths kept inside the target) and list contents.
/// </summary>
public class ArchiveService
{
    /// <summary>Largest total an extraction may unpack (20 GiB) and the most entries it may hold.</summary>
    public const long MaxExtractBytes = 20L * 1024 * 1024 * 1024;
    public const int MaxEntries = 100_000;

    private readonly string _rootDirectory;
    private int _running;
    private long _created;
    private long _extracted;

    public event EventHandler<string>? LogMessage;

    public ArchiveService(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    public sealed record ArchiveEntryInfo(string Name, long Size, long CompressedSize, bool IsDirectory, DateTimeOffset Modified);

    /// <summary>Writes the given files and folders (full paths) into a new zip at <paramref name="zipFullPath"/>; returns the entry count.</summary>
    public async Task<int> CreateZipAsync(IReadOnlyList<string> sourceFullPaths, string zipFullPath, CancellationToken ct = default)
    {
        Interlocked.Increment(ref _running);
        var temp = zipFullPath + ".partial";
        try
        {
            int entries = 0;
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (var source in sourceFullPaths)
                {
                    ct.ThrowIfCancellationRequested();
                    if (File.Exists(source))
                    {
                        await AddFileAsync(zip, source, Path.GetFileName(source), ct);
                        entries++;
                    }
                    else if (Directory.Exists(source))
                    {
                        var baseName = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
                        zip.CreateEntry(baseName + "/");
                        foreach (var file in Directory.EnumerateFiles(source, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                        {
                            ct.ThrowIfCancellationRequested();
                            var rel = Path.GetRelativePath(source, file).Replace(Path.DirectorySeparatorChar, '/');
                            if (rel.Split('/').Any(s => s.StartsWith('.'))) continue;
                            await AddFileAsync(zip, file, baseName + "/" + rel, ct);
                            entries++;
                        }
                    }
                }
            }
            File.Move(temp, zipFullPath, overwrite: true);
            Interlocked.Increment(ref _created);
            LogMessage?.Invoke(this, $"[Archive] Created {Path.GetFileName(zipFullPath)} with {entries} file(s)");
            return entries;
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _running);
        }
    }

    private static async Task AddFileAsync(ZipArchive zip, string file, string entryName, CancellationToken ct)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
        entry.LastWriteTime = File.GetLastWriteTime(file);
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
        await using var target = entry.Open();
        await input.CopyToAsync(target, ct);
    }

    /// <summary>Unpacks a zip into <paramref name="destinationFullPath"/>; entries that would land outside it are refused.</summary>
    public async Task<int> ExtractZipAsync(string zipFullPath, string destinationFullPath, bool overwrite, CancellationToken ct = default)
    {
        Interlocked.Increment(ref _running);
        try
        {
            using var zip = ZipFile.OpenRead(zipFullPath);
            if (zip.Entries.Count > MaxEntries)
                throw new InvalidOperationException($"The archive has more than {MaxEntries} entries");
            if (zip.Entries.Sum(e => e.Length) > MaxExtractBytes)
                throw new InvalidOperationException("The archive unpacks to more than the allowed size");

            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFullPath));
            Directory.CreateDirectory(root);
            int files = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                if (!PathGuard.IsWithin(target, root) || entry.FullName.Split('/', '\\').Any(s => s.StartsWith('.')))
                    throw new InvalidOperationException($"Unsafe entry in archive: {entry.FullName}");
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target) && !overwrite) continue;
                await using (var input = entry.Open())
                await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await input.CopyToAsync(output, ct);
                }
                File.SetLastWriteTime(target, entry.LastWriteTime.DateTime);
                files++;
            }
            Interlocked.Increment(ref _extracted);
            LogMessage?.Invoke(this, $"[Archive] Extracted {files} file(s) from {Path.GetFileName(zipFullPath)}");
            return files;
        }
        finally
        {
            Interlocked.Decrement(ref _running);
        }
    }

    public List<ArchiveEntryInfo> PreviewZip(string zipFullPath, int maxEntries = 1000)
    {
        using var zip = ZipFile.OpenRead(zipFullPath);
        return zip.Entries.Take(maxEntries)
            .Select(e => new ArchiveEntryInfo(e.FullName, e.Length, e.CompressedLength, e.FullName.EndsWith('/'), e.LastWriteTime))
            .ToList();
    }

    /// <summary>Removes unfinished ".partial" zips older than <paramref name="olderThan"/>; returns the count.</summary>
    public int CleanupTempArchives(TimeSpan olderThan)
    {
        int removed = 0;
        var cutoff = DateTime.UtcNow - olderThan;
        foreach (var file in Directory.EnumerateFiles(_rootDirectory, "*.zip.partial", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch { }
        }
        return removed;
    }

    public object GetStatus() => new
    {
        running = Volatile.Read(ref _running),
        created = Interlocked.Read(ref _created),
        extracted = Interlocked.Read(ref _extracted)
    };
}
