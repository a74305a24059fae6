using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Makes the login logic of each sign-in of one profile's session.
/// </summary>
public class LoginLogicFactory(Profile profile, ActionCenter actionCenter, ControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage, ISettingsManager settingsManager, AppSettings appSettings, SignInServices signInServices)
{
    /// <param name="isSso">The SSO client signs in without the user; no sign-in kind of this program uses it.</param>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        return new LoginLogic(loginData, profile, actionCenter, controllerLoginApi, secureStorage, settingsManager, appSettings, signInServices,
            shouldAutoLogin);
    }
}
