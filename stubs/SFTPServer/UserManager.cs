// Stand-in for the SFTP server library's accounts (SFTPServer.Services.UserManager / UserAccount).
using System.Collections.Concurrent;

namespace SFTPServer.Services;

/// <summary>One SFTP login with its home folder and rights.</summary>
public sealed class UserAccount(string userName, string password, string homeDirectory)
{
    public string UserName { get; } = userName;
    public string Password { get; } = password;
    public string HomeDirectory { get; } = homeDirectory;
    public bool IsEnabled { get; set; } = true;
    public bool CanUpload { get; set; }
    public bool CanDownload { get; set; }
    public bool CanDelete { get; set; }
    public bool CanCreateDirectory { get; set; }
    public bool CanOverwrite { get; set; }
}

/// <summary>The server's accounts; updated while the server runs.</summary>
public sealed class UserManager
{
    private readonly ConcurrentDictionary<string, UserAccount> users = new(StringComparer.Ordinal);

    public void AddOrUpdateUser(UserAccount account) => users[account.UserName] = account;

    public UserAccount? Authenticate(string userName, string password)
        => users.TryGetValue(userName, out var account) && account.IsEnabled && account.Password == password ? account : null;
}
