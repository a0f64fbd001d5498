using System;
using System.IO;

namespace WebDAVSharp.Server.Stores.DiskStore
{
    /// <summary>
    /// Serves a folder on disk.
    /// </summary>
    public sealed class WebDavDiskStore : IWebDavStore
    {
        public WebDavDiskStore(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                throw new ArgumentNullException(nameof(rootPath));
            }
            if (!Directory.Exists(rootPath))
            {
                throw new DirectoryNotFoundException(rootPath);
            }
            RootPath = Path.GetFullPath(rootPath);
        }

        public string RootPath { get; }

        public IWebDavStoreCollection Root => new WebDavDiskStoreCollection(this, RootPath);
    }
}
