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
