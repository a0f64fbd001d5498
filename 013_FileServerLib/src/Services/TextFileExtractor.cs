/*
 * Extracts text from plain-text formats by reading each file whole.
 */
using System.Text;

namespace FileServerLib.Services;

public class TextFileExtractor : IDocumentTextExtractor
{
    /// <summary>
    /// Each access builds a new set.
    /// </summary>
    public HashSet<string> SupportedExtensions => new()
    {
        ".txt", ".log", ".csv", ".tsv", ".json", ".xml", ".html", ".htm",
        ".css", ".sql", ".ini", ".config", ".yaml", ".yml", ".toml"
    };

    public async Task<string> ExtractTextAsync(string filePath)
    {
        try
        {
            return await File.ReadAllTextAsync(filePath, Encoding.UTF8);
        }
        catch
        {
            // If the UTF-8 read throws, the file is read again with the default encoding.
            return await File.ReadAllTextAsync(filePath);
        }
    }
}
