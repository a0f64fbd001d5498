using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WebDAVSharp.Server.Exceptions;

namespace WebDAVSharp.Server.Stores.DiskStore
{
    /// <summary>
    /// A folder of a <see cref="WebDavDiskStore"/>.
    /// </summary>
    public sealed class WebDavDiskStoreCollection : WebDavDiskStoreItem, IWebDavStoreCollection
    {
        public WebDavDiskStoreCollection(WebDavDiskStore store, string path)
            : base(store, path)
        {
        }

        public IEnumerable<IWebDavStoreItem> Items
        {
            get
            {
                var folders = Directory.EnumerateDirectories(ItemPath).Select(p => (IWebDavStoreItem)new WebDavDiskStoreCollection(Store, p));
                var files = Directory.EnumerateFiles(ItemPath).Select(p => (IWebDavStoreItem)new WebDavDiskStoreDocument(Store, p));
                return folders.Concat(files).ToList();
            }
        }

        public IWebDavStoreItem GetItemByName(string name)
        {
            string path = PathOf(name);
            if (Directory.Exists(path))
            {
                return new WebDavDiskStoreCollection(Store, path);
            }
            return File.Exists(path) ? new WebDavDiskStoreDocument(Store, path) : null;
        }

        public IWebDavStoreCollection CreateCollection(string name)
        {
            string path = PathOf(name);
            Directory.CreateDirectory(path);
            return new WebDavDiskStoreCollection(Store, path);
        }

        public IWebDavStoreDocument CreateDocument(string name)
        {
            string path = PathOf(name);
            using (File.Create(path)) { }
            return new WebDavDiskStoreDocument(Store, path);
        }

        public void Delete(IWebDavStoreItem item)
        {
            if (item is WebDavDiskStoreCollection)
            {
                Directory.Delete(item.ItemPath, true);
            }
            else
            {
                File.Delete(item.ItemPath);
            }
        }

        public IWebDavStoreItem CopyItemHere(IWebDavStoreItem source, string destinationName, bool includeContent)
        {
            string target = PathOf(destinationName);
            if (source is WebDavDiskStoreCollection)
            {
                CopyFolder(source.ItemPath, target, includeContent);
                return new WebDavDiskStoreCollection(Store, target);
            }
            File.Copy(source.ItemPath, target, true);
            return new WebDavDiskStoreDocument(Store, target);
        }

        public IWebDavStoreItem MoveItemHere(IWebDavStoreItem source, string destinationName)
        {
            string target = PathOf(destinationName);
            if (source is WebDavDiskStoreCollection)
            {
                Directory.Move(source.ItemPath, target);
                return new WebDavDiskStoreCollection(Store, target);
            }
            File.Move(source.ItemPath, target);
            return new WebDavDiskStoreDocument(Store, target);
        }

        private static void CopyFolder(string source, string target, bool includeContent)
        {
            Directory.CreateDirectory(target);
            if (!includeContent)
            {
                return;
            }
            foreach (string file in Directory.EnumerateFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.EnumerateDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)), true);
            }
        }

        /// <summary>
        /// The full path of the member <paramref name="name"/>; a name that would
        /// leave this folder is refused with 403.
        /// </summary>
        private string PathOf(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            {
                throw new WebDavForbiddenException("Invalid name");
            }
            return Path.Combine(ItemPath, name);
        }
    }
}
