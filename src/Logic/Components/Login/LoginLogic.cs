using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One sign-in cycle of a session. It keeps the login action in the session's action center,
/// starts a sign-in with what the UI gave it, or once with the stored credentials when auto-login
/// is allowed, and runs the controller calls in the background: each pass only looks whether the
/// sign-in has ended, so the business loop never waits for the controller.
/// </summary>
public class LoginLogic(LoginData loginData, Profile profile, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage, ISettingsManager settingsManager, Func<bool> shouldAutoLogin) : IAsyncDisposable
{
    private AuthenticationLoginAction? _loginAction;
    private Task? _signIn;
    private bool _cancelled;
    private bool _autoLoginTried;

    /// <summary>
    /// True once the claims token, the entitlement tokens and the VPN certificate are in place.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
        if (_loginAction == null)
        {
            _loginAction = new AuthenticationLoginAction();
            await actionCenter.AddActionAsync(_loginAction).ConfigureAwait(false);
        }

        if (logoutErrorMessage != null)
        {
            _loginAction.ErrorMessage = logoutErrorMessage;
            actionCenter.SendCurrentState();
        }

        if (_loginAction.TakeCancelRequest() && _signIn != null)
        {
            _cancelled = true;
            ShowProcessing(false);
        }

        if (_signIn == null)
        {
            _signIn = await StartSignInAsync(removeCredentialsOnLogout).ConfigureAwait(false);
            return false;
        }

        if (!_signIn.IsCompleted)
        {
            return false;
        }

        var signIn = _signIn;
        _signIn = null;
        if (_cancelled)
        {
            _cancelled = false;
            if (signIn.IsCompletedSuccessfully)
            {
                controllerLoginApi.CleanUp();
            }

            return false;
        }

        ShowProcessing(false);
        try
        {
            await signIn.ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            _loginAction.ErrorMessage = e.ErrorMessage;
            actionCenter.SendCurrentState();
            return false;
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Sign-in stopped: the profile group fails over.");
            return false;
        }

        await actionCenter.RemoveActionAsync(_loginAction).ConfigureAwait(false);
        return true;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Null while there is nothing to sign in with. Each identity-provider kind takes its own input.
    /// </summary>
    private async Task<Task?> StartSignInAsync(bool removeCredentialsOnLogout)
    {
        return loginData.IdentityProvider switch
        {
            CredentialProvider provider => await StartCredentialsSignInAsync(provider, removeCredentialsOnLogout).ConfigureAwait(false),
            _ => null
        };
    }

    private async Task<Task?> StartCredentialsSignInAsync(CredentialProvider provider, bool removeCredentialsOnLogout)
    {
        var profileId = settingsManager.Profile;
        var input = _loginAction!.TakeCredentials();
        Credentials? credentials;
        if (input == null || input.UseStoredCredentials)
        {
            var autoLogin = input == null;
            if (autoLogin && (_autoLoginTried || !shouldAutoLogin() || removeCredentialsOnLogout) || profileId == null)
            {
                return null;
            }

            _autoLoginTried |= autoLogin;
            credentials = await secureStorage.FetchCredentialsAsync(profileId).ConfigureAwait(false);
            if (credentials == null)
            {
                return null;
            }

            provider.RememberMe = true;
            _loginAction.AutoLoginOngoing = autoLogin;
        }
        else
        {
            credentials = new Credentials { Username = input.Username, Password = input.Password };
            provider.RememberMe = input.RememberMe;
        }

        provider.Credentials = credentials;
        ShowProcessing(true);
        var remember = loginData.ForceKeepMeSignedIn switch { Toggle.Enabled => true, Toggle.Disabled => false, _ => provider.RememberMe };
        return Task.Run(async () =>
        {
            await SignInAsync(new AuthenticationDisplayMessages()).ConfigureAwait(false);
            if (remember && profileId != null)
            {
                await secureStorage.StoreCredentialsAsync(profileId, credentials).ConfigureAwait(false);
            }
        });
    }

    private async Task SignInAsync(AuthenticationDisplayMessages displayMessages)
    {
        if (!controllerLoginApi.IsControllerInitialized())
        {
            await controllerLoginApi.InitializeControllerAsync(loginData.ControllerUrl, profile.CaFingerprint!, loginData.IdentityProvider.Name!, null!)
                .ConfigureAwait(false);
        }

        await controllerLoginApi.LoginAsync(loginData, displayMessages).ConfigureAwait(false);
    }

    private void ShowProcessing(bool processing)
    {
        _loginAction!.Processing = processing;
        _loginAction.AutoLoginOngoing &= processing;
        actionCenter.SendCurrentState();
    }
}
