using System.Collections.Generic;
using FileServerLib.Models;

namespace FileServerLib.Handlers
{
    /// <summary>Request body shape for a bulk download. Adds an optional
    /// share <c>unlockToken</c> on top of <see cref="BulkDownloadRequest"/>.</summary>
    public class BulkDownloadWithTokenRequest : BulkDownloadRequest
    {
        /// <summary>
        /// Null means the request carried no unlock token.
        /// </summary>
        public string UnlockToken { get; set; } = null;
    }

    /// <summary>Like BulkShareResult but includes a per-path error log so callers
    /// can report the right outcome.</summary>
    public class BulkShareResultWithErrors : BulkShareResult
    {
        /// <summary>
        /// Starts empty, so a result with no failures still carries an empty list rather than null.
        /// </summary>
        public List<BulkOperationError> Errors { get; set; } = new();
    }

    /// <summary>Adds an Errors list to the bulk-zip-share response.</summary>
    public class BulkZipShareResultWithErrors : BulkZipShareResult
    {
        /// <summary>
        /// Starts empty, like the plain bulk-share errors list.
        /// </summary>
        public List<BulkOperationError> Errors { get; set; } = new();
    }
}
