namespace WebDAVSharp.Server.Configuration
{
    /// <summary>
    /// gzip for GET bodies when the client accepts it.
    /// </summary>
    public class CompressionOptions
    {
        public bool Enabled { get; set; }

        /// <summary>0 (none) to 9 (smallest).</summary>
        public int Level { get; set; } = 5;

        /// <summary>Documents smaller than this many bytes are sent as they are.</summary>
        public int MinimumSize { get; set; } = 1024;
    }
}
