/*
 * Declares how a session gets, stores and drops its CA and VPN certificates, with parameterless
 * delegates that announce a change to either certificate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert
}

/// <summary>
/// The CA and VPN certificates of a session.
/// </summary>
public interface ICertificateProvider
{
    string? CaCertificate { get; set; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    void CleanLoginTokens();

    Task<string> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    Task RemoveClientCertificateAsync(ControllerUrl controllerUrl);

    /// <summary>
    /// Unlike RetrieveCaCertificateAsync, this takes the secure storage and its name as nullable,
    /// and returns a bool rather than certificate text.
    /// </summary>
    Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage? storage, string? storageName);
}
