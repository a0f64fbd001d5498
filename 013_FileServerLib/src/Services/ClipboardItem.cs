namespace FileServerLib.Services;

public class ClipboardItem
{
    public string SourcePath { get; set; } = string.Empty;
    public bool IsCut { get; set; }
}
