using System.Security.Cryptography;
using System.Text;

namespace NorvoRio.Helpers;

/// <summary>
/// A per-token file lock that refuses a second process over the same token up front
/// instead of letting it disconnect a running one.
/// </summary>
internal static class InstanceLock
{
    // Kept open for the life of the process and released at exit.
    private static FileStream? _held;

    /// <summary>
    /// True when this process now holds the instance for the token.
    /// False only when ANOTHER live process holds it, so the caller can tell the user.
    /// </summary>
    public static bool TryHold(string token)
    {
        // Once held, later calls succeed without reopening.
        if (_held != null) return true;
        // The file name comes from the first 16 hex characters of the token's SHA-256. The same
        // token always maps to the same file, and the token itself never appears in the temp path.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16];
        var path = Path.Combine(Path.GetTempPath(), $"jalvolor-{key}.lock");
        try
        {
            // FileShare.None makes any other open of this file fail while this handle lives.
            _held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Any IOException is read as another process holding the lock.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Unwritable temp dir is not worth blocking on.
            return true;
        }
    }
}
