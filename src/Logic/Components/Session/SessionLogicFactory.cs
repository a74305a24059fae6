/*
 * Builds one session per call from a fresh set of per-session objects: its own action center,
 * token provider, certificate provider, controller API, device claims handler, telemetry scope and
 * details handler. Only the constructor's dependencies are shared between sessions. CreateAsync
 * builds these objects in dependency order, passes them to SessionLogic.CreateAsync and returns
 * the session that call yields.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Telemetry;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Builds a profile's session with the objects it owns: its tokens, certificates, controller API,
/// device claims, details, actions and the factories of its sign-ins and of its logged-in logic.
/// </summary>
public class SessionLogicFactory(
    AppConfiguration appConfiguration,
    AppSettings appSettings,
    ISystemInformationProvider systemInformationProvider,
    LogPackageHandler logPackageHandler,
    IVersionUpdateLogic versionUpdateLogic,
    StatusProvider statusProvider,
    IVpnDevice vpnDevice,
    int connectionTimeout,
    SignInServices signInServices)
{
    public async Task<ISessionLogic> CreateAsync(Profile profile)
    {
        // Secure storage comes from the shared app configuration, so the certificate provider,
        // both controller APIs and the login factory of every session use the same store.
        var secureStorage = appConfiguration.SecureStorage;
        var actionCenter = new ActionCenter();
        var tokenProvider = new TokenProvider();
        var deviceClaimsHandler = new DeviceClaimsHandler(systemInformationProvider);
        // The certificate provider and the controller API are given the one token provider created
        // above, the same instance that goes to the connected logic factory and the session.
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var controllerApi = new ControllerApi(secureStorage, systemInformationProvider, certificateProvider, tokenProvider, appSettings.Setup,
            deviceClaimsHandler, new OverrideSrcIpProvider(), connectionTimeout);
        // Created before the login API because its Signin part is handed to that API; the whole
        // scope is then passed to the session as well.
        var sessionTelemetry = new SessionTelemetryScope();
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false, sessionTelemetry.Signin);
        var sessionDetailsHandler = new SessionDetailsHandler();
        var loginLogicFactory = new LoginLogicFactory(profile, actionCenter, controllerLoginApi, secureStorage, appConfiguration.SettingsManager,
            appSettings, signInServices);
        // The details handler's OnNewVpnStatus is handed over as a callback, so VPN status reports
        // reach the same handler that is passed to the session.
        var connectedLogicFactory = new ConnectedLogicFactory(tokenProvider, certificateProvider, controllerApi, actionCenter,
            appConfiguration.SettingsManager, deviceClaimsHandler, systemInformationProvider,
            logPackageHandler, sessionDetailsHandler.OnNewVpnStatus, vpnDevice, signInServices);

        // The session gets the login and connected factories rather than logic built from them,
        // together with the objects those factories were built from.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
            appConfiguration, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider, appSettings.ClientType, controllerApi,
            controllerLoginApi, sessionTelemetry).ConfigureAwait(false);
    }
}
