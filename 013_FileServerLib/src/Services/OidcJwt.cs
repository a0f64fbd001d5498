using System.Security.Cryptography;
using System.Text.Json;

namespace FileServerLib.Services;

/// <summary>Stateless JOSE/JWS helpers for the OIDC sign-in flow (kept separate from the service
/// so the signature + claim rules stay directly unit-testable).</summary>
internal static class OidcJwt
{
    /// <summary>Hard ceiling on the raw token size — OIDC id_tokens are a couple of kB at most.</summary>
    public const int MaxTokenChars = 16 * 1024;
    private const int MaxHeaderBytes = 2048;
    private const int MinRsaBits = 2048;

    /// <summary>Only these two algorithms are accepted. <c>none</c>, and any HS*/PS*/ED* value (or a
    /// missing/odd <c>alg</c>), are rejected outright — no algorithm negotiation, ever.</summary>
    public static bool IsAllowedAlgorithm(string alg) =>
        alg == "RS256" || alg == "ES256";

    /// <summary>base64url → bytes. “alphanumerics and -/” only, correct padding where required
    /// (4k+3 chars → 3 bytes, 4k+2 → 2 bytes, 4k+1 → malformed). Whitespace and padding chars are
    /// not accepted in the input — both are valid in strict base64url only at the ends, and the
    /// callers control both.</summary>
    public static byte[]? Base64UrlDecode(string text)
    {
        // Null and empty both return null, so an empty segment such as the middle one in "a..b"
        // counts as malformed.
        if (string.IsNullOrEmpty(text)) return null;
        var sb = new System.Text.StringBuilder(text.Length + 4);
        foreach (char c in text)
        {
            if (c == '-') sb.Append('+');
            else if (c == '_') sb.Append('/');
            else if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
            else return null; // '=' or anything else: strict
        }
        // Padding is rebuilt from the length. For example, 22 chars get "==" (24 chars, 16 bytes)
        // and 43 chars get "=" (44 chars, 32 bytes).
        switch (sb.Length % 4)
        {
            case 2: sb.Append("=="); break;
            case 3: sb.Append('='); break;
            case 0: break;
            default: return null; // length 4k+1 can never hold whole bytes
        }
        // Any remaining decode error comes back as null and never reaches the caller as an
        // exception.
        try { return Convert.FromBase64String(sb.ToString()); }
        catch (FormatException) { return null; }
    }

    public static string Base64UrlEncode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Splits and JSON-parses the three segments. <paramref name="reason"/> carries the
    /// <c>validation_failed:</c> category for logs. No signature check happens here.</summary>
    public static OidcParsedJwt? TryParse(string token, out string reason)
    {
        // Every early return reports "malformed" unless a more specific reason is set first.
        // Success clears it to empty.
        reason = "malformed";
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenChars) return null;
        // Split keeps empty segments, so "a.b." still yields three parts and fails later on the
        // empty signature.
        string[] parts = token.Split('.');
        if (parts.Length != 3) return null; // JWE (5 parts) and JWS-JSON both land here
        byte[]? headerBytes = Base64UrlDecode(parts[0]);
        byte[]? payloadBytes = Base64UrlDecode(parts[1]);
        if (headerBytes is null || payloadBytes is null) return null;
        // Checked before JSON parsing, so an oversized header never reaches the reader. The token
        // as a whole is already capped at MaxTokenChars characters.
        if (headerBytes.Length > MaxHeaderBytes) return null;

        string alg; string? kid;
        try
        {
            using var header = JsonDocument.Parse(headerBytes,
                new JsonDocumentOptions { MaxDepth = 8 });
            if (header.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!header.RootElement.TryGetProperty("alg", out var algElem) || algElem.ValueKind != JsonValueKind.String)
            {
                reason = "alg";
                return null;
            }
            alg = algElem.GetString() ?? string.Empty;
            if (!IsAllowedAlgorithm(alg))
            {
                reason = "alg";
                return null;
            }
            // Any "crit" member fails, whatever its value, because no header extension is
            // understood.
            if (header.RootElement.TryGetProperty("crit", out _))
            {
                reason = "crit";
                return null;
            }
            kid = null;
            // A non-string kid counts as absent. Only a string kid over 256 chars rejects the
            // token, and then as "malformed".
            if (header.RootElement.TryGetProperty("kid", out var kidElem) && kidElem.ValueKind == JsonValueKind.String)
            {
                kid = kidElem.GetString();
                if (kid != null && kid.Length > 256) return null;
            }
        }
        catch (JsonException) { return null; }

        // The signature is decoded only after the header passes, so a bad algorithm reports "alg"
        // even when the signature segment is broken too.
        byte[]? signature = Base64UrlDecode(parts[2]);
        if (signature is null || signature.Length == 0) return null;

