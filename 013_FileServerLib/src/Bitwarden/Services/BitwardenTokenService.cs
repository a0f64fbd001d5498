/*
 * Mints and checks HMAC-SHA256 tokens from one signing key. Access and refresh tokens are
 * JWT-shaped, built by Encode with the key itself and checked by Validate for signature and
 * expiry; other claims such as scope, device and sstamp are left for the caller to inspect.
 * Download tokens have the form exp.accountId.signature and are signed with a second key derived
 * from the first. Their signature covers a resource string, the expiry and the account id, so
 * validation must be given the same resource used when issuing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;

namespace FileServerLib.Bitwarden.Services
{
    /// <summary>
    /// Issues and validates the HS256 JWTs used both as Bitwarden access/refresh
    /// tokens and as the short-lived signed URLs that gate file downloads.
    /// </summary>
    public sealed class BitwardenTokenService
    {
        // Lifetime of every issued refresh token.
        public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// Raw signing key bytes for access and refresh tokens.
        /// </summary>
        private readonly byte[] _secret;
        private readonly byte[] _downloadKey;
        private readonly string _issuer;

        public BitwardenTokenService(string signingKey, string issuer)
        {
            _secret = Encoding.UTF8.GetBytes(signingKey);
            // Domain-separated from the bearer key via a fresh HMAC step: a
            // token minted here must never validate as a Bitwarden bearer token.
            using var kdf = new HMACSHA256(_secret);
            // The derived key is HMAC-SHA256(secret, label). DownloadSignature alone uses it, and
            // HmacSha256 alone uses _secret.
            _downloadKey = kdf.ComputeHash(Encoding.UTF8.GetBytes("bw-download-token-v1"));
            _issuer = issuer;
        }

        public string IssueAccessToken(BwAccount account, string deviceId, TimeSpan lifetime)
        {
            // nbf and exp are whole Unix seconds.
            var now = DateTimeOffset.UtcNow;
            var payload = new JsonObject
            {
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.Add(lifetime).ToUnixTimeSeconds(),
                ["iss"] = _issuer,
                ["sub"] = account.Id,
                ["premium"] = true,
                ["name"] = account.Name ?? account.Email,
                ["email"] = account.Email,
                ["email_verified"] = true,
                ["sstamp"] = account.SecurityStamp,
                ["device"] = deviceId,
                ["scope"] = new JsonArray("api", "offline_access"),
                ["amr"] = new JsonArray("Application")
            };
            return Encode(payload);
        }

        public string IssueRefreshToken(BwAccount account, string deviceId)
            => IssueRefreshToken(account, deviceId, jti: null, familyId: null, issuedAt: DateTimeOffset.UtcNow);

        /// <summary>
        /// jti and fam are optional; when given they are written into the token.
        /// </summary>
        public string IssueRefreshToken(BwAccount account, string deviceId, string? jti, string? familyId, DateTimeOffset issuedAt)
        {
            // Every binding claim (sub/device/sstamp) lives inside the signed
            // envelope, so none of them can be altered without breaking the MAC.
            var payload = new JsonObject
            {
                ["nbf"] = issuedAt.ToUnixTimeSeconds(),
                ["exp"] = issuedAt.Add(RefreshLifetime).ToUnixTimeSeconds(),
                ["iss"] = _issuer,
                ["sub"] = account.Id,
                ["sstamp"] = account.SecurityStamp,
                ["device"] = deviceId,
                ["scope"] = "refresh"
            };
            // Empty strings are treated like null, so the claim is left out.
            if (!string.IsNullOrEmpty(jti)) payload["jti"] = jti;
            if (!string.IsNullOrEmpty(familyId)) payload["fam"] = familyId;
            return Encode(payload);
        }

        public JsonObject? Validate(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // The signature is checked before the payload is decoded, so unsigned or altered
            // payloads are never parsed. The header part is never examined.
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            var signingInput = parts[0] + "." + parts[1];
            var expected = Base64UrlEncode(HmacSha256(signingInput));
            if (!FixedTimeEquals(expected, parts[2])) return null;
            JsonObject? node;
            try
            {
                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                node = JsonNode.Parse(payloadJson) as JsonObject;
            }
            catch
            {
                return null;
            }
            if (node == null) return null;
            long exp;
            // A missing exp reads as 0, so the token is treated as expired. A non-numeric exp is
            // rejected.
            try { exp = node["exp"]?.GetValue<long>() ?? 0; }
            catch { return null; }
            // Only exp is enforced here, and a token is rejected from its exact expiry second
            // onward.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp) return null;
            return node;
        }

        // Per-blob download signature. Subject = resource + exp + accountId, so
        // a token only grants access to its own resource and only within its
        // own account. A leaked token stops working when it expires.
        public string IssueDownloadToken(string accountId, string resource, TimeSpan lifetime)
        {
            // E.g. now = 1000 s and lifetime = 300 s give exp 1300, and the token reads
            // "1300.<accountId>.<sig>".
            var exp = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
            var sig = Base64UrlEncode(DownloadSignature(resource, exp, accountId));
            return $"{exp}.{accountId}.{sig}";
        }

        public bool TryValidateDownloadToken(string? token, string resource, out string accountId)
        {
            accountId = string.Empty;
            // The length cap bounds the work done before splitting and hashing.
            if (string.IsNullOrEmpty(token) || token.Length > 256) return false;
            var parts = token.Split('.');
            if (parts.Length != 3 || !long.TryParse(parts[0], out var exp)) return false;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp) return false;
            // The account id is checked with BwIds.IsSafe before it is used or returned.
            if (!BwIds.IsSafe(parts[1])) return false;
            var expected = Base64UrlEncode(DownloadSignature(resource, exp, parts[1]));
            if (!FixedTimeEquals(expected, parts[2])) return false;
            accountId = parts[1];
            return true;
        }

        private byte[] DownloadSignature(string resource, long exp, string accountId)
        {
            using var hmac = new HMACSHA256(_downloadKey);
            // The signed message is resource|exp|accountId. Changing any of the three changes the
            // signature.
            return hmac.ComputeHash(Encoding.UTF8.GetBytes($"{resource}|{exp}|{accountId}"));
        }

        private string Encode(JsonObject payload)
        {
            var header = new JsonObject { ["alg"] = "HS256", ["typ"] = "JWT" };
            var headerPart = Base64UrlEncode(Encoding.UTF8.GetBytes(header.ToJsonString()));
            var payloadPart = Base64UrlEncode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            var signingInput = headerPart + "." + payloadPart;
            var signature = Base64UrlEncode(HmacSha256(signingInput));
            return signingInput + "." + signature;
        }

        private byte[] HmacSha256(string input)
        {
            using var hmac = new HMACSHA256(_secret);
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
        }

        private static string Base64UrlEncode(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] Base64UrlDecode(string input)
        {
            var padded = input.Replace('-', '+').Replace('_', '/');
            // Missing padding is restored. A length of 1 mod 4 is left as is and makes
            // FromBase64String throw, which Validate catches.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            var ab = Encoding.ASCII.GetBytes(a);
            var bb = Encoding.ASCII.GetBytes(b);
            // Unequal lengths return false at once. Otherwise the comparison takes the same time
            // whatever the content.
            return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
        }
    }
}
