using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace FileServerLib.Services;

/// <summary>Text of every page of a PDF (PdfPig), pages separated by a blank line.</summary>
public class PdfTextExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase) { ".pdf" };

    public Task<string> ExtractTextAsync(string filePath) => Task.Run(() =>
    {
        using var document = PdfDocument.Open(filePath);
        var sb = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(page.Text);
        }
        return sb.ToString();
    });
}

/// <summary>Paragraph text of a .docx body (OfficePackage), one paragraph a line.</summary>
public class WordTextExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase) { ".docx", ".docm" };

    public Task<string> ExtractTextAsync(string filePath) => Task.Run(() =>
    {
        using var package = OfficePackage.Open(filePath, OfficeDocumentKind.Word);
        var root = package.MainRoot;
        if (root == null) return string.Empty;
        var sb = new StringBuilder();
        foreach (var paragraph in Ooxml.WordDescendants(root, "p"))
        {
            sb.AppendLine(string.Concat(Ooxml.WordDescendants(paragraph, "t").Select(Ooxml.Text)));
        }
        return sb.ToString();
    });
}

/// <summary>Cell values of every worksheet of a .xlsx, tab-separated rows.</summary>
public class ExcelTextExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xlsm" };

    public Task<string> ExtractTextAsync(string filePath) => Task.Run(() =>
    {
        using var package = OfficePackage.Open(filePath, OfficeDocumentKind.Excel);
        var workbook = OfficeWorkbook.Open(package);
        if (workbook == null) return string.Empty;
        var sb = new StringBuilder();
        foreach (var sheet in workbook.WorksheetRoots())
        {
            if (sheet == null) continue;
            foreach (var row in Ooxml.SheetDescendants(sheet, "row"))
            {
                sb.AppendLine(string.Join('\t', Ooxml.SheetChildren(row, "c").Select(workbook.CellValue)));
            }
        }
        return sb.ToString();
    });
}

/// <summary>Text of every slide of a .pptx, one paragraph a line.</summary>
public class PowerPointTextExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase) { ".pptx", ".pptm" };

    public Task<string> ExtractTextAsync(string filePath) => Task.Run(() =>
    {
        using var package = OfficePackage.Open(filePath, OfficeDocumentKind.PowerPoint);
        var sb = new StringBuilder();
        foreach (var slidePart in package.MainRelatedParts("slide"))
        {
            var slide = OfficePackage.Root(slidePart);
            if (slide == null) continue;
            foreach (var paragraph in Ooxml.DrawingDescendants(slide, "p"))
            {
                sb.AppendLine(string.Concat(Ooxml.DrawingDescendants(paragraph, "t").Select(Ooxml.Text)));
            }
        }
        return sb.ToString();
    });
}

/// <summary>Markdown as plain text: the file is read as is, so headings and links stay searchable.</summary>
public class MarkdownExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase) { ".md", ".markdown", ".mdown", ".rst", ".adoc" };

    public Task<string> ExtractTextAsync(string filePath) => File.ReadAllTextAsync(filePath, Encoding.UTF8);
}

/// <summary>Source code files, read as UTF-8 text.</summary>
public class CodeFileExtractor : IDocumentTextExtractor
{
    public HashSet<string> SupportedExtensions => new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".js", ".ts", ".jsx", ".tsx", ".py", ".java", ".c", ".h", ".cpp", ".hpp", ".go", ".rs",
        ".rb", ".php", ".sh", ".ps1", ".bat", ".kt", ".swift", ".scala", ".lua", ".pl", ".r", ".vb", ".fs"
    };

    public Task<string> ExtractTextAsync(string filePath) => File.ReadAllTextAsync(filePath, Encoding.UTF8);
}
