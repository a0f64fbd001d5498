namespace FileServerLib.Handlers;

/// <summary>How a view-only public link shows its file.</summary>
public enum ViewKind
{
    Image,
    Video,
    Audio,
    Pdf,
    Text
}
