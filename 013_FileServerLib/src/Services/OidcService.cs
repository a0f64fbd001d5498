/*
 * Runs OpenID Connect sign-in for the file server. Admin settings and identity links are kept in
 * two JSON files under .fsdata. A login starts in BeginLoginAsync, which stores a pending entry
 * under a random state and returns the provider's authorization address plus a binding cookie.
 * CompleteLoginAsync then consumes that entry, exchanges the code, verifies the ID token against
 * cached discovery metadata and keys, and finds, links or creates the local account before
 * UserManager.SignInVerified issues the session. Settings and links change under _lock, with
 * _accountLock nested inside it. Discovery and key downloads share the single-slot _metadataGate.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services
{
    /// <summary>
    /// OpenID Connect single sign-on. The role model is unchanged: every path
    /// ends in the same <see cref="UserManager.SignInVerified"/>, so the
    /// account's permissions, kind and active flag decide what it can do.
    ///
    /// Security decisions, in one place:
    ///
    ///   * The provider is never guessed. The issuer is entered by an admin and
    ///     <c>/.well-known/openid-configuration</c> must echo exactly that
    ///     issuer before any endpoint from it is used.
    ///   * Every endpoint named by the provider is checked with
    ///     <see cref="GuardedNetwork.ValidateHttpUrl"/>, with the same
    ///     private-network override as webhooks.
    ///   * Login uses the authorization-code flow with PKCE S256 and a nonce.
    ///     The ID token is verified against the provider's published keys:
    ///     RS256 and ES256 only, signature, then the claims
    ///     (<see cref="OidcJwt"/>).
    ///   * The session is issued only after all of that, and it goes through
    ///     <c>SignInVerified</c>, so a disabled account cannot be walked
    ///     around here.
    ///   * Identity is the pair (issuer, subject), never the e-mail address.
    ///     <see cref="OidcLink"/> is authoritative; logging in as one link
    ///     cannot become another, across restarts.
    ///   * Automatic account creation is OFF by default and gated by verified
    ///     e-mail, a domain allow-list and explicit claim mappings. Admins are
    ///     never assigned, and nobody here ever sets a password.
    ///
    /// Restart safety: pending logins live in memory only, and a pending login
    /// never survives a restart (<c>state_unknown</c>). Persisted state is
    /// <c>oidc.json</c> (settings, secret protected by <see cref="OpsSecretBox"/>) and
    /// <c>oidc-links.json</c> (the links). The client secret is never logged
    /// and never leaves the server.
    /// </summary>
    public sealed class OidcService : IExternalIdentityPolicy, IDisposable
    {
        /// <summary>A login that was started but not finished expires after this.</summary>
        public static readonly TimeSpan StateLifetime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long a downloaded discovery document and key set are trusted.
        /// Key sets are refreshed on demand as well; a new signing key forces a
        /// refresh even inside this window.
        /// </summary>
        public static readonly TimeSpan MetadataLifetime = TimeSpan.FromHours(1);

        /// <summary>
        /// Cap on logins that were started but not yet completed. BeginLoginAsync refuses with
        /// oidc_busy at this count. Before that check it sweeps expired entries, but only once more
        /// than 200 are held.
        /// </summary>
        private const int MaxPendingLogins = 10_000;

        /// <summary>What an admin gets back instead of the client secret.</summary>
        public const string MaskedSecret = "********";
        /// <summary>
        /// Purpose label for the client secret. The same value is passed to Protect in Update and
        /// to Unprotect in RefreshSecretState and ExchangeCodeAsync, so every call site uses this
        /// one label.
        /// </summary>
        private const string SecretPurpose = "oidc:client-secret";

        /// <summary>No endpoint of the provider returns more than this.</summary>
        private const int MaxMetadataBytes = 256 * 1024;

        /// <summary>
        /// Upper bound on stored links. AddLinkManually throws when the list has reached it, and
        /// ResolveAccount fails with too_many_links before trying to provision.
        /// </summary>
        private const int MaxLinks = 100_000;

        /// <summary>
        /// Dependencies and file paths are assigned once in the constructor and never reassigned
        /// afterwards.
        /// </summary>
        private readonly FileServerConfig _config;
        private readonly UserManager _users;
        private readonly GroupService _groups;
        private readonly ServerEventHub _events;
        private readonly OpsSecretBox _box;
        private readonly OidcHttp _http;
        private readonly string _settingsPath;
        private readonly string _linksPath;
        /// <summary>
        /// Grace period for cached metadata when a refresh of discovery or keys fails with an
        /// OidcException. In that case the cached copy is still returned if it was fetched within
        /// this window. Example: keys fetched three hours ago are past MetadataLifetime, yet a
        /// failed refresh still hands them back. At twenty-five hours the failure reaches the
        /// caller instead.
        /// </summary>
        private static readonly System.TimeSpan MaxStaleMetadata = System.TimeSpan.FromHours(24);
        /// <summary>
        /// Guards writes to _settings and the _links list and file. Readers of _settings take a
        /// local copy without locking, because the field is only ever replaced with a whole new
        /// object, never changed in place.
        /// </summary>
        private readonly object _lock = new();
        // Several endpoints rewrite the same account in one step
        // (get-modify-replace), so two running at once would drop each other's
        // change. This lock is taken after _lock everywhere.
        private readonly object _accountLock = new();
        /// <summary>
        /// Pending logins keyed by the state value. The ordinal comparer makes the lookup exact and
        /// case-sensitive.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingLogin> _pending =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Single-slot gate that serialises discovery and key downloads. Concurrent logins that
        /// find a cold or stale cache therefore trigger one fetch instead of one each.
        /// </summary>
        private readonly SemaphoreSlim _metadataGate = new(1, 1);
        /// <summary>
        /// Shared options for both persisted files: names are written in camel case and read
        /// case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Replaced as a whole object by LoadSettings and Update. It is volatile so that lock-free
        /// readers such as IsReady and BlocksPasswordLogin see the latest reference.
        /// </summary>
        private volatile OidcSettings _settings = new();
        /// <summary>
        /// False when a stored protected secret cannot be unprotected, which makes IsReady report
        /// not ready. RefreshSecretState recomputes it after every load and every save.
        /// </summary>
        private volatile bool _secretUsable = true;
        /// <summary>
        /// Set when oidc.json fails to read and never cleared in this class. While set, Update
        /// throws, and IsReady and BlocksPasswordLogin both treat single sign-on as off.
        /// </summary>
        private bool _settingsUnreadable;
        /// <summary>
        /// Set when oidc-links.json fails to read. Every link-changing path then refuses or returns
        /// early, and ResolveAccount fails with links_unreadable.
        /// </summary>
        private bool _linksUnreadable;

        /// <summary>
        /// All links, guarded by _lock. Each lookup is a linear scan, and the list is bounded by
        /// MaxLinks.
        /// </summary>
        private List<OidcLink> _links = new();
        /// <summary>
        /// Discovery cache. It is read without a lock on the fast path and rewritten only while
        /// _metadataGate is held. Update sets it to null, together with _keys, so the next login
        /// fetches fresh metadata for the saved issuer.
        /// </summary>
        private Discovery _discovery;
        private DateTime _discoveryAtUtc;
        private string _discoveryIssuer;
        private List<OidcSigningKey> _keys;
        private DateTime _keysAtUtc;
        /// <summary>
        /// Time of the last key download attempt. Together with UnknownKeyRefreshInterval it limits
        /// how often an unknown kid can cause a download.
        /// </summary>
        private DateTime _lastKeyDownloadUtc;
        /// <summary>
        /// JWKS address the cached keys came from. A cached set is reused only when discovery still
        /// names this same address.
        /// </summary>
        private string _keysUri;

        /// <summary>How often keys are re-downloaded for an unknown kid, at most once per window.</summary>
        public TimeSpan UnknownKeyRefreshInterval { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>Applies a quota to an account this service provisioned.</summary>
        public Action<User, long> ApplyQuota { get; set; }
        /// <summary>Creates a provisioning root folder on demand.</summary>
        public Action<string> EnsureFolder { get; set; }

        /// <summary>
        /// Raised with messages prefixed [OIDC]. The messages sent here carry exception type names
        /// or error categories, not the secret or token contents.
        /// </summary>
        public event Action<string> LogMessage;

        public OidcService(FileServerConfig config, UserManager users, GroupService groups,
                           ServerEventHub events)
        {
            _config = config;
            _users = users;
            _groups = groups;
            _events = events;
            // The data directory is created up front so the secret box and both JSON files have
            // somewhere to live before the first load.
            var dir = Path.Combine(config.RootDirectory, ".fsdata");
            Directory.CreateDirectory(dir);
            _settingsPath = Path.Combine(dir, "oidc.json");
            _linksPath = Path.Combine(dir, "oidc-links.json");
            _box = new OpsSecretBox(dir);
            // The HTTP client re-reads the private-network override through a delegate on each
            // use, so a change to the server config applies without rebuilding this service.
            _http = new OidcHttp(() => _config.WebhookAllowPrivateNetworks);
            // Settings load before links. LoadSettings also computes _secretUsable, so readiness
            // is correct as soon as construction ends.
            LoadSettings();
            LoadLinks();
        }

        private void Log(string message) => LogMessage?.Invoke("[OIDC] " + message);

        /// <summary>
        /// Same override as webhooks. When true, the issuer and provider endpoints may point at
        /// private networks and may use plain http.
        /// </summary>
        private bool AllowPrivate => _config.WebhookAllowPrivateNetworks;

        // -- settings ----------------------------------------------------

        private void LoadSettings()
        {
            try
            {
                // A null result keeps the default settings the field was created with.
                var loaded = AtomicFile.ReadJson<OidcSettings>(_settingsPath, Json);
                if (loaded != null)
                {
                    // List properties absent from the JSON deserialise as null. Replacing them
                    // here keeps later ToList, Contains and foreach calls on these lists from
                    // throwing.
                    loaded.Scopes ??= new List<string>();
                    loaded.AllowedEmailDomains ??= new List<string>();
                    loaded.ClaimMappings ??= new List<OidcClaimMapping>();
                    _settings = loaded;
                }
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _settingsUnreadable = true;
                Log("oidc.json is unreadable (" + e.GetType().Name
                    + "); single sign-on is off until it is repaired.");
            }
            // Runs whether loading succeeded or failed, so _secretUsable always matches whatever
            // _settings holds now.
            RefreshSecretState();
        }

        /// <summary>
        /// Whether the stored client secret can be read again. Refusing to
        /// start sign-in without it fails visibly at configuration time
        /// instead of as a cryptic token error at login time.
        /// </summary>
        private void RefreshSecretState()
        {
            // An empty protected value means no secret at all (a public client), which counts as
            // usable. Otherwise the secret is usable only if unprotecting it returns a value.
            var protectedSecret = _settings.ClientSecretProtected;
            _secretUsable = string.IsNullOrEmpty(protectedSecret)
                ? true
                : _box.Unprotect(protectedSecret, SecretPurpose) != null;
        }

        /// <summary>
        /// Returns a copy so callers cannot mutate the live object shared with lock-free readers.
        /// </summary>
        public OidcSettings GetSettings() => _settings.Clone();

        public bool IsReady
        {
            get
            {
                // One local copy, so every check below reads the same settings object even if
                // Update replaces the field in the middle.
                var s = _settings;
                return s.Enabled && !_settingsUnreadable && _secretUsable &&
                       s.Issuer.Length > 0 && s.ClientId.Length > 0 && s.RedirectUri.Length > 0;
            }
        }

        public string ButtonLabel => _settings.ButtonLabel;
        public string RedirectUri
        {
            get
            {
                var s = _settings;
                // An empty redirect address is reported as null instead of an empty string.
                return s.RedirectUri.Length > 0 ? s.RedirectUri : null;
            }
        }

        /// <summary>
        /// Path prefix the callback cookie is scoped to. Best-effort: the
        /// redirect URI always names /auth/oidc/callback, so the prefix is
        /// the part before it. State and nonce are still in the URL, which is
        /// what is actually checked.
        /// </summary>
        public string CookiePath
        {
            get
            {
                // Example: a redirect path of /app/auth/oidc/callback gives /app/auth/oidc. A path
                // whose only slash is the leading one, or an address that does not parse, falls
                // back to /auth/oidc.
                if (Uri.TryCreate(_settings.RedirectUri, UriKind.Absolute, out var uri))
                {
                    var path = uri.AbsolutePath;
                    var slash = path.LastIndexOf('/');
                    if (slash > 0) return path.Substring(0, slash);
                }
                return "/auth/oidc";
            }
        }

        /// <summary>
        /// Admin-facing snapshot. The secret appears only as MaskedSecret or as empty, and the
        /// lists are copied, so the view stays independent of the live settings.
        /// </summary>
        public OidcSettingsView GetView()
        {
            var s = _settings;
            return new OidcSettingsView
            {
                Enabled = s.Enabled,
                Ready = IsReady,
                Issuer = s.Issuer,
                ClientId = s.ClientId,
                ClientSecretSet = !string.IsNullOrEmpty(s.ClientSecretProtected),
                ClientSecretMasked = string.IsNullOrEmpty(s.ClientSecretProtected)
                    ? string.Empty : MaskedSecret,
                Scopes = s.Scopes.ToList(),
                RedirectUri = s.RedirectUri,
                ButtonLabel = s.ButtonLabel,
                AllowedEmailDomains = s.AllowedEmailDomains.ToList(),
                RequireVerifiedEmail = s.RequireVerifiedEmail,
                AllowEmailLinking = s.AllowEmailLinking,
                DisablePasswordLogin = s.DisablePasswordLogin,
                AutoProvision = s.AutoProvision,
                ProvisionPermissions = (int)s.ProvisionPermissions,
                ProvisionRootPath = s.ProvisionRootPath,
                ProvisionQuotaBytes = s.ProvisionQuotaBytes,
                ClaimMappings = s.ClaimMappings.Select(m => new OidcClaimMappingDto
                {
                    Claim = m.Claim,
                    Value = m.Value,
                    Permissions = m.Permissions.HasValue ? (int)m.Permissions.Value : null,
                    RootPath = m.RootPath,
                    Group = m.Group
                }).ToList(),
                PrivateNetworksAllowed = AllowPrivate,
                UpdatedUtc = s.UpdatedUtc,
                UpdatedBy = s.UpdatedBy
            };
        }

        /// <summary>
        /// Null or value-less fields in the update keep their current setting, while an empty
        /// issuer or redirect address clears it. All work happens on a clone under _lock. The clone
        /// is written to disk before it replaces _settings.
        /// </summary>
        public OidcSettingsView Update(OidcSettingsUpdate update, string actor)
        {
            lock (_lock)
            {
                // A settings file that failed to read leaves defaults in
                // memory, so saving here would replace every secret and mapping with them.
                if (_settingsUnreadable)
                    throw new InvalidOperationException(
                        "The single sign-on settings file is unreadable; refusing to change it");

                var s = _settings.Clone();
                // Set only when a non-empty issuer differs from the current one. Clearing the
                // issuer leaves pending logins in place.
                var providerChanged = false;

                // Everything is validated before anything is committed, so a
                // rejected save leaves the stored configuration untouched.
                if (update.Issuer != null)
                {
                    var issuer = update.Issuer.Trim();
                    if (issuer.Length == 0)
                    {
                        s.Issuer = string.Empty;
                    }
                    else
                    {
                        ValidateIssuer(issuer);
                        // Ordinal comparison, so a trailing slash or a change of case counts as a
                        // different provider. This matches the exact issuer echo that discovery
                        // demands.
                        providerChanged = !string.Equals(issuer, s.Issuer, StringComparison.Ordinal);
                        s.Issuer = issuer;
                    }
                }
                if (update.ClientId != null)
                {
                    var clientId = update.ClientId.Trim();
                    // Ids over 256 characters, or with whitespace or control characters, are
                    // refused. An empty id passes here and is refused below only when sign-on is
                    // enabled.
                    if (clientId.Length > 256 || clientId.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
                        throw new ArgumentException("The client id is not valid");
                    s.ClientId = clientId;
                }

                // Clearing wins over a new secret sent in the same request.
                if (update.ClearClientSecret == true)
                {
                    s.ClientSecretProtected = null;
                }
                else if (!string.IsNullOrEmpty(update.ClientSecret) && update.ClientSecret != MaskedSecret)
                {
                    // Sending MaskedSecret back unchanged, as the admin view hands it out, keeps
                    // the stored secret, and so does an empty value. A new secret is limited to
                    // 1024 characters without control characters.
                    if (update.ClientSecret.Length > 1024 ||
                        update.ClientSecret.Any(char.IsControl))
                        throw new ArgumentException("The client secret is not valid");
                    s.ClientSecretProtected = _box.Protect(update.ClientSecret, SecretPurpose);
                }

                // ValidateScopes always puts openid first, so even an empty list yields just
                // openid.
                if (update.Scopes != null) s.Scopes = ValidateScopes(update.Scopes);

                if (update.RedirectUri != null)
                    s.RedirectUri = update.RedirectUri.Trim().Length == 0
                        ? string.Empty : ValidateRedirectUri(update.RedirectUri.Trim());

                if (update.ButtonLabel != null)
                {
                    // Control characters are stripped before the 40-character limit is measured.
                    // An empty result falls back to SSO.
                    var label = new string(update.ButtonLabel.Where(c => !char.IsControl(c)).ToArray()).Trim();
                    if (label.Length > 40) throw new ArgumentException("The button text can have at most 40 characters");
                    s.ButtonLabel = label.Length == 0 ? "SSO" : label;
                }

                if (update.AllowedEmailDomains != null)
                    s.AllowedEmailDomains = ValidateDomains(update.AllowedEmailDomains);
                if (update.RequireVerifiedEmail.HasValue) s.RequireVerifiedEmail = update.RequireVerifiedEmail.Value;
                if (update.AllowEmailLinking.HasValue) s.AllowEmailLinking = update.AllowEmailLinking.Value;
                if (update.DisablePasswordLogin.HasValue) s.DisablePasswordLogin = update.DisablePasswordLogin.Value;
                if (update.AutoProvision.HasValue) s.AutoProvision = update.AutoProvision.Value;
                if (update.ProvisionPermissions.HasValue)
                    s.ProvisionPermissions = InviteService.ValidateTemplate((FilePermission)update.ProvisionPermissions.Value);
                if (update.ProvisionRootPath != null)
                    s.ProvisionRootPath = InviteService.NormalizeRootTemplate(update.ProvisionRootPath);
                if (update.ProvisionQuotaBytes.HasValue)
                {
                    // Zero is accepted; Provision applies a quota only when the value is above
                    // zero.
                    if (update.ProvisionQuotaBytes.Value < 0) throw new ArgumentException("The quota cannot be negative");
                    s.ProvisionQuotaBytes = update.ProvisionQuotaBytes.Value;
                }
                if (update.ClaimMappings != null) s.ClaimMappings = ValidateMappings(update.ClaimMappings);
                if (update.Enabled.HasValue) s.Enabled = update.Enabled.Value;

                // Checked on the merged result, so the required fields may come from this request
                // or from earlier saves.
                if (s.Enabled)
                {
                    if (s.Issuer.Length == 0) throw new ArgumentException("Enter the issuer address before turning single sign-on on");
                    if (s.ClientId.Length == 0) throw new ArgumentException("Enter the client id before turning single sign-on on");
                    if (s.RedirectUri.Length == 0) throw new ArgumentException("Enter the redirect address before turning single sign-on on");
                }

                s.UpdatedUtc = DateTime.UtcNow;
                s.UpdatedBy = actor;
                // Disk first. If the write throws, _settings is never replaced and nothing in
                // memory has changed when the lock is released.
                AtomicFile.WriteJson(_settingsPath, s, Json);
                _settings = s;
                // Recomputed after the swap because the secret may have been set, replaced or
                // cleared.
                RefreshSecretState();
                // Cached metadata is dropped on every save, not only on an issuer change, so the
                // next login fetches discovery and keys for the saved settings.
                _discovery = null;
                _keys = null;
                // Logins started against the previous issuer can no longer complete; their
                // callback finds no state and reports state_unknown.
                if (providerChanged) _pending.Clear();
            }
            // Published after the lock is released.
            _users.PublishIdentityEvent("auth.oidc_configured", actor, null,
                _settings.Enabled ? "Single sign-on settings saved (enabled)" : "Single sign-on settings saved (disabled)");
            return GetView();
        }

        private void ValidateIssuer(string issuer)
        {
            // Query and fragment are refused because the discovery address is built by appending a
            // path to the issuer.
            if (issuer.Length > 512 || issuer.Contains('?') || issuer.Contains('#'))
                throw new ArgumentException("The issuer address is not valid");
            var reason = GuardedNetwork.ValidateHttpUrl(issuer, AllowPrivate);
            if (reason != null) throw new ArgumentException(reason);
            // Plain http is allowed only together with the private-network override.
            if (issuer.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !AllowPrivate)
                throw new ArgumentException("The issuer must use https");
        }

        private static string ValidateRedirectUri(string value)
        {
            // Rejected when longer than 512 characters, not absolute, containing control
            // characters, or carrying a query or fragment.
            if (value.Length > 512 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                value.Any(char.IsControl) || value.Contains('#') || value.Contains('?'))
                throw new ArgumentException("The redirect address is not valid");
            if (!string.IsNullOrEmpty(uri.UserInfo))
                throw new ArgumentException("The redirect address must not contain credentials");
            // The fixed suffix ties the address to the callback route, which CookiePath relies on
            // when it cuts off the last segment.
            if (!uri.AbsolutePath.EndsWith("/auth/oidc/callback", StringComparison.Ordinal))
                throw new ArgumentException("The redirect address must end with /auth/oidc/callback");
            if (uri.Scheme == Uri.UriSchemeHttps) return value;
            // Plain http is accepted only for loopback addresses or the host name localhost.
            if (uri.Scheme == Uri.UriSchemeHttp &&
                (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                return value;
            throw new ArgumentException("The redirect address must use https (http is only accepted for localhost)");
        }

        private static List<string> ValidateScopes(IEnumerable<string> scopes)
        {
            var list = new List<string>();
            // openid is required by the protocol and always first.
            list.Add("openid");
            foreach (var raw in scopes)
            {
                // Each entry may hold several space-separated scopes. Example: "openid profile"
                // and "email" become openid, profile, email, with the repeated openid dropped.
                foreach (var scope in (raw ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Only printable ASCII other than space, double quote and backslash is
                    // allowed, and each scope is at most 100 characters.
                    if (scope.Length > 100 || scope.Any(c => c <= ' ' || c >= 127 || c == '"' || c == '\\'))
                        throw new ArgumentException("A scope contains characters that are not allowed");
                    if (!list.Contains(scope, StringComparer.Ordinal)) list.Add(scope);
                }
            }
            // The limit of 20 includes openid and is counted after duplicates are removed.
            if (list.Count > 20) throw new ArgumentException("At most 20 scopes are allowed");
            return list;
        }

        private static List<string> ValidateDomains(IEnumerable<string> domains)
        {
            var list = new List<string>();
            foreach (var raw in domains)
            {
                // Normalisation example: " @Example.COM " becomes example.com. Blank entries are
                // skipped.
                var value = (raw ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
                if (value.Length == 0) continue;
                // Only ASCII letters, digits, hyphens and dots are allowed, with no leading or
                // trailing dot. The value echoed in the message is cut to 60 characters.
                if (value.Length > 253 || value.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.')) ||
                    value.StartsWith('.') || value.EndsWith('.'))
                    throw new ArgumentException("An e-mail domain is not valid: " + (value.Length > 60 ? value.Substring(0, 60) : value));
                if (!list.Contains(value)) list.Add(value);
            }
            // An empty result means CompleteLoginAsync applies no domain restriction.
            if (list.Count > 50) throw new ArgumentException("At most 50 e-mail domains are allowed");
            return list;
        }

        private List<OidcClaimMapping> ValidateMappings(IEnumerable<OidcClaimMappingDto> dtos)
        {
            var list = new List<OidcClaimMapping>();
            foreach (var dto in dtos)
            {
                var claim = (dto.Claim ?? string.Empty).Trim();
                var value = dto.Value ?? string.Empty;
                // Rows with no claim, value, group or permissions are skipped instead of rejected.
                if (claim.Length == 0 && value.Length == 0 && dto.Group == null && dto.Permissions == null) continue;
                // Claim names may contain dots, which ClaimValues treats as a path into nested
                // objects.
                if (claim.Length == 0 || claim.Length > 100 ||
                    claim.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '/' || c == ':')))
                    throw new ArgumentException("A claim name is not valid");
                if (value.Length == 0 || value.Length > 200 || value.Any(char.IsControl))
                    throw new ArgumentException("A claim value is not valid");
                var mapping = new OidcClaimMapping { Claim = claim, Value = value };
                if (dto.Permissions != null)
                    mapping.Permissions = InviteService.ValidateTemplate((FilePermission)dto.Permissions.Value);
                if (!string.IsNullOrWhiteSpace(dto.RootPath))
                    mapping.RootPath = InviteService.NormalizeRootTemplate(dto.RootPath);
                if (!string.IsNullOrWhiteSpace(dto.Group))
                {
                    // The group must exist at save time. The stored name is the group's own name
                    // as FindByName returns it, not the spelling typed in.
                    var group = _groups.FindByName(dto.Group)
                        ?? throw new ArgumentException("Group not found: " +
                            (dto.Group.Length > 40 ? dto.Group.Substring(0, 40) : dto.Group));
                    mapping.Group = group.Name;
                }
                // A mapping must change something. A template, a root or a group alone is enough.
                if (!mapping.Permissions.HasValue && mapping.RootPath == null && mapping.Group == null)
                    throw new ArgumentException("A claim mapping needs a permission template, a root folder or a group");
                list.Add(mapping);
            }
            // Counted after blank rows are skipped.
            if (list.Count > 50) throw new ArgumentException("At most 50 claim mappings are allowed");
            return list;
        }

        // -- links -------------------------------------------------------

        private sealed class LinkStore { public int Version { get; set; } = 1; public List<OidcLink> Links { get; set; } = new(); }

        /// <summary>
        /// On-disk format is the LinkStore wrapper, with a version number and the link list.
        /// </summary>
        private void LoadLinks()
        {
            // A null read, or a file without a links list, yields an empty index.
            try { _links = AtomicFile.ReadJson<LinkStore>(_linksPath, Json)?.Links ?? new List<OidcLink>(); }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _linksUnreadable = true;
                _links = new List<OidcLink>();
                Log("oidc-links.json is unreadable (" + e.GetType().Name
                    + "); nobody can sign in through single sign-on until it is repaired.");
            }
        }

        private void SaveLinksLocked()
        {
            // An empty index is what an unreadable file looks like, so
            // rewriting it would silently detach every linked account.
            if (_linksUnreadable)
                throw new InvalidOperationException("The single sign-on link store is unreadable; refusing to change it");
            // Rewrites the whole list on each call. Callers hold _lock.
            AtomicFile.WriteJson(_linksPath, new LinkStore { Links = _links }, Json);
        }

        /// <summary>
        /// Identity is the exact, case-sensitive pair of issuer and subject.
        /// </summary>
        private OidcLink FindLinkLocked(string issuer, string subject) =>
            _links.Find(l => string.Equals(l.Issuer, issuer, StringComparison.Ordinal) &&
                             string.Equals(l.Subject, subject, StringComparison.Ordinal));

        /// <summary>
        /// A link is only valid while the account it points at still exists
        /// and is the same account. The creation time is what survives a
        /// username being reused after deletion.
        /// </summary>
        private User LiveUser(OidcLink link)
        {
            var user = _users.GetUser(link.Username);
            // Ticks are compared exactly. If an account is recreated under the same name with a
            // different CreatedAt, the old link no longer matches and resolves to null.
            return user != null && user.CreatedAt.Ticks == link.UserCreatedUtc.Ticks ? user : null;
        }

        /// <summary>
        /// Account deletion path. The link goes with the account, so it never
        /// points at an account that no longer exists.
        /// </summary>
        public void OnUserRemoved(string username)
        {
            lock (_lock)
            {
                // With an unreadable store the call does nothing, so the file is left untouched.
                if (_linksUnreadable) return;
                // Removes every link to that name, across all issuers. The file is rewritten only
                // when something was removed.
                if (_links.RemoveAll(l => string.Equals(l.Username, username, StringComparison.Ordinal)) > 0)
                    SaveLinksLocked();
            }
        }

        public List<OidcLinkView> GetLinkViews()
        {
            lock (_lock)
            {
                // Links made for a previous issuer stay listed. IssuerMatches shows whether they
                // still match the configured issuer.
                var current = _settings.Issuer;
                return _links.OrderBy(l => l.Username, StringComparer.OrdinalIgnoreCase).Select(l => new OidcLinkView
                {
                    Id = l.Id, Username = l.Username, Subject = l.Subject,
                    LinkedBy = l.LinkedBy, Email = l.Email, LinkedUtc = l.LinkedUtc,
                    LastLoginUtc = l.LastLoginUtc,
                    IssuerMatches = string.Equals(l.Issuer, current, StringComparison.Ordinal)
                }).ToList();
            }
        }

        /// <summary>
        /// Admin-initiated link for an account that has no matching sign-in
        /// yet. Refuses to reuse a subject already linked to somebody else.
        /// Must name a sane provider identity because nobody else can verify
        /// what this subject refers to.
        /// </summary>
        public OidcLinkView AddLinkManually(string username, string subject, string actor)
        {
            subject = (subject ?? string.Empty).Trim();
            if (subject.Length == 0 || subject.Length > 255 || subject.Any(char.IsControl))
                throw new ArgumentException("The subject is not valid");
            // The issuer is read once from the current settings, so the link is made for whichever
            // issuer is configured at this moment.
            var issuer = _settings.Issuer;
            if (issuer.Length == 0) throw new ArgumentException("Configure the issuer first");
            var user = _users.GetUser(username) ?? throw new ArgumentException("User not found");

            OidcLink link;
            lock (_lock)
            lock (_accountLock)
            {
                if (_linksUnreadable)
                    throw new InvalidOperationException("The single sign-on link store is unreadable; refusing to change it");
                if (_links.Count >= MaxLinks) throw new ArgumentException("Too many links");
                // An existing link for the same identity is replaced only if its account is gone
                // or was recreated; a live one is refused.
                var existing = FindLinkLocked(issuer, subject);
                if (existing != null)
                {
                    if (LiveUser(existing) != null)
                        throw new ArgumentException("This identity is already linked to an account");
                    _links.Remove(existing);
                }
                // One live identity per account: the account must not already hold a live link
                // from any issuer.
                if (_links.Any(l => string.Equals(l.Username, user.Username, StringComparison.Ordinal) && LiveUser(l) != null))
                    throw new ArgumentException("This account is already linked to an identity; unlink it first");
                // UserCreatedUtc pins the link to this exact account, which LiveUser checks on
                // every later use.
                link = new OidcLink
                {
                    Issuer = issuer, Subject = subject, Username = user.Username,
                    UserCreatedUtc = user.CreatedAt, LinkedBy = "admin"
                };
                _links.Add(link);
                // If the save fails, the new link is taken out of memory again and the exception
                // reaches the caller.
                try { SaveLinksLocked(); } catch { _links.Remove(link); throw; }
            }
            _users.PublishIdentityEvent("auth.oidc_linked", actor, user.Username,
                "Account linked to a single sign-on identity by an administrator");
            // IssuerMatches is true because the link was just made for the current issuer.
            return new OidcLinkView
            {
                Id = link.Id, Username = link.Username, Subject = link.Subject,
                LinkedBy = link.LinkedBy, LinkedUtc = link.LinkedUtc, IssuerMatches = true
            };
        }

        public bool RemoveLink(string id, string actor)
        {
            string username;
            lock (_lock)
            lock (_accountLock)
            {
                // Found by the link's own id, not by username, so removing one link leaves any
                // others for the same account in place.
                var link = _links.Find(l => string.Equals(l.Id, id, StringComparison.Ordinal));
                if (link == null) return false;
                _links.Remove(link);
                username = link.Username;
                // On a failed save, including the refusal when the store is unreadable, the link
                // is put back and the exception propagates.
                try { SaveLinksLocked(); } catch { _links.Add(link); throw; }
            }
            _users.PublishIdentityEvent("auth.oidc_unlinked", actor, username, "Single sign-on link removed");
            return true;
        }

        // -- IExternalIdentityPolicy -------------------------------------

        public bool IsExternalAccount(string username)
        {
            // An account counts as external only through a live link. Links to deleted or
            // recreated accounts are ignored.
            lock (_lock) return _links.Any(l => string.Equals(l.Username, username, StringComparison.Ordinal) && LiveUser(l) != null);
        }

        /// <summary>
        /// Never locks out the last way to administer: administrators keep
        /// password login even when the flag is on, and only accounts that
        /// actually have a working link are affected.
        /// </summary>
        public bool BlocksPasswordLogin(User user)
        {
            var s = _settings;
            // Sign-on off, the flag off, or unreadable settings each leave password login alone.
            if (!s.Enabled || !s.DisablePasswordLogin || _settingsUnreadable) return false;
            // Accounts that hold every Admin bit are exempt.
            if ((user.Permissions & FilePermission.Admin) == FilePermission.Admin) return false;
            return IsExternalAccount(user.Username);
        }

        // -- discovery & keys --------------------------------------------

        private sealed record Discovery(string Issuer, string AuthorizationEndpoint, string TokenEndpoint,
            string JwksUri, bool Pkce, string TokenAuth);

        private async Task<Discovery> FetchDiscoveryAsync(string issuer, CancellationToken ct)
        {
            // A trailing slash on the issuer is dropped before the well-known path is appended.
            // The comparison below still uses the issuer exactly as configured.
            var url = issuer.TrimEnd('/') + "/.well-known/openid-configuration";
            // MaxMetadataBytes is passed as the size limit for this response.
            var body = await _http.GetStringAsync(url, MaxMetadataBytes, ct).ConfigureAwait(false);
            try
            {
                // Parsing is limited to 16 levels of nesting.
                using var doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new JsonException("not an object");
                // The link between configuration and the provider: the issuer
                // inside the document must be exactly the issuer configured.
                if (!string.Equals(Str(root, "issuer"), issuer, StringComparison.Ordinal))
                    throw new OidcException("issuer_mismatch", "The provider's discovery document names a different issuer.");
                // Each endpoint must pass ProviderEndpoint before it is accepted. One failing
                // endpoint fails the whole document.
                var authorization = ProviderEndpoint(Str(root, "authorization_endpoint"), "authorization_endpoint");
                var token = ProviderEndpoint(Str(root, "token_endpoint"), "token_endpoint");
                var jwks = ProviderEndpoint(Str(root, "jwks_uri"), "jwks_uri");

                // For each of these three lists, a missing list is tolerated. Only an advertised
                // list that lacks the required value is refused.
                var challenged = StringList(root, "code_challenge_methods_supported");
                if (challenged != null && !challenged.Contains("S256", StringComparer.Ordinal))
                    throw new OidcException("pkce_unsupported", "The provider does not support PKCE with S256.");
                var responses = StringList(root, "response_types_supported");
                if (responses != null && !responses.Contains("code", StringComparer.Ordinal))
                    throw new OidcException("code_flow_unsupported", "The provider does not support the authorization-code flow.");
                var algs = StringList(root, "id_token_signing_alg_values_supported");
                if (algs != null && !algs.Any(a => OidcJwt.IsAllowedAlgorithm(a)))
                    throw new OidcException("alg_unsupported", "The provider signs ID tokens with algorithms this server does not accept (RS256 or ES256 are required).");

                var methods = StringList(root, "token_endpoint_auth_methods_supported");
                // client_secret_basic is kept when the provider lists no methods or lists it.
                // client_secret_post is chosen only when basic is absent and post is present.
                // Otherwise the method is unsupported, which TestAsync reports and
                // ExchangeCodeAsync refuses.
                var auth = "client_secret_basic";
                if (methods != null && !methods.Contains("client_secret_basic", StringComparer.Ordinal))
                    auth = methods.Contains("client_secret_post", StringComparer.Ordinal)
                        ? "client_secret_post" : "unsupported";

                // Pkce records only whether a challenge-method list was advertised.
                // BeginLoginAsync sends S256 either way.
                return new Discovery(issuer, authorization, token, jwks,
                    challenged != null, auth);
            }
            catch (JsonException e)
            {
                // Parse errors, including the not-an-object check, become discovery_invalid.
                // OidcExceptions from the other checks pass through unchanged.
                throw new OidcException("discovery_invalid", "The provider's discovery document is not valid JSON.", e);
            }
        }

        /// <summary>
        /// An endpoint is only used when it is structurally non-local. A
        /// malicious provider must not be able to point the token exchange
        /// (which carries the client secret) at our own network.
        /// </summary>
        private string ProviderEndpoint(string value, string name)
        {
            // Blank, over-long or control-character values fail with discovery_invalid before the
            // network check runs.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.Any(char.IsControl))
                throw new OidcException("discovery_invalid", "The discovery document has no usable " + name + ".");
            // Passes the same private-network override as the issuer check, and plain http again
            // requires that override.
            var reason = GuardedNetwork.ValidateHttpUrl(value, AllowPrivate);
            if (reason != null) throw new OidcException("endpoint_not_allowed", "The provider's " + name + " is not allowed: " + reason);
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !AllowPrivate)
                throw new OidcException("endpoint_not_allowed", "The provider's " + name + " must use https.");
            return value;
        }

        /// <summary>
        /// Returns null for a missing property, a non-string value, or an element that is not an
        /// object.
        /// </summary>
        private static string Str(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static List<string> StringList(JsonElement element, string name)
        {
            // A missing or non-array property returns null, which callers read as not advertised.
            // Non-string items are dropped.
            if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return null;
            return value.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String)
                        .Select(i => i.GetString() ?? string.Empty).ToList();
        }

        /// <summary>
        /// Double-checked cache: a lock-free fast path, then the same test inside _metadataGate in
        /// case another caller refreshed in the meantime. The issuer comparison makes a cache left
        /// from a previous issuer miss.
        /// </summary>
        private async Task<Discovery> GetDiscoveryAsync(OidcSettings s, CancellationToken ct)
        {
            var current = _discovery;
            if (current != null && _discoveryIssuer == s.Issuer && DateTime.UtcNow - _discoveryAtUtc < MetadataLifetime)
                return current;
            await _metadataGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                current = _discovery;
                if (current != null && _discoveryIssuer == s.Issuer && DateTime.UtcNow - _discoveryAtUtc < MetadataLifetime)
                    return current;
                try
                {
                    // The cache fields are written only after a successful fetch, so a failure
                    // leaves the previous copy in place.
                    var fresh = await FetchDiscoveryAsync(s.Issuer, ct).ConfigureAwait(false);
                    _discovery = fresh; _discoveryIssuer = s.Issuer; _discoveryAtUtc = DateTime.UtcNow;
                    return fresh;
                }
                catch (OidcException) when (current != null && _discoveryIssuer == s.Issuer &&
                    DateTime.UtcNow - _discoveryAtUtc < MaxStaleMetadata)
                {
                    return current; // recent metadata is kept while the provider cannot be reached
                }
            }
            finally { _metadataGate.Release(); }
        }

        /// <summary>
        /// Parse errors map to jwks_invalid, and a set with no usable keys to jwks_empty, so
        /// callers only ever see OidcException from parsing.
        /// </summary>
        private async Task<List<OidcSigningKey>> DownloadKeysAsync(string jwksUri, CancellationToken ct)
        {
            var body = await _http.GetStringAsync(jwksUri, MaxMetadataBytes, ct).ConfigureAwait(false);
            List<OidcSigningKey> keys;
            try { keys = OidcJwt.ParseJwks(body); }
            catch (JsonException e) { throw new OidcException("jwks_invalid", "The provider's key set is not valid.", e); }
            if (keys.Count == 0)
                throw new OidcException("jwks_empty", "The provider's key set has no usable RS256 or ES256 signing key.");
            return keys;
        }

        /// <summary>
        /// Resolves the key for a token. A kid that is not in the cached set
        /// triggers one re-download, then a short refusal window: otherwise a
        /// stream of made-up kids would turn this server into a downloader of
        /// the provider's key file.
        /// </summary>
        private async Task<List<OidcSigningKey>> GetKeysAsync(Discovery d, string kid, CancellationToken ct)
        {
            // Taken once so the fast-path checks all judge the same set.
            var snapshot = _keys;
            var now = DateTime.UtcNow;
            var sameProvider = snapshot != null && string.Equals(_keysUri, d.JwksUri, StringComparison.Ordinal);
            var fresh = sameProvider && now - _keysAtUtc < MetadataLifetime;
            // With a kid, the set must contain that exact kid. Without one, any non-empty set will
            // do.
            bool HasKid(List<OidcSigningKey> list) => kid != null
                ? list.Any(k => string.Equals(k.Kid, kid, StringComparison.Ordinal))
                : list.Count > 0;
            // Fast path: a fresh set from the same JWKS address that already holds the kid.
            if (fresh && HasKid(snapshot)) return snapshot;

            // At most one download per window; anything else is served from
            // the existing set and will be refused, never turned into a
            // download. This test happens before the gate on purpose.
            if (fresh && now - _lastKeyDownloadUtc < UnknownKeyRefreshInterval)
                return snapshot;

            await _metadataGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                snapshot = _keys;
                now = DateTime.UtcNow;
                sameProvider = snapshot != null && string.Equals(_keysUri, d.JwksUri, StringComparison.Ordinal);
                fresh = sameProvider && now - _keysAtUtc < MetadataLifetime;
                if (fresh && HasKid(snapshot)) return snapshot;
                // Example with the default five minutes: an unknown kid at 12:00 triggers a
                // download. Another unknown kid at 12:03 gets the existing set and later fails
                // with kid_unknown. At 12:06 a download is allowed again.
                if (fresh && now - _lastKeyDownloadUtc < UnknownKeyRefreshInterval) return snapshot;
                // Stamped before downloading, so a failed download also starts the refusal window.
                _lastKeyDownloadUtc = now;
                try
                {
                    var refreshed = await DownloadKeysAsync(d.JwksUri, ct).ConfigureAwait(false);
                    _keys = refreshed; _keysUri = d.JwksUri; _keysAtUtc = DateTime.UtcNow;
                    return refreshed;
                }
                catch (OidcException) when (sameProvider && now - _keysAtUtc < MaxStaleMetadata)
                {
                    return snapshot; // recent keys are kept while the provider cannot be reached
                }
            }
            finally { _metadataGate.Release(); }
        }

        /// <summary>
        /// Read-only check for the admin page: discovery, key download and
        /// basic key sanity. Never logs in and never creates anything.
        /// </summary>
        public async Task<OidcTestResult> TestAsync(string issuerOverride, CancellationToken ct)
        {
            // Calls FetchDiscoveryAsync and DownloadKeysAsync directly, without the caches or the
            // gate. The result therefore shows the provider as it answers now, and cached state is
            // left unchanged.
            string issuer;
            if (!string.IsNullOrWhiteSpace(issuerOverride))
            {
                issuer = issuerOverride.Trim();
                // An override is held to the same rules as a saved issuer. Its ArgumentException
                // becomes an OidcException with category issuer_invalid.
                try { ValidateIssuer(issuer); }
                catch (ArgumentException e) { throw new OidcException("issuer_invalid", e.Message, e); }
            }
            else
            {
                issuer = _settings.Issuer;
                if (issuer.Length == 0) throw new OidcException("not_configured", "Enter the issuer address first.");
            }
            var d = await FetchDiscoveryAsync(issuer, ct).ConfigureAwait(false);
            var keys = await DownloadKeysAsync(d.JwksUri, ct).ConfigureAwait(false);
            // An unsupported client authentication method outranks the missing-PKCE note, so at
            // most one warning is returned.
            var warning = d.TokenAuth == "unsupported"
                ? "The provider lists no client authentication method this server supports (client_secret_basic or client_secret_post)."
                : (d.Pkce ? null : "The provider does not advertise PKCE support; sign-in uses it anyway.");
            return new OidcTestResult
            {
                Ok = true, Issuer = d.Issuer, AuthorizationEndpoint = d.AuthorizationEndpoint,
                TokenEndpoint = d.TokenEndpoint, JwksUri = d.JwksUri, SigningKeys = keys.Count,
                PkceS256 = d.Pkce, TokenAuthMethod = d.TokenAuth, Warning = warning
            };
        }

        // -- login -------------------------------------------------------

        /// <summary>
        /// Only same-origin relative paths, no backslashes, no control
        /// characters and no protocol-relative forms: nothing here can send
        /// the browser off-server.
        /// </summary>
        public static string SanitizeReturnTo(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 512) return null;
            if (value[0] != '/') return null;
            if (value.Length > 1 && (value[1] == '/' || value[1] == '\\')) return null;
            foreach (var c in value) if (c < ' ' || c == '\x7f' || c == '\\') return null;
            return value;
        }

        /// <summary>
        /// Each token is fresh cryptographic randomness, encoded with OidcJwt.Base64UrlEncode.
        /// </summary>
        private static string RandomToken(int bytes) => OidcJwt.Base64UrlEncode(RandomNumberGenerator.GetBytes(bytes));

        /// <summary>
        /// Holds everything the callback needs from the start of the login. For the binding cookie
        /// only its SHA-256 hash is kept.
        /// </summary>
        private sealed class PendingLogin
        {
            public required string Nonce { get; init; }
            public required string CodeVerifier { get; init; }
            public required byte[] BindingHash { get; init; }
            public required DateTime CreatedUtc { get; init; }
            public string ReturnTo { get; init; }
        }

        /// <summary>
        /// Removing entries while enumerating is allowed on ConcurrentDictionary, so a sweep does
        /// not block logins being added at the same time.
        /// </summary>
        private void PurgePending()
        {
            var now = DateTime.UtcNow;
            foreach (var entry in _pending)
                if (now - entry.Value.CreatedUtc > StateLifetime)
                    _pending.TryRemove(entry.Key, out _);
        }

        /// <summary>
        /// Starts a login: state (opaque identifier in the URL), nonce and a
        /// PKCE verifier, plus a separate random value that is sent back as a
        /// browser-bound cookie so that a leaked authorization URL cannot be
        /// completed from a different browser.
        /// </summary>
        public async Task<OidcBeginResult> BeginLoginAsync(string returnTo, CancellationToken ct)
        {
            // Settings are captured once here, while IsReady below reads the live field again.
            var s = _settings;
            if (!IsReady) return new OidcBeginResult { ErrorCode = "oidc_config" };

            Discovery d;
            try { d = await GetDiscoveryAsync(s, ct).ConfigureAwait(false); }
            catch (OidcException e)
            {
                Log("discovery failed (" + e.Category + ")");
                return new OidcBeginResult { ErrorCode = "oidc_provider" };
            }

            // Expired entries are swept only when more than 200 are pending, which keeps the
            // common path cheap. Below that, an expired entry is removed when its callback arrives
            // or at a later sweep.
            if (_pending.Count > 200) PurgePending();
            // Bound the number of logins in flight. A refused start never
            // leaves a login behind.
            if (_pending.Count >= MaxPendingLogins)
                return new OidcBeginResult { ErrorCode = "oidc_busy" };
            // State, nonce, verifier and binding are four independent 32-byte random values.
            var state = RandomToken(32);
            var nonce = RandomToken(32);
            var verifier = RandomToken(32);
            var binding = RandomToken(32);
            // PKCE S256: the challenge is base64url(SHA-256(ASCII verifier)). The verifier stays
            // in the pending entry and is sent later to the token endpoint.
            var challenge = OidcJwt.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // The raw binding value goes to the browser as a cookie, and only its hash is stored.
            // An unsafe return path is stored as null.
            _pending[state] = new PendingLogin
            {
                Nonce = nonce, CodeVerifier = verifier,
                BindingHash = SHA256.HashData(Encoding.ASCII.GetBytes(binding)),
                CreatedUtc = DateTime.UtcNow, ReturnTo = SanitizeReturnTo(returnTo)
            };

            var query = new StringBuilder();
            // Each value is percent-encoded with EscapeDataString, so the spaces in the scope list
            // become %20.
            void Add(string key, string value)
            {
                if (query.Length > 0) query.Append('&');
                query.Append(key).Append('=').Append(Uri.EscapeDataString(value));
            }
            Add("response_type", "code");
            Add("client_id", s.ClientId);
            Add("redirect_uri", s.RedirectUri);
            Add("scope", string.Join(' ', s.Scopes));
            Add("state", state);
            Add("nonce", nonce);
            Add("code_challenge", challenge);
            Add("code_challenge_method", "S256");

            // Joins with & when the provider's endpoint already carries a query string.
            var location = d.AuthorizationEndpoint +
                (d.AuthorizationEndpoint.Contains('?') ? "&" : "?") + query;
            return new OidcBeginResult { Location = location, BindingCookie = binding };
        }

        /// <summary>
        /// Completes a login. <paramref name="bindingCookie"/> is the cookie
        /// issued by <see cref="BeginLoginAsync"/>; without it the state will
        /// not resolve to a pending login.
        /// </summary>
        public async Task<OidcLoginResult> CompleteLoginAsync(string state, string bindingCookie,
            string code, string providerError, string issuerParameter, LoginClient client, CancellationToken ct)
        {
            // Lookup, expiry, cookie check and removal run in that order. A wrong cookie leaves
            // the entry in place, so the browser that started the login can still finish within
            // its lifetime.
            if (string.IsNullOrEmpty(state) || state.Length > 256 || !_pending.TryGetValue(state, out var pending))
                return OidcLoginResult.Fail("oidc_state", "state_unknown");
            // An expired entry is removed here as well as by PurgePending.
            if (DateTime.UtcNow - pending.CreatedUtc > StateLifetime)
            {
                _pending.TryRemove(state, out _);
                return OidcLoginResult.Fail("oidc_state", "state_expired");
            }
            // Cookies up to 256 characters are hashed and compared in constant time against the
            // stored hash.
            if (string.IsNullOrEmpty(bindingCookie) || bindingCookie.Length > 256 ||
                !CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(Encoding.ASCII.GetBytes(bindingCookie)), pending.BindingHash))
                return OidcLoginResult.Fail("oidc_state", "browser_mismatch");
            // One use, and only for the browser it was issued to.
            if (!_pending.TryRemove(state, out _)) return OidcLoginResult.Fail("oidc_state", "state_unknown");

            var s = _settings;
            // Readiness is checked after the state is consumed, so a configuration change in the
            // middle of a login uses up the state.
            if (!IsReady) return OidcLoginResult.Fail("oidc_config", "not_ready");

            if (!string.IsNullOrEmpty(providerError))
            {
                // Only a short word of letters, digits and underscores is copied into the reason.
                // Anything else becomes provider:other.
                var safe = providerError.Length <= 40 && providerError.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
                    ? providerError : "other";
                return OidcLoginResult.Fail("oidc_denied", "provider:" + safe);
            }
            // Codes over 4096 characters are refused before any network call.
            if (string.IsNullOrEmpty(code) || code.Length > 4096)
                return OidcLoginResult.Fail("oidc_failed", "no_code");

            Discovery d;
            try { d = await GetDiscoveryAsync(s, ct).ConfigureAwait(false); }
            catch (OidcException e) { return OidcLoginResult.Fail("oidc_provider", "discovery:" + e.Category); }

            // OAuth 2.1 / RFC 9207: when the authorization response names an
            // issuer it must be the one we configured, otherwise the provider
            // that answered is not the provider we asked.
            if (!string.IsNullOrEmpty(issuerParameter) && !string.Equals(issuerParameter, d.Issuer, StringComparison.Ordinal))
                return OidcLoginResult.Fail("oidc_failed", "iss_parameter");

            string idToken;
            // Categories starting with token_ map to oidc_failed, and any other category to
            // oidc_provider.
            try { idToken = await ExchangeCodeAsync(s, d, code, pending.CodeVerifier, ct).ConfigureAwait(false); }
            catch (OidcException e) { return OidcLoginResult.Fail(e.Category.StartsWith("token_", StringComparison.Ordinal) ? "oidc_failed" : "oidc_provider", e.Category); }

            // The parsed token supplies no identity until both the signature and the claims checks
            // below have passed. The payload document stays alive until this method returns.
            using var jwt = OidcJwt.TryParse(idToken, out var reason);
            if (jwt == null) return OidcLoginResult.Fail("oidc_failed", "jwt_" + reason);

            List<OidcSigningKey> keys;
            // The lookup passes the token's kid, so an unknown kid may cause one rate-limited key
            // refresh.
            try { keys = await GetKeysAsync(d, jwt.Kid, ct).ConfigureAwait(false); }
            catch (OidcException e) { return OidcLoginResult.Fail("oidc_provider", "jwks:" + e.Category); }

            // A key qualifies when it fits the header's algorithm and, if the token names a kid,
            // has that exact kid.
            var candidates = keys.Where(k => OidcJwt.KeyFitsAlgorithm(k, jwt.Algorithm)
                && (jwt.Kid == null || string.Equals(k.Kid, jwt.Kid, StringComparison.Ordinal))).ToList();
            if (candidates.Count == 0) return OidcLoginResult.Fail("oidc_failed", "kid_unknown");
            // A token without a kid still has to verify against exactly one
            // key; trying them all would undermine key rotation.
            if (jwt.Kid == null && candidates.Count != 1) return OidcLoginResult.Fail("oidc_failed", "kid_missing");
            // Several keys may share one kid; the token passes if any candidate verifies.
            if (!candidates.Any(k => OidcJwt.VerifySignature(jwt, k)))
                return OidcLoginResult.Fail("oidc_failed", "signature");

            // Issuer, client id and this login's nonce are checked against the payload at the
            // current time.
            var failure = OidcJwt.ValidateClaims(jwt.Payload.RootElement,
                new OidcExpectations { Issuer = d.Issuer, ClientId = s.ClientId, Nonce = pending.Nonce },
                DateTimeOffset.UtcNow);
            if (failure != null) return OidcLoginResult.Fail("oidc_failed", failure);

            var payload = jwt.Payload.RootElement;
            var subject = Str(payload, "sub");
            var email = Str(payload, "email");
            // An over-long e-mail, or one with control characters, is treated as absent, not as a
            // failure.
            if (email != null && (email.Length > 320 || email.Any(char.IsControl))) email = null;
            var emailVerified = IsTrue(payload, "email_verified");
            var preferred = Str(payload, "preferred_username");
            // A preferred_username over 256 characters is dropped, and Provision then falls back
            // to the e-mail.
            if (preferred != null && preferred.Length > 256) preferred = null;

            if (s.AllowedEmailDomains.Count > 0)
            {
                // The domain is the part after the last '@' of a verified
                // address and must match an allowed entry exactly.
                var at = email?.LastIndexOf('@') ?? -1;
                if (email == null || at < 1 || !emailVerified)
                    return OidcLoginResult.Fail("oidc_domain", "domain_no_verified_email");
                var domain = email.Substring(at + 1).ToLowerInvariant();
                if (!s.AllowedEmailDomains.Contains(domain, StringComparer.Ordinal))
                    return OidcLoginResult.Fail("oidc_domain", "domain_not_allowed");
            }

            // ResolveAccount keys on the verified subject together with the issuer taken from
            // discovery.
            var resolved = ResolveAccount(s, d.Issuer, subject!, email, emailVerified, preferred, payload);
            if (resolved.User == null)
                return OidcLoginResult.Fail(resolved.FailCode ?? "oidc_failed", resolved.FailReason ?? "no_account");
            // Checked before group sync, so a disabled account's memberships are not touched.
            // SignInVerified can still refuse with AccountDisabled below.
            if (!resolved.User.IsActive)
                return OidcLoginResult.Fail("oidc_account_disabled", "account_disabled");

            // Group memberships follow the token's claims on every successful login, before the
            // session is issued.
            SyncGroups(s, resolved.User.Username, payload);

            // The session comes from the same SignInVerified path as every other sign-in, labelled
            // oidc.
            var verdict = _users.SignInVerified(resolved.User.Username, client, "oidc");
            if (!verdict.Success || verdict.SessionToken == null)
                return OidcLoginResult.Fail(verdict.FailureReason == AuthFailureReason.AccountDisabled
                    ? "oidc_account_disabled" : "oidc_failed", "session");

            return new OidcLoginResult
            {
                Success = true, Code = "ok", SessionToken = verdict.SessionToken,
                ReturnTo = pending.ReturnTo, Username = resolved.User.Username,
                Provisioned = resolved.Provisioned
            };
        }

        /// <summary>
        /// Missing, false, numeric and other string values all count as not true.
        /// </summary>
        private static bool IsTrue(JsonElement payload, string name)
        {
            if (!payload.TryGetProperty(name, out var value)) return false;
            // Some providers serialise booleans as strings. Both are strict.
            return value.ValueKind == JsonValueKind.True ||
                   (value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        // -- token exchange & account resolution ------------------------

        private async Task<string> ExchangeCodeAsync(OidcSettings s, Discovery d, string code,
            string verifier, CancellationToken ct)
        {
            // Refused before the secret is read or any request is made.
            if (d.TokenAuth == "unsupported")
                throw new OidcException("token_auth_unsupported", "No supported client authentication method.");
            // Unprotected for each exchange. The plaintext is kept in locals and passed only to
            // the token request.
            var secret = string.IsNullOrEmpty(s.ClientSecretProtected)
                ? null : _box.Unprotect(s.ClientSecretProtected, SecretPurpose);
            if (!string.IsNullOrEmpty(s.ClientSecretProtected) && secret == null)
                throw new OidcException("token_secret_unreadable", "The stored client secret cannot be read.");

            var form = new List<KeyValuePair<string, string>>
            {
                new("grant_type", "authorization_code"),
                new("code", code),
                new("redirect_uri", s.RedirectUri),
                new("code_verifier", verifier)
            };
            string basicUser = null, basicPass = null;
            // Without a secret this is a public client: client_id goes in the form, and the PKCE
            // verifier is what ties the code to this login.
            if (secret == null)
            {
                form.Add(new("client_id", s.ClientId));
            }
            else if (d.TokenAuth == "client_secret_post")
            {
                form.Add(new("client_id", s.ClientId));
                form.Add(new("client_secret", secret));
            }
            else
            {
                // Default client_secret_basic: the id and the secret go as HTTP basic credentials
                // instead of form fields.
                basicUser = s.ClientId; basicPass = secret;
            }

            var (status, body) = await _http.PostFormAsync(d.TokenEndpoint, form,
                basicUser, basicPass, MaxMetadataBytes, ct).ConfigureAwait(false);
            try
            {
                // The body is parsed even for error statuses, to read the error code. A non-JSON
                // error page becomes token_invalid_json.
                using var doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 });
                var root = doc.RootElement;
                if (status != 200)
                {
                    // The provider's error code is the only part of the body
                    // that is safe to log; descriptions sometimes echo tokens.
                    var err = Str(root, "error");
                    var safe = err != null && err.Length <= 40 && err.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
                        ? err : "other";
                    // Example category: token_http_400:invalid_grant. It starts with token_, so
                    // CompleteLoginAsync reports it as oidc_failed.
                    throw new OidcException("token_http_" + status + ":" + safe, "The provider refused the code.");
                }
                var idToken = Str(root, "id_token");
                if (string.IsNullOrEmpty(idToken))
                    throw new OidcException("token_no_id_token", "The provider returned no ID token.");
                return idToken;
            }
            catch (JsonException e) { throw new OidcException("token_invalid_json", "The provider's token answer is not valid JSON.", e); }
        }

        /// <summary>
        /// FailCode and FailReason are set only when User is null.
        /// </summary>
        private sealed record AccountResolution(User User, bool Provisioned, string FailCode = null, string FailReason = null);

        /// <summary>
        /// Resolution order: an existing live link, then verified-email linking, then
        /// auto-provisioning. Link writes happen under both locks, and events are published after
        /// they are released.
        /// </summary>
        private AccountResolution ResolveAccount(OidcSettings s, string issuer, string subject,
            string email, bool emailVerified, string preferred, JsonElement payload)
        {
            User provisioned = null;
            OidcLink createdLink = null;
            AccountResolution resolution = null;
            lock (_lock)
            lock (_accountLock)
            {
                if (_linksUnreadable)
                    return new AccountResolution(null, false, "oidc_failed", "links_unreadable");
                var existing = FindLinkLocked(issuer, subject);
                if (existing != null)
                {
                    var user = LiveUser(existing);
                    if (user != null)
                    {
                        // A stale timestamp is refreshed lazily, so steady
                        // logins do not rewrite the whole link file on every sign-in.
                        if (!existing.LastLoginUtc.HasValue ||
                            DateTime.UtcNow - existing.LastLoginUtc.Value > TimeSpan.FromMinutes(5))
                            { existing.LastLoginUtc = DateTime.UtcNow; try { SaveLinksLocked(); } catch { /* best effort */ } }
                        return new AccountResolution(user, false);
                    }
                    // The account was deleted out of band: the link is stale
                    // and naming an account is not the same as owning it.
                    _links.Remove(existing);
                    try { SaveLinksLocked(); } catch { /* in-memory state already corrected */ }
                }

                // Applies only to linking and provisioning, because an identity with a live link
                // has already returned above.
                if (s.RequireVerifiedEmail && (email == null || !emailVerified))
                    return new AccountResolution(null, false, "oidc_email_unverified", "email_unverified");

                if (s.AllowEmailLinking && email != null && emailVerified)
                {
                    // Matches an account whose username equals the e-mail address, ignoring case.
                    // Admins and accounts that already have a live link are never linked this way.
                    var candidate = _users.GetAllUsers().FirstOrDefault(u =>
                        string.Equals(u.Username, email, StringComparison.OrdinalIgnoreCase));
                    if (candidate != null &&
                        (candidate.Permissions & FilePermission.Admin) != FilePermission.Admin &&
                        !_links.Any(l => string.Equals(l.Username, candidate.Username, StringComparison.Ordinal) && LiveUser(l) != null))
                    {
                        // Read again by exact username, so the link records that account's current
                        // CreatedAt.
                        var fresh = _users.GetUser(candidate.Username);
                        if (fresh != null)
                        {
                            createdLink = new OidcLink
                            {
                                Issuer = issuer, Subject = subject, Username = fresh.Username,
                                UserCreatedUtc = fresh.CreatedAt, LinkedBy = "email", Email = email,
                                LastLoginUtc = DateTime.UtcNow
                            };
                            _links.Add(createdLink);
                            // A failed save undoes the in-memory add and lets the exception
                            // propagate out of CompleteLoginAsync.
                            try { SaveLinksLocked(); } catch { _links.Remove(createdLink); throw; }
                            resolution = new AccountResolution(fresh, false);
                        }
                    }
                }

                // Reached when e-mail linking was off, found no matching account, or found an
                // admin or an already-linked account.
                if (resolution == null)
                {
                    if (!s.AutoProvision)
                        return new AccountResolution(null, false, "oidc_no_account", "no_account");
                    if (_links.Count >= MaxLinks) return new AccountResolution(null, false, "oidc_failed", "too_many_links");
                    // Provision adds and saves its link while both locks are still held here.
                    var user = Provision(s, issuer, subject, email, preferred, payload, out createdLink);
                    if (user == null) return new AccountResolution(null, false, "oidc_failed", "provision_failed");
                    provisioned = user;
                    resolution = new AccountResolution(user, true);
                }
            }
            if (createdLink != null)
            {
                // Publish after the lock is released: subscribers never block account work.
                if (provisioned != null)
                    _users.PublishIdentityEvent("auth.oidc_provisioned", provisioned.Username, provisioned.Username,
                        "Account created by single sign-on");
                else
                    _users.PublishIdentityEvent("auth.oidc_linked", createdLink.Username, createdLink.Username,
                        "Account linked to a single sign-on identity (verified e-mail)");
            }
            return resolution;
        }

        /// <summary>
        /// Creates the account and its link together. If the link cannot be
        /// saved the just-created account is removed, so a failed write never
        /// leaves an ownerless account behind.
        /// </summary>
        private User Provision(OidcSettings s, string issuer, string subject, string email,
            string preferred, JsonElement payload, out OidcLink link)
        {
            link = null;
            // The first mapping that matches and carries a template or a root wins, replacing the
            // defaults. Mappings that name only a group are skipped here and handled by
            // SyncGroups.
            var permissions = s.ProvisionPermissions;
            var root = s.ProvisionRootPath;
            foreach (var mapping in s.ClaimMappings)
            {
                if (!mapping.Permissions.HasValue && mapping.RootPath == null) continue;
                if (!ClaimMatches(payload, mapping)) continue;
                if (mapping.Permissions.HasValue) permissions = mapping.Permissions.Value;
                if (mapping.RootPath != null) root = mapping.RootPath;
                break;
            }
            // Admin bits are removed from whatever was chosen. If no permission bits remain, the
            // account gets ReadOnly.
            permissions &= ~FilePermission.Admin;
            if ((permissions & FilePermission.Admin) == FilePermission.Admin || (int)permissions == 0)
                permissions = FilePermission.ReadOnly;

            // issuer|subject seeds both the fallback name and the collision suffixes, so repeated
            // attempts for one identity try the same names in the same order.
            var identity = issuer + "|" + subject;
            var baseName = IdentityUsernames.Sanitize(preferred ?? email, identity);
            User created = null;
            // Up to six tries: the base name, then five suffixed names. Example: for base alice,
            // attempt 1 gives alice- plus the first five hex characters of SHA-256 over the
            // identity and #1. The base is trimmed so the whole name stays within 64 characters.
            for (int attempt = 0; attempt < 6 && created == null; attempt++)
            {
                var name = baseName;
                if (attempt > 0)
                {
                    var suffix = "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity + "#" + attempt))).ToLowerInvariant()[..5];
                    name = (baseName.Length > 64 - suffix.Length ? baseName[..(64 - suffix.Length)] : baseName) + suffix;
                }
                // A candidate that fails IdentityUsernames.IsValid is skipped and the next attempt
                // is tried.
                if (!IdentityUsernames.IsValid(name)) continue;
                var rootPath = InviteService.ExpandRoot(root, name);
                // Created with a generated unusable password and the resolved permissions and
                // root.
                if (_users.TryCreateManagedUser(name, UserManager.GenerateUnusablePassword(),
                        permissions, rootPath, false, out var user))
                {
                    created = user;
                    // Folder creation is best effort: a failure is logged and the account stays.
                    if (rootPath != null) TryEnsureFolder(rootPath);
                }
            }
            // Every candidate name was taken or invalid, so no account and no link are created.
            if (created == null) return null;

            link = new OidcLink
            {
                Issuer = issuer, Subject = subject, Username = created.Username,
                UserCreatedUtc = created.CreatedAt, LinkedBy = "provision", Email = email,
                LastLoginUtc = DateTime.UtcNow
            };
            _links.Add(link);
            try
            {
                SaveLinksLocked();
            }
            catch
            {
                _links.Remove(link);
                _users.RemoveUser(created.Username);
                link = null;
                return null;
            }
            // Quota failures are logged and do not undo the account or its link.
            if (s.ProvisionQuotaBytes > 0)
            {
                try { ApplyQuota?.Invoke(created, s.ProvisionQuotaBytes); }
                catch (Exception e) { Log("could not apply the default quota (" + e.GetType().Name + ")"); }
            }
            return created;
        }

        private void TryEnsureFolder(string rootPath)
        {
            try { EnsureFolder?.Invoke(rootPath); }
            catch (Exception e) { Log("could not create the root folder (" + e.GetType().Name + ")"); }
        }

        /// <summary>
        /// Values of a (possibly nested) claim. Only strings and string
        /// arrays qualify; numbers and booleans are not compared textually.
        /// </summary>
        private static List<string> ClaimValues(JsonElement payload, string path)
        {
            // Example: claim realm_access.roles walks payload.realm_access.roles. A string yields
            // one value, an array yields its string items, and anything else yields none.
            var current = payload;
            foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out var next))
                    return new List<string>();
                current = next;
            }
            var result = new List<string>();
            if (current.ValueKind == JsonValueKind.String) result.Add(current.GetString() ?? string.Empty);
            else if (current.ValueKind == JsonValueKind.Array)
                foreach (var item in current.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String) result.Add(item.GetString() ?? string.Empty);
            return result;
        }

        /// <summary>
        /// Exact ordinal match against any of the claim's values.
        /// </summary>
        private static bool ClaimMatches(JsonElement payload, OidcClaimMapping mapping) =>
            ClaimValues(payload, mapping.Claim).Contains(mapping.Value, StringComparer.Ordinal);

        private void SyncGroups(OidcSettings s, string username, JsonElement payload)
        {
            // managed lists every group named by any mapping, and granted is the subset whose
            // claim matches this token. Example: mappings for staff and admins where only the
            // staff claim matches give granted [staff] and managed [staff, admins].
            var managed = s.ClaimMappings.Where(m => !string.IsNullOrEmpty(m.Group))
                .Select(m => m.Group).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Without group mappings, memberships are never touched.
            if (managed.Count == 0) return;
            var granted = s.ClaimMappings.Where(m => !string.IsNullOrEmpty(m.Group) && ClaimMatches(payload, m))
                .Select(m => m.Group).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A failure is logged and the login continues.
            try { _groups.SyncManagedMemberships(username, granted, managed); }
            catch (Exception e) { Log("could not update group memberships (" + e.GetType().Name + ")"); }
        }

        /// <summary>
        /// Disposes the HTTP client and the gate. The pending dictionary and the caches hold
        /// nothing to dispose.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
            _metadataGate.Dispose();
        }
    }
}
