/*
 * Builds metadata-and-text previews and standalone HTML renderings of PDF, Word, Excel, PowerPoint
 * and CSV files stored under a root directory. Both public entry points first pass the caller's
 * path through PrepareReadableDocumentAsync. It confines the path to the root and, when the file
 * sits under an encrypted folder, decrypts it into a temporary plaintext copy. The handle it
 * returns is disposed when the call ends, which releases that copy. The readable path's extension
 * then picks one format-specific reader. Each reader catches its own exceptions and turns them
 * into an Error field or an error paragraph, while path and unlock failures surface as null or as
 * thrown exceptions.
 */
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace FileServerLib.Services
{
    /// <summary>
    /// Document viewer + converter for office / PDF files.
    /// </summary>
    public class DocumentViewerService
    {
        /// <summary>
        /// Relative paths are resolved against this directory and must stay inside it; previews
        /// also report paths relative to it.
        /// </summary>
        private readonly string _rootDirectory;
        /// <summary>
        /// Optional; when null, no path is treated as encrypted and every file is read straight
        /// from disk.
        /// </summary>
        private readonly EncryptedFolderService? _encryptedFolderService;

        /// <summary>
        /// Raised by the preview readers with error text; the HTML converters don't raise it and
        /// put the message into the returned markup instead.
        /// </summary>
        public event EventHandler<string>? LogMessage;

        public DocumentViewerService(string rootDirectory, EncryptedFolderService? encryptedFolderService)
        {
            _rootDirectory = rootDirectory;
            _encryptedFolderService = encryptedFolderService;
        }

        /// <summary>
        /// Returns null when the path leaves the root, the file doesn't exist, or the extension is
        /// not one of the five handled. A file inside a locked encrypted folder throws
        /// UnauthorizedAccessException, and a failed decryption throws IOException.
        /// </summary>
        public async Task<DocumentPreview?> GetDocumentPreviewAsync(string filePath, string? unlockToken = null)
        {
            // Disposal at the end of the method releases any decrypted temp copy, so every reader
            // must finish with the file before the switch completes.
            using var readable = await PrepareReadableDocumentAsync(filePath, unlockToken);
            if (readable == null)
            {
                return null;
            }

            // For a decrypted file this is the temp copy, which keeps the original extension, so
            // the dispatch below still works; FileSize and LastModified then describe the
            // plaintext copy, not the stored ciphertext.
            var fileInfo = new FileInfo(readable.ReadablePath);
            var extension = fileInfo.Extension.ToLowerInvariant();

            DocumentPreview? preview = extension switch
            {
                ".pdf" => await GetPdfPreviewAsync(readable.ReadablePath, fileInfo),
                ".docx" => await GetWordPreviewAsync(readable.ReadablePath, fileInfo),
                ".xlsx" => await GetExcelPreviewAsync(readable.ReadablePath, fileInfo),
                ".pptx" => await GetPowerPointPreviewAsync(readable.ReadablePath, fileInfo),
                ".csv" => await GetCsvPreviewAsync(readable.ReadablePath, fileInfo),
                _ => null
            };

            if (preview != null)
            {
                // Readers compute FilePath from the path they opened, which for a decrypted copy
                // lies outside the root, so the caller-facing display path replaces it.
                preview.FilePath = readable.DisplayPath;
            }

            return preview;
        }

        /// <summary>
        /// Uses the same path resolution and exceptions as the preview, but there is no PDF branch,
        /// so PDFs and unknown extensions return null; errors while reading a supported format come
        /// back as an HTML error paragraph.
        /// </summary>
        public async Task<string?> ConvertToHtmlAsync(string filePath, string? unlockToken = null)
        {
            using var readable = await PrepareReadableDocumentAsync(filePath, unlockToken);
            if (readable == null)
            {
                return null;
            }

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

        #region Preview Methods

        /// <summary>
        /// Reads metadata and first-page text with PdfPig. Any exception from opening or reading
        /// yields a preview carrying only size, date, type and the Error message.
        /// </summary>
        private async Task<DocumentPreview?> GetPdfPreviewAsync(string fullPath, FileInfo fileInfo)
        {
            // Nothing in this method is awaited, so it completes synchronously; this line only
            // gives the async signature something to await.
            await Task.CompletedTask;
            try
            {
                using var pdf = PdfDocument.Open(fullPath);

                var preview = new DocumentPreview
                {
                    FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                    FileType = "PDF",
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    PageCount = pdf.NumberOfPages,
                    Metadata = new Dictionary<string, string>()
                };

                if (pdf.Information != null)
                {
                    var info = pdf.Information;
                    if (!string.IsNullOrWhiteSpace(info.Title))
                        preview.Metadata["Title"] = info.Title;
                    if (!string.IsNullOrWhiteSpace(info.Author))
                        preview.Metadata["Author"] = info.Author;
                    if (!string.IsNullOrWhiteSpace(info.Subject))
                        preview.Metadata["Subject"] = info.Subject;
                    if (!string.IsNullOrWhiteSpace(info.Creator))
                        preview.Metadata["Creator"] = info.Creator;
                    // CreationDate is the raw string from the PDF information dictionary and is
                    // stored unformatted, unlike the Word reader, which formats a DateTime.
                    if (!string.IsNullOrWhiteSpace(info.CreationDate))
                        preview.Metadata["Created"] = info.CreationDate;
                }

                // Extract text from first page as preview
                if (pdf.NumberOfPages > 0)
                {
                    // PdfPig numbers pages from 1, and the NumberOfPages check keeps this from
                    // running on an empty document.
                    var firstPage = pdf.GetPage(1);
                    // TruncateText trims the text and cuts it at 500 characters, appending "..."
                    // when longer.
                    preview.PreviewText = TruncateText(firstPage.Text, 500);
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
        /// Gathers package properties, body text and a paragraph count. When the main part has no
        /// body element, the metadata is kept but PreviewText and the Paragraphs entry are left
        /// unset.
        /// </summary>
        private async Task<DocumentPreview?> GetWordPreviewAsync(string fullPath, FileInfo fileInfo)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.Word);

                XElement? body = Ooxml.WordChild(document.MainRoot, "body");

                var preview = new DocumentPreview
                {
                    FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                    FileType = "Word Document",
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    Metadata = new Dictionary<string, string>()
                };

                // Get document properties
                PackageProperties props = document.Properties;
                if (!string.IsNullOrWhiteSpace(props.Title))
                    preview.Metadata["Title"] = props.Title;
                if (!string.IsNullOrWhiteSpace(props.Creator))
                    preview.Metadata["Author"] = props.Creator;
                if (!string.IsNullOrWhiteSpace(props.Subject))
                    preview.Metadata["Subject"] = props.Subject;
                // Created and Modified are nullable dates and are written only when present,
                // formatted year-first with a 24-hour clock.
                if (props.Created.HasValue)
                    preview.Metadata["Created"] = props.Created.Value.ToString("yyyy-MM-dd HH:mm:ss");
                if (props.Modified.HasValue)
                    preview.Metadata["Modified"] = props.Modified.Value.ToString("yyyy-MM-dd HH:mm:ss");

                if (body != null)
                {
                    preview.PreviewText = TruncateText(Ooxml.InnerText(body), 500);

                    // Count paragraphs
                    int paragraphCount = Ooxml.WordDescendants(body, "p").Count();
                    preview.Metadata["Paragraphs"] = paragraphCount.ToString();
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
        /// Reports sheet count, up to five sheet names and the text of the first worksheet's first
        /// ten rows. When OfficeWorkbook.Open returns null or has no root, only the package
        /// properties are filled.
        /// </summary>
        private async Task<DocumentPreview?> GetExcelPreviewAsync(string fullPath, FileInfo fileInfo)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.Excel);

                OfficeWorkbook? workbook = OfficeWorkbook.Open(document);

                var preview = new DocumentPreview
                {
                    FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                    FileType = "Excel Spreadsheet",
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    Metadata = new Dictionary<string, string>()
                };

                // Get document properties
                PackageProperties props = document.Properties;
                if (!string.IsNullOrWhiteSpace(props.Title))
                    preview.Metadata["Title"] = props.Title;
                if (!string.IsNullOrWhiteSpace(props.Creator))
                    preview.Metadata["Author"] = props.Creator;

                XElement? workbookRootEl = workbook?.Root;
                if (workbookRootEl != null)
                {
                    XElement? workbookRoot = workbookRootEl;

                    // The sheet count doubles as PageCount, so spreadsheets use the same page
                    // field as PDFs and slide decks.
                    int sheetCount = Ooxml.SheetDescendants(workbookRoot, "sheet").Count();
                    preview.Metadata["Sheets"] = sheetCount.ToString();
                    preview.PageCount = sheetCount;

                    // Get sheet names
                    var sheetNames = Ooxml.SheetDescendants(workbookRoot, "sheet")
                        .Select(s => (string?)s.Attribute("name") ?? "Unknown")
                        .Take(5)
                        .ToList();
                    if (sheetNames.Any())
                        preview.Metadata["Sheet Names"] = string.Join(", ", sheetNames);

                    // Read first worksheet
                    var firstSheet = workbook!.WorksheetRoots().FirstOrDefault();
                    if (firstSheet != null)
                    {
                        var sb = new StringBuilder();
                        // Find rows in sheetData
                        XElement? sheetData = Ooxml.SheetChild(firstSheet, "sheetData");
                        if (sheetData != null)
                        {
                            // Take(10) counts row elements present in the XML, not row numbers.
                            var rows = Ooxml.SheetChildren(sheetData, "row").Take(10);
                            foreach (var row in rows)
                            {
                                var cells = Ooxml.SheetChildren(row, "c");
                                foreach (var cell in cells)
                                {
                                    var val = workbook.CellValue(cell);
                                    // Blank cells are skipped, so values don't keep their column
                                    // positions: cells "Name", "", "Age" become "Name Age "
                                    // followed by a line break.
                                    if (!string.IsNullOrWhiteSpace(val))
                                    {
                                        sb.Append(val);
                                        sb.Append(" ");
                                    }
                                }
                                sb.AppendLine();
                            }
                        }
                        preview.PreviewText = TruncateText(sb.ToString(), 500);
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
        /// Counts slides as the main part's related parts of kind "slide" and previews the text of
        /// the first one returned. If MainPart is null, only the properties are reported.
        /// </summary>
        private async Task<DocumentPreview?> GetPowerPointPreviewAsync(string fullPath, FileInfo fileInfo)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.PowerPoint);

                var preview = new DocumentPreview
                {
                    FilePath = Path.GetRelativePath(_rootDirectory, fullPath).Replace('\\', '/'),
                    FileType = "PowerPoint Presentation",
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    Metadata = new Dictionary<string, string>()
                };

                // Get document properties
                PackageProperties props = document.Properties;
                if (!string.IsNullOrWhiteSpace(props.Title))
                    preview.Metadata["Title"] = props.Title;
                if (!string.IsNullOrWhiteSpace(props.Creator))
                    preview.Metadata["Author"] = props.Creator;

                if (document.MainPart != null)
                {
                    var slides = document.MainRelatedParts("slide")
                        .ToList();

                    int slideCount = slides.Count;
                    preview.Metadata["Slides"] = slideCount.ToString();
                    preview.PageCount = slideCount;

                    // Get first slide text
                    System.IO.Packaging.PackagePart? firstSlide = slides.FirstOrDefault();
                    if (firstSlide != null)
                    {
                        // A slide part without a readable root gives empty preview text rather
                        // than an error.
                        XElement? root = OfficePackage.Root(firstSlide);
                        preview.PreviewText = TruncateText(root == null ? string.Empty : Ooxml.InnerText(root), 500);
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
        #endregion

        #region HTML Conversion Methods

        /// <summary>
        /// Emits one element per paragraph and maps heading styles to h1 to h3. All run formatting,
        /// tables and images are dropped, and the text is HTML-encoded.
        /// </summary>
        private async Task<string?> ConvertWordToHtmlAsync(string fullPath)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.Word);

                XElement? body = Ooxml.WordChild(document.MainRoot, "body");
                // A document with no body returns a placeholder paragraph rather than an error.
                if (body == null) return "<p>No content available</p>";

                var html = new StringBuilder();
                html.AppendLine("<div class='doc-bg'><div class='doc-page'>");

                foreach (var para in Ooxml.WordDescendants(body, "p"))
                {
                    // Follows pPr, then pStyle, then val; a paragraph missing any step gets an
                    // empty style and falls to a plain p.
                    string styleVal = Ooxml.WordAttribute(Ooxml.WordChild(Ooxml.WordChild(para, "pPr"), "pStyle"), "val")?.ToLowerInvariant() ?? "";
                    string text = Ooxml.InnerText(para);

                    // Blank paragraphs become non-breaking-space paragraphs, so empty lines still
                    // take up a line in the output.
                    if (string.IsNullOrWhiteSpace(text)) { html.AppendLine("<p>&nbsp;</p>"); continue; }

                    // The style is lower-cased first: "Heading2" matches the second arm and gives
                    // h2, "Title" gives h1, and "heading4" gives p.
                    string tag = styleVal switch {
                        var s when s.Contains("heading1") || s == "h1" || s == "title" => "h1",
                        var s when s.Contains("heading2") || s == "h2"                 => "h2",
                        var s when s.Contains("heading3") || s == "h3"                 => "h3",
                        _                                                               => "p"
                    };
                    html.AppendLine($"<{tag}>{System.Net.WebUtility.HtmlEncode(text)}</{tag}>");
                }

                html.AppendLine("</div></div>");
                return html.ToString();
            }
            catch (Exception ex)
            {
                return "<p class='err-msg'>Error: " + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p>";
            }
        }

        /// <summary>
        /// Builds a tab bar for every sheet and an HTML table for at most the first five sheets.
        /// Each table is capped at 200 rows and 50 columns.
        /// </summary>
        private async Task<string?> ConvertExcelToHtmlAsync(string fullPath)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.Excel);

                OfficeWorkbook? workbook = OfficeWorkbook.Open(document);
                if (workbook == null) return "<p>No content available</p>";

                // Sheet elements come in workbook order; index i is used both in the tab's
                // switchSheet(i) call and in the wrapper id sheet-i.
                var sheetElements = workbook.Root == null ? new List<XElement>() : Ooxml.SheetDescendants(workbook.Root, "sheet").ToList();
                var html = new StringBuilder();
                html.AppendLine("<div class='spreadsheet-container'>");

                // Sheet tabs bar
                if (sheetElements.Count > 1)
                {
                    html.AppendLine("<div class='sheet-tabs-bar'>");
                    for (int i = 0; i < sheetElements.Count; i++)
                    {
                        string cls = i == 0 ? "stab active" : "stab";
                        string name = System.Net.WebUtility.HtmlEncode((string?)sheetElements[i].Attribute("name") ?? $"Sheet{i + 1}");
                        html.AppendLine($"<button class='{cls}' onclick='switchSheet({i})'>{name}</button>");
                    }
                    html.AppendLine("</div>");
                }

                html.AppendLine("<div class='sheets-area'>");

                // Sheets beyond the fifth get tabs but no table.
                for (int si = 0; si < sheetElements.Count && si < 5; si++)
                {
                    var sheetEl = sheetElements[si];

                    // The relationship id links the workbook's sheet entry to its worksheet part;
                    // a missing id skips the sheet without output.
                    string? relId = Ooxml.RelationshipId(sheetEl);
                    if (relId == null) continue;

                    XElement? worksheetRoot;
                    // This inner catch confines a failed worksheet lookup to that sheet, so the
                    // remaining sheets still render.
                    try { worksheetRoot = workbook!.WorksheetRootById(relId); }
                    catch { continue; }

                    if (worksheetRoot == null) continue;

                    string wrapCls = si == 0 ? "sheet-wrapper active" : "sheet-wrapper";
                    html.AppendLine($"<div class='{wrapCls}' id='sheet-{si}'>");

                    XElement? sheetData = Ooxml.SheetChild(worksheetRoot, "sheetData");
                    // The wrapper is closed before continuing, so the markup stays balanced for
                    // sheets without data.
                    if (sheetData == null) { html.AppendLine("</div>"); continue; }

                    var rows = Ooxml.SheetChildren(sheetData, "row").Take(200).ToList();

                    // Find max column
                    int maxCol = 0;
                    foreach (var row in rows)
                        foreach (var cell in Ooxml.SheetChildren(row, "c"))
                        {
                            string? r = (string?)cell.Attribute("r");
                            if (r != null) maxCol = Math.Max(maxCol, ColIndexFromCellRef(r));
                        }
                    // Clamped to index 49, which gives 50 columns, A through AX; for example, a
                    // largest reference of "AB7" gives 27 and headers A through AB.
                    maxCol = Math.Min(maxCol, 49);

                    html.AppendLine("<table class='sheet-table'><thead><tr>");
                    html.Append("<th class='rn-head'></th>");
                    // maxCol starts at 0, so even a sheet with no cells gets a column A header.
                    for (int c = 0; c <= maxCol; c++)
                        html.Append($"<th>{ColLetter(c)}</th>");
                    html.AppendLine("</tr></thead><tbody>");

                    // The row label is the position among the row elements read, not the row
                    // number from the sheet's own r attribute.
                    int rowNum = 0;
                    foreach (var row in rows)
                    {
                        rowNum++;
                        // Cells are placed by column index, so gaps render as empty cells; columns
                        // past maxCol are dropped, and a repeated index keeps the last value.
                        var cellDict = new Dictionary<int, string>();
                        foreach (var cell in Ooxml.SheetChildren(row, "c"))
                        {
                            string? r = (string?)cell.Attribute("r");
                            if (r != null)
                            {
                                int ci = ColIndexFromCellRef(r);
                                if (ci <= maxCol) cellDict[ci] = workbook!.CellValue(cell);
                            }
                        }
                        html.Append($"<tr><td class='rn'>{rowNum}</td>");
                        for (int c = 0; c <= maxCol; c++)
                        {
                            string val = cellDict.TryGetValue(c, out var v) ? v : "";
                            html.Append($"<td class='dc'>{System.Net.WebUtility.HtmlEncode(val)}</td>");
                        }
                        html.AppendLine("</tr>");
                    }

                    html.AppendLine("</tbody></table>");
                    // The row count reaches 200 whenever the sheet has at least 200 row elements,
                    // since Take(200) stops there.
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
                return "<p class='err-msg'>Error: " + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p>";
            }
        }

        /// <summary>
        /// Renders a sidebar listing every slide plus one view per slide; the first entry and view
        /// carry the active class.
        /// </summary>
        private async Task<string?> ConvertPowerPointToHtmlAsync(string fullPath)
        {
            await Task.CompletedTask;
            try
            {
                using OfficePackage document = OfficePackage.Open(fullPath, OfficeDocumentKind.PowerPoint);

                if (document.MainPart == null) return "<p>No content available</p>";

                var slideDocs = document.MainRelatedParts("slide")
                    .Select(OfficePackage.Root)
                    .ToList();
                if (slideDocs.Count == 0) return "<p>No slides found</p>";

                var html = new StringBuilder();
                html.AppendLine("<div class='ppt-layout'>");

                html.AppendLine("<aside class='slides-panel'>");
                for (int i = 0; i < slideDocs.Count; i++)
                {
                    // The sidebar falls back to "Slide n"; the main view below uses an empty title
                    // instead and omits the heading.
                    string title = GetSlideTitle(slideDocs[i]) ?? $"Slide {i + 1}";
                    // Truncation happens before encoding, so an entity is never cut: a
                    // 60-character title shows its first 50 characters plus an ellipsis.
                    string truncated = System.Net.WebUtility.HtmlEncode(title.Length > 50 ? title[..50] + "…" : title);
                    string cls = i == 0 ? "slide-thumb active" : "slide-thumb";
                    html.AppendLine($"<div class='{cls}' onclick='switchSlide({i})'><span class='snum'>{i + 1}</span><span class='stitle'>{truncated}</span></div>");
                }
                html.AppendLine("</aside>");

                html.AppendLine("<div class='ppt-main'><div style='width:100%;max-width:820px;'>");
                for (int i = 0; i < slideDocs.Count; i++)
                {
                    string title = GetSlideTitle(slideDocs[i]) ?? "";
                    // Body text excludes runs equal to the title, so the title doesn't appear
                    // twice in the card.
                    string body = GetSlideBody(slideDocs[i], title);
                    string cls = i == 0 ? "slide-view active" : "slide-view";

                    html.AppendLine($"<div class='{cls}' id='slide-{i}'>");
                    html.AppendLine("<div class='slide-card'>");
                    if (!string.IsNullOrWhiteSpace(title))
                        html.AppendLine($"<h2>{System.Net.WebUtility.HtmlEncode(title)}</h2>");
                    html.AppendLine($"<div class='sbody'>{System.Net.WebUtility.HtmlEncode(body)}</div>");
                    html.AppendLine("</div>");
                    // Only the first view's counter gets the slideCounter id and the text "Slide 1
                    // of N"; the others are rendered empty.
                    html.AppendLine($"<div class='slide-counter'{(i == 0 ? " id='slideCounter'" : "")}>{(i == 0 ? $"Slide 1 of {slideDocs.Count}" : "")}</div>");
                    html.AppendLine("</div>");
                }
                // Closes the max-width wrapper, ppt-main and ppt-layout.
                html.AppendLine("</div></div></div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                return "<p class='err-msg'>Error: " + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p>";
            }
        }

        // Slide title: first a:t inside a shape whose nvPr has ph type="title" or "ctrTitle".
        private string? GetSlideTitle(XElement? slide)
        {
            // A shape matches when its nvSpPr/nvPr contains a placeholder typed title or ctrTitle;
            // a placeholder with no type compares as "" and never matches.
            XElement? titleShape = slide == null ? null : Ooxml.PresentationDescendants(slide, "sp")
                .FirstOrDefault(s =>
                {
                    XElement? nvPr = Ooxml.PresentationChild(Ooxml.PresentationChild(s, "nvSpPr"), "nvPr");
                    if (nvPr == null) return false;
                    return Ooxml.PresentationDescendants(nvPr, "ph").Any(ph =>
                    {
                        string ptype = (string?)ph.Attribute("type") ?? "";
                        return ptype is "title" or "ctrTitle";
                    });
                });
            if (titleShape == null) return null;
            // Non-blank runs are joined with spaces, so runs "Q3" and "Plan" give "Q3 Plan"; null
            // is returned when there is no title shape or all its runs are blank, letting callers
            // pick a fallback.
            string text = string.Join(" ",
                Ooxml.DrawingDescendants(titleShape, "t")
                    .Select(Ooxml.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        // Slide body: every a:t except ones that are exactly the title text.
        private string GetSlideBody(XElement? slide, string titleText)
        {
            // Each run is compared on its own against the trimmed title, so a title built from
            // runs "Q3" and "Plan" removes neither run. Distinct drops repeated text, and the
            // remaining runs are joined with line breaks.
            var all = slide == null ? null : Ooxml.DrawingDescendants(slide, "t")
                .Select(Ooxml.Text)
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.Trim() != titleText.Trim())
                .Distinct()
                .ToList();
            // A null slide yields an empty body instead of null.
            all ??= new List<string>();
            return string.Join("\n", all);
        }
        #endregion

        #region Text helpers

        // "B12" -> 1, "A1" -> 0, "AB1" -> 27 (letters -> zero-based column index).
        private static int ColIndexFromCellRef(string cellRef)
        {
            // Each letter is a base-26 digit from 1 to 26 and assumes upper case: "AB1" gives 1,
            // then 1*26+2 = 28, returning 27; a reference with no letters returns -1.
            int col = 0;
            foreach (char ch in cellRef.TakeWhile(char.IsLetter))
                col = col * 26 + (ch - 'A' + 1);
            return col - 1;
        }

        // Zero-based column index -> "A", "B", ... "Z", "AA", "AB".
        private static string ColLetter(int zeroBasedIdx)
        {
            // Bijective base 26, shifting by one before each digit: index 27 gives n=28, r=1
            // ('B'), then n=1, r=0 ('A'), so "AB".
            int n = zeroBasedIdx + 1;
            string s = "";
            while (n > 0) { int r = (n - 1) % 26; s = (char)('A' + r) + s; n = (n - 1) / 26; }
            return s;
        }
        #endregion

        #region Document Preview Methods

        /// <summary>
        /// Reads the whole file as lines and reports data rows, header columns and the first five
        /// lines. A read failure keeps the basic fields and sets Error.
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
                var lines = await File.ReadAllLinesAsync(fullPath);
                // The first line is treated as a header, so a three-line file reports 2 rows, and
                // an empty file reports 0.
                preview.Metadata["Rows"] = (lines.Length > 0 ? lines.Length - 1 : 0).ToString();

                if (lines.Length > 0)
                {
                    // This is a plain comma split that ignores quotes, so the header a,"b,c"
                    // counts 3 columns, whereas ParseCsvLine would give 2.
                    int cols = lines[0].Split(',').Length;
                    preview.Metadata["Columns"] = cols.ToString();
                    preview.PreviewText = TruncateText(string.Join("\n", lines.Take(5)), 500);
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke(this, $"Error reading CSV: {ex.Message}");
                preview.Error = ex.Message;
            }
            return preview;
        }
        #endregion

        #region CSV conversion Method
        /// <summary>
        /// Renders the header plus at most 1000 data rows as an editable table capped at 50
        /// columns. The first parsed row goes in thead under the letter headers.
        /// </summary>
        private async Task<string?> ConvertCsvToHtmlAsync(string fullPath)
        {
            try
            {
                var lines = await File.ReadAllLinesAsync(fullPath);
                if (lines.Length == 0) return "<p>Empty file</p>";

                var rows = lines.Take(1001).Select(ParseCsvLine).ToList();
                // maxCols is the zero-based index of the last column: a widest row of 3 fields
                // gives 2, so headers A through C.
                int maxCols = rows.Count > 0 ? rows.Max(r => r.Length) - 1 : 0;
                maxCols = Math.Min(maxCols, 49);

                var html = new StringBuilder();
                html.AppendLine("<div class='spreadsheet-container'><div class='sheets-area'>");
                html.AppendLine("<div class='sheet-wrapper active' id='sheet-0'>");
                html.AppendLine("<table class='sheet-table' id='csvTable'><thead>");
                html.Append("<tr><th class='rn-head'></th>");
                for (int c = 0; c <= maxCols; c++) html.Append($"<th>{ColLetter(c)}</th>");
                html.AppendLine("</tr>");

                if (rows.Count > 0)
                {
                    html.Append("<tr class='data-head'><td class='rn'>1</td>");
                    for (int c = 0; c <= maxCols; c++)
                    {
                        // Short rows are padded with empty cells up to maxCols, and fields past
                        // the cap are dropped.
                        string val = c < rows[0].Length ? rows[0][c] : "";
                        html.Append($"<td class='dc' contenteditable='true'>{System.Net.WebUtility.HtmlEncode(val)}</td>");
                    }
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</thead><tbody>");

                // Labels start at 2 because the header row carries label 1, so each label matches
                // the file's line number.
                for (int r = 1; r < rows.Count; r++)
                {
                    html.Append($"<tr><td class='rn'>{r + 1}</td>");
                    for (int c = 0; c <= maxCols; c++)
                    {
                        string val = c < rows[r].Length ? rows[r][c] : "";
                        html.Append($"<td class='dc' contenteditable='true'>{System.Net.WebUtility.HtmlEncode(val)}</td>");
                    }
                    html.AppendLine("</tr>");
                }

                html.AppendLine("</tbody></table>");
                // Shown only beyond 1001 lines; the count excludes the header, so a 1501-line file
                // reports 1500 data rows.
                if (lines.Length > 1001)
                    html.AppendLine($"<div class='more-rows'>Showing first 1000 of {lines.Length - 1} data rows.</div>");
                html.AppendLine("</div></div></div>");

                return html.ToString();
            }
            catch (Exception ex)
            {
                return "<p class='err-msg'>Error: " + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p>";
            }
        }

        /// <summary>
        /// Splits on commas outside quotes, and a doubled quote inside quotes becomes one literal
        /// quote: a,"b,""c""",d gives a | b,"c" | d.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            bool inQ = false; var cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQ && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else inQ = !inQ;
                }
                else if (c == ',' && !inQ) { fields.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field is added after the loop, so n unquoted commas give n+1 fields; an
            // empty line gives one empty field, and a trailing comma gives a final empty field.
            fields.Add(cur.ToString());
            return fields.ToArray();
        }
        /// <summary>
        /// Null, empty or blank input returns ""; length is measured after trimming, so the result
        /// can be up to maxLength plus three characters.
        /// </summary>
        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }
        #endregion

        /// <summary>
        /// Resolves the path under the root, or returns null when it escapes or the file is
        /// missing. Encrypted files are decrypted into a temp copy owned by the returned handle,
        /// and a locked folder or a decryption failure throws.
        /// </summary>
        private async Task<ReadableDocumentHandle?> PrepareReadableDocumentAsync(string filePath, string? unlockToken)
        {
            string normalized = NormalizeRelativePath(filePath);
            // Leading slashes are stripped because Path.Combine returns the second argument alone
            // when it is rooted; GetFullPath then collapses any ".." segments.
            string fullPath = Path.GetFullPath(Path.Combine(_rootDirectory, normalized.TrimStart('/')));
            string relativeToRoot = Path.GetRelativePath(Path.GetFullPath(_rootDirectory), fullPath);
            // "../secret.txt" resolves outside the root, so its relative form starts with ".."
            // plus a separator and is rejected; a path on another drive comes back rooted and is
            // rejected too.
            if (relativeToRoot == ".." || relativeToRoot.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativeToRoot))
            {
                return null;
            }
            // The path is rebuilt from the resolved form, so "/docs/../a/b.docx" is looked up as
            // "/a/b.docx".
            normalized = "/" + relativeToRoot.Replace('\\', '/');
            if (!File.Exists(fullPath))
            {
                return null;
            }

            string displayPath = normalized.TrimStart('/');
            string? encryptedFolderPath = _encryptedFolderService?.FindEncryptedAncestor(normalized);
            // Unencrypted files get a handle over the original file with no temp path, so
            // disposing it touches nothing.
            if (string.IsNullOrEmpty(encryptedFolderPath) || _encryptedFolderService == null)
            {
                return new ReadableDocumentHandle(fullPath, displayPath);
            }

            // A missing token is passed as an empty string; failure throws rather than returning
            // null, and the public methods don't catch it.
            if (!_encryptedFolderService.TryGetKeyFromToken(unlockToken ?? string.Empty, encryptedFolderPath, out byte[]? key) ||
                key == null)
            {
                throw new UnauthorizedAccessException("Encrypted folder is locked. Unlock it first.");
            }

            // The random name keeps the original extension, so the caller's dispatch by extension
            // still works on the plaintext copy.
            string tempPlainPath = Path.Combine(Path.GetTempPath(),
                $"docview_{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
            // Registered before the file is created, so the catch below can release it whichever
            // step fails.
            TempFiles.Register(tempPlainPath);

            try
            {
                bool decryptOk;
                // The await using blocks close both streams before the result is checked, so the
                // plaintext is flushed and not held open when a reader reopens it.
                await using (var cipherStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
                await using (var plainTemp = new FileStream(tempPlainPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    decryptOk = await EncryptedFolderService.DecryptToStreamAsync(cipherStream, key, plainTemp);
                }
                if (!decryptOk)
                {
                    throw new IOException("Failed to decrypt document.");
                }

                // The handle now owns the temp path; its Dispose releases it once the caller is
                // done.
                return new ReadableDocumentHandle(tempPlainPath, displayPath, tempPlainPath);
            }
            catch
            {
                TempFiles.Release(tempPlainPath);
                throw;
            }
        }

        private static string NormalizeRelativePath(string? filePath)
        {
            // Backslashes become slashes and a leading slash is ensured: null or blank gives "/",
            // and "docs\a.pdf" gives "/docs/a.pdf".
            string normalized = (filePath ?? string.Empty).Replace('\\', '/').Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                return "/";
            }

            if (!normalized.StartsWith('/'))
            {
                return "/" + normalized.TrimStart('/');
            }

            return normalized;
        }

        /// <summary>
        /// Pairs the file a reader should open with the path shown to callers; only handles for
        /// decrypted copies carry a temp path.
        /// </summary>
        private sealed class ReadableDocumentHandle : IDisposable
        {
            public ReadableDocumentHandle(string readablePath, string displayPath, string? tempPath = null)
            {
                ReadablePath = readablePath;
                DisplayPath = displayPath;
                _tempPath = tempPath;
            }

            public string ReadablePath { get; }

            public string DisplayPath { get; }

            private readonly string? _tempPath;

            public void Dispose()
            {
                // Handles over original files have no temp path, so their disposal releases
                // nothing.
                if (!string.IsNullOrEmpty(_tempPath))
                {
                    TempFiles.Release(_tempPath);
                }
            }
        }
    }
}
