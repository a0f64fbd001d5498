/*
 * Builds one file or folder listing entry, normalising its path and turning a byte count into a
 * readable size string.
 */
namespace WelleLia.Models.FileServer;

public class FileInfoDetail
{
    public FileInfoDetail(string name, string path, long length, DateTime lastWriteTime,
        bool isFolder = false)
    {
        Name = name;
        Path = SetPath(isFolder, path, name);
        Length = DataLengthCalc(length);
        LastWriteTime = lastWriteTime;
        IsFolder = isFolder;
    }

    public string? Name { get; set; }
    public string? Path { get; set; }
    public string? Length { get; set; }
    public bool IsFolder { get; set; }
    public DateTime LastWriteTime { get; set; }

    private string SetPath(bool isFolder, string lastPath, string name)
    {
        // Path docs and name a.txt give /docs/a.txt; a path of /docs or docs/ produces a doubled
        // slash, which Replace collapses to the same result.
        var path = ("/" + lastPath + "/" + name).Replace("//", "/");
        // At the root the result has no leading slash, and a folder gets a trailing one, so folder
        // img gives img/.
        if (string.IsNullOrEmpty(lastPath))
        {
            if (isFolder)
                path = name + "/";
            else
                path = name ?? "";
        }

        return path;
    }

    private string DataLengthCalc(long length)
    {
        // Zero or negative lengths show as an empty string.
        if (length <= 0)
            return string.Empty;

        string[] sizes = { "Byte", "Kb", "Mb", "Gb", "Tb" };
        double len = length;
        var order = 0;
        // Divides by 1024 only while the value is above 1024, so 1536 gives 1.50 Kb, while exactly
        // 1024 stays 1024.00 Byte.
        while (len > 1024 && order < sizes.Length)
        {
            order++;
            len /= 1024;
        }

        return len.ToString("F2") + " " + sizes[order];
    }
}
