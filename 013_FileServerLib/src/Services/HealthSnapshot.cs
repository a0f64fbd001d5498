/*
 * Immutable record of one health check: readiness flags, free and total bytes, and check time.
 */
namespace FileServerLib.Services;

public sealed record HealthSnapshot(bool Ok, bool RootAccessible, bool RootWritable, bool DiskOk, long PrimaryFreeBytes, long PrimaryTotalBytes, DateTime CheckedUtc);
