using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace aldalix.libs
{
    /// <summary>
    /// A node identity: an ECDSA P-256 key pair.
    /// The node id is derived from the fingerprint of the public key, so only the holder
    /// of the private key can sign for that id.
    /// </summary>
    public sealed class AldalixIdentity : IDisposable
    {
        /// <summary>Uncompressed P-256 public key: 0x04 | X(32) | Y(32) = 65 bytes.</summary>
        public const int PublicKeySize = 65;
        /// <summary>raw r|s = 64 bytes.</summary>
        public const int SignatureSize = 64;
        /// <summary>length of a node id in hex characters (128 bits).</summary>
        public const int IdLength = 32;

        private readonly ECDsa key;
        private X509Certificate2 certificate;
        private readonly object certificateGate = new object();
        private bool disposed;

        /// <summary>uncompressed public key (65 bytes, leading 0x04)</summary>
        public byte[] PublicKey { get; }
        /// <summary>node id: first 32 hex chars of sha256(PublicKey)</summary>
        public string Id { get; }
        /// <summary>full sha256(PublicKey) fingerprint; Id is its prefix</summary>
        public string Fingerprint { get; }

        /// <summary>
        /// Id and Fingerprint are fixed at construction from the public key, so the same key always
        /// yields the same Id.
        /// </summary>
        private AldalixIdentity(ECDsa key)
        {
            this.key = key;
            PublicKey = ExportPublicKey(key);
            Fingerprint = FingerprintOf(PublicKey);
            // The fingerprint is 64 hex chars; Id keeps the first 32 (128 bits).
            Id = Fingerprint.Substring(0, IdLength);
        }

        public static AldalixIdentity Create()
            => new AldalixIdentity(ECDsa.Create(ECCurve.NamedCurves.nistP256));

        /// <summary>import a PEM private key; throws when the key is not P-256</summary>
        public static AldalixIdentity FromPem(string pem)
        {
            // Disposed on any failure, including the size check, so no half-loaded key escapes.
            ECDsa loaded = ECDsa.Create();
            try
            {
                loaded.ImportFromPem(pem.AsSpan());
                // Only the key size is checked here; the curve itself is not compared.
                if (loaded.KeySize != 256)
                {
                    throw new CryptographicException("identity key must be P-256");
                }
                return new AldalixIdentity(loaded);
            }
            catch
            {
                loaded.Dispose();
                throw;
            }
        }

        /// <summary>load the identity from path, creating and saving a fresh one when the file is missing or unusable</summary>
        public static AldalixIdentity LoadOrCreate(string path)
        {
            // A read or parse failure is logged and falls through to creating a new identity that
            // overwrites the file, so the node's Id changes.
            try
            {
                if (File.Exists(path))
                {
                    return FromPem(File.ReadAllText(path, Encoding.UTF8));
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Instance.Error($"identity file {path} unreadable, creating a new identity: {ex.Message}");
            }
            AldalixIdentity created = Create();
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Written to a temporary file and then moved over path, so path never holds a
                // partly written key.
                string tmp = path + ".tmp";
                WritePrivateFile(tmp, created.ExportPem());
                File.Move(tmp, path, true);
            }
            catch (Exception ex)
            {
                // A save failure does not throw; the next run creates yet another identity with a
                // different Id.
                LoggerHelper.Instance.Error($"identity file {path} could not be saved, the identity is for this run only: {ex.Message}");
            }
            return created;
        }

        /// <summary>write the PEM with owner-only permissions on POSIX platforms (best effort on others)</summary>
        private static void WritePrivateFile(string path, string content)
        {
            // On Windows the file gets default permissions.
            if (OperatingSystem.IsWindows())
            {
                File.WriteAllText(path, content, Encoding.UTF8);
                return;
            }
            FileStreamOptions options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            };
            using (FileStream stream = new FileStream(path, options))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
            }
        }

        /// <summary>PKCS#8 PEM of the private key</summary>
        public string ExportPem()
        {
            return key.ExportPkcs8PrivateKeyPem();
        }

        /// <summary>
        /// Self-signed X.509 certificate carrying the identity key, for TLS handshakes; created once on first use.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                // Unlocked fast path once created; the lock keeps CreateCertificate from running
                // more than once.
                if (certificate != null) return certificate;
                lock (certificateGate)
                {
                    return certificate ??= CreateCertificate();
                }
            }
        }

        private X509Certificate2 CreateCertificate()
        {
            // Peers identify this node by the certificate key, not by this subject name.
            CertificateRequest request = new CertificateRequest($"CN=aldalix-{Id}", key, HashAlgorithmName.SHA256);
            // Not a CA and signing-only; the enhanced key usages are TLS server and client
            // authentication.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1"),
                new Oid("1.3.6.1.5.5.7.3.2")
            }, false));
            // Backdated two days so a peer whose clock runs behind still treats it as valid;
            // expires after 30 years.
            using (X509Certificate2 generated = request.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddDays(-2),
                DateTimeOffset.UtcNow.AddYears(30)))
            {
                // The returned certificate is re-imported from PFX bytes under a one-off random
                // password; generated is disposed when the block ends.
                string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                byte[] pfx = generated.Export(X509ContentType.Pfx, password);
                // iOS and tvOS use DefaultKeySet; Windows, Android, macOS and Linux use
                // Exportable; any other platform uses EphemeralKeySet too. If the flags are
                // rejected, it retries with Exportable alone.
                X509KeyStorageFlags keyStorageFlags = OperatingSystem.IsIOS() || OperatingSystem.IsTvOS()
                    ? X509KeyStorageFlags.DefaultKeySet
                    : OperatingSystem.IsWindows() || OperatingSystem.IsAndroid() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()
                        ? X509KeyStorageFlags.Exportable
                        : X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable;
                try
                {
                    return new X509Certificate2(pfx, password, keyStorageFlags);
                }
                catch (PlatformNotSupportedException)
                {
                    return new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable);
                }
            }
        }

        /// <summary>raw r|s ECDSA signature (IEEE P1363) over SHA-256(data)</summary>
        public byte[] Sign(ReadOnlySpan<byte> data)
        {
            // Locks on key like Dispose does, so signing never runs against a disposed key.
            lock (key)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // For P-256 this is always 64 bytes, matching SignatureSize.
                return key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
        }

        /// <summary>verify a raw r|s signature against the uncompressed P-256 public key</summary>
        public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
        {
            // Wrong shapes return false before any crypto runs.
            if (publicKey.Length != PublicKeySize || publicKey[0] != 4 || signature.Length != SignatureSize)
            {
                return false;
            }
            try
            {
                // Byte 0 is the 0x04 prefix, bytes 1 to 32 are X and bytes 33 to 64 are Y.
                ECParameters parameters = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = publicKey.Slice(1, 32).ToArray(), Y = publicKey.Slice(33, 32).ToArray() }
                };
                using ECDsa verifier = ECDsa.Create(parameters);
                return verifier.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or ArgumentException)
            {
                return false;
            }
        }

        /// <summary>lowercase hex sha256 of the public key</summary>
        public static string FingerprintOf(ReadOnlySpan<byte> publicKey)
        {
            return Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
        }

        /// <summary>node id of a public key: first 32 hex chars of sha256(publicKey)</summary>
        public static string IdOf(ReadOnlySpan<byte> publicKey)
        {
            // Same rule as the constructor and TryGetIdentity, so an Id computed here matches the
            // peer's own Id.
            return FingerprintOf(publicKey).Substring(0, IdLength);
        }

        /// <summary>true when id has exactly the shape produced by IdOf</summary>
        public static bool IsId(string id)
        {
            if (id == null || id.Length != IdLength)
            {
                return false;
            }
            foreach (char c in id)
            {
                // Uppercase hex is rejected because FingerprintOf always lowercases.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Extract the uncompressed P-256 public key from a peer certificate; false for non-P-256.</summary>
        public static bool TryGetPublicKey(X509Certificate certificate, out byte[] publicKey)
        {
            publicKey = null;
            if (certificate == null)
            {
                return false;
            }
            X509Certificate2 wrapped = null;
            try
            {
                // A non-X509Certificate2 input is wrapped in a copy, which finally disposes; the
                // caller's certificate is never disposed here.
                X509Certificate2 certificate2 = certificate as X509Certificate2 ?? (wrapped = new X509Certificate2(certificate));
                using ECDsa certificateKey = certificate2.GetECDsaPublicKey();
                if (certificateKey == null || certificateKey.KeySize != 256)
                {
                    return false;
                }
                publicKey = ExportPublicKey(certificateKey);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                wrapped?.Dispose();
            }
        }

        /// <summary>derive id + fingerprint from a peer certificate when it carries a P-256 public key</summary>
        public static bool TryGetIdentity(X509Certificate certificate, out string id, out string fingerprint)
        {
            id = null;
            fingerprint = null;
            if (!TryGetPublicKey(certificate, out byte[] publicKey))
            {
                return false;
            }
            fingerprint = FingerprintOf(publicKey);
            id = fingerprint.Substring(0, IdLength);
            return true;
        }

        /// <summary>peer-cert identity check for the id they claimed; false for any non-P-256 cert</summary>
        public static bool CertificateMatches(X509Certificate certificate, string expectedId)
        {
            // IsId runs first, so a malformed claim skips certificate parsing; the comparison is
            // exact and case-sensitive.
            return IsId(expectedId)
                && TryGetIdentity(certificate, out string id, out _)
                && string.Equals(id, expectedId, StringComparison.Ordinal);
        }

        /// <summary>pinned fingerprint check; fingerprint is compared in canonical lowercase form</summary>
        public static bool CertificateHasFingerprint(X509Certificate certificate, string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return false;
            }
            if (!TryGetIdentity(certificate, out _, out string certificateFingerprint))
            {
                return false;
            }
            // "AB:CD ..." and "abcd..." forms both match; FixedTimeEquals returns false on a
            // length mismatch.
            string expected = fingerprint.Replace(":", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(certificateFingerprint),
                Encoding.ASCII.GetBytes(expected));
        }

        /// <summary>X then Y, each left-padded to 32 bytes; handles keys that export a shorter coordinate</summary>
        private static byte[] ExportPublicKey(ECDsa key)
        {
            ECParameters parameters = key.ExportParameters(false);
            byte[] publicKey = new byte[PublicKeySize];
            publicKey[0] = 4;
            // Left-pads short coordinates: a 31-byte X is copied at offset 2, leaving byte 1 zero;
            // a 31-byte Y starts at 65 - 31 = 34.
            parameters.Q.X.CopyTo(publicKey, 33 - parameters.Q.X.Length);
            parameters.Q.Y.CopyTo(publicKey, PublicKeySize - parameters.Q.Y.Length);
            return publicKey;
        }

        public void Dispose()
        {
            // Repeat calls are no-ops; afterwards Sign throws ObjectDisposedException.
            lock (key)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                key.Dispose();
                certificate?.Dispose();
            }
        }
    }
}
