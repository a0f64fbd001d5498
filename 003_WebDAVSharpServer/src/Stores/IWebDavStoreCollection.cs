using System.Collections.Generic;

namespace WebDAVSharp.Server.Stores
{
    /// <summary>
    /// An item that holds other items.
    /// </summary>
    public interface IWebDavStoreCollection : IWebDavStoreItem
    {
        IEnumerable<IWebDavStoreItem> Items { get; }

        /// <summary>The member called <paramref name="name"/>, or null.</summary>
        IWebDavStoreItem GetItemByName(string name);

        IWebDavStoreCollection CreateCollection(string name);

        IWebDavStoreDocument CreateDocument(string name);

        void Delete(IWebDavStoreItem item);

        /// <summary>Copies <paramref name="source"/> here as <paramref name="destinationName"/>, with its members when <paramref name="includeContent"/> is set; a document of that name is overwritten.</summary>
        IWebDavStoreItem CopyItemHere(IWebDavStoreItem source, string destinationName, bool includeContent);

        IWebDavStoreItem MoveItemHere(IWebDavStoreItem source, string destinationName);
    }
}
