namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// The controller-signed PEM certificate for the public key; null when signing failed.
    /// </summary>
    Task<string?> SignVpnCertificateAsync(string rsaPublicKey);
}
