using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The sign-in API for one controller.
/// </summary>
public interface IControllerLoginApi : IDisposable
{
    /// <summary>
    /// Checks the controller's CA against the fingerprints and fetches the named identity
    /// provider. newCertificate is the CA when it was fetched now, null when it was stored.
    /// </summary>
    Task<(IdentityProvider identityProvider, string newCertificate, string newCertificateFingerprint)> InitializeControllerAsync(
        ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint);

    bool IsControllerInitialized();

    /// <summary>
    /// Claims token, entitlement tokens, then VPN certificate. Throws OnBoardingOtpException when
    /// the controller asks for an on-boarding code.
    /// </summary>
    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

    Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName);

    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync();
}
