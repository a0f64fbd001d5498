using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileServerLib.Services.Passkeys;

/// <summary>Small helpers of the WebAuthn ceremonies.</summary>
internal static class WebAuthn
{
    /// <summary>"scheme://host[:port]" in lowercase with default ports dropped, or null for anything that is not an http(s) origin.</summary>
    public static string? NormalizeOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath is not ("/" or "") || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
        var host = HostOf(uri);
        if (host.Length == 0) return null;
        var hostPart = host.Contains(':') ? "[" + host + "]" : host;
        return uri.IsDefaultPort ? $"{uri.Scheme}://{hostPart}" : $"{uri.Scheme}://{hostPart}:{uri.Port}";
    }

    /// <summary>The host in lowercase, IPv6 without brackets, no trailing dot.</summary>
    public static string HostOf(Uri uri) => uri.IdnHost.Trim('[', ']').TrimEnd('.').ToLowerInvariant();

    public static byte[] Sha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    public static byte[] Concat(byte[] a, byte[] b)
    {
        var result = new byte[a.Length + b.Length];
        a.CopyTo(result, 0);
        b.CopyTo(result, a.Length);
        return result;
    }
}

internal static class Base64Url
{
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Null for missing, malformed or over-long input.</summary>
    public static byte[]? TryDecode(string? text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text) || text.Length > (maxBytes * 4 + 2) / 3 + 4) return null;
        var s = text.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 1: return null;
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        try
        {
            var bytes = Convert.FromBase64String(s);
            return bytes.Length > maxBytes ? null : bytes;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>clientDataJSON as the browser built it.</summary>
internal sealed class CollectedClientData
{
    public string Type { get; private init; } = string.Empty;
    /// <summary>The challenge as bytes (decoded from its base64url form).</summary>
    public byte[] Challenge { get; private init; } = [];
    public string Origin { get; private init; } = string.Empty;
    public bool CrossOrigin { get; private init; }

    public static bool TryParse(byte[] json, out CollectedClientData? data)
    {
        data = null;
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var type = Str("type");
            var challenge = Str("challenge");
            var origin = Str("origin");
            if (type == null || challenge == null || origin == null) return false;
            var challengeBytes = Base64Url.TryDecode(challenge, 1024);
            if (challengeBytes == null) return false;
            var cross = root.TryGetProperty("crossOrigin", out var c) && c.ValueKind == JsonValueKind.True;
            data = new CollectedClientData { Type = type, Challenge = challengeBytes, Origin = origin, CrossOrigin = cross };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>The CBOR attestationObject: format, statement and authenticator data.</summary>
internal sealed class AttestationObject
{
    public string Format { get; private init; } = string.Empty;
    public byte[] AuthData { get; private init; } = [];
    public bool StatementIsEmpty { get; private init; }

    public static bool TryParse(byte[] cbor, out AttestationObject? attestation)
    {
        attestation = null;
        try
        {
            if (CborReader.Decode(cbor) is not CborMap map) return false;
            var fmt = map.GetText("fmt");
            var authData = map.GetBytes("authData");
            var stmt = map.GetMap("attStmt");
            if (fmt == null || authData == null || stmt == null) return false;
            attestation = new AttestationObject { Format = fmt, AuthData = authData, StatementIsEmpty = stmt.Count == 0 };
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>authenticatorData (WebAuthn §6.1): rpIdHash, flags, counter and, at registration, the new credential.</summary>
internal sealed class AuthenticatorData
{
    public byte[] RpIdHash { get; private init; } = [];
    public bool UserPresent { get; private init; }
    public bool UserVerified { get; private init; }
    public bool BackupEligible { get; private init; }
    public bool BackupState { get; private init; }
    public long SignCount { get; private init; }
    public bool HasAttestedCredential { get; private init; }
    public byte[]? Aaguid { get; private init; }
    public byte[]? CredentialId { get; private init; }
    public byte[]? CredentialPublicKey { get; private init; }

    public static bool TryParse(byte[] raw, out AuthenticatorData? data, out string badPart)
    {
        data = null;
        badPart = "length";
        if (raw == null || raw.Length < 37) return false;
        var flags = raw[32];
        var at = (flags & 0x40) != 0;
        var ed = (flags & 0x80) != 0;
        var signCount = BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(33, 4));
        byte[]? aaguid = null, credId = null, key = null;
        var pos = 37;
        if (at)
        {
            badPart = "attested credential";
            if (raw.Length < pos + 18) return false;
            aaguid = raw[pos..(pos + 16)];
            int idLength = BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(pos + 16, 2));
            pos += 18;
            if (idLength == 0 || idLength > 1023 || raw.Length < pos + idLength) return false;
            credId = raw[pos..(pos + idLength)];
            pos += idLength;
            badPart = "credential public key";
            try
            {
                var reader = new CborReader(raw, pos);
                if (reader.ReadItem() is not CborMap) return false;
                key = raw[pos..reader.Position];
                pos = reader.Position;
            }
            catch (FormatException)
            {
                return false;
            }
        }
        if (ed)
        {
            badPart = "extensions";
            try
            {
                var reader = new CborReader(raw, pos);
                if (reader.ReadItem() is not CborMap) return false;
                pos = reader.Position;
            }
            catch (FormatException)
            {
                return false;
            }
        }
        if (pos != raw.Length)
        {
            badPart = "trailing bytes";
            return false;
        }
        badPart = string.Empty;
        data = new AuthenticatorData
        {
            RpIdHash = raw[..32],
            UserPresent = (flags & 0x01) != 0,
            UserVerified = (flags & 0x04) != 0,
            BackupEligible = (flags & 0x08) != 0,
            BackupState = (flags & 0x10) != 0,
            SignCount = signCount,
            HasAttestedCredential = at,
            Aaguid = aaguid,
            CredentialId = credId,
            CredentialPublicKey = key,
        };
        return true;
    }
}

/// <summary>A COSE_Key (RFC 9053) for ES256 (P-256) or RS256. <see cref="Raw"/> is the COSE encoding, stored as is.</summary>
internal sealed class CosePublicKey
{
    public int Algorithm { get; private init; }
    public byte[] Raw { get; private init; } = [];
    private ECParameters? _ec;
    private RSAParameters? _rsa;

    public static bool TryParse(byte[]? cose, out CosePublicKey? key, out string problem)
    {
        key = null;
        problem = "unreadable key";
        if (cose == null || cose.Length == 0) return false;
        CborMap map;
        try
        {
            if (CborReader.Decode(cose) is not CborMap m) return false;
            map = m;
        }
        catch (FormatException)
        {
            return false;
        }
        var kty = map.GetInt(1);
        var alg = map.GetInt(3);
        if (kty == 2 && alg == -7)
        {
            var x = map.GetBytes(-2);
            var y = map.GetBytes(-3);
            if (map.GetInt(-1) != 1 || x is not { Length: 32 } || y is not { Length: 32 })
            {
                problem = "EC key is not P-256";
                return false;
            }
            var ec = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            try
            {
                using var probe = ECDsa.Create(ec);
            }
            catch (CryptographicException)
            {
                problem = "EC point is not on the curve";
                return false;
            }
            key = new CosePublicKey { Algorithm = -7, Raw = cose, _ec = ec };
            return true;
        }
        if (kty == 3 && alg == -257)
        {
            var n = map.GetBytes(-1);
            var e = map.GetBytes(-2);
            if (n == null || e == null || n.Length < 256 || n.Length > 1024)
            {
                problem = "RSA key size is not supported";
                return false;
            }
            key = new CosePublicKey { Algorithm = -257, Raw = cose, _rsa = new RSAParameters { Modulus = n, Exponent = e } };
            return true;
        }
        problem = $"kty {kty?.ToString() ?? "?"}, alg {alg?.ToString() ?? "?"}";
        return false;
    }

    /// <summary>Checks a WebAuthn assertion signature (DER for ES256, PKCS#1 v1.5 for RS256).</summary>
    public bool Verify(byte[] data, byte[]? signature)
    {
        if (signature == null || signature.Length == 0) return false;
        try
        {
            if (_ec is { } ec)
            {
                using var ecdsa = ECDsa.Create(ec);
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            if (_rsa is { } rsaParams)
            {
                using var rsa = RSA.Create();
                rsa.ImportParameters(rsaParams);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (CryptographicException)
        {
        }
        return false;
    }
}
