using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FileServerLib.Models;

namespace FileServerLib.Services.Passkeys;

/// <summary>
/// Passkey ceremonies: hands out the options for creating a key and for signing in,
/// and turns new keys and signed answers into a verified yes or no.
/// Also the management of an account's own passkeys (list, rename, delete).
/// </summary>
public sealed class PasskeyService
{
    public PasskeyStore Store { get; }

    public event Action<string>? LogMessage;
    private void Log(string message) => LogMessage?.Invoke(message);

    // ------------------------------------------------------------------ constants

    public const int MaxNameLength = 64;
    private const int TimeoutMs = 300_000; // 5 minutes

    /// <summary>
    /// Almost every sign-in refusal returns this same text, so the reply never says which check
    /// failed; the specific code goes only to the log and the failed-login event.
    /// </summary>
    public const string GenericLoginFailure = "Passkey sign-in failed. Try again, or use your password.";

    private readonly PasskeyChallenges _challenges = new();
    private readonly FileServerConfig _config;
    private readonly UserManager _users;
    /// <summary>
    /// A secret that lives only for as long as this process runs. Used when a sign-in
    /// names an account that does not exist: the answer an outside observer sees then
    /// cannot be told apart from the one for a real account, and it does not change from
    /// one try to the next.
    /// </summary>
    private readonly byte[] _decoyKey = RandomNumberGenerator.GetBytes(32);

    public PasskeyService(FileServerConfig config, UserManager users, PasskeyStore store)
    {
        _config = config;
        _users = users;
        Store = store;
        // Problems the store reports go to the same log as the rest of the service.
        Store.LogMessage += message => LogMessage?.Invoke(message);
        // Dropping an account drops its keys with it: a key left behind would file
        // the next account that happens to take the name under the previous owner.
        users.UserRemoved += name =>
        {
            // A store failure here is logged and not rethrown, so it never reaches whoever raised
            // UserRemoved.
            try
            {
                Store.RemoveAll(name);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                Log($"[Passkeys] could not drop the passkeys of a deleted user ({ex.GetType().Name})");
            }
        };
    }

    // ------------------------------------------------------------------ configuration

    public bool IsEnabled => _config.PasskeysEnabled && _config.EnableAuth;
    public bool RequiresUserVerification => _config.PasskeyRequireUserVerification;
    /// <summary>
    /// A negative setting counts as 0. At the start of registration, 0 means no limit, because the
    /// check there needs a value above 0.
    /// </summary>
    public int MaxPerUser => Math.Max(0, _config.PasskeyMaxPerUser);

    /// <summary>True when at least one account has a passkey of its own.</summary>
    public bool AnyRegistered => !Store.IsUnreadable && Store.Count > 0;

    /// <summary>Test seam for the clock the challenge lifetime is measured against.</summary>
    internal Func<DateTime> Clock { get => _challenges.Clock; set => _challenges.Clock = value; }

    /// <summary>Test seam: how many ceremonies are waiting to be answered.</summary>
    internal int PendingChallenges => _challenges.Count;

    // ------------------------------------------------------------------ ceremony: new keys

    /// <summary>
    /// Hand out the options a browser needs to make a key for the signed-in account.
    /// </summary>
    internal PasskeyResult<object> BeginRegistration(User user, PasskeyOriginInfo origin)
    {
        // 404, so a switched-off feature answers like an endpoint that is not there.
        if (!IsEnabled)
            return PasskeyResult<object>.Fail("disabled", "Passkeys are switched off on this server.", 404);
        if (!origin.IsUsable)
            return PasskeyResult<object>.Fail("origin", origin.Problem!, 400);
        if (Store.IsUnreadable)
            return PasskeyResult<object>.Fail("store",
                "Passkeys are unavailable right now. Ask an administrator to check the server log.", 503);

        var existing = Store.ListFor(user.Username);
        // This is an early refusal only. The count can change before the answer comes back, so
        // Store.Add checks the limit again.
        if (MaxPerUser > 0 && existing.Count >= MaxPerUser)
            return PasskeyResult<object>.Fail("limit",
                $"You can have at most {MaxPerUser} passkeys. Remove one first.", 409);

        // Sent as user.id. A sign-in answer's userHandle is mapped back to the account through
        // FindUserByHandle, so this value must stay the same for the account.
        var handle = Store.GetOrCreateUserHandle(user.Username);
        // Binds the challenge to this account and this rpId. CompleteRegistration refuses an
        // answer when either one differs.
        var challenge = _challenges.Issue(PasskeyCeremony.Registration, user.Username, origin.RpId);

        var options = new
        {
            rp = new { id = origin.RpId, name = string.IsNullOrWhiteSpace(_config.Title) ? "File Server" : _config.Title },
            user = new
            {
                id = Base64Url.Encode(handle),
                name = user.Username,
                displayName = user.Username,
            },
            challenge,
            pubKeyCredParams = new object[]
            {
                new { type = "public-key", alg = -7 },
                new { type = "public-key", alg = -257 },
            },
            timeout = TimeoutMs,
            excludeCredentials = existing.Select(r => new
            {
                type = "public-key",
                id = r.Id,
                transports = r.Transports,
            }).ToArray(),
            authenticatorSelection = new
            {
                residentKey = "preferred",
                requireResidentKey = false,
                userVerification = _config.PasskeyRequireUserVerification ? "required" : "preferred",
            },
            attestation = "none",
            extensions = new { credProps = true },
        };
        return PasskeyResult<object>.Success(options);
    }

