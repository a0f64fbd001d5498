using System.IO;

namespace WebDAVSharp.Server.Stores
{
    /// <summary>
    /// An item with content.
    /// </summary>
    public interface IWebDavStoreDocument : IWebDavStoreItem
    {
        long Size { get; }

        string MimeType { get; }

        Stream OpenReadStream();

        /// <summary>Opens the content for writing, after its end when <paramref name="append"/> is set, else replacing it.</summary>
        Stream OpenWriteStream(bool append);
    }
}
