/*
 * Serves the self-service HTTP endpoints for scoped S3 access keys: gateway status, listing,
 * creating and revoking. Each handler first resolves the caller through RealUser, and every
 * rejection goes through FailAsync as a JSON error with a status code. Key storage and minting are
 * delegated to S3KeyService. Creation checks every requested bucket mapping (name, permission,
 * encryption, folder existence) before a key is minted, so one bad bucket rejects the whole
 * request. After a successful create or revoke, Publish sends a best-effort event.
 */
using System.Net;
using System.Text.Json;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;
using FileServerLib.Services.S3;
using static FileServerLib.Http.HttpExtensions;

namespace FileServerLib.Handlers;

/// <summary>
/// Self-service API that lets a signed-in user mint, list and revoke scoped
/// S3 access keys (see <see cref="S3KeyService"/>), turning the folders they may use into S3 buckets.
/// </summary>
public sealed class S3KeyHandlers
{
    private readonly FileServerConfig _config;
    private readonly S3KeyService _keys;
    private readonly UserManager _users;
    private readonly FileSystemService _files;
    private readonly ServerEventHub _events;

    public S3KeyHandlers(FileServerConfig config, S3KeyService keys, UserManager users, FileSystemService files, ServerEventHub events)
    {
        _config = config;
        _keys = keys;
        _users = users;
        _files = files;
        _events = events;
    }

