using System.Collections.Concurrent;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

public class PublicLinkService
{
    /// <summary>
    /// How many uploads can be reserved for one link at the same time. The browsers already send at most five
    /// chunks in parallel, so this only has to stop someone from hanging an unlimited number of uploads (and
    /// their temp files) on one link by opening parallel tabs. The slot is freed as soon as the upload is
    /// committed or dropped.
    /// </summary>
    internal const int MaxParallelUploadsPerLink = 4;

    /// <summary>
    /// Extra bytes we allow on top of a file's declared Content-Length to cover the multipart framing the browser
    /// wraps around the file (boundary line, content disposition and part header - a few hundred bytes at most).
    /// Wider margin than strictly needed: the reservation still never exceeds the link's remaining capacity.
    /// </summary>
    private const long MultipartFramingSlack = 8 * 1024;

    private readonly ConcurrentDictionary<string, PublicLink> _links = new();
    private readonly string _dataFile;
    private readonly object _gate = new();
    private bool _loadFailed;
    private const string TempPrefix = ".fsupload_publiclinks_";
    private const string TempSuffix = ".tmp";

    /// <summary>Fired after a link was removed with its Id - the web server uses it to revoke sessions.</summary>
    public event Action<string>? LinkRemoved;

    public PublicLinkService(string rootDirectory)
    {
        _dataFile = Path.Combine(rootDirectory, ".publiclinks");
        LoadLinks();
    }

    /// <summary>Create a public link for a file (download kind, no extended limits).</summary>
    public PublicLink CreateLink(string filePath, string createdBy, int? expirationDays = null,
        string? password = null, int? maxDownloads = null, string? allowedIp = null)
    {
        return CreateLink(filePath, createdBy, new PublicLinkOptions
        {
            Kind = "download",
            ExpiresAt = expirationDays.HasValue ? DateTime.UtcNow.AddDays(expirationDays.Value) : null,
            Password = password,
            MaxDownloads = maxDownloads,
            AllowedIp = allowedIp
        });
    }

    /// <summary>Create a public link (download or upload kind) with the full options set.</summary>
    public PublicLink CreateLink(string filePath, string createdBy, PublicLinkOptions options)
    {
        // Parse returns null for an unknown kind, which is rejected here rather than stored.
        var kind = PublicLinkKinds.Parse(options.Kind)
            ?? throw new ArgumentException("Unknown link kind", nameof(options));
        var isUpload = kind == "upload";

        var link = new PublicLink
        {
            Id = GenerateSecureToken(),
            FilePath = filePath,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = options.ExpiresAt,
            Password = string.IsNullOrEmpty(options.Password) ? null : PasswordHashing.Hash(options.Password),
            MaxAccessCount = isUpload ? null : options.MaxDownloads,
            AccessCount = 0,
            AllowedIp = string.IsNullOrWhiteSpace(options.AllowedIp) ? null : options.AllowedIp.Trim(),

            // Upload properties (ignored by download links).
            Kind = kind,
            Title = string.IsNullOrWhiteSpace(options.Title) ? null : options.Title.Trim(),
            MaxFileBytes = isUpload ? options.MaxFileBytes : null,
            MaxTotalBytes = isUpload ? options.MaxTotalBytes : null,
            MaxFiles = isUpload ? options.MaxFiles : null,
            AllowedExtensions = isUpload && options.AllowedExtensions is { Count: > 0 }
                ? new List<string>(options.AllowedExtensions) : null,
            BlockedExtensions = isUpload && options.BlockedExtensions is { Count: > 0 }
                ? new List<string>(options.BlockedExtensions) : null,
            RequireName = isUpload && options.RequireName,
            AllowMessage = isUpload && options.AllowMessage
        };

        // Every change to _links is made under _gate together with SaveLinks, so saves never
        // interleave and each writes a consistent set.
        lock (_gate)
        {
            _links[link.Id] = link;
            SaveLinks();
        }
        return link;
    }

    public PublicLink? GetLink(string id)
    {
        if (string.IsNullOrEmpty(id) || !_links.TryGetValue(id, out var link))
            return null;
        // Expired or exhausted links look the same as missing ones to callers.
        return link.IsValid() ? link : null;
    }

