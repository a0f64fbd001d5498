/*
 * Builds read-only previews and HTML renderings of PDF, Word, Excel, PowerPoint and CSV files that
 * live beneath a root directory, and opens raw files for streaming. Both public render entry
 * points first go through PrepareReadableDocumentAsync, which rejects paths that fail
 * normalization or do not exist, and decrypts files under an encrypted folder to a temporary copy
 * using an unlock token. The returned handle is disposed once the format-specific reader finishes,
 * which releases any temporary copy. The reader is chosen by lower-cased extension, and each
 * reader catches its own exceptions, turning them into an Error field or an error paragraph.
 * CreateDocumentStream repeats the same path checks but refuses encrypted-folder files outright.
 */
using System.Text;
using System.Text.Json;
using System.Net;
using System.IO.Packaging;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace FileServerLib.Services;

/// <summary>
/// Keeps no per-request state beyond the root and the optional encrypted-folder service; each call
/// opens and closes its own files.
/// </summary>
public class DocumentViewerService
{
    /// <summary>
    /// Every requested path is resolved beneath this directory, and readers compute preview paths
    /// relative to it.
    /// </summary>
    private readonly string _rootDirectory;
    /// <summary>
    /// When null, no file is treated as encrypted, and every file is read directly from its
    /// resolved path.
    /// </summary>
    private readonly EncryptedFolderService? _encryptedFolderService;

    // Bounds on CSV scanning: preview and convert stream every row, so both caps apply.
    private const long MaxCsvScanBytes = 64L * 1024 * 1024; // stop streaming after 64 MB scanned
    private const int MaxCsvLineChars = 256 * 1024;          // per-line cap

    /// <summary>
    /// Raised with the error text when a preview reader fails or a raw stream cannot be opened; the
    /// HTML converters do not raise it and embed the message instead.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// Stores both arguments without validating them; a null service disables all encrypted-folder
    /// handling.
    /// </summary>
    public DocumentViewerService(string rootDirectory, EncryptedFolderService? encryptedFolderService)
    {
        _rootDirectory = rootDirectory;
        _encryptedFolderService = encryptedFolderService;
    }

    /// <summary>
    /// Returns null when the path is rejected or the extension has no reader. It throws
    /// UnauthorizedAccessException when the file's encrypted folder is locked, and IOException when
    /// decryption fails.
    /// </summary>
    public async Task<DocumentPreview?> GetDocumentPreviewAsync(string filePath, string? unlockToken = null)
    {
        var readable = await PrepareReadableDocumentAsync(filePath, unlockToken);
        if (readable == null)
            return null;

        // Disposing the handle after the reader has finished releases the temporary decrypted
        // copy, even if the reader throws.
        using (readable)
        {
            // The temporary copy keeps the original extension, so dispatching on ReadablePath
            // works for decrypted files too.
            var fileInfo = new FileInfo(readable.ReadablePath);
            var extension = fileInfo.Extension.ToLowerInvariant();

            var preview = extension switch
            {
                ".pdf" => await GetPdfPreviewAsync(readable.ReadablePath, fileInfo),
                ".docx" => await GetWordPreviewAsync(readable.ReadablePath, fileInfo),
                ".xlsx" => await GetExcelPreviewAsync(readable.ReadablePath, fileInfo),
                ".pptx" => await GetPowerPointPreviewAsync(readable.ReadablePath, fileInfo),
                ".csv" => await GetCsvPreviewAsync(readable.ReadablePath, fileInfo),
                _ => null
            };

            // Readers set FilePath relative to the root, which for a temporary copy would point
            // outside it; DisplayPath is the requested path without its leading slash.
            if (preview != null)
                preview.FilePath = readable.DisplayPath;

            return preview;
        }
    }

    /// <summary>
    /// There is no PDF branch, so PDFs and any other unlisted extension return null. The returned
    /// fragments call switchSheet and switchSlide through onclick handlers, and the fragments
    /// themselves do not define those functions.
    /// </summary>
    public async Task<string?> ConvertToHtmlAsync(string filePath, string? unlockToken = null)
    {
        var readable = await PrepareReadableDocumentAsync(filePath, unlockToken);
        if (readable == null)
            return null;

        using (readable)
        {
            var extension = Path.GetExtension(readable.ReadablePath).ToLowerInvariant();

            return extension switch
            {
                ".docx" => await ConvertWordToHtmlAsync(readable.ReadablePath),
                ".xlsx" => await ConvertExcelToHtmlAsync(readable.ReadablePath),
                ".pptx" => await ConvertPowerPointToHtmlAsync(readable.ReadablePath),
                ".csv" => await ConvertCsvToHtmlAsync(readable.ReadablePath),
                _ => null
            };
        }
    }