    /// <summary>
    /// Check a finished key from a browser and, when it passes every check, write it
    /// on the account that was signed in when the options were made. No other name can be
    /// written here: the account is the one taken from the request's session.
    /// </summary>
    internal PasskeyResult<PasskeyInfo> CompleteRegistration(
        User user, JsonElement credential, string? name, PasskeyOriginInfo origin, string? ip)
    {
        // Refusals go through here to be logged. The disabled and origin refusals return without a
        // log line.
        PasskeyResult<PasskeyInfo> Refuse(string code, string message, int status = 400)
        {
            Log($"[Passkeys] registration refused ({code}) user={SafeText(user.Username)} ip={SafeText(ip)}");
            return PasskeyResult<PasskeyInfo>.Fail(code, message, status);
        }

        if (!IsEnabled)
            return PasskeyResult<PasskeyInfo>.Fail("disabled", "Passkeys are switched off on this server.", 404);
        if (!origin.IsUsable)
            return PasskeyResult<PasskeyInfo>.Fail("origin", origin.Problem!, 400);

        if (!string.Equals(Str(credential, "type"), "public-key", StringComparison.Ordinal))
            return Refuse("bad_type", "The browser sent an unexpected credential type.");
        if (Prop(credential, "response") is not { ValueKind: JsonValueKind.Object } response)
            return Refuse("malformed", "The browser sent an incomplete answer.");

        // Size caps bound the decoding before anything is parsed: 64 KiB for the client data and
        // the attestation, 1100 bytes for rawId.
        var clientData = Base64Url.TryDecode(Str(response, "clientDataJSON"), 64 * 1024);
        var attestationBytes = Base64Url.TryDecode(Str(response, "attestationObject"), 64 * 1024);
        var rawId = Base64Url.TryDecode(Str(credential, "rawId"), 1100);
        if (clientData == null || attestationBytes == null || rawId == null || rawId.Length == 0 ||
            !CollectedClientData.TryParse(clientData, out var collected) || collected == null)
            return Refuse("malformed", "The browser sent an incomplete answer.");

        if (!"webauthn.create".Equals(collected.Type, StringComparison.Ordinal))
            return Refuse("bad_type", "The browser sent an answer for another kind of request.");

        // The challenge is looked up by the value the browser signed inside clientDataJSON, and
        // only among registration ceremonies, so a sign-in challenge cannot complete a
        // registration.
        var pending = _challenges.Consume(collected.Challenge, PasskeyCeremony.Registration, out var expired);
        if (pending == null)
            return Refuse(expired ? "challenge_expired" : "challenge_unknown",
                expired ? "This request took too long. Start again." : "This request is not valid any more. Start again.");
        // A challenge issued to one account cannot be completed from another account's session.
        if (!string.Equals(pending.Username, user.Username, StringComparison.Ordinal))
            return Refuse("challenge_other_user", "This request is not valid any more. Start again.");
        // The rpId must be the same one the options were issued for.
        if (!string.Equals(pending.RpId, origin.RpId, StringComparison.Ordinal))
            return Refuse("rp_changed", "The address of the site changed during the request. Start again.");

        if (collected.CrossOrigin)
            return Refuse("cross_origin", "Passkeys cannot be created from inside another site's frame.");
        // The origin is normalized before an ordinal comparison. An origin that cannot be
        // normalized is refused.
        var browserOrigin = WebAuthn.NormalizeOrigin(collected.Origin);
        if (browserOrigin == null || !origin.Origins.Contains(browserOrigin, StringComparer.Ordinal))
            return Refuse("origin_mismatch", "The browser reported a different site address than this server expects.");

        if (!AttestationObject.TryParse(attestationBytes, out var attestation) || attestation == null)
            return Refuse("malformed", "The browser sent an incomplete answer.");
        // Only the "none" format with an empty statement is accepted; formats that
        // carry a certificate chain are refused outright.
        if (!string.Equals(attestation.Format, "none", StringComparison.Ordinal) || !attestation.StatementIsEmpty)
            return Refuse("unsupported_attestation",
                "This authenticator sent a certificate-based proof (attestation) that this server " +
                "does not accept. Try again with attestation turned off, or use another authenticator.");

        if (!AuthenticatorData.TryParse(attestation.AuthData, out var data, out var badPart) || data == null)
            return Refuse("malformed", "The browser sent an incomplete answer.");
        // The hash is compared in fixed time with the SHA-256 of the rpId this server expects.
        if (!CryptographicOperations.FixedTimeEquals(data.RpIdHash, WebAuthn.Sha256(origin.RpId)))
            return Refuse("rp_id_mismatch", "The passkey was made for a different site.");
        if (!data.UserPresent)
            return Refuse("user_presence", "The authenticator did not confirm that you were there.");
        // User verification is enforced at registration only when the server setting asks for it.
        if (_config.PasskeyRequireUserVerification && !data.UserVerified)
            return Refuse("user_verification",
                "This server requires the passkey to be unlocked with a fingerprint, face or PIN, and the authenticator did not do that.");

        if (!data.HasAttestedCredential || data.CredentialId == null || data.CredentialPublicKey == null)
            return Refuse("no_credential", "The answer carried no new passkey.");
        // Three forms of the id must agree: the one inside the signed authenticator data, rawId,
        // and the "id" string when one is sent. A missing "id" string is accepted.
        if (!CryptographicOperations.FixedTimeEquals(data.CredentialId, rawId))
            return Refuse("id_mismatch", "The credential ids in the answer do not agree.");
        var credentialId = Base64Url.Encode(data.CredentialId);
        var claimedId = Str(credential, "id");
        if (claimedId != null && !string.Equals(claimedId, credentialId, StringComparison.Ordinal))
            return Refuse("id_mismatch", "The credential ids in the answer do not agree.");

        if (!CosePublicKey.TryParse(data.CredentialPublicKey, out var publicKey, out var keyProblem) || publicKey == null)
            return Refuse("bad_key",
                $"The passkey uses a key type this server does not support ({keyProblem}). Supported: ES256 and RS256.");

        // Without a usable name, the default counts the account's current keys: with 2 stored, the
        // new key is "Passkey 3".
        var record = new PasskeyRecord
        {
            Id = credentialId,
            Username = user.Username,
            Name = CleanName(name) ?? DefaultName(user.Username),
            CreatedAt = DateTime.UtcNow,
            PublicKey = Base64Url.Encode(publicKey.Raw),
            Algorithm = publicKey.Algorithm,
            SignCount = data.SignCount,
            Transports = ReadTransports(response),
            BackupEligible = data.BackupEligible,
            BackupState = data.BackupState,
            Discoverable = ReadDiscoverable(credential),
            Attachment = ReadAttachment(credential),
            // All-zero means the maker withheld the real identity; it is kept as a
            // label only, not as a key.
            Aaguid = data.Aaguid != null && data.Aaguid.Any(b => b != 0)
                ? Convert.ToHexString(data.Aaguid).ToLowerInvariant()
                : null,
        };

        // Any result not named below is taken as added.
        switch (Store.Add(record, MaxPerUser))
        {
            case PasskeyStore.AddResult.Duplicate:
                return Refuse("duplicate", "This passkey is already registered.", 409);
            case PasskeyStore.AddResult.LimitReached:
                return Refuse("limit", $"You can have at most {MaxPerUser} passkeys. Remove one first.", 409);
            case PasskeyStore.AddResult.Unavailable:
                return Refuse("store",
                    "Passkeys are unavailable right now. Ask an administrator to check the server log.", 503);
        }

        Log($"[Passkeys] registered user={SafeText(user.Username)} ip={SafeText(ip)}");
        _users.PublishIdentityEvent("auth.passkey_registered", user.Username, user.Username,
            "Passkey added: " + record.Name, EventData(ip));
        return PasskeyResult<PasskeyInfo>.Success(PasskeyStore.ToInfo(record));
    }

