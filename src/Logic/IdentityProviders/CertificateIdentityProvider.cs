using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a client certificate, which may sit on a card behind a PIN.
/// </summary>
public class CertificateIdentityProvider(string? name) : IdentityProvider(name)
{
    [JsonIgnore]
    public SecureCertificate? SecureCertificate { get; set; }

    /// <summary>
    /// The certificate (PEM) and its signature of the sign-in time, used once.
    /// </summary>
    [JsonIgnore]
    public (string Certificate, long Timestamp, string SignedData)? Signature { get; set; }

    /// <summary>
    /// Signs the sign-in time with the chosen certificate; a smart card with the given PIN.
    /// </summary>
    public void SignTimestamp(ClientCertificateStore certificates, string? pin)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var (pem, signature) = certificates.Sign(SecureCertificate!.Certificate, Encoding.UTF8.GetBytes(timestamp.ToString()), pin);
        Signature = (pem, timestamp, Convert.ToBase64String(signature));
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        (contract.Certificate, contract.Timestamp, contract.SignedData) = Signature ?? default;
        return contract;
    }

    public override void DiscardToken(bool authenticationFailed)
    {
        Signature = null;
    }
}

/// <summary>
/// The chosen certificate, with its PIN while PIN caching keeps it.
/// </summary>
public class SecureCertificate(ClientCertificate certificate)
{
    public ClientCertificate Certificate { get; } = certificate;

    public string? Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin = null;
    }
}