    /// <summary>
    /// All work is synchronous despite the Task signature. Failures never yield null: they produce
    /// a preview carrying only the file facts and Error.
    /// </summary>
    private async Task<DocumentPreview?> GetPdfPreviewAsync(string fullPath, FileInfo fileInfo)
    {
        // Completes immediately; it only gives the async method an await.
        await Task.CompletedTask;
        try
        {
            // Throws InvalidOperationException above 200 MB before PdfPig parses anything; the
            // catch below turns that message into the preview's Error.
            DocumentLimits.EnsureFileSize(fullPath, 200L * 1024 * 1024, "PDF");
            using var document = PdfDocument.Open(fullPath);

            var preview = new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "PDF",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                PageCount = document.NumberOfPages,
                Metadata = new Dictionary<string, string>()
            };

            // Only non-blank fields are copied, so Metadata holds just the keys the file actually
            // fills.
            if (document.Information != null)
            {
                var info = document.Information;
                if (!string.IsNullOrWhiteSpace(info.Title))
                    preview.Metadata["Title"] = info.Title;
                if (!string.IsNullOrWhiteSpace(info.Author))
                    preview.Metadata["Author"] = info.Author;
                if (!string.IsNullOrWhiteSpace(info.Subject))
                    preview.Metadata["Subject"] = info.Subject;
                if (!string.IsNullOrWhiteSpace(info.Creator))
                    preview.Metadata["Creator"] = info.Creator;
                // Kept as the raw date string from the document information, without parsing.
                if (!string.IsNullOrWhiteSpace(info.CreationDate))
                    preview.Metadata["Created"] = info.CreationDate;
            }

            // Extract text from first page for preview
            if (document.NumberOfPages > 0)
            {
                // PdfPig numbers pages from 1, and the page-count check above guarantees page 1
                // exists.
                var page = document.GetPage(1);
                preview.PreviewText = TruncateText(page.Text, 500);
            }

            return preview;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error reading PDF: {ex.Message}");
            return new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "PDF",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Reads the same fields as the PDF preview but takes the title, author and dates from the
    /// package properties. The text and paragraph count come from the body element.
    /// </summary>
    private async Task<DocumentPreview?> GetWordPreviewAsync(string fullPath, FileInfo fileInfo)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.Word);
            // May be null when the main part has no body; the preview then carries only properties
            // and metadata.
            var body = Ooxml.WordChild(doc.MainRoot, "body");