    // ------------------------------------------------------------------ ceremony: sign-in

    /// <summary>
    /// Hand out the options for a sign-in. <paramref name="username"/> is optional but,
    /// when it is given and the name is not a real account with passkeys, the list handed
    /// out is made up — identical in shape to one for a real account — so the answer does
    /// not say which names are real.
    /// </summary>
    internal PasskeyResult<object> BeginAuthentication(string? username, PasskeyOriginInfo origin)
    {
        if (!IsEnabled)
            return PasskeyResult<object>.Fail("disabled", "Passkeys are switched off on this server.", 404);
        if (!origin.IsUsable)
            return PasskeyResult<object>.Fail("origin", origin.Problem!, 400);
        if (Store.IsUnreadable)
            return PasskeyResult<object>.Fail("store", "Passkeys are unavailable right now.", 503);

        // A blank name is treated as no name at all. So is a name longer than 128 characters,
        // which leaves the options without an allow list.
        username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();
        if (username != null && username.Length > 128)
            username = null;

        // A dictionary rather than an anonymous object so that the allow list can be
        // left out entirely when no name was given.
        object[]? allow = null;
        string? bound = null;
        if (username != null)
        {
            var user = _users.GetUser(username);
            // An unknown account and a real account with no passkeys both take the decoy path.
            var records = user != null ? Store.ListFor(user.Username) : new List<PasskeyRecord>();
            if (records.Count > 0)
            {
                // Only when it is really bound: a made-up list does not mean the ceremony
                // must end with the same person.
                bound = user!.Username;
                allow = records.Select(r => (object)new
                {
                    type = "public-key",
                    id = r.Id,
                    transports = r.Transports,
                }).ToArray();
            }
            else
            {
                allow = Decoys(username);
            }
        }

        // bound stays null when no name was given or a decoy list was sent. Completion then
        // accepts a passkey of any account.
        var challenge = _challenges.Issue(PasskeyCeremony.Authentication, bound, origin.RpId);

        var options = new Dictionary<string, object?>
        {
            ["challenge"] = challenge,
            ["rpId"] = origin.RpId,
            ["timeout"] = TimeoutMs,
            ["userVerification"] = _config.PasskeyRequireUserVerification ? "required" : "preferred",
        };
        // With no allow list, the browser offers whatever discoverable passkeys it holds for the
        // rpId.
        if (allow != null)
            options["allowCredentials"] = allow;
        return PasskeyResult<object>.Success(options);
    }