    /// <summary>Returns a link in any state - including expired or exhausted links.</summary>
    public PublicLink? GetLinkAnyState(string id)
    {
        return string.IsNullOrEmpty(id) ? null : (_links.TryGetValue(id, out var link) ? link : null);
    }

    public bool VerifyPassword(string linkId, string password)
    {
        // The lookup is outside the lock. Reading and upgrading the hash happen inside it, so two
        // correct entries cannot both rewrite it.
        if (!_links.TryGetValue(linkId, out var link)) return false;
        lock (_gate)
        {
            var stored = link.Password;
            // A link with no stored password accepts any input, including an empty one.
            if (string.IsNullOrEmpty(stored)) return true; // no password set

            if (string.IsNullOrEmpty(password))
                return false; // password is required but none was supplied

            // Links saved by older versions or CLIs hold an unsalted SHA-256 of UTF-8(password).
            if (!PasswordHashing.Verify(password, stored, PasswordHashing.LegacyFormat.Sha256Base64, out var needsUpgrade))
                return false;
            // Set for legacy formats and for PBKDF2 hashes with fewer than the current iterations;
            // the new hash replaces the old one on disk.
            if (needsUpgrade)
            {
                // Rehash transparently on the next correct entry.
                link.Password = PasswordHashing.Hash(password);
                SaveLinks();
            }
            return true;
        }
    }

    /// <summary>
    /// Atomically counts one access (view or download) against the link - returns false if the link is no
    /// longer valid or ran out of accesses. The presence of the check and the increment are one operation, so
    /// two parallel requests can never sneak past the access limit.
    /// </summary>
    public bool TryConsumeAccess(string linkId)
    {
        if (string.IsNullOrEmpty(linkId) || !_links.TryGetValue(linkId, out var link))
            return false;
        lock (_gate)
        {
            // Validity check and increment share the lock. Otherwise two requests could both pass
            // a limit with one access left.
            if (!link.IsValid())
                return false;
            link.AccessCount++;
            link.LastAccessAt = DateTime.UtcNow;
            SaveLinks();
            return true;
        }
    }

    /// <summary>Counts one access against the link - see TryConsumeAccess for the atomic check-and-count.</summary>
    public bool IncrementAccessCount(string linkId) => TryConsumeAccess(linkId);

