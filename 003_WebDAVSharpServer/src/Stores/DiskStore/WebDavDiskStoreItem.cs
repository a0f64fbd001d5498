using System;
using System.IO;

namespace WebDAVSharp.Server.Stores.DiskStore
{
    /// <summary>
    /// A file or folder below the root of a <see cref="WebDavDiskStore"/>.
    /// </summary>
    public abstract class WebDavDiskStoreItem : IWebDavStoreItem
    {
        protected WebDavDiskStoreItem(WebDavDiskStore store, string path)
        {
            Store = store;
            ItemPath = path;
        }

        public WebDavDiskStore Store { get; }

        public string ItemPath { get; }

        public string Name => Path.GetFileName(ItemPath.TrimEnd(Path.DirectorySeparatorChar));

        public DateTime CreationDate => File.GetCreationTimeUtc(ItemPath);

        public DateTime ModificationDate => File.GetLastWriteTimeUtc(ItemPath);
    }
}
