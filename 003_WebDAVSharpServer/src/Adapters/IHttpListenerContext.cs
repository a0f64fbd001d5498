namespace WebDAVSharp.Server.Adapters
{
    /// <summary>
    /// One request and its response, as the method handlers see them.
    /// </summary>
    public interface IHttpListenerContext
    {
        IHttpListenerRequest Request { get; }

        IHttpListenerResponse Response { get; }
    }
}
