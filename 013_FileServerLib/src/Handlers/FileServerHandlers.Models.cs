using System.Collections.Generic;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// Confirmed duplicates to remove. Keep names the file that survives; Delete
    /// lists the doomed copies.
    /// </summary>
    public class DedupeResolveRequest
    {
        /// <summary>
        /// Defaults to empty, which the resolve handler rejects as missing.
        /// </summary>
        public string Keep { get; set; } = "";
        /// <summary>
        /// Must hold 1 to 1000 paths; an empty list is rejected.
        /// </summary>
        public List<string> Delete { get; set; } = new();

        /// <summary>"content" (byte-identical) or "similar"; absent means
        /// content so older clients keep their exact behaviour.</summary>
        public string? Mode { get; set; }

        /// <summary>Similar mode only: the maximum perceptual distance the
        /// caller saw the group signed with; absent keeps the default.</summary>
        public int? Threshold { get; set; }

        /// <summary>Echoed group fingerprint from the scan result.</summary>
        public string? ExpectedHash { get; set; }
    }
}
