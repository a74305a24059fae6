/*
 * Builds the parts of a session's logged-in state around one site status provider, which the
 * device network logic, the VPN driver and the gateway factory all share. The VPN driver logic is
 * remembered when it is created and later handed to the gateway factory of the sites logic, so
 * CreateVpnDriverLogic has to run before CreateSitesLogic. The user action logic built here is
 * also handed to the gateways, which pass it their remedies.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the logic of one session's logged-in state, in the order the session creates it, on the
/// program's one VPN device; the VPN driver logic also carries the gateways' control channels.
/// </summary>
/// <param name="onNewVpnStatus">Told whether any site is up, with the device's addresses: the session details' OnNewVpnStatus.</param>
public class ConnectedLogicFactory(
    ITokenProvider tokenProvider,
    CertificateProvider certificateProvider,
    ControllerApi controllerApi,
    ActionCenter actionCenter,
    ISettingsManager settingsManager,
    IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer,
    ISystemInformationProvider systemInformationProvider,
    LogPackageHandler logPackageHandler,
    Action<bool, string?, string?> onNewVpnStatus,
    IVpnDevice vpnDevice,
    SignInServices signInServices)
{
    /// <summary>
    /// Set only by CreateVpnDriverLogic; a later call replaces it, so sites logic built after that
    /// gets the newest driver.
    /// </summary>
    private VpnDriverLogic? _vpnDriverLogic;

    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData)
    {
        // Completes at once; the SPA mode passed on is null when the controller URL has no SPA
        // part.
        return Task.FromResult(new SiteStatusProvider(tokenProvider, certificateProvider, loginData.ControllerUrl.Spa?.Mode));
    }

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
    {
        return new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);
    }

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        // Kept for CreateSitesLogic, where the driver acts as the factory of each site's control
        // channel.
        return _vpnDriverLogic = new VpnDriverLogic(vpnDevice, siteStatusProvider, onNewVpnStatus);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
    {
        // The controller URL's host becomes the relying party of FIDO2 assertions; a null Url
        // throws here.
        return new UserActionLifeCycleLogic(actionCenter, controllerApi, tokenProvider, loginData.IdentityProvider, settingsManager, signInServices,
            loginData.ControllerUrl.Url!.Host);
    }

    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
    {
        // The gateways get the session's own token provider, not this factory's; a null driver is
        // passed if CreateVpnDriverLogic has not run yet.
        return new SitesLogic(new GatewayLogicFactory(_vpnDriverLogic!, sessionTokenProvider, deviceClaimsTokenConsumer, siteStatusProvider,
            userActionLifeCycleLogic, logPackageHandler));
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        return new ClientAppLogic(sitesLogic, actionCenter.AppShortcutStore, actionCenter.SendCurrentState);
    }

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
    {
        return new ControllerLogic(controllerApi, tokenProvider, certificateProvider, loginData.ControllerUrl);
    }
}
