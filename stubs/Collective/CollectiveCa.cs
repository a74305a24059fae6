// Part of the collective stand-in: the collective's own CA, made at start. It signs the
// controller's and the gateways' server certificates, the VPN client certificates, and the JWTs.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Cryptography;

namespace Collective;

public sealed class CollectiveCa
{
    private readonly RSA _key = RSA.Create(2048);

    public CollectiveCa()
    {
        var request = new CertificateRequest("CN=Collective Stand-in CA", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        Pem = Certificate.ExportCertificatePem();
        PublicKeyPem = _key.ExportSubjectPublicKeyInfoPem();
    }

    /// <summary>
    /// The CA certificate with its private key.
    /// </summary>
    public X509Certificate2 Certificate { get; }

    public string Pem { get; }

    /// <summary>
    /// The fingerprint a profile URL carries: lower-case hex SHA-256 of the certificate.
    /// </summary>
    public string Fingerprint => Pem.GetSha256ThumbprintLower();

    /// <summary>
    /// Verifies the JWTs this CA signs (RS256).
    /// </summary>
    public string PublicKeyPem { get; }

    /// <summary>
    /// A certificate for the public key, signed by this CA: for TLS servers on 127.0.0.1, or for
    /// clients.
    /// </summary>
    public X509Certificate2 IssueCertificate(string subjectName, RSA publicKey, bool server)
    {
        var request = new CertificateRequest(subjectName, publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid(server ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2")], false));
        if (server)
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
        }

        return request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// A server certificate for 127.0.0.1 with a new private key.
    /// </summary>
    public X509Certificate2 IssueServerCertificate(string subjectName)
    {
        using var key = RSA.Create(2048);
        using var certificate = IssueCertificate(subjectName, key, true).CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Whether the certificate chains to this CA.
    /// </summary>
    public bool Issued(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Certificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    /// <summary>
    /// An RS256 JWT of the payload, in the claim names the program reads.
    /// </summary>
    public string SignJwt(object payload)
    {
        var signedPart = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8) + "." +
                         Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, CollectiveData.Json));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signedPart), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signedPart + "." + Base64Url.EncodeToString(signature);
    }
}
