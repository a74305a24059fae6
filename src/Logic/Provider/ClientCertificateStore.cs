using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Devices;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The user's client certificates: those with a private key in the user's certificate store
/// (CurrentUser/My), and the one on the smart card in the reader, which signs behind its PIN.
/// </summary>
/// <param name="smartCard">The setting that names the card's file.</param>
public class ClientCertificateStore(string? smartCard)
{
    public List<ClientCertificate> Read()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var certificates = store.Certificates.Where(certificate => certificate.HasPrivateKey).Select(certificate => Describe(certificate, false)).ToList();
        if (SmartCard.Open(smartCard) is { } card)
        {
            certificates.Add(Describe(card.Certificate, true));
        }

        return certificates;
    }

    /// <summary>
    /// The certificate (PEM) and its RSA-SHA256 signature of the data.
    /// </summary>
    public (string Certificate, byte[] Signature) Sign(ClientCertificate certificate, byte[] data, string? pin)
    {
        if (certificate.OnSmartCard)
        {
            var card = SmartCard.Open(smartCard);
            if (card?.Certificate.Thumbprint != certificate.Thumbprint)
            {
                throw new ErrorMessageException(DisplayMessages.CertificateNotFound);
            }

            try
            {
                return (card.Certificate.ExportCertificatePem(), card.Sign(data, pin));
            }
            catch (DevicePinException)
            {
                throw new ErrorMessageException(DisplayMessages.InvalidCertificatePinError);
            }
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        using var found = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).FirstOrDefault(candidate => candidate.HasPrivateKey)
                          ?? throw new ErrorMessageException(DisplayMessages.CertificateNotFound);
        using var key = found.GetRSAPrivateKey() ?? throw new ErrorMessageException(DisplayMessages.CertificateNotSupported);
        return (found.ExportCertificatePem(), key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private static ClientCertificate Describe(X509Certificate2 certificate, bool onSmartCard) =>
        new(certificate.Thumbprint, certificate.Subject, certificate.Issuer, certificate.NotAfter, onSmartCard);
}

/// <summary>
/// A client certificate as the UI lists it.
/// </summary>
public record ClientCertificate(string Thumbprint, string Subject, string Issuer, DateTime NotAfter, bool OnSmartCard);
