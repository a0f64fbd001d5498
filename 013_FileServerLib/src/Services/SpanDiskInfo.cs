/*
 * Plain data holder for one storage root's path, primary flag, and free, used and total bytes.
 */
namespace FileServerLib.Services;

public class SpanDiskInfo
{
    public string Path { get; set; } = "";
    public bool IsPrimary { get; set; }
    public long FreeBytes { get; set; }
    public long UsedBytes { get; set; }
    public long TotalBytes { get; set; }
}
