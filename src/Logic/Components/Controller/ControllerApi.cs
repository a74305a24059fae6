/*
 * Wraps a controller core API client and adds the client-side bookkeeping around it: on-boarding
 * cookie storage, token provider updates, CA certificate migration, device claims updates and
 * mapping of OTP and password failures to user-facing errors. Callers first initialize the core
 * API, then run an authentication flow (UpdateClaimsTokenAsync or on-boarding OTP validation),
 * both of which end in HandlePostAuthenticationAsync, which stores the cookie, records the
 * authentication data and starts a device claims update. Most requests read the current claims
 * token from the token provider when they run, and successful OTP, password and authorization
 * responses write a new claims token back. Several requests catch an invalid-CA certificate
 * failure, call MigrateNextCaCertificateAsync, and retry once if the migration succeeded. The
 * on-demand claims and script checksums from the last device claims run are kept so that scheduled
 * updates can repeat them.
 */
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Logic.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Shared.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Besides the controller API, this class is the fetcher the certificate provider calls back
    /// into: RetrieveVpnCertificateAsync passes this instance so the provider can request signing
    /// through SignVpnCertificateAsync.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformation;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _coreSetup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        /// <summary>
        /// Created in the constructor and owned by this instance; CleanUp, ResetConnection and the
        /// initialize methods forward to it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        /// <summary>
        /// Last lists handed to RunDeviceClaimsUpdateAsync; null until the first run, in which case
        /// StartScheduledDeviceClaimUpdateAsync substitutes empty lists.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi(ISecureStorage secureStorage
            , ISystemInformationProvider systemInformationProvider
            , ICertificateProvider certificateProvider
            , ITokenProvider tokenProvider
            , Setup.Setup setup
            , IDeviceClaimsHandler deviceClaimsHandler
            , Provider.OverrideSrcIpProvider overrideSrcIpProvider
            , int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformation = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _coreSetup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;

            // The timeout and source IP override are used only to build the core API; every other
            // collaborator is supplied by the caller.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// ValidateOtpAsync and ValidateEnterPasswordAsync check this before sending and fail early
        /// with a connection error when it is false.
        /// </summary>
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised by UpdateEntitlementTokensAsync when the authorization response has no
        /// entitlement tokens but carries admin-controlled, forced profile settings.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        /// <summary>
        /// Releases core API and device claims handler state; the cached claims lists in this
        /// instance are not reset here.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate)
        {
            return _coreApi.InitializeAsync(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Unlike InitializeAsync, the CA certificate comes from the certificate provider, so a
        /// certificate migrated earlier is reused.
        /// </summary>
        public Task ReinitializeAsync(ControllerUrl controllerUrl, int apiVersion)
        {
            return _coreApi.ReinitializeFetcherAsync(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name)
        {
            return _coreApi.GetIdentityProviderByNameAsync(name);
        }

        public Task<ProviderNameObject> FetchIdentityProviderByIdAsync(Guid id)
        {
            return _coreApi.GetIdentityProviderByIdAsync(id);
        }

        /// <summary>
        /// The lists are stored before the update starts so that a later scheduled update reuses
        /// exactly these inputs; the download delegate is supplied by the caller.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");

            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims ?? new List<OnDemandClaimContract>(),
                _deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                (scriptsToDownload) => {
                // The claims token is read from the token provider when a download is requested,
                // not when the delegate is created, so a token refreshed in between is used.
                return _coreApi.DownloadScriptsAsync(_tokenProvider.ClaimsToken, scriptsToDownload);
            });
        }

        /// <summary>
        /// Reads the stored on-boarding cookie, requests a claims token with it, then runs the
        /// shared post-authentication steps; an empty stored cookie is sent as absent.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProviders.IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // Since we cannot know if the on-boarding cookie is good yet, we would get null for DistinguishedOnBoardingCookieKey
            // if the profile is not distinguished. The secure storage will use the legacy key in this case.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _systemInformation.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");

                // Need to ConfigureAwait false here as we want to continue somewhere else. This function
                // should not block the main thread.
                onBoardingCookie = await _secureStorage.FetchOnBoardingCookieAsync(onBoardingKey).ConfigureAwait(false);
                if (String.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info($"No on-boarding cookie found.");
                    // An empty string is normalised to null so the core API sees the same value
                    // whether the cookie is missing or stored empty.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            AuthenticationData authenticationData = await _coreApi.GetClaimsTokenAsync(
                provider,
                _systemInformation.DeviceInfo,
                _tokenProvider.ClaimsToken,
                onBoardingCookie).ConfigureAwait(false);

            // A null response is reported as an internal error; the provider's token is left in
            // place because DiscardToken is only reached on success.
            if (authenticationData == null)
            {
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }

            // A null onBoardingKey is passed on deliberately so HandlePostAuthenticationAsync can
            // derive the key from the username in the response.
            var result = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // Discarding happens only after post-authentication handling completes; if that
            // throws, the provider keeps its token.
            provider.DiscardToken(false);
            return result;
        }

        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            // Authorizes with both the user claims token and the device claims token produced by
            // the last device claims update.
            AuthorizationData authorizationData = await _coreApi.AuthorizeAsync(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken)
                .ConfigureAwait(false);

            // Only a response with at least one entitlement token is treated as success and stored
            // in the token provider; everything else falls to the forced-settings check.
            if (authorizationData?.Tokens != null && authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                // A SortedSet keeps the logged policy names unique and ordered across all sites.
                var policies = new SortedSet<string>();
                foreach (SiteEntitlements siteInfo in authorizationData.SiteEntitlements)
                {
                    // Null site entries and sites with a TotalCount of zero are skipped rather
                    // than failing the whole update.
                    if (siteInfo == null)
                    {
                        Log.Info("Site info is null. Skipping.");
                    }
                    else if (siteInfo.TotalCount == 0)
                    {
                        Log.Info("Site info has no entitlements. Skipping.");
                    }
                    else
                    {
                        Log.Info(siteInfo.ToEntitlementLogString());
                        // Direct and brokered entitlements are merged; for example a site with
                        // direct policies A and B and brokered policies B and C adds A, B and C
                        // once each.
                        policies.UnionWith(siteInfo.Entitlements
                            .SelectMany(entitlement => entitlement.PolicyNames)
                            .Concat(siteInfo.BrokeredEntitlements
                                .SelectMany(entitlement => entitlement.PolicyNames))
                            .ToHashSet());
                    }
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var pac = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(pac))
                {
                    var persistStatus = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{pac}' is received." +
                                     $" It will {persistStatus} persist.");
                }

                var tncDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(tncDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{tncDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // The whole response is stored only after logging, and only on the success path.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else // Entitlement tokens not present. Check if the profile settings is there.
            {
                var forceProfileSettings = authorizationData?.ProfileSettings;
                // Both flags must be true; for example Force true with ControlledByAdmin false
                // raises nothing.
                if (forceProfileSettings is { ControlledByAdmin: true, Force: true })
                {
                    // Refresh token is gone. Inform the client.
                    Log.Info($"Received profile configuration with authorization failure, usually triggered by a"
                             + $" Stop Policy: {authorizationData.ProfileSettings}");
                    // Subscribers are awaited before the claims token check below, so they run
                    // while the old claims token is still in place.
                    await AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings)
                        .ConfigureAwait(false);
                }
            }

            // Update claims token if present in authorization response.
            if (authorizationData?.ClaimsToken != null)
            {
                // This runs on both branches, so a claims token carried by a response without
                // entitlement tokens still replaces the current one.
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            // May be null when the core API returns no data; callers receive it unchanged.
            return authorizationData;
        }


        public async Task<bool> UpdateVpnCertificateAsync()
        {
            Log.Info("Retrieving VPN certificate.");

            // Without a distinguished name no certificate storage name can be built, so the claims
            // token is marked expired and the provider is not contacted.
            if (string.IsNullOrEmpty(_tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!await RetrieveVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private async Task<bool> RetrieveVpnCertificateAsync()
        {
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // The storage name combines the controller URL and the distinguished name, keeping
            // certificates for different controllers or users apart.
            var certificateName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);

            return await _certificateProvider.RetrieveVpnCertificateAsync(this, _secureStorage, certificateName)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Shared tail of every successful authentication: stores the on-boarding cookie, keeps any
        /// password warning, records the authentication data and starts the device claims update.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
        {
            // When no key could be built from the provider, the username in the returned claims
            // token is used instead.
            if (onBoardingKey == null)
            {
                // We can now say for sure that if this key is null, there is no on-boarding profile
                // and the secure storage should use the non-distinguished key.
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, authenticationData.ClaimsToken?.Info.Username,
                    _systemInformation.DeviceInfo);
            }

            var response = new PostAuthenticationResponse();

            // Update on-boarding cookie first, if present. This is returned in succeeded authentication response,
            // but it is also available in access denied (451) HTTP response.
            if (authenticationData.OnBoardingCookie != null)
            {
                // A received cookie is stored only when some key exists; otherwise it is dropped.
                if (onBoardingKey != null)
                {
                    Log.Info("A new on-boarding cookie received, storing");

                    await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData.OnBoardingCookie).ConfigureAwait(false);
                }
            }

            // Check password warning message
            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                // The warning reaches the caller only through the returned response.
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken?.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Stored before the device claims update so the token provider already holds the new
            // authentication when claims run.
            _tokenProvider.AuthenticationData = authenticationData;

            // Run device claims update (does not require Entitlement tokens)
            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                authenticationData.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                scriptsToDownload => _coreApi.DownloadScriptsAsync(authenticationData.ClaimsToken, scriptsToDownload));

            return response;
        }

        /// <summary>
        /// Retries once, and only when the failure reports an invalid CA and a next CA certificate
        /// was migrated; any other certificate failure, or a second failure, propagates.
        /// </summary>
        public async Task<ClaimsToken> RefreshClaimsTokenAsync()
        {
            try
            {
                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
            catch (CertificateInvalidException ex)
            {
                if (!ex.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    throw;
                }

                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Switches to the next CA certificate stored for the controller host: re-initializes the
        /// core API, moves profile fingerprints and stored entries, then updates the certificate
        /// provider; returns false at each step that cannot proceed.
        /// </summary>
        public async Task<bool> MigrateNextCaCertificateAsync()
        {
            ControllerUrl controllerUrl = _coreApi.ControllerUrl;
            string controllerHost = controllerUrl?.Url?.Host;
            if (controllerUrl == null || controllerHost == null)
            {
                Log.Info($"Cannot migrate next CA certificate: controller URL or host is null.");
                return false;
            }
            Log.Info($"SSL certificate of controller '{controllerHost}' was not accepted. Trying the next CA certificate stored in the system.");

            // No next certificate stored sets the provider to NoUpdate and returns false, leaving
            // the current certificate in use.
            string nextCaCertificate = await _secureStorage.FetchNextCaCertificateAsync(controllerHost).ConfigureAwait(false);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info($"No next CA certificate found.");
                return false;
            }

            // The core API switches to the next certificate before storage is migrated, so a
            // caller retrying after a true result talks through the new CA.
            await _coreApi.InitializeAsync(controllerUrl, nextCaCertificate).ConfigureAwait(false);
            Log.Info($"Next CA certificate is in use. Migrating storage.");

            // The profile selections is stored with CA certificate's fingerprint.
            // The profile selection should move in core setup when the CA certificate is migrated.
            await MigrateProfilesCaFingerprintsAsync(nextCaCertificate).ConfigureAwait(false);

            // At this point the provider still holds the previous certificate, which is needed for
            // the previous prefix; a null one returns false after the core API has already
            // switched.
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Info($"No CA certificate from provider.");
                return false;
            }
            // The secure storage entries for this host are moved from the prefix of the previous
            // certificate to the prefix of the next one.
            string previousPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string nextPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            await _secureStorage.MigrateNextCaCertificateAsync(controllerHost, previousPrefix, nextPrefix).ConfigureAwait(false);

            // The provider is updated last so the earlier steps can still read the previous
            // certificate; the VpnCert flag then requests a new VPN certificate.
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Returns (true, seed) when the controller returns a seed; IO and HTTP failures are logged
        /// and give (false, null), while other exceptions propagate.
        /// </summary>
        public async Task<(bool, IOtpSeed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            IOtpSeed otpSeed = null;
            try
            {
                // Only credential providers supply a password; any other provider sends null.
                string password = (identityProvider as CredentialProvider)?.Credentials?.Password;
                otpSeed = await _coreApi.InitializeOtpSeedAsync(_tokenProvider.ClaimsToken, providerId, password).ConfigureAwait(false);

                if (otpSeed != null)
                {
                    return (true, otpSeed);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed." +
                          $" Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return (false, otpSeed);
        }

        /// <summary>
        /// On an invalid CA, migrates the next certificate and retries once; IO failures surface
        /// their message and HTTP failures an internal error.
        /// </summary>
        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider)
        {
            Log.Info($"Initializing on-boarding OTP seed.");

            try
            {
                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformation.DeviceInfo);
            }
            catch (CertificateInvalidException ex)
            {
                if (!ex.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    throw;
                }

                // An exception from this retry is not handled by the sibling IO and HTTP catch
                // clauses, because C# does not route exceptions thrown inside a catch block to the
                // other clauses of the same try.
                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformation.DeviceInfo).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed." +
                          $" Reason: {e.Message}");

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Returns null when the user canceled after a successful request; otherwise the
        /// post-authentication response, or an exception chosen from the HTTP status.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed,
            string otp, Func<bool> isCanceled)
        {
            Log.Info($"Sending on-boarding OTP to controller.");
            try
            {
                // For a push seed that asks for the password, a credential provider's password
                // replaces the given OTP; other providers keep the OTP passed in.
                if (seed is PushOtp pushOtp && pushOtp.SendPassword)
                {
                    if (identityProvider is CredentialProvider credProvider)
                    {
                        otp = credProvider.Credentials?.Password;
                    }
                }

                // The on-boarding state is derived from the seed and sent with the OTP; seeds
                // without a timeout send a timeout of 0.
                string onBoardingState = RadiusChallenge.OnBoardingState(seed);

                AuthenticationData authenticationData;
                try
                {
                    authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformation.DeviceInfo,
                        otp, onBoardingState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
                }
                catch (CertificateInvalidException ex)
                {
                    // Try to migrate the next CA certificate and retry this request
                    if (ex.InvalidCa && await MigrateNextCaCertificateAsync().ConfigureAwait(false))
                    {
                        // Single retry after a successful CA migration; it uses the same OTP,
                        // state and timeout as the first attempt.
                        authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformation.DeviceInfo,
                            otp, onBoardingState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Built after the request, so it uses the provider's CA certificate even if the
                // retry above has just migrated it.
                string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, identityProvider, _systemInformation.DeviceInfo);
                // On cancel the cookie is still stored so the on-boarding is not lost, but the
                // authentication is discarded; with no key the cancel is not honoured here and
                // processing continues.
                if (isCanceled() && onBoardingKey != null)
                {
                    Log.Info($"On-boarding with OTP succeeded but the user had canceled the OTP." +
                             $" Discarding the authentication response but storing the on-boarding cookie.");

                    await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData?.OnBoardingCookie).ConfigureAwait(false);
                    return null;
                }

                // Checked after the cancel branch, so a canceled request with a null response
                // returns null instead of throwing.
                if (authenticationData == null)
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }

                Log.Info($"Successfully on-boarded with OTP.");
                var result = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);

                return result;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string challengeErrorMessage = null;
                // A 401 body is parsed for an authentication error; a failure type of Login means
                // the first factor expired, so the token is discarded and the caller must log in
                // again.
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    var authenticationError = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    if (authenticationError?.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    challengeErrorMessage = authenticationError?.Message;
                }

                // For a RADIUS challenge, 401 and 500 both mean the challenge must be restarted,
                // carrying any message from the server.
                if (seed is RadiusChallenge && e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
                {
                    throw new RadiusReinitializeException(e, challengeErrorMessage);
                }

                Log.Warn($"Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Errors that are not invalid input propagate as the original exception; invalid
                // input becomes an OTP message chosen by seed type.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true), challengeErrorMessage);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token and stores it, unless the user canceled
        /// meanwhile; every handled failure is converted to an ErrorMessageException.
        /// </summary>
        public async Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password should be sent, credential providers send their password and every
            // other provider sends the literal value push.
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credProvider)
                {
                    info.Otp = credProvider.Credentials?.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = await _coreApi.GetOtpAuthenticationClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
                // Cancellation is checked only after the request, so a token obtained for a
                // canceled OTP is dropped without any error.
                if (isCanceled())
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    // A null token with no exception is reported as an internal error, which
                    // passes straight through the catch clauses below.
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed." +
                          $" Reason: {e.Message}");

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string challengeErrorMessage = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    var restError = Serializer.ToObject<RestErrorContract>(e.Body);
                    challengeErrorMessage = restError?.Message;
                }

                // A non-null state marks an OTP challenge in progress; 401 or 500 then asks the
                // caller to restart it.
                if (info.State != null && e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
                {
                    // OTP challenge has failed on remote - clear state for controller.
                    throw new RadiusReinitializeException(e, challengeErrorMessage);
                }


                Log.Error($"Request to controller during OTP authentication has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Unlike the on-boarding path, every other HTTP failure becomes an
                // ErrorMessageException, with the input-error flag choosing the message.
                bool isHttpInputError = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpInputError), challengeErrorMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);

                // Converted to a user message so callers only have to handle ErrorMessageException
                // from this method.
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Returns (true, null) on success and (false, message) for a missing connection, a null
        /// token or a handled failure, instead of throwing.
        /// </summary>
        public async Task<(bool, ErrorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo info)
        {
            Log.Info($"Sending Password to controller. {info}]");

            ErrorMessage errorMessage = null;
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return (false, errorMessage);
            }

            try
            {
                ClaimsToken claimsToken = await _coreApi.GetEnterPasswordClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties?.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return (true, errorMessage);
                }
                else
                {
                    errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. " +
                    $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                string displayMessage = DisplayMessages.InternalError;
                // For invalid input the message follows the credential kind in order SAML token,
                // then signed data, then password; a request with both a SAML token and signed
                // data reports the SAML failure.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        displayMessage = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        displayMessage = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        displayMessage = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(displayMessage);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed." +
                          $" Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            // Reached after a null token or any caught exception, each having set errorMessage.
            return (false, errorMessage);

        }

        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
            }
            finally
            {
                // The zip file is deleted whether the upload succeeds or throws.
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Profile selections are keyed by lowercase SHA-256 fingerprints; if either certificate is
        /// missing, nothing is migrated.
        /// </summary>
        private async Task MigrateProfilesCaFingerprintsAsync(string nextCaCertificate)
        {
            string nextCertificateFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            // Reads the provider's certificate, so this must run before
            // MigrateNextCaCertificateAsync replaces it.
            string currentCertificateFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (nextCertificateFingerprint == null || currentCertificateFingerprint == null)
            {
                return;
            }

            await _coreSetup.MigrateProfilesCaFingerprintsAsync(currentCertificateFingerprint, nextCertificateFingerprint)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Called back by the certificate provider through the fetcher interface; the public key is
        /// signed under the current claims token.
        /// </summary>
        public Task<string> SignVpnCertificateAsync(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificateAsync(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificateAsync(controllerUrl);
        }

        /// <summary>
        /// Asks the controller for its next CA certificate using the current claims token.
        /// </summary>
        public Task<string> GetNextCaCertificateAsync()
        {
            return _coreApi.GetNextCaCertificateAsync(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Logs out the session identified by the current claims token; local tokens are not
        /// cleared here.
        /// </summary>
        public Task LogOutAsync()
        {
            return _coreApi.LogOutAsync(_tokenProvider.ClaimsToken);
        }
    }
}