    /// <summary>
    /// Reserves room for one upload on the link - see UploadReserveResult for what a non-Ok status means. This
    /// is the single place where the link's byte/file caps are enforced and where concurrent uploads are
    /// limited; on Ok, exactly one of CommitUpload/ReleaseUpload has to follow.
    /// </summary>
    /// <param name="linkId">Id of the upload link.</param>
    /// <param name="declaredBytes">Size the client announced for this upload (0 = unknown).</param>
    /// <param name="serverMaxFileBytes">The server-wide per-file limit (0 = no limit).</param>
    public UploadReserveResult TryReserveUpload(string linkId, long declaredBytes, long serverMaxFileBytes)
    {
        // A download link id is reported as not found here, like an unknown id.
        if (string.IsNullOrEmpty(linkId) || !_links.TryGetValue(linkId, out var link) || !link.IsUpload)
            return new UploadReserveResult(UploadReserveStatus.NotFound, "This link does not exist.", null);

        lock (_gate)
        {
            if (link.IsExpired())
                return new UploadReserveResult(UploadReserveStatus.Closed, "This upload link has expired.", null);
            if (link.IsExhausted())
                return new UploadReserveResult(UploadReserveStatus.Closed, "This upload link has reached its limit and cannot take more files.", null);

            // Pending files count uploads that are reserved but not yet committed or released.
            if (link.PendingFiles >= MaxParallelUploadsPerLink)
                return new UploadReserveResult(UploadReserveStatus.TooManyAtOnce, "Too many uploads are running at the same time. Please try again in a moment.", null);

            // File-count cap: in-flight uploads already count against it.
            if (link.MaxFiles is { } maxFiles && link.UploadedFiles + link.PendingFiles >= maxFiles)
                return new UploadReserveResult(UploadReserveStatus.TooManyAtOnce, "Other uploads are still in progress and use up the file limit of this link. Please try again in a moment.", null);

            // Effective per-file limit: the stricter of the link's and the server's limit.
            var perFile = long.MaxValue;
            if (link.MaxFileBytes is { } linkMax) perFile = Math.Min(perFile, linkMax);
            if (serverMaxFileBytes > 0) perFile = Math.Min(perFile, serverMaxFileBytes);

            // Remaining total capacity, counting in-flight uploads.
            var remaining = long.MaxValue;
            if (link.MaxTotalBytes is { } total)
                remaining = Math.Max(0, total - link.UploadedBytes - link.PendingBytes);
            // Zero room is answered as a busy link to retry, not as a size rejection.
            if (remaining <= 0)
                return new UploadReserveResult(UploadReserveStatus.TooManyAtOnce, "Other uploads are still in progress and use up the size limit of this link. Please try again in a moment.", null);

            var cap = Math.Min(perFile, remaining);

            // Size the reservation from the size the client announced - the per-file limit and the FREE space
            // are known here, before a byte of the body arrives. Otherwise the reservation would be the whole
            // remaining link capacity, and while the upload is still running every OTHER upload on the same
            // link would be answered "other uploads still in progress" even though their bytes fit without
            // problems - that is exactly how a big upload blocks all smaller ones.
            if (declaredBytes > 0)
            {
                // Subtract the multipart framing, so a file that just barely fits is not rejected by the slack.
                var estimatedFile = Math.Max(0, declaredBytes - MultipartFramingSlack);
                if (estimatedFile > perFile)
                    return new UploadReserveResult(UploadReserveStatus.FileTooLarge, "The file is larger than the limit of " + FormatBytes(perFile) + " for one file.", null);
                if (estimatedFile > cap)
                    return new UploadReserveResult(UploadReserveStatus.NoRoomLeft, "The file does not fit into what this link can still receive (" + FormatBytes(remaining) + " left).", null);
            }

            // With no size limit at all cap stays long.MaxValue, and nothing is reserved, so
            // PendingBytes cannot overflow. Otherwise an announced size (framing included) is
            // reserved up to cap, and an unannounced one takes the whole cap.
            long reserved;
            if (declaredBytes > 0)
                reserved = Math.Min(declaredBytes, cap);
            else
                reserved = cap == long.MaxValue ? 0 : cap; // unknown size (no Content-Length): reserve what is left

            // Reservations change only memory and are not saved here; CommitUpload saves,
            // ReleaseUpload does not.
            link.PendingFiles++;
            link.PendingBytes += reserved;
            // The reservation carries this service, so the caller must end it with exactly one
            // commit or release, or the slot and bytes stay taken.
            return new UploadReserveResult(UploadReserveStatus.Ok, null, new UploadReservation(this, linkId, reserved, cap, perFile, remaining));
        }
    }

    /// <summary>How many more uploads the link can still receive and how many bytes are left.</summary>
    public (int? FilesLeft, long? BytesLeft) GetUploadAllowanceLeft(PublicLink link)
    {
        lock (_gate)
        {
            // Pending reservations are not subtracted, so this can report more room than
            // TryReserveUpload will grant.
            int? filesLeft = link.MaxFiles.HasValue ? Math.Max(0, link.MaxFiles.Value - link.UploadedFiles) : null;
            long? bytesLeft = link.MaxTotalBytes.HasValue ? Math.Max(0, link.MaxTotalBytes.Value - link.UploadedBytes) : null;
            return (filesLeft, bytesLeft);
        }
    }

    /// <summary>Books a finished upload against the link: one access, the actual bytes, and the reservation freed.</summary>
    internal void CommitUpload(UploadReservation reservation, long actualBytes)
    {
        lock (_gate)
        {
            // If the link was deleted during the upload, nothing is booked.
            if (!_links.TryGetValue(reservation.LinkId, out var link)) return;
            // Clamped so a repeated release or commit cannot drive the pending counters negative.
            link.PendingFiles = Math.Max(0, link.PendingFiles - 1);
            link.PendingBytes = Math.Max(0, link.PendingBytes - reservation.ReservedBytes);
            link.UploadedFiles++;
            // Books the bytes actually received, not the reservation; a negative count is booked
            // as 0.
            link.UploadedBytes += Math.Max(0, actualBytes);
            // For upload links the access count mirrors the number of stored files.
            link.AccessCount = link.UploadedFiles;
            link.LastAccessAt = DateTime.UtcNow;
            SaveLinks();
        }
    }

