using System;

namespace WebDAVSharp.Server.Security
{
    /// <summary>
    /// The kinds of access a method needs and a caller may hold.
    /// </summary>
    [Flags]
    internal enum Access
    {
        Read = 1,
        Write = 2,
        Delete = 4
    }
}