            var preview = new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "Word Document",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Metadata = new Dictionary<string, string>()
            };

            // Core/doc properties live in the package's metadata parts, not in document.xml.
            var corePropsPart = doc.Properties;
            // The null-forgiving operators are justified by the IsNullOrWhiteSpace checks just
            // above them.
            if (!string.IsNullOrWhiteSpace(corePropsPart.Title))
                preview.Metadata["Title"] = corePropsPart.Title!;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Creator))
                preview.Metadata["Author"] = corePropsPart.Creator!;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Subject))
                preview.Metadata["Subject"] = corePropsPart.Subject!;
            // Dates are formatted with a fixed pattern, so the Created and Modified values read
            // alike across files.
            if (corePropsPart.Created != null)
                preview.Metadata["Created"] = corePropsPart.Created.Value.ToString("yyyy-MM-dd HH:mm:ss");
            if (corePropsPart.Modified != null)
                preview.Metadata["Modified"] = corePropsPart.Modified.Value.ToString("yyyy-MM-dd HH:mm:ss");

            if (body != null)
            {
                // InnerText flattens the whole body, so only its first 500 characters after
                // trimming survive TruncateText.
                var text = Ooxml.InnerText(body);
                preview.PreviewText = TruncateText(text, 500);

                // Counts the elements WordDescendants returns for "p" beneath the body.
                var paragraphs = Ooxml.WordDescendants(body, "p").Count();
                preview.Metadata["Paragraphs"] = paragraphs.ToString();
            }

            return preview;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error reading Word document: {ex.Message}");
            return new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "Word Document",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// PageCount is set to the number of sheets, and the preview text comes from the first
    /// worksheet's first rows.
    /// </summary>
    private async Task<DocumentPreview?> GetExcelPreviewAsync(string fullPath, FileInfo fileInfo)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.Excel);
            // A null workbook skips everything below except the properties already read.
            var workbook = OfficeWorkbook.Open(doc);

            var preview = new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "Excel Spreadsheet",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Metadata = new Dictionary<string, string>()
            };

            // Core/doc properties live in the package's metadata parts, not in workbook.xml.
            var corePropsPart = doc.Properties;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Title))
                preview.Metadata["Title"] = corePropsPart.Title!;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Creator))
                preview.Metadata["Author"] = corePropsPart.Creator!;

            if (workbook != null)
            {
                var root = workbook.Root;
                // Returns early with only the properties when the workbook part has no root
                // element.
                if (root == null) return preview;

                var sheets = Ooxml.SheetDescendants(root, "sheet").Count();
                preview.Metadata["Sheets"] = sheets.ToString();
                preview.PageCount = sheets;

                // At most five names are listed, and a sheet without a name attribute shows as
                // "Unknown".
                var sheetNames = Ooxml.SheetDescendants(root, "sheet")
                    .Select(s => (string?)s.Attribute("name") ?? "Unknown")
                    .Take(5)
                    .ToList();

                if (sheetNames.Any())
                {
                    preview.Metadata["Sheet Names"] = string.Join(", ", sheetNames);
                }

                // Get first sheet content
                var firstSheet = workbook.WorksheetRoots().FirstOrDefault();
                if (firstSheet != null)
                {
                    var content = new StringBuilder();
                    var sheetData = Ooxml.SheetChild(firstSheet, "sheetData");
                    if (sheetData != null)
                    {
                        // Only the first ten row elements are read. Each row becomes one text line
                        // with non-blank values joined by spaces, so blanks shift later values
                        // left: cells A, empty, C give "A C ".
                        var rows = Ooxml.SheetChildren(sheetData, "row").Take(10);
                        foreach (var row in rows)
                        {
                            foreach (var cell in Ooxml.SheetChildren(row, "c"))
                            {
                                var value = workbook.CellValue(cell);
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    content.Append(value);
                                    content.Append(" ");
                                }
                            }
                            // Ends every scanned row with a line break, even one with no non-blank
                            // cells.
                            content.AppendLine();
                        }
                    }
                    preview.PreviewText = TruncateText(content.ToString(), 500);
                }
            }

            return preview;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error reading Excel document: {ex.Message}");
            return new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "Excel Spreadsheet",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Fills the same property keys as the Excel preview. The slide count is the number of related
    /// "slide" parts, and the preview text is the first of those slides, flattened.
    /// </summary>
    private async Task<DocumentPreview?> GetPowerPointPreviewAsync(string fullPath, FileInfo fileInfo)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.PowerPoint);

            var preview = new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "PowerPoint Presentation",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Metadata = new Dictionary<string, string>()
            };

            // Core/doc properties live in the package's metadata parts, not in presentation.xml.
            var corePropsPart = doc.Properties;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Title))
                preview.Metadata["Title"] = corePropsPart.Title!;
            if (!string.IsNullOrWhiteSpace(corePropsPart.Creator))
                preview.Metadata["Author"] = corePropsPart.Creator!;

            // presentation.xml carries no slide count; count the related slide parts.
            if (doc.MainPart != null)
            {
                var slides = doc.MainRelatedParts("slide").ToList();
                var slideCount = slides.Count;
                preview.Metadata["Slides"] = slideCount.ToString();
                preview.PageCount = slideCount;

                // Get text from first slide
                var firstSlide = slides.FirstOrDefault();
                if (firstSlide != null)
                {
                    // A slide part without a root element yields empty preview text instead of an
                    // exception.
                    var slideRoot = OfficePackage.Root(firstSlide);
                    preview.PreviewText = TruncateText(
                        slideRoot == null ? string.Empty : Ooxml.InnerText(slideRoot), 500);
                }
            }

            return preview;
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error reading PowerPoint document: {ex.Message}");
            return new DocumentPreview
            {
                FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                FileType = "PowerPoint Presentation",
                FileSize = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Emits one block element per paragraph, choosing the tag from the lower-cased paragraph style
    /// and dropping run formatting. For example, style "Heading2" becomes "heading2" and maps to
    /// h2, while "Title" maps to h1.
    /// </summary>
    private async Task<string> ConvertWordToHtmlAsync(string fullPath)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.Word);
            var body = Ooxml.WordChild(doc.MainRoot, "body");

            // Any structural failure below is caught and returned as an HTML error paragraph,
            // never thrown.
            if (body == null) return "<p>No content available</p>";

            var html = new StringBuilder();
            html.AppendLine("<div class='doc-bg'><div class='doc-page'>");

            foreach (var element in Ooxml.WordDescendants(body, "p"))
            {
                // A paragraph with no pPr, pStyle or val ends up with an empty style, which maps
                // to a plain p.
                var style = Ooxml.WordAttribute(Ooxml.WordChild(Ooxml.WordChild(element, "pPr"), "pStyle"), "val")?.ToLowerInvariant() ?? "";
                var text = Ooxml.InnerText(element);

                // Blank paragraphs become a non-breaking-space paragraph, so empty lines still
                // take vertical space.
                if (string.IsNullOrWhiteSpace(text))
                {
                    html.AppendLine("<p>&nbsp;</p>");
                    continue;
                }

                var tag = style switch
                {
                    var s when s.Contains("heading1") || s == "h1" || s == "title" => "h1",
                    var s when s.Contains("heading2") || s == "h2" => "h2",
                    var s when s.Contains("heading3") || s == "h3" => "h3",
                    _ => "p"
                };

                // Text is HTML-encoded, so markup inside the document shows as literal characters.
                html.AppendLine($"<{tag}>{WebUtility.HtmlEncode(text)}</{tag}>");
            }

            html.AppendLine("</div></div>");
            return html.ToString();
        }
        catch (Exception ex)
        {
            // The exception message is encoded too, since it can contain text taken from the file.
            return $"<p class='err-msg'>Error: {WebUtility.HtmlEncode(ex.Message)}</p>";
        }
    }

    /// <summary>
    /// Renders up to five sheets as tables of at most 200 rows by 50 columns. Each table sits in a
    /// wrapper whose id sheet-N matches the N passed to switchSheet by the tabs.
    /// </summary>
    private async Task<string> ConvertExcelToHtmlAsync(string fullPath)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.Excel);
            var workbook = OfficeWorkbook.Open(doc);

            if (workbook == null) return "<p>No content available</p>";

            // Resolve each sheet's own relationship id from workbook.xml instead of assuming
            // every worksheet shares one part name (rename/reorder would break that).
            var sheetElements = workbook.Root == null
                ? new List<XElement>()
                : Ooxml.SheetDescendants(workbook.Root, "sheet").ToList();

            var html = new StringBuilder();
            html.AppendLine("<div class='spreadsheet-container'>");

            // A single sheet gets no tab bar; with several, the first tab is marked active to
            // match the first wrapper.
            if (sheetElements.Count > 1)
            {
                html.AppendLine("<div class='sheet-tabs-bar'>");
                for (int i = 0; i < sheetElements.Count; i++)
                {
                    var active = i == 0 ? "stab active" : "stab";
                    // Falls back to "Sheet" plus the one-based position when the name attribute is
                    // missing.
                    var name = WebUtility.HtmlEncode((string?)sheetElements[i].Attribute("name") ?? $"Sheet{i + 1}");
                    html.AppendLine($"<button class='{active}' onclick='switchSheet({i})'>{name}</button>");
                }
                html.AppendLine("</div>");
            }

            html.AppendLine("<div class='sheets-area'>");

            // Only the first five sheet entries are rendered.
            for (int si = 0; si < sheetElements.Count && si < 5; si++)
            {
                // A sheet without a relationship id, or whose part fails to load or has no root,
                // is skipped silently, leaving no wrapper for that index.
                var rid = Ooxml.RelationshipId(sheetElements[si]);
                if (rid == null) continue;
                XElement? root;
                try { root = workbook.WorksheetRootById(rid); }
                catch { continue; }
                if (root == null) continue;

                // Only index 0 starts visible; the class toggling is left to the client-side
                // switchSheet handler.
                var displayClass = si == 0 ? "sheet-wrapper active" : "sheet-wrapper";
                html.AppendLine($"<div class='{displayClass}' id='sheet-{si}'>");

                var sheetData = Ooxml.SheetChild(root, "sheetData");
                // A sheet without sheetData still gets its wrapper, closed empty, so its id
                // exists.
                if (sheetData == null) { html.AppendLine("</div>"); continue; }

                // Collect rows up to 200 to determine column range
                var rows = Ooxml.SheetChildren(sheetData, "row").Take(200).ToList();
                // The widest column is found from the r attributes of the kept rows, not from how
                // many cells each row holds, so sparse rows still widen the table correctly.
                int maxCol = 0;
                foreach (var row in rows)
                    foreach (var cellEl in Ooxml.SheetChildren(row, "c"))
                    {
                        var r = (string?)cellEl.Attribute("r");
                        if (r == null) continue;
                        // For example, a cell "C7" gives index 2, so maxCol becomes at least 2 and
                        // columns A to C are emitted.
                        maxCol = Math.Max(maxCol, ColIndexFromCellRef(r));
                    }
                maxCol = Math.Min(maxCol, 49); // cap at 50 cols

                html.AppendLine("<table class='sheet-table'><thead><tr>");
                // The empty corner cell sits above the row-number column.
                html.Append("<th class='rn-head'></th>");
                for (int c = 0; c <= maxCol; c++)
                    html.Append($"<th>{ColLetter(c)}</th>");
                html.AppendLine("</tr></thead><tbody>");

                // Row numbers are the position among the rendered rows, counting from 1, not the r
                // attribute of the row element.
                int displayedRows = 0;
                foreach (var rowElement in rows)
                {
                    displayedRows++;
                    // Map cell reference columns to actual positions (handles sparse rows)
                    var cellMap = new Dictionary<int, string>();
                    foreach (var cellEl in Ooxml.SheetChildren(rowElement, "c"))
                    {
                        var r = (string?)cellEl.Attribute("r");
                        if (r == null) continue;
                        // Cells beyond the capped column range are dropped, and a later cell with
                        // the same index overwrites an earlier one.
                        var idx = ColIndexFromCellRef(r);
                        if (idx <= maxCol)
                            cellMap[idx] = workbook.CellValue(cellEl);
                    }

                    html.Append($"<tr><td class='rn'>{displayedRows}</td>");
                    for (int c = 0; c <= maxCol; c++)
                    {
                        // Gaps in a sparse row render as empty cells, so every row has maxCol + 1
                        // data cells.
                        var cellValue = cellMap.TryGetValue(c, out var v) ? v : "";
                        html.Append($"<td class='dc'>{WebUtility.HtmlEncode(cellValue)}</td>");
                    }
                    html.AppendLine("</tr>");
                }

                html.AppendLine("</tbody></table>");
                // The note appears whenever 200 rows were kept, since Take(200) cannot say whether
                // more followed.
                if (rows.Count >= 200)
                    html.AppendLine("<div class='more-rows'>Showing first 200 rows. Download to view all.</div>");
                html.AppendLine("</div>");
            }

            // Closes sheets-area and then spreadsheet-container.
            html.AppendLine("</div></div>");
            return html.ToString();
        }
        catch (Exception ex)
        {
            return $"<p class='err-msg'>Error: {WebUtility.HtmlEncode(ex.Message)}</p>";
        }
    }

    /// <summary>
    /// Builds a thumbnail strip and a set of slide views in two passes over the same list. Index i
    /// in switchSlide(i) therefore matches the view with id slide-i.
    /// </summary>
    private async Task<string> ConvertPowerPointToHtmlAsync(string fullPath)
    {
        await Task.CompletedTask;
        try
        {
            using var doc = OfficePackage.Open(fullPath, OfficeDocumentKind.PowerPoint);
            if (doc.MainPart == null) return "<p>No content available</p>";

            // Root can yield null for a part, so the title and body helpers below accept a null
            // slide.
            var slideElements = doc.MainRelatedParts("slide").Select(OfficePackage.Root).ToList();
            if (slideElements.Count == 0)
                return "<p>No slides found</p>";

            var html = new StringBuilder();
            html.AppendLine("<div class='ppt-layout'>");

            // Thumbnail strip
            html.AppendLine("<aside class='slides-panel'>");
            for (int i = 0; i < slideElements.Count; i++)
            {
                // Slides without a title placeholder show their one-based number instead.
                var thumbTitle = GetSlideTitle(slideElements[i]) ?? $"Slide {i + 1}";
                // Titles longer than 50 characters are cut and given an ellipsis; a 60-character
                // title shows its first 50 characters followed by "…".
                var thumbTitleClamped = thumbTitle.Length > 50 ? thumbTitle[..50] + "…" : thumbTitle;
                var activeClass = i == 0 ? "slide-thumb active" : "slide-thumb";
                html.AppendLine($"<div class='{activeClass}' onclick='switchSlide({i})'>" +
                    $"<span class='snum'>{i + 1}</span>" +
                    $"<span class='stitle'>{WebUtility.HtmlEncode(thumbTitleClamped)}</span></div>");
            }
            html.AppendLine("</aside>");

            // Main slide viewer
            html.AppendLine("<div class='ppt-main'><div style='width:100%;max-width:820px;'>");

            for (int idx = 0; idx < slideElements.Count; idx++)
            {
                var title = GetSlideTitle(slideElements[idx]) ?? "";
                // The title is passed in so its text is not repeated in the body.
                var body = GetSlideBody(slideElements[idx], title);
                var viewClass = idx == 0 ? "slide-view active" : "slide-view";
                html.AppendLine($"<div class='{viewClass}' id='slide-{idx}'>");
                html.AppendLine("<div class='slide-card'>");
                if (!string.IsNullOrWhiteSpace(title))
                    html.AppendLine($"<h2>{WebUtility.HtmlEncode(title)}</h2>");
                html.AppendLine($"<div class='sbody'>{WebUtility.HtmlEncode(body)}</div>");
                html.AppendLine("</div>");
                // Only the first slide's counter gets the slideCounter id and the "Slide 1 of N"
                // text; the others start empty.
                html.AppendLine($"<div class='slide-counter'{(idx == 0 ? " id='slideCounter'" : "")}>{(idx == 0 ? $"Slide 1 of {slideElements.Count}" : "")}</div>");
                html.AppendLine("</div>");
            }

            html.AppendLine("</div></div></div>");
            return html.ToString();
        }
        catch (Exception ex)
        {
            return $"<p class='err-msg'>Error: {WebUtility.HtmlEncode(ex.Message)}</p>";
        }
    }

    /// <summary>
    /// Takes the first shape whose non-visual properties contain a placeholder of type title or
    /// ctrTitle. Its non-blank text runs are joined with spaces, and the result is null when no
    /// such shape or text exists.
    /// </summary>
    private string? GetSlideTitle(XElement? slide)
    {
        var titleSp = slide == null ? null : Ooxml.PresentationDescendants(slide, "sp").FirstOrDefault(s =>
        {
            var nvPr = Ooxml.PresentationChild(Ooxml.PresentationChild(s, "nvSpPr"), "nvPr");
            return nvPr != null && Ooxml.PresentationDescendants(nvPr, "ph")
                .Any(ph => { var t = (string?)ph.Attribute("type"); return t == "title" || t == "ctrTitle"; });
        });
        if (titleSp == null) return null;
        var tNodes = Ooxml.DrawingDescendants(titleSp, "t");
        var titleText = string.Join(" ", tNodes.Select(Ooxml.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
        // Returning null rather than an empty string lets callers substitute their own fallback
        // with ??.
        return string.IsNullOrWhiteSpace(titleText) ? null : titleText;
    }

    // Body text is every distinct non-empty text run on the slide, from any
    // placeholder type, except the title text, as a flat line list.
    private string GetSlideBody(XElement? slide, string? titleText)
    {
        // Each run is compared, trimmed, against the trimmed title, and Distinct removes repeated
        // runs before they are joined with line breaks.
        var texts = slide == null ? null : Ooxml.DrawingDescendants(slide, "t")
            .Select(Ooxml.Text)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Where(t => t.Trim() != (titleText ?? "").Trim())
            .Distinct()
            .ToList();
        // A null slide gives an empty body.
        return string.Join("\n", texts ?? new List<string>());
    }

    // Excel column helpers: convert "AB12" → column index (0-based)
    private static int ColIndexFromCellRef(string cellRef)
    {
        // Reads the leading letters as base 26 with A = 1. For "AB12", A gives 1, then B gives 1 *
        // 26 + 2 = 28, and subtracting 1 returns 27.
        int col = 0;
        foreach (char c in cellRef.TakeWhile(char.IsLetter))
            col = col * 26 + (c - 'A' + 1);
        return col - 1;
    }

    /// <summary>
    /// Inverse of ColIndexFromCellRef in bijective base 26. For 27, n = 28: rem = 27 % 26 = 1 gives
    /// "B" and n = 1; then rem = 0 gives "A" and n = 0, so the result is "AB".
    /// </summary>
    private static string ColLetter(int zeroBasedIdx)
    {
        int n = zeroBasedIdx + 1;
        string result = "";
        while (n > 0)
        {
            int rem = (n - 1) % 26;
            result = (char)('A' + rem) + result;
            n = (n - 1) / 26;
        }
        return result;
    }

    /// <summary>
    /// The preview is built before the try block, so a read failure still returns it with Error set
    /// instead of returning null.
    /// </summary>
    private async Task<DocumentPreview?> GetCsvPreviewAsync(string fullPath, FileInfo fileInfo)
    {
        var preview = new DocumentPreview
        {
            FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
            FileType = "CSV Spreadsheet",
            FileSize = fileInfo.Length,
            LastModified = fileInfo.LastWriteTimeUtc,
            Metadata = new Dictionary<string, string>()
        };

        try
        {
            // Stream line-by-line (keeping only the first few lines for preview) so
            // the whole file is never loaded into memory just to count its rows.
            var (keptLines, totalLines, truncated) = await ReadCsvLinesAsync(fullPath, keepLines: 5);

            // Only the first of these lines is used, to count columns.
            var firstLines = keptLines.Take(2).ToList();
            // Subtract the header row only when there is at least one line;
            // never report a negative row count for an empty file.
            var dataRows = totalLines > 0 ? totalLines - 1 : 0;
            // Eleven counted lines give "10". A "+" marks a scan that stopped at the byte cap, so
            // the real count is higher.
            preview.Metadata["Rows"] = dataRows.ToString() + (truncated ? "+" : string.Empty);

            if (firstLines.Count > 0)
            {
                // Splits on every comma without ParseCsvLine's quote handling.
                var columns = firstLines[0].Split(',').Length;
                preview.Metadata["Columns"] = columns.ToString();
                preview.PreviewText = TruncateText(string.Join("\n", keptLines.Take(5)), 500);
            }
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, $"Error reading CSV: {ex.Message}");
            preview.Error = ex.Message;
        }

        return preview;
    }

    /// <summary>
    /// Produces a table of the header plus up to 1000 data rows, with at most 50 columns. Every
    /// cell is contenteditable and shares its class names with the Excel rendering.
    /// </summary>
    private async Task<string> ConvertCsvToHtmlAsync(string fullPath)
    {
        try
        {
            // Stream line-by-line so the whole file is never loaded into memory.
            // Only the first 1001 lines (1000 data rows + header) are kept, plus
            // the line count for the footer note.
            var (keptLines, totalLines, truncated) = await ReadCsvLinesAsync(fullPath, keepLines: 1001);

            // A file with no lines at all gets its own message instead of an empty table.
            if (keptLines.Count == 0) return "<p>Empty file</p>";

            // Find max columns — cap at 50 to keep the table manageable
            var parsedRows = keptLines.Select(ParseCsvLine).ToList();
            // maxCols is zero-based and comes from the widest parsed row: a widest row of 3 cells
            // gives 2, so columns A to C are emitted.
            var maxCols = parsedRows.Count > 0 ? parsedRows.Max(r => r.Length) - 1 : 0;
            maxCols = Math.Min(maxCols, 49);

            var html = new StringBuilder();
            html.AppendLine("<div class='spreadsheet-container'><div class='sheets-area'>");
            html.AppendLine("<div class='sheet-wrapper active' id='sheet-0'>");
            html.AppendLine("<table class='sheet-table' id='csvTable'><thead>");

            // Column letters row
            html.Append("<tr><th class='rn-head'></th>");
            for (int c = 0; c <= maxCols; c++)
                html.Append($"<th>{ColLetter(c)}</th>");
            html.AppendLine("</tr>");

            // Header row (actual CSV header — editable)
            if (parsedRows.Count > 0)
            {
                // The first CSV line goes in the thead as row 1, padded with empty cells out to
                // maxCols.
                html.Append("<tr class='data-head'><td class='rn'>1</td>");
                for (int c = 0; c <= maxCols; c++)
                {
                    var hv = c < parsedRows[0].Length ? parsedRows[0][c] : "";
                    html.Append($"<td class='dc' contenteditable='true'>{WebUtility.HtmlEncode(hv)}</td>");
                }
                html.AppendLine("</tr>");
            }
            html.AppendLine("</thead><tbody>");

            // Data rows (skip header)
            for (int i = 1; i < parsedRows.Count; i++)
            {
                // Numbering starts at 2 here because the header row occupies number 1.
                html.Append($"<tr><td class='rn'>{i + 1}</td>");
                for (int c = 0; c <= maxCols; c++)
                {
                    var cell = c < parsedRows[i].Length ? parsedRows[i][c] : "";
                    html.Append($"<td class='dc' contenteditable='true'>{WebUtility.HtmlEncode(cell)}</td>");
                }
                html.AppendLine("</tr>");
            }

            html.AppendLine("</tbody></table>");
            // totalLines includes the header; the table shows the header plus up to
            // 1000 data rows, so a note is only needed beyond 1001 lines.
            if (totalLines > 1001)
                html.AppendLine($"<div class='more-rows'>Showing first 1000 of {totalLines - 1}{(truncated ? "+" : string.Empty)} data rows.</div>");
            html.AppendLine("</div></div></div>");
            return html.ToString();
        }
        catch (Exception ex)
        {
            return $"<p class='err-msg'>Error: {WebUtility.HtmlEncode(ex.Message)}</p>";
        }
    }

    /// <summary>
    /// Reads up to <paramref name="keepLines"/> lines from a text file while still
    /// counting every line (so we can report the total row count) without ever
    /// materializing the whole file in memory. Returns the kept lines, the total
    /// line count, and whether the scan was cut short by the byte cap.
    /// </summary>
    private static async Task<(List<string> kept, long total, bool truncated)> ReadCsvLinesAsync(string path, int keepLines)
    {
        // The initial capacity is bounded, so a large keepLines does not preallocate a large list.
        var kept = new List<string>(Math.Min(keepLines, 1024));
        long total = 0;
        bool truncated = false;

        // FileShare.Read lets other readers open the file while it is scanned.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // UTF-8 is the default, and a byte order mark found at the start overrides it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        var buffer = new char[8192];
        var line = new StringBuilder();

        // Carried across reads so a \r\n pair that straddles two read buffers
        // ends only one line.
        bool sawCarriageReturn = false;

        while (true)
        {
            // Honour MaxCsvScanBytes as an actual byte cap on the input.
            if (stream.Position >= MaxCsvScanBytes && stream.Position < stream.Length)
            {
                truncated = true;
                break;
            }

            int read = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (read <= 0) break;

            for (int i = 0; i < read; i++)
            {
                char c = buffer[i];

                // A pending carriage return swallows one immediately following line feed, so
                // "a\r\nb" yields two lines, while a lone "\r" still ends a line.
                if (sawCarriageReturn)
                {
                    sawCarriageReturn = false;
                    if (c == '\n') continue; // second half of a \r\n pair
                }

                if (c == '\n' || c == '\r')
                {
                    sawCarriageReturn = c == '\r';

                    // Every line terminator is counted, even after the kept list is full, which is
                    // how the total covers the whole scanned range.
                    total++;
                    if (kept.Count < keepLines)
                        kept.Add(line.ToString());
                    line.Clear();
                }
                else if (line.Length < MaxCsvLineChars)
                {
                    line.Append(c);
                }
                // else: line already over the per-line cap; keep consuming to the
                // newline but discard the rest so a single line can't grow unbounded.
            }
        }

        // A last line without a terminator is still counted and kept, while a trailing newline
        // adds no empty line. After a truncated scan, the partial last line is counted too.
        if (line.Length > 0)
        {
            total++;
            if (kept.Count < keepLines)
                kept.Add(line.ToString());
        }

        return (kept, total, truncated);
    }

    /// <summary>
    /// Splits one line on commas outside quotes. Quotes toggle quoting wherever they occur, and a
    /// doubled quote inside quotes becomes one quote: a,"b,""c""",d gives a | b,"c" | d.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var cells = new List<string>();
        bool inQuotes = false;
        var cell = new System.Text.StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"') { if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else inQuotes = !inQuotes; }
            else if (c == ',' && !inQuotes) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        // The final cell is always added, so an empty line gives one empty cell and "a," gives
        // two.
        cells.Add(cell.ToString());
        return cells.ToArray();
    }

    /// <summary>
    /// Blank input gives an empty string. Text is trimmed before measuring, and longer text is cut
    /// to maxLength and gets "...": 600 characters give the first 500 plus "...".
    /// </summary>
    private string TruncateText(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        text = text.Trim();
        if (text.Length <= maxLength)
            return text;

        return text.Substring(0, maxLength) + "...";
    }

    /// <summary>
    /// Opens a document for sending as is (inline or as a download). Files inside an encrypted
    /// folder are refused, since this path carries no unlock token.
    /// </summary>
    public DocumentStreamResult CreateDocumentStream(string filePath, bool download)
    {
        var relativePath = PathGuard.NormalizeRelative(filePath);
        // The root itself and reserved paths are refused with the same message as a missing file.
        if (relativePath == null || relativePath == "/" || PathGuard.IsReserved(relativePath))
            return DocumentStreamResult.Fail("File not found");
        var fullPath = PathGuard.ResolveUnderRoot(_rootDirectory, relativePath);
        if (fullPath == null || !File.Exists(fullPath))
            return DocumentStreamResult.Fail("File not found");
        // This check runs only after the file is known to exist, so a missing file inside a locked
        // folder still reports "File not found".
        if (!string.IsNullOrEmpty(_encryptedFolderService?.FindEncryptedAncestor(relativePath)))
            return DocumentStreamResult.Fail("Encrypted folder is locked. Unlock it first.");
        try
        {
            // The stream is not disposed here; it passes to the caller inside the result.
            var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            // Downloads always use the generic binary type; inline viewing takes the type from the
            // extension.
            var mime = download ? "application/octet-stream" : MimeTypeService.GetMimeType(Path.GetExtension(fullPath));
            return new DocumentStreamResult { Success = true, Stream = stream, MimeType = mime, ContentLength = stream.Length };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogMessage?.Invoke(this, $"[DocumentViewer] Could not open {relativePath}: {ex.Message}");
            return DocumentStreamResult.Fail("File could not be opened");
        }
    }

    // Resolves the requested file under the root. Files inside an encrypted folder are
    // decrypted to a temporary copy, which the returned handle releases on dispose.
    private async Task<ReadableDocumentHandle?> PrepareReadableDocumentAsync(string filePath, string? unlockToken)
    {
        var relativePath = PathGuard.NormalizeRelative(filePath);
        if (relativePath == null || relativePath == "/" || PathGuard.IsReserved(relativePath))
            return null;

        var fullPath = PathGuard.ResolveUnderRoot(_rootDirectory, relativePath);
        if (fullPath == null || !File.Exists(fullPath))
            return null;

        // Used as the preview's FilePath, so callers see the requested path rather than the
        // temporary location.
        var displayPath = relativePath.TrimStart('/');
        var encryptedRoot = _encryptedFolderService?.FindEncryptedAncestor(relativePath);
        if (string.IsNullOrEmpty(encryptedRoot) || _encryptedFolderService == null)
            return new ReadableDocumentHandle(fullPath, displayPath, null);

        // A missing token is tried as an empty string, and when no key comes back the method
        // throws instead of returning null.
        if (!_encryptedFolderService.TryGetKeyFromToken(unlockToken ?? string.Empty, encryptedRoot, out var key) || key == null)
            throw new UnauthorizedAccessException("Encrypted folder is locked. Unlock it first.");

        // The random name keeps the original extension, so the extension dispatch in the callers
        // still picks the right reader.
        var tempPlainPath = Path.Combine(Path.GetTempPath(), "docview_" + Guid.NewGuid().ToString("N") + Path.GetExtension(fullPath));
        // Registered before any bytes are written, so the copy is tracked even if decryption fails
        // partway.
        TempFiles.Register(tempPlainPath);
        try
        {
            bool decryptOk;
            // Both streams are closed when this block ends, so the plaintext is complete before
            // any reader opens the copy.
            await using (var cipherStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            {
                await using var plainTemp = new FileStream(tempPlainPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                decryptOk = await EncryptedFolderService.DecryptToStreamAsync(cipherStream, key, plainTemp);
            }

            if (!decryptOk)
                throw new IOException("Failed to decrypt document.");

            return new ReadableDocumentHandle(tempPlainPath, displayPath, tempPlainPath);
        }
        catch
        {
            TempFiles.Release(tempPlainPath);
            throw;
        }
    }

    /// <summary>
    /// Pairs the path to read with the path to report, and owns the temporary copy when one was
    /// made. Disposing releases only that copy and never touches a file read in place.
    /// </summary>
    private sealed class ReadableDocumentHandle : IDisposable
    {
        private readonly string? _tempPath;

        public ReadableDocumentHandle(string readablePath, string displayPath, string? tempPath)
        {
            ReadablePath = readablePath;
            DisplayPath = displayPath;
            _tempPath = tempPath;
        }

        public string ReadablePath { get; }

        public string DisplayPath { get; }

        public void Dispose()
        {
            if (!string.IsNullOrEmpty(_tempPath))
                TempFiles.Release(_tempPath);
        }
    }
}

/// <summary>An opened document for streaming; the receiver disposes <see cref="Stream"/>.</summary>
public sealed class DocumentStreamResult
{
    /// <summary>
    /// Success, Error and Stream go together: Fail leaves Stream null, while the success path fills
    /// Stream, MimeType and ContentLength.
    /// </summary>
    public bool Success { get; init; }
    public string Error { get; init; } = string.Empty;
    public string MimeType { get; init; } = "application/octet-stream";
    public long ContentLength { get; init; }
    public Stream? Stream { get; init; }

    /// <summary>
    /// Builds a failed result with the message and the default MIME type.
    /// </summary>
    public static DocumentStreamResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Size caps for document readers, checked before a parser opens a file.</summary>
internal static class DocumentLimits
{
    /// <summary>
    /// Reads the length from the file system and throws InvalidOperationException above maxBytes.
    /// MB values are floored, so a 250.7 MB file against a 200 MB limit reports "250 MB; the limit
    /// is 200 MB".
    /// </summary>
    public static void EnsureFileSize(string path, long maxBytes, string label)
    {
        var length = new FileInfo(path).Length;
        if (length > maxBytes)
            throw new InvalidOperationException($"The {label} file is too large to preview ({length / (1024 * 1024)} MB; the limit is {maxBytes / (1024 * 1024)} MB).");
    }
}
