// Stands in for the public certificate authorities (ZeroSSL, Let's Encrypt): a local root CA
// created at start that signs leaf certificates for the requested DNS names.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServiceApiStandIn;

public sealed class LocalCa
{
    private readonly X509Certificate2 _root;

    public LocalCa()
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Local Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        _root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    public string RootPem => _root.ExportCertificatePem();

    /// <summary>Signs a 90-day leaf for the names with the public key of the given request.</summary>
    public string IssuePem(CertificateRequest subjectRequest, IEnumerable<string> dnsNames)
    {
        var request = new CertificateRequest(subjectRequest.SubjectName, subjectRequest.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsNames) san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var leaf = request.Create(_root, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(90), RandomNumberGenerator.GetBytes(12));
        return leaf.ExportCertificatePem();
    }
}
