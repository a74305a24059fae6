using System;
using System.Diagnostics;
using System.Threading.Tasks;
using OpenTelemetry;
using OpenTelemetry.Trace;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;
using CertificationForceUpdate = Shared.Client.Logic.Provider.Interfaces.CertificationForceUpdate;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the CA and VPN certificates in memory and raises an update event when either is assigned.
/// </summary>
public class CertificateProvider: ICertificateProvider
{
    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;
    
    public string? CaCertificate
    {
        get => _caCertificate;
        set
        {
            // Assigning the current value again raises no CA update event.
            if (_caCertificate == value)
            {
                return;
            }
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        
        // Unlike CaCertificate, every assignment raises the update event, including null and
        // unchanged values.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    private ISecureStorage secureStorage;
    private ITokenProvider tokenProvider;
    private ISslProvider sslProvider;
    private string? _caCertificate;
    private string? _vpnCertificate;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.sslProvider = sslProvider;
    }
    
    /// <summary>
    /// Uses a new SslProvider for key generation and certificate merging.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider()) { }

    /// <summary>
    /// Retrieves the CA certificate for host of <paramref name="controllerUrl"/>.
    /// </summary>
    /// <param name="controllerUrl">The url of controller of which its CA certificate will be retrieved.</param>
    /// <param name="fetcher">An instance of an implementation of interface <see cref="ICaCertificateFetcher"/></param>
    /// <param name="storage">The system secure storage.</param>
    /// <param name="throwIfNotStoredInSystem">If true, throws an <see cref="CertificateInvalidException"/> if certificate is not found in the system.</param>
    /// <returns>The CA certificate retrieved from controller. Null if the certificate was found in the storage.</returns>
    /// <exception cref="CertificateInvalidException">If no certificate is stored and <paramref name="throwIfNotStoredInSystem"/> is true.</exception>
    public async Task<string> RetrieveCaCertificateAsync(ControllerUrl controllerUrl,
        ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        // If any certificate for the domain is found in the storage, it will be used.
        var certificate = await storage.FetchCaCertificateAsync(
            controllerUrl.Url?.Host, throwIfNotStoredInSystem).ConfigureAwait(false);
        // A null or empty stored value counts as not stored.
        if (!string.IsNullOrEmpty(certificate))
        {
            // Using certificate stored in the secure storage, store it.
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url?.Host}'.");
            CaCertificate = certificate;
            // Since we already have a certificate, don't retrieve a new zero-day certificate.
            return null;
        }
        
        // In this mode the controller is never asked, so only a stored CA certificate allows a
        // connection.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        
        CaCertificate = await fetcher.GetCaCertificateAsync(controllerUrl).ConfigureAwait(false);
        return CaCertificate;
    }

    /// <summary>
    /// Retrieves the next CA certificate for host of <paramref name="controllerUrl"/>.
    /// Returns silently (does nothing) if none.
    /// </summary>
    public async Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            
            var nextCertificate = await fetcher.GetNextCaCertificateAsync().ConfigureAwait(false);
            // The fetcher signals "no next certificate" either by returning null or by an HTTP
            // not-found error, which is caught below.
            if (nextCertificate == null)
            {
                // No next cert.
                Log.Info("No next CA certificate returned. Nothing to store.");
                return;
            }
            
            var certificateHost = controllerUrl.Url?.Host;
            // The next certificate is stored under the controller host, so without a host there is
            // nothing to store it under.
            if (certificateHost == null)
            {
                // This shouldn't ever happen.
                Log.Info("No host name to associate with certificate; skipping.");
                return;
            }