    /// <summary>Frees an upload's reservation without booking a file (error, size cut-off, lost connection).</summary>
    internal void ReleaseUpload(UploadReservation reservation)
    {
        lock (_gate)
        {
            if (!_links.TryGetValue(reservation.LinkId, out var link)) return;
            link.PendingFiles = Math.Max(0, link.PendingFiles - 1);
            link.PendingBytes = Math.Max(0, link.PendingBytes - reservation.ReservedBytes);
        }
    }

    public bool DeleteLink(string linkId, string username)
    {
        var deleted = false;
        lock (_gate)
        {
            // Only the creator can delete through this overload.
            if (_links.TryGetValue(linkId, out var link) && link.CreatedBy == username)
            {
                deleted = _links.TryRemove(linkId, out _);
                if (deleted) SaveLinks();
            }
        }
        // Raised after leaving the lock, so a subscriber that calls back into this service does
        // not run while holding _gate.
        if (deleted) RaiseRemoved(linkId);
        return deleted;
    }

    public bool DeleteLink(string linkId)
    {
        var deleted = false;
        lock (_gate)
        {
            // No owner check: any caller can remove any link.
            if (_links.TryRemove(linkId, out _))
            {
                SaveLinks();
                deleted = true;
            }
        }
        if (deleted) RaiseRemoved(linkId);
        return deleted;
    }

    public List<PublicLink> GetAllLinks()
    {
        // Reads run without the lock; enumerating the concurrent dictionary does not throw while
        // other threads change it.
        return _links.Values.OrderByDescending(l => l.CreatedAt).ToList();
    }

    public List<PublicLink> GetUserLinks(string username)
    {
        return _links.Values.Where(l => l.CreatedBy == username).OrderByDescending(l => l.CreatedAt).ToList();
    }

