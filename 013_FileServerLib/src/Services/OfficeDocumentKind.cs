namespace FileServerLib.Services;

public enum OfficeDocumentKind
{
    Word,
    Excel,
    PowerPoint
}