    /// <summary>
    /// Made-up but not random per call: the same made-up name always gets the same
    /// made-up list in the same order, so two tries cannot be told apart by the name.
    /// </summary>
    private object[] Decoys(string username)
    {
        // Keyed with the per-process secret, so the lists are stable until the process restarts
        // and then change.
        using var mac = new HMACSHA256(_decoyKey);
        byte[] Next(int index) => mac.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes("decoy|" + index + "|" + username.ToLowerInvariant()));

        var first = mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("decoy|" + username.ToLowerInvariant()));
        // One or two entries, picked by the lowest bit of the first hash byte. For example, a
        // first byte of 43 gives 43 % 2 = 1, so the count is 2.
        var count = 1 + (first[0] % 2);
        var list = new List<object>();
        for (var index = 0; index < count; index++)
        {
            // Each id is a 32-byte HMAC output, so it has the length of a plausible credential id.
            var id = Base64Url.Encode(Next(index));
            list.Add(new
            {
                type = "public-key", id,
                transports = new[] { "internal", "hybrid", "usb" },
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Check a signed sign-in answer and, when it passes every check, open a session for
    /// the account the passkey belongs to.
    /// </summary>
    internal PasskeyLoginOutcome CompleteAuthentication(JsonElement credential, PasskeyOriginInfo origin, LoginClient client)
    {
        // Stays null until the credential is found. Earlier refusals are logged and published with
        // no account.
        string? knownUser = null;

        PasskeyLoginOutcome Refuse(string code, string? message = null, int status = 401)
        {
            var failure = new PasskeyFailure(code, message ?? GenericLoginFailure, status);
            Log($"[Passkeys] sign-in refused ({code}) user={SafeText(knownUser)} ip={SafeText(client.Address)}");
            _users.PublishIdentityEvent("auth.login_failed", knownUser, null,
                "Passkey sign-in failed (" + code + ")", EventData(client.Address, code));
            return new PasskeyLoginOutcome { Failure = failure, Username = knownUser };
        }

        // These three return without going through Refuse, so they produce no log line and no
        // failed-login event.
        if (!IsEnabled)
            return new PasskeyLoginOutcome { Failure = new PasskeyFailure("disabled", "Passkeys are switched off on this server.", 404) };
        if (!origin.IsUsable)
            return new PasskeyLoginOutcome { Failure = new PasskeyFailure("origin", origin.Problem!, 400) };
        if (Store.IsUnreadable)
            return new PasskeyLoginOutcome { Failure = new PasskeyFailure("store", "Passkeys are unavailable right now.", 503) };

        if (!string.Equals(Str(credential, "type"), "public-key", StringComparison.Ordinal))
            return Refuse("bad_type");
        if (Prop(credential, "response") is not { ValueKind: JsonValueKind.Object } response)
            return Refuse("malformed");

        var clientData = Base64Url.TryDecode(Str(response, "clientDataJSON"), 64 * 1024);
        var authData = Base64Url.TryDecode(Str(response, "authenticatorData"), 64 * 1024);
        var signature = Base64Url.TryDecode(Str(response, "signature"), 64 * 1024);
        var rawId = Base64Url.TryDecode(Str(credential, "rawId"), 1100);
        if (clientData == null || authData == null || signature == null || rawId == null || rawId.Length == 0 ||
            !CollectedClientData.TryParse(clientData, out var collected) || collected == null)
            return Refuse("malformed");

        if (!"webauthn.get".Equals(collected.Type, StringComparison.Ordinal))
            return Refuse("bad_type");

        var pending = _challenges.Consume(collected.Challenge, PasskeyCeremony.Authentication, out var expired);
        if (pending == null)
            return Refuse(expired ? "challenge_expired" : "challenge_unknown");
        // The account binding is checked further down, once the credential's owner is known.
        if (!string.Equals(pending.RpId, origin.RpId, StringComparison.Ordinal))
            return Refuse("rp_changed");
        if (collected.CrossOrigin)
            return Refuse("cross_origin");
        var browserOrigin = WebAuthn.NormalizeOrigin(collected.Origin);
        if (browserOrigin == null || !origin.Origins.Contains(browserOrigin, StringComparer.Ordinal))
            return Refuse("origin_mismatch");

        // The lookup id comes from the rawId bytes. The "id" string only has to agree with it.
        var credentialId = Base64Url.Encode(rawId);
        var claimedId = Str(credential, "id");
        if (claimedId != null && !string.Equals(claimedId, credentialId, StringComparison.Ordinal))
            return Refuse("id_mismatch");

        var record = Store.Find(credentialId);
        if (record == null)
            return Refuse("unknown_credential");
        knownUser = record.Username;
        // A challenge bound to a name accepts only that account's passkeys.
        if (pending.Username != null && !string.Equals(pending.Username, record.Username, StringComparison.Ordinal))
            return Refuse("wrong_user");

        var userHandle = Str(response, "userHandle");
        if (!string.IsNullOrEmpty(userHandle))
        {
            // Some authenticators send it even when it is not asked for; when they do,
            // it must name the account the record belongs to.
            var handle = Base64Url.TryDecode(userHandle, 128);
            if (handle == null || !string.Equals(Store.FindUserByHandle(handle), record.Username, StringComparison.Ordinal))
                return Refuse("user_handle_mismatch");
        }

        // A sign-in answer must not carry a new credential.
        if (!AuthenticatorData.TryParse(authData, out var data, out _) || data == null || data.HasAttestedCredential)
            return Refuse("malformed");
        if (!CryptographicOperations.FixedTimeEquals(data.RpIdHash, WebAuthn.Sha256(origin.RpId)))
            return Refuse("rp_id_mismatch");
        if (!data.UserPresent)
            return Refuse("user_presence");

        // The stored key is parsed again on every sign-in. A record whose key no longer parses is
        // refused.
        if (!CosePublicKey.TryParse(Base64Url.TryDecode(record.PublicKey, 4096), out var publicKey, out _) || publicKey == null)
            return Refuse("bad_key");
        // What the key signed: the authenticator data followed by the hash of the
        // client data.
        var signedData = WebAuthn.Concat(authData, WebAuthn.Sha256(clientData));
        if (!publicKey.Verify(signedData, signature))
            return Refuse("bad_signature");

        // The account may have been deleted while its passkey record remains.
        var user = _users.GetUser(record.Username);
        if (user == null)
            return Refuse("no_account");
        // Reached only after the signature has been checked, so this specific 403 is shown only to
        // someone holding the key. It is logged but publishes no failed-login event.
        if (!user.IsActive)
        {
            Log($"[Passkeys] sign-in refused (account disabled) user={SafeText(user.Username)} ip={SafeText(client.Address)}");
            return new PasskeyLoginOutcome
            {
                Username = user.Username,
                Failure = new PasskeyFailure("account_disabled", "User account is disabled", 403),
            };
        }
        // Same handling as a disabled account: a specific 403 and no failed-login event.
        if (user.MustChangePassword)
        {
            Log($"[Passkeys] sign-in refused (password change pending) user={SafeText(user.Username)} ip={SafeText(client.Address)}");
            return new PasskeyLoginOutcome
            {
                Username = user.Username,
                Failure = new PasskeyFailure("must_change_password",
                    "Your administrator asked you to choose a new password. Sign in with your password first.", 403),
            };
        }

        // Passed on to the session and reported back, so callers can tell a verified key from a
        // presence-only one.
        var unlocked = data.UserVerified;
        if (!unlocked)
        {
            if (_config.PasskeyRequireUserVerification)
                return Refuse("user_verification", "This server requires the passkey to be unlocked with a fingerprint, face or PIN.");
            // A passkey used without an unlock is a single factor, so it cannot stand
            // in for an account that needs two.
            if (user.TwoFactorEnabled || _users.RequireTwoFactor)
                return Refuse("user_verification", "This account needs a passkey that is unlocked with a fingerprint, face or PIN.");
        }

        // Runs after every other check. False with cloned set means the counter did not move
        // forward. Any other false is treated as the credential no longer being there.
        if (!Store.TryRecordUse(credentialId, data.SignCount, data.BackupState, out var cloned))
        {
            if (cloned)
            {
                Log($"[Passkeys] sign-in refused (counter went backwards: possible cloned authenticator) user={SafeText(user.Username)} ip={SafeText(client.Address)}");
                return Refuse("counter_rollback");
            }
            return Refuse("unknown_credential");
        }
        // Only now, with every check above passed, is a session opened.
        var result = _users.SignInWithPasskey(user.Username, client, unlocked);
        // A result marked successful but without a token is still refused.
        if (!result.Success || string.IsNullOrEmpty(result.SessionToken))
            return Refuse(result.FailureReason == AuthFailureReason.AccountDisabled ? "account_disabled" : "no_session");

        Log($"[Passkeys] sign-in ok user={SafeText(user.Username)} uv={unlocked} ip={SafeText(client.Address)}");
        return new PasskeyLoginOutcome
        {
            Ok = true,
            Username = user.Username,
            SessionToken = result.SessionToken,
            UserVerified = unlocked,
        };
    }

    // ------------------------------------------------------------------ management from inside an account

    /// <summary>The passkeys this account has.</summary>
    public List<PasskeyInfo> List(string username) => Store.ListFor(username).Select(PasskeyStore.ToInfo).ToList();

    /// <summary>Give one of the account's passkeys a new name.</summary>
    public bool Rename(string username, string id, string? name, string? actor, string? ip)
    {
        // A name that cleans down to nothing is refused with the same false as an id that is not
        // found.
        var clean = CleanName(name);
        if (clean == null || !Store.Rename(username, id, clean))
            return false;
        _users.PublishIdentityEvent("auth.passkey_renamed", actor ?? username, username,
            "Passkey renamed: " + clean, EventData(ip));
        return true;
    }

    /// <summary>
    /// Delete one of this account's passkeys. <c>actor</c> names who asked; the account
    /// itself when it is null.
    /// </summary>
    public bool Remove(string username, string id, string? actor, string? ip)
    {
        // The store receives both the account and the id.
        var record = Store.Remove(username, id);
        if (record == null)
            return false;
        Log($"[Passkeys] removed user={SafeText(username)} by={SafeText(actor ?? username)} ip={SafeText(ip)}");
        _users.PublishIdentityEvent("auth.passkey_removed", actor ?? username, username,
            "Passkey removed: " + record.Name, EventData(ip));
        return true;
    }

    /// <summary>
    /// Delete every passkey of this account at once. One event rather than one per key.
    /// </summary>
    public int RemoveAll(string username, string? actor, string? ip)
    {
        // The count is read before the removal so the log and the event can report it. With 0
        // keys, nothing is logged or published.
        var count = Store.ListFor(username).Count;
        if (count == 0)
            return 0;
        Store.RemoveAll(username);
        Log($"[Passkeys] removed all ({count}) user={SafeText(username)} by={SafeText(actor)} ip={SafeText(ip)}");
        _users.PublishIdentityEvent("auth.passkey_removed", actor ?? username, username,
            $"All passkeys removed ({count})", EventData(ip));
        return count;
    }

    /// <summary>
    /// The body of a passkey event: which way it went, from where, and why it failed.
    /// </summary>
    private static Dictionary<string, object?> EventData(string? ip, string? reason = null)
    {
        var data = new Dictionary<string, object?> { ["method"] = "passkey" };
        if (!string.IsNullOrEmpty(ip))
            data["ip"] = ip;
        // Only failures carry a reason.
        if (reason != null)
            data["reason"] = reason;
        return data;
    }

    /// <summary>
    /// Control characters are removed, not replaced: "Work\tKey" becomes "WorkKey".
    /// </summary>
    internal static string? CleanName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        var clean = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Cut to 64 characters, then trimmed again so a cut that lands after a space leaves no
        // trailing blank. The result can be shorter than 64.
        if (clean.Length > MaxNameLength)
            clean = clean[..MaxNameLength].Trim();
        return clean.Length == 0 ? null : clean;
    }

    private string DefaultName(string username)
        => "Passkey " + (Store.CountFor(username) + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>For log lines: controls removed and length kept short.</summary>
    private static string SafeText(string? value)
        => string.IsNullOrEmpty(value) ? string.Empty : new string(value.Where(c => !char.IsControl(c)).Take(MaxNameLength).ToArray());

    // ------------------------------------------------------------------ small helpers

    private static JsonElement? Prop(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// A property that is missing or not a string comes back as null, so callers treat a wrong type
    /// like an absent one.
    /// </summary>
    private static string? Str(JsonElement element, string name)
    {
        var value = Prop(element, name);
        return value is { ValueKind: JsonValueKind.String } ? value.Value.GetString() : null;
    }

    /// <summary>
    /// The transport hint names this server knows. Anything else is dropped rather than
    /// echoed back in the allow list of later ceremonies.
    /// </summary>
    private static readonly HashSet<string> KnownTransports =
        new(StringComparer.Ordinal) { "usb", "nfc", "ble", "internal", "hybrid", "smart-card" };

    /// <summary>
    /// Keeps only known names, drops duplicates, and stops at 8 entries.
    /// </summary>
    private static List<string> ReadTransports(JsonElement response)
    {
        var list = new List<string>();
        if (Prop(response, "transports") is { ValueKind: JsonValueKind.Array } array)
        {
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    continue;
                var value = item.GetString();
                if (value != null && KnownTransports.Contains(value) && !list.Contains(value) && list.Count < 8)
                    list.Add(value);
            }
        }
        return list;
    }

    /// <summary>
    /// Whether the browser reported the passkey as discoverable (credProps.rk); null
    /// when it did not say.
    /// </summary>
    private static bool? ReadDiscoverable(JsonElement credential)
    {
        // Any rk value other than true or false counts as not reported.
        if (Prop(credential, "clientExtensionResults") is { } results &&
            Prop(results, "credProps") is { ValueKind: JsonValueKind.Object } props)
        {
            if (Prop(props, "rk") is { ValueKind: JsonValueKind.True })
                return true;
            if (Prop(props, "rk") is { ValueKind: JsonValueKind.False })
                return false;
        }
        return null;
    }

    private static string? ReadAttachment(JsonElement credential)
    {
        var value = Str(credential, "authenticatorAttachment");
        // Any other value is stored as null.
        return value is "platform" or "cross-platform" ? value : null;
    }
}