    public List<PublicLink> GetLinksForFile(string filePath)
    {
        // Paths compare case-insensitively; only currently valid links are returned.
        return _links.Values.Where(l => l.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase) && l.IsValid()).OrderByDescending(l => l.CreatedAt).ToList();
    }

    public int CleanupExpiredLinks()
    {
        var removed = new List<string>();
        lock (_gate)
        {
            // Removes every link that is no longer valid, including exhausted ones, not only
            // expired ones.
            var expiredKeys = _links.Where(kvp => !kvp.Value.IsValid()).Select(kvp => kvp.Key).ToList();
            foreach (var key in expiredKeys)
            {
                if (_links.TryRemove(key, out _)) removed.Add(key);
            }
            if (removed.Count > 0) SaveLinks();
        }
        foreach (var id in removed) RaiseRemoved(id);
        return removed.Count;
    }

    public List<string> GetAllLinkIds()
    {
        return _links.Keys.ToList();
    }

    private void RaiseRemoved(string linkId)
    {
        var handler = LinkRemoved;
        if (handler == null) return;
        // Each subscriber is called on its own, so one throwing does not skip the rest.
        foreach (Action<string> d in handler.GetInvocationList())
        {
            try { d(linkId); } catch { /* one faulty subscriber must not break the others */ }
        }
    }

    private static string GenerateSecureToken()
    {
        // 32 bytes give 44 Base64 characters with one padding character. The 43 left after
        // stripping are cut to 32 URL-safe characters, 192 random bits.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "")
            .Substring(0, 32);
    }

    internal static string FormatBytes(long bytes)
    {
        // Example: 1536 gives "1.5 KB" and 500 gives "500 B". The invariant culture keeps "." as
        // separator, and PB is the largest unit.
        string[] u = ["B", "KB", "MB", "GB", "TB", "PB"];
        double d = bytes;
        int i = 0;
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        return d.ToString(i == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + u[i];
    }

    private void LoadLinks()
    {
        try
        {
            // Crash-stranded temp files of the atomic (write+move) save - they never become the data file
            // themselves, so they would accumulate in the storage forever. Cleaned up on the next start.
            var dir = Path.GetDirectoryName(_dataFile);
            // Matches the temp names SaveLinks creates, so only those are deleted.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                foreach (var stale in Directory.EnumerateFiles(dir, TempPrefix + "*" + TempSuffix))
                {
                    try { File.Delete(stale); } catch { /* next start */ }
                }
            }

            if (File.Exists(_dataFile))
            {
                var content = File.ReadAllText(_dataFile);
                using var document = JsonDocument.Parse(content);
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in document.RootElement.EnumerateArray())
                    {
                        try
                        {
                            var link = JsonSerializer.Deserialize<PublicLink>(item);
                            if (link != null && !string.IsNullOrEmpty(link.Id))
                            {
                                // Links written by older versions have no Kind - they automatically become download links.
                                link.Kind = (link.Kind ?? string.Empty).Trim().ToLowerInvariant();
                                if (link.Kind.Length == 0) link.Kind = "download";
                                _links[link.Id] = link;
                            }
                        }
                        catch (JsonException)
                        {
                            // Skip this single item only - so one defective entry does not wipe out all other links.
                        }
                    }
                }
            }
        }
        catch
        {
            // Corrupt or unreadable data file - start with an empty link set rather than failing to start the server,
            // but never write over the existing data file from this incomplete set.
            _loadFailed = true;
        }
    }

    /// <summary>
    /// Must be called while holding _gate. It writes every link, so its cost grows with the number
    /// of links.
    /// </summary>
    private void SaveLinks()
    {
        if (_loadFailed) return;
        try
        {
            var links = _links.Values.ToList();
            var json = JsonSerializer.Serialize(links, new JsonSerializerOptions { WriteIndented = true });

            // Atomic write: write to a unique temp file in the same directory, then move it over the data file -
            // so a crash mid-write never leaves a truncated data file behind (only the temp file).
            var dir = Path.GetDirectoryName(Path.GetFullPath(_dataFile));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp file lives in the same directory as the data file, so the move replaces it
            // in one step.
            var tempFile = Path.Combine(dir ?? ".", TempPrefix + Guid.NewGuid().ToString("N") + TempSuffix);
            try
            {
                // UTF-8 without a byte order mark.
                File.WriteAllText(tempFile, json, new System.Text.UTF8Encoding(false));
                File.Move(tempFile, _dataFile, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file no longer exists; this only removes
                // leftovers of a failed write or move.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { /* best effort */ }
            }
        }
        catch
        {
            // Cannot save links - operations continue on the in-memory copy.
        }
    }
}

/// <summary>
/// Salted password hashing for public links. New passwords are stored as
/// `pbkdf2$&lt;iterations&gt;$&lt;base64 salt&gt;$&lt;base64 hash&gt;` (SHA-256, 150,000 iterations). The
/// old formats of existing links keep verifying and are upgraded to the new format on the next correct entry.
/// </summary>
internal static class PasswordHashing
{
    private const string Prefix = "pbkdf2$";
    private const int Iterations = 150000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public enum LegacyFormat
    {
        /// <summary>Base64 of SHA-256(UTF-8 password) - what earlier CLIs and servers stored.</summary>
        Sha256Base64,

        /// <summary>Old links that still hold the password in clear text.</summary>
        PlainText
    }