            Log.Info("Received a next CA certificate. Storing it.");
            await secureStorage.StoreNextCaCertificateAsync(certificateHost, nextCertificate).ConfigureAwait(false);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
            // No next CA certificate found. No problem, all is fine.
        }
    }
    

    /// <summary>
    /// Clean tokens from the memory.
    /// </summary>
    public void CleanLoginTokens()
    {
        // Only the VPN certificate is cleared. The CA certificate and secure storage are left as
        // they are.
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();
        // Without a SPA key this returns a default SpaConfig whose Name and Key are unset.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            // The site Id stands in when no key name is given.
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }
        return spaConfig;
    }
    
    /// <summary>
    /// Retrieves the vpn certificate from <paramref name="storage"/>.
    /// If none is stored or an update is forced, a new key pair is generated and controller is asked to sign it.
    /// The new certificate is then kept and stored in the secure storage.
    /// </summary>
    /// <param name="fetcher">An instance of an implementation of interface <see cref="IVpnCertificateFetcher"/></param>
    /// <param name="storage">The system secure storage.</param>
    /// <param name="storageName">The name of the storage where certificate will be stored.</param>
    /// <returns>True if a certificate is available, false if signing has failed.</returns>
    public async Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher,
        ISecureStorage? storage, string? storageName)
    {
        var distinguishedName = tokenProvider.ClaimsToken?.Info.DistinguishedName;

        var vpnCertificate = await storage.FetchClientCertificateAsync(storageName).ConfigureAwait(false);
        // A stored certificate is reused unless the force flag is exactly VpnCert. Any other flag
        // value keeps the stored one.
        if (!string.IsNullOrEmpty(vpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            // Using certificate stored in the secure storage, store it.
            VpnCertificate = vpnCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        // The in-memory value only decides which message is logged. Both paths generate a new key
        // pair.
        if (VpnCertificate == null)
        {
            Log.Info($"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair.");
        }
        else
        {
            Log.Info($"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
        }
        
        // Create new key pair to generate a new signing certificate.
        // It must be discarded if signing operation fails.
        var keyPair = StratusTelemetry.RunActivityWithCurrentMetadata(
            "evsatix.signin.vpn_certificate.generate_key_pair",
            sslProvider.GenerateKeyPair, ActivityKind.Internal);
        
        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        // Retrieve signed vpn certificate out of the generated key pair
        var (isSuccessful, newCert) = await SignVpnCertificateAsync(keyPair.PublicKey, fetcher);
        // On failure nothing is written to storage and the force flag keeps its value, so the next
        // call tries again.
        if (!isSuccessful || newCert == null)
        {
            // Restore the last certificate.
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // Writing the field directly raises no VPN certificate update event.
            _vpnCertificate = vpnCertificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(newCert);
        
        // The force flag is reset only after signing succeeds.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");

        // Merge new key pair with the new cert.
        VpnCertificate = sslProvider.CreateCertificate(keyPair, newCert);
        
        // Update the stored cert in the secure storage.
        await secureStorage.StoreClientCertificateAsync(storageName, VpnCertificate!).ConfigureAwait(false);
        
        return true;
    }

    /// <summary>
    /// Success means the fetcher returned a non-null certificate.
    /// </summary>
    private static async Task<(bool, string?)> SignVpnCertificateAsync(string rsaPublicKey, IVpnCertificateFetcher fetcher)
    {
        // Retrieve signed vpn certificate out of the generated key pair
        var newCert = await fetcher.SignVpnCertificateAsync(rsaPublicKey).ConfigureAwait(false);
        
        return (newCert != null, newCert);
    }

    /// <summary>
    /// Removes the current user's client certificate from secure storage for the specified controller.
    /// </summary>
    /// <param name="controllerUrl">The controller url of which client certificate will be removed.</param>
    public async Task RemoveClientCertificateAsync(ControllerUrl controllerUrl)
    {
        // The storage name is derived from the claims token's distinguished name, so without a
        // token nothing is removed.
        if (tokenProvider.ClaimsToken == null)
        {
            return;
        }

        var storageName = ControllerCertificate.CreateCertificateStorageName(
            controllerUrl, tokenProvider.ClaimsToken.Info.DistinguishedName);

        await secureStorage.RemoveClientCertificateAsync(storageName).ConfigureAwait(false);
    }
}
