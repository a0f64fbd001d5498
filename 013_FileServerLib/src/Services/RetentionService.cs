/*
 * Applies retention rules to the recycle bin and to public links. The policy values live on the
 * config object, which is shared with other services, so ApplyPolicy changes what the next
 * EnforceAsync call does. EnforceAsync first purges recycle-bin entries older than the window on a
 * background task, then expires and trims public links.
 */
using System.Globalization;
using FileServerLib.Models;

namespace FileServerLib.Services
{
    public class RetentionService
    {
        private readonly FileServerConfig _config;
        private readonly FileSystemService _fileService;
        private readonly PublicLinkService _publicLinkService;
        /// <summary>
        /// Upper bound for both retention windows, so the cutoff computed with AddDays stays inside
        /// DateTime's range. For example, 40000 becomes 36500 and -5 becomes 0.
        /// </summary>
        private const int MaxRetentionDays = 36500;

        public RetentionService(FileServerConfig config, FileSystemService fileService, PublicLinkService publicLinkService)
        {
            _config = config;
            _fileService = fileService;
            _publicLinkService = publicLinkService;
        }

        public Dictionary<string, object> GetPolicy()
        {
            return new Dictionary<string, object>
            {
                ["recycleBinRetentionDays"] = _config.RecycleBinRetentionDays,
                ["publicLinkRetentionDays"] = _config.PublicLinkRetentionDays,
                ["maxPublicLinksPerUser"] = _config.MaxPublicLinksPerUser
            };
        }

        /// <summary>
        /// A value of 0 turns that rule off: no recycle-bin purge, no link expiry, or no per-user
        /// link cap.
        /// </summary>
        public void ApplyPolicy(int recycleDays, int linkDays, int maxLinks)
        {
            _config.RecycleBinRetentionDays = Math.Clamp(recycleDays, 0, MaxRetentionDays);
            _config.PublicLinkRetentionDays = Math.Clamp(linkDays, 0, MaxRetentionDays);
            _config.MaxPublicLinksPerUser = Math.Max(0, maxLinks);
        }

        /// <summary>
        /// The object initializer runs in order, so the recycle-bin purge finishes before link
        /// cleanup starts.
        /// </summary>
        public async Task<RetentionResult> EnforceAsync()
        {
            return new RetentionResult
            {
                RecycleBinDeleted = await CleanRecycleBinAsync(),
                PublicLinksExpired = CleanExpiredPublicLinks()
            };
        }

        /// <summary>
        /// Returns the number of files removed, not entries. A deleted folder adds every file
        /// nested inside it, and an empty folder adds nothing.
        /// </summary>
        private Task<int> CleanRecycleBinAsync()
        {
            if (_config.RecycleBinRetentionDays <= 0) return Task.FromResult(0);
            var cutoff = DateTime.UtcNow.AddDays(-_config.RecycleBinRetentionDays);
            var rootDir = _fileService.GetFullPath("/.recycle/");
            if (!Directory.Exists(rootDir)) return Task.FromResult(0);
            var deleted = 0;
            return Task.Run(() =>
            {
                // The listing is taken as a snapshot before anything is deleted.
                foreach (var entry in Directory.EnumerateFileSystemEntries(rootDir).ToList())
                {
                    try
                    {
                        var deletionTime = GetDeletionTimeUtc(entry);
                        // Entries stamped at or after the cutoff are kept. With 30 days, an entry
                        // deleted 31 days ago is removed and one deleted 29 days ago stays.
                        if (deletionTime >= cutoff) continue;
                        if (Directory.Exists(entry))
                        {
                            var fileCount = Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories).Count();
                            Directory.Delete(entry, true);
                            deleted += fileCount;
                        }
                        else
                        {
                            File.Delete(entry);
                            deleted++;
                        }
                    }
                    catch { }
                }
                return deleted;
            });
        }

        /// <summary>
        /// Dosya adına gömülü "yyyyMMdd_HHmmss" silinme damgasını kullanır;
        /// yoksa LastWriteTimeUtc ile CreationTimeUtc'den geç olanını döndürür.
        /// </summary>
        private static DateTime GetDeletionTimeUtc(string entryPath)
        {
            var name = Path.GetFileName(entryPath);
            // The stamp counts only when it is followed by an underscore, as in
            // "yyyyMMdd_HHmmss_name". It is read as local time and then converted to UTC.
            if (name.Length > 15 && name[15] == '_' && DateTime.TryParseExact(
                    name[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var stamped))
                return stamped.ToUniversalTime();

            var info = new FileInfo(entryPath);
            var lastWrite = info.LastWriteTimeUtc;
            var creation = info.CreationTimeUtc;
            return lastWrite > creation ? lastWrite : creation;
        }

        /// <summary>
        /// The total combines expired links with links removed by the per-user cap.
        /// </summary>
        private int CleanExpiredPublicLinks()
        {
            var cleaned = 0;
            if (_config.PublicLinkRetentionDays > 0)
            {
                cleaned += _publicLinkService.CleanupExpiredLinks();
            }

            if (_config.MaxPublicLinksPerUser > 0)
            {
                // Links with a null creator are grouped with the empty-string creator and share
                // one cap.
                var groups = _publicLinkService.GetAllLinks().GroupBy(l => l.CreatedBy ?? string.Empty);
                var dehydrated = new List<string>();
                foreach (var group in groups)
                {
                    // The oldest links go first. With a cap of 5 and 8 links, the 3 oldest ids are
                    // selected.
                    var extra = group.OrderBy(l => l.CreatedAt).Take(Math.Max(0, group.Count() - _config.MaxPublicLinksPerUser)).Select(l => l.Id);
                    dehydrated.AddRange(extra);
                }
                // Ids from every group are gathered before any deletion. Each id counts as one
                // cleaned link.
                foreach (var id in dehydrated)
                {
                    _publicLinkService.DeleteLink(id);
                    cleaned++;
                }
            }
            return cleaned;
        }
    }

    /// <summary>
    /// Counts from one EnforceAsync run. RecycleBinDeleted counts files, and PublicLinksExpired
    /// includes links removed by the cap.
    /// </summary>
    public class RetentionResult
    {
        public int RecycleBinDeleted { get; set; }
        public int PublicLinksExpired { get; set; }
    }
}
