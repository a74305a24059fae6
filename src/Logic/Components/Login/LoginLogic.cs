/*
 * ProcessAsync runs the sign-in as a state machine, polled once per pass. The first pass registers
 * an AuthenticationLoginAction. Later passes either start a background task through
 * StartSignInAsync and Run, or inspect the finished task and turn its exception into UI state. The
 * task is held in _signIn between passes, and a cancel marks it so its outcome is dropped when it
 * completes. On-boarding MFA takes two rounds: Run fetches the seed when OnBoardingOtpException
 * escapes, ProcessAsync shows the prompt, and the next input goes to StartMfa instead of the
 * provider's own start method.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Logic.Exceptions;
using static Shared.Client.Logic.Components.Ui.ProviderActions.AuthenticationLoginAction;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One sign-in cycle of a session. It keeps the login action in the session's action center,
/// starts a sign-in with what the UI gave it, or once without the user when auto-login is allowed
/// (stored credentials, auto SAML), and runs the controller calls in the background: each pass
/// only looks whether the sign-in has ended, so the business loop never waits for the controller,
/// the browser or the user. A controller that asks for on-boarding MFA gets it before the sign-in
/// completes.
/// </summary>
public class LoginLogic(LoginData loginData, Profile profile, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage, ISettingsManager settingsManager, AppSettings appSettings, SignInServices services,
    Func<bool> shouldAutoLogin) : IAsyncDisposable
{
    /// <summary>
    /// This is created on the first ProcessAsync pass. The helpers dereference it with !, so they
    /// may only run after that pass.
    /// </summary>
    private AuthenticationLoginAction? _loginAction;
    /// <summary>
    /// The background sign-in, null between attempts. ProcessAsync awaits it only once IsCompleted
    /// is true, so the await never blocks the loop.
    /// </summary>
    private Task? _signIn;
    /// <summary>
    /// This is volatile because the MFA task reads it from a thread-pool thread through the
    /// isCanceled callback, while ProcessAsync writes it.
    /// </summary>
    private volatile bool _cancelled;
    /// <summary>
    /// Auto-login (stored credentials or auto SAML) is tried at most once per LoginLogic; input
    /// from the user still works afterwards.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// This is set when a credentials sign-in starts but written to secure storage only after that
    /// sign-in succeeds, so rejected credentials are not saved.
    /// </summary>
    private (string ProfileId, Credentials Credentials)? _credentialsToStore;
    /// <summary>
    /// The listener callback writes this on another thread, and StartExternalSignIn takes it with
    /// Interlocked.Exchange, so each token has at most one taker.
    /// </summary>
    private string? _externalToken;
    /// <summary>
    /// This is passed along with the identity provider's link when the controller answers 303.
    /// </summary>
    private Guid? _liveAppInstance;
    /// <summary>
    /// This is non-null exactly while subscribed to the redirect listeners; invoking it
    /// unsubscribes.
    /// </summary>
    private Action? _stopListening;

    /// <summary>
    /// True once the claims token, the entitlement tokens and the VPN certificate are in place.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
        // On the first pass only, clearing the seed makes a new cycle start at the provider's own
        // step, not at MFA.
        if (_loginAction == null)
        {
            _loginAction = new AuthenticationLoginAction();
            loginData.OnBoardingOtpSeed = null;
            if (loginData.IdentityProvider is CertificateIdentityProvider)
            {
                // Certificate sign-ins read the user's certificates up front, so the UI can offer
                // them before any input.
                _loginAction.Certificates = services.Certificates.Read();
            }

            await actionCenter.AddActionAsync(_loginAction).ConfigureAwait(false);
        }

        if (logoutErrorMessage != null)
        {
            ShowError(logoutErrorMessage);
        }

        // A cancel marks a running sign-in so that its result is ignored; it does not stop the
        // task. With no task running, _cancelled stays false and only the UI state is reset.
        if (_loginAction.TakeCancelRequest())
        {
            _cancelled = _signIn != null;
            Listen(false);
            _externalToken = null;
            EndMfa();
            _loginAction.CertificatePinRequested = false;
            ShowProcessing(false);
        }

        // Starting always returns false, so a started task is checked on the next pass at the
        // earliest. StartSignInAsync may return null, which leaves _signIn null so the next pass
        // tries to start again.
        if (_signIn == null)
        {
            _signIn = await StartSignInAsync(removeCredentialsOnLogout).ConfigureAwait(false);
            return false;
        }

        if (!_signIn.IsCompleted)
        {
            return false;
        }

        // The task is detached before inspection, so whatever the outcome below, the next pass can
        // start a fresh attempt.
        var signIn = _signIn;
        _signIn = null;
        if (_cancelled)
        {
            _cancelled = false;
            // CleanUp runs only for a cancelled sign-in that got through. A cancelled task that
            // failed is dropped without its exception being observed.
            if (signIn.IsCompletedSuccessfully)
            {
                controllerLoginApi.CleanUp();
            }

            return false;
        }

        // ShowProcessing(false) clears AutoLoginOngoing, so its value is saved first to be
        // restored in the 303 case below.
        var autoLogin = _loginAction.AutoLoginOngoing;
        ShowProcessing(false);
        try
        {
            // Awaiting the completed task rethrows its exception, and the catches below turn it
            // into UI state. Each false return leaves _signIn null.
            await signIn.ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            ShowError(e.ErrorMessage);
            return false;
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Sign-in stopped: the profile group fails over.");
            return false;
        }
        catch (HttpSeeOtherException e)
        {
            // The identity provider's link: the sign-in goes on when its redirect brings the token.
            actionCenter.SendSamlLink(e.Body ?? "", _liveAppInstance);
            _loginAction.AutoLoginOngoing = autoLogin;
            ShowProcessing(true);
            return false;
        }
        catch (OnBoardingOtpException e)
        {
            // Run set the seed before the exception got here, and the seed's type picks the
            // prompt: push, FIDO2 or a typed code.
            var seed = loginData.OnBoardingOtpSeed;
            _loginAction.Mfa = seed switch { PushOtp => MfaKind.Push, FIDO2Otp => MfaKind.Fido2, _ => MfaKind.Code };
            // The controller's own message wins; otherwise a default message for push or for a
            // code is used.
            _loginAction.MfaMessage = e.OtpMessage ?? (seed is PushOtp ? DisplayMessages.DefaultOnBoardingOtpPushMessage : DisplayMessages.DefaultOnBoardingOtpMessage);
            actionCenter.SendCurrentState();
            return false;
        }
        catch (Exception e) when (e is OnBoardingLoginException or RadiusReinitializeException or NoEntitlementException)
        {
            // The controller wants the first step again; a SAML user without entitlements is no error.
            EndMfa();
            // NoEntitlementException maps to null, which clears any earlier error instead of
            // showing one.
            ShowError(e switch
            {
                OnBoardingLoginException => new ErrorMessage(DisplayMessages.OnBoardingLoginFailed),
                RadiusReinitializeException radius => new ErrorMessage(radius.ChallengeErrorMessage ?? DisplayMessages.RadiusReEnter),
                _ => null,
            });
            return false;
        }

        EndMfa();
        // Credentials are stored only here, after the claims token, entitlement tokens and VPN
        // certificate are all in place.
        if (_credentialsToStore is var (profileId, credentials))
        {
            await secureStorage.StoreCredentialsAsync(profileId, credentials).ConfigureAwait(false);
        }

        // Removing the action ends this cycle, and true tells the caller the session is signed in.
        await actionCenter.RemoveActionAsync(_loginAction).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Only the listener subscription is ended here; a running sign-in task is not awaited.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Listen(false);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Null while there is nothing to sign in with. Each identity-provider kind takes its own input,
    /// and the on-boarding MFA step its own.
    /// </summary>
    private async Task<Task?> StartSignInAsync(bool removeCredentialsOnLogout)
    {
        // A null input means the UI sent nothing. The credentials and external paths treat that as
        // the chance to auto-login.
        var input = _loginAction!.TakeInput();
        if (loginData.OnBoardingOtpSeed is { } seed)
        {
            // While a seed is pending, only an MFA input of the kind being asked for starts
            // anything; any other input, credentials included, starts nothing.
            return input is MfaInput mfa && mfa.Kind == _loginAction.Mfa ? StartMfa(seed, mfa.Code) : null;
        }

        return loginData.IdentityProvider switch
        {
            CredentialProvider provider => await StartCredentialsSignInAsync(provider, input as CredentialsInput, removeCredentialsOnLogout).ConfigureAwait(false),
            ExternalIdentityProvider provider => StartExternalSignIn(provider, input, removeCredentialsOnLogout),
            CertificateIdentityProvider provider => StartCertificateSignIn(provider, input),
            _ => null
        };
    }

    private async Task<Task?> StartCredentialsSignInAsync(CredentialProvider provider, CredentialsInput? input, bool removeCredentialsOnLogout)
    {
        var profileId = settingsManager.Profile;
        Credentials? credentials;
        // A null input is the auto-login case. UseStoredCredentials is the user choosing saved
        // credentials explicitly, which skips the once-only and settings checks.
        if (input == null || input.UseStoredCredentials)
        {
            var autoLogin = input == null;
            // && binds tighter than ||, so this reads as (autoLogin && (tried, not allowed, or
            // removing on logout)) or no current profile; the last applies to both cases.
            if (autoLogin && (_autoLoginTried || !shouldAutoLogin() || removeCredentialsOnLogout) || profileId == null)
            {
                return null;
            }

            // The attempt is marked as tried before fetching, so a failed fetch or a failed
            // sign-in does not repeat auto-login.
            _autoLoginTried |= autoLogin;
            credentials = await secureStorage.FetchCredentialsAsync(profileId).ConfigureAwait(false);
            if (credentials == null)
            {
                return null;
            }

            // Credentials that came from storage stay stored unless the admin toggle says
            // otherwise.
            provider.RememberMe = true;
            _loginAction!.AutoLoginOngoing = autoLogin;
        }
        else
        {
            credentials = new Credentials { Username = input.Username, Password = input.Password };
            provider.RememberMe = input.RememberMe;
        }

        provider.Credentials = credentials;
        // The admin toggle overrides the user's choice: Enabled stores even without RememberMe,
        // Disabled never stores, and when it is unset RememberMe decides.
        var remember = loginData.ForceKeepMeSignedIn switch { Toggle.Enabled => true, Toggle.Disabled => false, _ => provider.RememberMe };
        // Setting null when not remembering keeps an earlier attempt's credentials from being
        // stored.
        _credentialsToStore = remember && profileId != null ? (profileId, credentials) : null;
        return Run(SignInAsync);
    }

    /// <summary>
    /// The first request brings the identity provider's link (a 303), the second the token its
    /// redirect brought to the loopback listener.
    /// </summary>
    private Task? StartExternalSignIn(ExternalIdentityProvider provider, LoginInput? input, bool removeCredentialsOnLogout)
    {
        // This is the second round: the redirect's token arrived, so listening stops and the
        // sign-in runs again, carrying the token.
        if (Interlocked.Exchange(ref _externalToken, null) is { } token)
        {
            Listen(false);
            provider.Token = token;
            return Run(SignInAsync);
        }

        // Auto SAML needs no input, no earlier try, the AutoSaml setting, auto-login allowed and
        // credentials not being removed on logout.
        var autoLogin = input == null && !_autoLoginTried && appSettings.AutoSaml && shouldAutoLogin() && !removeCredentialsOnLogout;
        if (input is not ExternalInput && !autoLogin)
        {
            return null;
        }

        var external = input as ExternalInput;
        // This is set for a user-started sign-in too, so a later empty pass does not auto-start
        // one.
        _autoLoginTried = true;
        _liveAppInstance = external?.LiveAppInstance;
        provider.ForceAuthentication = external?.SwitchUser == true;
        // PrepareRedirect sets the OIDC state the listener checks, and it runs before listening
        // starts.
        services.PrepareRedirect(provider);
        Listen(true);
        _loginAction!.AutoLoginOngoing = autoLogin;
        return Run(SignInAsync);
    }

    private Task? StartCertificateSignIn(CertificateIdentityProvider provider, LoginInput? input)
    {
        switch (input)
        {
            case RefreshCertificatesInput:
                _loginAction!.Certificates = services.Certificates.Read();
                actionCenter.SendCurrentState();
                return null;
            case CertificateInput chosen:
                // A certificate can be chosen only from the list shown to the user, matched by
                // thumbprint.
                var certificate = _loginAction!.Certificates?.Find(candidate => candidate.Thumbprint == chosen.Thumbprint);
                if (certificate == null)
                {
                    ShowError(new ErrorMessage(DisplayMessages.CertificateNotFound));
                    return null;
                }

                // The current SecureCertificate is replaced only when the chosen certificate
                // differs, so an unchanged choice keeps its cached PIN.
                if (provider.SecureCertificate?.Certificate != certificate)
                {
                    provider.SecureCertificate = new SecureCertificate(certificate);
                }

                break;
            // A PIN input counts only while a PIN was asked for, and a null PIN is the user
            // declining. This case must come before the general PIN case, which would otherwise
            // take it.
            case CertificatePinInput { Pin: null } when _loginAction!.CertificatePinRequested:
                _loginAction.CertificatePinRequested = false;
                ShowError(new ErrorMessage(DisplayMessages.CertificateCancelled));
                return null;
            case CertificatePinInput pin when _loginAction!.CertificatePinRequested:
                provider.SecureCertificate!.Pin = pin.Pin;
                break;
            default:
                return null;
        }

        var secureCertificate = provider.SecureCertificate;
        // A smart-card certificate needs a PIN before signing. The UI is asked for it, and the
        // next CertificatePinInput comes back through the PIN case above to this check.
        if (secureCertificate.Certificate.OnSmartCard && secureCertificate.Pin == null)
        {
            _loginAction.CertificatePinRequested = true;
            actionCenter.SendCurrentState();
            return null;
        }

        return Run(async () =>
        {
            try
            {
                // If signing fails, the PIN is forgotten so that a wrong PIN is asked for again.
                provider.SignTimestamp(services.Certificates, secureCertificate.Pin);
            }
            catch
            {
                secureCertificate.RemoveCertificatePin();
                throw;
            }

            // Without PIN caching, a PIN lasts for one signature.
            if (!appSettings.PinCaching)
            {
                secureCertificate.RemoveCertificatePin();
            }

            await SignInAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// The code the user typed, an approved push, or the FIDO2 key's answer (after its PIN when it
    /// has one) completes the sign-in.
    /// </summary>
    private Task? StartMfa(IOtpSeed seed, string? code)
    {
        // A FIDO2 key that has a PIN needs it first. The PIN returns as the code of the next
        // MfaInput and is passed to GetAssertion.
        if (seed is FIDO2Otp && code == null && services.SecurityKey.RequiresPin)
        {
            _loginAction!.Fido2PinRequested = true;
            actionCenter.SendCurrentState();
            return null;
        }

        return Run(async () =>
        {
            // For FIDO2 the otp is the key's assertion for the controller host; for other seeds a
            // null code, as with a push, becomes an empty string.
            var otp = seed is FIDO2Otp fido2 ? services.SecurityKey.GetAssertion(fido2, loginData.ControllerUrl.Url!.Host, code) : code ?? "";
            // The lambda lets the controller call see a cancel made by ProcessAsync while it
            // waits.
            await controllerLoginApi.LoginWithOnBoardingOtpAsync(loginData, otp, () => _cancelled).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Runs the sign-in in the background; a controller that asks for on-boarding MFA gets its seed
    /// asked for there too.
    /// </summary>
    private Task Run(Func<Task> signIn)
    {
        ShowProcessing(true);
        // Task.Run keeps the controller calls off the loop; ProcessAsync only polls the returned
        // task.
        return Task.Run(async () =>
        {
            try
            {
                await signIn().ConfigureAwait(false);
            }
            catch (OnBoardingOtpException)
            {
                // The seed is fetched here, in the background, so it is already set when
                // ProcessAsync catches the rethrown exception.
                loginData.OnBoardingOtpSeed = await controllerLoginApi.InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
                throw;
            }
        });
    }

    private async Task SignInAsync()
    {
        // The controller is set up lazily, with the profile's CA fingerprint, only when
        // IsControllerInitialized reports that it is not yet set up.
        if (!controllerLoginApi.IsControllerInitialized())
        {
            await controllerLoginApi.InitializeControllerAsync(loginData.ControllerUrl, profile.CaFingerprint!, loginData.IdentityProvider.Name!, null!)
                .ConfigureAwait(false);
        }

        AuthenticationDisplayMessages displayMessages = loginData.IdentityProvider switch
        {
            SamlProvider => new SamlAuthenticationDisplayMessages(),
            OidcProvider => new OidcAuthenticationDisplayMessages(),
            CertificateIdentityProvider => new CertificateAuthenticationDisplayMessages(),
            _ => new AuthenticationDisplayMessages(),
        };
        await controllerLoginApi.LoginAsync(loginData, displayMessages).ConfigureAwait(false);
    }

    /// <summary>
    /// The redirect's token is taken on the next pass.
    /// </summary>
    private void Listen(bool listen)
    {
        // Asking for the current state does nothing, so subscriptions are never doubled and an
        // unsubscribe never runs twice.
        if (listen == (_stopListening != null))
        {
            return;
        }

        _stopListening?.Invoke();
        _stopListening = listen ? services.ListenForTokens(ReceiveTokenAsync) : null;
    }

    private Task ReceiveTokenAsync(string token)
    {
        // This runs on the listener's thread. The token waits for the next pass, and a newer token
        // replaces one that has not been taken.
        Interlocked.Exchange(ref _externalToken, token);
        return Task.CompletedTask;
    }

    private void EndMfa()
    {
        // Clearing the seed sends the next input back to the provider's own step instead of
        // StartMfa.
        loginData.OnBoardingOtpSeed = null;
        _loginAction!.Mfa = null;
        _loginAction.Fido2PinRequested = false;
    }

    private void ShowError(ErrorMessage? errorMessage)
    {
        _loginAction!.ErrorMessage = errorMessage;
        actionCenter.SendCurrentState();
    }

    private void ShowProcessing(bool processing)
    {
        _loginAction!.Processing = processing;
        // AutoLoginOngoing shows only while processing: ending processing clears it, and starting
        // leaves it as it was.
        _loginAction.AutoLoginOngoing &= processing;
        actionCenter.SendCurrentState();
    }
}
