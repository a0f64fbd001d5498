/*
 * Applies retention limits for a file server: it reads and updates three limits on the shared
 * config object, then enforces them on recycle-bin files and public links. EnforceAsync sweeps the
 * recycle bin first, then cleans up links, and returns both counts. ApplyPolicy writes the same
 * config instance that enforcement reads.
 */
using FileServerLib.Models;

namespace FileServerLib.Services;

public class RetentionService
{
    private readonly FileServerConfig _config;
    private readonly FileSystemService _fileService;
    private readonly PublicLinkService _publicLinkService;

    public RetentionService(FileServerConfig config, FileSystemService fileService, PublicLinkService publicLinkService)
    {
        _config = config;
        _fileService = fileService;
        _publicLinkService = publicLinkService;
    }

    public Dictionary<string, object> GetPolicy() => new()
    {
        ["recycleBinRetentionDays"] = _config.RecycleBinRetentionDays,
        ["publicLinkRetentionDays"] = _config.PublicLinkRetentionDays,
        ["maxPublicLinksPerUser"] = _config.MaxPublicLinksPerUser
    };

    public void ApplyPolicy(int recycleDays, int linkDays, int maxLinks)
    {
        // Negative inputs become zero, and zero turns off the matching rule in the cleanup methods
        // below.
        _config.RecycleBinRetentionDays = Math.Max(0, recycleDays);
        _config.PublicLinkRetentionDays = Math.Max(0, linkDays);
        _config.MaxPublicLinksPerUser = Math.Max(0, maxLinks);
    }

    public async Task<RetentionResult> EnforceAsync()
    {
        var result = new RetentionResult();
        result.RecycleBinDeleted = await CleanRecycleBinAsync();
        result.PublicLinksExpired = CleanExpiredPublicLinks();
        return result;
    }

    private async Task<int> CleanRecycleBinAsync()
    {
        if (_config.RecycleBinRetentionDays <= 0) return 0;
        // With 30 days, a file whose last write time is more than 30 days before now (UTC) gets
        // deleted.
        var cutoff = DateTime.UtcNow.AddDays(-_config.RecycleBinRetentionDays);
        var rootDir = _fileService.GetFullPath("/.recycle/");
        if (!Directory.Exists(rootDir)) return 0;

        int deleted = 0;
        await Task.Run(() =>
        {
            // Files that fail to delete are not counted.
            foreach (var file in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTimeUtc < cutoff)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                }
                catch { }
            }

            // Longest paths come first, so /.recycle/a/b is checked before /.recycle/a. A child
            // removed here lets its parent be removed in the same pass. The root itself is never
            // enumerated, so it remains.
            foreach (var dir in Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch { }
            }
        });

        return deleted;
    }

    private int CleanExpiredPublicLinks()
    {
        int expired = 0;

        if (_config.PublicLinkRetentionDays > 0)
            expired += _publicLinkService.CleanupExpiredLinks();

        if (_config.MaxPublicLinksPerUser > 0)
        {
            var all = _publicLinkService.GetAllLinks();
            // Links without a creator share one group and therefore one quota.
            var grouped = all.GroupBy(l => l.CreatedBy ?? string.Empty);
            var extraIds = new List<string>();
            foreach (var g in grouped)
            {
                // Keeps the newest MaxPublicLinksPerUser links per creator. For example, 7 links
                // with a limit of 5 selects the 2 oldest by CreatedAt.
                var oldest = g.OrderBy(l => l.CreatedAt).Take(Math.Max(0, g.Count() - _config.MaxPublicLinksPerUser)).Select(l => l.Id);
                extraIds.AddRange(oldest);
            }
            foreach (var id in extraIds)
            {
                _publicLinkService.DeleteLink(id);
                expired++;
            }
        }

        return expired;
    }
}

/// <summary>
/// Counts from one EnforceAsync run.
/// </summary>
public class RetentionResult
{
    public int RecycleBinDeleted { get; set; }
    public int PublicLinksExpired { get; set; }
}