    // ================================================================== Status / capabilities
    public async Task HandleStatusAsync(HttpListenerContext context, User? currentUser)
    {
        // Anonymous callers also get a status reply; with no user, signedIn is false and
        // defaultPath falls back to "/". When the gateway is unavailable, the switched-off message
        // wins over the missing-auth message because it is tested first.
        var user = RealUser(currentUser);
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            available = GatewayAvailable,
            reason = GatewayAvailable
                ? null
                : (!_config.S3GatewayEnabled ? "The S3 gateway is switched off on this server." : "S3 needs sign-in to be enabled on this server."),
            signedIn = user != null,
            isAdmin = user is { } adm && adm.HasPermission(FilePermission.Admin),
            endpoint = Endpoint(context.Request),
            region = _config.S3Region,
            addressing = "path-style",
            maxKeysPerUser = 20,
            maxObjectBytes = _config.S3MaxObjectBytes,
            defaultBucket = "files",
            defaultPath = string.IsNullOrEmpty(user?.RootPath) ? "/" : user!.RootPath,
            requiresTwoFactor = _config.Require2FA && user != null && !user.TwoFactorEnabled,
        }));
    }

    // ================================================================== Self-service: list / create / revoke
    public async Task HandleListAsync(HttpListenerContext context, User? currentUser)
    {
        var user = RealUser(currentUser);
        if (user == null)
        {
            await FailAsync(context, 403, "Sign in with a user account to manage S3 access keys.");
            return;
        }
        // ?all=true lets an administrator look at every account's keys (read-only listing); ownership is still enforced on write.
        var allKeys = user.HasPermission(FilePermission.Admin)
                      && string.Equals(context.Request.QueryString["all"], "true", StringComparison.OrdinalIgnoreCase);
        // When the admin all-accounts view applies, null is passed as the owner filter; otherwise
        // the caller's username restricts the list.
        var items = _keys.List(allKeys ? null : user.Username);
        // The listing carries key metadata for an account, so responses are marked not to be
        // cached.
        context.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            available = GatewayAvailable,
            endpoint = Endpoint(context.Request),
            region = _config.S3Region,
            keys = items,
        }));
    }

    public async Task HandleCreateAsync(HttpListenerContext context, User? currentUser)
    {
        var user = RealUser(currentUser);
        if (user == null)
        {
            await FailAsync(context, 403, "Sign in with a user account to manage S3 access keys.");
            return;
        }
        // Checks run in this order: no account gives 403, then a disabled gateway gives 409, then
        // missing required 2FA gives 403.
        if (!GatewayAvailable)
        {
            await FailAsync(context, 409, "The S3 gateway is not enabled on this server.");
            return;
        }
        // A long-lived secret is only minted for accounts with 2FA enabled when the server mandates it.
        if (_config.Require2FA && !user.TwoFactorEnabled)
        {
            await FailAsync(context, 403, "Set up two-factor authentication before creating S3 access keys.");
            return;
        }

        CreateKeyRequest? body;
        try { body = await HttpHelpers.ReadJsonAsync<CreateKeyRequest>(context.Request); }
        catch (JsonException) { await FailAsync(context, 400, "Invalid JSON"); return; }
        // An empty body deserialises to null and is treated as a default request: no label, no
        // buckets, writable, and no expiry value.
        body ??= new CreateKeyRequest();

        // Without buckets in the request, a single "files" bucket is mapped to the user's root
        // path. For example, RootPath "/team" gives files -> /team, and an empty RootPath gives
        // files -> /.
        var rawBuckets = body.Buckets is { Count: > 0 } ? body.Buckets : [new BucketRequest { Name = "files", Path = string.IsNullOrEmpty(user.RootPath) ? "/" : user.RootPath }];
        var mappings = new List<S3BucketMapping>();
        foreach (var raw in rawBuckets)
        {
            // A missing name becomes an empty string, which fails the bucket-name check below.
            var name = (raw.Name ?? string.Empty).Trim();
            if (!S3KeyService.IsValidBucketName(name))
            {
                await FailAsync(context, 400, $"\"{Truncate(name)}\" is not a valid bucket name: use 3-63 lowercase letters, digits, '-' or '.', starting and ending with a letter or digit (\"s3\" is reserved).");
                return;
            }

            // A blank path means the root. The value returned by Require replaces the path, so the
            // later checks and the stored mapping use what it yields.
            var path = RequestAccess.Require(string.IsNullOrWhiteSpace(raw.Path) ? "/" : raw.Path!, FilePermission.View);
            // Writable buckets need upload rights on the folder; a read-only key only needs view rights.
            if (!body.ReadOnly)
                path = RequestAccess.Require(path, FilePermission.Upload);
            // Rejects both a folder inside an encrypted folder and one with an encrypted ancestor.
            // If EncryptedFolders is null, only the first check runs.
            if (_files.IsInsideEncryptedFolder(path) || _files.EncryptedFolders?.FindEncryptedAncestor(path) != null)
            {
                await FailAsync(context, 403, "An encrypted folder cannot be used as an S3 bucket.");
                return;
            }
            string fullPath;
            // Resolving to a physical path can throw UnauthorizedAccessException, which is
            // reported as 403 rather than an error.
            try { fullPath = _files.GetFullPath(path); }
            catch (UnauthorizedAccessException) { await FailAsync(context, 403, "Access denied"); return; }
            if (!Directory.Exists(fullPath))
            {
                await FailAsync(context, 400, $"The folder \"{Truncate(path)}\" does not exist. Create it first.");
                return;
            }
            // The mapping stores the request-level path, not the resolved physical path.
            mappings.Add(new S3BucketMapping { Name = name, Path = path });
        }

        S3KeyRecord record;
        string secret;
        // ArgumentException from the service maps to 400, and InvalidOperationException maps to
        // 409; either way the service message is passed straight to the client.
        try { (record, secret) = _keys.Create(user, body.Label ?? string.Empty, mappings, body.ReadOnly, body.ExpiresInDays); }
        catch (ArgumentException ex) { await FailAsync(context, 400, ex.Message); return; }
        catch (InvalidOperationException ex) { await FailAsync(context, 409, ex.Message); return; }

        // The event is raised only after the key exists, and a publishing failure cannot change
        // the response.
        Publish("s3.key_created", user.Username, record.Id, "S3 access key created" + (record.ReadOnly ? " (read-only)" : ""));
        // This response contains the secret, so it must not be cached.
        context.Response.Headers["Cache-Control"] = "no-store";
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
        {
            id = record.Id,
            /* Shown exactly once: the server never persists the secret, so it cannot be retrieved afterwards. */
            secret,
            label = record.Label,
            buckets = record.Buckets,
            readOnly = record.ReadOnly,
            createdUtc = record.CreatedUtc,
            expiresUtc = record.ExpiresUtc,
            endpoint = Endpoint(context.Request),
            region = _config.S3Region,
        }, "Access key created. The secret is shown only now."));
    }

    public async Task HandleRevokeAsync(HttpListenerContext context, User? currentUser)
    {
        var user = RealUser(currentUser);
        if (user == null)
        {
            await FailAsync(context, 403, "Sign in with a user account to manage S3 access keys.");
            return;
        }
        RevokeKeyRequest? body;
        try { body = await HttpHelpers.ReadJsonAsync<RevokeKeyRequest>(context.Request); }
        catch (JsonException) { await FailAsync(context, 400, "Invalid JSON"); return; }
        // A missing body, missing id or whitespace-only id all end in the same 400 reply.
        var id = body?.Id?.Trim();
        if (string.IsNullOrEmpty(id)) { await FailAsync(context, 400, "Missing key id"); return; }

        // The record is fetched before revoking so its owner is still available for the event text
        // afterwards. An unknown id and a refused revoke both return 404, so a non-admin cannot
        // tell another account's key from a missing one.
        var record = _keys.Find(id);
        // Administrators may revoke any account's key; everyone else can only revoke their own.
        if (record == null || !_keys.Revoke(id, user.Username, user.HasPermission(FilePermission.Admin)))
        {
            await FailAsync(context, 404, "Access key not found");
            return;
        }
        // The event detail says whether the caller revoked their own key or an administrator
        // revoked another account's key, using an ordinal owner comparison.
        Publish("s3.key_revoked", user.Username, id,
            string.Equals(record.Owner, user.Username, StringComparison.Ordinal)
                ? "S3 access key revoked"
                : "S3 access key of another account revoked by an administrator");
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Access key revoked"));
    }

    // ================================================================== Helpers
    private static async Task FailAsync(HttpListenerContext context, int status, string message)
    {
        // The status code is set before the body is sent.
        context.Response.StatusCode = status;
        await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Error(message));
    }

    /// <summary>The real account behind the request, or null for anonymous/guest contexts.</summary>
    private User? RealUser(User? currentUser)
    {
        // The "anonymous" name is matched case-insensitively. Any other user is looked up again in
        // UserManager, so the returned object comes from that store and may be null if the account
        // is not found there.
        if (currentUser == null || string.Equals(currentUser.Username, "anonymous", StringComparison.OrdinalIgnoreCase))
            return null;
        return _users.GetUser(currentUser.Username);
    }

    /// <summary>
    /// A trailing slash on the base URL is trimmed before "/s3" is appended, so the result never
    /// contains a double slash.
    /// </summary>
    private string Endpoint(HttpListenerRequest request) => HttpHelpers.GetBaseUrl(request).TrimEnd('/') + "/s3";

    /// <summary>Bucket access needs the gateway switched on and multi-user auth enabled (keys are owned by accounts).</summary>
    private bool GatewayAvailable => _config.S3GatewayEnabled && _config.EnableAuth;

    /// <summary>
    /// Client-supplied names and paths are cut to 80 characters before being echoed in error
    /// messages.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 80 ? value : value[..80];

    private void Publish(string type, string actor, string subject, string detail)
    {
        // A null event hub is skipped, and any exception from publishing is swallowed.
        try { _events?.Publish(type, actor, subject, detail); } catch { /* notifications are best-effort */ }
    }

    public sealed class BucketRequest
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
    }

    /// <summary>
    /// JSON request body for key creation. ExpiresInDays stays null when omitted and is passed to
    /// the service unchanged.
    /// </summary>
    public sealed class CreateKeyRequest
    {
        public string? Label { get; set; }
        public List<BucketRequest>? Buckets { get; set; }
        public bool ReadOnly { get; set; }
        public int? ExpiresInDays { get; set; }
    }

    public sealed class RevokeKeyRequest
    {
        public string? Id { get; set; }
    }
}
