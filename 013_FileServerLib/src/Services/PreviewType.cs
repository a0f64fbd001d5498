namespace FileServerLib.Services;

/// <summary>Which preview PreviewService can build for a file.</summary>
public enum PreviewType
{
    None,
    Image,
    Video,
    Text,
    PDF,
    Document
}
