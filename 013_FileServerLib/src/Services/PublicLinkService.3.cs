/*
 * Keeps shareable file links in a concurrent in-memory dictionary keyed by a random token, and
 * mirrors the whole set to a JSON file in the root directory. The constructor loads that file, and
 * every change (creating, counting an access, deleting, cleaning up) rewrites it in full. Link
 * passwords are stored as salted PBKDF2-SHA256 strings, and verification also accepts plain base64
 * SHA-256 values. Validity is delegated to PublicLink.IsValid, which GetLink,
 * IncrementAccessCount, GetLinksForFile and CleanupExpiredLinks consult.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Service for managing public shortcut links
/// </summary>
public class PublicLinkService
{
    /// <summary>
    /// Marks the current hash format, so VerifyPasswordHash can tell prefixed strings from plain
    /// base64 ones.
    /// </summary>
    private const string PasswordHashPrefix = "pbkdf2";
    /// <summary>
    /// Applies only to new hashes. Verification reads the count stored in each hash, so changing
    /// this constant leaves existing passwords working.
    /// </summary>
    private const int PasswordHashIterations = 600000;
    private const int PasswordSaltSize = 16;
    private const int PasswordHashSize = 32;
    private readonly ConcurrentDictionary<string, PublicLink> _links = new();
    private readonly string _dataFile;

    public PublicLinkService(string rootDirectory)
    {
        // All links persist in one file named .publiclinks under the root.
        _dataFile = Path.Combine(rootDirectory, ".publiclinks");
        LoadLinks();
    }

    /// <summary>
    /// Create a new public shortcut link
    /// </summary>
    public PublicLink CreateLink(string filePath, string createdBy, int? expirationDays = null, string? password = null, int? maxDownloads = null, string? allowedIp = null)
    {
        // A null or empty password makes an open link, while a whitespace-only password is still
        // hashed. A blank allowedIp is stored as null and any other value is trimmed. ExpiresAt
        // stays null when no day count is given.
        var link = new PublicLink
        {
            Id = GenerateSecureToken(),
            FilePath = filePath,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = expirationDays.HasValue 
                ? DateTime.UtcNow.AddDays(expirationDays.Value) 
                : null,
            Password = !string.IsNullOrEmpty(password) ? HashPassword(password) : null,
            MaxAccessCount = maxDownloads,
            AccessCount = 0,
            AllowedIp = string.IsNullOrWhiteSpace(allowedIp) ? null : allowedIp.Trim()
        };

        // The token is the key, and the file is rewritten at once, so the link is on disk by the
        // time it is returned.
        _links[link.Id] = link;
        SaveLinks();
        
        return link;
    }

    /// <summary>
    /// Get a public link by ID
    /// </summary>
    public PublicLink? GetLink(string id)
    {
        if (_links.TryGetValue(id, out var link))
        {
            // Invalid links stay in the dictionary; they are only hidden here and are removed by
            // CleanupExpiredLinks.
            if (!link.IsValid())
            {
                // Link no longer valid
                return null;
            }
            return link;
        }
        return null;
    }

    /// <summary>
    /// Verify password for a private link
    /// </summary>
    public bool VerifyPassword(string linkId, string password)
    {
        if (!_links.TryGetValue(linkId, out var link))
            return false;

        // This method does not consult IsValid, so the password check gives the same answer for
        // expired links.
        if (string.IsNullOrEmpty(link.Password))
            return true; // No password required

        return VerifyPasswordHash(password, link.Password);
    }

    /// <summary>
    /// Increment access count
    /// </summary>
    public bool IncrementAccessCount(string linkId)
    {
        // Counts an access only while the link is valid, and writes the file on each increment.
        if (_links.TryGetValue(linkId, out var link) && link.IsValid())
        {
            link.AccessCount++;
            SaveLinks();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Delete a public link
    /// </summary>
    public bool DeleteLink(string linkId, string username)
    {
        // Only the creator can delete through this overload. A different user and an unknown id
        // both return false.
        if (_links.TryGetValue(linkId, out var link) && link.CreatedBy == username)
        {
            _links.TryRemove(linkId, out _);
            SaveLinks();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Delete a public link (admin)
    /// </summary>
    public bool DeleteLink(string linkId)
    {
        // Removes the link regardless of who created it.
        if (_links.TryRemove(linkId, out _))
        {
            SaveLinks();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Get all links
    /// </summary>
    public List<PublicLink> GetAllLinks()
    {
        return _links.Values.OrderByDescending(l => l.CreatedAt).ToList();
    }

    /// <summary>
    /// Get links for a user
    /// </summary>
    public List<PublicLink> GetUserLinks(string username)
    {
        return _links.Values
            .Where(l => l.CreatedBy == username)
            .OrderByDescending(l => l.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Get links for a file
    /// </summary>
    public List<PublicLink> GetLinksForFile(string filePath)
    {
        // The path comparison ignores case. Invalid links are left out here, unlike in GetAllLinks
        // and GetUserLinks.
        return _links.Values
            .Where(l => l.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase) && l.IsValid())
            .OrderByDescending(l => l.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Clean up expired links
    /// </summary>
    public int CleanupExpiredLinks()
    {
        // Ids are collected first and removed afterwards. TryRemove fails if another call removed
        // the id in between, so only actual removals are counted and only they trigger a save.
        var expiredIds = _links
            .Where(kvp => !kvp.Value.IsValid())
            .Select(kvp => kvp.Key)
            .ToList();

        var removed = 0;
        foreach (var id in expiredIds)
        {
            if (_links.TryRemove(id, out _))
                removed++;
        }

        if (removed > 0)
            SaveLinks();

        return removed;
    }

    /// <summary>
    /// Generate secure token for link URL
    /// </summary>
    private string GenerateSecureToken()
    {
        // 32 random bytes encode to 44 base64 characters ending in one '='. After the URL-safe
        // swaps and removing '=' there are 43, and the first 32 are kept. A token therefore
        // carries 32 × 6 = 192 random bits, using only letters, digits, '-' and '_'.
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "")
            .Substring(0, 32);
    }

    /// <summary>
    /// Hash password for storage
    /// </summary>
    private string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(PasswordSaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256, PasswordHashSize);
        // Stored as prefix$iterations$salt$hash, with base64 salt and hash: a 16-byte salt takes
        // 24 characters and the 32-byte hash takes 44. Base64 never contains '$', so splitting on
        // it yields exactly four parts.
        return $"{PasswordHashPrefix}${PasswordHashIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Verify a password against a stored hash (salted PBKDF2 or older plain SHA-256)
    /// </summary>
    private static bool VerifyPasswordHash(string password, string storedHash)
    {
        try
        {
            var parts = storedHash.Split('$');
            if (parts.Length == 4 && parts[0] == PasswordHashPrefix)
            {
                // Iterations come from the stored string and the output length from the stored
                // hash, so hashes made with other settings still verify.
                if (!int.TryParse(parts[1], out var iterations) || iterations <= 0)
                    return false;
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                if (expected.Length == 0)
                    return false;
                var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }

            // Anything not in the four-part prefixed form is treated as the base64 of an unsalted
            // SHA-256 of the UTF-8 password. A string that is not valid base64 raises
            // FormatException and fails verification.
            var stored = Convert.FromBase64String(storedHash);
            var legacy = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            return CryptographicOperations.FixedTimeEquals(legacy, stored);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Load links from disk
    /// </summary>
    private void LoadLinks()
    {
        try
        {
            if (File.Exists(_dataFile))
            {
                var json = File.ReadAllText(_dataFile);
                var links = JsonSerializer.Deserialize<List<PublicLink>>(json);
                if (links != null)
                {
                    foreach (var link in links)
                    {
                        // When several entries share an Id, the last one read is kept.
                        _links[link.Id] = link;
                    }
                }
            }
        }
        catch
        {
            // Keep a copy of the unreadable file before the next save replaces it
            try
            {
                if (File.Exists(_dataFile))
                    File.Copy(_dataFile, $"{_dataFile}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}", false);
            }
            catch
            {
                // Ignore copy errors
            }
        }
    }

    /// <summary>
    /// Save links to disk
    /// </summary>
    private void SaveLinks()
    {
        try
        {
            // Every save serializes the whole set. Write failures are swallowed, so the in-memory
            // links stay in effect even when the file is not updated.
            var links = _links.Values.ToList();
            var json = JsonSerializer.Serialize(links, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_dataFile, json);
        }
        catch
        {
            // Ignore save errors
        }
    }
}
