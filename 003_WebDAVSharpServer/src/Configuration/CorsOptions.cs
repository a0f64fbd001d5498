namespace WebDAVSharp.Server.Configuration
{
    /// <summary>
    /// Cross-origin headers added to every response.
    /// </summary>
    public class CorsOptions
    {
        public bool Enabled { get; set; }

        /// <summary>"*" or a comma-separated list of origins.</summary>
        public string AllowedOrigins { get; set; } = "*";

        public bool AllowCredentials { get; set; }
    }
}
