/*
 * Drives the client's sign-in against a controller in a fixed order. InitializeControllerAsync
 * stores the controller URL, fetches and checks the CA certificate, and resolves the named
 * identity provider; LoginAsync then authenticates, fetches entitlement tokens and finally the VPN
 * certificate. The URL and identity provider fields are the shared state: EnsureOperationValid and
 * GetRequiredIdentityProvider make later steps throw InvalidOperationException while either is
 * missing. When on-boarding needs a one-time password, LoginAsync rethrows OnBoardingOtpException
 * and the caller continues with InitializeOnBoardingOtpSeedAsync and LoginWithOnBoardingOtpAsync,
 * which reuse the stored provider. Transport, HTTP and parsing failures become
 * ErrorMessageException or IOErrorMessageException with user-facing text, and many first raise the
 * failover event, which can replace that error with CollectiveFailoverPendingException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug.Extensions;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary> Controller client service. Used to login to an Evsatix Controller. </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        /// <summary>
        /// Performs every network call to the controller; it is initialized in
        /// SetNewControllerAsync and reset in CleanUp.
        /// </summary>
        private IControllerApi _controllerApi;

        /// <summary>
        /// Supplies and stores the CA certificate, and holds certificate-related login tokens that
        /// CleanLoginTokens and LoginControllerCoreAsync clear.
        /// </summary>
        private ICertificateProvider _certificateProvider;

        /// <summary>
        /// Passed through to the certificate provider when the CA certificate is retrieved.
        /// </summary>
        private ISecureStorage _secureStorage;

        /// <summary>
        /// Holds the claims token and authorization data that CleanLoginTokens sets to null on
        /// failed logins and on CleanUp.
        /// </summary>
        private ITokenProvider _tokenProvider;

        /// <summary>
        /// Forwarded to RetrieveCaCertificateAsync during controller setup.
        /// </summary>
        private bool _requireCaCertificateInSystemStorage;
        /// <summary>
        /// Optional. When null, each phase and MFA wrapper below simply invokes its action, so
        /// sign-in works without telemetry.
        /// </summary>
        private SigninTelemetryScope _signinTelemetry;

        /// Notifies the app to fail over to the next collective when a known
        /// collective is unreachable during this login attempt.
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);

        /// <summary>
        /// Shared by the failure paths. When the failover handler reports true, it throws
        /// CollectiveFailoverPendingException, and that exception replaces the specific error the
        /// caller was about to throw.
        /// </summary>
        private async Task TriggerFailoverAsync()
        {
            // With no subscriber besides the default handler the result is false, so the caller
            // goes on to throw its own error message.
            if (await OnCollectiveFailoverTriggeredAsync.InvokeAsync().ConfigureAwait(false))
                throw new CollectiveFailoverPendingException();
        }

        #region IControllerLoginApi

        /// <summary>
        /// Set at the start of SetNewControllerAsync and cleared in CleanUp. Every login step
        /// checks it through EnsureOperationValid, and the DNS checks read its host.
        /// </summary>
        private ControllerUrl _controllerUrl;

        /// <summary>
        /// Set by InitializeControllerAsync only after the provider fetch succeeds, then
        /// overwritten by LoginAsync with the provider from the login data.
        /// </summary>
        private IdentityProvider _identityProvider;

        /// <summary>
        /// Shared by both DNS checks: the DnsClient query timeout and the cancellation timer on
        /// mobile.
        /// </summary>
        private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Used on every failed LoginAsync path and in CleanUp, so a half-finished login leaves no
        /// claims token, authorization data or certificate tokens behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With the default argument only the controller URL is required, as at the start of
        /// LoginAsync. With checkAll true the identity provider must also be set, as the
        /// entitlement, VPN and OTP steps require.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if (null == _controllerUrl)
            {
                Debug.Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
                return;

            if (null == _identityProvider)
            {
                Debug.Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// Constructor.
        public ControllerLoginApi(
            IControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage,
            SigninTelemetryScope signinTelemetry = null)
        {
            // The constructor only stores its arguments. No controller is usable until
            // InitializeControllerAsync has run.
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            _signinTelemetry = signinTelemetry;
        }

        /// <inheritdoc/>
        public bool IsControllerInitialized()
        {
            // All three must hold. When the provider fetch throws after the URL was stored, this
            // still reports false.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <inheritdoc/>
        public async Task<(IdentityProvider identityProvider, string newCertificate, string newCertificateFingerprint)> InitializeControllerAsync(
            ControllerUrl controllerUrl,
            string caFingerprint,
            string identityProviderName,
            string nextCaFingerprint)
        {
            // Runs as the Initialize telemetry phase. Exceptions from the lambda reach the caller,
            // through the telemetry scope when one is present.
            return await RunControllerPhaseAsync(
                SigninControllerPhase.Initialize,
                async () => {
            string newCertificateFingerprint = null;
            // Returns null when no new certificate was obtained, including after a successful move
            // to the next CA, and in that case no fingerprint check is done below.
            string newCertificate = await SetNewControllerAsync(controllerUrl).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate can only be checked against a fingerprint the caller already
                // holds, so without one the login is refused.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Debug.Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // CheckFingerprints compares case-insensitively, so the casing of the caller's
                // fingerprint does not matter.
                string caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();

                // The out value is the caller's own fingerprint that matched, either the current
                // one or the next one, and it is returned as newCertificateFingerprint.
                if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    Debug.Log.Warn("CA fingerprint does not match the one from the URL. " +
                                   $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                                   "Full Certificate: " + newCertificate);

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Debug.Log.Info("CA fingerprint verified.");
            }

                    // Runs whether or not a new certificate was returned. Its errors are already
                    // mapped to ErrorMessageException.
                    IdentityProvider identityProvider = await FetchIdentityProviderAsync(identityProviderName).ConfigureAwait(false);
                    Debug.Log.Info("Identity Provider " + identityProviderName + " found.");
                    _identityProvider = identityProvider;
                    return (identityProvider, newCertificate, newCertificateFingerprint);
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Checks whether the fingerprint resported by the controller is equal to the one we know
        /// or to the new one we're expecting to get during CA certificate migration.
        /// </summary>
        private static bool CheckFingerprints(
            string caFingerprintOnController,
            string caFingerprint,
            string nextCaFingerprint,
            [NotNullWhen(true)] out string? matchingFingerprint)
        {
            // Example: controller "x" and known "X" match here, and the out value is "X", the
            // caller's string.
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            // The out value is set to the next fingerprint before the result is known, so on a
            // false return it holds that value, which may be null.
            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns the newly retrieved CA certificate, or null. Every failure leaves as
        /// ErrorMessageException or IOErrorMessageException.
        /// </summary>
        private async Task<string> SetNewControllerAsync(ControllerUrl controllerUrl)
        {
            // The URL is stored before any network call, so EnsureOperationValid passes and the log
            // lines name this controller even when initialization below throws. CleanUp resets it.
            _controllerUrl = controllerUrl;
            // Log output only; the host info is written before the first request.
            Debug.Log.Debug($"HostInfo '{controllerUrl}'");
            string newCertificate;
            try
            {
                // The provider's stored CaCertificate serves as the fallback below when this
                // returns null.
                newCertificate = await _certificateProvider.RetrieveCaCertificateAsync(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage).ConfigureAwait(false);

                try
                {
                    // Initializing the controller API here is what makes IsInitialized true for
                    // IsControllerInitialized.
                    await _controllerApi.InitializeAsync(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate)
                        .ConfigureAwait(false);
                }
                catch (CertificateInvalidException exception)
                {
                    // Cleared so the caller skips the fingerprint check: after a CA migration the
                    // retrieved certificate is no longer the one in use.
                    newCertificate = null;
                    // Accepted only when the exception marks the CA as invalid and migration to
                    // the next CA succeeds; otherwise the login stops with the certificate error.
                    if (!exception.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
            catch (ApiVersionIncompatibleException exception)
            {
                // Reached when either the retrieval or the initialization reports an incompatible
                // API version.
                newCertificate = null;
                Debug.Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {exception.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException exception)
            {
                // Catches invalid-certificate errors from the CA retrieval and from the migration
                // call inside the inner catch. The inner handler's own ErrorMessageException
                // passes through untouched.
                Debug.Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Client-side statuses are taken to mean the host is not a controller. Example:
                // 404 gives NotAController, while 503 gives InternalError.
                if (e.StatusCode < 500)
                {
                    Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                else
                {
                    Debug.Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException exception)
            {
                // The raw message is carried on as IOErrorMessageException, so callers can tell
                // connection failures apart from other errors.
                Debug.Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {exception.Message}");
                throw new IOErrorMessageException(exception.Message);
            }

            return newCertificate;
        }

        /// <summary>
        /// Returns the provider built from the controller's contract. A missing name and HTTP
        /// rejections both become ErrorMessageException; other exception types pass through.
        /// </summary>
        private async Task<IdentityProvider> FetchIdentityProviderAsync(string identityProviderName)
        {
            try
            {
                ProviderNameObject? downloadedProvider = await _controllerApi.FetchIdentityProviderByNameAsync(identityProviderName).ConfigureAwait(false);

                // A null result means the controller does not know this provider name.
                if (downloadedProvider == null)
                {
                    Debug.Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(downloadedProvider);
            }
            catch (HttpException e)
            {
                // Same split as in SetNewControllerAsync: status below 500 gives NotAController,
                // 500 and above gives InternalError.
                if (e.StatusCode < 500)
                {
                    Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                else
                {
                    Debug.Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
        }

        /// <inheritdoc/>
        public async Task LoginAsync(
            LoginData loginData,
            AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here; the provider comes from the login data on the next
            // line.
            EnsureOperationValid();
            // Replaces any provider set by InitializeControllerAsync. The later phases call
            // EnsureOperationValid(true), which requires it to be non-null.
            _identityProvider = loginData.IdentityProvider;
            // Null-conditional, so a missing provider in the login data still logs; the
            // authentication step reads the name without that guard.
            Debug.Log.Info("Logging in using '" + _identityProvider?.Name + "'.");
            try
            {
                // The three phases must run in this order: authentication first, then entitlement
                // tokens, which check the identity provider, then the VPN certificate.
                await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Debug.Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // Tokens are cleared on each handled failure so no partial login state survives.
                // Exceptions not listed here leave without this cleanup.
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (CollectiveFailoverPendingException)
            {
                Debug.Log.Info("Login aborted due to collective failover during token retrieval.");
                CleanLoginTokens();
                throw;
            }
            catch (ErrorMessageException)
            {
                Debug.Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException exception)
            {
                Debug.Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {exception.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // Tokens are cleared but _identityProvider and _controllerUrl are kept, so the OTP
                // methods can continue with the same provider.
                Debug.Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException exception)
            {
                Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {exception.Message}");
                CleanLoginTokens();
                // The certificate error text itself becomes the user-facing message.
                throw new ErrorMessageException(exception.Message);
            }
        }

        /// <inheritdoc/>
        public async Task LoginWithOnBoardingOtpAsync(
            LoginData loginData,
            string otp,
            Func<bool> isCanceled)
        {
            // Throws InvalidOperationException unless a controller URL and an identity provider
            // are already stored, normally from a LoginAsync that ended in OnBoardingOtpException.
            IdentityProvider identityProvider = GetRequiredIdentityProvider();

            try
            {
                await RunControllerMfaChallengeAsync(async () =>
                {
                    // Uses the OTP seed stored in the login data, so
                    // InitializeOnBoardingOtpSeedAsync is expected to have filled it first.
                    PostAuthenticationResponse? postAuthenticationResponse = await _controllerApi.ValidateOnBoardingOtpAsync(
                            identityProvider,
                            loginData.OnBoardingOtpSeed,
                            otp,
                            isCanceled)
                        .ConfigureAwait(false);
                    // The response may be null here, so the warning is read null-safely and simply
                    // skipped, whereas the first authentication treats a null response as an
                    // error.
                    AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse?.PasswordWarning);
                })
                    .ConfigureAwait(false);
                // Success is recorded only after the challenge returns without throwing. The
                // remaining steps match the tail of LoginAsync.
                _signinTelemetry?.CompleteControllerMfa(SigninResult.Success, exception: null);
                await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                Debug.Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers the exception is passed on as it is rather than turned into a
                // user message.
                if (loginData.IdentityProvider is SamlProvider)
                    throw; // not an error
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException exception)
            {
                Debug.Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {exception.Message}]");
                // Unlike LoginAsync, these catches do not clear tokens; they offer failover and
                // then convert the error.
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException exception)
            {
                Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {exception.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(exception.Message);
            }
            catch (IOException exception)
            {
                Debug.Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + exception.Message);
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException exception)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                // The exception text is appended in parentheses after the administrator hint.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")");
            }
            catch (FormatException exception)
            {
                Debug.Log.Error($"JSON parsing error. {exception}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <inheritdoc/>
        public async Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName)
        {
            // Wrapped as an Initialize phase like controller setup. The result may be null when
            // the controller does not know the name.
            return await RunControllerPhaseAsync(
                SigninControllerPhase.Initialize,
                () => GetProviderDetailsCoreAsync(providerName))
                .ConfigureAwait(false);
        }

        private async Task<ProviderNameObject?> GetProviderDetailsCoreAsync(string providerName)
        {
            try
            {
                Debug.Log.Info("Fetching provider details for '" + providerName + "'.");
                return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
            }
            catch (CertificateInvalidException exception)
            {
                // Retried once, only when the CA is the problem and migration to the next CA
                // succeeds. Any other certificate error becomes IOErrorMessageException without
                // failover.
                if (!exception.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                    throw new IOErrorMessageException(exception.Message);

                // Exceptions from this retry leave directly, because they are thrown inside a
                // catch block and the sibling catches do not see them.
                return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
            }
            catch (IOException exception)
            {
                Debug.Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                // The user-facing text is the generic connection error rather than the raw
                // exception message.
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        private async Task LoginControllerAsync(
            LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            // The predicate classes OnBoardingOtpException as expected for the telemetry scope,
            // since it starts the OTP flow rather than ending the login.
            await RunControllerPhaseAsync(
                    SigninControllerPhase.Authentication,
                    () => LoginControllerCoreAsync(loginData, authenticationDisplayMessage),
                    exception => exception is OnBoardingOtpException)
                .ConfigureAwait(false);
        }

        private async Task LoginControllerCoreAsync(
            LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            // Reads the provider from the login data directly; LoginAsync has already stored the
            // same object in _identityProvider.
            Debug.Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            // Only the certificate provider's tokens are cleared before authenticating. The token
            // provider's claims token is reset only if a failure path in LoginAsync calls
            // CleanLoginTokens.
            _certificateProvider.CleanLoginTokens();
            try
            {
                PostAuthenticationResponse? postAuthenticationResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                if (postAuthenticationResponse is null)
                    throw new ArgumentNullException("response");

                AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse.PasswordWarning);
            }
            catch (CertificateInvalidException exception)
            {
                // Retries authentication once after a successful move to the next CA. Exceptions
                // thrown by this retry leave the method directly, because the sibling catch
                // clauses below do not handle exceptions raised inside a catch block; a null
                // response gets the failover and message of the ArgumentException catch. If the CA
                // was not the problem, or migration fails, the original exception is rethrown
                // unchanged.
                if (!exception.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                    throw;

                PostAuthenticationResponse? postAuthenticationResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                if (postAuthenticationResponse is null)
                {
                    await TriggerFailoverAsync().ConfigureAwait(false);
                    throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + new ArgumentNullException("response").Message + ")");
                }

                AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // Passed on unchanged, with no failover and no message conversion. LoginAsync has
                // no catch for it, so it reaches the caller as it is.
                throw; // expected
            }
            catch (HttpNotAcceptableException exception)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                // Turned into ApiVersionIncompatibleException, which LoginAsync maps to the
                // API-incompatible message after clearing tokens.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (IOException exception)
            {
                Debug.Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {exception.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(exception.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // Bad credentials trigger no failover, because another collective would reject
                // them as well.
                Debug.Log.Warn(authenticationDisplayMessage.AuthenticationFailed);

                // Failed login due to invalid username or password: discard the identity provider's token.
                _identityProvider?.DiscardToken(true);

                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The error body may not deserialize; a null contract skips the OTP branch and
                // ends in the generic on-boarding error.
                OnBoardingRestErrorContract? contract = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (contract != null && contract.OtpRequired)
                {
                    // Multifactor authentication required for on-boarding users
                    throw new OnBoardingOtpException { OtpMessage = contract.OtpMessage, Username = contract.Username };
                }

                Debug.Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + contract?.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                // Catches any HTTP error not matched by the more specific clauses above.
                Debug.Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                // Cryptographic failures are shown with their own text and trigger no failover.
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException exception)
            {
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")");
            }
            catch (FormatException exception)
            {
                Debug.Log.Error($"JSON parsing error. {exception}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Adds at most one consumable per call. The login data collects these for display after
        /// sign-in.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(
                    new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Runs as the Authorize telemetry phase.
        /// </summary>
        private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
        {
            await RunControllerPhaseAsync(
                    SigninControllerPhase.Authorize,
                    () => RetrieveEntitlementTokenCoreAsync(loginData))
                .ConfigureAwait(false);
        }

        private async Task RetrieveEntitlementTokenCoreAsync(LoginData loginData)
        {
            // Requires both the URL and the identity provider, so this step cannot run before
            // LoginAsync or after CleanUp.
            EnsureOperationValid(true);
            try
            {
                Debug.Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData? authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                // A null result makes the left side null, and the comparison is then false.
                // Example: null data or an empty token list both throw NoEntitlementException.
                if (authorizationData?.Tokens.Count > 0)
                {
                    Debug.Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                }
                else
                {
                    Debug.Log.Info("No entitlement token could be retrieved during login.");
                    // Not caught here. LoginAsync maps it to the no-entitlement message, while the
                    // OTP path passes it on as is for SAML providers.
                    throw new NoEntitlementException();
                }
            }
            catch (IOException exception)
            {
                Debug.Log.Error("Retrieving new entitlement token from '" + _controllerUrl + "' during login has failed." +
                                $" Reason: {exception.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(exception.Message);
            }
            catch (HttpLicenseException ex)
            {
                Debug.Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                await TriggerFailoverAsync().ConfigureAwait(false);
                // The HTTP status is carried along with the license message.
                throw new ErrorMessageException(DisplayMessages.LicenseError, ex.StatusCode);
            }
            catch (HttpException e)
            {
                Debug.Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                // The controller's rejection message is shown directly instead of a generic text.
                throw new ErrorMessageException(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Debug.Log.Warn("Claims token update failed: " + e.Message);
                // An invalid claims token triggers no failover.
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
            catch (FormatException exception)
            {
                Debug.Log.Error($"JSON parsing error. {exception}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            // An empty or null message adds no consumable.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(
                    MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url?.Host, authorizationData.MessageOfTheDay));
            }

            // Always overwritten: when the controller sends no client settings, the flag becomes
            // null.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Runs as the VpnCertificate telemetry phase and is the last step of both login paths.
        /// </summary>
        private async Task UpdateVpnTokenAsync()
        {
            await RunControllerPhaseAsync(
                    SigninControllerPhase.VpnCertificate,
                    UpdateVpnTokenCoreAsync)
                .ConfigureAwait(false);
        }

        private async Task UpdateVpnTokenCoreAsync()
        {
            EnsureOperationValid(true);
            try
            {
                Debug.Log.Info("Updating vpn certificate.");
                if (await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false))
                    Debug.Log.Debug("Successfully retrieved vpn certificate during login.");
                else
                {
                    Debug.Log.Info("Vpn certificate could not be retrieved during login.");
                    // Not matched by the catches below, so it reaches LoginAsync, which clears the
                    // tokens and passes it on.
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException exception)
            {
                Debug.Log.Error("Retrieving vpn certificate from controller '" + _controllerUrl + "' during login has failed." +
                                $" Reason: {exception.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new IOErrorMessageException(exception.Message);
            }
            catch (HttpException e)
            {
                Debug.Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                                $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                await TriggerFailoverAsync().ConfigureAwait(false);
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <inheritdoc/>
        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync()
        {
            // Same precondition as LoginWithOnBoardingOtpAsync: URL and identity provider must
            // already be set.
            IdentityProvider identityProvider = GetRequiredIdentityProvider();

            return await RunControllerMfaChallengeAsync(() => _controllerApi.InitializeOnBoardingOtpSeedAsync(identityProvider))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Combines both checks. EnsureOperationValid already throws when the provider is null, so
        /// the second throw only covers the return type.
        /// </summary>
        private IdentityProvider GetRequiredIdentityProvider()
        {
            EnsureOperationValid(checkAll: true);
            return _identityProvider ?? throw new InvalidOperationException("Login must be called before completing identity-provider dependent operations.");
        }

        /// <summary>
        /// Falls back to calling the action directly when there is no telemetry scope. Exceptions
        /// behave the same on both paths as far as this method is concerned.
        /// </summary>
        private Task RunControllerPhaseAsync(
            SigninControllerPhase phase,
            Func<Task> action,
            Func<Exception, bool>? isExpectedException = null)
        {
            return _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
        }

        private Task<T> RunControllerPhaseAsync<T>(
            SigninControllerPhase phase,
            Func<Task<T>> action,
            Func<Exception, bool>? isExpectedException = null)
        {
            return _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
        }

        /// <summary>
        /// Same fallback as the phase wrappers, for the OTP challenge steps.
        /// </summary>
        private Task RunControllerMfaChallengeAsync(Func<Task> action)
        {
            return _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
        }

        private Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
        {
            return _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
        }

        #endregion

        /// <summary>
        /// Android and iOS use the platform resolver path, and all other systems query through
        /// DnsClient.
        /// </summary>
        private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>
        /// Checks whether the controller's DNS name can be resolved.
        /// Uses a 2-second timeout.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            // Without a controller URL there is nothing to resolve, so the result is false instead
            // of an exception.
            string? host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
                return false;

            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            try
            {
                // The cache is turned off so a stale answer cannot make an unreachable server look
                // responsive. The response is not inspected: any answer that arrives without an
                // exception counts as responsive.
                var lookupClient = new LookupClient();
                var question = new DnsQuestion(host, QueryType.A, QueryClass.IN);
                var options = new DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                };
                await lookupClient.QueryAsync(question, options);

                return true;
            }
            catch (Exception exception)
            {
                Debug.Log.Debug("DNS lookup failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Repeats the host check so it is safe to call on its own. It needs at least one resolved
        /// address, and the timer cancels the lookup after the shared timeout.
        /// </summary>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            string? host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
                return false;
            try
            {
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                // The pattern also gives false for a null array.
                return addresses is { Length: > 0 };
            }
            catch (Exception exception)
            {
                Debug.Log.Debug("DNS resolution failed for host '" + host + "': " + exception.Message);
                return false;
            }
        }

        /// <summary> Clean up login data. </summary>
        public void CleanUp()
        {
            // Tokens are cleared first, while the providers are still in place. After the two
            // fields are reset, IsControllerInitialized is false and the login steps throw until
            // InitializeControllerAsync runs again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose()
        {
            // Disposal only resets login state through CleanUp; the injected services are not
            // disposed here.
            CleanUp();
        }
    }
}
