using System.Net;
using System.Security.Cryptography;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib;

/// <summary>
/// First start of a server with sign-in on and no account yet: creates the administrator
/// "admin" with a random password that must be changed at the first sign-in.
/// </summary>
internal static class FirstRunSetup
{
    public const string InitialAdminName = "admin";

    /// <summary>
    /// Returns the line to log, or null when nothing was created. Without a log subscriber the
    /// password is written to &lt;root&gt;/.fsdata/initial-admin.txt instead of the log line.
    /// </summary>
    public static string? CreateInitialAdmin(FileServerConfig config, UserManager users, bool hasLogSubscriber)
    {
        if (!config.EnableAuth || users.GetAllUsers().Count > 0) return null;

        var password = GeneratePassword();
        users.AddOrUpdateUser(InitialAdminName, password, FilePermission.Admin);
        if (hasLogSubscriber)
        {
            return $"[SETUP] No accounts existed, so the administrator '{InitialAdminName}' was created with the password '{password}'. Sign in and change it now.";
        }

        var dir = Path.Combine(config.RootDirectory, ".fsdata");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "initial-admin.txt");
        File.WriteAllText(file, $"user: {InitialAdminName}\npassword: {password}\nThe password must be changed at the first sign-in. Delete this file afterwards.\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return $"[SETUP] No accounts existed, so the administrator '{InitialAdminName}' was created. Its password is in {file}.";
    }

    /// <summary>True for "localhost" and loopback addresses (IPv4, IPv6, bracketed IPv6).</summary>
    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim().Trim('[', ']');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip);
    }

    private static string GeneratePassword()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        var chars = new char[16];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        // A digit, a capital and a small letter always appear, whatever the password policy asks.
        return new string(chars) + "7aZ";
    }
}
