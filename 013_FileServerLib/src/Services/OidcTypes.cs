using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>One claim → grant mapping row. Path-based users="claim:&lt;name&gt;=&lt;value&gt;" rows in access.txt
/// carry the statically resolvable part (permission bits + path); a mapping with a <see cref="Group"/>
/// grants that group instead — paths can never live on a group, so group mappings are OIDC-only and
/// are what the resolver consults at login time.</summary>
public sealed class OidcClaimMapping
{
    public string Claim { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>Permissions to grant on <see cref="RootPath"/> (single-path form).</summary>
    public FilePermission? Permissions { get; set; }
    /// <summary>Root path for the single-path form.</summary>
    public string? RootPath { get; set; }
    /// <summary>When set, grants this group instead of (or in addition to) the single-path form.</summary>
    public string? Group { get; set; }
}

/// <summary>OIDC SSO configuration. Persisted as <c>oidc-settings.json</c> (written atomically by the
/// service; the admin file API skips OUR OWN data store, so nothing over HTTP
/// can swap it). The client secret is DPAPI-protected at rest (<c>TotpService.ProtectDpapi</c> scheme,
/// same machine-scope caveat); the plaintext only ever exists in memory.</summary>
public sealed class OidcSettings
{
    public bool Enabled { get; set; }
    public string Issuer { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>DPAPI-protected client secret for confidential clients; null/empty for public PKCE
    /// clients.</summary>
    public string? ClientSecretProtected { get; set; }
    public List<string> Scopes { get; set; } = new() { "openid", "profile", "email" };
    /// <summary>Absolute callback URI. Must exist in the IdP's allowlist (its rule); the server uses
    /// this exact configured value for both the authorize and token requests and never derives it
    /// from request headers. There is no wildcard/regex mode.</summary>
    public string RedirectUri { get; set; } = string.Empty;
    /// <summary>Display-only button text; never serialised into responses verbatim — SPAs use textContent.</summary>
    public string ButtonLabel { get; set; } = "SSO";
    public List<string> AllowedEmailDomains { get; set; } = new();
    /// <summary>
    /// Defaults: a verified email is required, while email linking, password disabling and
    /// auto-provisioning stay off until set.
    /// </summary>
    public bool RequireVerifiedEmail { get; set; } = true;
    /// <summary>Opt-in email auto-link: adopt an existing account with the same email.</summary>
    public bool AllowEmailLinking { get; set; } = false;
    /// <summary>Render the password form only with <c>?local=1</c> (AD-style externalised login).</summary>
    public bool DisablePasswordLogin { get; set; } = false;
    public bool AutoProvision { get; set; } = false;
    /// <summary>Grant applied to auto-provisioned first logins (single-path form, existing grammar).</summary>
    public FilePermission ProvisionPermissions { get; set; } = FilePermission.ReadOnly;
    /// <summary>Claim → grant mappings, resolved at login time; group mappings grant groups.</summary>
    public List<OidcClaimMapping> ClaimMappings { get; set; } = new();
    /// <summary>Per-user sandbox for auto-provisioned accounts (same {username} substitution as
    /// apreguser): "" = the service path root, null = provisionPath is used as-is, otherwise an
    /// explicit root path. Lands in the user's path mappings, never in access.txt.</summary>
    public string? ProvisionRootPath { get; set; }
    /// <summary>Quota applied to auto-provisioned accounts (0 = unlimited).</summary>
    public long ProvisionQuotaBytes { get; set; } = 0;
    /// <summary>
    /// Stamped when the object is constructed. Clone copies it rather than refreshing it.
    /// </summary>
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Deep copy: lists and mapping rows are new instances, so edits to the clone never reach this
    /// object. A property left out here silently gets its default in the clone.
    /// </summary>
    public OidcSettings Clone() => new OidcSettings
    {
        Enabled = Enabled, Issuer = Issuer, ClientId = ClientId,
        ClientSecretProtected = ClientSecretProtected, Scopes = new List<string>(Scopes),
        RedirectUri = RedirectUri, ButtonLabel = ButtonLabel,
        AllowedEmailDomains = new List<string>(AllowedEmailDomains),
        RequireVerifiedEmail = RequireVerifiedEmail, AllowEmailLinking = AllowEmailLinking,
        DisablePasswordLogin = DisablePasswordLogin, AutoProvision = AutoProvision,
        ProvisionPermissions = ProvisionPermissions, ProvisionRootPath = ProvisionRootPath,
        ProvisionQuotaBytes = ProvisionQuotaBytes,
        ClaimMappings = ClaimMappings.Select(m => new OidcClaimMapping
        {
            Claim = m.Claim, Value = m.Value, Permissions = m.Permissions,
            RootPath = m.RootPath, Group = m.Group,
        }).ToList(),
        UpdatedUtc = UpdatedUtc, UpdatedBy = UpdatedBy,
    };
}

/// <summary>A local account's link to an external subject. The key is (<see cref="Issuer"/>,
/// <see cref="Subject"/>) where the issuer is a copy of OUR authoritative config value stamped when
/// <c>oidc-links.json</c> is loaded/linked — never a token's <c>iss</c> claim. At most one OIDC link
/// per local username in v1.</summary>
public sealed class OidcLink
{
    /// <summary>
    /// Each new instance gets a 32-hex-digit id without hyphens ("N" format). Deserialising a
    /// stored link overwrites it via the setter.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Issuer { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>Display only; compared case-insensitively for the e-mail autolink.</summary>
    public string? Email { get; set; }
    public DateTime LinkedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays "admin" unless whoever creates the link sets it.
    /// </summary>
    public string LinkedBy { get; set; } = "admin";
    public DateTime? LastLoginUtc { get; set; }
    /// <summary>Compared with the live <c>UserBase.UtcCreated</c> value so delete+recreate never
    /// silently adopts the old subject.</summary>
    public DateTime UserCreatedUtc { get; set; }
}

/// <summary>Admin API projections (the SPA never sees the raw secret).</summary>
public sealed class OidcClaimMappingDto
{
    public string Claim { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// FilePermission bits carried as a plain integer for the admin API.
    /// </summary>
    public int? Permissions { get; set; }
    public string? RootPath { get; set; }
    public string? Group { get; set; }
}

public sealed class OidcSettingsView
{
    public bool Enabled { get; set; }
    public bool Ready { get; set; }
    public string Issuer { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Only a flag and a masked form are exposed. The protected secret itself is not part of this
    /// view.
    /// </summary>
    public bool ClientSecretSet { get; set; }
    public string ClientSecretMasked { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public string RedirectUri { get; set; } = string.Empty;
    public string ButtonLabel { get; set; } = string.Empty;
    public List<string> AllowedEmailDomains { get; set; } = new();
    public bool RequireVerifiedEmail { get; set; }
    public bool AllowEmailLinking { get; set; }
    public bool DisablePasswordLogin { get; set; }
    public bool AutoProvision { get; set; }
    public int ProvisionPermissions { get; set; }
    public string? ProvisionRootPath { get; set; }
    public long ProvisionQuotaBytes { get; set; }
    public List<OidcClaimMappingDto> ClaimMappings { get; set; } = new();
    public bool PrivateNetworksAllowed { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string? UpdatedBy { get; set; }
}

public sealed class OidcSettingsUpdate
{
    /// <summary>
    /// Every member is nullable, so an omitted field can be told apart from a supplied false, zero
    /// or empty value.
    /// </summary>
    public bool? Enabled { get; set; }
    public string? Issuer { get; set; }
    public string? ClientId { get; set; }
    /// <summary>Absent = keep the stored secret; "" = clear it; anything else = replace (DPAPI'd).</summary>
    public string? ClientSecret { get; set; }
    public bool? ClearClientSecret { get; set; }
    public List<string>? Scopes { get; set; }
    public string? RedirectUri { get; set; }
    public string? ButtonLabel { get; set; }
    public List<string>? AllowedEmailDomains { get; set; }
    public bool? RequireVerifiedEmail { get; set; }
    public bool? AllowEmailLinking { get; set; }
    public bool? DisablePasswordLogin { get; set; }
    public bool? AutoProvision { get; set; }
    public int? ProvisionPermissions { get; set; }
    public string? ProvisionRootPath { get; set; }
    public long? ProvisionQuotaBytes { get; set; }
    public List<OidcClaimMappingDto>? ClaimMappings { get; set; }
}

public sealed class OidcLinkView
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? Email { get; set; }
    public DateTime LinkedUtc { get; set; }
    public string LinkedBy { get; set; } = string.Empty;
    public DateTime? LastLoginUtc { get; set; }
    /// <summary>
    /// The view carries no issuer string, only this flag.
    /// </summary>
    public bool IssuerMatches { get; set; }
}

public sealed class OidcTestResult
{
    public string Issuer { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string JwksUri { get; set; } = string.Empty;
    public string TokenAuthMethod { get; set; } = string.Empty;
    public int SigningKeys { get; set; }
    public bool PkceS256 { get; set; }
    public string? Warning { get; set; }
    public bool Ok { get; set; }
}

/// <summary>Outcome of completing an OIDC sign-in. The single-use transfer code (same
/// AuthService.IssueCodeFor path as setup-code/enroll-code, 60s TTL) is minted by the caller AFTER the
/// Not-before re-check — login internally only establishes identity.</summary>
public sealed class OidcLoginResult
{
    /// <summary>
    /// Members are init-only, so a result cannot change after construction.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// With Success defaulting to false, a result built without explicit values reads as a failure.
    /// </summary>
    public string Code { get; init; } = "oidc_failed";
    /// <summary>"sid.token" session token — exchanged once via /api/auth/oidc/complete. Null when
    /// <see cref="RequiresSecondFactorSetup"/> is true (the redirect carries a setup code instead).</summary>
    public string? SessionToken { get; init; }
    public string? ReturnTo { get; init; }
    public string? Username { get; init; }
    public bool Provisioned { get; init; }
    /// <summary>The account has no second factor and the provisioning policy requires one
    /// (i.e. provisioning won't grant file access): the caller redirects with the one-time first-run
    /// code instead of a session — /setup starts a session by its own rule (first-ever login on a
    /// pristine server) or the setup owner presents it via /enroll. OIDC must never open access
    /// past the local 2FA policy.</summary>
    public bool RequiresSecondFactorSetup { get; init; }
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// SessionToken, ReturnTo and Username stay null on every failure built here.
    /// </summary>
    public static OidcLoginResult Fail(string code, string reason) =>
        new OidcLoginResult { Success = false, Code = code, Reason = reason };
}

/// <summary>Thrown for fetch/discovery/token failures; the category becomes the log line.</summary>
public sealed class OidcException : Exception
{
    /// <summary>
    /// Short category used for the log line. Message carries the longer detail.
    /// </summary>
    public string Category { get; }
    public OidcException(string category, string message, Exception? inner = null)
        : base(message, inner) => Category = category;
}
