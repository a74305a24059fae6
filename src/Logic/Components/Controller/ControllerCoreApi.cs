/*
 * Holds one ControllerFetcher, built over a RestFetcher pinned to the controller's CA certificate,
 * and passes each controller call to it. InitializeAsync or ReinitializeFetcherAsync must run
 * first; until then _fetcher is null and every forwarding method throws through its null-forgiving
 * access. Each initialization disposes the previous fetcher through CleanUp before it builds a new
 * one. The two differ only in that ReinitializeFetcherAsync gives the RestFetcher an API version.
 * GetCaCertificateAsync stands apart and builds its own short-lived fetcher.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Web;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Owns the REST fetcher of the current controller, pinned to its CA, and forwards each call to
/// the ControllerFetcher over it. Exceptions pass through.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// Given to every RestFetcher this instance builds, including the short-lived one that fetches
    /// the CA.
    /// </summary>
    private readonly int _connectionTimeout;
    /// <summary>
    /// Null before initialization and after CleanUp.
    /// </summary>
    private IControllerFetcher? _fetcher;

    /// <summary>
    /// Nothing sets an override source address yet, so connections leave from the default one.
    /// </summary>
    public ControllerCoreApi(Provider.OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _connectionTimeout = connectionTimeout;
    }

    /// <summary>
    /// True only after ConnectAsync returned. When a connect fails, this stays false while
    /// ControllerUrl and _fetcher remain set.
    /// </summary>
    public bool IsInitialized { get; private set; }

    public ControllerUrl? ControllerUrl { get; private set; }

    /// <summary>
    /// A repeated call finds _fetcher null and only resets the properties again.
    /// </summary>
    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
        ControllerUrl = null;
        IsInitialized = false;
    }

    public void ResetConnection()
    {
        // Does nothing when no fetcher exists.
        _fetcher?.ResetConnection();
    }

    public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate)
    {
        // A null apiVersion builds the RestFetcher without a version.
        return InitializeFetcherAsync(controllerUrl, caCertificate, null);
    }

    public Task ReinitializeFetcherAsync(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        return InitializeFetcherAsync(controllerUrl, caCertificate, apiVersion);
    }

    /// <summary>
    /// The URL is kept even when the first connection fails, so a move to the next CA can retry it.
    /// </summary>
    private async Task InitializeFetcherAsync(ControllerUrl controllerUrl, string caCertificate, int? apiVersion)
    {
        // Disposing first keeps the old fetcher from staying open. It also clears IsInitialized,
        // so a failure below reads as not initialized.
        CleanUp();
        ControllerUrl = controllerUrl;
        // Url is nullable and is dereferenced here, so a ControllerUrl without a Url throws before
        // any fetcher exists.
        _fetcher = new ControllerFetcher(new RestFetcher(controllerUrl.Url!, caCertificate, _connectionTimeout, apiVersion), controllerUrl.Url!.Host);
        await _fetcher.ConnectAsync().ConfigureAwait(false);
        // If ConnectAsync throws, this line is skipped and IsInitialized stays false.
        IsInitialized = true;
    }

    /// <summary>
    /// No CA is known yet, so a fetcher that accepts any certificate fetches it; the caller then
    /// checks its fingerprint.
    /// </summary>
    public async Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
    {
        // The using statement disposes this fetcher when the call ends, whether or not it throws.
        // It never touches _fetcher, so it works before initialization.
        using var fetcher = new ControllerFetcher(new RestFetcher(controllerUrl.Url!, null, _connectionTimeout), controllerUrl.Url!.Host);
        return await fetcher.GetCaCertificateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// From here on, each method passes its arguments to _fetcher unchanged and returns the
    /// fetcher's task, so results and exceptions reach the caller as they are.
    /// </summary>
    public Task<ProviderNameObject> GetIdentityProviderByNameAsync(string name) => _fetcher!.GetProviderByNameAsync(name);

    public Task<ProviderNameObject> GetIdentityProviderByIdAsync(Guid id) => _fetcher!.GetProviderByIdAsync(id);

    public Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
        _fetcher!.GetClaimsTokenAsync(provider, deviceInfo, claimsToken, onBoardingCookie);

    public Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) =>
        _fetcher!.AuthorizeAsync(claimsToken, deviceClaimsToken);

    public Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken) => _fetcher!.RefreshClaimsTokenAsync(claimsToken);

    public Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password) =>
        _fetcher!.InitializeOtpSeedAsync(claimsToken, providerId, password);

    public Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo) =>
        _fetcher!.InitializeOnBoardingOtpSeedAsync(provider, deviceInfo);

    /// <summary>
    /// The extraTimeout is passed on unchanged to the fetcher.
    /// </summary>
    public Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp,
        string onBoardingState, int extraTimeout) =>
        _fetcher!.OnBoardWithOtpAsync(provider, claimsToken, deviceInfo, otp, onBoardingState, extraTimeout);

    public Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info) =>
        _fetcher!.GetOtpAuthenticationClaimsTokenAsync(claimsToken, info);

    public Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        _fetcher!.GetEnterPasswordClaimsTokenAsync(claimsToken, info);

    public Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        _fetcher!.DownloadScriptsAsync(claimsToken, scriptsToDownload);

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        _fetcher!.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public Task<string> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey) => _fetcher!.SignVpnCertificateAsync(claimsToken, publicKey);

    public Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken) => _fetcher!.GetNextCaCertificateAsync(claimsToken);

    public Task LogOutAsync(ClaimsToken claimsToken) => _fetcher!.LogOutAsync(claimsToken);
}
