using System;
using System.Collections.Generic;
using System.IO;

namespace WebDAVSharp.Server.Stores.DiskStore
{
    /// <summary>
    /// A file of a <see cref="WebDavDiskStore"/>.
    /// </summary>
    public sealed class WebDavDiskStoreDocument : WebDavDiskStoreItem, IWebDavStoreDocument
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = "text/plain", [".htm"] = "text/html", [".html"] = "text/html", [".css"] = "text/css",
            [".js"] = "text/javascript", [".json"] = "application/json", [".xml"] = "application/xml",
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml", [".pdf"] = "application/pdf", [".zip"] = "application/zip",
            [".mp3"] = "audio/mpeg", [".mp4"] = "video/mp4"
        };

        public WebDavDiskStoreDocument(WebDavDiskStore store, string path)
            : base(store, path)
        {
        }

        public long Size => new FileInfo(ItemPath).Length;

        public string MimeType => MimeTypes.TryGetValue(Path.GetExtension(ItemPath), out var type) ? type : "application/octet-stream";

        public Stream OpenReadStream()
        {
            return new FileStream(ItemPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        }

        public Stream OpenWriteStream(bool append)
        {
            return new FileStream(ItemPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        }
    }
}
