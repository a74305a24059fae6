using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Types.RsaKey;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}

/// <summary>
/// An in-memory RSA key pair; PublicKey is its PEM SubjectPublicKeyInfo.
/// </summary>
public class RsaKeyPair(RSA key)
{
    public RSA Key { get; } = key;

    public string PublicKey { get; } = key.ExportSubjectPublicKeyInfoPem();
}

/// <summary>
/// The VPN client credential: a 2048-bit RSA key, and once the controller signed its public key,
/// key and certificate as a base64 PKCS#12 without password (the "p12" the VPN device takes).
/// </summary>
public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        return new RsaKeyPair(RSA.Create(2048));
    }

    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate);
        using var withKey = certificate.CopyWithPrivateKey(keyPair.Key);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
