namespace FileServerLib.Services;

/// <summary>Turns one kind of document into plain text for the full-text index.</summary>
public interface IDocumentTextExtractor
{
    HashSet<string> SupportedExtensions { get; }
    Task<string> ExtractTextAsync(string filePath);
}
