using System.Collections.Concurrent;
using SFTPServer.Services;

namespace WelleLia.Services
{
    /// <summary>
    /// The file services the client hosts for tunnels, by tunnel id, so UpdateSettingFileServer can
    /// change their users while they run.
    /// </summary>
    public static partial class RelayClientServer
    {
        public static ConcurrentDictionary<Guid, WebDAVSharp.Server.WebDavServer> webDavServers = new();
        public static ConcurrentDictionary<Guid, FileServerLib.FileServer> fileServers = new();
        public static ConcurrentDictionary<Guid, (UserManager UserManager, string HomeDir, SftpServer Server)> sFTPUserManager = new();

        static partial void StopManagedServices(Guid userDomainGuidId)
        {
            if (webDavServers.TryRemove(userDomainGuidId, out var webDav)) { try { webDav.Stop(); } catch { } }
            if (fileServers.TryRemove(userDomainGuidId, out var fileServer)) { try { fileServer.Stop(); } catch { } }
            if (sFTPUserManager.TryRemove(userDomainGuidId, out var sftp)) { try { sftp.Server.Stop(); } catch { } }
        }
    }
}
