using System;
using System.IO;
using FileServerLib.Handlers;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Builds and wires the identity parts: user groups (also used by path permissions), invitations,
/// OpenID Connect sign-in (the external-account policy of the user manager) and their endpoints.
/// </summary>
public sealed class IdentityModule : IDisposable
{
    public GroupService Groups { get; }
    public InviteService Invites { get; }
    public OidcService Oidc { get; }
    public IdentityHandlers Handlers { get; }

    public event EventHandler<string>? LogMessage;

    public IdentityModule(FileServerConfig config, UserManager users, PathPermissionService rbac, ServerEventHub hub, QuotaService quota)
    {
        var root = config.RootDirectory;
        Groups = new GroupService(root);
        Invites = new InviteService(root);
        Oidc = new OidcService(config, users, Groups, hub);
        rbac.Groups = Groups;
        users.SetExternalIdentityPolicy(Oidc);

        // Provisioned and invited accounts get their root folder created on first use.
        Action<string> ensureFolder = path =>
        {
            var full = PathGuard.ResolveUnderRoot(root, path);
            if (full != null && !PathGuard.IsReserved(path)) Directory.CreateDirectory(full);
        };
        Oidc.EnsureFolder = ensureFolder;
        Oidc.ApplyQuota = (user, bytes) =>
        {
            if (bytes > 0) quota.SetQuota(user, bytes, 0, "oidc");
        };

        Handlers = new IdentityHandlers(config, users, Groups, Invites, Oidc, rbac, quota, ensureFolder);

        Groups.LogMessage += Log;
        Invites.LogMessage += Log;
        Oidc.LogMessage += Log;
        Handlers.LogMessage += Log;
    }

    private void Log(string message) => LogMessage?.Invoke(this, message);

    public void Dispose()
    {
        Oidc.Dispose();
    }
}
