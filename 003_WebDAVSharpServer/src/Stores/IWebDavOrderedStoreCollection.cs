using System.Threading.Tasks;

namespace WebDAVSharp.Server.Stores
{
    /// <summary>
    /// A collection whose members keep an order the client sets (ORDERPATCH).
    /// </summary>
    public interface IWebDavOrderedStoreCollection : IWebDavStoreCollection
    {
        Task ReorderItemAsync(string segment, string position);
    }
}
