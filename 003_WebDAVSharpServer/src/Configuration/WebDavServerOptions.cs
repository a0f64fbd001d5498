using System;

namespace WebDAVSharp.Server.Configuration
{
    /// <summary>
    /// How a <see cref="WebDavServer"/> listens and what it limits.
    /// </summary>
    public class WebDavServerOptions
    {
        /// <summary>The address the listener binds; empty, 0.0.0.0 or :: listens on all addresses.</summary>
        public string HostAddress { get; set; } = "127.0.0.1";

        /// <summary>Requests handled at the same time; further requests wait.</summary>
        public int MaxConcurrentRequests { get; set; } = 100;

        /// <summary>How long one request may take before its connection is aborted.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>Refuses a request whose path holds a "." or ".." segment or a backslash.</summary>
        public bool EnablePathTraversalProtection { get; set; } = true;

        public bool EnableRateLimiting { get; set; }

        /// <summary>Requests one client address may make in a minute when rate limiting is on.</summary>
        public int MaxRequestsPerMinutePerIp { get; set; } = 1000;

        public CorsOptions Cors { get; set; } = new CorsOptions();

        public CompressionOptions Compression { get; set; } = new CompressionOptions();
    }
}
