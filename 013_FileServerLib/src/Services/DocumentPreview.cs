using System;
using System.Collections.Generic;

namespace FileServerLib.Services
{
    /// <summary>
    /// Represents a preview of a non-text document including metadata and extracted text.
    /// </summary>
    public class DocumentPreview
    {
        public string FilePath { get; set; } = "";
        public string FileType { get; set; } = ""; // "excel", "word", "powerpoint", "archive", "pdf"
        public long FileSize { get; set; }
        public DateTime LastModified { get; set; }
        public string PreviewText { get; set; } = ""; // Extracted text content
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Zero is also the default, so it does not show whether a page count was ever set.
        /// </summary>
        public int PageCount { get; set; } = 0;
        /// <summary>
        /// Null means no error was recorded for this preview.
        /// </summary>
        public string? Error { get; set; }
    }
}