        // Not wrapped in using. On success, ownership passes to the returned OidcParsedJwt and the
        // caller must dispose it.
        JsonDocument payload;
        try
        {
            payload = JsonDocument.Parse(payloadBytes, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException) { return null; }
        if (payload.RootElement.ValueKind != JsonValueKind.Object)
        {
            // Disposed here because no result object will take ownership of it.
            payload.Dispose();
            return null;
        }

        reason = string.Empty;
        return new OidcParsedJwt
        {
            Algorithm = alg,
            Kid = kid,
            SigningInput = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
            Signature = signature,
            Payload = payload,
        };
    }

    /// <summary>Verifies the JWS signature with a already-selected key. A key whose <c>alg</c> or
    /// <c>kty</c> doesn't fit the token's algorithm is refused — an EC token can never be verified
    /// with an RSA key (algorithm-confusion defence).</summary>
    public static bool VerifySignature(OidcParsedJwt jwt, OidcSigningKey key)
    {
        try
        {
            if (!KeyFitsAlgorithm(key, jwt.Algorithm)) return false;
            if (jwt.Algorithm == "RS256")
            {
                using var rsa = RSA.Create();
                rsa.ImportParameters(key.Rsa!.Value);
                return rsa.VerifyData(jwt.SigningInput, jwt.Signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            // Only ES256 reaches this point. Its signature is r and s as two 32-byte halves, so
            // any other length, DER included, is refused before verifying.
            if (jwt.Signature.Length != 64) return false; // P-256 r||s, never DER, never RS*
            using var ec = ECDsa.Create(key.Ec!.Value);
            return ec.VerifyData(jwt.SigningInput, jwt.Signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException
            or NotSupportedException)
        {
            // Only the listed exception types turn into false. Any other exception still
            // propagates.
            return false; // malformed JWK / unsupported key → treat as unverifiable, never throw up
        }
    }

    /// <summary>Key material exists for the token's alg, and the key's declared alg (when present)
    /// doesn't contradict it.</summary>
    public static bool KeyFitsAlgorithm(OidcSigningKey key, string alg)
    {
        // A key without "alg" may serve either algorithm. One that declares it must match exactly
        // and case-sensitively, so "rs256" is refused.
        if (key.Alg != null && !string.Equals(key.Alg, alg, StringComparison.Ordinal)) return false;
        return alg switch
        {
            "RS256" => key.Kty == "RSA" && key.Rsa.HasValue,
            "ES256" => key.Kty == "EC" && key.Ec.HasValue,
            _ => false,
        };
    }

    /// <summary>Turns a cached/fetched JWKS document into verification keys. Entries that are
    /// malformed, have unsupported key sizes, or aren't signing keys are skipped silently —
    /// a broken key must never take the rest of the set down.</summary>
    public static List<OidcSigningKey> ParseJwks(string json)
    {
        var keys = new List<OidcSigningKey>();
        // Unlike a bad individual key, invalid JSON or a missing "keys" array throws to the caller
        // instead of yielding an empty list.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("keys", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
            throw new JsonException("No keys array");
        // The counter also counts non-object and skipped entries, so only the first 64 array items
        // are ever examined.
        int count = 0;
        foreach (var k in arr.EnumerateArray())
        {
            if (++count > 64) break; // JWKS sets are small; cap the work a hostile IdP can force
            if (k.ValueKind != JsonValueKind.Object) continue;
            string? kty = Str(k, "kty");
            // A missing "use" is accepted as a signing key. Only an explicit value other than
            // "sig" is skipped.
            string? use = Str(k, "use");
            if (use != null && use != "sig") continue; // explicit encryption keys are not for us
            string? kid = Str(k, "kid");
            string? jwkAlg = Str(k, "alg");
            try
            {
                // A missing or unknown kty falls through both branches and adds nothing.
                if (kty == "RSA")
                {
                    byte[]? n = Base64UrlDecode(Str(k, "n") ?? string.Empty);
                    byte[]? e = Base64UrlDecode(Str(k, "e") ?? string.Empty);
                    if (n is null || e is null) continue;
                    // Measured in whole bytes after stripping leading zeros: a 256-byte modulus
                    // passes and a 255-byte one is skipped.
                    if (TrimLeadingZeros(n).Length * 8 < MinRsaBits) continue; // §4.5: ≥ 2048-bit modulus
                    keys.Add(new OidcSigningKey
                    {
                        Kid = kid, Kty = "RSA", Alg = jwkAlg,
                        Rsa = new RSAParameters
                        {
                            Modulus = TrimLeadingZeros(n),
                            Exponent = TrimLeadingZeros(e),
                        },
                    });
                }
                else if (kty == "EC")
                {
                    if (Str(k, "crv") != "P-256") continue; // §4.5: P-256 only
                    byte[]? x = Base64UrlDecode(Str(k, "x") ?? string.Empty);
                    byte[]? y = Base64UrlDecode(Str(k, "y") ?? string.Empty);
                    // Fixed coordinate size: an X/Y of the wrong width is a malformed point.
                    if (x is null || y is null || x.Length != 32 || y.Length != 32) continue;
                    var ecp = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
                    using (var check = ECDsa.Create(ecp)) { /* catches off-curve points via the ECDsa provider */ }
                    keys.Add(new OidcSigningKey { Kid = kid, Kty = "EC", Alg = jwkAlg, Ec = ecp });
                }
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
            {
                // skip this key only
            }
        }
        return keys;
    }

    /// <summary>ASN.1 INTEGERs carry a leading 0x00 when the high bit would otherwise be set; JWK
    /// guidance suggests doing that pre-encoding. Harmless either way, so normalised away.</summary>
    private static byte[] TrimLeadingZeros(byte[] value)
    {
        // At least one byte is always kept, so [00 00] becomes [00]. The input array itself is
        // returned when nothing is trimmed.
        int i = 0;
        while (i < value.Length - 1 && value[i] == 0) i++;
        return i == 0 ? value : value[i..];
    }

    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Applies §7.2's validation table. Returns the failed check's name (for the
    /// <c>validation_failed:</c> log category) or null when every check passes.</summary>
    public static string? ValidateClaims(JsonElement payload, OidcExpectations expect, DateTimeOffset now)
    {
        // Checks run in a fixed order and only the first failing name is reported. Skew lets exp
        // lag and nbf/iat lead by that many seconds.
        double skew = expect.Skew.TotalSeconds;
        long t = now.ToUnixTimeSeconds();

        // iss — exact string, no canonicalisation.
        if (!payload.TryGetProperty("iss", out var iss) || iss.ValueKind != JsonValueKind.String
            || !string.Equals(iss.GetString(), expect.Issuer, StringComparison.Ordinal))
            return "iss";

        // aud — must CONTAIN our client id; string or array only, every member a string.
        if (!payload.TryGetProperty("aud", out var aud)) return "aud";
        var audiences = new List<string>();
        if (aud.ValueKind == JsonValueKind.String)
        {
            audiences.Add(aud.GetString() ?? string.Empty);
        }
        else if (aud.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in aud.EnumerateArray())
            {
                // One non-string member rejects the whole array rather than being skipped.
                if (a.ValueKind != JsonValueKind.String) return "aud";
                audiences.Add(a.GetString() ?? string.Empty);
            }
        }
        else
        {
            return "aud";
        }
        // An empty array can never contain the client id, so it fails here. The match is ordinal.
        if (!audiences.Contains(expect.ClientId, StringComparer.Ordinal)) return "aud";

        // azp — multi-audience tokens must name us in azp; a wrong azp is rejected outright.
        if (payload.TryGetProperty("azp", out var azp))
        {
            // When azp is present it must equal our client id, even on a single-audience token.
            if (azp.ValueKind != JsonValueKind.String
                || !string.Equals(azp.GetString(), expect.ClientId, StringComparison.Ordinal))
                return "azp";
        }
        else if (audiences.Count > 1)
        {
            // Two or more audiences without azp fail. A duplicated ["id","id"] also counts as two.
            return "azp";
        }

        // exp — required, with skew.
        if (!TryNumber(payload, "exp", out double exp)) return "exp";
        // With a 60 s skew, exp 1000 still passes when now is 1060 and fails from 1061.
        if (exp + skew < t) return "exp";
        // nbf / iat, when present, are validated the same way (not optional).
        if (payload.TryGetProperty("nbf", out _))
        {
            // A present nbf that is not a finite number fails, the same as one too far ahead.
            if (!TryNumber(payload, "nbf", out double nbf) || nbf - skew > t) return "nbf";
        }
        if (payload.TryGetProperty("iat", out _))
        {
            if (!TryNumber(payload, "iat", out double iat) || iat - skew > t) return "iat";
        }

        // nonce — required, strict byte equality.
        if (!payload.TryGetProperty("nonce", out var nonce) || nonce.ValueKind != JsonValueKind.String) return "nonce";
        byte[] got = System.Text.Encoding.UTF8.GetBytes(nonce.GetString() ?? string.Empty);
        byte[] expected = System.Text.Encoding.UTF8.GetBytes(expect.Nonce);
        if (got.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(got, expected))
            return "nonce";

        // sub — required, non-empty, at most 255 characters.
        if (!payload.TryGetProperty("sub", out var sub) || sub.ValueKind != JsonValueKind.String) return "sub";
        string? subText = sub.GetString();
        // Length is counted in UTF-16 units, so 128 characters outside the BMP already count as
        // 256.
        if (string.IsNullOrEmpty(subText) || subText.Length > 255) return "sub";

        return null;
    }

    private static bool TryNumber(JsonElement payload, string name, out double value)
    {
        value = 0;
        // Only JSON numbers count. A numeric string such as "1000" fails, as does any non-finite
        // value.
        return payload.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetDouble(out value) && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
