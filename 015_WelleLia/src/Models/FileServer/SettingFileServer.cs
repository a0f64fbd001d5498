/*
 * Holds file server settings: a title, read, write and delete rights for everyone, and a map of
 * user roles keyed by string.
 */
using System.Collections.Concurrent;
using WebDAVServer.Models;

namespace WelleLia.Models.FileServer;

public class SettingFileServer
{
    public SettingFileServer()
    {
        // Starts with an empty thread-safe role map, so the property is non-null after
        // construction.
        UserRoleFileServer = new ConcurrentDictionary<string, UserRoleFileServer>();
    }

    public string? Title { get; set; }
    public bool CanEveryoneReadAccess { get; set; }
    public bool CanEveryoneWriteAccess { get; set; }
    public bool CanEveryoneDeleteAccess { get; set; }

    public ConcurrentDictionary<string, UserRoleFileServer> UserRoleFileServer { get; set; }
}
