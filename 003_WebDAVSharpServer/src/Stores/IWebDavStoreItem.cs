using System;

namespace WebDAVSharp.Server.Stores
{
    /// <summary>
    /// A document or a collection in an <see cref="IWebDavStore"/>.
    /// </summary>
    public interface IWebDavStoreItem
    {
        string Name { get; }

        /// <summary>Where the store keeps the item; two items with the same path are the same item.</summary>
        string ItemPath { get; }

        DateTime CreationDate { get; }

        DateTime ModificationDate { get; }
    }
}