    public static string Hash(string password)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, HashBytes);
        // Example shape: "pbkdf2$150000$<salt>$<hash>"; Verify reads the iteration count back from
        // the string.
        return $"{Prefix}{Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Checks 'password' against the stored value, which may be a PBKDF2 string or one of the legacy formats.
    /// needsUpgrade = true if the stored value is recognized but not in the current format - then the caller
    /// should re-hash with Hash and save.
    /// </summary>
    public static bool Verify(string password, string stored, LegacyFormat legacy, out bool needsUpgrade)
    {
        needsUpgrade = false;
        if (stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // pbkdf2$<iterations>$<salt>$<hash>
            var parts = stored.Split('$');
            // Stored iteration counts outside 1,000 to 5,000,000 are refused, which bounds the
            // work one check can cost.
            if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations) ||
                iterations < 1000 || iterations > 5000000)
                return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false; // corrupt stored value
            }
            if (salt.Length == 0 || expected.Length == 0)
                return false;
            var actual = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                password, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, expected.Length);
            var ok = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
            // Only weaker hashes are upgraded; a count above the current one is kept.
            needsUpgrade = ok && iterations < Iterations;
            return ok;
        }

        // Any value without the PBKDF2 prefix is treated as the legacy format the caller names.
        var providedSha = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password));
        bool legacyOk;
        if (legacy == LegacyFormat.Sha256Base64)
        {
            byte[] storedSha;
            try
            {
                storedSha = Convert.FromBase64String(stored);
            }
            catch (FormatException)
            {
                return false;
            }
            // FixedTimeEquals returns false when lengths differ, so a short decoded value simply
            // fails.
            legacyOk = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(providedSha, storedSha);
        }
        else
        {
            // Both sides are hashed first, so the comparison always runs over 32 bytes whatever
            // the password lengths.
            legacyOk = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                providedSha,
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(stored)));
        }
        // Every legacy match must be rewritten in the current format.
        needsUpgrade = legacyOk;
        return legacyOk;
    }
}

/// <summary>
/// Short-lived, path-bound sessions for public link UIs (unlocked page, photo/audio viewer, upload form). A valid
/// session token is like a temporary cookie for the link path - it lets a user through even if the link has no built-in
/// password (or has just been unlocked/confirmed). Tokens live in memory only and die with the server process.
/// </summary>
internal sealed class PublicLinkSessions
{
    public const string PurposeUpload = "upload";
    public const string PurposeView = "view";

    private const int MaxTickets = 20000;

    private readonly ConcurrentDictionary<string, (string LinkId, string Purpose, DateTime ExpiresAt)> _tickets = new(StringComparer.Ordinal);

    public string Issue(string linkId, string purpose, TimeSpan lifetime)
    {
        // Pruning runs only when the map is full; expired tickets otherwise go only when checked
        // or revoked.
        if (_tickets.Count >= MaxTickets)
            Prune(force: true);
        // 24 bytes give 32 Base64 characters with no padding.
        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _tickets[token] = (linkId, purpose, DateTime.UtcNow.Add(lifetime));
        return token;
    }

    public bool IsValid(string token, string linkId, string purpose)
    {
        // Longer tokens are refused before the lookup; issued tokens are 32 characters.
        if (string.IsNullOrEmpty(token) || token.Length > 64)
            return false;
        if (!_tickets.TryGetValue(token, out var ticket))
            return false;
        if (ticket.ExpiresAt < DateTime.UtcNow)
        {
            _tickets.TryRemove(token, out _);
            return false;
        }
        // A token only works for the link and purpose it was issued for.
        return string.Equals(ticket.LinkId, linkId, StringComparison.Ordinal)
            && string.Equals(ticket.Purpose, purpose, StringComparison.Ordinal);
    }

    public void RevokeLink(string linkId)
    {
        // Removing entries while enumerating is allowed on a concurrent dictionary.
        foreach (var kvp in _tickets)
        {
            if (string.Equals(kvp.Value.LinkId, linkId, StringComparison.Ordinal))
                _tickets.TryRemove(kvp.Key, out _);
        }
    }

    private void Prune(bool force)
    {
        var now = DateTime.UtcNow;
        foreach (var kvp in _tickets)
        {
            if (kvp.Value.ExpiresAt < now)
                _tickets.TryRemove(kvp.Key, out _);
        }
        if (!force || _tickets.Count < MaxTickets)
            return;
        // Still over the cap after pruning expired tickets: drop the oldest-expiring until well under the cap.
        var oldest = _tickets.OrderBy(p => p.Value.ExpiresAt).Take(_tickets.Count - MaxTickets + 1000).ToList();
        foreach (var kvp in oldest)
            _tickets.TryRemove(kvp.Key, out _);
    }
}
