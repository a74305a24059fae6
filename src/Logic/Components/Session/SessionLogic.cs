/*
 * Drives one profile's session to a controller as a state machine over SessionLogicState objects,
 * starting idle and moving through logging in, logged in and disconnecting. CreateAsync builds the
 * instance and at once attempts the move to LoggingInState. After that, each ProcessAsync tick
 * first applies any state queued by Logout and then lets the current state process, which calls
 * back into ProcessLoggingInAsync, ProcessSubLogicAsync or ProcessDisconnectingAsync.
 * PrepareStateAsync and DiscardStateAsync build and tear down the per-state sub-logics (login,
 * site status, device network, VPN driver, user actions, sites, client apps, controller) according
 * to the state type they are given. Event handlers wired up in the constructor and in
 * PrepareStateAsync feed token updates, network changes, idle times and failover requests back
 * into the status provider. DisposeAsync removes the constructor's subscriptions and disposes
 * whatever sub-logics still exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Debug.Extensions;
using Shared.Extensions;
using Shared.Telemetry;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Handles the signing-in and logged in states for a users session to a controller.
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Read from whichever state is current; Resume writes Connecting straight into that state
    /// object without going through a transition.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }
    /// <summary>
    /// False whenever no site status provider exists, which is the case until PrepareStateAsync
    /// runs for LoggedInState and again after DisconnectingState is discarded.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
    public Profiles.Profile Profile { get; }
    /// <summary>
    /// Stamped with UTC time when IsControllerReachable fails with DNS still responsive, and when a
    /// collective failover goes ahead.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    /// <summary>
    /// Every assignment sends the full current state to the UI, even if the value is unchanged. It
    /// is assigned from the authorization data each time entitlement tokens are updated.
    /// </summary>
    public ControllerDefinedClientSettings? ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");

            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Like ClientSettings, each assignment sends the current state to the UI, so one entitlement
    /// update causes two sends.
    /// </summary>
    public string? HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built again on every read from the lowercase SHA-256 thumbprint of the CA certificate and
    /// the controller host. It is null if either one is missing, and that null is passed on to the
    /// profile configuration notifications.
    /// </summary>
    private Profiles.ConfiguringCollectiveIdentifier? ConfiguringCollectiveIdentifier
    {
        get
        {
            if (_certificateProvider.CaCertificate is null)
            {
                Log.Warn("Certificate is null. Cannot create configuring collective identifier.");

                return null;
            }

            if (_loginData.ControllerUrl.Url?.Host is null)
            {
                Log.Warn("Login data controller URL is invalid or null. Cannot create configuring collective identifier.");

                return null;
            }

            var controllerHost = _loginData.ControllerUrl.Url.Host;
            var thumbPrint = _certificateProvider.CaCertificate.GetSha256ThumbprintLower();

            return new Profiles.ConfiguringCollectiveIdentifier(thumbPrint, controllerHost);
        }
    }

    /// <summary>
    /// Working if either the VPN driver logic or the sites logic reports Working. A sub-logic that
    /// does not exist yet counts as not working, so a session that is not logged in reports Idle.
    /// </summary>
    public LogicStatus Status =>
        _vpnDriverLogic?.Status is LogicStatus.Working ||
        _sitesLogic?.Status is LogicStatus.Working
            ? LogicStatus.Working
            : LogicStatus.Idle;

    /// <summary>
    /// Guards _lastNetworkActivity. DateTimeOffset is a multi-word struct, so a write from the VPN
    /// driver's idle callback could otherwise be read half-done by EvaluateIdleTimeoutAsync.
    /// </summary>
    private readonly object _networkActivityLock = new();
    /// <summary>
    /// Estimated time of the last traffic to the collective. HandleNetworkIdleStatus moves it back
    /// by the reported idle seconds, and entering LoggedInState resets it to now.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;
    private ControllerDefinedClientSettings? _clientSettings;
    private string? _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly LoginData _loginData;
    private readonly SessionTelemetryScope _sessionTelemetry;
    private VpnDriverLogic? _vpnDriverLogic;
    private ControllerLogic? _controllerLogic;
    private LoginLogic? _loginLogic;
    private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
    private SitesLogic? _sitesLogic;
    private SiteStatusProvider? _siteStatusProvider;
    private IDeviceNetworkLogic? _deviceNetworkLogic;
    private ClientAppLogic? _clientAppLogic;
    /// <summary>
    /// Passed once to the login logic on its next processing step and then cleared, so a logout
    /// reason is shown a single time.
    /// </summary>
    private ErrorMessage? _logoutErrorMessage;
    /// <summary>
    /// Set by the public Logout; read by ProcessDisconnectingAsync to decide whether stored
    /// credentials, cookies and certificate pins are wiped, and also handed to the login logic.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Checked only before triggering a client auto-update, so an entitlement update that arrives
    /// during disposal does not start a download.
    /// </summary>
    private bool _disposing;
    private SessionLogicState _internalState;
    /// <summary>
    /// A transition requested outside the processing loop; it is applied at the start of the next
    /// ProcessAsync call.
    /// </summary>
    private SessionLogicState? _queuedState;

    /// <summary>
    /// Initializes the asynchronous state for the SessionLogic instance.
    /// </summary>
    /// <param name="actionCenter">The action center responsible for managing user actions and consumables.</param>
    /// <param name="profile">The profile containing login configuration and identity provider settings.</param>
    /// <param name="tokenProvider">The token provider for managing authentication tokens and claims.</param>
    /// <param name="loginLogicFactory">The factory for creating login logic instances.</param>
    /// <param name="connectedLogicFactory">The factory for creating logic instances related to the connected state.</param>
    /// <param name="appConfig">The application configuration containing system and client settings.</param>
    /// <param name="versionUpdateLogic">The logic for handling application version updates.</param>
    /// <param name="statusProvider">The provider for managing and sending UI-related status updates.</param>
    /// <param name="sessionDetailsHandler">The handler for managing session-related details such as claims and entitlements.</param>
    /// <param name="certificateProvider">The provider for managing device certificates and thumbprints.</param>
    /// <param name="clientType">The type of client being used (e.g., Web, Service, Headless).</param>
    /// <param name="controllerApi">The API for interacting directly with the Controller services.</param>
    /// <param name="controllerLoginApi">The API for handling controller-specific login workflows.</param>
    /// <param name="sessionTelemetry">The telemetry scope for tracking session-related metrics and logging.</param>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter,
        Profiles.Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry)
    {
        // The constructor cannot await, so the first transition happens here. If the idle state
        // refuses it, the instance is returned still in SessionIdleState.
        var sessionLogic = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler,
            loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider,
            sessionDetailsHandler, certificateProvider, clientType, controllerApi, controllerLoginApi, sessionTelemetry);

        // Goes through UpdateInternalStateAsync, so the idle state's DoTransitionAsync decides
        // whether the move happens.
        await sessionLogic.UpdateInternalStateAsync(new LoggingInState(sessionLogic));

        return sessionLogic;
    }

    private SessionLogic(ActionCenter actionCenter,
        Profiles.Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry)
    {
        ActionCenter = actionCenter;
        // An initial state is needed so the first transition in CreateAsync has a current state to
        // ask.
        _internalState = new SessionIdleState(this);

        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _sessionTelemetry = sessionTelemetry;

        // These checks come after the field assignments but before any event subscription, so a
        // null controller URL or identity provider throws before this object is attached to any
        // shared event.
        ArgumentNullException.ThrowIfNull(profile.ControllerUrl);
        ArgumentNullException.ThrowIfNull(profile.IdentityProvider);

        // This one LoginData object is shared by the login logic and by every connected sub-logic
        // the factory creates, including the queue of consumables waiting for a logged-in state.
        _loginData = new LoginData { ControllerUrl = profile.ControllerUrl, IdentityProvider = profile.IdentityProvider };
        // Each subscription here has a matching removal in DisposeAsync. Handlers on the device
        // network, VPN driver, sites and controller logic are attached per state in
        // PrepareStateAsync instead.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");

        // Set before anything is unsubscribed, so an entitlement update already in progress skips
        // the auto-update step.
        _disposing = true;
        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;

        _logoutErrorMessage = null;

        // Sub-logics are disposed in a fixed order: controller, login, sites, site status, device
        // network, client apps, VPN driver. The login API and telemetry scope, which live for the
        // whole session, go last.
        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        _siteStatusProvider?.Dispose();

        if (_deviceNetworkLogic != null)
        {
            _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
            _deviceNetworkLogic.Dispose();
        }

        _clientAppLogic?.Dispose();

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
        }

        _controllerLoginApi.Dispose();
        await _sessionTelemetry.DisposeAsync();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing while disconnected. byPolicy is passed on to the session details handler; a
    /// suspend raised by the device network passes true.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();

        if (_sitesLogic != null)
        {
            // Sends an empty site list marked as changed, so the sites logic synchronizes against
            // no sites while suspended.
            await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        }

        // The VPN driver and client apps are processed here directly, so they see the suspension
        // in this call. ProcessSubLogicAsync stops before them while IsSuspended is true.
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Sets Connecting on the current state without a transition and asks the controller for fresh
    /// device claims. With no site status provider it returns after resuming the session details.
    /// </summary>
    public void Resume()
    {
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic?.ForceDeviceClaimUpdate();
        SessionDetailsHandler.Resume();

        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        // Clears the suspend flag before pushing the site config again.
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// Processes asynchronous actions related to profile configuration changes.
    /// </summary>
    /// <param name="applyProfileConfiguration"></param>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // Goes through AddConsumableAsync, so before the logged-in sub-logics exist the update
        // waits in the login data's consumable queue.
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    /// <summary>
    /// Method to clean up any user requests associated with the SessionLogic
    /// in the case where the SessionLogic is no longer able to handle these actions.
    /// </summary>
    /// <param name="type">The type reference to remove all requests of.</param>
    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Get the connection state of all the logged in collective sites
    /// </summary>
    /// <returns>Returns the SitesInfo of connected sites</returns>
    public ConnectedSitesStatus? GetConnectedSites()
    {
        return _sitesLogic?.GetConnectedSites();
    }

    /// <summary>
    /// Check if user has been idle for too long
    /// Will delete persisted credentials and sign out the profile if controller based timeout has exceeded
    /// </summary>
    /// <param name="userSecondsIdle">User seconds idle</param>
    /// <param name="currentTime">Current logic time</param>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        // The check runs while connected, or while suspended even if disconnected. It is skipped
        // when there is no authentication data or the timeout is zero or negative.
        if (!ConnectionStatus.IsDisconnected() || IsSuspended)
        {
            if (_tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
            {
                return;
            }

            // Minutes become seconds: a 15-minute setting gives 900, so 901 idle seconds signs the
            // profile out.
            var timeoutSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

            if (userSecondsIdle > timeoutSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");

                // Returns after this logout so the network check below cannot queue a second one
                // in the same call.
                await IdleTimeoutLogoutAsync(currentTime);

                return;
            }

            // The network check uses the same threshold as user idleness, but only when the
            // controller enables it.
            if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                return;
            }

            double networkSecondsIdle;

            lock (_networkActivityLock)
            {
                // Example: HandleNetworkIdleStatus(300) at 10:00:00 sets the last activity to
                // 09:55:00. At 10:10:00 this gives 900 seconds, which is not above a 900-second
                // limit, while one second later it is.
                networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }

            if (networkSecondsIdle > timeoutSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                         $"for {networkSecondsIdle:F0} seconds.");

                await IdleTimeoutLogoutAsync(currentTime);
            }
        }
    }

    /// <summary>
    /// Backend logic for the "Disconnect" user action
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
    {
        // Only records the request. The disconnect itself happens when the next ProcessAsync
        // applies the queued DisconnectingState. If this is called twice before then, the later
        // call's flags and message win.
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Verifies whether the controller is reachable by either initializing the controller connection
    /// or fetching the identity provider by name.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for verify</param>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        // Returns three values. True means the controller answered, false means it failed or the
        // token was cancelled, and null means DNS itself is unresponsive, so the fault looks local
        // and other profiles should not be tried yet.
        try
        {
            await Task.Run(async () =>
            {
                if (_loginData.IdentityProvider.Name is null)
                {
                    Log.Warn("Login data has null identity provider name. Skipping.");

                    return;
                }

                // The first contact initializes the controller connection. Once it is initialized,
                // a lighter identity provider lookup serves as the probe.
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    await _controllerLoginApi.InitializeControllerAsync(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name, null)
                        .ConfigureAwait(false);
                }
                else
                {
                    await _controllerApi.FetchIdentityProviderByNameAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            // Any exception from the probe is treated as a failure, and a DNS check tells a local
            // network fault apart from an unreachable controller.
            var dnsResponsive = await _controllerLoginApi.IsDnsResponsive();
            if (!dnsResponsive)
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            // Records when the controller became unavailable and clears the controller API's state
            // before reporting false.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();

            return false;
        }

        // Cancellation is reported as unreachable even if the probe itself completed.
        return cancellationToken.IsCancellationRequested ? false : true;
    }

    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        // Settings pushed by the controller are always applied with force set to true, unlike the
        // entitlement path, which decides force per call.
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Raised by the controller logic. It reselects the profile only when the session is a fallback
    /// (a null answer counts as no) and the setup logic wants a reconnect on token renewal. The
    /// return value tells the caller whether the refresh happened.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (_statusProvider.IsSessionFallback() == true && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            // Unavailable timestamps for the group are cleared first, so the reselection can pick
            // the preferred profile again.
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs at the end of every sub-logic pass. Each site gets its description and entitlement
    /// count from its own entitlement token, with a count of 0 when there is no token, and the list
    /// then goes to the session details handler.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic?.GetSites();

        if (sites is null)
        {
            Log.Info("Sites logic sites list is null. Skipping.");

            return;
        }

        sites.ForEach(site =>
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.TotalCount ?? 0;
        });

        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Removes all persisted information about the current session
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");

        _tokenProvider.CleanUp();

        _platformTools.Pause = false;

        Log.Info("Logout done.");
    }

    /// <summary>
    /// Three independent removals. A null settings profile or a null identity provider name skips
    /// only its own step, with a warning.
    /// </summary>
    private async Task ClearLoginSettingsAsync()
    {
        Log.Info("Removing VPN certificate.");
        await _certificateProvider.RemoveClientCertificateAsync(_loginData.ControllerUrl).ConfigureAwait(false);

        Log.Info("Removing credentials.");
        if (_settingsManager.Profile is null)
        {
            Log.Warn("Settings manager profile is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        }

        Log.Info("Removing OIDC refresh token.");
        if (_loginData.IdentityProvider.Name is null)
        {
            Log.Warn("Identity provider name is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveOidcRefreshTokenAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Besides forcing a device claim update, it marks entitlement tokens Expired, a stronger mark
    /// than the Expiring set on an IP address change.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        // A suspend from the device network is always treated as a policy suspend.
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// After an IP change, the controller retry timer is reset, device claims are refreshed,
    /// entitlement tokens are marked Expiring and all site down timestamps are cleared.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic?.ResetRetryTimer();
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Copies the update result into the app settings. The downloading and error flags are derived
    /// from the single State value, so at most one of them is true.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;
        _statusProvider.SendCurrentState();

        return Task.CompletedTask;
    }

    /// <summary>
    /// While no user-action logic exists, which is before LoggedInState is prepared, consumables
    /// pile up in the login data. PrepareStateAsync hands the whole list over once the logic is
    /// created.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic is null)
        {
            _loginData.Consumables.Add(updateConsumable);

            return;
        }

        await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
    }

    /// <summary>
    /// Only failed launches produce a consumable. Successful launches, or failures while no
    /// user-action logic exists, are ignored.
    /// </summary>
    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (!succeeded && _userActionLifeCycleLogic is not null)
        {
            await _userActionLifeCycleLogic
                .ConsumeAsync(new UnsupportedShortcutConsumable(source))
                .ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            // Turns the driver's relative idle seconds into an absolute timestamp, so
            // EvaluateIdleTimeoutAsync can measure against the current time later.
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    /// Credentials are wiped unless the identity provider implements IRememberMe with RememberMe
    /// set. The localized warning goes out with error code 0.
    /// </summary>
    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;

        Logout(!rememberMe,
            new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle"), 0));

        // While suspended, the queued DisconnectingState is applied right away through
        // ProcessAsync rather than waiting for a later tick.
        if (IsSuspended)
        {
            await ProcessAsync(currentTime);
        }
    }


    /// <summary>
    /// Handler for new entitlement tokens. Receiving them resets the device network timeout before
    /// anything else is done.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData? authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        // Web, Connector and Sso clients do not apply profile configuration. Other clients apply
        // it, and force it when the settings say so or when the client is Headless.
        if (_clientType is not (ClientType.Web or ClientType.Connector or ClientType.Sso))
        {
            var force = authorizationData?.ProfileSettings is { Force: true } || _clientType == ClientType.Headless;

            await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                authorizationData?.ProfileSettings, ConfiguringCollectiveIdentifier, force);
        }
        else if (authorizationData?.ProfileSettings?.ControlledByAdmin == true)
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // These values come from the token provider's current authorization data, not from the
        // parameter.
        ClientSettings = _tokenProvider.AuthorizationData?.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData?.HelpUrl;
        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        var entitlementTokens = authorizationData?.Tokens;

        // Site UUIDs are updated only when tokens are present; a null token set leaves the
        // existing mapping unchanged.
        if (entitlementTokens is not null)
        {
            _sitesLogic?.UpdateSiteUuids(entitlementTokens);
        }

        await SessionDetailsHandler.OnNewEntitlementTokensAsync(authorizationData).ConfigureAwait(false);

        // Controller policy toggles apply only when settings exist and the app is not running as a
        // service. An Unset toggle leaves the local choice as it is.
        if (_clientSettings is not null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn is Toggle.Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");

                if (_settingsManager.Profile is null)
                {
                    Log.Warn("Settings manager profile is null. Cannot remove credentials.");
                }
                else
                {
                    await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
                }
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.Unset)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Unset)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData?.ClientUpdateUrl + "'");

        // A null or empty update URL ends the handler here, so no update check runs.
        if (string.IsNullOrEmpty(authorizationData?.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");

            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");

        // A false result only logs a warning; the failure is not retried here.
        if (!await _versionUpdateLogic
                .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate)
                .ConfigureAwait(false))
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    internal void CompleteSigninTelemetryForConnectionStatus(ConnectionStatus connectionStatus)
    {
        _sessionTelemetry.Signin.CompleteSigninForConnectionStatus(connectionStatus);
    }

    /// <summary>
    /// Handles both the controller's and the sites logic's failover request. It returns false and
    /// does nothing unless the profile is in a group, at least a minute has passed since the group
    /// first became unavailable, and DNS still answers.
    /// </summary>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Log.Info("Collective failover triggered.");

        // With no recorded time the current time is used, giving a duration of 0 and no failover.
        // Example: first unavailable at 10:00:00 and now 10:00:40 gives 0.67 minutes, which waits;
        // at 10:01:05 failover proceeds. DateTimeOffset subtraction compares instants, so local
        // and UTC values mix correctly.
        var unavailableAt = _statusProvider.GetFirstUnavailableAtInGroup() ?? DateTimeOffset.Now;
        var duration = DateTimeOffset.Now - unavailableAt;
        var timeoutInMinutes = 1;

        if (duration.TotalMinutes < timeoutInMinutes)
        {
            // service timeout has not been triggered. Wait until next retry.
            Log.Warn("All profiles are unavailable. Waiting until next retry.");

            return false;
        }

        var dnsResponsive = await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false);
        if (!dnsResponsive)
        {
            Log.Info("Looks like a local network problem, skipping failover.");

            return false;
        }

        // Marks this profile unavailable, turns on auto-login and flags the pending failover
        // before reselecting, so the next profile signs in without user input.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        return true;
    }

    /// <summary>
    /// Synchronizes the state of the session within a common thread for both service and Ui clients.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        // A queued state is applied before the current state processes, so a Logout since the last
        // tick takes effect on this tick.
        await UpdateToQueuedStateAsync();

        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException ex)
        {
            Log.Warn("InvalidOperationException in Session Process: " + ex.Message);

            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }
            _controllerLogic = null;
            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
            _loginLogic = null;
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

        // True only when the first pending login action carries an error with code 402; a missing
        // action or message gives false.
        return loginAction?.ErrorMessage?.Code == 402;
    }

    public void ClearLoginErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

        loginAction?.RemoveErrorMessage();
    }

    /// <summary>
    /// One pass over the connected sub-logics in a fixed order. The device network runs before the
    /// suspension check, so it still runs while suspended; user actions, controller, VPN driver,
    /// sites, client apps and site enrichment run only when not suspended.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        if (IsSuspended)
        {
            return;
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ProcessAsync().ConfigureAwait(false);
        }

        if (_controllerLogic != null)
        {
            await _controllerLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        Sites.Types.Sites? sites = null;
        // With no site status provider the change flag is false and sites stays null, and both are
        // passed on that way.
        var haveSitesChanged = _siteStatusProvider?.GetSitesOnChange(out sites) ?? false;

        if (_sitesLogic != null)
        {
            await _sitesLogic.SynchronizeSitesAsync(sites, haveSitesChanged, currentTime).ConfigureAwait(false);
        }

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }

        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver API is only logged. A driver malfunction queues a logout that keeps
    /// credentials and shows the exception message. Other exceptions propagate.
    /// </summary>
    private async Task ProcessVpnDriverAsync(Time currentTime)
    {
        try
        {
            if (_vpnDriverLogic != null)
            {
                await _vpnDriverLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + ex.Message);
        }
        catch (VpnDriverMalfunctionException ex)
        {
            Log.Error("Error in TUN driver. Error: " + ex.Message);
            Logout(false, new ErrorMessage(ex.Message, 0));
        }
    }

    /// <summary>
    /// Handles the process step associated with accessing a logged-out state.
    /// Receives the header and password via Process() and transitions to LoggedInState upon successful login.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        if (_loginLogic == null)
        {
            return;
        }

        // The stored logout message is cleared right after this call whether or not login
        // finished, so it reaches the login logic once.
        var loginReady = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);

        _logoutErrorMessage = null;

        if (!loginReady)
        {
            return;
        }

        Log.Debug("Login finished.");

        // On success the session moves to LoggedInState, whose preparation creates the sub-logics
        // used below. The device network and VPN driver are then processed once here and again
        // inside ProcessSubLogicAsync.
        await UpdateInternalStateAsync(
            new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }


        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);
        await ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the process step associated with disconnecting and transitioning to the LoggingIn state.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");

        // Credentials, the client certificate, the refresh token, cookies, remember-me and any
        // certificate pin are wiped only when the logout asked for it; an idle timeout with
        // remember-me, or a driver malfunction, keeps them.
        if (_removeCredentialsOnLogout)
        {
            await ClearLoginSettingsAsync().ConfigureAwait(false);

            _platformTools.ClearCookies();
            await _statusProvider.AppSettings.Setup.ClearRememberMeAsync().ConfigureAwait(false);

            if (Profile.IdentityProvider is CertificateIdentityProvider certIdp)
            {
                certIdp.SecureCertificate?.RemoveCertificatePin();
            }
        }

        Logout();

        // The controller's keep-me-signed-in policy is copied into the login data before cleanup,
        // so the next login still sees it.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

        // Back to LoggingInState, which creates fresh login logic. Auto-login is then switched off
        // and the profile group's unavailable times are reset before the profile is reselected.
        await UpdateInternalStateAsync(new LoggingInState(this));

        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Builds the sub-logics for the state being entered. LoggingInState gets new login logic, and
    /// the auto-login flag is passed as a delegate so it is read when used, not now.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin, _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                // The site status provider is created first because the device network, VPN driver
                // and controller logic are all built on it.
                _siteStatusProvider =
                    await _connectedLogicFactory.CreateSiteStatusProviderAsync(_loginData).ConfigureAwait(false);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                // Initializes the network before processing the VpnDriver.
                await _deviceNetworkLogic.InitializeAsync().ConfigureAwait(false);

                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;

                // The network idle baseline restarts at sign-in, so idle time from before the
                // session cannot trigger a timeout.
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                // User-action logic must exist before the sites, client apps and controller logic
                // that take it. The consumables queued while logging in are handed over
                // immediately.
                _userActionLifeCycleLogic =
                    _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables).ConfigureAwait(false);

                _sitesLogic =
                    _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);

                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

                // Tokens that arrived before the sites logic existed are applied now, since the
                // update handler only reaches the sites logic once it is set.
                var entitlementTokens = _tokenProvider.AuthorizationData?.Tokens;

                if (entitlementTokens is not null)
                {
                    _sitesLogic.UpdateSiteUuids(entitlementTokens);
                }

                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                    _userActionLifeCycleLogic);

                _clientAppLogic.ParseEntitlementToken(
                    _tokenProvider.AuthorizationData?.SiteEntitlements ?? new List<SiteEntitlements>());

                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                    _siteStatusProvider);

                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                // Site config is pushed last, after every sub-logic and handler exists.
                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    /// Tears down what the state being left owns. Leaving LoggingInState drops the login logic
    /// reference. Leaving LoggedInState disposes the controller and user-action logic inside the
    /// sign-out telemetry scope and only detaches the VPN idle handler. The device network, VPN
    /// driver, site status, sites and client apps are released when DisconnectingState is left.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;
            case LoggedInState:
                await _sessionTelemetry.Signin.RunSignoutAsync(async () =>
                {
                    if (_controllerLogic != null)
                    {
                        _controllerLogic.OnLogout -= Logout;
                        _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                        _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;

                        await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                    }
                    _controllerLogic = null;
                    if (_userActionLifeCycleLogic != null)
                    {
                        await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                    }
                    _userActionLifeCycleLogic = null;

                    if (_vpnDriverLogic != null)
                    {
                        _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    }
                }).ConfigureAwait(false);
                break;
            case DisconnectingState:

                if (_deviceNetworkLogic != null)
                {
                    _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;

                    _deviceNetworkLogic.Dispose();
                }

                _deviceNetworkLogic = null;

                if (_vpnDriverLogic != null)
                {
                    await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
                }

                _vpnDriverLogic = null;
                _siteStatusProvider?.Dispose();
                _siteStatusProvider = null;

                if (_sitesLogic != null)
                {
                    _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                    await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                }

                _sitesLogic = null;
                _clientAppLogic?.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    public async Task LogExtraInfoAsync(string systemTempDir)
    {
        var entitlementsJson = SessionDetailsHandler.SiteEntitlements.ToJson(Serializer.IndentedJson);
        // Written synchronously; File.WriteAllText replaces any earlier file of that name in the
        // directory.
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.LogExtraInfoAsync().ConfigureAwait(false);
        }
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");

        var queuedState = _queuedState;
        // The queue is cleared before the transition, so a state queued while it runs is kept, and
        // a rejected queued state is dropped rather than retried.
        _queuedState = null;

        await UpdateInternalStateAsync(queuedState);
    }

    /// <summary>
    /// The current state's DoTransitionAsync decides. On refusal the state stays as it is. The log
    /// is written before assignment so it shows both new and previous states.
    /// </summary>
    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");

        _internalState = newState;
    }

    /// <summary>
    /// Returned through GetConnectedSites to report how many of the logged-in collective sites are
    /// connected.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }
}
