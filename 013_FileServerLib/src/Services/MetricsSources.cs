/*
 * Holds delegates that supply disk, session, backup, audit and notification data; any delegate
 * that is not set returns an empty, zero, default or null result.
 */
namespace FileServerLib.Services;

public sealed class MetricsSources
{
    public Func<IReadOnlyList<SpanDiskInfo>> Disks { get; init; } = static () => Array.Empty<SpanDiskInfo>();
    public Func<int> ActiveSessions { get; init; } = static () => 0;
    public Func<(DateTime? Last, int? Status)> Backup { get; init; } = static () => default((DateTime?, int?));
    public Func<AuditService?> Audit { get; init; } = static () => null;
    public Func<NotificationService?> Notifications { get; init; } = static () => null;
}
