namespace WebDAVSharp.Server.Stores
{
    /// <summary>
    /// The tree of collections and documents a <see cref="WebDavServer"/> serves.
    /// </summary>
    public interface IWebDavStore
    {
        IWebDavStoreCollection Root { get; }
    }
}
