using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// SHA-256 of the UTF-8 text, as lower-case hex.
    /// </summary>
    public static string ComputeSha256Hash(string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// SHA-256 of the DER bytes of the first certificate in the PEM text, as lower-case hex: the
    /// form of the CA fingerprint in profile URLs.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        using var x509 = X509Certificate2.CreateFromPem(certificate);
        return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
    }
}
